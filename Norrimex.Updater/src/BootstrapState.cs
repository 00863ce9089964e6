using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    /// <summary>
    /// Where an update stands, written before the bootstrapper runs and read back afterwards.
    /// The launcher is the replaceable product and the bootstrapper stays tiny, so this state has to
    /// live outside the launcher's own assembly.
    ///
    /// File: launcher\bootstrap-phase.json, beside (not inside) the application, because a rollback
    /// replaces the application and a record stored with it would go with it.
    /// </summary>
    public sealed class BootstrapState
    {
        /// <summary>
        /// Parse accepts only the raw values 0 to 5. Out-of-range numbers in the file are refused.
        /// </summary>
        public BootstrapPhase Phase { get; set; }

        public string Token { get; set; }

        /// <summary>
        /// Second precision, in UTC, as text. Nothing here parses it back.
        /// </summary>
        public string RecordedUtc { get; set; }

        /// <summary>
        /// The release being applied, as a checksum rather than a version string, so "the same
        /// release again" can be told apart from a different one at the same number and a retry
        /// budget can be spent on one specific release.
        /// </summary>
        public string Sha256 { get; set; }

        /// <summary>Which attempt at Sha256 this is, counting from 1.</summary>
        public int Attempt { get; set; }

        /// <summary>
        /// The checksum of the binary the update replaced.
        /// </summary>
        public string PreviousSha256 { get; set; }

        /// <summary>Returns false when recovery state exists but cannot be understood.</summary>
        public static bool TryRead(string path, out BootstrapState state, out string problem)
        {
            // A missing record returns true with a null state, meaning there is nothing to recover
            // and no problem.
            state = null;
            problem = null;
            if (!File.Exists(path))
            {
                // The scratch name WriteRaw uses. It exists alone only when a write stopped before
                // the replace.
                string replacement = path + ".new";
                if (!File.Exists(replacement)) return true;
                BootstrapState recovered; string recoveredProblem;
                // An unreadable scratch file is treated as no record at all. It returns true, and
                // the state and problem both stay null.
                if (!Parse(replacement, out recovered, out recoveredProblem)) return true;
                try
                {
                    // A crash between writing the replacement and moving it into place leaves only
                    // the .new file; finish the move.
                    File.Move(replacement, path);
                }
                catch (Exception)
                {
                }
                // Returned even when the move failed. The next read finds the scratch file again
                // and retries.
                state = recovered;
                return true;
            }
            // A record that exists but does not parse is the only case that returns false.
            return Parse(path, out state, out problem);
        }

        private static bool Parse(string path, out BootstrapState state, out string problem)
        {
            if (!StrictJson.TryParseFile(path, 8192, 4, out state, out problem))
            {
                state = null; problem = "the bootstrap record could not be read: " + problem; return false;
            }
            // An enum property can hold any integer, so undefined values have to be caught here.
            if ((int)state.Phase < 0 || (int)state.Phase > 5)
            { state = null; problem = "the bootstrap record names a step this launcher does not know"; return false; }
            // Zero passes this check even though Write never stores less than 1.
            if (state.Attempt < 0) { state = null; problem = "the bootstrap record has an impossible attempt count"; return false; }
            return true;
        }

        public static void Write(string path, BootstrapPhase phase, string token)
        {
            // No checksum and a first attempt. Suits records that do not belong to a specific
            // release.
            Write(path, phase, token, null, 1);
        }

        public static void Write(string path, BootstrapPhase phase, string token, string sha256, int attempt)
        {
            Write(path, phase, token, sha256, attempt, null);
        }

        public static void Write(string path, BootstrapPhase phase, string token, string sha256,
            int attempt, string previousSha256)
        {
            BootstrapState state = new BootstrapState
            {
                Phase = phase,
                Token = token,
                RecordedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                Sha256 = sha256,
                // Clamped rather than rejected: a first attempt is 1 and every later one is at
                // least 2, so anything below 1 is a caller bug.
                Attempt = attempt < 1 ? 1 : attempt,
                PreviousSha256 = previousSha256
            };

            // UTF-8 without a byte-order mark.
            WriteRaw(path, new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(state, Formatting.Indented)));
        }

        /// <summary>
        /// Puts an exact earlier record back, then makes that state durable.
        /// </summary>
        public static void WriteRaw(string path, byte[] contents)
        {
            if (contents == null) throw new ArgumentNullException("contents");
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The same ".new" name TryRead recovers from, so a crash between the flush and the
            // replace is finished on the next read.
            string temporary = path + ".new";
            // Written to a scratch file and flushed to disk before it takes the record's place, so
            // a crash leaves either the old record or the new one.
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(contents, 0, contents.Length);
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so a first write falls back to Move.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }

    /// <summary>
    /// Written by the launcher before it starts the bootstrapper, so the bootstrapper knows what to
    /// replace and how to put it back. Read back with <see cref="Read"/>, which refuses anything
    /// whose token does not match the one handed to the process.
    /// </summary>
    public sealed class LauncherHandoff
    {
        /// <summary>
        /// The token travels in the bootstrapper's environment, not its command line, which carries
        /// only the handoff path.
        /// </summary>
        public const string TokenVariable = "NORRIMEX_HANDOFF";
        public const string FileName = "handoff.json";
        public const string AckArgument = "--health-ack";
        /// <summary>
        /// Cap passed to the parser in Peek.
        /// </summary>
        public const int MaxBytes = 64 * 1024;
        public const int ParentExitTimeoutMs = 30000;
        public const int HealthTimeoutMs = 60000;

        public string Token { get; set; }
        public int ParentProcessId { get; set; }
        public string TargetPath { get; set; }
        public string StagedPath { get; set; }
        /// <summary>Where the bootstrapper keeps the launcher it is replacing, so a launcher that
        /// dies before it has said it is healthy can be put back.</summary>
        public string BackupPath { get; set; }
        public string AckPath { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string Version { get; set; }
        public long Generation { get; set; }

        /// <summary>
        /// The install this handoff belongs to.
        /// </summary>
        public string InstallRoot { get; set; }

        /// <summary>
        /// The recovery record, named by whoever wrote the handoff instead of re-derived from the
        /// executable's name.
        /// </summary>
        public string PhasePath { get; set; }

        /// <summary>
        /// Thirty-two random bytes, so the hex form has the length of a SHA-256 digest, the shape
        /// Peek checks a token against.
        /// </summary>
        public static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Hashing.ToHex(bytes);
        }

        /// <summary>
        /// Same scratch, flush and replace sequence as BootstrapState.WriteRaw, so a crash leaves
        /// either the old handoff or the new one.
        /// </summary>
        public void Write(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            byte[] contents = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
            string temporary = path + ".new";
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(contents, 0, contents.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Checks shape only, not the token. Read adds the token comparison.
        /// </summary>
        public static LauncherHandoff Peek(string path, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { reason = "no handoff file"; return null; }
            LauncherHandoff handoff; string identityProblem;
            if (!StrictJson.TryParseFile(path, MaxBytes, 4, out handoff, out identityProblem))
            {
                // Depends on the parser's exact wording. If that text changes, the generic message
                // is used instead.
                reason = identityProblem == "it is implausibly large"
                    ? "the handoff file is implausibly large"
                    : "the handoff file could not be read: " + identityProblem;
                return null;
            }
            if (!Hashing.IsWellFormedSha256(handoff.Token)) { reason = "the handoff has no usable token"; return null; }
            if (!Hashing.IsWellFormedSha256(handoff.Sha256)) { reason = "the handoff has no usable checksum"; return null; }
            if (handoff.ParentProcessId <= 0) { reason = "the handoff has no parent"; return null; }
            // Between 1 byte and 256 MiB.
            if (handoff.Size <= 0 || handoff.Size > 256L * 1024L * 1024L) { reason = "the handoff has an impossible size"; return null; }
            // Every path must be rooted so none of them resolves against the bootstrapper's
            // working directory.
            foreach (string handoffPath in new[] { handoff.TargetPath, handoff.StagedPath, handoff.BackupPath, handoff.AckPath, handoff.InstallRoot, handoff.PhasePath })
            {
                if (string.IsNullOrEmpty(handoffPath) || !Path.IsPathRooted(handoffPath)) { reason = "the handoff has an unusable path"; return null; }
            }
            return handoff;
        }

        public static LauncherHandoff Read(string path, string expectedToken, out string reason)
        {
            LauncherHandoff handoff = Peek(path, out reason);
            if (handoff == null) return null;
            // An empty expected token is always refused. Constant-time comparison avoids leaking
            // how much of the token matched.
            if (string.IsNullOrEmpty(expectedToken) || !Hashing.ConstantTimeEquals(expectedToken, handoff.Token ?? ""))
            { reason = "this handoff was not meant for this bootstrapper"; return null; }
            return handoff;
        }
    }
}
