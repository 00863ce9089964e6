/*
 * Keeps the record of one update transaction in its own folder and reports the result of an
 * updater pass. TransactionIntent holds a JSON record that is written to a pending file, flushed
 * and swapped into place, plus two one-byte marker files whose presence alone is checked.
 * ReadPublished loads the record with a size cap and strict parsing, attaches the folder and runs
 * IsSelfConsistent. MatchesSignedManifest then compares each recorded action with a validated
 * manifest adjusted for the recorded graphics choice. UpdateSession is a mostly read-only bundle
 * of gate, summary, details and results handed to the launcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using System.IO.Compression;

namespace Norrimex.Updater
{
/// <summary>
/// The serialized properties form the record; the JsonIgnore paths are all built from Directory, so
/// Directory must be set before StagePath, Publish or the marker members are used.
/// </summary>
public sealed class TransactionIntent
{
    public const string PublishedName = "intent.json";
    public const string PendingName = "intent.json.pending";
    public const string CommitMarkerName = "commit-started";
    public const string CompleteMarkerName = "complete";
    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 bytes; ReadPublished compares the file length to this before
    /// reading any text.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;

    public string TransactionId { get; set; }
    public long Generation { get; set; }
    public string ManifestSha256 { get; set; }
    public string CreatedUtc { get; set; }
    public string GraphicsProfile { get; set; }
    public List<IntentAction> Actions { get; set; }

    /// <summary>
    /// Not stored in the JSON; ReadPublished sets it from the folder it read, so a record copied
    /// elsewhere points at its new folder.
    /// </summary>
    [JsonIgnore] public string Directory { get; set; }
    [JsonIgnore] public string PublishedPath { get { return Path.Combine(Directory, PublishedName); } }
    [JsonIgnore] public string CommitMarkerPath { get { return Path.Combine(Directory, CommitMarkerName); } }
    [JsonIgnore] public string CompleteMarkerPath { get { return Path.Combine(Directory, CompleteMarkerName); } }
    /// <summary>
    /// Both flags test only whether the marker exists, never what it contains.
    /// </summary>
    [JsonIgnore] public bool CommitStarted { get { return File.Exists(CommitMarkerPath); } }
    [JsonIgnore] public bool Completed { get { return File.Exists(CompleteMarkerPath); } }

    /// <summary>The staging path for an action, which must be one this intent fetches.</summary>
    public string StagePath(IntentAction action)
    {
        if (action == null) { throw new ArgumentNullException("action"); }
        if (!HasStage(action)) { throw new InvalidOperationException("this action has no staged file"); }
        // For a Stage of "0007" this gives Directory/0007.ready; a null, empty or malformed stage
        // is refused above instead of producing a path.
        return Path.Combine(Directory, action.Stage + ".ready");
    }

    /// <summary>True when an action owns a staged file, that is, when its
    /// staging name is a well-formed bare name in this intent's folder.</summary>
    public static bool HasStage(IntentAction action)
    {
        // A null action or any stage IsWellFormedStage rejects, including an empty string, yields
        // false.
        return action != null && IsWellFormedStage(action.Stage);
    }

    /// <summary>A fresh staging name for a recovered file. These names
    /// never collide with the update's own: those are four digits,
    /// this is a letter followed by four digits.</summary>
    public string AllocateRecoveryStage(int index)
    {
        // Only indexes 0 to 9999 produce a name IsWellFormedStage accepts: 3 gives "r0003", while
        // 12345 gives "r12345", which is six characters long.
        return string.Format("r{0:D4}", index);
    }

    /// <summary>True when a name is four digits from the update's own
    /// numbering, or 'r' plus four digits from recovery.</summary>
    public static bool IsWellFormedStage(string stage)
    {
        if (stage == null) { return false; }
        // ASCII only: char.IsDigit accepts other scripts' numerals.
        int digitsFrom = 0;
        // A five-character name must start with a lowercase 'r' and has its digits checked from
        // index 1; any other name must be exactly four characters. So "r0012" and "0012" pass,
        // while "R0012" and "00012" fail.
        if (stage.Length == 5 && stage[0] == 'r')
        {
            digitsFrom = 1;
        }
        else if (stage.Length != 4)
        {
            return false;
        }
        for (int i = digitsFrom; i < stage.Length; i++)
        {
            // The range test keeps to ASCII '0' to '9', so full-width or other-script digits are
            // rejected.
            if (stage[i] < '0' || stage[i] > '9') { return false; }
        }
        return true;
    }

    /// <summary>
    /// Writes the pending copy, syncs it, then atomically publishes it.
    /// After this returns, a total power loss leaves either no record
    /// or a complete record, never a partial one.
    /// </summary>
    public void Publish()
    {
        string pending = Path.Combine(Directory, PendingName);
        string published = PublishedPath;
        ClientPreparationWrites.BeforeWrite(pending);
        ClientPreparationWrites.BeforeWrite(published);
        // Serializes this object, so the JsonIgnore members, including the folder location, never
        // reach the file.
        string json = JsonConvert.SerializeObject(this, Formatting.Indented);
        using (FileStream stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new StreamWriter(stream))
        {
            writer.Write(json);
            writer.Flush();
            // writer.Flush moves the buffered text into the stream, and Flush(true) then asks the
            // OS to write it through to the device before the swap below exposes it.
            stream.Flush(true);
        }

        // File.Replace needs an existing destination and File.Move throws if one exists, hence the
        // branch; the null argument asks Replace for no backup copy.
        if (File.Exists(published))
        {
            File.Replace(pending, published, null);
        }
        else
        {
            File.Move(pending, published);
        }
        // Reports the exact text that was written to the pending file and is now published.
        ClientPreparationWrites.WroteText(published, json);
    }

    public void MarkCommitStarted() { WriteMarker(CommitMarkerPath); }
    public void MarkComplete() { WriteMarker(CompleteMarkerPath); }

    /// <summary>
    /// FileMode.Create truncates any existing marker, so rewriting one is harmless; the single byte
    /// 1 matters only to WroteBytes.
    /// </summary>
    private static void WriteMarker(string path)
    {
        ClientPreparationWrites.BeforeWrite(path);
        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.WriteByte(1);
            stream.Flush(true);
        }
        if (ClientPreparationWrites.Tracks(path))
        {
            ClientPreparationWrites.WroteBytes(path, new byte[] { 1 });
        }
    }

    /// <summary>
    /// The committed copy, or null when there is none, it is damaged,
    /// or it does not belong to the folder it is in.
    /// </summary>
    public static TransactionIntent ReadPublished(string directory)
    {
        string problem;
        // Same checks as the overload below; the reason is discarded.
        return ReadPublished(directory, out problem);
    }

    /// <summary>
    /// The committed copy, or null with the reason it could not be
    /// trusted.
    /// </summary>
    public static TransactionIntent ReadPublished(string directory, out string problem)
    {
        problem = null;
        string path = Path.Combine(directory, PublishedName);
        if (!File.Exists(path))
        {
            problem = "no update record";
            return null;
        }
        string json;
        try
        {
            FileInfo entry = new FileInfo(path);
            // The length is checked before reading, so a file of 4,194,305 bytes is refused
            // without being loaded. Any exception from FileInfo or the read becomes a problem
            // string instead of propagating.
            if (entry.Length > MaxBytes) { problem = "the update record is implausibly large"; return null; }
            json = File.ReadAllText(path);
        }
        catch (Exception readFailure)
        {
            problem = "the update record could not be read: " + readFailure.Message;
            return null;
        }
        TransactionIntent intent;
        // The text is encoded back to UTF-8 bytes for StrictJson, and its failure reason is kept
        // behind a common prefix.
        if (!StrictJson.TryParse<TransactionIntent>(Encoding.UTF8.GetBytes(json), 8, out intent, out problem))
        {
            problem = "the update record could not be read: " + problem;
            return null;
        }
        // Directory must be set before IsSelfConsistent, which compares TransactionId with this
        // folder's name.
        intent.Directory = directory;
        if (!intent.IsSelfConsistent(directory, out problem))
        {
            return null;
        }
        return intent;
    }

    /// <summary>
    /// True when every change this intent would make is one the given
    /// signed manifest would make itself.
    /// </summary>
    public bool MatchesSignedManifest(ValidatedManifest manifest, out string problem,
                                      SharedPayloadCache cache = null, string installedPatch = null)
    {
        problem = null;
        if (manifest == null)
        {
            problem = "there is no accepted release to compare against";
            return false;
        }
        // Null actions or paths are refused first, because the lookups below call a.Path.Equals on
        // every action.
        if (Actions == null || Actions.Any(delegate(IntentAction a) { return a == null || a.Path == null; }))
        {
            problem = "the update record has no complete action list";
            return false;
        }
        // The record may name a graphics variant of the patch; the manifest
        // is compared in the form that matches the recorded patch.
        IntentAction recordedPatch = Actions.FirstOrDefault(delegate(IntentAction a)
        {
            return a.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase);
        });
        // With a recorded patch and manifest graphics, the manifest is replaced by the form
        // ForRecordedPatch returns for that digest and size, and null ends the comparison;
        // otherwise WorldGraphics.Apply adjusts it for the recorded profile.
        if (recordedPatch != null && manifest.Graphics != null)
        {
            manifest = manifest.ForRecordedPatch(
                recordedPatch.Sha256, recordedPatch.Size,
                GraphicsProfile, cache, installedPatch);
            if (manifest == null)
            {
                problem = "the recorded patch is not a signed graphics variant or the original";
                return false;
            }
        }
        else
        {
            manifest = WorldGraphics.Apply(manifest, GraphicsProfile);
        }
        // Generation is compared after that adjustment, against the manifest actually used below.
        if (manifest.Generation != Generation)
        {
            problem = "the update record is generation " + Generation
                + ", the accepted release is " + manifest.Generation;
            return false;
        }

        // A record names either the whole world cleanup group or none of it.
        ValidatedFile[] cleanup = manifest.ManagedRemovals
            .Where(delegate(ValidatedFile f) { return f.LegacyCleanup; }).ToArray();
        // Counts cleanup removals that some action names, case-insensitively. With 3 cleanup
        // entries, naming 0 or 3 is accepted and naming 2 is rejected.
        int recordedCleanup = cleanup.Count(delegate(ValidatedFile f)
        {
            return Actions.Any(delegate(IntentAction a)
            {
                return a.Path.Equals(f.Path, StringComparison.OrdinalIgnoreCase);
            });
        });
        if (recordedCleanup != 0 && recordedCleanup != cleanup.Length)
        {
            problem = "the update record contains an incomplete world cleanup group";
            return false;
        }
        // Non-cleanup removals are always expected; cleanup removals only when the record named
        // the whole group. With 3 cleanup and 2 other removals this holds 2 or 5 entries.
        ValidatedFile[] extraLast = manifest.ManagedRemovals
            .Where(delegate(ValidatedFile f) { return !f.LegacyCleanup || recordedCleanup != 0; })
            .ToArray();

        // With 10 files and 2 expected removals the record must list exactly 12 actions. Together
        // with the per-action lookup and IsSelfConsistent's duplicate check, this means every
        // expected path appears once.
        if (Actions.Count != manifest.Files.Count + extraLast.Length)
        {
            problem = "the update record lists " + Actions.Count
                + " files, the accepted release lists " + manifest.Files.Count;
            return false;
        }
        Dictionary<string, ValidatedFile> expected = new Dictionary<string, ValidatedFile>(
            StringComparer.OrdinalIgnoreCase);
        // Keys ignore case; a removal with the same path as a file entry overwrites it.
        foreach (ValidatedFile f in manifest.Files) { expected[f.Path] = f; }
        foreach (ValidatedFile f in extraLast) { expected[f.Path] = f; }
        foreach (IntentAction action in Actions)
        {
            ValidatedFile want;
            if (!expected.TryGetValue(action.Path, out want))
            {
                problem = "the update record names '" + action.Path
                    + "', which the accepted release does not";
                return false;
            }
            // A remove action may name the retiring file, whose digest
            // differs from the removal entry's.
            bool removalSubstitution = want.AllowsRemovalIdentity(action.Sha256, action.Size);
            if (!Hashing.ConstantTimeEquals(action.Sha256, want.Sha256) && !removalSubstitution)
            {
                problem = "the update record wants a different '" + action.Path
                    + "' than the accepted release";
                return false;
            }
            if (action.Size != want.Size && !removalSubstitution)
            {
                problem = "the update record has a different size for '" + action.Path + "'";
                return false;
            }
            if (!string.Equals(action.Policy, want.Policy, StringComparison.Ordinal))
            {
                problem = "the update record has a different policy for '" + action.Path + "'";
                return false;
            }
            // A "remove" entry may never be fetched, and a non-remove entry may never be recorded
            // as a Remove.
            if ((want.Policy == "remove" && action.Kind == PlannedActionKind.Fetch)
                || (want.Policy != "remove" && action.Kind == PlannedActionKind.Remove))
            {
                problem = "the update record has a conflicting removal action";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, whose reason goes into problem.
    /// </summary>
    private bool IsSelfConsistent(string directory, out string problem)
    {
        problem = null;
        // Trimming a trailing separator makes "...\abc\" yield "abc"; the comparison with
        // TransactionId is ordinal and case-sensitive.
        string folderName = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar));
        if (!string.Equals(TransactionId, folderName, StringComparison.Ordinal))
        {
            problem = "the update record does not belong to this folder";
            return false;
        }
        if (Generation <= 0)
        {
            problem = "the update record has no usable generation";
            return false;
        }
        // A record written by an earlier build names no profile at all.
        if (GraphicsProfile != null)
        {
            try
            {
                // Profiles longer than 96 characters are checked by ModularGraphics.Components and
                // shorter ones by GraphicsRelease.IsId. Only InvalidOperationException is turned
                // into a problem; any other exception type propagates.
                if (GraphicsProfile.Length > 96)
                {
                    ModularGraphics.Components(GraphicsProfile);
                }
                else if (!GraphicsRelease.IsId(GraphicsProfile))
                {
                    throw new InvalidOperationException();
                }
            }
            catch (InvalidOperationException)
            {
                problem = "the update record has an invalid visual selection";
                return false;
            }
        }
        if (!Hashing.IsWellFormedSha256(ManifestSha256))
        {
            problem = "the update record has no usable release identity";
            return false;
        }
        if (Actions == null || Actions.Count == 0)
        {
            problem = "the update record lists nothing to do";
            return false;
        }
        if (Actions.Count > Manifest.MaxFiles)
        {
            problem = "the update record lists more files than a manifest may contain";
            return false;
        }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> stagingNames = new HashSet<string>(StringComparer.Ordinal);
        // The total covers every action, including removals and files already correct.
        long declaredBytes = 0;
        foreach (IntentAction action in Actions)
        {
            if (action == null) { problem = "the update record has an empty entry"; return false; }
            string pathProblem;
            if (!SafePath.IsAcceptableRelativePath(action.Path, out pathProblem))
            {
                problem = "the update record names an unusable file: " + pathProblem;
                return false;
            }
            if (!seen.Add(action.Path))
            {
                problem = "the update record names '" + action.Path + "' twice";
                return false;
            }
            if (!Hashing.IsWellFormedSha256(action.Sha256))
            {
                problem = "the update record has no usable checksum for " + action.Path;
                return false;
            }
            // Sizes must be at least 1, so a zero-byte file can never appear in a record.
            if (action.Size <= 0 || action.Size > Manifest.MaxFileBytes)
            {
                problem = "the update record has an impossible size for " + action.Path;
                return false;
            }
            // The checked addition turns a long overflow into a refusal instead of a wrapped
            // negative total.
            try { declaredBytes = checked(declaredBytes + action.Size); }
            catch (OverflowException)
            {
                problem = "the update record's total size overflows";
                return false;
            }
            if (declaredBytes > Manifest.MaxTotalBytes)
            {
                problem = "the update record totals more than a manifest may contain";
                return false;
            }
            if (action.Kind != PlannedActionKind.Fetch && action.Kind != PlannedActionKind.AlreadyCorrect
                && action.Kind != PlannedActionKind.LeftAlone && action.Kind != PlannedActionKind.Remove)
            {
                problem = "the update record has an unknown action for " + action.Path;
                return false;
            }
            // An unknown policy is tolerated only as "remove" on a path ManagedRemoval recognizes,
            // and never for a Fetch.
            if (!FilePolicy.IsKnown(action.Policy))
            {
                if (!(action.Policy == "remove" && ManagedRemoval.IsManagedPath(action.Path)
                      && action.Kind != PlannedActionKind.Fetch))
                {
                    problem = "the update record has an unknown policy for " + action.Path;
                    return false;
                }
            }
            // Every Fetch needs its own well-formed stage, compared ordinally. Other kinds must
            // have a null or empty stage, so HasStage is true only for fetched files.
            if (action.Kind == PlannedActionKind.Fetch)
            {
                if (!IsWellFormedStage(action.Stage))
                {
                    problem = "the update record has an unusable staging name for " + action.Path;
                    return false;
                }
                if (!stagingNames.Add(action.Stage))
                {
                    problem = "the update record reuses a staging name";
                    return false;
                }
            }
            else if (!string.IsNullOrEmpty(action.Stage))
            {
                problem = "the update record stages a file it does not intend to fetch";
                return false;
            }
        }
        return true;
    }
}



/// <summary>
/// What an updater pass achieved, for the launcher.
/// </summary>
public sealed class UpdateSession
{
    /// <summary>
    /// A null details list becomes an empty list, and DiagnosticError is copied from update when
    /// one is given; it stays internally settable afterwards.
    /// </summary>
    internal UpdateSession(LaunchGate gate, string summary, IList<string> details,
                           UpdateResult update, RecoveryResult recovery,
                           string verifiedRoot = null)
    {
        Gate = gate;
        Summary = summary;
        Details = details ?? new List<string>();
        Update = update;
        DiagnosticError = update == null ? null : update.DiagnosticError;
        Recovery = recovery;
        VerifiedRoot = verifiedRoot;
    }

    public LaunchGate Gate { get; private set; }
    public Exception DiagnosticError { get; internal set; }
    public string Summary { get; private set; }
    public IList<string> Details { get; private set; }
    public UpdateResult Update { get; private set; }
    public RecoveryResult Recovery { get; private set; }
    public string VerifiedRoot { get; private set; }

    /// <summary>The graphics mode the player selected.</summary>
    public string SelectedGraphics { get; internal set; }

    /// <summary>True when this pass ends at Ready: the player may start.</summary>
    public bool CanPlay { get { return Gate == LaunchGate.Ready; } }

    /// <summary>True when a different updater now owns the launcher.</summary>
    public bool MustExit { get { return Gate == LaunchGate.Restarting; } }
}

} // namespace Norrimex.Updater
