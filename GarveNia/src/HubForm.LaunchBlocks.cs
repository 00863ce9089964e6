/*
 * Records launch blocks for the play page, keeps per-account game passwords in one DPAPI-protected
 * JSON file per settings directory and expansion, and loads graphics comparison images.
 * RecordLaunchBlock acts only when the page, window, profile and selected clients all match the
 * block it was given. It then hashes the profile and client ids and chains the recording onto the
 * previous one through launchBlockTurn. HubGameCredentials reads, validates and rewrites its
 * document inside HubSettingsFile.Lock, and turns a damaged file into a Recovery that
 * RecoverWithPassword can later consume. HubGraphicsPreview stages or fetches two PNGs, checks
 * each against its expected size and SHA-256, and re-encodes it as a data URI.
 */
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        private enum ClientAction
        {
            Check,
            Update,
            Launch
        }

        /// <summary>
        /// Accepts a launch block only when it describes exactly what the user is looking at now,
        /// then hands it to the overload that records it; every failed check returns silently
        /// without recording anything.
        /// </summary>
        private async Task RecordLaunchBlock(JObject args)
        {
            // The block must come from the visible, focused, non-minimized play page while no
            // other work runs, and it must name the expansion now shown.
            if (!SharingJourney
                || busy || publisherWorking || currentPage != "play"
                || !Visible || WindowState == FormWindowState.Minimized
                || !ContainsFocus
                || (string)args["expansion"] != currentExpansion)
                return;
            if (!actionStats.HasRecentInstall(currentExpansion))
                return;

            // A missing profile selection is compared as an empty profile value, so a block for
            // the default client selection must carry an empty profile too.
            string profile = profiles.SelectedProfileId ?? "";
            if ((string)args["profile"] != profile)
                return;
            // The block must list at least one client id; a missing or non-array clients value
            // ends the call here.
            if (!(args["clients"] is JArray launchIds) || launchIds.Count == 0)
                return;
            string[] selected = null;
            // With a profile, the expected ids are its slot clients, which may include ids absent
            // from ExpansionClients; without one, they are the clients currently ticked for this
            // expansion. An unknown profile id leaves selected null, and the check below then
            // returns.
            if (!string.IsNullOrEmpty(profile))
            {
                HubLaunchProfile current = profiles.Items.FirstOrDefault(
                    p => p.Id == profile);
                if (current != null)
                    selected = current.Slots.Select(s => s.ClientId).ToArray();
            }
            else
            {
                selected = ExpansionClients()
                    .Where(c => c.Selected)
                    .Select(c => c.Id)
                    .ToArray();
            }
            // Compares as multisets: the counts must match and both lists, sorted ordinally, must
            // be equal, so order is ignored but duplicates count. For example selected [b, a]
            // matches clients [a, b], while [a, a] does not match [a, b]. Any non-string id
            // rejects the block.
            if (selected == null
                || launchIds.Any(id => id.Type != JTokenType.String)
                || selected.Length != launchIds.Count
                || !selected.OrderBy(s => s, StringComparer.Ordinal)
                    .SequenceEqual(launchIds.Values<string>()
                        .OrderBy(s => s, StringComparer.Ordinal)))
                return;

            // Everything the recording needs is captured here, before the first await, so later
            // changes to the page, profile, stats or account cannot alter this record.
            string blockedExpansion = currentExpansion;
            // The signature is Hashing.Sha256Bytes of the profile followed by the sorted ids,
            // joined with a bar: profile p1 with ids b and a hashes the text p1|a|b, and no
            // profile gives |a|b.
            string signatureHash = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(
                string.Join("|", new[] { profile }
                    .Concat(selected.OrderBy(s => s, StringComparer.Ordinal)))));
            string reason = (string)args["reason"];
            HubActionStats stats = actionStats;
            string turn = stats.ChoiceEpoch;
            string connectionKey = accounts.ReportConnectionKey;
            // Only selected ids that exist among this expansion's clients get an install key, so a
            // profile slot for a missing client still counts in the signature but adds nothing to
            // identityTask.
            var clients = ExpansionClients()
                .Where(c => selected.Contains(c.Id)).ToList();
            // Install keys are computed on the thread pool, and the task is passed along
            // unawaited.
            Task<List<string>> identityTask = Task.Run(() =>
                clients.Select(InstallClientKey).ToList());
            Task recordTask = RecordLaunchBlock(launchBlockTurn, identityTask,
                stats, turn, connectionKey, blockedExpansion, signatureHash,
                reason);
            // The new task is stored before awaiting, so a call that starts while this one is
            // pending passes it as launchBlockTurn to its own recording.
            launchBlockTurn = recordTask;
            await recordTask;
        }
    }

    /// <summary>
    /// Keeps saved game passwords as one DPAPI-protected JSON document for the current Windows
    /// user. Every change reads the current ciphertext, edits the decoded document and writes it
    /// back through HubSettingsFile.Replace together with the bytes it read.
    /// </summary>
    internal sealed class HubGameCredentials
    {
        private const string FileName = "game-passwords.dpapi";
        /// <summary>
        /// Caps both the bytes read from disk and the encrypted output produced by Write.
        /// </summary>
        private const int MaximumFileBytes = 64 * 1024;
        private readonly string directory;
        private readonly string path;
        private readonly string origin;
        private readonly byte[] entropy;

        internal HubGameCredentials(string settingsDirectory,
            HubWebsiteEnvironment environment,
            string expansion = "vanilla")
        {
            if (string.IsNullOrWhiteSpace(settingsDirectory)
                || environment == null)
                throw new ArgumentException(
                    "A settings folder and website are required.");
            // The expansion is normalized by GameExpansion.Require; only a result of tbc gets a
            // separate file name and entropy prefix.
            expansion = GameExpansion.Require(expansion);
            directory = environment.GetAccountDataDirectory(
                Path.GetFullPath(settingsDirectory));
            path = Path.Combine(directory,
                expansion == "tbc"
                    ? "tbc-" + FileName : FileName);
            origin = environment.WebsiteUri.AbsoluteUri;
            // The entropy ties each file to the website origin and expansion. For tbc it is
            // "GarveNia.game-passwords.v1:tbc:" + origin. Changing any part of it makes
            // existing files fail to unprotect.
            entropy = Encoding.UTF8.GetBytes(
                "GarveNia.game-passwords.v1:" +
                (expansion == "tbc"
                    ? "tbc:" : "") + origin);
        }

        /// <summary>
        /// Looks up by account id and a case-insensitive username. Load throws IOException for a
        /// file it cannot decode, so false means only a bad argument or no matching entry. Decode
        /// guarantees distinct account ids, so SingleOrDefault finds at most one.
        /// </summary>
        internal bool TryGet(long accountId, string username,
            out string password)
        {
            password = null;
            if (accountId <= 0 || string.IsNullOrWhiteSpace(username))
                return false;
            Entry match = Load(ReadEncrypted()).Entries.SingleOrDefault(
                item => item.AccountId == accountId
                    && string.Equals(item.Username, username,
                        StringComparison.OrdinalIgnoreCase));
            if (match == null)
                return false;
            password = match.Password;
            return true;
        }

        /// <summary>
        /// Unlike TryGet, a file that Decode reports as damaged does not throw here: it returns
        /// false with a Recovery holding the exact ciphertext read, which RecoverWithPassword later
        /// requires to still be on disk. Other IOExceptions, such as an origin mismatch or
        /// unavailable protection, still propagate.
        /// </summary>
        internal bool InspectForEntry(long accountId, string username,
            out Recovery recovery)
        {
            recovery = null;
            byte[] bytes = ReadEncrypted();
            try
            {
                return Decode(bytes).Entries.Any(item =>
                    item.AccountId == accountId
                    && string.Equals(item.Username, username,
                        StringComparison.OrdinalIgnoreCase));
            }
            catch (InvalidDataException)
            {
                recovery = new Recovery(this, bytes, accountId, username);
                return false;
            }
        }

        private byte[] ReadEncrypted()
        {
            return HubSettingsFile.Read(path, MaximumFileBytes);
        }

        private static void ValidateEntry(long accountId,
            string username, string password)
        {
            // Usernames must be 1 to 80 characters from '!' to '~' without a double quote, so
            // spaces and non-ASCII letters are rejected; password rules come from
            // HubSavedLogin.IsSupportedPassword.
            if (accountId <= 0 || string.IsNullOrWhiteSpace(username)
                || username.Length > 80
                || username.Any(character => character < '!'
                    || character > '~' || character == '"')
                || !HubSavedLogin.IsSupportedPassword(password))
                throw new InvalidOperationException(
                    "Enter a game password of 1–128 printable " +
                    "English-keyboard characters, without quotation marks.");
        }

        internal void Save(long accountId, string username, string password)
        {
            ValidateEntry(accountId, username, password);
            // Reading, editing and replacing all happen inside the lock, and previous is handed to
            // Write so Replace receives the ciphertext this edit was based on.
            using (HubSettingsFile.Lock(path))
            {
                byte[] previous = ReadEncrypted();
                Document document = Load(previous);
                // Any existing entry for this account is removed first, so saving again replaces
                // its username and password. Because the 100-entry limit is checked after removal,
                // an update still succeeds on a full list.
                document.Entries.RemoveAll(item => item.AccountId == accountId);
                if (document.Entries.Count >= 100)
                    throw new InvalidOperationException(
                        "The saved game-password list is full.");
                document.Entries.Add(new Entry
                {
                    AccountId = accountId,
                    Username = username,
                    Password = password
                });
                Write(document, previous);
            }
        }

        internal void Forget(long accountId)
        {
            using (HubSettingsFile.Lock(path))
            {
                byte[] previous = ReadEncrypted();
                Document document = Load(previous);
                // The file is rewritten only when an entry was actually removed; a missing file
                // decodes as an empty document and causes no write.
                if (document.Entries.RemoveAll(item => item.AccountId == accountId) != 0)
                    Write(document, previous);
            }
        }

        internal void RecoverWithPassword(Recovery recovery,
            long accountId, string username, string password,
            Action requireAccount)
        {
            byte[] reviewed;
            // The Recovery must come from this store and name the same account and exact username,
            // compared ordinally here, unlike the case-insensitive lookups.
            if (recovery == null || recovery.Store != this
                || recovery.AccountId != accountId
                || !string.Equals(recovery.Username, username, StringComparison.Ordinal)
                || requireAccount == null)
                throw new InvalidOperationException(
                    "Reopen Game password for this account.");
            ValidateEntry(accountId, username, password);
            using (HubSettingsFile.Lock(path))
            {
                // requireAccount runs inside the lock and is also passed to Write as its verify
                // callback.
                requireAccount();
                reviewed = recovery.Ciphertext;
                byte[] current = ReadEncrypted();
                // Recovery proceeds only if the file still holds the very bytes that were
                // inspected; a null read or different bytes make the user start over.
                if (current == null || !current.SequenceEqual(reviewed))
                    throw new IOException(
                        "The saved passwords changed. Open Game password again.");
                // Decoding is retried under the lock. If it now succeeds, or fails with anything
                // other than InvalidDataException, an IOException propagates and nothing is
                // overwritten.
                try
                {
                    Decode(current);
                    throw new IOException(
                        "The saved passwords can be read again. Open Game password again.");
                }
                catch (InvalidDataException) { }
                // The unreadable ciphertext is kept beside the file under a name derived from its
                // SHA-256, so repeated recoveries of the same bytes reuse one copy and differing
                // bytes get distinct copies.
                string unreadable = path + ".unreadable-" +
                    Hashing.Sha256Bytes(reviewed) + ".dpapi";
                if (HubLibrary.PathIsMissing(unreadable))
                {
                    HubSettingsFile.Create(unreadable, reviewed,
                        () => HubSettingsFile.Expect(path, reviewed,
                            MaximumFileBytes));
                }
                // The replacement holds only the re-entered password; any other entries in the
                // damaged file remain only in the unreadable copy.
                Document document = NewDocument();
                document.Entries.Add(new Entry
                {
                    AccountId = accountId,
                    Username = username,
                    Password = password
                });
                // The copy is held while the new document replaces the damaged file.
                using (HubSettingsFile.Hold(unreadable, reviewed))
                    Write(document, reviewed, requireAccount);
            }
        }

        /// <summary>
        /// Ties a damage report from InspectForEntry to the account it was shown for and to the
        /// exact ciphertext seen then.
        /// </summary>
        internal sealed class Recovery
        {
            internal HubGameCredentials Store { get; }
            internal byte[] Ciphertext { get; }
            internal long AccountId { get; }
            internal string Username { get; }

            internal Recovery(HubGameCredentials store, byte[] bytes,
                long accountId, string username)
            {
                Store = store;
                Ciphertext = bytes;
                AccountId = accountId;
                Username = username;
            }
        }

        private Document NewDocument()
        {
            return new Document
            {
                Schema = 1,
                Origin = origin,
                Entries = new List<Entry>()
            };
        }

        private Document Load(byte[] encrypted)
        {
            try { return Decode(encrypted); }
            catch (InvalidDataException)
            {
                throw new IOException(
                    "Saved game passwords could not be read. Use Game password " +
                    "on a saved profile to recover this expansion.");
            }
        }

        /// <summary>
        /// Turns ciphertext into a validated document, and a null file becomes an empty document.
        /// Structural damage ends as InvalidDataException, which callers treat as recoverable. A
        /// wrong origin, an unsupported version or a protection failure ends as IOException and
        /// leaves the file as it is.
        /// </summary>
        private Document Decode(byte[] encrypted)
        {
            if (encrypted == null) return NewDocument();
            byte[] bytes = null;
            try
            {
                // Input shorter than 20 bytes is rejected before unprotecting; this
                // InvalidDataException passes through the catches below unchanged.
                if (encrypted.Length < 20)
                    throw new InvalidDataException(
                        "The encrypted password file is incomplete.");
                bytes = ProtectedData.Unprotect(encrypted, entropy,
                    DataProtectionScope.CurrentUser);
                string json = new UTF8Encoding(false, true)
                    .GetString(bytes);
                HubSettingsFile.RequireSupportedSchema(json);
                Document document = JsonConvert.DeserializeObject<Document>(json);
                // Origin is checked before the general validation, so a file from another website
                // reports IOException rather than damage and cannot be recovered over.
                if (document != null && document.Origin != null
                    && document.Origin != origin)
                    throw new IOException(
                        "These saved passwords belong to another website. " +
                        "The encrypted file was kept.");
                // Requires schema 1, at most 100 entries, each with a positive account id, a
                // username and a password, and no repeated account id.
                if (document == null || document.Schema != 1
                    || document.Origin == null || document.Entries == null
                    || document.Entries.Count > 100
                    || document.Entries.Any(entry => entry == null
                        || entry.AccountId <= 0
                        || string.IsNullOrWhiteSpace(entry.Username)
                        || string.IsNullOrEmpty(entry.Password))
                    || document.Entries.Select(entry => entry.AccountId)
                        .Distinct().Count() != document.Entries.Count)
                    throw new InvalidDataException();
                return document;
            }
            catch (CryptographicException)
            {
                // Prove this Windows user and entropy are healthy before
                // calling the bytes damaged.
                byte[] probe;
                try
                {
                    // A one-byte round trip with the same entropy shows whether protection works
                    // for this user at all; if it fails, the problem is reported as unavailable
                    // rather than as damage.
                    byte[] expected = new byte[] { 1 };
                    probe = ProtectedData.Protect(expected, entropy,
                        DataProtectionScope.CurrentUser);
                    byte[] unwrapped = ProtectedData.Unprotect(
                        probe, entropy, DataProtectionScope.CurrentUser);
                    if (!expected.SequenceEqual(unwrapped))
                        throw new CryptographicException();
                }
                catch (CryptographicException)
                {
                    throw new IOException(
                        "Windows password protection is unavailable. Try again later.");
                }
                // Damage is claimed only when the file's first four bytes match a fresh protected
                // blob but the next sixteen differ. Any other unprotect failure is reported as a
                // file Windows cannot unlock and is not recoverable.
                if (encrypted.Length < 20 || (probe.Length >= 20
                    && encrypted.Take(4).SequenceEqual(probe.Take(4))
                    && !encrypted.Skip(4).Take(16).SequenceEqual(
                        probe.Skip(4).Take(16))))
                    throw new InvalidDataException(
                        "The Windows password file has a damaged header.");
                throw new IOException(
                    "Windows cannot unlock this password file. Check the original Windows account and website, then try again. The encrypted file was kept.");
            }
            catch (NotSupportedException)
            {
                throw new IOException(
                    "These saved passwords require a different launcher version. " +
                    "The encrypted file was kept.");
            }
            catch (Exception exception) when (exception is JsonException
                || exception is DecoderFallbackException)
            {
                // JSON errors and invalid UTF-8 count as damage; the UTF-8 decoder above is
                // created to throw on invalid bytes.
                throw new InvalidDataException(
                    "The encrypted password data is damaged.");
            }
            finally
            {
                // The decrypted plaintext bytes are zeroed on every path.
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Encrypts the serialized document and hands it to HubSettingsFile.Replace with the
        /// ciphertext the edit started from and the optional verify callback. The plaintext buffer
        /// is zeroed afterwards, even on failure.
        /// </summary>
        private void Write(Document document, byte[] previous,
            Action verify = null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(document));
            try
            {
                byte[] encrypted = ProtectedData.Protect(bytes, entropy,
                    DataProtectionScope.CurrentUser);
                // An encrypted result over the cap is reported as a full list, so no file larger
                // than the read cap is written.
                if (encrypted.Length > MaximumFileBytes)
                    throw new InvalidOperationException(
                        "The saved game-password list is full.");
                HubSettingsFile.Replace(path, previous, encrypted,
                    MaximumFileBytes, verify);
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Serialized shape of the file; when decoded, Schema must be 1 and Origin must equal this
        /// store's website origin.
        /// </summary>
        private sealed class Document
        {
            public int Schema { get; set; }
            public string Origin { get; set; }
            public List<Entry> Entries { get; set; }
        }

        private sealed class Entry
        {
            public long AccountId { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }
    }

    internal sealed class HubGraphicsComparison
    {
        public string Kind { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
    }

    /// <summary>
    /// Loads the before and after images of a graphics option as data URIs.
    /// </summary>
    internal static class HubGraphicsPreview
    {
        internal static HubGraphicsComparison Load(ValidatedGraphicsVariant variant,
            IFileFetcher fetcher, SharedPayloadCache cache, CancellationToken cancel)
        {
            if (variant?.Preview == null)
                throw new InvalidOperationException(
                    "A comparison has not been published for this option yet.");
            // Each call downloads into its own temporary folder. The folder and its files are
            // deleted in finally once both images are in memory, and also if either load fails.
            string destination = Path.Combine(Path.GetTempPath(),
                "mb-graphics-preview-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(destination);
            try
            {
                return new HubGraphicsComparison
                {
                    Kind = variant.Preview.Kind,
                    Before = LoadPng(variant.Preview.Before,
                        Path.Combine(destination, "before.png"),
                        fetcher, cache, cancel),
                    After = LoadPng(variant.Preview.After,
                        Path.Combine(destination, "after.png"),
                        fetcher, cache, cancel)
                };
            }
            finally { Directory.Delete(destination, true); }
        }

        private static string LoadPng(ValidatedGraphicsPayload payload,
            string destination, IFileFetcher fetcher, SharedPayloadCache cache,
            CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // A cache hit stages the file; otherwise it is fetched. Either way, its size and
            // SHA-256 are checked against the payload afterwards.
            if (cache == null || !cache.TryStage(payload.Sha256, payload.Size,
                    destination, cancel))
                fetcher.Fetch(payload.Url, destination, payload.Size,
                    null, cancel);
            FileInfo info = new FileInfo(destination);
            if (info.Length != payload.Size || !Hashing.ConstantTimeEquals(
                    Hashing.Sha256File(destination), payload.Sha256))
                throw new IOException(
                    "The graphics comparison did not match its signed release.");
            string image = DecodePng(File.ReadAllBytes(destination));
            // The file is remembered in the cache only after it has matched and decoded.
            cache?.Remember(payload.Sha256, payload.Size, destination, cancel);
            return image;
        }

        /// <summary>
        /// Accepts only bytes that start with the PNG signature and an IHDR chunk of length 13. It
        /// then decodes them and re-encodes them through a Bitmap, so the returned data URI holds
        /// freshly written PNG data.
        /// </summary>
        internal static string DecodePng(byte[] bytes)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // 33 bytes is the smallest file that holds the signature and a complete IHDR chunk: 8
            // + 4 length + 4 type + 13 data + 4 CRC. Input is also capped at 2 MiB.
            if (bytes == null || bytes.Length < 33 || bytes.Length > 2097152
                || !bytes.Take(8).SequenceEqual(signature)
                || Read32(bytes, 8) != 13
                || bytes[12] != (byte)'I' || bytes[13] != (byte)'H'
                || bytes[14] != (byte)'D' || bytes[15] != (byte)'R')
                throw new IOException(
                    "The graphics comparison is not a supported PNG.");
            uint width = Read32(bytes, 16);
            uint height = Read32(bytes, 20);
            // Width and height are read from IHDR before any decoding. Each must be 1 to 4096 and
            // the area at most 4194304 pixels, so 2048 by 2048 passes while 4096 by 2048 does not.
            if (width == 0 || height == 0 || width > 4096 || height > 4096
                || (long)width * height > 4194304)
                throw new IOException(
                    "The graphics comparison dimensions are too large.");
            try
            {
                using (MemoryStream input = new MemoryStream(bytes, false))
                using (Image image = Image.FromStream(input, false, true))
                using (Bitmap canonical = new Bitmap(image))
                using (MemoryStream output = new MemoryStream())
                {
                    // The decoded image must really be a PNG and must match the IHDR dimensions
                    // read above.
                    if (image.RawFormat.Guid
                            != System.Drawing.Imaging.ImageFormat.Png.Guid
                        || image.Width != width || image.Height != height)
                        throw new IOException(
                            "The graphics comparison dimensions are invalid.");
                    canonical.Save(output,
                        System.Drawing.Imaging.ImageFormat.Png);
                    // The re-encoded output has its own 2 MiB cap.
                    if (output.Length > 2097152)
                        throw new IOException(
                            "The decoded graphics comparison is too large.");
                    return "data:image/png;base64," + Convert.ToBase64String(
                        output.ToArray());
                }
            }
            catch (ArgumentException exception)
            {
                // Decoding errors from the image classes become IOException, like every other
                // rejection here.
                throw new IOException(
                    "The graphics comparison could not be decoded.", exception);
            }
            catch (ExternalException exception)
            {
                throw new IOException(
                    "The graphics comparison could not be decoded.", exception);
            }
        }

        /// <summary>
        /// Reads a big-endian unsigned 32-bit value, the way PNG stores integers: bytes 0, 0, 1, 0
        /// give 256.
        /// </summary>
        private static uint Read32(byte[] bytes, int offset)
        {
            return ((uint)bytes[offset] << 24)
                | ((uint)bytes[offset + 1] << 16)
                | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
        }
    }
}
