using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GarveNia
{
    /// <summary>
    /// The registered game folders and the launcher preferences, kept as library.json in the
    /// settings folder. The bytes replaced by each save are kept as library.json.bak, so a damaged
    /// list can be put back from its previous copy.
    /// </summary>
    public sealed class HubLibrary
    {
        public const string FileName = "library.json";
        // StartupSupport reads library.json with the same 4 MiB bound.
        const int MaxBytes = 4 * 1024 * 1024;
        const int MaxClients = 5000;
        /// <summary>
        /// TypeNameHandling.None keeps type names in the file from choosing which classes are
        /// created, and MaxDepth limits nesting.
        /// </summary>
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 12
        };
        static readonly Regex ProfileName = new Regex("\\A[a-z0-9]+(?:-[a-z0-9]+)*\\z");
        readonly string _file;
        readonly List<HubClient> _clients = new List<HubClient>();
        readonly object _gate = new object();
        // What library.json held when it was last read or written; null while there is none.
        byte[] loadedBytes;
        // A readable previous copy, looked for only once the list failed to load.
        byte[] previousBytes;
        // The hash of an unreadable library.json, so recovery replaces only that same file.
        string damagedHash;
        bool recoverable;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, [Out] byte[] information, uint size);

        /// <summary>
        /// The field order must match the native by-handle record exactly.
        /// </summary>
        struct FileInformation
        {
            internal uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh,
                WriteLow, WriteHigh, VolumeSerial, SizeHigh, SizeLow, NumberOfLinks, IndexHigh, IndexLow;
        }

        public HubLibrary(string dataDirectory)
        {
            if (string.IsNullOrWhiteSpace(dataDirectory))
                throw new ArgumentException("A settings folder is required.");
            _file = Path.Combine(Path.GetFullPath(dataDirectory), FileName);
            Load();
        }

        public List<HubClient> Clients { get { return _clients; } }
        public HubPreferences Preferences { get; set; } = new HubPreferences();
        public string LoadError { get; private set; }
        // Only a list that was read and found damaged, or lost, may be replaced; a list that
        // could not be opened may be fine and is never written over.
        internal bool CanRecover { get { return LoadError != null && recoverable; } }
        internal bool CanRestorePrevious { get { return CanRecover && previousBytes != null; } }
        string PreviousPath { get { return _file + ".bak"; } }

        internal static HubLibrary LoadForHub(string dataDirectory)
        {
            var library = new HubLibrary(dataDirectory);
            // A missing list beside files that earlier lists leave behind was lost rather than
            // never made, so it is reported instead of silently starting empty.
            try
            {
                if (library.LoadError == null && library.loadedBytes == null
                    && HasRegistryEvidence(Path.GetDirectoryName(library._file), true))
                    library.Fail("The client list is missing.");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                library.LoadError = "The client list could not be opened. " + error.Message + " Reopen the launcher to try again.";
            }
            return library;
        }

        void Load()
        {
            try
            {
                loadedBytes = HubSettingsFile.Read(_file, MaxBytes, HashOversized);
                if (loadedBytes == null) return;
                Apply(Parse(loadedBytes));
            }
            catch (NotSupportedException error)
            {
                // A newer launcher's list is kept as it is and never offered a rewrite.
                LoadError = error.Message;
            }
            catch (Exception error) when (Damaged(error))
            {
                if (loadedBytes != null) damagedHash = Sha256(loadedBytes);
                Fail("The client list could not be read.");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                LoadError = "The client list could not be opened. " + error.Message + " Reopen the launcher to try again.";
            }
        }

        void HashOversized(FileStream file)
        {
            // The file is refused as damaged right after this; its hash lets recovery keep it.
            file.Position = 0;
            using (SHA256 sha = SHA256.Create()) damagedHash = Hex(sha.ComputeHash(file));
        }

        void Fail(string what)
        {
            recoverable = true;
            previousBytes = ReadPrevious();
            LoadError = what + (previousBytes != null
                ? " Restore its previous copy or a backup, or start a new list."
                : " Restore a backup or start a new list.");
        }

        byte[] ReadPrevious()
        {
            try
            {
                byte[] bytes = HubSettingsFile.Read(PreviousPath, MaxBytes);
                if (bytes == null) return null;
                Parse(bytes);
                return bytes;
            }
            catch (Exception error) when (Damaged(error) || error is IOException
                || error is UnauthorizedAccessException || error is NotSupportedException)
            {
                return null;
            }
        }

        static bool Damaged(Exception error)
        {
            // Decoding failures arrive as ArgumentException (DecoderFallbackException).
            return error is InvalidDataException || error is JsonException || error is ArgumentException
                || error is FormatException || error is InvalidCastException || error is OverflowException;
        }

        static Document Parse(byte[] bytes)
        {
            string text = HubSettingsFile.Decode(bytes);
            // The declared schema is read before the full parse, so a newer file is reported as
            // needing a newer launcher rather than as damaged.
            if (HubSettingsFile.ReadDeclaredSchema(text) > 1)
                throw new NotSupportedException("The client list was saved by a newer launcher. Update the launcher; the file was kept.");
            Document document;
            using (var reader = new JsonTextReader(new StringReader(text)) { MaxDepth = Json.MaxDepth, DateParseHandling = DateParseHandling.None })
            {
                JObject root = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // Only comments may follow the root object.
                while (reader.Read())
                    if (reader.TokenType != JsonToken.Comment) throw new InvalidDataException("Unexpected data after the client list.");
                document = root.ToObject<Document>(JsonSerializer.Create(Json));
            }
            if (document == null || document.Schema != 1 || document.Clients == null || document.Clients.Count > MaxClients)
                throw new InvalidDataException("The client list is invalid.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (Record record in document.Clients)
            {
                if (record == null || !IsId(record.Id) || !ids.Add(record.Id) || !ValidName(record.Name)
                    || !ValidFolderText(record.Folder) || (record.Expansion != "vanilla" && record.Expansion != "tbc")
                    || !ValidLabel(record.Account) || !ValidLabel(record.Character) || !ValidTweaks(record.OptionalTweaks)
                    || !ValidProfile(record.GraphicsProfile) || !ValidProfile(record.PendingGraphicsBaseline)
                    || !ValidLabel(record.Variant) || !ValidLabel(record.Resolution) || !ValidLabel(record.Performance))
                    throw new InvalidDataException("The client list holds an invalid client.");
            }
            document.Preferences = document.Preferences ?? new HubPreferences();
            document.Preferences.Validate();
            return document;
        }

        static byte[] Encode(Document document)
        {
            return new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(document, Formatting.Indented, Json));
        }

        void Apply(Document document)
        {
            _clients.Clear();
            _clients.AddRange(document.Clients.Select(record => record.ToClient()));
            Preferences = document.Preferences;
        }

        /// <summary>
        /// Returns false without writing while the list failed to load, so its file stays for
        /// recovery. Write failures throw.
        /// </summary>
        public bool Save()
        {
            if (LoadError != null) return false;
            if (_clients.Count > MaxClients) throw new InvalidOperationException("The client library is full.");
            byte[] next = Encode(new Document
            {
                Schema = 1,
                Clients = _clients.Select(Record.From).ToList(),
                Preferences = Preferences ?? new HubPreferences()
            });
            if (next.Length > MaxBytes) throw new InvalidOperationException("The client list is too large to save.");
            // The output must load under the same rules, so an unreadable list is never written.
            Parse(next);
            lock (_gate)
            {
                using (HubSettingsFile.Lock(_file))
                {
                    if (loadedBytes != null && loadedBytes.SequenceEqual(next)) return true;
                    if (loadedBytes != null)
                    {
                        // The bytes about to be replaced become the previous copy, written only
                        // while library.json still holds them.
                        byte[] current = loadedBytes;
                        HubSettingsFile.Check(PreviousPath);
                        AtomicFile.Write(PreviousPath, current, () => HubSettingsFile.Expect(_file, current, MaxBytes));
                    }
                    // Refuses to write when another launcher changed the file since it was read.
                    HubSettingsFile.Replace(_file, loadedBytes, next, MaxBytes);
                    loadedBytes = next;
                }
            }
            return true;
        }

        void RequireWritable()
        {
            if (LoadError != null) throw new InvalidOperationException(LoadError);
        }

        void Persist()
        {
            if (!Save()) throw new InvalidOperationException(LoadError);
        }

        /// <summary>
        /// Applies a change to one client and saves it; a failed change or save puts every stored
        /// choice and pending flag back.
        /// </summary>
        HubClient ChangeClient(string id, Action<HubClient> change)
        {
            RequireWritable();
            HubClient client = Find(id);
            var before = new Snapshot(client);
            try
            {
                change(client);
                Persist();
            }
            catch
            {
                before.Restore();
                throw;
            }
            return client;
        }

        public HubClient Find(string id)
        {
            return _clients.FirstOrDefault(client => client.Id == id)
                ?? throw new InvalidOperationException("This client is no longer registered.");
        }

        /// <summary>
        /// Registers a folder the caller has already validated. A parent passes on its choices to
        /// a copy or download made from it; an identity must still match the folder while the
        /// registration is saved.
        /// </summary>
        internal HubClient AddValidated(string folder, string name, HubClient parent = null,
            string expansion = "vanilla", string identity = null)
        {
            RequireWritable();
            expansion = GameExpansion.Require(expansion);
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder))
                throw new InvalidOperationException("Choose a local client folder.");
            folder = Path.GetFullPath(folder);
            folder = folder == Path.GetPathRoot(folder) ? folder : folder.TrimEnd(Path.DirectorySeparatorChar);
            if (!ValidName(name)) throw new ArgumentException("Enter a client name of at most 100 characters.");
            if (_clients.Count >= MaxClients) throw new InvalidOperationException("The client library is full.");
            RequireIndependent(folder);
            var client = new HubClient { Id = Guid.NewGuid().ToString("N"), Name = name.Trim(), Folder = folder, Expansion = expansion };
            if (parent != null && _clients.Contains(parent) && parent.Expansion == expansion)
            {
                client.OptionalTweaks = parent.OptionalTweaks == null ? null : new List<string>(parent.OptionalTweaks);
                client.AutoLogin = parent.AutoLogin;
                client.GraphicsProfile = parent.GraphicsProfile;
                client.ExplicitOriginalGraphics = parent.ExplicitOriginalGraphics;
            }
            SafeFileHandle pin = null;
            try
            {
                if (identity != null)
                {
                    string current;
                    pin = HubCopyRecovery.PinDirectory(folder, out current, false);
                    if (current != identity) throw new IOException("The client folder was replaced. Choose it again.");
                }
                _clients.Add(client);
                try { Persist(); }
                catch { _clients.Remove(client); throw; }
            }
            finally
            {
                if (pin != null) pin.Dispose();
            }
            return client;
        }

        internal HubClient AddExistingFolder(string folder, string name, string expansion)
        {
            RequireWritable();
            string root = ValidateFolder(folder, expansion);
            return AddValidated(root, string.IsNullOrWhiteSpace(name) ? Path.GetFileName(root) : name, null, expansion);
        }

        internal HubClient AddInspectedFolder(string folder, string name, string expansion)
        {
            RequireWritable();
            if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("Choose a client folder.");
            string root = ValidateFolder(folder, expansion, null, true);
            // Desktop previews come from their own setting and are never picked as regular clients.
            if (!PathIsMissing(Path.Combine(root, HubDesktopPreview.MarkerPath)))
                throw new InvalidOperationException("Choose a finished, regular client installation.");
            return AddValidated(root, string.IsNullOrWhiteSpace(name) ? Path.GetFileName(root) : name, null, expansion);
        }

        internal void RequireIndependent(string folder)
        {
            HubClient owner = _clients.FirstOrDefault(client => HubClientDuplicator.Overlaps(folder, client.Folder));
            if (owner != null)
                throw new InvalidOperationException("This folder overlaps " + owner.Name + ", which is already registered. Choose a separate client folder.");
        }

        internal void RequireMissingRegistration(HubClient client, string oldFolder)
        {
            if (client == null || !_clients.Contains(client) || !string.Equals(client.Folder, oldFolder, StringComparison.Ordinal))
                throw new InvalidOperationException("The selected client or account changed. Choose the folder again.");
            // Only a registration whose folder is gone is reconnected; a present folder is checked.
            if (client.State != "missing" && !PathIsMissing(oldFolder))
                throw new InvalidOperationException("This client's folder is available. Choose Check again instead.");
        }

        internal void ReconnectValidated(HubClient client, string oldFolder, string prepared)
        {
            RequireWritable();
            if (client == null || Find(client.Id) != client || !string.Equals(client.Folder, oldFolder, StringComparison.Ordinal))
                throw new InvalidOperationException("The client folder changed. Choose it again.");
            HubClient other = _clients.FirstOrDefault(item => item != client && HubClientDuplicator.Overlaps(prepared, item.Folder));
            if (other != null)
                throw new InvalidOperationException("This folder overlaps " + other.Name + ", which is already registered. Choose a separate client folder.");
            string before = client.Folder;
            client.Folder = prepared;
            try { Persist(); }
            catch { client.Folder = before; throw; }
            // The last check described the old folder, so the new one is checked before launch.
            client.State = "unchecked";
            client.CanLaunch = false;
            client.UpdateAvailable = true;
            client.Requirements = HubRequirement.Unknown();
            client.TweaksAvailable = false;
            client.Detail = "Check this client before launching.";
        }

        internal void Remove(string id)
        {
            RequireWritable();
            HubClient removed = Find(id);
            int index = _clients.IndexOf(removed);
            _clients.RemoveAt(index);
            try { Persist(); }
            catch { _clients.Insert(index, removed); throw; }
        }

        internal void Update(string id, string name, string account, string character, bool selected)
        {
            if (!ValidName(name)) throw new ArgumentException("Enter a client name of at most 100 characters.");
            if (!ValidLabel(account) || !ValidLabel(character))
                throw new ArgumentException("Enter an account and character label of at most 100 characters.");
            ChangeClient(id, client =>
            {
                client.Name = name.Trim();
                client.Account = account ?? "";
                client.Character = character ?? "";
                client.Selected = selected;
            });
        }

        internal void Select(string id, bool selected)
        {
            ChangeClient(id, client => client.Selected = selected);
        }

        internal void Move(string id, string target, bool after)
        {
            RequireWritable();
            HubClient moved = Find(id), anchor = Find(target);
            if (moved == anchor) return;
            List<HubClient> before = _clients.ToList();
            _clients.Remove(moved);
            _clients.Insert(_clients.IndexOf(anchor) + (after ? 1 : 0), moved);
            try { Persist(); }
            catch
            {
                _clients.Clear();
                _clients.AddRange(before);
                throw;
            }
        }

        /// <summary>
        /// Resets every preference to its default except the two kept values. With save false
        /// the caller persists, as PersistPreferences does.
        /// </summary>
        internal void SetPreferences(bool save, string lastReadNotes, bool? sendCrashReports)
        {
            var defaults = new HubPreferences { LastReadNotes = lastReadNotes ?? "" };
            if (sendCrashReports.HasValue) defaults.SendCrashReports = sendCrashReports.Value;
            defaults.Validate();
            if (!save)
            {
                Preferences = defaults;
                return;
            }
            RequireWritable();
            HubPreferences previous = Preferences;
            Preferences = defaults;
            try { Persist(); }
            catch { Preferences = previous; throw; }
        }

        internal void SetOptionalTweaks(string id, IEnumerable<string> tweaks)
        {
            if (tweaks == null) throw new ArgumentNullException(nameof(tweaks));
            var chosen = new HashSet<string>(tweaks, StringComparer.Ordinal);
            // Stored in catalogue order, so the same choice always saves the same file.
            List<string> ordered = HubExecutableTweaks.Options.Select(option => option.Id).Where(chosen.Contains).ToList();
            if (ordered.Count != chosen.Count) throw new InvalidOperationException("Choose options from this client's configuration.");
            ChangeClient(id, client =>
            {
                List<string> applied = client.AppliedTweaks ?? new List<string>();
                if (client.SupportedTweaks != null && client.SupportedTweaks.Count != 0
                    && ordered.Any(tweak => !client.SupportedTweaks.Contains(tweak) && !applied.Contains(tweak)))
                    throw new InvalidOperationException("This option arrives with a later game update.");
                client.OptionalTweaks = ordered;
                RefreshPending(client);
            });
        }

        internal void SetAutoLogin(string id, bool enabled)
        {
            ChangeClient(id, client =>
            {
                // The client has the stored wish installed unless a change of it was still pending.
                bool installed = client.AutoLoginPending ? !client.AutoLoginEnabled : client.AutoLoginEnabled;
                client.AutoLogin = enabled;
                client.AutoLoginEnabled = enabled;
                client.AutoLoginPending = client.AutoLoginAvailable && enabled != installed;
                RefreshPending(client);
            });
        }

        /// <summary>
        /// Stores the visual choice; "original" and null both ask for the original visuals. A
        /// baseline names what the client has installed when its check cannot tell, such as a
        /// withdrawn profile.
        /// </summary>
        internal void SetGraphicsProfile(string id, string profile, string baseline = null)
        {
            if (profile == "original") profile = null;
            if (!ValidProfile(profile) || !ValidProfile(baseline))
                throw new InvalidOperationException("Choose a graphics profile from this client.");
            ChangeClient(id, client =>
            {
                if (GameExpansion.Require(client.Expansion) != "vanilla")
                    throw new InvalidOperationException("Graphics profiles are available for Vanilla clients only.");
                client.GraphicsProfile = profile;
                // No profile is an explicit request for the original visuals, not "keep what is
                // installed".
                client.ExplicitOriginalGraphics = profile == null;
                if (baseline != null) client.PendingGraphicsBaseline = baseline;
                client.GraphicsPending = client.PendingGraphicsBaseline != null || !client.GraphicsVerified
                    || profile != client.AppliedGraphicsProfile;
                RefreshPending(client);
            });
        }

        internal void RestoreGraphicsPreference(string id, string profile, bool explicitOriginal, string baseline,
            bool pending, bool configurationPending)
        {
            ChangeClient(id, client =>
            {
                client.GraphicsProfile = profile;
                client.ExplicitOriginalGraphics = explicitOriginal;
                client.PendingGraphicsBaseline = baseline;
                client.GraphicsPending = pending;
                client.ConfigurationPending = configurationPending;
            });
        }

        /// <summary>
        /// After a check: a verified client with nothing pending has its choice installed, so the
        /// recorded baseline is done and installed visuals can be identified again.
        /// </summary>
        internal void AcknowledgeGraphics(HubClient client)
        {
            if (client == null || !_clients.Contains(client) || LoadError != null || client.PendingGraphicsBaseline == null
                || !client.GraphicsVerified || client.GraphicsPending)
                return;
            ChangeClient(client.Id, item => item.PendingGraphicsBaseline = null);
        }

        /// <summary>
        /// Drops a pending visual change and keeps what the client has installed. The option must
        /// still name the pending choice the player saw.
        /// </summary>
        internal void CancelPendingVisual(string id, string option)
        {
            ChangeClient(id, client =>
            {
                if (GameExpansion.Require(client.Expansion) != "vanilla")
                    throw new InvalidOperationException("Choose a Vanilla client first.");
                bool pending = client.GraphicsPending || client.PendingGraphicsBaseline != null;
                if (!pending || option != (client.GraphicsEditProfile ?? "original"))
                    throw new InvalidOperationException("This visual change is no longer pending. Review the client again.");
                client.GraphicsProfile = null;
                client.ExplicitOriginalGraphics = false;
                client.PendingGraphicsBaseline = null;
                client.GraphicsPending = false;
                RefreshPending(client);
            });
        }

        internal void SetVisualSelection(string id, string releaseHash, string startingProfile, string target)
        {
            HubClient client = Find(id);
            // The review covers the release and starting profile; baseline and applied state are
            // the client's own at this moment.
            HubContentOptions.ApplySelection(this, client, releaseHash, startingProfile, client.PendingGraphicsBaseline,
                client.GraphicsVerified ? client.AppliedGraphicsProfile ?? "original" : null, target);
        }

        internal void SetContentOption(string id, string kind, string option, bool install)
        {
            HubClient client = Find(id);
            // Restoring the original visuals replaces the withdrawn profile the option names.
            if (kind == "restoreGraphics") HubContentOptions.RestoreOriginal(this, client, option, client.GraphicsReleaseHash);
            else HubContentOptions.Choose(this, client, kind, option, install);
        }

        /// <summary>
        /// Copies the source's executable options and, with copySettings, its visual and login
        /// choices into the target. beforeSave runs right before the target is saved and may
        /// refuse the copy.
        /// </summary>
        internal void CopySetupChoices(HubClient source, HubClient target, bool copyExecutable, bool copySettings,
            string baseline, Action beforeSave)
        {
            if (source == null || target == null || source == target || Find(source.Id) != source || Find(target.Id) != target
                || GameExpansion.Require(source.Expansion) != GameExpansion.Require(target.Expansion))
                throw new InvalidOperationException("Choose a registered destination client of the same expansion.");
            if (!ValidProfile(baseline)) throw new InvalidOperationException("The destination's installed visuals could not be verified.");
            ChangeClient(target.Id, client =>
            {
                if (copyExecutable)
                    client.OptionalTweaks = new List<string>(source.OptionalTweaks ?? source.AppliedTweaks ?? new List<string>());
                if (copySettings)
                {
                    if (client.Expansion == "vanilla")
                    {
                        client.GraphicsProfile = source.GraphicsEditProfile;
                        // Original is copied as a choice only when the source made or verified it.
                        client.ExplicitOriginalGraphics = client.GraphicsProfile == null
                            && (source.ExplicitOriginalGraphics || source.GraphicsVerified);
                        if (baseline != null) client.PendingGraphicsBaseline = baseline;
                        client.GraphicsPending = true;
                    }
                    client.AutoLogin = source.AutoLogin;
                }
                // The copied choices reach the target's files only through its next update.
                client.ConfigurationPending = true;
                if (beforeSave != null) beforeSave();
            });
        }

        static void RefreshPending(HubClient client)
        {
            bool tweaksDiffer = client.OptionalTweaks != null
                && !new HashSet<string>(client.OptionalTweaks, StringComparer.Ordinal).SetEquals(client.AppliedTweaks ?? new List<string>());
            client.ConfigurationPending = tweaksDiffer || client.GraphicsPending || client.AutoLoginPending || client.BaselinePending;
        }

        internal void Recover(string backupPath, bool sendCrashReports)
        {
            RequireRecoverable();
            Document document;
            if (backupPath == null)
            {
                document = new Document { Schema = 1, Clients = new List<Record>(), Preferences = new HubPreferences() };
            }
            else
            {
                byte[] bytes = HubSettingsFile.Read(backupPath, MaxBytes);
                if (bytes == null) throw new FileNotFoundException("The chosen backup could not be found.", backupPath);
                try { document = Parse(bytes); }
                catch (Exception error) when (Damaged(error))
                {
                    throw new InvalidDataException("The chosen file is not a readable client list.", error);
                }
            }
            Replace(document, sendCrashReports, null);
        }

        internal void RecoverPrevious(bool sendCrashReports)
        {
            RequireRecoverable();
            if (previousBytes == null) throw new InvalidOperationException("No readable previous client list is available.");
            byte[] previous = previousBytes;
            Replace(Parse(previous), sendCrashReports, previous);
        }

        void RequireRecoverable()
        {
            if (!CanRecover) throw new InvalidOperationException("Reopen the launcher to check the client list again.");
        }

        /// <summary>
        /// Writes the recovered list over the damaged or missing one. The damaged file is kept as
        /// library.json.unreadable-&lt;hash&gt;.json first, and nothing is written if either file
        /// changed since it was reviewed.
        /// </summary>
        void Replace(Document document, bool sendCrashReports, byte[] expectedPrevious)
        {
            document.Preferences.SendCrashReports = sendCrashReports;
            document.Preferences.Validate();
            byte[] next = Encode(document);
            Parse(next);
            lock (_gate)
            {
                using (HubSettingsFile.Lock(_file))
                {
                    Action unchanged = () =>
                    {
                        RequireDamagedPrimary();
                        if (expectedPrevious != null) HubSettingsFile.Expect(PreviousPath, expectedPrevious, MaxBytes);
                    };
                    unchanged();
                    if (damagedHash == null)
                    {
                        HubSettingsFile.Create(_file, next, unchanged);
                    }
                    else
                    {
                        string preserved = _file + ".unreadable-" + damagedHash + ".json";
                        HubSettingsFile.Check(preserved);
                        if (PathIsMissing(preserved))
                            HubSettingsFile.Create(preserved, output =>
                            {
                                using (FileStream primary = HubSettingsFile.OpenRead(_file)) primary.CopyTo(output);
                            }, RequireDamagedPrimary);
                        if (Sha256File(preserved) != damagedHash)
                            throw new IOException("The unreadable client list could not be kept. Nothing was replaced.");
                        AtomicFile.Write(_file, next, unchanged);
                    }
                    loadedBytes = next;
                }
            }
            Apply(document);
            LoadError = null;
            recoverable = false;
            previousBytes = null;
            damagedHash = null;
        }

        void RequireDamagedPrimary()
        {
            // Missing when reviewed means missing now; damaged means the same bytes now.
            string now = PathIsMissing(_file) ? null : Sha256File(_file);
            if (now != damagedHash) throw new IOException("The client list changed. Reopen the launcher to review it.");
        }

        static string Sha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }

        static string Sha256File(string path)
        {
            using (FileStream file = HubSettingsFile.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(file));
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        static bool IsId(string id)
        {
            // Only the 32 lowercase digits Guid "N" writes, so one client has one spelling.
            Guid parsed;
            return Guid.TryParseExact(id, "N", out parsed) && parsed.ToString("N") == id;
        }

        static bool ValidName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 100 && !name.Any(char.IsControl);
        }

        static bool ValidLabel(string label)
        {
            return label == null || (label.Length <= 100 && !label.Any(char.IsControl));
        }

        static bool ValidFolderText(string folder)
        {
            return !string.IsNullOrWhiteSpace(folder) && folder.Length <= 1024 && !folder.Any(char.IsControl)
                && Path.IsPathRooted(folder);
        }

        static bool ValidTweaks(List<string> tweaks)
        {
            return tweaks == null || (tweaks.Count <= 64
                && tweaks.All(tweak => !string.IsNullOrEmpty(tweak) && tweak.Length <= 64 && !tweak.Any(char.IsControl)));
        }

        static bool ValidProfile(string profile)
        {
            return profile == null || (profile.Length <= 256 && ProfileName.IsMatch(profile));
        }

        /// <summary>
        /// The folder resolved to its final local path, reached only through ordinary folders.
        /// Damaged game files are left to the check that reads them.
        /// </summary>
        internal static string ValidateFolderForReading(string folder, string expansion)
        {
            GameExpansion.Require(expansion);
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder) || folder.StartsWith(@"\\", StringComparison.Ordinal))
                throw new InvalidOperationException("Choose a local client folder.");
            string full = Path.GetFullPath(folder);
            if (!Directory.Exists(full)) throw new DirectoryNotFoundException(HubClient.FolderUnavailableDetail);
            string reason;
            string root = FileSystemGuard.CanonicalRoot(full, out reason);
            if (root == null) throw new IOException("The client folder cannot be used: " + reason + ".");
            // A junction or link on the way could lead to files other than the registered ones.
            if (!FileSystemGuard.WalkIsClean(Path.GetPathRoot(root), root, out reason))
                throw new IOException(reason ?? "The client folder path uses a linked folder.");
            return root;
        }

        /// <summary>
        /// Also requires InstallScan to find the expansion's client there (in requiredLocale for
        /// TBC when given). finished refuses the launcher's temporary copy and download folders.
        /// </summary>
        internal static string ValidateFolder(string folder, string expansion, string requiredLocale = null, bool finished = false)
        {
            string root = ValidateFolderForReading(folder, expansion);
            expansion = GameExpansion.Require(expansion);
            InstallScanResult scan = InstallScan.Scan(root, expansion, requiredLocale);
            if (!scan.LooksLikeSupportedClient)
                throw new InvalidOperationException("This folder is not a usable " + GameExpansion.Label(expansion) +
                    " client: " + string.Join("; ", scan.Problems).TrimEnd('.') + ".");
            if (finished) HubDiscovery.RequireFinishedFolder(root);
            return root;
        }

        // A client that starts must be a finished installation, never a work folder.
        internal static string ValidateFolderForPlay(string folder, string expansion)
        {
            return ValidateFolder(folder, expansion, null, true);
        }

        /// <summary>
        /// The volume serial and 128-bit file id of an open file or folder as 48 lowercase hex
        /// digits. A link, or a file where a folder was expected (or the reverse), is refused.
        /// </summary>
        internal static string CopyIdentity(SafeFileHandle handle, bool directory)
        {
            if (handle == null || handle.IsInvalid || handle.IsClosed)
                throw new IOException("The client file or folder could not be opened.");
            FileInformation information;
            if (!GetFileInformationByHandle(handle, out information))
                throw new IOException("The client file or folder could not be inspected.", new Win32Exception(Marshal.GetLastWin32Error()));
            bool isDirectory = (information.Attributes & (uint)FileAttributes.Directory) != 0;
            if ((information.Attributes & (uint)FileAttributes.ReparsePoint) != 0 || isDirectory != directory)
                throw new IOException("The client file or folder is not the kind that was expected.");
            // FileIdInfo (class 18): an 8-byte volume serial and a 16-byte file id.
            var id = new byte[24];
            if (!GetFileInformationByHandleEx(handle, 18, id, (uint)id.Length))
                throw new IOException("The client file or folder identity could not be read.", new Win32Exception(Marshal.GetLastWin32Error()));
            return Hex(id);
        }

        // A second hard link, or a link object, would let a write here change another file too.
        internal static void RefuseSharedWritableFile(FileStream file, string path)
        {
            if (!FileSystemGuard.IsSingleFile(file))
                throw new IOException("'" + path + "' is linked to another file, so it is refused.");
        }

        // A path that cannot be inspected is not reported missing: the error goes to the caller.
        internal static bool PathIsMissing(string path)
        {
            try
            {
                File.GetAttributes(path);
                return false;
            }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
        }

        /// <summary>
        /// True when files that a client list leaves behind are present. Under the migration lock
        /// the lock file is the caller's own and proves nothing, so includeLock is false there.
        /// </summary>
        internal static bool HasRegistryEvidence(string settingsDirectory, bool includeLock)
        {
            var names = new List<string> { FileName, FileName + ".bak", "launch-profiles.json", "launch-profiles.json.bak",
                "tbc-launch-profiles.json", "tbc-launch-profiles.json.bak" };
            if (includeLock) names.Add(FileName + ".lock");
            return names.Any(name => !PathIsMissing(Path.Combine(settingsDirectory, name)));
        }

        // Reads the crash-report choice from library.json bytes; an unreadable list is no consent.
        internal static bool ReportingChoice(byte[] library)
        {
            try { return library != null && Parse(library).Preferences.SendCrashReports; }
            catch (Exception error) when (Damaged(error) || error is NotSupportedException) { return false; }
        }

        sealed class Snapshot
        {
            readonly HubClient client;
            readonly Record record;
            readonly bool configurationPending, graphicsPending, autoLoginPending, autoLoginEnabled;

            internal Snapshot(HubClient client)
            {
                this.client = client;
                record = Record.From(client);
                configurationPending = client.ConfigurationPending;
                graphicsPending = client.GraphicsPending;
                autoLoginPending = client.AutoLoginPending;
                autoLoginEnabled = client.AutoLoginEnabled;
            }

            internal void Restore()
            {
                record.ApplyTo(client);
                client.ConfigurationPending = configurationPending;
                client.GraphicsPending = graphicsPending;
                client.AutoLoginPending = autoLoginPending;
                client.AutoLoginEnabled = autoLoginEnabled;
            }
        }

        /// <summary>
        /// What is stored of a client: who it is and the player's choices. Check results are
        /// worked out again on each start.
        /// </summary>
        sealed class Record
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Folder { get; set; }
            public string Expansion { get; set; } = "vanilla";
            public string Account { get; set; } = "";
            public string Character { get; set; } = "";
            public bool Selected { get; set; } = true;
            public bool DesktopPreview { get; set; }
            public List<string> OptionalTweaks { get; set; }
            public bool? AutoLogin { get; set; }
            public string GraphicsProfile { get; set; }
            public bool ExplicitOriginalGraphics { get; set; }
            public string PendingGraphicsBaseline { get; set; }
            public bool DeferDpiUntilMove { get; set; }
            public string Variant { get; set; }
            public string Resolution { get; set; }
            public string Performance { get; set; }
            public bool FullscreenMain { get; set; }
            public bool LocalAccess { get; set; }

            internal static Record From(HubClient client)
            {
                return new Record
                {
                    Id = client.Id, Name = client.Name, Folder = client.Folder, Expansion = client.Expansion,
                    Account = client.Account, Character = client.Character, Selected = client.Selected,
                    DesktopPreview = client.DesktopPreview,
                    OptionalTweaks = client.OptionalTweaks == null ? null : new List<string>(client.OptionalTweaks),
                    AutoLogin = client.AutoLogin, GraphicsProfile = client.GraphicsProfile,
                    ExplicitOriginalGraphics = client.ExplicitOriginalGraphics,
                    PendingGraphicsBaseline = client.PendingGraphicsBaseline, DeferDpiUntilMove = client.DeferDpiUntilMove,
                    Variant = client.Variant, Resolution = client.Resolution, Performance = client.Performance,
                    FullscreenMain = client.FullscreenMain, LocalAccess = client.LocalAccess
                };
            }

            internal HubClient ToClient()
            {
                var client = new HubClient();
                ApplyTo(client);
                return client;
            }

            internal void ApplyTo(HubClient client)
            {
                client.Id = Id;
                client.Name = Name;
                client.Folder = Folder;
                client.Expansion = Expansion;
                client.Account = Account ?? "";
                client.Character = Character ?? "";
                client.Selected = Selected;
                client.DesktopPreview = DesktopPreview;
                client.OptionalTweaks = OptionalTweaks == null ? null : new List<string>(OptionalTweaks);
                client.AutoLogin = AutoLogin;
                client.GraphicsProfile = GraphicsProfile;
                client.ExplicitOriginalGraphics = ExplicitOriginalGraphics;
                client.PendingGraphicsBaseline = PendingGraphicsBaseline;
                client.DeferDpiUntilMove = DeferDpiUntilMove;
                client.Variant = Variant;
                client.Resolution = Resolution;
                client.Performance = Performance;
                client.FullscreenMain = FullscreenMain;
                client.LocalAccess = LocalAccess;
            }
        }

        sealed class Document
        {
            public int Schema { get; set; }
            public List<Record> Clients { get; set; }
            public HubPreferences Preferences { get; set; }
        }
    }
}
