/*
 * Entry point of the launcher: it routes the command line either to the windowed hub or to
 * headless console verbs, and turns each outcome into an exit code. Hub launches usually pass
 * through RunHubEntry, which may resume a pending self-update or hand the same arguments to
 * another launcher executable, and then RunHub. RunHub allows one hub per user session through a
 * named mutex and forwards activations, website links and sign-in callbacks from later launches to
 * the running hub through named events and a pipe. The --check, --repair, --restore and --settings
 * verbs find a game folder and report to the console; all except --settings claim the folder with
 * InstallLock first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Norrimex.Updater;

namespace GarveNia
{
    internal static class Program
    {
        // EX_USAGE from sysexits.h: the command line was wrong, as opposed to exit code 1
        // for a run that failed.
        public const int UsageExitCode = 64;

        /// <summary>
        /// Public half of the release signing key in .NET's RSA XML form, passed to both update
        /// calls in RunHubEntry.
        /// </summary>
        private const string ReleasePublicKeyXml = "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The hub's forms and ModernFolderPicker.Show both rely on this thread being a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // The trail starts before anything else, so a failure in SingleFile.Install or in Run
            // can still be marked.
            StartupTrail.Start(args, false);
            try
            {
                // Install completes before Run is called; because Run is not inlined, the types it
                // references are resolved only after this point.
                SingleFile.Install();
                return Run(args);
            }
            catch (Exception) when (StartupTrail.Id != null)
            {
                // The filter catches only once StartupTrail has an id; without one, the exception
                // is not handled here and leaves Main.
                StartupTrail.Mark("runtime-failed");
                // A smoke run gets no dialog, so nothing waits for a user; any argument equal to
                // --hub-smoke, in any letter case, counts.
                if (!Array.Exists(args, delegate(string argument)
                {
                    return string.Equals(argument, "--hub-smoke", StringComparison.OrdinalIgnoreCase);
                }))
                {
                    ShowEarlyFailure();
                }

                return 1;
            }
        }

        /// <summary>
        /// Kept out of line, so StartupRecovery and HubLibrary are touched only when this failure
        /// path actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowEarlyFailure()
        {
            StartupRecovery.Fatal(
                "The launcher could not start.",
                "runtime-failed",
                HubLibrary.ReportingChoice);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            // No arguments, or exactly --hub, opens the hub. Each branch below matches an exact
            // argument count, so for example "--hub extra" falls through to Usage.
            if (args.Length == 0 || (args.Length == 1 && args[0] == "--hub"))
            {
                return RunHubEntry(args);
            }

            Uri websiteOrigin;
            // A single argument that parses as a website link opens the hub for that origin, or
            // forwards it to a running hub.
            if (args.Length == 1 && HubWebsiteProtocol.TryParse(args[0], out websiteOrigin))
            {
                return RunHubEntry(args, false, websiteOrigin);
            }

            HubAuthorizationCallback callback;
            // A single sign-in callback argument is handed to the hub, which in practice means
            // forwarding it to one that is already running.
            if (args.Length == 1 && HubWebsiteProtocol.TryParseAuthorizationCallback(args[0], out callback))
            {
                return RunHubEntry(args, false, null, callback);
            }

            // A garvenia: link that is neither a website link nor a sign-in callback ends with 1
            // silently. It never reaches Usage.
            if (args.Length != 0 && args[0] != null && args[0].StartsWith("garvenia:", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            // A startup launch differs in one way when a hub is already running: it exits without
            // raising that hub.
            if (args.Length == 1 && args[0] == "--startup")
            {
                return RunHubEntry(args, true);
            }

            // --hub-update-ack skips RunHubEntry, so no pending update is resumed and no other
            // executable is chosen; its second argument becomes the health handoff passed to the
            // form.
            if (args.Length == 2 && args[0] == "--hub-update-ack")
            {
                return RunHub(null, false, null, null, args[1]);
            }

            // A smoke run needs exactly one directory argument; failures of the run are written
            // there as error.txt.
            if (args.Length == 2 && args[0] == "--hub-smoke")
            {
                // With NORRIMEX_SMOKE_STARTUP set to exactly "1", the smoke run behaves as a
                // startup launch.
                return RunHub(args[1],
                    Environment.GetEnvironmentVariable("NORRIMEX_SMOKE_STARTUP") == "1");
            }

            // These verbs take their folder as an optional second argument; with none, the known
            // install candidates are searched.
            if (args.Length >= 1 && args[0] == "--check")
            {
                return Check(args.Length >= 2 ? args[1] : null);
            }

            if (args.Length >= 1 && args[0] == "--repair")
            {
                return Repair(args.Length >= 2 ? args[1] : null);
            }

            if (args.Length >= 1 && args[0] == "--restore")
            {
                return Restore(args.Length >= 2 ? args[1] : null);
            }

            if (args.Length >= 1 && args[0] == "--settings")
            {
                // With only a folder the settings are listed; with a name and value, one is
                // changed. Missing positions are passed as null.
                return Settings(
                    args.Length >= 2 ? args[1] : null,
                    args.Length >= 3 ? args[2] : null,
                    args.Length >= 4 ? args[3] : null);
            }

            // args is not empty here, because the empty case returned at the top.
            return Usage("unknown option " + args[0]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunHubEntry(string[] args, bool startupLaunch = false,
            Uri websiteOrigin = null, HubAuthorizationCallback callback = null)
        {
            // A pending update of the launcher itself is resumed first; a newer verified copy,
            // when there is one, is started in this one's place.
            string updateNotice;
            // A true result ends this process with 0. Otherwise updateNotice, when set, outranks
            // the selection warning as the message shown in the hub.
            if (HubRuntimeUpdate.ResumePending(
                    Application.ExecutablePath,
                    SingleFile.Read("NorrimexBootstrap.exe"),
                    ReleasePublicKeyXml,
                    ReleaseChannel.Origins,
                    out updateNotice))
            {
                return 0;
            }

            string warning;
            // A non-null result names another launcher executable to run instead of this one;
            // warning is carried into the hub if this process continues.
            string selected = HubRuntime.SelectedExecutable(
                Application.ExecutablePath,
                ReleasePublicKeyXml,
                ReleaseChannel.Origins,
                out warning);
            if (selected != null)
            {
                try
                {
                    // The child receives the same arguments, each passed through HubRuntime.Quote
                    // and joined with spaces, and starts in the entry root rather than in this
                    // process's directory.
                    ProcessStartInfo startInfo = new ProcessStartInfo(
                        selected,
                        string.Join(" ", Array.ConvertAll(args, HubRuntime.Quote)));
                    startInfo.UseShellExecute = false;
                    startInfo.WorkingDirectory = HubRuntime.EntryRoot(Application.ExecutablePath);
                    StartupTrail.Pass(startInfo);
                    using (Process child = Process.Start(startInfo))
                    {
                        // When no process object comes back, control falls through and this copy
                        // opens the hub with the selection's warning.
                        if (child != null)
                        {
                            return 0;
                        }
                    }
                }
                catch (Exception)
                {
                    // A failed start replaces the warning, and this launcher goes on to open its
                    // own hub.
                    warning = "The updated launcher could not open. The original launcher is available.";
                }
            }
            return RunHub(null, startupLaunch, websiteOrigin, callback, null,
                updateNotice ?? warning);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunHub(string smokeDirectory,
            bool startupLaunch = false, Uri websiteOrigin = null,
            HubAuthorizationCallback callback = null, string healthHandoff = null,
            string updateWarning = null)
        {
            // This is set before any form exists, so an exception thrown on the UI thread leaves
            // Application.Run and reaches the catch below instead of the WinForms error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // A website link is honoured only when it matches the website this launcher is
                // configured for, compared as absolute URIs with exact case.
                if (websiteOrigin != null)
                {
                    HubWebsiteEnvironment environment = HubWebsiteEnvironment.Load(
                        new HubStorage(null, null).SettingsDirectory);
                    if (!string.Equals(environment.WebsiteUri.AbsoluteUri,
                            websiteOrigin.AbsoluteUri, StringComparison.Ordinal))
                    {
                        MessageBox.Show("This launcher is set to " + environment.WebsiteUri.AbsoluteUri +
                            ". Open that website's Connections page to connect this launcher.",
                            "GarveNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 1;
                    }
                }

                // On Windows the user's SID keys the name, elsewhere the user name. Example:
                // Local\GarveNia.Hub.<sid>, and a smoke run appends .smoke.<random guid>, so it
                // never meets a real hub or another smoke run.
                string userSid = Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsIdentity.GetCurrent().User.Value : Environment.UserName;
                string mutexName = "Local\\GarveNia.Hub." + userSid +
                    (smokeDirectory == null ? "" : ".smoke." + Guid.NewGuid().ToString("N"));
                bool created;
                // Ownership is requested on creation; created is false when a hub of this user
                // already holds the name in this session, which makes this launch only a
                // forwarder.
                using (Mutex singleInstance = new Mutex(true, mutexName, out created))
                using (EventWaitHandle activate = new EventWaitHandle(
                    false, EventResetMode.AutoReset, mutexName + ".activate"))
                {
                    if (!created)
                    {
                        StartupTrail.Mark("instance-forwarded");
                        // A sign-in callback is sent through the pipe to the running hub; an
                        // IOException or timeout means it could not be delivered, and the user is
                        // told to log in again from the launcher.
                        if (callback != null)
                        {
                            try
                            {
                                HubAuthorizationPipe.Send(mutexName, callback);
                                return 0;
                            }
                            catch (Exception exception)
                                when (exception is IOException || exception is TimeoutException)
                            {
                                MessageBox.Show(
                                    "The launcher could not finish website sign-in. " +
                                    "Choose Log in in the launcher and try again.",
                                    "GarveNia", MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                                return 1;
                            }
                        }
                        // A plain launch raises the running hub, except a startup launch, which
                        // exits quietly with 0.
                        if (websiteOrigin == null)
                        {
                            if (!startupLaunch)
                            {
                                activate.Set();
                            }
                            return 0;
                        }
                        // The running hub creates a route event named for its own website, so
                        // opening it fails when that hub serves a different website or has not
                        // created the event yet; the hub is then raised and the user is told.
                        try
                        {
                            using (EventWaitHandle route = EventWaitHandle.OpenExisting(
                                mutexName + HubWebsiteProtocol.EventSuffix(websiteOrigin)))
                            {
                                route.Set();
                            }
                            return 0;
                        }
                        catch (WaitHandleCannotBeOpenedException)
                        {
                            activate.Set();
                            MessageBox.Show(
                                "The open launcher uses a different website or is still starting. " +
                                "Try Connect again in a moment.",
                                "GarveNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return 1;
                        }
                    }

                    // With no hub running there is nothing waiting for a sign-in callback, so this
                    // ends with 1 and opens no window.
                    if (callback != null)
                    {
                        return 1;
                    }

                    // The route event is named from the form's own website, so later launches can
                    // reach it only with a link for that origin.
                    using (HubForm hub = new HubForm(
                        smokeDirectory, startupLaunch, websiteOrigin != null,
                        healthHandoff, updateWarning))
                    using (EventWaitHandle websiteRoute = new EventWaitHandle(
                        false, EventResetMode.AutoReset, mutexName +
                        HubWebsiteProtocol.EventSuffix(hub.WebsiteOrigin)))
                    using (HubAuthorizationPipe authorizationPipe = new HubAuthorizationPipe(
                        mutexName, hub.ReceiveAuthorizationCallback))
                    {
                        // The pipe starts listening before the message loop, so later launches can
                        // deliver sign-in callbacks to the form's handler while the hub is open.
                        authorizationPipe.Start();
                        // Each Set of the event runs this on a thread-pool thread, repeatedly
                        // because executeOnlyOnce is false; an InvalidOperationException from the
                        // form is swallowed, which drops that one signal.
                        RegisteredWaitHandle forwarded = ThreadPool.RegisterWaitForSingleObject(
                            activate,
                            delegate(object state, bool timedOut)
                            {
                                try { hub.ActivateFromOtherInstance(); }
                                catch (InvalidOperationException) { }
                            },
                            null,
                            Timeout.Infinite,
                            false);
                        RegisteredWaitHandle websiteForwarded = ThreadPool.RegisterWaitForSingleObject(
                            websiteRoute,
                            delegate(object state, bool timedOut)
                            {
                                try { hub.ActivateConnectionFromWebsite(); }
                                catch (InvalidOperationException) { }
                            },
                            null,
                            Timeout.Infinite,
                            false);
                        try
                        {
                            Application.Run(hub);
                        }
                        finally
                        {
                            // The waits are unregistered when the message loop ends, before the
                            // using blocks dispose the pipe, the route event and the form.
                            websiteForwarded.Unregister(null);
                            forwarded.Unregister(null);
                        }
                    }
                }

                return 0;
            }
            catch (Exception exception)
            {
                // Failure reporting depends on the launch: a smoke run writes the exception to
                // error.txt, a normal run shows the fatal dialog, and a run with a health handoff
                // queues a fatal startup on HubForm instead.
                StartupTrail.Mark("runtime-failed");
                if (smokeDirectory != null)
                {
                    Directory.CreateDirectory(smokeDirectory);
                    File.WriteAllText(Path.Combine(smokeDirectory, "error.txt"), exception.ToString());
                }
                else if (healthHandoff == null)
                {
                    StartupRecovery.Fatal(
                        "The launcher could not open.\n\n" + exception.Message,
                        "runtime-failed",
                        HubLibrary.ReportingChoice);
                }
                else
                {
                    HubForm.QueueFatalStartup(null);
                }
                return 1;
            }
        }

        // Exit codes of the headless verbs: 0 done, 1 nothing usable or the step failed,
        // 2 the launcher itself must be replaced, 3 another launcher already has this folder.
        // The folder a headless verb acts on: the one named, or the first candidate that
        // looks like the game.
        private static string Locate(string folder)
        {
            // A named folder skips the search; candidates whose scan throws or that do not look
            // like the game are skipped, and the first one that passes is used.
            string resolved = folder;
            if (string.IsNullOrEmpty(resolved))
            {
                foreach (string candidate in InstallLocator.Candidates())
                {
                    try
                    {
                        if (!InstallScan.Scan(candidate).LooksLikeVanilla)
                        {
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    resolved = candidate;
                    break;
                }
            }

            if (string.IsNullOrEmpty(resolved))
            {
                Console.WriteLine(LauncherStatus.NoFolder().Text);
                return null;
            }

            try
            {
                // The chosen folder is scanned again whether it was named or found; a scan that
                // throws counts as not the game.
                if (!InstallScan.Scan(resolved).LooksLikeVanilla)
                {
                    Console.WriteLine(LauncherStatus.NotTheGame().Text);
                    return null;
                }
            }
            catch (Exception)
            {
                Console.WriteLine(LauncherStatus.NotTheGame().Text);
                return null;
            }

            return resolved;
        }

        private static int Restore(string folder)
        {
            string resolved = Locate(folder);
            if (resolved == null)
            {
                return 1;
            }

            string heldBy;
            // The folder claim is held for the whole restore and released by the using block; a
            // null claim means another launcher holds it, which is reported with exit code 3 and
            // the holder when known.
            using (InstallLock claim = InstallLock.TryAcquire(resolved, out heldBy))
            {
                if (claim == null)
                {
                    Console.WriteLine("Another launcher is using this folder. Close it and try again.");
                    if (!string.IsNullOrEmpty(heldBy))
                    {
                        Console.WriteLine(heldBy);
                    }
                    return 3;
                }

                BackupVault vault = new BackupVault(resolved);
                string latest = null;
                // latest ends as the last path, in the order Existing yields them, whose backup
                // set reads as non-null; unreadable sets are passed over.
                foreach (string path in vault.Existing())
                {
                    if (vault.Read(path) != null)
                    {
                        latest = path;
                    }
                }

                if (latest == null)
                {
                    Console.WriteLine("There is no complete backup in this folder to restore from.");
                    Console.WriteLine("Backups live in: " + vault.Root);
                    return 1;
                }

                BackupSet set = vault.Read(latest);
                Console.WriteLine("Putting back what this folder held before update " + set.Generation + ":");
                Console.WriteLine("  " + Path.Combine(vault.Root, latest));
                Console.WriteLine();

                // The restore's messages and summary are printed whatever the outcome; only a
                // successful restore goes on to clear the installed record.
                RestoreResult done = vault.Restore(latest, CancellationToken.None);
                foreach (string line in done.Messages)
                {
                    Console.WriteLine("  " + line);
                }
                Console.WriteLine();
                Console.WriteLine(done.Summary);

                if (!done.Ok)
                {
                    return 1;
                }

                try
                {
                    // A failure to clear the record is printed but leaves the exit code at 0.
                    new InstalledMark(resolved).Clear();
                }
                catch (Exception exception)
                {
                    Console.WriteLine("could not clear the installed record: " + exception.Message);
                }

                Console.WriteLine("Start the launcher again with an internet connection and it will install the update properly.");
                return 0;
            }
        }

        private static int Repair(string folder)
        {
            string resolved = Locate(folder);
            if (resolved == null)
            {
                return 1;
            }

            string heldBy;
            using (InstallLock claim = InstallLock.TryAcquire(resolved, out heldBy))
            {
                if (claim == null)
                {
                    Console.WriteLine("Another launcher is using this folder. Close it and try again.");
                    if (!string.IsNullOrEmpty(heldBy))
                    {
                        Console.WriteLine(heldBy);
                    }
                    return 3;
                }

                // Only the launcher self-update state directory is removed; when it is missing,
                // that is reported as nothing to do, with exit code 0.
                string stage = LauncherSelfUpdate.StateDirectory(resolved);
                if (!Directory.Exists(stage))
                {
                    Console.WriteLine("There is no unfinished launcher update in this folder.");
                    return 0;
                }

                Console.WriteLine("Discarding an unfinished launcher update in:");
                Console.WriteLine("  " + stage);
                Console.WriteLine();

                int discarded = 0;
                // Each file is listed before anything is deleted, with its path relative to the
                // stage and its size, e.g. "part\a.bin  (123 bytes)".
                foreach (string file in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
                {
                    Console.WriteLine("  " + file.Substring(stage.Length).TrimStart(Path.DirectorySeparatorChar) +
                        "  (" + new FileInfo(file).Length + " bytes)");
                    discarded++;
                }

                try
                {
                    // Recursive delete of the whole stage; on failure the listing stays printed
                    // and the verb returns 1.
                    Directory.Delete(stage, true);
                }
                catch (Exception exception)
                {
                    Console.WriteLine();
                    Console.WriteLine("Could not remove it: " + exception.Message);
                    return 1;
                }

                Console.WriteLine();
                Console.WriteLine("Discarded " + discarded + " file(s). Your game files and your update history were not touched.");
                Console.WriteLine("Start the launcher normally; the update will be fetched again.");
                return 0;
            }
        }

        private static int Settings(string folder, string name, string value)
        {
            string resolved = Locate(folder);
            if (resolved == null)
            {
                return 1;
            }

            // With no name, every setting is listed with its current value and range; the widths
            // 16 and 6 keep the columns aligned.
            if (string.IsNullOrEmpty(name))
            {
                Console.WriteLine("Settings for: " + resolved);
                Console.WriteLine();
                foreach (GamePreferences.Knob knob in GamePreferences.All)
                {
                    Console.WriteLine("  {0,-16} {1,-6} ({2} to {3})  {4}",
                        knob.Key, GamePreferences.Current(resolved, knob),
                        knob.Minimum, knob.Maximum, knob.Note);
                }
                Console.WriteLine();
                Console.WriteLine("To change one: GarveNia.exe --settings \"" + resolved + "\" <name> <value>");
                return 0;
            }

            GamePreferences.Knob chosen = null;
            // Names are matched without regard to letter case.
            foreach (GamePreferences.Knob knob in GamePreferences.All)
            {
                if (string.Equals(knob.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    chosen = knob;
                }
            }

            if (chosen == null)
            {
                Console.WriteLine("There is no setting called '" + name + "'.");
                Console.WriteLine("Run --settings with just the folder to see the ones there are.");
                return 1;
            }

            int number;
            // The value must be a plain integer read in invariant culture; a missing value or text
            // such as "1,5" is rejected with 1.
            if (!int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                Console.WriteLine("'" + value + "' is not a number.");
                return 1;
            }

            // A number outside the setting's range is reported together with the clamped value,
            // and that clamped value is the one printed at the end.
            int clamped = chosen.Clamp(number);
            if (clamped != number)
            {
                Console.WriteLine("That is outside the range, so " + clamped + " was used instead.");
            }

            string failure;
            if (!GamePreferences.Set(resolved, chosen, number, out failure))
            {
                Console.WriteLine("That setting could not be changed.");
                if (!string.IsNullOrEmpty(failure))
                {
                    Console.WriteLine(failure);
                }
                return 1;
            }

            Console.WriteLine(chosen.Label + " is now " + clamped + ".");
            return 0;
        }

        private static int Usage(string problem)
        {
            // A console that cannot be written to must not change the exit code.
            try
            {
                // Written to standard error, so it stays apart from the console output of the
                // verbs.
                Console.Error.WriteLine(problem);
                Console.Error.WriteLine("usage: GarveNia.exe [--check <folder>] [--repair <folder>] [--restore <folder>] [--settings <folder> [name value]]");
            }
            catch (Exception)
            {
            }

            return UsageExitCode;
        }

        private static int Check(string folder)
        {
            // The folder is found the same way as in Locate, then scanned again before any claim
            // is made.
            string resolved = folder;
            if (string.IsNullOrEmpty(resolved))
            {
                foreach (string candidate in InstallLocator.Candidates())
                {
                    try
                    {
                        if (!InstallScan.Scan(candidate).LooksLikeVanilla)
                        {
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    resolved = candidate;
                    break;
                }
            }

            if (string.IsNullOrEmpty(resolved))
            {
                Console.WriteLine(LauncherStatus.NoFolder().Text);
                return 1;
            }

            if (!InstallScan.Scan(resolved).LooksLikeVanilla)
            {
                Console.WriteLine(LauncherStatus.NotTheGame().Text);
                return 1;
            }

            // Another launcher holding this folder is reported before the check starts.
            string heldBy;
            // The claim is only a probe: it is released at the end of this using block, and
            // UpdateCheck.Run runs after that.
            using (InstallLock claim = InstallLock.TryAcquire(resolved, out heldBy))
            {
                if (claim == null)
                {
                    Console.WriteLine("Another launcher is using this folder. Close it and try again.");
                    if (!string.IsNullOrEmpty(heldBy))
                    {
                        Console.WriteLine(heldBy);
                    }
                    return 3;
                }
            }

            // Progress goes to the Printer. The final view sets the exit code: 2 when the launcher
            // must be replaced, otherwise 0 when play is enabled and 1 when it is not.
            LauncherStatus.View view = UpdateCheck.Run(resolved, new Printer(), CancellationToken.None, false);
            Console.WriteLine(view.Text);
            if (!string.IsNullOrEmpty(view.Detail))
            {
                Console.WriteLine(view.Detail);
            }

            if (view.MustExit)
            {
                return 2;
            }

            return view.PlayEnabled ? 0 : 1;
        }

        /// <summary>
        /// Prints one line per change of phase: reports of Download, Download and then Verify give
        /// two lines. Null reports are ignored, and _phase holds the last phase printed.
        /// </summary>
        private sealed class Printer : IProgress<UpdateProgress>
        {
            private string _phase;

            public void Report(UpdateProgress value)
            {
                if (value == null || value.Phase == _phase)
                {
                    return;
                }

                _phase = value.Phase;
                Console.WriteLine(LauncherStatus.Working(value).Text);
            }
        }
    }
}
