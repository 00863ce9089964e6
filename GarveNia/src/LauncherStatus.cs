using System;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// Turns what the updater reports into the lines a player reads: the console verbs print
    /// them, and the window shows them beside a client.
    /// </summary>
    public static class LauncherStatus
    {
        /// <summary>One status line, with its tone and, while work runs, how far it has got.</summary>
        public sealed class View
        {
            internal View(string text, string detail, StatusTone tone, bool playEnabled, bool mustExit, ProgressView progress)
            {
                Text = text;
                Detail = detail;
                Tone = tone;
                PlayEnabled = playEnabled;
                MustExit = mustExit;
                Progress = progress ?? new ProgressView(0, null);
            }

            public string Text { get; private set; }
            public string Detail { get; private set; }
            public StatusTone Tone { get; private set; }
            public bool PlayEnabled { get; private set; }
            public bool MustExit { get; private set; }
            public ProgressView Progress { get; private set; }
        }

        /// <summary>How much of the current phase is done, from 0 to 1, and the file it is on.</summary>
        public sealed class ProgressView
        {
            internal ProgressView(double fraction, string file)
            {
                Fraction = fraction;
                File = file;
            }

            public double Fraction { get; private set; }
            public string File { get; private set; }
        }

        public static View NoFolder()
        {
            return new View("No game folder was found. Name the folder that holds WoW.exe.", null, StatusTone.Alert, false, false, null);
        }

        public static View NotTheGame()
        {
            return new View("That folder does not hold the game. Choose the folder that holds WoW.exe and its Data folder.", null, StatusTone.Alert, false, false, null);
        }

        public static View Faulted(string message)
        {
            return new View("The update check failed.", message, StatusTone.Alert, false, false, null);
        }

        public static View Working(UpdateProgress update)
        {
            // Bytes are the finer measure, so they win over the file count when both are known.
            double fraction = update.BytesTotal > 0 ? (double)update.BytesDone / update.BytesTotal
                : update.FilesTotal > 0 ? (double)update.FilesDone / update.FilesTotal : 0;
            string text = string.IsNullOrEmpty(update.Phase) ? "Working…" : char.ToUpperInvariant(update.Phase[0]) + update.Phase.Substring(1) + "…";
            return new View(text, null, StatusTone.Busy, false, false, new ProgressView(Math.Max(0, Math.Min(1, fraction)), update.CurrentFile));
        }

        /// <summary>
        /// The session's own summary is the text; its details, one a line, are the detail. A build
        /// with no update channel says so, because its refusal is not the player's fault.
        /// </summary>
        public static View Describe(UpdateSession session, bool configured)
        {
            string detail = string.Join(Environment.NewLine, session.Details);
            if (!configured) detail = "This build has no update channel." + (detail.Length == 0 ? "" : Environment.NewLine + detail);
            // A session that is ready without an update result started offline: the check itself
            // did not happen, so the verb reports it as failed.
            bool checkedAndReady = session.CanPlay && session.Update != null;
            StatusTone tone = checkedAndReady ? StatusTone.Normal : StatusTone.Alert;
            return new View(session.Summary, detail, tone, checkedAndReady, session.MustExit, null);
        }
    }
}
