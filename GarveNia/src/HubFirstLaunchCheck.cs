/*
 * Builds a plain-text report on a client's WoW.exe version and agreement files for attaching to a
 * description. Inspect canonicalises the client folder and reads the executable's version only
 * after FileSystemGuard finds the path walk clean. For vanilla it compares eula.html and tos.html
 * with a fixed length and a fixed hash; otherwise it looks for a single locale folder and only
 * checks that the loose files can be read. Attach appends the finished report to a user
 * description under a length cap.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Norrimex.Updater;

namespace GarveNia
{
    static class HubFirstLaunchCheck
    {
        const string Eula = "e22cb50501e91c089726211b5ca63d88271bc6f5cea1510b87285d33238f7faa";
        const string Terms = "fccfbbf6956f4724dbafc19baf23f4f1c5a9786af85eb1c33cb1423f91bbd4fa";
        internal static string Inspect(HubClient client)
        {
            // A null root leaves the version as unavailable, and every Status call then reports
            // the client as unavailable.
            string root = FileSystemGuard.CanonicalRoot(client.Folder, out _), checkVersion = "unavailable";
            if (root != null)
            {
                string executable = Path.Combine(root, "WoW.exe");
                try
                {
                    string identity; if (FileSystemGuard.WalkIsClean(root, executable, out identity))
                    {
                        FileVersionInfo version = FileVersionInfo.GetVersionInfo(executable);
                        if (version.FileMajorPart > 0)
                            checkVersion = version.FileMajorPart + "." + version.FileMinorPart + "." + version.FileBuildPart + " build " + version.FilePrivatePart;
                    }
                }
                catch (Exception e) when (FileProblem(e)) { }
            }
            bool vanilla = client.Expansion == "vanilla";
            string report = "First-launch file check · " + (vanilla ? "Vanilla" : "TBC") + " · WoW " + checkVersion;
            if (vanilla) return report + "\nStock Vanilla 1.12.1 English EULA: " + Status(root, "Data/eula.html", Eula, 17396) +
                    "\nStock Vanilla 1.12.1 English Terms: " + Status(root, "Data/tos.html", Terms, 48089);
            // Exactly one locale folder must exist, so a client with both enUS and deDE gets the
            // undetermined message.
            string[] locales = root == null ? new string[0] :
                new[] {"enUS", "enGB", "deDE", "frFR", "esES", "koKR", "zhCN", "zhTW", "ruRU"}.Where(loc => Directory.Exists(Path.Combine(root, "Data", loc))).ToArray();
            if (locales.Length != 1) return report + "\nAgreement files: active locale could not be determined.";
            string prefix = "Data/" + locales[0] + "/";
            return report + "\nLoose " + locales[0] + " EULA: " + Status(root, prefix + "eula.html") +
                "\nLoose " + locales[0] + " Terms: " + Status(root, prefix + "tos.html") + "\nTBC archive documents were not checked.";
        }
        static bool FileProblem(Exception e) { return e is IOException || e is UnauthorizedAccessException || e is ArgumentException
            || e is SecurityException || e is Win32Exception; }
        static string Status(string root, string relative, string hash = null, int length = 0)
        {
            if (root == null || !Directory.Exists(root)) return "client unavailable";
            // The walk check runs before the file is opened, and a walk that is not clean is
            // reported as unreadable.
            try { string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)), reparse;
            if (!FileSystemGuard.WalkIsClean(root, path, out reparse)) return "unreadable";
            // Without a hash, reading a single byte tells empty from readable; with a hash, the
            // length is compared first so a file of the wrong size is never hashed.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return hash == null ? stream.ReadByte() < 0 ? "empty" : "readable"
                    : stream.Length == length && Hashing.Sha256Stream(stream, CancellationToken.None) == hash ? "matches original" : "different from original"; }
            catch (FileNotFoundException) { return "missing"; }
            catch (DirectoryNotFoundException) { return "missing"; }
            catch (Exception e) when (FileProblem(e)) { return "unreadable"; }
        }
        internal static string Attach(string description, string check)
        {
            // A blank description yields the check alone, with no separator.
            if (string.IsNullOrWhiteSpace(description)) return check;
            // The 2 accounts for the blank-line separator, so a 500-character check allows
            // descriptions up to 2498 characters.
            if (description.Length + check.Length + 2 > 3000)
                throw new ArgumentException("With this file check attached, the description can contain up to " + (2998 - check.Length) + " characters.");
            return description + "\n\n" + check;
        }
    }
}
