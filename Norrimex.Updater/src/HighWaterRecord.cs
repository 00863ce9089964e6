namespace Norrimex.Updater
{
    /// <summary>
    /// What the high-water mark says about a folder: nothing accepted yet, a valid accepted
    /// release, or a record that cannot be trusted.
    /// </summary>
    public sealed class HighWaterRecord
    {
        public HighWaterRecord(HighWaterState state, AcceptedRelease release, string problem)
        {
            State = state;
            Release = release;
            Problem = problem;
        }

        public HighWaterState State { get; private set; }

        /// <summary>Set only when State is Valid.</summary>
        public AcceptedRelease Release { get; private set; }

        /// <summary>Why the record is Damaged; null otherwise.</summary>
        public string Problem { get; private set; }
    }
}
