using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarveNia
{
    /// <summary>
    /// The folders a headless verb tries, in order, when no folder is named: where it was started
    /// from, the launcher's own folder, and the folder above it, since the launcher is usually
    /// placed in or beside the game folder.
    /// </summary>
    internal static class InstallLocator
    {
        internal static IEnumerable<string> Candidates()
        {
            string own = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return new[] { Environment.CurrentDirectory, own, Path.GetDirectoryName(own) }
                .Where(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }
}
