/*
 * Checks an executable stream against two fixed hash-and-size identities, a required one and a
 * profile one, and describes it for comparison with a signed release. Inspect rehashes the whole
 * stream to confirm the hash and size the caller supplies, then labels the file exact-signed,
 * reviewed-base or unsupported, restoring the stream position afterwards. AssertRequired and
 * AssertProfileRequired choose the expected identity from the stream length and let Inspect throw
 * on any mismatch.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;

namespace Norrimex.Updater
{
    public static class TbcExecutableReview
    {
        public const string RequiredSha256 = "57b1f954a8fb413c2af774cf6227147c36f38ab2dc1f87e117761f0557411bc7";
        public const long RequiredSize = 8272528;
        public const string ProfileSha256 = "98a4f27a6e27955573d2aa2de6e45f7caf80793ae5a0c809076f567bfa40fb8b";
        public const long ProfileSize = 8274944;

        /// <summary>
        /// Hash and size must match as a pair. The comparison is ordinal, so upper-case hex of the
        /// same digest does not match.
        /// </summary>
        public static bool IsReviewed(string hash, long size)
        { return (hash == RequiredSha256 && size == RequiredSize) || (hash == ProfileSha256 && size == ProfileSize); }

        /// <summary>
        /// An empty signed hash is treated as none, and then the signed size must be 0; otherwise
        /// the signed hash must be well formed and its size positive. Passing a stream the caller
        /// cannot read or seek is refused before any hashing.
        /// </summary>
        public static PublisherExecutableIdentity Inspect(Stream current, string localHash, long localSize, string signedHash, long signedSize)
        {
            if (string.IsNullOrEmpty(signedHash)) { signedHash = null; }
            if (!Hashing.IsWellFormedSha256(localHash) || localSize <= 0 ||
                (signedHash == null ? signedSize != 0 : !Hashing.IsWellFormedSha256(signedHash) || signedSize <= 0))
            { throw new InvalidDataException("Invalid TBC executable comparison identity."); }
            if (current == null || !current.CanRead || !current.CanSeek)
            { throw new InvalidDataException("TBC executable review requires a readable, seekable file."); }
            // Saved here and restored in finally, so the caller's position survives both success
            // and a throw.
            var position = current.Position;
            try
            {
                // Length is checked before hashing, so a wrong-sized file is never hashed. It is
                // checked again after hashing to catch a change during the read.
                if (current.Length != localSize) { throw Changed(); }
                current.Position = 0;
                using (var sha = SHA256.Create())
                {
                    if (Hashing.ToHex(sha.ComputeHash(current)) != localHash || current.Length != localSize) { throw Changed(); }
                }
                var reviewed = IsReviewed(localHash, localSize);
                // Exact takes precedence, so a file equal to the signed release is "exact-signed"
                // even when it is also reviewed; Canonical still depends only on the reviewed
                // identities. With no signed hash, exact is false.
                var exact = localHash == signedHash && localSize == signedSize;
                return new PublisherExecutableIdentity { Kind = exact ? "exact-signed" : (reviewed ? "reviewed-base" : "unsupported"),
                    LocalSha256 = localHash, LocalSize = localSize, SignedSha256 = signedHash, SignedSize = signedSize,
                    Canonical = reviewed, ReviewedBaseSha256 = reviewed ? localHash : null,
                    BaseLabel = reviewed ? "Norrimex required TBC 2.4.3 executable" : null,
                    Options = new ReadOnlyCollection<HubExecutableTweakOption>(new System.Collections.Generic.List<HubExecutableTweakOption>()),
                    Message = exact ? "Matches the signed release byte for byte." : (reviewed ? "Reviewed required TBC executable." : "Unsupported or modified TBC executable; the complete image is not reviewed."),
                    PublicationMessage = reviewed ? "Canonical TBC publication input. Patch and release checks still apply." : "Choose the reviewed required TBC 2.4.3 WoW.exe. Matching version or patch sites alone is insufficient." };
            }
            finally { current.Position = position; }
        }

        /// <summary>
        /// A stream of ProfileSize bytes is held to the profile hash, and one of RequiredSize bytes
        /// to the required hash. A mismatch reported by Changed is rethrown as
        /// InvalidDataException.
        /// </summary>
        public static void AssertRequired(Stream current)
        {
            if (current == null || !current.CanRead || !current.CanSeek)
            { throw new InvalidDataException("TBC executable review requires a readable, seekable file."); }
            if (current.Length != RequiredSize && current.Length != ProfileSize) { throw new InvalidDataException("The TBC executable is not the complete reviewed required image."); }
            try { Inspect(current, current.Length == ProfileSize ? ProfileSha256 : RequiredSha256, current.Length, null, 0); }
            catch (IOException ex) { throw new InvalidDataException("The TBC executable is not the complete reviewed required image.", ex); }
        }
        /// <summary>
        /// Accepts only the profile identity. Here a hash mismatch from Changed reaches the caller
        /// as IOException.
        /// </summary>
        public static void AssertProfileRequired(Stream current)
        {
            if (current == null || current.Length != ProfileSize) { throw new InvalidDataException("Update the TBC executable for the protected profile handoff."); }
            Inspect(current, ProfileSha256, ProfileSize, null, 0);
        }
        /// <summary>
        /// Shared by the length check and the hash check in Inspect, so both failures carry the
        /// same message.
        /// </summary>
        static IOException Changed() { return new IOException("WoW.exe changed since comparison. Refresh the Publisher comparison."); }
    }
}
