using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// Copies one client's add-ons and saved preferences (a WTF account folder) to other clients
    /// of the same expansion. Each destination is changed under a journal beside its install
    /// lock: the folders it replaces are moved aside before anything is written, so Recover can
    /// put them back after an interrupted copy.
    /// </summary>
    internal static class HubSetupTransfer
    {
        private const string AddonsPath = "Interface/AddOns";
        private const string AccountsPath = "WTF/Account";
        private const string StateFolder = "setup-transfer";
        private const string JournalName = "pending.json";
        private const string NoticeName = "notice.txt";
        private const string RecoveredNote = "An interrupted setup copy was undone; this client's add-ons and saved preferences were restored.";
        /// <summary>
        /// A place names the source account and the destination account, because one snapshot of
        /// the source serves every destination and each may put it under another account.
        /// </summary>
        private const char PlaceSeparator = '/';

        private sealed class Journal
        {
            public int Schema { get; set; }
            public List<Part> Parts { get; set; }
        }

        private sealed class Part
        {
            public string Live { get; set; }
            public string Backup { get; set; }
            public bool Existed { get; set; }
        }

        internal static List<HubClient> Targets(HubLibrary library, HubClient source, IEnumerable<string> ids)
        {
            var targets = new List<HubClient>();
            foreach (string id in ids)
            {
                HubClient target = library.Clients.FirstOrDefault(client => client.Id == id);
                if (target == null) throw new InvalidOperationException("A destination client is no longer in the list. Choose the destinations again.");
                if (target.Id == source.Id) throw new InvalidOperationException("Choose clients other than the one being copied.");
                // Add-ons and preferences of one expansion do not work in the other.
                if (target.Expansion != source.Expansion) throw new InvalidOperationException("Copy a setup only between clients of the same expansion.");
                if (targets.Contains(target)) throw new InvalidOperationException("Choose each destination client once.");
                targets.Add(target);
            }
            if (targets.Count == 0) throw new InvalidOperationException("Choose destination clients.");
            return targets;
        }

        /// <summary>
        /// The source's account folders whose saved preferences can be copied.
        /// </summary>
        internal static List<HubSetupContext> SourceContexts(HubLibrary library, HubClient source, HubWebsiteEnvironment environment)
        {
            if (library.Find(source.Id) != source) throw new InvalidOperationException("Choose a registered client.");
            string root = HubLibrary.ValidateFolderForReading(source.Folder, source.Expansion);
            return Accounts(root).Select(name => new HubSetupContext { Id = name, Label = name }).ToList();
        }

        /// <summary>
        /// Where the chosen source account would go in each destination: the account the
        /// destination client logs in with, else one with the source's name, else a new folder.
        /// Without a chosen account only the destinations are listed.
        /// </summary>
        internal static List<HubSetupDestination> Plan(HubClient source, List<HubClient> targets, string context,
            HubWebsiteEnvironment environment)
        {
            if (context != null && !Accounts(HubLibrary.ValidateFolderForReading(source.Folder, source.Expansion))
                .Contains(context, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("Choose the add-on preferences to copy.");
            var plan = new List<HubSetupDestination>();
            foreach (HubClient target in targets)
            {
                var destination = new HubSetupDestination { Id = target.Id, Name = target.Name };
                plan.Add(destination);
                if (context == null) continue;
                List<string> accounts = Accounts(HubLibrary.ValidateFolderForReading(target.Folder, target.Expansion));
                destination.Choices = accounts.Select(name => new HubSetupContext { Id = Place(context, name), Label = name }).ToList();
                // The game names account folders in capitals.
                string own = string.IsNullOrWhiteSpace(target.Account) ? null : target.Account.Trim().ToUpperInvariant();
                string match = accounts.FirstOrDefault(name => string.Equals(name, own, StringComparison.OrdinalIgnoreCase))
                    ?? accounts.FirstOrDefault(name => string.Equals(name, context, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    destination.Match = Place(context, match);
                    destination.MatchLabel = match;
                    continue;
                }
                string proposed = own != null && AddonCatalogue.IsPlainFolderName(own) ? own : context;
                destination.Proposed = Place(context, proposed);
                destination.ProposedLabel = proposed + " (new)";
            }
            return plan;
        }

        internal static string Label(string place)
        {
            string source, account;
            return Split(place, out source, out account) ? "account " + account : place;
        }

        internal static Snapshot Create(HubClient source, bool addons, bool savedPreferences, CancellationToken cancel)
        {
            string root = HubLibrary.ValidateFolderForReading(source.Folder, source.Expansion);
            var snapshot = new Snapshot(Path.Combine(Path.GetTempPath(), "norrimex-setup-" + Guid.NewGuid().ToString("N")));
            try
            {
                Directory.CreateDirectory(snapshot.Folder);
                if (addons)
                {
                    // Required add-ons are left out: every client keeps the ones its own update
                    // installed.
                    string live = Resolve(root, AddonsPath);
                    snapshot.Addons = Path.Combine(snapshot.Folder, "AddOns");
                    Directory.CreateDirectory(snapshot.Addons);
                    if (Directory.Exists(live))
                    {
                        foreach (string folder in Directory.GetDirectories(live))
                            if (!HubAddonService.IsRequired(Path.GetFileName(folder)))
                                CopyTree(root, folder, Path.Combine(snapshot.Addons, Path.GetFileName(folder)), cancel);
                        foreach (string file in Directory.GetFiles(live))
                            CopyFile(root, file, Path.Combine(snapshot.Addons, Path.GetFileName(file)));
                    }
                }
                if (savedPreferences)
                    foreach (string account in Accounts(root))
                    {
                        snapshot.Accounts[account] = Path.Combine(snapshot.Folder, "Account", account);
                        CopyTree(root, Resolve(root, AccountsPath + "/" + account), snapshot.Accounts[account], cancel);
                    }
                return snapshot;
            }
            catch
            {
                snapshot.Dispose();
                throw;
            }
        }

        internal static bool HasPending(string root)
        {
            return File.Exists(Path.Combine(InstallLock.DirectoryFor(root), StateFolder, JournalName));
        }

        /// <summary>
        /// Undoes an interrupted copy and returns the note for the player, or the note of an
        /// earlier recovery that was not acknowledged yet; null when there is nothing to say.
        /// </summary>
        internal static string Recover(string root)
        {
            string state = Path.Combine(InstallLock.DirectoryFor(root), StateFolder);
            string notice = Path.Combine(state, NoticeName);
            Guard(root, notice);
            if (!HasPending(root)) return File.Exists(notice) ? File.ReadAllText(notice) : null;
            string reason;
            using (InstallLock held = InstallLock.TryAcquire(root, out reason))
            {
                if (held == null) throw new IOException(reason);
                if (GameProcess.IsRunningFrom(root, out reason)) throw new IOException(reason ?? "Close this client's game window first.");
                Journal journal = ReadJournal(root);
                foreach (Part part in journal.Parts)
                {
                    string live = Resolve(root, part.Live);
                    string backup = Path.Combine(state, part.Backup);
                    Guard(root, backup);
                    // A backup means the move happened, so what is live now came from the copy.
                    // Without one the move did not happen: an existing folder is the original,
                    // and a folder that did not exist before came from the copy.
                    if (Directory.Exists(backup))
                    {
                        if (Directory.Exists(live)) Directory.Delete(live, true);
                        Directory.Move(backup, live);
                    }
                    else if (!part.Existed && Directory.Exists(live)) Directory.Delete(live, true);
                }
                // The notice is saved before the journal goes, so the player is told even when
                // the launcher stops right here.
                AtomicFile.Write(notice, Encoding.UTF8.GetBytes(RecoveredNote));
                File.Delete(Path.Combine(state, JournalName));
                return RecoveredNote;
            }
        }

        internal static void AcknowledgeNotice(string root)
        {
            string notice = Path.Combine(InstallLock.DirectoryFor(root), StateFolder, NoticeName);
            Guard(root, notice);
            if (File.Exists(notice)) File.Delete(notice);
        }

        /// <summary>
        /// Holds a private copy of the source's add-ons and account folders, taken once so every
        /// destination receives the same files. Dispose deletes the copy.
        /// </summary>
        internal sealed class Snapshot : IDisposable
        {
            internal readonly string Folder;
            internal string Addons;
            internal readonly Dictionary<string, string> Accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            internal Snapshot(string folder)
            {
                Folder = folder;
            }

            /// <summary>
            /// Replaces the target's add-ons (keeping its required ones) and, when place is not
            /// null, the account folder place names. The target's game must be closed.
            /// </summary>
            internal void Apply(HubClient target, string place, CancellationToken cancel)
            {
                string source = null, account = null;
                if (place != null && (!Split(place, out source, out account) || !Accounts.ContainsKey(source)))
                    throw new InvalidOperationException("Choose where the saved preferences go for " + target.Name + ".");
                if (Addons == null && account == null) return;
                string root = HubLibrary.ValidateFolder(target.Folder, target.Expansion);
                string reason;
                using (InstallLock held = InstallLock.TryAcquire(root, out reason))
                {
                    if (held == null) throw new IOException(reason);
                    if (GameProcess.IsRunningFrom(root, out reason)) throw new IOException(reason ?? "Close this client's game window first.");
                    if (HasPending(root)) throw new IOException("This client has an interrupted setup copy. Check it again first.");
                    string state = Path.Combine(InstallLock.DirectoryFor(root), StateFolder);
                    Guard(root, state);
                    // Without a journal any backup left here is from a finished copy.
                    foreach (string stale in new[] { "0", "1" }.Select(name => Path.Combine(state, name)).Where(Directory.Exists))
                        Directory.Delete(stale, true);
                    var moves = new List<Tuple<Part, string>>();
                    if (Addons != null) moves.Add(Tuple.Create(new Part { Live = AddonsPath, Backup = "0" }, Addons));
                    if (account != null) moves.Add(Tuple.Create(new Part { Live = AccountsPath + "/" + account, Backup = "1" }, Accounts[source]));
                    foreach (var move in moves) move.Item1.Existed = Directory.Exists(Resolve(root, move.Item1.Live));
                    // The journal is durable before the first move, so Recover always knows what
                    // to put back.
                    Directory.CreateDirectory(state);
                    AtomicFile.Write(Path.Combine(state, JournalName), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                        new Journal { Schema = 1, Parts = moves.Select(move => move.Item1).ToList() })));
                    foreach (var move in moves)
                    {
                        cancel.ThrowIfCancellationRequested();
                        string live = Resolve(root, move.Item1.Live);
                        string backup = Path.Combine(state, move.Item1.Backup);
                        if (move.Item1.Existed) Directory.Move(live, backup);
                        CopyTree(Folder, move.Item2, live, cancel);
                        // The destination keeps the required add-ons its own update installed.
                        if (move.Item1.Backup == "0" && move.Item1.Existed)
                            foreach (string folder in Directory.GetDirectories(backup).Where(folder => HubAddonService.IsRequired(Path.GetFileName(folder))))
                                CopyTree(root, folder, Path.Combine(live, Path.GetFileName(folder)), cancel);
                    }
                    // Removing the journal commits the copy; the backups are only clean-up.
                    File.Delete(Path.Combine(state, JournalName));
                    foreach (var move in moves)
                    {
                        try { if (Directory.Exists(Path.Combine(state, move.Item1.Backup))) Directory.Delete(Path.Combine(state, move.Item1.Backup), true); }
                        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
                    }
                }
            }

            public void Dispose()
            {
                // A private copy left in the temporary folder harms nothing, so a failed delete
                // does not turn a finished copy into an error.
                try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
            }
        }

        private static List<string> Accounts(string root)
        {
            string folder = Resolve(root, AccountsPath);
            if (!Directory.Exists(folder)) return new List<string>();
            string reason;
            // Linked account folders are left out rather than followed.
            return Directory.GetDirectories(folder).Where(path => FileSystemGuard.WalkIsClean(root, path, out reason))
                .Select(Path.GetFileName).Where(AddonCatalogue.IsPlainFolderName)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string Place(string source, string account)
        {
            return source + PlaceSeparator + account;
        }

        private static bool Split(string place, out string source, out string account)
        {
            source = account = null;
            string[] parts = (place ?? "").Split(PlaceSeparator);
            if (parts.Length != 2 || !AddonCatalogue.IsPlainFolderName(parts[0]) || !AddonCatalogue.IsPlainFolderName(parts[1])) return false;
            source = parts[0];
            account = parts[1];
            return true;
        }

        private static Journal ReadJournal(string root)
        {
            string path = Path.Combine(InstallLock.DirectoryFor(root), StateFolder, JournalName);
            Guard(root, path);
            Journal journal = null;
            try
            {
                // The journal lives inside the client folder, so only the two shapes Apply writes
                // are trusted to name what Recover deletes and moves.
                if (new FileInfo(path).Length <= 64 * 1024) journal = JsonConvert.DeserializeObject<Journal>(File.ReadAllText(path));
            }
            catch (JsonException) { }
            if (journal == null || journal.Schema != 1 || journal.Parts == null || journal.Parts.Count == 0 || journal.Parts.Count > 2 ||
                journal.Parts.Any(part => part == null || !(part.Live == AddonsPath && part.Backup == "0" ||
                    part.Live != null && part.Live.StartsWith(AccountsPath + "/", StringComparison.Ordinal) &&
                    AddonCatalogue.IsPlainFolderName(part.Live.Substring(AccountsPath.Length + 1)) && part.Backup == "1")) ||
                journal.Parts.Select(part => part.Backup).Distinct().Count() != journal.Parts.Count)
                throw new IOException("The interrupted setup copy record is unreadable. The client's files were left as they are.");
            return journal;
        }

        private static string Resolve(string root, string relative)
        {
            string path, reason;
            if (!SafePath.TryResolve(root, relative, out path, out reason)) throw new IOException(reason);
            Guard(root, path);
            return path;
        }

        private static void Guard(string root, string path)
        {
            string reason;
            if (!FileSystemGuard.WalkIsClean(root, path, out reason)) throw new IOException(reason ?? "A setup folder is linked, so it was left alone.");
        }

        /// <summary>
        /// Copies a folder tree without following links, checking cancellation between files.
        /// </summary>
        private static void CopyTree(string root, string from, string to, CancellationToken cancel)
        {
            var pending = new Stack<Tuple<string, string>>();
            pending.Push(Tuple.Create(from, to));
            while (pending.Count != 0)
            {
                var folder = pending.Pop();
                Guard(root, folder.Item1);
                Directory.CreateDirectory(folder.Item2);
                foreach (string file in Directory.GetFiles(folder.Item1))
                {
                    cancel.ThrowIfCancellationRequested();
                    CopyFile(root, file, Path.Combine(folder.Item2, Path.GetFileName(file)));
                }
                foreach (string child in Directory.GetDirectories(folder.Item1))
                    pending.Push(Tuple.Create(child, Path.Combine(folder.Item2, Path.GetFileName(child))));
            }
        }

        private static void CopyFile(string root, string from, string to)
        {
            Guard(root, from);
            File.Copy(from, to, false);
        }
    }
}
