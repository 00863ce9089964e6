/*
 * Decides whether a newer vanilla release differs from the accepted one only in its world graphics
 * archives. It compares launcher requirements, the launcher and the login recipe, then a
 * normalized fingerprint of every other managed file and removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Norrimex.Updater
{
    public static class VisualRelease
    {
        public static bool OnlyVisualsChanged(ValidatedManifest accepted, ValidatedManifest latest)
        {
            // The latest release must be strictly newer; equal generations give false.
            if (accepted == null || latest == null || latest.Generation <= accepted.Generation) return false;
            if (accepted.Expansion != "vanilla" || latest.Expansion != "vanilla") return false;
            if (!Equals(accepted.MinimumLauncherVersion, latest.MinimumLauncherVersion)) return false;
            if (!SameLauncher(accepted.Launcher, latest.Launcher)) return false;
            if (!SameLogin(accepted.ProfileLogin, latest.ProfileLogin)) return false;
            // Both lists are sorted before comparison, so a change in entry order alone does not
            // count as a change.
            return Identities(accepted.Files).SequenceEqual(Identities(latest.Files), StringComparer.Ordinal)
                && Identities(accepted.ManagedRemovals).SequenceEqual(Identities(latest.ManagedRemovals), StringComparer.Ordinal);
        }

        static bool SameLauncher(ValidatedLauncher a, ValidatedLauncher b)
        {
            return a == null ? b == null : b != null && a.Version == b.Version && a.Size == b.Size
                && string.Equals(a.Sha256, b.Sha256, StringComparison.Ordinal);
        }

        static bool SameLogin(ValidatedProfileLogin a, ValidatedProfileLogin b)
        {
            return a == null ? b == null : b != null && a.Recipe == b.Recipe && a.PatchSha256 == b.PatchSha256
                && a.ExecutableSha256 == b.ExecutableSha256 && a.GlueSha256 == b.GlueSha256
                && Equals(a.MinimumLauncherVersion, b.MinimumLauncherVersion);
        }

        static IEnumerable<string> Identities(IEnumerable<ValidatedFile> files)
        {
            // World archive paths are dropped, so changes to them never count.
            return files.Where(file => !WorldGraphics.IsPath(file.Path)).Select(Identity).OrderBy(id => id, StringComparer.Ordinal);
        }

        static string Identity(ValidatedFile file)
        {
            // The path is upper-cased so a case-only rename still matches. A null replacement list
            // gives "-" and an empty one gives "", so the two stay distinct; copies keep their
            // listed order.
            return string.Join("|", file.Path.ToUpperInvariant(), file.Sha256, file.Size, file.Policy, file.LegacyCleanup,
                file.GeneratedPath ?? "", file.Composition == null ? "" : file.Composition.Source.Sha256 + ":" + file.Composition.Source.Size
                    + ":" + file.Composition.Delta.Sha256 + ":" + file.Composition.Delta.Size,
                string.Join(",", file.RemovalCopies.Select(copy => copy.Sha256 + ":" + copy.Size)),
                file.ReplacementCopies == null ? "-" : string.Join(",", file.ReplacementCopies.Select(copy => copy.Sha256 + ":" + copy.Size)));
        }
    }
}
