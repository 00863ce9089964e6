namespace Norrimex.Updater
{
    using System;
    using System.IO;

    /// <summary>
    /// Turns a relative path from a release document into a path under a
    /// folder. Paths are judged as Windows would open them, with '/' and '\'
    /// both separating folders, so a name that Windows reads as something
    /// else (a device, a stream, a parent folder) never reaches the disk.
    /// </summary>
    public static class SafePath
    {
        private static readonly char[] Separators = { '/', '\\' };
        // ':' also covers drive letters and alternate data streams.
        private const string ForbiddenCharacters = "<>:\"|?*";

        public static bool IsAcceptableRelativePath(string path, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(path)) { reason = "the path is empty"; return false; }
            // A leading separator is rooted on the current drive, and "\\" starts a network path.
            if (path[0] == '/' || path[0] == '\\') { reason = "the path is rooted"; return false; }
            foreach (char c in path)
            {
                if (c < 32 || c == 127) { reason = "the path contains a control character"; return false; }
                if (ForbiddenCharacters.IndexOf(c) >= 0)
                {
                    reason = "the path contains the reserved character '" + c + "'";
                    return false;
                }
            }
            foreach (string part in path.Split(Separators))
            {
                if (part.Length == 0) { reason = "the path has an empty folder name"; return false; }
                if (part == "." || part == "..") { reason = "the path contains '" + part + "'"; return false; }
                // Windows drops a trailing dot or space, so such a name would alias another file.
                if (part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal))
                {
                    reason = "the name '" + part + "' ends with a dot or a space";
                    return false;
                }
                if (IsReservedDeviceName(part))
                {
                    reason = "the name '" + part + "' is a reserved device name";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Windows opens a device for these names whatever extension follows,
        /// so "NUL.txt" and "com1 .log" are devices too.
        /// </summary>
        public static bool IsReservedDeviceName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            int dot = name.IndexOf('.');
            string stem = (dot < 0 ? name : name.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
            switch (stem)
            {
                case "CON": case "PRN": case "AUX": case "NUL": case "CONIN$": case "CONOUT$":
                    return true;
            }
            if (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal)
                || stem.StartsWith("LPT", StringComparison.Ordinal)))
            {
                // Digits and the superscripts one to three all name a port.
                char port = stem[3];
                return (port >= '0' && port <= '9') || port == '\u00b9' || port == '\u00b2' || port == '\u00b3';
            }
            return false;
        }

        /// <summary>
        /// The full path of relative under root, or false with the reason.
        /// The result is checked to lie strictly inside root after Windows'
        /// own normalisation, so nothing can name root itself or leave it.
        /// </summary>
        public static bool TryResolve(string root, string relative, out string path, out string reason)
        {
            path = null;
            if (string.IsNullOrEmpty(root)) { reason = "no folder was given"; return false; }
            if (!IsAcceptableRelativePath(relative, out reason)) { return false; }
            string prefix;
            string full;
            try
            {
                prefix = Path.GetFullPath(root);
                if (prefix[prefix.Length - 1] != Path.DirectorySeparatorChar) { prefix += Path.DirectorySeparatorChar; }
                full = Path.GetFullPath(prefix + relative.Replace('/', Path.DirectorySeparatorChar)
                    .Replace('\\', Path.DirectorySeparatorChar));
            }
            catch (Exception error) when (error is ArgumentException || error is NotSupportedException
                || error is PathTooLongException || error is System.Security.SecurityException)
            {
                reason = "the path cannot be used: " + error.Message;
                return false;
            }
            // Windows folder names ignore case, so the containment test does too.
            if (full.Length <= prefix.Length || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                reason = "the path leads outside its folder";
                return false;
            }
            path = full;
            return true;
        }
    }
}
