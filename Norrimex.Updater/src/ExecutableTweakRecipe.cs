/*
 * Checks a client executable against one approved release and rewrites it to switch named byte
 * patches on or off. The constructor makes sure patch sites fit inside the approved length, do not
 * overlap, and that option IDs are unique. TryInspect classifies each patch as on or off by
 * matching its sites against their On or Off bytes. It then resets every site to Off in a copy and
 * compares that copy's SHA-256 with the approved hash, so a change anywhere outside the sites is
 * refused. Build inspects its input, writes the desired state into a clone, and inspects the
 * result again before returning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace Norrimex.Updater
{
    // Applies exact, release-specific executable differences. Unknown bytes fail
    // closed.
    internal sealed class ExecutableTweakRecipe
    {
        /// <summary>
        /// Exact byte count the executable must have. Inspection and the site bounds check are both
        /// measured against it.
        /// </summary>
        private readonly int _length;
        /// <summary>
        /// Hex SHA-256 of the file with every site set to its Off bytes. It is compared without
        /// regard to letter case.
        /// </summary>
        private readonly string _normalizedSha256;
        private readonly ExecutableTweakPatch[] _patches;

        internal int Length { get { return _length; } }

        internal ExecutableTweakRecipe(int length, string normalizedSha256, params ExecutableTweakPatch[] patches)
        {
            // Rejects a non-positive length, a hash that is not exactly 64 hex digits, and a null
            // or empty patch list or one holding a null patch.
            if (length <= 0 || normalizedSha256 == null || normalizedSha256.Length != 64 ||
                !normalizedSha256.All(Uri.IsHexDigit) || patches == null || patches.Length == 0 ||
                patches.Any(patch => patch == null))
                throw new ArgumentException("Invalid executable tweak recipe.");
            // Sites from all patches are sorted by offset so one pass can detect overlaps. For
            // example, a site at 100 with 4 Off bytes sets end to 104, so a later site starting at
            // 102 is refused.
            var sites = patches.SelectMany(patch => patch.Sites).OrderBy(site => site.Offset).ToList();
            long end = 0;
            foreach (var site in sites)
            {
                // Computed as long so that a large offset plus length cannot overflow int before
                // it is compared with the file length.
                long next = (long)site.Offset + site.Off.Length;
                if (site.Offset < end || next > length)
                    throw new ArgumentException("Executable tweak sites overlap or exceed the approved file.");
                end = next;
            }
            // IDs are compared ordinally, so two IDs that differ only in letter case count as
            // distinct.
            if (patches.Select(patch => patch.Option.Id).Distinct(StringComparer.Ordinal).Count() != patches.Length)
                throw new ArgumentException("Executable tweak IDs must be unique.");
            _length = length;
            _normalizedSha256 = normalizedSha256;
            // The array is copied so that later changes to the caller's array do not alter the
            // recipe. Array.Clone is shallow, so the patch objects themselves are shared.
            _patches = (ExecutableTweakPatch[])patches.Clone();
        }

        /// <summary>
        /// Uses ordinal string equality, the same rule the uniqueness check applies.
        /// </summary>
        internal bool Has(string id) { return _patches.Any(patch => patch.Option.Id == id); }

        internal bool TryInspect(byte[] bytes, out List<string> applied, out string reason)
        {
            applied = new List<string>();
            // Preset so that a null or wrong-sized buffer returns this message. Later failures
            // overwrite it.
            reason = "The client executable size does not match the approved release.";
            if (bytes == null || bytes.Length != _length) return false;
            // This copy will have every site reset to Off, so its hash is the same whichever
            // tweaks are enabled.
            var normalized = (byte[])bytes.Clone();
            var enabled = new List<string>();
            foreach (var patch in _patches)
            {
                // Null until the first site is seen. Each later site of the same patch must agree
                // with it.
                bool? enabledPatch = null;
                foreach (var site in patch.Sites)
                {
                    bool offState = Matches(bytes, site.Offset, site.Off);
                    // If Off and On are identical at a site, both match and onState decides the
                    // state.
                    bool onState = Matches(bytes, site.Offset, site.On);
                    if (!offState && !onState)
                    {
                        reason = patch.Option.Label + " contains unsupported bytes. Repair the client before changing tweaks.";
                        return false;
                    }
                    // A patch whose sites are partly On and partly Off is refused instead of being
                    // guessed.
                    if (enabledPatch.HasValue && enabledPatch.Value != onState)
                    {
                        reason = patch.Option.Label + " is only partly applied. Repair the client before changing tweaks.";
                        return false;
                    }
                    enabledPatch = onState;
                    Buffer.BlockCopy(site.Off, 0, normalized, site.Offset, site.Off.Length);
                }
                // A patch counts as enabled only when its sites matched On. A patch with no sites
                // leaves the value null, which reads as off.
                if (enabledPatch.GetValueOrDefault()) enabled.Add(patch.Option.Id);
            }
            // Because only site bytes were reset, any other byte that differs from the approved
            // release changes this hash and fails the check.
            if (!string.Equals(Sha256(normalized), _normalizedSha256, StringComparison.OrdinalIgnoreCase))
            {
                reason = "The client has changes outside the supported Vanilla tweaks. Repair the client before changing tweaks.";
                return false;
            }
            applied = enabled;
            reason = string.Empty;
            return true;
        }

        internal byte[] Build(byte[] current, ISet<string> desired)
        {
            // Every requested ID must name a known patch. Known IDs that are absent from the set
            // are switched off.
            if (desired == null || desired.Any(id => !_patches.Any(patch => patch.Option.Id == id)))
                throw new ArgumentException("Unknown executable tweak selection.", "desired");
            List<string> applied;
            string reason;
            // The current file must pass inspection first, so only a recognised release in a
            // consistent state is rewritten.
            if (!TryInspect(current, out applied, out reason)) throw new InvalidDataException(reason);
            var result = (byte[])current.Clone();
            foreach (var patch in _patches) foreach (var site in patch.Sites)
            {
                // Every site of every patch is written, so patches missing from desired are
                // actively reset to Off.
                byte[] value = desired.Contains(patch.Option.Id) ? site.On : site.Off;
                Buffer.BlockCopy(value, 0, result, site.Offset, value.Length);
            }
            // The output is inspected again to confirm that it still normalizes to the approved
            // hash before it is returned.
            if (!TryInspect(result, out applied, out reason)) throw new InvalidDataException(reason);
            return result;
        }

        private static bool Matches(byte[] bytes, int offset, byte[] expected)
        {
            // Compares byte by byte and stops at the first difference. There is no bounds check
            // here; callers check the buffer length against the approved length first.
            for (int i = 0; i < expected.Length; i++) if (bytes[offset + i] != expected[i]) return false;
            return true;
        }

        private static string Sha256(byte[] bytes)
        {
            // Produces the digest as lowercase hex with the separators removed, the form compared
            // against the stored hash.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
