/*
 * Records how far each launcher start got, and offers a dialog to review, send or save that
 * record. StartupTrail keeps one small log per run in a shared folder, guarded across processes by
 * a lock file and within one process by a lock object. Start must succeed first, since Mark, Rows
 * and Pass do nothing while no run is open. Export joins the current run with the most recent
 * earlier run that failed or stopped early. Fatal freezes a report through StartupSupport, sends
 * it automatically if that is switched on, then lets the user open Show.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Norrimex
{
    internal static class StartupRecovery
    {
        /// <summary>
        /// With frozen null the dialog shows preferences only: the preview is the live trail
        /// export, and both sending and the checkbox are disabled. With a frozen report, the
        /// preview is exactly the text that Send queues.
        /// </summary>
        internal static void Show(IWin32Window owner, StartupSupport service, string frozen)
        {
            using var form = new Form
            {
                Text = "Norrimex startup support",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(570, 420),
                MinimumSize = new Size(500, 370),
                MinimizeBox = false,
                MaximizeBox = false
            };
            // Row 1, the preview, takes all spare height; the other four rows size to their
            // content.
            using var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(14) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (var i = 0; i < 3; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            var intro = new Label
            {
                Text = frozen == null
                    ? "Startup reporting preferences"
                    : "Review the technical information sent to Norrimex support.",
                AutoSize = true
            };
            var preview = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                AccessibleName = "Startup report preview",
                Text = frozen ?? StartupTrail.Export()
            };
            // Starts from the stored setting, but can only be changed when a report is present and
            // the service allows enabling.
            var future = new CheckBox
            {
                Text = "Also send future startup failures automatically before sign-in",
                AutoSize = true,
                Checked = service?.Enabled == true,
                Enabled = frozen != null && service?.CanEnable == true
            };
            var status = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(530, 0),
                Text = service?.LastReference is string reference ? "Last received support reference: " + reference : "You can save a local copy."
            };
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            var send = new Button { Text = "Send this report", AutoSize = true, Enabled = frozen != null && service != null };
            var save = new Button { Text = "Save locally", AutoSize = true };
            var off = new Button { Text = "Turn off and clear waiting reports", AutoSize = true, Enabled = service != null };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            // Cancelled when the dialog closes so a pending send stops waiting; it is disposed
            // only after ShowDialog returns.
            var lifetime = new CancellationTokenSource();
            form.FormClosed += (_, _) => lifetime.Cancel();
            send.Click += async (_, _) =>
            {
                try
                {
                    // The id comes from the frozen JSON; a malformed report throws and lands in
                    // the catch below.
                    var reportId = (string)JObject.Parse(frozen)["id"];
                    if (service.WasRefused(reportId))
                    {
                        status.Text = "The website turned this report down, so it is not sent again. You can save a local copy.";
                        return;
                    }
                    // Queues the frozen report together with the checkbox state; false means
                    // nothing was queued.
                    if (!service.Queue(frozen, true, future.Checked))
                    {
                        status.Text = "Sharing is unavailable. Save a local copy.";
                        return;
                    }
                    send.Enabled = false;
                    status.Text = "Sending approved report…";
                    // A null reference means no acknowledgement came back; the refusal check then
                    // tells a rejection apart from a report kept for retry.
                    var reference = await service.Flush(lifetime.Token, reportId);
                    // The await can finish after the dialog has closed, so controls are touched
                    // only while the form is alive.
                    if (!form.IsDisposed)
                    {
                        status.Text = reference != null
                            ? "Received · support reference " + reference
                            : service.WasRefused(reportId)
                                ? "The website turned this report down, so it is not sent again. You can save a local copy."
                                : "Saved for retry. The website has not acknowledged this report.";
                    }
                }
                catch
                {
                    if (!form.IsDisposed)
                    {
                        status.Text = "Could not save your choice. You can save the preview locally.";
                    }
                }
            };
            off.Click += (_, _) =>
            {
                try
                {
                    service.Withdraw();
                    // The checkbox is cleared only if Withdraw returned without throwing.
                    future.Checked = false;
                    status.Text = "Automatic startup reports are off. Waiting startup reports were cleared.";
                }
                catch
                {
                    status.Text = "Could not save this change. Check local storage access.";
                }
            };
            save.Click += (_, _) =>
            {
                using var dialog = new SaveFileDialog
                {
                    FileName = "Norrimex startup diagnostics.txt",
                    Filter = "Text files|*.txt"
                };
                if (dialog.ShowDialog(form) == DialogResult.OK)
                {
                    try
                    {
                        // Saves the preview as shown, whether it is the live export or the frozen
                        // report.
                        File.WriteAllText(dialog.FileName, preview.Text);
                    }
                    catch
                    {
                        status.Text = "Could not save the selected file.";
                    }
                }
            };
            actions.Controls.AddRange(new Control[] { send, save, off, close });
            layout.Controls.Add(intro, 0, 0);
            layout.Controls.Add(preview, 0, 1);
            layout.Controls.Add(future, 0, 2);
            layout.Controls.Add(status, 0, 3);
            layout.Controls.Add(actions, 0, 4);
            form.Controls.Add(layout);
            form.CancelButton = close;
            form.ShowDialog(owner);
            lifetime.Dispose();
        }

        /// <summary>
        /// Last-resort handler for a failed start. Every step sits inside a try so that, whatever
        /// breaks, the user still sees the message and the diagnostics location.
        /// </summary>
        internal static void Fatal(string message, string stage, Func<byte[], bool> verify = null)
        {
            try
            {
                StartupSupport service = null;
                // If the service cannot open, service stays null; the report is still frozen and
                // can be saved locally.
                try { service = StartupSupport.Open(verify); } catch { }
                var frozen = StartupSupport.Freeze(stage);
                if (service != null)
                {
                    if (service.Enabled)
                    {
                        service.Queue(frozen, false, true);
                    }
                    // Runs whether or not anything was queued here, blocking this thread with no
                    // cancellation.
                    service.Flush(CancellationToken.None).GetAwaiter().GetResult();
                }
                if (MessageBox.Show(
                        message + "\n\nOpen startup diagnostics and reporting options?\nLocal files: "
                            + StartupTrail.Location,
                        "GarveNia",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error) == DialogResult.Yes)
                {
                    Show(null, service, frozen);
                }
            }
            catch
            {
                MessageBox.Show(
                    message + "\n\nLocal diagnostics: " + StartupTrail.Location,
                    "GarveNia",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    // Cross-process local, redacted summary of startup progress. No private data or network.
    internal static class StartupTrail
    {
        /// <summary>
        /// A display string for messages only; Start builds the real folder from the local
        /// application data path.
        /// </summary>
        internal const string Location = @"%LOCALAPPDATA%\Norrimex\Launcher\Startup";
        /// <summary>
        /// Carries the run id from a parent process to its child; Pass sets it and Start reads it
        /// once.
        /// </summary>
        private const string ParentKey = "NORRIMEX_STARTUP_RUN";
        /// <summary>
        /// At most 16 run logs are kept, each up to 3072 bytes and 32 rows; ReadFile treats
        /// anything larger as unreadable.
        /// </summary>
        private const int KeepRuns = 16, MaxBytes = 3072, MaxRows = 32;
        /// <summary>
        /// Serialises Mark and Rows within this process; the lock file does the same across
        /// processes.
        /// </summary>
        private static readonly object Sync = new object();
        // Enumerated label only: no paths, account or device data.
        internal static readonly string[] Stages = {
            "wrapper-opened","bundle-verifying","bundle-verified","bundle-checking-cache",
            "runtime-cache-verified","bundle-extracting","runtime-starting","runtime-opened",
            "instance-forwarded","webview-creating","webview-created","interface-ready",
            "sign-in-needed","sign-in-started","sign-in-verified","sign-in-cancelled","sign-in-failed",
            "sign-in-site","sign-in-browser-start","sign-in-browser-wait","sign-in-browser-exchange",
            "sign-in-device-start","sign-in-device-approval","sign-in-directory","sign-in-session",
            "sign-in-timeout-failed",
            "bundle-verification-failed","bundle-extraction-failed","runtime-start-failed",
            "runtime-failed","webview-failed"
        };
        private static string folder, run;
        private static DateTime origin;
        private static System.Diagnostics.Stopwatch timer;
        /// <summary>
        /// Milliseconds already elapsed at Start; adding the stopwatch to it makes row times count
        /// from the run's origin.
        /// </summary>
        private static long offset;
        internal static string Id { get { return run; } }
        internal static string Folder { get { return folder; } }
        internal static void Start(string[] args, bool wrapper)
        {
            try
            {
                var parent = Environment.GetEnvironmentVariable(ParentKey);
                // Cleared at once so the id is not inherited by processes this one starts; Pass
                // hands it on explicitly.
                Environment.SetEnvironmentVariable(ParentKey, null);
                // Only smoke mode, no arguments, or a first argument of --hub, --startup,
                // --hub-update-ack or a garvenia: link records anything; any other first argument
                // returns early.
                var smoke = args.Length == 2 && args[0] == "--hub-smoke";
                if (!smoke && args.Length > 0 && args[0] != "--hub" && args[0] != "--startup"
                    && !args[0].StartsWith("garvenia:", StringComparison.OrdinalIgnoreCase)
                    && args[0] != "--hub-update-ack")
                {
                    return;
                }
                folder = smoke
                    ? Path.Combine(Path.GetFullPath(args[1]), "Startup")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Norrimex", "Launcher", "Startup");
                // Checked both before and after creation, so a linked folder or parent is refused
                // either way; Safe throws into the catch, which leaves run null.
                Safe(folder);
                Directory.CreateDirectory(folder);
                Safe(folder);
                // The lock covers cleanup and file creation; if another process holds it, this run
                // records nothing.
                using (var file = Lock())
                {
                    if (file == null) return;
                    var now = DateTime.UtcNow;
                    var all = Directory.EnumerateFiles(folder, "*.log").Where(f => ValidId(Path.GetFileNameWithoutExtension(f)))
                        .Select(f => new FileInfo(f)).Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0).OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
                    // A child process reuses its parent's log only if the parent passed a valid id
                    // and that log is small, written within seven days and readable.
                    var reuse = !wrapper && ValidId(parent)
                        ? all.FirstOrDefault(x => x.Name == parent + ".log" && x.Length <= MaxBytes && x.LastWriteTimeUtc >= now.AddDays(-7)) : null;
                    if (reuse != null && ReadFile(reuse.FullName).Length == 0) reuse = null;
                    // Deletes logs older than seven days, plus every log past the newest 15 (16
                    // when reusing, since no new file is added); the reused log is spared.
                    // Example: 20 recent logs and a new run delete 5, leaving 16 after creation.
                    foreach (var old in all.Where(x => x.LastWriteTimeUtc < now.AddDays(-7)).Concat(all.Skip(reuse == null ? KeepRuns - 1 : KeepRuns)).Distinct())
                    {
                        if (old.FullName != (reuse == null ? null : reuse.FullName)) File.Delete(old.FullName);
                    }
                    run = reuse == null ? Guid.NewGuid().ToString("N") : parent;
                    var logPath = Path.Combine(folder, run + ".log");
                    if (reuse == null)
                    {
                        // CreateNew fails if the name already exists, so a new run never
                        // overwrites an existing log.
                        new FileStream(logPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read).Dispose();
                    }
                    origin = reuse != null ? reuse.CreationTimeUtc : now;
                    // Clamped to 0 through 86,400,000 ms, the largest time ReadFile accepts; a
                    // reused log counts from its creation time and never from below its last row.
                    offset = Math.Max(0, Math.Min(86400000, (long)(now - origin).TotalMilliseconds));
                    if (reuse != null)
                    {
                        var rows = ReadFile(logPath);
                        if (rows.Length > 0) offset = Math.Max(offset, long.Parse(rows[rows.Length - 1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture));
                    }
                    timer = System.Diagnostics.Stopwatch.StartNew();
                }
                // Called after the lock is released, because Mark opens the same exclusive lock
                // file itself.
                Mark(wrapper ? "wrapper-opened" : "runtime-opened");
            }
            catch { run = null; }
        }
        internal static void Pass(System.Diagnostics.ProcessStartInfo child)
        {
            if (run != null) child.EnvironmentVariables[ParentKey] = run;
        }
        /// <summary>
        /// Accepts only the 32-digit lowercase hex form, because the round trip must reproduce the
        /// text exactly.
        /// </summary>
        private static bool ValidId(string value) { Guid g; return Guid.TryParseExact(value, "N", out g) && g.ToString("N") == value; }
        /// <summary>
        /// Walks from path up through every parent and throws IOException if any existing level is
        /// a reparse point; missing levels are skipped.
        /// </summary>
        internal static void Safe(string path)
        {
            for (var item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked diagnostics storage."); }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            }
        }
        private static FileStream Lock()
        {
            var file = Path.Combine(folder, "write.lock");
            Safe(file);
            // FileShare.None makes this an exclusive lock; if the file is already open here or
            // elsewhere, null is returned and the caller skips its work.
            try { return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return null; }
        }
        private static string[] ReadFile(string file)
        {
            Safe(file);
            var info = new FileInfo(file);
            // An invalid file reads as empty: missing, over 3072 bytes, older than seven days,
            // over 32 rows, or holding a row that is not a plain digit time plus a known stage.
            // Example: "120 wrapper-opened" then "450 bundle-verifying" passes, but a time falling
            // from 450 to 300 rejects the whole file.
            if (!info.Exists || info.Length > MaxBytes || info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7)) return new string[0];
            var rows = File.ReadAllLines(file);
            long previous = -1;
            foreach (var row in rows)
            {
                var part = row.Split(' ');
                long value;
                if (part.Length != 2 || !long.TryParse(part[0], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out value)
                    || value < previous || value > 86400000 || !Stages.Contains(part[1])) return new string[0];
                previous = value;
            }
            return rows.Length <= MaxRows ? rows : new string[0];
        }
        internal static string[] Rows()
        {
            try
            {
                lock (Sync)
                {
                    return run == null ? new string[0] : ReadFile(Path.Combine(folder, run + ".log"));
                }
            }
            catch { return new string[0]; }
        }
        internal static void Mark(string stage)
        {
            if (run == null || !Stages.Contains(stage)) return;
            try
            {
                lock (Sync)
                {
                    using (var file = Lock())
                    {
                        if (file == null) return;
                        var path = Path.Combine(folder, run + ".log");
                        var rows = ReadFile(path);
                        var info = new FileInfo(path);
                        // Stops when the log is gone, unreadable though not empty, full at 32
                        // rows, or already ending in this stage, so repeated marks add only one
                        // row.
                        if (!info.Exists || (rows.Length == 0 && info.Length != 0) || rows.Length >= MaxRows || (rows.LastOrDefault() ?? "").EndsWith(" " + stage, StringComparison.Ordinal)) return;
                        var value = Math.Min(86400000, offset + timer.ElapsedMilliseconds);
                        // Times never go backwards, even when another process has appended a later
                        // value.
                        if (rows.Length > 0) value = Math.Max(value, long.Parse(rows[rows.Length - 1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture));
                        // Each line ends in a bare newline and is written as UTF-8 without a
                        // byte-order mark.
                        File.AppendAllText(path, value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + stage + "\n", new System.Text.UTF8Encoding(false));
                    }
                }
            }
            catch { }
        }
        internal static string Export()
        {
            var result = string.Join(Environment.NewLine, Rows());
            try
            {
                if (folder == null) return result;
                Safe(folder);
                foreach (var other in new DirectoryInfo(folder).EnumerateFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc))
                {
                    if (!ValidId(Path.GetFileNameWithoutExtension(other.Name)) || other.Name == run + ".log") continue;
                    var rows = ReadFile(other.FullName);
                    if (rows.Length == 0) continue;
                    // Any stage ending in -failed counts, sign-in failures included; a run that
                    // never reached interface-ready or instance-forwarded counts as stopped early.
                    var startupFailed = rows.Any(row => row.EndsWith("-failed", StringComparison.Ordinal));
                    var ready = rows.Any(row => row.EndsWith(" interface-ready", StringComparison.Ordinal) || row.EndsWith(" instance-forwarded", StringComparison.Ordinal));
                    if (startupFailed || !ready)
                    {
                        // Only the newest such earlier run is appended, under a heading; earlier
                        // runs that reached readiness without failing are skipped.
                        return result + Environment.NewLine + (startupFailed ? "Previous failed startup" : "Previous startup stopped recording before readiness") + Environment.NewLine + string.Join(Environment.NewLine, rows);
                    }
                }
            }
            catch { }
            return result;
        }
    }
}
