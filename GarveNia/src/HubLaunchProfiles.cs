/*
 * Keeps a per-expansion JSON file of launch profiles, each binding 1 to 10 distinct client
 * installations to distinct website accounts, plus at most one selected profile per website
 * origin. Loading reads the primary file under a size cap and parses it strictly; on failure it
 * records LoadError and checks whether the ".bak" copy parses, so that Restore can put it back.
 * Each mutation changes the in-memory lists first, then calls Persist, and undoes the in-memory
 * change if Persist throws. Persist holds an exclusive ".lock" file and requires the primary to
 * still hold the bytes last read. It makes sure ".bak" holds those bytes before the new primary is
 * written. Profiles of other origins stay in the file but are hidden from Items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GarveNia
{
    /// <summary>
    /// One instance serves one website origin and one expansion, but it reads and rewrites the
    /// profiles of every origin stored in the same file.
    /// </summary>
    public sealed class HubLaunchProfiles
    {
        public const string FileName = "launch-profiles.json";
        /// <summary>
        /// 1,048,576 bytes; the cap applies to reading both the primary and the backup, and to the
        /// serialized output before saving.
        /// </summary>
        const int MaxBytes = 1024 * 1024;
        readonly string _file;
        readonly string _origin;
        /// <summary>
        /// Holds profiles of all origins; Items and Find only see those whose WebsiteOrigin equals
        /// _origin.
        /// </summary>
        readonly List<HubLaunchProfile> _items = new List<HubLaunchProfile>();
        /// <summary>
        /// Keyed by origin string with ordinal comparison; the value is the selected profile id for
        /// that origin.
        /// </summary>
        readonly Dictionary<string, string> _selectedProfiles = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Exact bytes of the primary file as last read or written, or null when it was absent;
        /// every write compares the file on disk against them to detect outside changes.
        /// </summary>
        byte[] loadedBytes;
        /// <summary>
        /// Backup bytes that parsed successfully; set only while loading failed or the primary was
        /// missing, and cleared by Restore.
        /// </summary>
        byte[] recoveryBytes;
        /// <summary>
        /// SHA-256 hex of a primary larger than MaxBytes, recorded only when a readable backup
        /// exists, because the oversized bytes themselves are never kept.
        /// </summary>
        string oversizedHash;
        /// <summary>
        /// ParseDocument reuses MaxDepth for its reader, so the depth limit applies both to token
        /// scanning and to deserialization.
        /// </summary>
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 12
        };
        public string Expansion { get; private set; }
        public string LoadError { get; private set; }
        /// <summary>
        /// Builds a new filtered list on every access, using exact string equality with the
        /// normalized origin.
        /// </summary>
        public IReadOnlyList<HubLaunchProfile> Items
        { get { return _items.Where(p => p.WebsiteOrigin == _origin).ToList(); } }
        public string SelectedProfileId
        {
            // Returns "" when this origin has no selection or when the selected id is no longer
            // among Items.
            get
            {
                string id;
                return _selectedProfiles.TryGetValue(_origin, out id) && Items.Any(item => item.Id == id)
                    ? id : "";
            }
        }
        public HubLaunchProfiles(string dataDirectory, Uri websiteOrigin,
            string expansion = "vanilla")
        {
            // A relative Uri is rejected because AbsoluteUri below would throw for it.
            if (string.IsNullOrWhiteSpace(dataDirectory) || websiteOrigin == null
                || !websiteOrigin.IsAbsoluteUri)
            {
                throw new ArgumentException("A settings folder and website origin are required.");
            }
            Expansion = GameExpansion.Require(expansion);
            // The normalized absolute form is the key compared with each profile's WebsiteOrigin;
            // ParseDocument rejects stored origins that are not already in this form.
            _origin = websiteOrigin.AbsoluteUri;
            // "tbc" gets its own file name; any other accepted expansion uses FileName, and
            // ParseDocument rejects profiles whose Expansion differs from this one.
            _file = Path.Combine(Path.GetFullPath(dataDirectory), Expansion == "tbc"
                ? "tbc-launch-profiles.json" : FileName);
            // Storage failures end up in LoadError rather than being thrown, so the object can be
            // built even when saved profiles are unreadable.
            LoadFromDisk();
        }
        public void Select(string id)
        {
            // No selection is written while the file could not be loaded, so an unreadable file is
            // never overwritten here.
            if (LoadError != null) throw new InvalidOperationException(LoadError);
            // An empty or null id clears the selection; any other id must exist for this origin,
            // or Find throws before anything changes.
            id = string.IsNullOrEmpty(id) ? "" : Find(id).Id;
            var previous = SelectedProfileId;
            // An unchanged selection causes no file write.
            if (id == previous) return;
            if (id.Length == 0) _selectedProfiles.Remove(_origin);
            else _selectedProfiles[_origin] = id;
            // If saving fails, the previous selection is put back so memory keeps matching the
            // file on disk.
            try { Persist(); }
            catch
            {
                if (previous.Length == 0) _selectedProfiles.Remove(_origin);
                else _selectedProfiles[_origin] = previous;
                throw;
            }
        }
        public HubLaunchProfile Find(string id)
        {
            // ParseDocument rejects duplicate ids and new ids are fresh GUIDs, so at most one
            // profile matches.
            var profile = Items.SingleOrDefault(item => item.Id == id);
            if (profile == null) throw new InvalidOperationException("This launch profile is unavailable for the selected website.");
            return profile;
        }
        public HubLaunchProfile Save(string id, string name, IEnumerable<HubLaunchSlot> slots,
            HubLibrary library, HubAccountDirectory directory)
        {
            if (!ValidName(name)) throw new InvalidOperationException("Give the profile a name of 1 to 60 printable characters.");
            // The slots are copied so later changes to the caller's objects cannot alter the
            // stored profile; null entries are kept so ValidSlots rejects them.
            var copy = slots == null ? null : slots.Select(s => s == null ? null : new HubLaunchSlot
            {
                ClientId = s.ClientId, AccountId = s.AccountId, CharacterGuid = s.CharacterGuid
            }).ToList();
            if (!ValidSlots(copy)) throw new InvalidOperationException("Choose 1 to 10 different client installations with linked accounts.");
            // Resolve throws before any state changes if a client, account or character is no
            // longer valid; its result feeds the folder checks in PersistBindings.
            var chosen = Resolve(copy, library, directory);
            // A non-empty id must name a profile of this origin; an empty one creates a new
            // profile.
            var original = string.IsNullOrEmpty(id) ? null : Find(id);
            var saved = new HubLaunchProfile
            {
                Id = original == null ? Guid.NewGuid().ToString("N") : original.Id,
                Name = name.Trim(),
                WebsiteOrigin = _origin,
                Expansion = Expansion,
                Slots = copy
            };
            // An edited profile replaces the old one at the same position, keeping the stored
            // order.
            var index = original == null ? -1 : _items.IndexOf(original);
            if (index < 0) _items.Add(saved);
            else _items[index] = saved;
            // On failure the list is restored, either by removing the new profile or by putting
            // the original object back.
            try { PersistBindings(original, chosen); }
            catch
            {
                if (index < 0) _items.Remove(saved);
                else _items[index] = original;
                throw;
            }
            return saved;
        }
        /// <summary>
        /// Only client and account pairs that the previous version lacked are checked; for example,
        /// editing slots (A,1),(B,2) into (A,1),(C,3) checks only client C, and an edit with no new
        /// pair just calls Persist.
        /// </summary>
        void PersistBindings(HubLaunchProfile previous, List<HubResolvedLaunchSlot> chosen)
        {
            // For a new profile (previous is null) every chosen client is checked.
            var verified = chosen.Where(slot => previous == null || !previous.Slots.Any(old =>
                old.AccountId == slot.Account.Id && old.ClientId == slot.Client.Id)).Select(slot => slot.Client).ToList();
            if (verified.Count == 0) { Persist(); return; }
            var pins = new List<IDisposable>();
            var layouts = new List<(string Folder, string Locale)>();
            try
            {
                foreach (var client in verified)
                {
                    // Each pin stays held until the finally block, so it spans the scan below and
                    // the whole Persist call.
                    pins.Add(PinReplacementFolder(client.Folder, out _));
                    // The scan supplies the locale that the check inside Persist requires later.
                    var scan = InstallScan.Scan(client.Folder, Expansion);
                    if (!scan.LooksLikeSupportedClient)
                        throw new InvalidOperationException("Choose a usable " + GameExpansion.Label(Expansion) +
                            " installation for this profile. " + string.Join("; ", scan.Problems));
                    layouts.Add((client.Folder, scan.Locale));
                    // File.OpenRead shares only reading, so other processes cannot write these
                    // layout files while the handles are held.
                    foreach (var file in InstallScan.RequiredLayoutFiles(scan))
                        pins.Add(File.OpenRead(Path.Combine(client.Folder, file)));
                }
                // The full folder validation is repeated inside Persist with the scanned locale,
                // after the files have been pinned.
                Persist(() =>
                {
                    foreach (var layout in layouts)
                        RequireReplacementInstallation(layout.Folder, Expansion, layout.Locale);
                });
            }
            finally
            {
                foreach (var pin in pins) pin.Dispose();
            }
        }
        public void Remove(string id)
        {
            // Find throws when the id is not a profile of this origin; the LoadError guard comes
            // from Persist, and the catch below undoes the removal.
            var removed = Find(id);
            var index = _items.IndexOf(removed);
            var selected = SelectedProfileId;
            _items.RemoveAt(index);
            // The selection is cleared only when it pointed at the removed profile.
            if (selected == removed.Id) _selectedProfiles.Remove(_origin);
            try { Persist(); }
            catch
            {
                // The profile goes back at its old index so the order stays as it was.
                _items.Insert(index, removed);
                if (selected == removed.Id) _selectedProfiles[_origin] = selected;
                throw;
            }
        }
        /// <summary>
        /// Searches profiles of every origin, not only Items, with ordinal comparison of client
        /// ids.
        /// </summary>
        internal List<HubLaunchProfile> UsingClient(string clientId)
        { return _items.Where(p => p.Slots.Any(s => s.ClientId == clientId)).ToList(); }
        /// <summary>
        /// Sorts the affected profiles by id, serializes their id, name and slots to JSON and
        /// returns a 64-character lowercase SHA-256 hex, so any change to a profile using the
        /// client changes the result.
        /// </summary>
        internal string RemovalFingerprint(string clientId)
        {
            var affected = UsingClient(clientId).OrderBy(p => p.Id)
                .Select(p => new { p.Id, p.Name,
                    Slots = p.Slots.Select(s => new { s.ClientId, s.AccountId, s.CharacterGuid }) });
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(affected)))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Moves every slot of every profile, of any origin, that uses client from over to client
        /// to.
        /// </summary>
        internal void ReassignClient(string from, string to, HubLibrary library)
        {
            var source = library.Find(from);
            var destination = library.Find(to);
            if (GameExpansion.Require(source.Expansion) != Expansion ||
                GameExpansion.Require(destination.Expansion) != Expansion)
                throw new InvalidOperationException("Choose a replacement client of the same expansion.");
            if (from == to) throw new InvalidOperationException("Choose another client.");
            var profiles = UsingClient(from);
            // ValidSlots requires distinct clients within a profile, so a profile that already
            // uses the replacement would end up holding it twice.
            if (profiles.Any(p => p.Slots.Any(s => s.ClientId == to)))
                throw new InvalidOperationException("The replacement is already used in an affected profile. Choose an independent client.");
            // These are the live slot objects inside _items, so assigning ClientId changes the
            // stored profiles directly; the catch below sets them back.
            var slots = profiles.SelectMany(p => p.Slots).Where(s => s.ClientId == from).ToList();
            string expected;
            // The folder identity captured here is compared again inside Persist, so a folder
            // swapped between the two checks is rejected.
            using (PinReplacementFolder(destination.Folder, out expected))
            {
                RequireReplacementInstallation(destination.Folder, Expansion);
                foreach (var slot in slots) slot.ClientId = to;
                try {
                    // The replacement folder is pinned and validated a second time inside Persist
                    // before the write proceeds.
                    Persist(() => {
                        string verified;
                        using (PinReplacementFolder(destination.Folder, out verified))
                        {
                            if (verified != expected) throw new InvalidOperationException(
                                "The replacement client folder changed. Review it again.");
                            RequireReplacementInstallation(destination.Folder, Expansion);
                        }
                    });
                } catch {
                    foreach (var slot in slots) slot.ClientId = from;
                    throw;
                }
            }
        }
        /// <summary>
        /// Returns false for InvalidOperationException, which the two helpers also produce for I/O
        /// and access errors; other exceptions propagate.
        /// </summary>
        internal static bool ReplacementFolderAvailable(string folder, string expansion)
        {
            try {
                string directory;
                using (PinReplacementFolder(folder, out directory))
                    RequireReplacementInstallation(folder, expansion);
                return true;
            } catch (InvalidOperationException) {
                return false;
            }
        }
        /// <summary>
        /// I/O, access and invalid-operation errors become a single InvalidOperationException with
        /// a user message, keeping the cause as the inner exception.
        /// </summary>
        static void RequireReplacementInstallation(string folder, string expansion,
            string requiredLocale = null)
        {
            try {
                HubLibrary.ValidateFolder(folder, expansion, requiredLocale, true);
            } catch (Exception error) when (error is IOException ||
                error is UnauthorizedAccessException || error is InvalidOperationException) {
                throw new InvalidOperationException("Choose a usable " + GameExpansion.Label(expansion) +
                    " installation for this profile. " + error.Message, error);
            }
        }
        /// <summary>
        /// The returned handle keeps the folder pinned until disposed; I/O and access failures
        /// become InvalidOperationException so callers catch one type.
        /// </summary>
        static IDisposable PinReplacementFolder(string folder, out string identity)
        {
            try { return HubCopyRecovery.PinDirectory(folder, out identity, true); }
            catch (Exception error) when (error is IOException ||
                error is UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    "The client folder is unavailable. Reconnect its drive or choose another client.", error);
            }
        }
        public List<HubResolvedLaunchSlot> Resolve(HubLaunchProfile profile,
            HubLibrary library, HubAccountDirectory directory)
        {
            // The profile must belong to this instance's origin and expansion before its slots are
            // resolved.
            if (profile == null || profile.WebsiteOrigin != _origin || profile.Expansion != Expansion)
                throw new InvalidOperationException("This profile belongs to a different website.");
            return Resolve(profile.Slots, library, directory);
        }
        List<HubResolvedLaunchSlot> Resolve(IReadOnlyList<HubLaunchSlot> slots,
            HubLibrary library, HubAccountDirectory directory)
        {
            // The slots are checked again here because a profile passed in from outside may not
            // have passed Save's validation.
            if (!ValidSlots(slots) || library == null || directory == null || directory.Accounts == null)
                throw new InvalidOperationException("Connect the website and choose valid profile slots first.");
            var result = new List<HubResolvedLaunchSlot>();
            foreach (var slot in slots)
            {
                var client = library.Find(slot.ClientId);
                if (GameExpansion.Require(client.Expansion) != Expansion)
                    throw new InvalidOperationException("A profile cannot use a client from another expansion.");
                var account = directory.Accounts.SingleOrDefault(a => a.Id == slot.AccountId);
                if (account == null || string.IsNullOrWhiteSpace(account.Username))
                    throw new InvalidOperationException("A game account in this profile is no longer linked on the website.");
                // TBC slots also need the realm reported as "available" and the account's TBC
                // status as "ready".
                if (Expansion == "tbc")
                {
                    string realm;
                    string realmReady;
                    if (!directory.Realms.TryGetValue(Expansion, out realm) ||
                        realm != "available" ||
                        !account.Expansions.TryGetValue(Expansion, out realmReady) || realmReady != "ready")
                        throw new InvalidOperationException("This linked account is not ready on the TBC realm. Refresh accounts before trying again.");
                }
                // A CharacterGuid of 0 means no character; otherwise the character must match its
                // guid, the slot's account and this expansion.
                var character = slot.CharacterGuid == 0 ? null :
                    account.Characters.SingleOrDefault(c => c.Guid == slot.CharacterGuid &&
                        c.Account == slot.AccountId && c.Expansion == Expansion);
                if (slot.CharacterGuid != 0 && character == null)
                    throw new InvalidOperationException("A character in this profile no longer belongs to its selected account.");
                result.Add(new HubResolvedLaunchSlot { Client = client, Account = account, Character = character });
            }
            return result;
        }
        static bool ValidName(string name)
        {
            // Length is measured after trimming, but control characters are rejected anywhere; "
            // Raid  " passes and Save stores "Raid", while "\tRaid" fails even though Trim would
            // remove the tab.
            return !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 60 && !name.Any(char.IsControl);
        }
        static bool ValidSlots(IReadOnlyList<HubLaunchSlot> slots)
        {
            // Slot lists must hold between 1 and 10 entries.
            if (slots == null || slots.Count < 1 || slots.Count > 10) return false;
            if (slots.Any(s => s == null || !System.Guid.TryParse(s.ClientId, out _) ||
                s.AccountId <= 0 || s.CharacterGuid < 0)) return false;
            // Client ids are compared case-insensitively and account ids exactly; for example,
            // three slots where two share AccountId 7 give 2 distinct accounts against a count of
            // 3, so the list is rejected.
            var clients = slots.Select(s => s.ClientId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var accounts = slots.Select(s => s.AccountId).Distinct().Count();
            return clients == slots.Count && accounts == slots.Count;
        }
        string BackupPath { get { return _file + ".bak"; } }
        internal bool CanRestore { get { return recoveryBytes != null; } }
        void LoadFromDisk()
        {
            try {
                loadedBytes = ReadSnapshot(_file, IdentifyOversizedPrimary);
                if (loadedBytes == null)
                { if (ReadRecoveryCopy()) LoadError = "The saved profiles file is missing. A backup is available."; return; }
                ApplyDocument(ParseDocument(loadedBytes));
            }
            catch (Exception error) when (StorageFailure(error))
            {
                LoadError = "Saved profiles could not be read. Manual client selection is available.";
                // The backup is offered only when the primary existed, either read and unparsable
                // or oversized with its hash recorded.
                if (loadedBytes != null || oversizedHash != null)
                { if (!(error is NotSupportedException) && (CanRestore || ReadRecoveryCopy())) LoadError += " A backup is available."; }
                return;
            }
            // Create a missing backup without rewriting the primary; failing to
            // create it does not make the loaded profiles unavailable.
            try
            {
                // The backup check repeats under the writer lock so that two launchers do not both
                // create it.
                CheckPath(BackupPath);
                if (!File.Exists(BackupPath))
                    using (AcquireWriter())
                        if (!File.Exists(BackupPath)) WriteBackup(loadedBytes, null);
            }
            catch (Exception error) when (StorageFailure(error)) { }
        }
        /// <summary>
        /// Runs on a primary over MaxBytes: unless its first 4096 characters open an object that
        /// declares schema 1, it is treated as possibly from a newer launcher; otherwise the whole
        /// file is hashed for Restore, but only if the backup parses.
        /// </summary>
        void IdentifyOversizedPrimary(FileStream file)
        {
            var prefix = new char[4096];
            int read;
            // leaveOpen is true so the stream can be rewound and hashed after the reader is
            // disposed.
            using (var reader = new StreamReader(file, Encoding.UTF8,
                true, 1024, true)) read = reader.ReadBlock(prefix, 0, prefix.Length);
            var trimmed = new string(prefix, 0, read).TrimStart(' ', '\t', '\r', '\n');
            if (trimmed.Length == 0 || trimmed[0] != '{'
                || HubSettingsFile.ReadDeclaredSchema(trimmed) != 1)
                throw new NotSupportedException("The profiles file may require a newer launcher.");
            if (!ReadRecoveryCopy()) return;
            // Rewinds because the reader consumed the start of the stream.
            file.Position = 0;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                oversizedHash = Hashing.ToHex(sha.ComputeHash(file));
        }
        bool ReadRecoveryCopy()
        {
            try
            {
                // The backup must pass the same size cap and ParseDocument rules as the primary
                // before it is offered.
                var data = ReadSnapshot(BackupPath);
                if (data == null) return false;
                ParseDocument(data); recoveryBytes = data; return true;
            }
            catch (Exception error) when (StorageFailure(error))
            { LoadError = "The saved profiles could not be recovered from their backup. Manual client selection is available."; return false; }
        }
        static bool StorageFailure(Exception error)
        { return error is IOException || error is UnauthorizedAccessException || error is JsonException || error is InvalidDataException || error is ArgumentException || error is NotSupportedException; }
        static void CheckPath(string path)
        {
            string reason;
            // Failures become IOException so that StorageFailure handles them like other file
            // errors.
            if (!FileSystemGuard.WalkIsClean(Path.GetPathRoot(path), path, out reason))
                throw new IOException(reason ?? "A linked launcher settings path cannot be used.");
        }
        /// <summary>
        /// Returns null when the file or its directory is missing; a file over MaxBytes runs the
        /// hook, if given, and is then rejected.
        /// </summary>
        static byte[] ReadSnapshot(string path, Action<FileStream> oversized = null)
        {
            CheckPath(path);
            try
            {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (file.Length > MaxBytes)
                    {
                        if (oversized != null) oversized(file);
                        throw new InvalidDataException("The profiles file is too large.");
                    }
                    using (var reader = new BinaryReader(file))
                        return reader.ReadBytes((int)file.Length);
                }
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        /// <summary>
        /// Decoding is strict, a schema above 1 is reported as needing a newer launcher, only
        /// comments may follow the root object, and every profile is checked before the document is
        /// returned.
        /// </summary>
        Document ParseDocument(byte[] bytes)
        {
            Document document;
            using (var stream = new MemoryStream(bytes, false))
            using (var preamble = new StreamReader(stream, Encoding.UTF8, true))
            {
                // Peek forces the reader to detect the encoding from any byte order mark.
                preamble.Peek();
                // The detected encoding is cloned because setting DecoderFallback on a read-only
                // encoding such as Encoding.UTF8 throws.
                var strict = (Encoding)preamble.CurrentEncoding.Clone();
                strict.DecoderFallback = DecoderFallback.ExceptionFallback;
                // Decoding the raw bytes keeps the byte order mark as U+FEFF, which is trimmed
                // before parsing.
                var content = strict.GetString(bytes).TrimStart('\uFEFF');
                if (HubSettingsFile.ReadDeclaredSchema(content) > 1)
                    throw new NotSupportedException("The profiles file requires a newer launcher.");
                TextReader text = new StringReader(content);
                var scanner = new JsonTextReader(text) { MaxDepth = Json.MaxDepth, DateParseHandling = DateParseHandling.None };
                using (scanner)
                {
                    var root = JObject.Load(scanner);
                    while (scanner.Read())
                        if (scanner.TokenType != JsonToken.Comment) throw new InvalidDataException("Unexpected data after the profiles document.");
                    var declaredSchema = root.GetValue("schema", StringComparison.OrdinalIgnoreCase);
                    // Rejects a schema whose text parses as a number above 1, or an integer token
                    // too large for long; for example, 99999999999999999999 fails TryParse but is
                    // an Integer token, so it counts as newer.
                    if (declaredSchema != null && (long.TryParse(declaredSchema.ToString(),
                        out var declaredDigits) ? declaredDigits > 1 :
                        declaredSchema.Type == JTokenType.Integer)) throw new NotSupportedException(
                        "The profiles file requires a newer launcher.");
                    document = root.ToObject<Document>(JsonSerializer.Create(Json));
                }
            }
            if (document != null && document.Schema > 1) throw new NotSupportedException("The profiles file requires a newer launcher.");
            // After the newer-schema checks, anything other than exactly schema 1 with a profile
            // list of up to 100 entries is rejected as invalid.
            if (document == null || document.Schema != 1 || document.Profiles == null || document.Profiles.Count > 100)
                throw new InvalidDataException("Invalid saved profiles.");
            // Ids are compared ignoring case, so two ids that differ only in letter case count as
            // duplicates.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in document.Profiles)
            {
                System.Uri origin;
                // Each profile needs a GUID id, a unique id, this expansion, a valid name, an
                // origin already in normalized absolute form and valid slots; profiles of other
                // origins are checked too.
                if (profile == null || !System.Guid.TryParse(profile.Id, out _) || !ids.Add(profile.Id)
                    || profile.Expansion != Expansion || !ValidName(profile.Name)
                    || !Uri.TryCreate(profile.WebsiteOrigin, UriKind.Absolute, out origin)
                    || origin.AbsoluteUri != profile.WebsiteOrigin || !ValidSlots(profile.Slots))
                    throw new InvalidDataException("Invalid saved profile.");
            }
            if (document.SelectedProfiles?.Count > 100) throw new InvalidDataException("Too many saved profile selections.");
            return document;
        }
        /// <summary>
        /// Replaces all in-memory state; selections that do not point at an existing profile of the
        /// same origin are dropped.
        /// </summary>
        void ApplyDocument(Document doc)
        {
            _items.Clear();
            _items.AddRange(doc.Profiles);
            _selectedProfiles.Clear();
            if (doc.SelectedProfiles != null)
                foreach (var selection in doc.SelectedProfiles)
                    if (_items.Any(p => p.WebsiteOrigin == selection.Key && p.Id == selection.Value))
                        _selectedProfiles[selection.Key] = selection.Value;
        }
        FileStream AcquireWriter()
        {
            var lockPath = _file + ".lock"; CheckPath(lockPath);
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath));
            // FileShare.None makes a second writer's open fail with IOException; the caller
            // releases the lock by disposing the stream.
            var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try { HubLibrary.RefuseSharedWritableFile(stream, lockPath); return stream; }
            catch { stream.Dispose(); throw; }
        }
        static void RequireSnapshot(string path, byte[] expected)
        {
            var actual = ReadSnapshot(path);
            // A null expectation means the file must be absent; otherwise its contents must be
            // byte-for-byte equal.
            if (expected == null ? actual != null : actual == null || !expected.SequenceEqual(actual))
                throw new IOException("The saved profiles or their backup changed. Reopen the launcher to review the current files.");
        }
        /// <summary>
        /// Writes to a uniquely named ".new" file, flushes it to disk, runs beforeMove on that path
        /// and then moves it into place; File.Move without overwrite fails if the target appeared
        /// meanwhile, and the temporary file is deleted if it remains.
        /// </summary>
        static void WriteNew(string path, Action<FileStream> write, Action<string> beforeMove)
        {
            CheckPath(path);
            var candidate = path + "." + Guid.NewGuid().ToString("N") + ".new";
            try {
                using (var file = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { write(file); file.Flush(true); }
                beforeMove(candidate); CheckPath(path); File.Move(candidate, path);
            } finally { if (File.Exists(candidate)) File.Delete(candidate); }
        }
        /// <summary>
        /// With no old backup a new file is created; otherwise the existing backup is replaced only
        /// if it and the primary are unchanged, and the result is read back to confirm it.
        /// </summary>
        void WriteBackup(byte[] goodBytes, byte[] oldBackup)
        {
            // A brand-new backup must not write over a file that appeared in the meantime.
            if (oldBackup == null) WriteNew(BackupPath, output =>
            { output.Write(goodBytes, 0, goodBytes.Length); },
                temporary => RequireSnapshot(_file, loadedBytes));
            else Norrimex.Updater.AtomicFile.Write(BackupPath, goodBytes,
                () => { RequireSnapshot(BackupPath, oldBackup); RequireSnapshot(_file, loadedBytes); });
            RequireSnapshot(BackupPath, goodBytes);
        }
        void Persist(Action beforeReplace = null)
        {
            if (LoadError != null) throw new InvalidOperationException(LoadError);
            if (_items.Count > 100) throw new InvalidOperationException("The launch profile library is full.");
            // Serializes profiles of every origin together with all selections.
            var bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(
                new Document { Schema = 1, Profiles = _items, SelectedProfiles = _selectedProfiles },
                Formatting.Indented, Json));
            if (bytes.Length > MaxBytes) throw new InvalidOperationException("Launch profiles are too large to save.");
            // The output is parsed again so that no file is written that this class could not
            // load.
            ParseDocument(bytes);
            using (AcquireWriter())
            {
                // Checked under the lock: the primary must still hold what was last read, or be
                // absent if it was absent.
                RequireSnapshot(_file, loadedBytes);
                var existingBackup = ReadSnapshot(BackupPath);
                if (loadedBytes == null)
                {
                    // A backup without a primary is left for the user to review instead of being
                    // treated as an empty library.
                    if (existingBackup != null) throw new IOException(
                        "A backup already exists. Reopen the launcher to review the saved profiles.");
                    Norrimex.Updater.AtomicFile.Write(_file, bytes, () => {
                        RequireSnapshot(_file, null); RequireSnapshot(BackupPath, null);
                        if (beforeReplace != null) beforeReplace();
                    });
                    loadedBytes = bytes;
                    // On a first save the backup is best-effort; the new primary already counts as
                    // saved.
                    try { WriteBackup(loadedBytes, null); } catch (Exception e) when (StorageFailure(e)) { }
                    return;
                }
                var previous = loadedBytes;
                // When ".bak" already equals the previous primary it is not rewritten, and nothing
                // needs undoing on failure.
                bool backupReady = existingBackup != null && previous.SequenceEqual(existingBackup);
                if (!backupReady) WriteBackup(previous, existingBackup);
                try
                {
                    Norrimex.Updater.AtomicFile.Write(_file, bytes, () => {
                        RequireSnapshot(_file, loadedBytes); RequireSnapshot(BackupPath, previous);
                        if (beforeReplace != null) beforeReplace();
                    });
                }
                catch
                {
                    // If this call wrote the backup, it is undone after confirming it still holds
                    // the previous bytes: deleted when there was none, or restored to its old
                    // contents.
                    if (!backupReady) { RequireSnapshot(BackupPath, previous);
                        if (existingBackup == null) File.Delete(BackupPath);
                        else Norrimex.Updater.AtomicFile.Write(BackupPath, existingBackup,
                            () => RequireSnapshot(BackupPath, previous)); }
                    throw;
                }
                // loadedBytes advances only after a successful write, so the next Persist compares
                // against the file that is actually on disk.
                loadedBytes = bytes;
            }
        }
        void RequireDamagedPrimary()
        {
            // A damaged but readable primary is compared byte for byte; an oversized one is
            // compared by its recorded hash.
            if (oversizedHash == null) { RequireSnapshot(_file, loadedBytes); return; }
            RequirePreservedHash(_file, oversizedHash);
        }
        static void RequirePreservedHash(string path, string hash)
        {
            CheckPath(path);
            if (Hashing.Sha256File(path) != hash)
                throw new IOException("The unreadable profiles file changed. Reopen the launcher before restoring.");
        }
        /// <summary>
        /// Requires LoadError and a verified backup; it saves the damaged primary as
        /// ".unreadable-&lt;hash&gt;.json", replaces the primary with the backup bytes and reloads
        /// the state.
        /// </summary>
        internal void Restore()
        {
            if (LoadError == null || !CanRestore)
                throw new InvalidOperationException("No verified profile backup is available.");
            using (AcquireWriter())
            {
                var document = ParseDocument(recoveryBytes);
                RequireDamagedPrimary(); RequireSnapshot(BackupPath, recoveryBytes);
                string preserved = null;
                // When the primary was missing there is no hash and nothing is preserved.
                var damagedHash = oversizedHash ?? (loadedBytes == null
                    ? null : Hashing.Sha256Bytes(loadedBytes));
                if (damagedHash != null)
                {
                    preserved = _file + ".unreadable-" + damagedHash + ".json";
                    CheckPath(preserved);
                    // An existing preserved copy is kept, but its hash is still checked below.
                    if (!File.Exists(preserved))
                        WriteNew(preserved, output => { CheckPath(_file);
                            using (var primary = File.OpenRead(_file)) primary.CopyTo(output); },
                            temporary => RequirePreservedHash(temporary, damagedHash));
                    RequirePreservedHash(preserved, damagedHash);
                }
                // The primary, the backup and the preserved copy must all be unchanged as part of
                // the write.
                Norrimex.Updater.AtomicFile.Write(_file, recoveryBytes, () => {
                    RequireDamagedPrimary(); RequireSnapshot(BackupPath, recoveryBytes);
                    if (preserved != null) RequirePreservedHash(preserved, damagedHash); });
                ApplyDocument(document);
                loadedBytes = recoveryBytes;
                recoveryBytes = null;
                oversizedHash = null;
                LoadError = null;
            }
        }
        /// <summary>
        /// Serialized through Json with camel-case names, so the properties appear as "schema",
        /// "profiles" and "selectedProfiles".
        /// </summary>
        sealed class Document
        {
            public int Schema { get; set; }
            public List<HubLaunchProfile> Profiles { get; set; }
            public Dictionary<string, string> SelectedProfiles { get; set; }
        }
    }
}
