using System;
using System.ComponentModel;
using System.Diagnostics;

namespace GarveNia
{
    /// <summary>
    /// A game process this launcher started, with what is needed to file its first minute and its
    /// exit against the launch that started it.
    /// </summary>
    internal sealed class HubTrackedGame
    {
        private readonly string diagnostic;
        private readonly string expansion;
        private readonly long? generation;
        private readonly int accountGeneration;
        private readonly DateTimeOffset? reportsSince;
        private readonly string folder;
        private readonly DateTimeOffset started;
        private bool minuteRecorded;

        internal HubTrackedGame(Process process, string diagnostic, string expansion, long? generation,
            int accountGeneration, DateTimeOffset? reportsSince, string folder)
        {
            Process = process ?? throw new ArgumentNullException("process");
            this.diagnostic = diagnostic;
            this.expansion = expansion;
            this.generation = generation;
            this.accountGeneration = accountGeneration;
            this.reportsSince = reportsSince;
            this.folder = folder;
            started = StartOf(process);
        }

        internal Process Process { get; }

        /// <summary>
        /// The install journey whose first process this is, or null when the launch was not the
        /// first one after an install.
        /// </summary>
        internal string FirstInstall { get; set; }

        /// <summary>
        /// Files the first minute of a freshly installed client once: an exit inside the minute is
        /// early-normal or early-error by its exit code, a game still running after it is running.
        /// A final sample that can no longer wait for the minute files it as lost.
        /// </summary>
        internal void ObserveMinute(HubActionStats stats, string connection, bool final = false)
        {
            if (minuteRecorded || FirstInstall == null || stats == null || !stats.IsBoundTo(connection))
                return;
            string outcome;
            bool exited;
            try { exited = Process.HasExited; }
            catch (InvalidOperationException) { exited = true; }
            catch (Win32Exception) { exited = true; }
            if (exited)
            {
                int code;
                long elapsed;
                if (!TryExit(out code, out elapsed))
                    outcome = "lost";
                else if (elapsed < HubGameExit.EarlyMilliseconds)
                    outcome = code == 0 ? "early-normal" : "early-error";
                else
                    outcome = "running";
            }
            else if ((DateTimeOffset.UtcNow - started).TotalMilliseconds >= HubGameExit.EarlyMilliseconds)
                outcome = "running";
            else if (final)
                outcome = "lost";
            else
                return;
            stats.FirstMinute(FirstInstall, outcome);
            minuteRecorded = true;
        }

        /// <summary>
        /// Keeps the exit on the launch record, and reports an early crash only while the sign-in
        /// and the report consent are still the ones the launch started under.
        /// </summary>
        internal void RecordExit(HubOperationHistory history, HubReports reports, int currentAccountGeneration)
        {
            int code;
            long elapsed;
            // Without an exit code there is nothing true to record.
            if (!TryExit(out code, out elapsed)) return;
            var exit = new HubGameExit(elapsed, code);
            if (diagnostic == null || expansion == null) return;
            history?.GameExit(diagnostic, expansion, exit);
            if (!exit.Early || code == 0 || reports == null || reportsSince == null
                || reports.Since != reportsSince.Value
                || currentAccountGeneration != accountGeneration
                || folder == null || !reports.CanScanCrashFolder(folder))
                return;
            reports.CaptureOperation("launch", expansion, generation, "early-exit", "",
                null, exit, null, null, history?.For(diagnostic));
        }

        private bool TryExit(out int code, out long elapsed)
        {
            code = 0;
            elapsed = 0;
            try
            {
                code = Process.ExitCode;
                DateTimeOffset ended;
                try { ended = new DateTimeOffset(Process.ExitTime.ToUniversalTime()); }
                catch (InvalidOperationException) { ended = DateTimeOffset.UtcNow; }
                // A clock step backwards must not make a negative duration.
                elapsed = Math.Max(0, (long)(ended - started).TotalMilliseconds);
                return true;
            }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return false; }
        }

        private static DateTimeOffset StartOf(Process process)
        {
            // StartTime throws once the process is gone or inaccessible; the tracking time is then
            // the nearest known start.
            try { return new DateTimeOffset(process.StartTime.ToUniversalTime()); }
            catch (InvalidOperationException) { return DateTimeOffset.UtcNow; }
            catch (Win32Exception) { return DateTimeOffset.UtcNow; }
            catch (NotSupportedException) { return DateTimeOffset.UtcNow; }
        }
    }
}
