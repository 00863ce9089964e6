using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// The game sign-in a launch profile writes into a client's Config.wtf before it starts. The
    /// reviewed Vanilla login screen reads its saved-account list from accountName, one
    /// "user password [character]" entry per ';', and signs in with the first. TBC gets only a
    /// request marker there; its password goes to the game in memory (HubTbcSavedLogin).
    /// </summary>
    internal static class HubSavedLogin
    {
        internal const string Key = "accountName";
        private const int MaximumPasswordLength = 128;
        // Ties the in-memory copy to this purpose, as the password store ties its file to its own.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarveNia.saved-login.v1");

        /// <summary>
        /// One client's prepared sign-in. It holds the password only protected for this Windows
        /// user, and remembers the value it replaced so the write can be undone.
        /// </summary>
        internal sealed class Plan
        {
            internal Plan(string root, string expansion, ValidatedProfileLogin profile, string username,
                string character, string realm, byte[] protectedPassword, string original)
            {
                Root = root;
                Expansion = expansion;
                Profile = profile;
                Username = username;
                Character = character;
                Realm = realm;
                ProtectedPassword = protectedPassword;
                Original = original;
            }

            internal string Root { get; }
            internal string Expansion { get; }
            internal ValidatedProfileLogin Profile { get; }
            internal string Username { get; }
            internal string Character { get; }
            internal string Realm { get; }
            internal byte[] ProtectedPassword { get; }
            /// <summary>The accountName read at preparation; null when the key was absent.</summary>
            internal string Original { get; }

            /// <summary>
            /// Asked before the write and again right before the game starts; false stops the
            /// launch.
            /// </summary>
            internal Func<bool> StillAuthorized { get; set; }

            /// <summary>The logon host the TBC password may go to, from the client's realm list.</summary>
            internal string AuthTarget { get; set; }

            /// <summary>Hands the TBC password to the started game; null for Vanilla.</summary>
            internal HubTbcSavedLogin.Handoff Handoff { get; set; }

            /// <summary>The SHA-256 of the value written, never the value with its password.</summary>
            internal string AppliedHash { get; set; }
        }

        /// <summary>
        /// 1–128 printable English-keyboard characters without a double quote, which would end the
        /// quoted Config.wtf value.
        /// </summary>
        internal static bool IsSupportedPassword(string password)
        {
            return !string.IsNullOrEmpty(password) && password.Length <= MaximumPasswordLength
                && password.All(character => character >= ' ' && character <= '~' && character != '"');
        }

        /// <summary>
        /// Reads and checks everything the write needs without writing. False gives the reason in
        /// detail; the inspection preview uses it as is.
        /// </summary>
        internal static bool TryPrepare(string folder, string username, string character, string password,
            ValidatedProfileLogin profile, Version version, out Plan plan, out string detail,
            string expansion = "vanilla", bool development = false, string realm = null)
        {
            plan = null;
            expansion = GameExpansion.Require(expansion);
            if (string.IsNullOrWhiteSpace(username) || username.Length > 80
                || username.Any(letter => letter < '!' || letter > '~' || letter == '"'))
            {
                detail = "This game account name cannot be used for a saved sign-in.";
                return false;
            }
            if (string.IsNullOrEmpty(password))
            {
                detail = "Save this account's game password first (Game password).";
                return false;
            }
            if (!IsSupportedPassword(password))
            {
                detail = "The saved game password has characters the game sign-in cannot take.";
                return false;
            }
            if (profile == null)
            {
                detail = "This release has no reviewed profile-login metadata.";
                return false;
            }
            if (ProfileLoginReview.RequiresLauncherUpdate(profile, version))
            {
                detail = "Update the launcher to use saved launch profiles with this release. Your game files do not need downloading again.";
                return false;
            }
            // The TBC recipe only serves TBC, and the Vanilla recipes only Vanilla.
            if ((profile.Recipe == ProfileLoginReview.TbcRecipe) != (expansion == "tbc"))
            {
                detail = "This client's login-screen update belongs to another expansion.";
                return false;
            }
            string running;
            if (GameProcess.IsRunningFrom(folder, out running))
            {
                detail = "This client is already running.";
                return false;
            }
            string current;
            bool absent;
            if (!GameConfig.TryRead(folder, Key, out current, out absent))
            {
                detail = "The client's login settings could not be read. They were left alone.";
                return false;
            }
            string target = null;
            if (expansion == "vanilla")
            {
                bool enabled;
                if (!HubClientLoginMode.TryRead(folder, out enabled))
                {
                    detail = "The client's login preference could not be read. Its saved settings were left alone.";
                    return false;
                }
                if (!enabled)
                {
                    detail = HubClientLoginMode.DisabledReason;
                    return false;
                }
                if (SavedList(username, password, character, current).Length > HubClientLoginMode.Limit)
                {
                    detail = "The saved-account list has no room for this account. Remove an unused saved account first.";
                    return false;
                }
            }
            else
            {
                // Restoring later would otherwise put the old marker back instead of the player's value.
                if (current != null && current.StartsWith(HubTbcSavedLogin.MarkerPrefix, StringComparison.Ordinal))
                {
                    detail = "An earlier TBC sign-in is still pending in this client. Launch it once from Clients to recover its settings.";
                    return false;
                }
                if (!HubTbcSavedLogin.TryTarget(folder, development, out target, out detail))
                    return false;
            }
            byte[] clear = Encoding.UTF8.GetBytes(password);
            byte[] sealedPassword;
            try
            {
                sealedPassword = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                detail = "Windows password protection is unavailable. Try again later.";
                return false;
            }
            finally { Array.Clear(clear, 0, clear.Length); }
            var prepared = new Plan(folder, expansion, profile, username, character, realm, sealedPassword, current)
            {
                AuthTarget = target
            };
            if (expansion == "tbc")
                prepared.Handoff = new HubTbcSavedLogin.Handoff(Guid.NewGuid().ToString("N"), () => Reveal(prepared));
            plan = prepared;
            detail = null;
            return true;
        }

        /// <summary>
        /// Writes the sign-in, provided accountName still holds what was read at preparation.
        /// Applying twice writes once.
        /// </summary>
        internal static bool Apply(Plan plan, out string detail)
        {
            detail = null;
            if (plan == null) throw new ArgumentNullException("plan");
            if (plan.AppliedHash != null) return true;
            if (plan.StillAuthorized != null && !plan.StillAuthorized())
            {
                detail = "Profile authorization changed. Try again.";
                return false;
            }
            string current;
            bool absent;
            if (!GameConfig.TryRead(plan.Root, Key, out current, out absent))
            {
                detail = "The client's login settings could not be read. They were left alone.";
                return false;
            }
            if (!string.Equals(current, plan.Original, StringComparison.Ordinal))
            {
                detail = "The client's saved accounts changed after preparation; they were not overwritten.";
                return false;
            }
            string value = plan.Expansion == "tbc"
                ? HubTbcSavedLogin.Marker(plan.Handoff.Nonce, Escape(plan.Username), Escape(Bytes(plan.Character)), Escape(Bytes(plan.Realm)))
                : Compose(plan);
            // The TBC marker is recorded first, so a crash between the two writes can still be
            // undone by Recover.
            if (plan.Expansion == "tbc") HubTbcSavedLogin.Remember(plan.Root, value, plan.Original);
            var changes = new Dictionary<string, string>(StringComparer.Ordinal) { { Key, value } };
            string reason;
            if (!GameConfig.Apply(plan.Root, changes, out reason))
            {
                if (plan.Expansion == "tbc") HubTbcSavedLogin.Forget(plan.Root);
                detail = "The saved sign-in could not be written: " + reason;
                return false;
            }
            plan.AppliedHash = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(value));
            return true;
        }

        /// <summary>
        /// Puts back the value Apply replaced, unless the client has changed it since. A plan
        /// never applied restores as done.
        /// </summary>
        internal static bool Restore(Plan plan, out string detail)
        {
            detail = null;
            if (plan == null) throw new ArgumentNullException("plan");
            plan.Handoff?.Dispose();
            if (plan.AppliedHash == null) return true;
            string current;
            bool absent;
            if (!GameConfig.TryRead(plan.Root, Key, out current, out absent) || absent)
            {
                detail = "The client's settings could not be read for restoration.";
                return false;
            }
            if (current == null || Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(current)) != plan.AppliedHash)
            {
                detail = "The client's saved accounts changed after preparation; they were not overwritten.";
                return false;
            }
            string reason;
            bool restored = plan.Original == null
                ? GameConfig.RemoveIfMatches(plan.Root, Key, current, out reason)
                : GameConfig.Apply(plan.Root, new Dictionary<string, string>(StringComparer.Ordinal) { { Key, plan.Original } }, out reason);
            if (!restored)
            {
                detail = reason;
                return false;
            }
            if (plan.Expansion == "tbc") HubTbcSavedLogin.Forget(plan.Root);
            plan.AppliedHash = null;
            return true;
        }

        /// <summary>
        /// The last check before the game starts: the plan belongs to this folder and release, the
        /// reviewed patch is the one on disk, and the written value is still in place. No plan
        /// passes.
        /// </summary>
        internal static bool ValidateForLaunch(Plan plan, string root, ValidatedProfileLogin profile, Version version, out string reason)
        {
            reason = null;
            if (plan == null) return true;
            if (!string.Equals(Path.GetFullPath(plan.Root).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                reason = "The saved sign-in was prepared for another client folder.";
                return false;
            }
            // A caller without release metadata of its own relies on what was prepared.
            profile = profile ?? plan.Profile;
            if (plan.Profile != null && (profile.Recipe != plan.Profile.Recipe
                || profile.PatchSha256 != plan.Profile.PatchSha256
                || profile.ExecutableSha256 != plan.Profile.ExecutableSha256))
            {
                reason = "The client's release changed after the sign-in was prepared. Try again.";
                return false;
            }
            string patch;
            if (!SafePath.TryResolve(root, HubReleasePolicy.PatchPath, out patch, out reason)
                || !FileSystemGuard.WalkIsClean(root, patch, out reason))
                return false;
            if (!File.Exists(patch))
            {
                reason = "The client's patch is missing. Check its required files again.";
                return false;
            }
            if (!ProfileLoginReview.Allows(profile, Hashing.Sha256File(patch), version, out reason))
                return false;
            string current;
            bool absent;
            if (plan.AppliedHash == null || !GameConfig.TryRead(root, Key, out current, out absent)
                || current == null || Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(current)) != plan.AppliedHash)
            {
                reason = "The saved sign-in is no longer in the client's settings. Try again.";
                return false;
            }
            if (plan.Expansion == "tbc" && plan.Handoff == null)
            {
                reason = "The TBC sign-in has no password hand-off.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// This account first, then every other saved account of the list as it was.
        /// </summary>
        private static string Compose(Plan plan)
        {
            byte[] clear = Reveal(plan);
            try
            {
                return SavedList(plan.Username, Encoding.UTF8.GetString(clear), plan.Character, plan.Original);
            }
            finally { Array.Clear(clear, 0, clear.Length); }
        }

        private static string SavedList(string username, string password, string character, string current)
        {
            string entry = Escape(username) + " " + Escape(password)
                + (string.IsNullOrEmpty(character) ? "" : " " + Escape(Bytes(character)));
            // A value with no space is the stock client's plain account name, not a saved entry.
            IEnumerable<string> others = (current ?? "").Split(';')
                .Where(item => item.IndexOf(' ') > 0
                    && !string.Equals(Unescape(item.Substring(0, item.IndexOf(' '))), username, StringComparison.OrdinalIgnoreCase));
            return string.Join(";", new[] { entry }.Concat(others));
        }

        internal static byte[] Reveal(Plan plan)
        {
            return ProtectedData.Unprotect(plan.ProtectedPassword, Entropy, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// '~' first, so "~t", "~_" and "~s" can only come from '~', ' ' and ';'.
        /// </summary>
        internal static string Escape(string value)
        {
            return (value ?? "").Replace("~", "~t").Replace(" ", "~_").Replace(";", "~s");
        }

        private static string Unescape(string value)
        {
            return value.Replace("~s", ";").Replace("~_", " ").Replace("~t", "~");
        }

        /// <summary>
        /// Config.wtf is read byte for byte, so a name with accents is written as its UTF-8 bytes,
        /// which is how the game stores it.
        /// </summary>
        private static string Bytes(string value)
        {
            if (value == null) return null;
            return new string(Encoding.UTF8.GetBytes(value).Select(item => (char)item).ToArray());
        }
    }
}
