/*
 * Holds a byte count and two flags, set only within this assembly.
 */
namespace Norrimex.Updater
{
    public sealed class VisualDownloadEstimate
    {
        public long Bytes { get; internal set; }
        public bool Conditional { get; internal set; }
        public bool UpperBound { get; internal set; }
    }
}
