/*
 * Persists small JSON records in store directories that mark client folders whose copy or download
 * has finished, and finds them again on a later scan. Write builds a record and writes it through
 * AtomicFile under a name derived from the upper-cased folder. Find reads each record through Read
 * and deletes it if it is invalid, stored under a name that does not match its folder, overlapping
 * a registered client, pointing at a folder that is gone, or carrying an identity the pinned
 * directory no longer reports. Surviving records come back as Found with the folder revalidated,
 * and Retire or Discard removes them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    static class HubFinishedClients
    {
        internal const string Extension = ".finished";
        /// <summary>
        /// The key is taken from the upper-cased folder, so paths that differ only in letter case
        /// share one record file.
        /// </summary>
        internal static string PathFor(string store, string folder)
        { return Path.Combine(store, HubCopyRecovery.Key(folder.ToUpperInvariant()) + Extension); }
        internal static void Write(string store, string kind, string folder, string identity,
            string name, string expansion, string copyFrom, string package = null)
        {
            var record = new JObject {["schema"] = 1, ["kind"] = kind, ["folder"] = folder, ["identity"] = identity,
                ["name"] = name, ["expansion"] = expansion, ["copyFrom"] = copyFrom, ["package"] = package};
            AtomicFile.Write(PathFor(store, folder), Encoding.UTF8.GetBytes(record.ToString(Formatting.None)));
        }
        internal static void Discard(string store, string folder) { Delete(PathFor(store, folder)); }
        internal static void Retire(Found item) { Delete(item.Record); }
        /// <summary>
        /// IO and access errors are swallowed, so a locked or read-only record simply stays and is
        /// met again on the next scan.
        /// </summary>
        static void Delete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        internal static List<Found> Find(IEnumerable<string> stores, IEnumerable<HubClient> registered)
        {
            // Materialised once because the overlap test walks the registered clients for every
            // record.
            var owned = registered.ToList();
            var result = new List<Found>();
            foreach (string store in stores)
            {
                if (!Directory.Exists(store)) continue;
                foreach (string record in Directory.GetFiles(store, "*" + Extension))
                {
                    Found verified = Read(record);
                    // Recomputing the expected file name and comparing it with the real one
                    // rejects a record that was copied or renamed to sit under another folder's
                    // key.
                    if (verified == null || !string.Equals(PathFor(store, verified.Folder), record, StringComparison.OrdinalIgnoreCase)
                        || owned.Any(client => HubClientDuplicator.Overlaps(verified.Folder, client.Folder)))
                    { Delete(record); continue; }
                    // Invalid-operation and invalid-data failures delete the record, while IO and
                    // access failures leave it in place for a later scan.
                    try
                    {
                        string parent = Path.GetDirectoryName(verified.Folder);
                        // When the parent directory is unavailable the record is skipped but kept,
                        // unlike a missing folder under an existing parent, which deletes it.
                        if (parent == null || !Directory.Exists(parent)) continue;
                        if (!Directory.Exists(verified.Folder)) { Delete(record); continue; }
                        string identity;
                        // The pin is taken only to read the directory identity, and the empty
                        // using body releases it at once.
                        using (HubCopyRecovery.PinDirectory(verified.Folder, out identity, false)) { }
                        if (identity != verified.Identity) { Delete(record); continue; }
                        verified.Folder = HubLibrary.ValidateFolder(verified.Folder, verified.Expansion);
                        result.Add(verified);
                    }
                    catch (InvalidOperationException) { Delete(record); }
                    catch (InvalidDataException) { Delete(record); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            return result;
        }
        static Found Read(string path)
        {
            try
            {
                // Bounded so an oversized record is not read whole.
                if (new FileInfo(path).Length > 8192) return null;
                var root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                string kind = (string)root["kind"], folder = (string)root["folder"], identity = (string)root["identity"];
                string name = (string)root["name"], expansion = (string)root["expansion"], checkFrom = (string)root["copyFrom"];
                string package = (string)root["package"];
                // Any failed rule rejects the whole record: schema must be 1, kind copy or
                // download, folder rooted with at most 1024 characters and no control characters,
                // identity 48 lowercase hex, name non-blank with at most 100 characters, expansion
                // vanilla or tbc, and copyFrom absent or 32 lowercase hex.
                if ((int?)root["schema"] != 1 || (kind != "copy" && kind != "download") ||
                    string.IsNullOrEmpty(folder) || folder.Length > 1024 || folder.Any(char.IsControl) ||
                    !Path.IsPathRooted(folder) || identity == null || !Regex.IsMatch(identity, "\\A[a-f0-9]{48}\\z") ||
                    string.IsNullOrWhiteSpace(name) || name.Length > 100 || name.Any(char.IsControl) ||
                    (expansion != "vanilla" && expansion != "tbc") ||
                    (checkFrom != null && !Regex.IsMatch(checkFrom, "\\A[a-f0-9]{32}\\z")))
                    return null;
                // The folder is normalised and its trailing separator trimmed, so C:\Games\Client\
                // becomes C:\Games\Client. A malformed package only drops to null and does not
                // reject the record.
                return new Found {Record = path, Folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),
                    Identity = identity, Name = name.Trim(), Expansion = expansion, CopyFrom = checkFrom, Kind = kind,
                    // A hand-edited record must not hand the parser a huge or non-hex string.
                    Package = package != null && package.Length == 64 && package.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) ? package : null};
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException ||
                e is ArgumentException || e is NotSupportedException || e is FormatException || e is InvalidCastException)
            {
                // Returning null makes Find delete the record, so unparsable or mistyped JSON
                // never survives a scan.
                return null;
            }
        }
        internal sealed class Found { internal string Record, Folder, Identity, Name, Expansion, CopyFrom, Kind, Package; }
    }
}
