using System;
using System.Collections.Generic;

namespace Norrimex.Updater
{
    // The outcome of one update.
    public sealed class UpdateResult
    {
        internal UpdateResult(UpdateOutcome outcome, string summary, IList<string> messages, IDictionary<string, PlannedActionKind> perPath)
        {
            Outcome = outcome;
            Summary = summary;
            // Null lists become empty ones, so callers can enumerate without checking.
            Messages = messages ?? new List<string>();
            PerPath = perPath ?? new Dictionary<string, PlannedActionKind>();
        }

        public UpdateOutcome Outcome { get; private set; }

        // Internal diagnosis only.
        public Exception DiagnosticError { get; internal set; }

        // One line describing the outcome, for the UI.
        public string Summary { get; private set; }

        public IList<string> Messages { get; private set; }

        public IDictionary<string, PlannedActionKind> PerPath { get; private set; }

        // Whether the game files are in a playable, self-consistent state.
        public bool Launchable {
            get {
                // Only these three outcomes allow the game to start. Every other outcome,
                // including one whose files may be fine, does not.
                return Outcome == UpdateOutcome.NoChange
                    || Outcome == UpdateOutcome.Applied
                    || Outcome == UpdateOutcome.AppliedWithLocalOverrides;
            }
        }
    }

    // Progress the updater reports while it works. Purely informational.
    public sealed class UpdateProgress
    {
        public string Phase { get; set; }
        public string CurrentFile { get; set; }
        public int FilesDone { get; set; }
        public int FilesTotal { get; set; }
        public long BytesDone { get; set; }
        public long BytesTotal { get; set; }
    }

    internal sealed class UpdateByteProgress : IProgress<long>
    {
        private readonly IProgress<UpdateProgress> sink;
        private readonly string phase;
        private readonly string label;
        private readonly long size;
        private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();

        internal UpdateByteProgress(IProgress<UpdateProgress> sink, string phase, string label, long size)
        {
            this.sink = sink;
            this.phase = phase;
            this.label = label;
            this.size = size;
        }

        public void Report(long value)
        {
            // The start and the full size are always reported; other values at most every 200 ms.
            if (value != 0 && value != size && clock.IsRunning && clock.ElapsedMilliseconds < 200) return;
            clock.Restart();
            sink.Report(new UpdateProgress { Phase = phase, CurrentFile = label, BytesDone = value, BytesTotal = size });
        }
    }
}
