/*
 * Decides whether a graphics profile includes the "characters" component and gates or prepares the
 * 4× skin setting that component needs. IsSelected does a cheap token check and then confirms
 * through ModularGraphics.Components. IsReady only inspects the setting. Prepare recovers any
 * interrupted change and then sets the factor to 4 under the caller's held lock, throwing
 * IOException if the result does not verify.
 */
using System;
using System.IO;

namespace Norrimex.Updater
{
    public static class CharacterModelSupport
    {
        public static bool IsSelected(string profile)
        {
            // "characters" must be an exact hyphen-separated token. For example, "hd-characters"
            // passes this check but "charactersx" does not.
            if (string.IsNullOrEmpty(profile) || Array.IndexOf(profile.Split('-'), "characters") < 0) return false;
            // Malformed or unknown components fail closed rather than granting the feature.
            return Array.IndexOf(ModularGraphics.Components(profile), "characters") >= 0;
        }

        public static bool IsReady(string root, string profile, out string reason)
        {
            reason = null;
            if (!IsSelected(profile)) return true;
            CharacterSkinSettingStatus status = CharacterSkinSettings.Inspect(root);
            // All five conditions must hold, including a next-start factor of exactly 4.
            if (status.InspectionComplete && status.Supported && status.SettingValid && !status.RecoveryPending && status.NextStartFactor == 4) return true;
            reason = "Better character models require 4× skin and armour rendering. Use Update to prepare this client.";
            // The status message is added only for these three cases; an invalid setting or
            // another factor gets the generic text alone.
            if (!status.InspectionComplete || !status.Supported || status.RecoveryPending) reason += " " + status.Message;
            return false;
        }

        public static bool CanUseStandardRendering(string requested, string applied, bool verified, out string reason)
        {
            // The character-model message takes precedence over the unverified one.
            reason = IsSelected(requested) || IsSelected(applied) ? "Remove Better character models before removing Higher resolution textures."
                : !verified ? "Check and finish this client's visual changes before removing Higher resolution textures." : null;
            return reason == null;
        }

        public static void Prepare(string root, string profile, InstallLock held)
        {
            if (!IsSelected(profile)) return;
            string error; CharacterSkinSettingStatus status;
            // Recovery has to finish before the new factor is written.
            if (CharacterSkinSettings.Inspect(root).RecoveryPending && !CharacterSkinSettings.RecoverForModels(root, held, out error)) throw new IOException("The character resolution's interrupted change could not be recovered. " + error);
            // A successful return is not trusted alone; the resulting status is re-checked against
            // the same conditions IsReady uses.
            if (!CharacterSkinSettings.TrySetWhileLocked(root, 4, held, out status, out error)
                || !status.InspectionComplete || !status.Supported || !status.SettingValid || status.RecoveryPending || status.NextStartFactor != 4)
                throw new IOException("The character models' 4× skin support could not be prepared. " + (error ?? status.Message));
        }
    }
}
