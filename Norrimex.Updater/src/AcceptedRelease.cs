namespace Norrimex.Updater
{
    /// <summary>
    /// The record in .norrimex/accepted.json: the highest signed release generation this
    /// client folder has accepted, and the hash of that release's manifest bytes.
    /// </summary>
    public sealed class AcceptedRelease
    {
        public long Generation { get; set; }
        public string ManifestSha256 { get; set; }
        public string AcceptedUtc { get; set; }
    }
}
