namespace Norrimex.Updater
{
    /// <summary>How an update request ended.</summary>
    public enum UpdateOutcome
    {
        /// <summary>
        /// NoChange is 0, so it is the default outcome.
        /// </summary>
        NoChange,
        Applied,
        AppliedWithLocalOverrides,
        Cancelled,
        Refused,
        Interrupted
    }
}
