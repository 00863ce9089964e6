namespace Norrimex.Updater
{
    /// <summary>
    /// Ready is first, so it is the default value.
    /// </summary>
    public enum LaunchGate
    {
        /// <summary>Safe to start</summary>
        Ready,
        Blocked,
        Restarting
    }
}
