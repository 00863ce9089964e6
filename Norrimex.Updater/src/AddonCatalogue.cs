namespace Norrimex.Updater
{
    /// <summary>
    /// Rules shared by everything that turns a catalogue name into a place on disk.
    /// </summary>
    public static class AddonCatalogue
    {
        private static readonly char[] Separators = { '/', '\\' };

        /// <summary>
        /// True for one folder name that stays where it is put: no separator, and nothing SafePath
        /// refuses in a Windows name (".", "..", a drive or stream colon, a control character, a
        /// device name, or a trailing dot or space that would let two names meet in one folder).
        /// </summary>
        public static bool IsPlainFolderName(string name)
        {
            string reason;
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(Separators) < 0 &&
                SafePath.IsAcceptableRelativePath(name, out reason);
        }
    }
}
