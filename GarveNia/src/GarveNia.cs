/*
 * Decides which launcher commands a user may run based on sign-in state, and lays out the
 * launcher's per-user folders, moving an older local profile into the roaming settings folder
 * once. HubSignInGate turns four state flags into one signed-in answer and, when signed out, lets
 * only a fixed set of commands through. HubStorage fixes every path in its constructor.
 * EnsureCreatedAndMigrate must then run before settings are read: it creates the settings folder,
 * checks a marker file, takes a lock, checks the marker again, copies the legacy files and writes
 * the marker last. Every path is checked up through its ancestors for linked files or folders
 * before it is used.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GarveNia;
using Norrimex.Updater;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace GarveNia {
    internal static class HubSignInGate {
        internal const string Message = "Log in or create an account before using the launcher.";

        /// <summary>
        /// Only a true result counts as signed in. For example, (true, true, true, false) gives
        /// false because an authorization is still in progress.
        /// </summary>
        internal static bool IsSignedIn(
            bool sessionAvailable,
            bool accountsVerified,
            bool authorizing,
            bool signingOut) {
            return sessionAvailable
                && accountsVerified
                && !authorizing
                && !signingOut;
        }

        /// <summary>
        /// Returns quietly when signed in. When signed out, only the listed commands pass; any
        /// other command, including null, falls to the default case and throws.
        /// </summary>
        internal static void RequireCommand(bool signedIn, string command) {
            if (signedIn) return;
            switch (command) {
                case "ready":
                case "startupSupport":
                case "cancelDownload":
                case "copyDiagnostics":
                case "refreshAccounts":
                case "cancelDuplicate":
                case "cancelDiscovery":
                case "exportDiagnostics":
                case "uiFault":
                case "connect":
                case "window":
                case "accountWindow":
                case "cancelConnect":
                case "cancelClients":
                case "openApproval":
                case "disconnect":
                case "forgetConnection":
                    return;
                default:
                    throw new InvalidOperationException(Message);
            }
        }
    }

    // Roaming settings and disposable caches deliberately use different roots.
    public sealed class HubStorage {
        /// <summary>
        /// While this file exists, migration counts as finished, so it is written only after every
        /// copy succeeds.
        /// </summary>
        private const string MigrationMarker = ".local-profile-migrated-v1";
        /// <summary>
        /// The 4 MiB cap also keeps the (int) cast of the stream length in CopyLegacyIfAbsent in
        /// range.
        /// </summary>
        private const int MaximumMigrationBytes = 4 * 1024 * 1024;

        public string SettingsDirectory { get; private set; }
        public string WebViewDirectory { get; private set; }
        public string PayloadCacheDirectory { get; private set; }
        public string LegacyDirectory { get; private set; }

        public HubStorage(string roamingRoot = null, string localRoot = null) {
            // A null root falls back to the current user's folder; Root rejects blank, relative or
            // drive-relative roots.
            roamingRoot = Root(roamingRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            localRoot = Root(localRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            SettingsDirectory = Path.Combine(roamingRoot, "Norrimex", "Launcher", "settings");
            LegacyDirectory = Path.Combine(localRoot, "Norrimex", "Launcher");
            WebViewDirectory = Path.Combine(LegacyDirectory, "WebView");
            PayloadCacheDirectory = Path.Combine(LegacyDirectory, "Downloads");
        }

        public void EnsureCreatedAndMigrate() {
            RefuseLinkedAncestors(SettingsDirectory);
            Directory.CreateDirectory(SettingsDirectory);
            string marker = Path.Combine(SettingsDirectory, MigrationMarker);
            RefuseLinkedAncestors(marker);
            // Fast path without locking; the check is repeated under the lock because another
            // process may finish migrating while this one waits.
            if (File.Exists(marker)) return;
            using (FileStream migrationLock = LockMigration(marker)) {
                RefuseLinkedAncestors(marker);
                if (File.Exists(marker)) return;
                MigrateLegacyFiles(marker);
            }
        }

        private static FileStream LockMigration(string marker) {
            Stopwatch timeout = Stopwatch.StartNew();
            for (;;) {
                // Low-word HResults 32 and 33 are Windows sharing and lock violations; these retry
                // every 25 ms for about 5 seconds, after which the exception propagates.
                try { return HubSettingsFile.Lock(marker, false); }
                catch (IOException exception) when (((exception.HResult & 0xFFFF) == 32
                    || (exception.HResult & 0xFFFF) == 33)
                  && timeout.Elapsed < TimeSpan.FromSeconds(5)) {
                    Thread.Sleep(25); continue;
                }
            }
        }

        private void MigrateLegacyFiles(string marker) {
            string library = Path.Combine(SettingsDirectory, "library.json");
            // The library is copied only when none exists here, there is no registry evidence and
            // a legacy copy exists; the evidence is checked again while holding the library lock.
            if (HubLibrary.PathIsMissing(library)
                && !HubLibrary.HasRegistryEvidence(SettingsDirectory, true)
                && !HubLibrary.PathIsMissing(Path.Combine(LegacyDirectory, "library.json"))) {
                using (HubSettingsFile.Lock(library, true)) {
                    if (!HubLibrary.HasRegistryEvidence(SettingsDirectory, false))
                        CopyLegacyIfAbsent("library.json");
                }
            }
            CopyLegacyIfAbsent("website-account.dpapi");
            // A failure before this point leaves no marker, so the next start tries the migration
            // again.
            WriteNewAtomically(marker, Encoding.UTF8.GetBytes("Migrated local profile v1.\r\n"));
        }

        private void CopyLegacyIfAbsent(string name) {
            string destination = Path.Combine(SettingsDirectory, name);
            RefuseLinkedAncestors(destination);
            if (File.Exists(destination)) return;
            string source = Path.Combine(LegacyDirectory, name);
            RefuseLinkedAncestors(source);
            if (!File.Exists(source)) return;
            byte[] bytes;
            using (FileStream stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // An oversized file stops migration with an exception and leaves both copies
                // untouched.
                if (stream.Length > MaximumMigrationBytes)
                    throw new InvalidDataException("The previous launcher profile is too large to migrate. Its files have been preserved.");
                bytes = new byte[(int)stream.Length];
                // Read may return fewer bytes than asked; a zero before the buffer is full means
                // the file shrank mid-copy.
                int total = 0; while (total < bytes.Length) {
                    int read = stream.Read(bytes, total, bytes.Length - total);
                    if (read == 0) throw new EndOfStreamException("The previous launcher profile changed while being copied.");
                    total += read;
                }
            }
            WriteNewAtomically(destination, bytes);
        }

        private static void WriteNewAtomically(string destination, byte[] bytes) {
            // The temporary file sits beside the destination so the move is a rename within one
            // folder; the finally block deletes it whether or not the move happened.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".new";
            try {
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                    // Flush(true) and WriteThrough put the bytes on disk before the rename makes
                    // them visible.
                    output.Write(bytes, 0, bytes.Length); output.Flush(true);
                }
                RefuseLinkedAncestors(destination);
                // If the move fails because another process has already created the destination,
                // that file is kept; any other failure is rethrown.
                try { File.Move(temporary, destination); }
                catch (IOException) {
                    RefuseLinkedAncestors(destination);
                    if (!File.Exists(destination)) throw;
                }
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        private static string Root(string root) {
            // "C:\Users" has root "C:\" (length 3) and is accepted; "C:" or "\Users" has a shorter
            // root and is rejected.
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root) || (Path.GetPathRoot(root).Length < 3 && Path.DirectorySeparatorChar == '\\'))
                throw new ArgumentException("An absolute Windows profile folder is required.");
            return Path.GetFullPath(root);
        }

        private static void RefuseLinkedAncestors(string path) {
            // Walks up to the volume root, where GetDirectoryName returns null and the loop ends.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current);
                 current = Path.GetDirectoryName(current)) {
                string reason; if (FileSystemGuard.IsReparsePoint(current, out reason))
                    throw new IOException("The launcher settings path uses a linked file or folder: " + current);
                // When the guard reports no link but gives a reason, the check itself failed, and
                // that reason is raised.
                if (reason != null) throw new IOException(reason);
            }
        }
    }
}
