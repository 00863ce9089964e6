namespace Norrimex.Updater
{
    /// <summary>
    /// Stand-in: the reviewed byte sites of the high-resolution texture patch are not in this
    /// tree. Its one site expects two bytes of which neither state is the "MZ" every executable starts with, so a recipe
    /// that includes it refuses to inspect or build the client instead of writing unreviewed
    /// bytes.
    /// </summary>
    internal static class HighResolutionTexturePatch
    {
        internal const string Id = "mb-high-resolution-textures";

        internal static ExecutableTweakPatch Create()
        {
            return new ExecutableTweakPatch(new HubExecutableTweakOption(Id,
                "High-resolution textures",
                "Required support for the release's high-resolution textures."),
                new ExecutableTweakSite(0, new byte[] { 0, 0 }, new byte[] { 0, 1 }));
        }
    }
}
