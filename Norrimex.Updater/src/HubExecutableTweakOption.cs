namespace Norrimex.Updater
{
    /// <summary>
    /// One executable tweak as the player and the publishing view see it. The page receives it as
    /// JSON, so it carries only text; the bytes stay in ExecutableTweakPatch.
    /// </summary>
    public sealed class HubExecutableTweakOption
    {
        internal HubExecutableTweakOption(string id, string label, string description)
        {
            Id = id;
            Label = label;
            Description = description;
        }

        /// <summary>Stable identifier stored in selections and recipes.</summary>
        public string Id { get; private set; }
        public string Label { get; private set; }
        public string Description { get; private set; }
    }
}
