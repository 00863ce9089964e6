namespace Norrimex.Updater
{
    /// <summary>How an interrupted update was settled on a later run.</summary>
    public enum RecoveryOutcome
    {
        /// <summary>
        /// NothingToDo is 0, so an unset outcome reads as NothingToDo.
        /// </summary>
        NothingToDo,

        Completed,

        NeedsDownload,

        Blocked
    }
}
