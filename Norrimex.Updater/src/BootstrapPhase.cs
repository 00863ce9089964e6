namespace Norrimex.Updater
{
    /// <summary>How far an attempted update had got when a record was written.</summary>
    public enum BootstrapPhase
    {
        /// <summary>
        /// Members are numbered 0 to 5 in declaration order. If a record stores the number,
        /// reordering changes how old records read.
        /// </summary>
        Starting,
        BackingUp,
        Replacing,
        Confirming,
        Acknowledged,
        RolledBack
    }
}
