using System.Collections.Generic;

namespace Norrimex.Updater
{
    /// <summary>
    /// What completing an interrupted update found, and whether to go on.
    ///
    /// A handful of values rather than a type with behaviour. The launcher folds
    /// a non-Blocked <see cref="RecoveryOutcome"/> into its overall verdict.
    /// </summary>
    public sealed class RecoveryResult
    {
        internal RecoveryResult(RecoveryOutcome outcome, string summary,
                                IList<string> stillNeeded, IList<string> messages,
                                bool allowBackupRestore = true)
        {
            Outcome = outcome;
            Summary = summary;
            // Null lists become empty ones, so callers can always iterate them.
            StillNeeded = stillNeeded ?? new List<string>();
            Messages = messages ?? new List<string>();
            // Backup restore is allowed unless the caller says otherwise.
            AllowBackupRestore = allowBackupRestore;
        }

        public RecoveryOutcome Outcome { get; private set; }
        public string Summary { get; private set; }

        /// <summary>
        /// The files the recovery could not supply, named by their signed
        /// relative path.
        /// </summary>
        public IList<string> StillNeeded { get; private set; }

        public IList<string> Messages { get; private set; }

        /// <summary>
        /// Whether a verified backup may be put back to settle a blocked outcome.
        /// </summary>
        internal bool AllowBackupRestore { get; private set; }

        public bool Launchable
        {
            // NeedsDownload and Blocked are not launchable. Only NothingToDo and Completed are.
            get { return Outcome == RecoveryOutcome.NothingToDo || Outcome == RecoveryOutcome.Completed; }
        }
    }
}
