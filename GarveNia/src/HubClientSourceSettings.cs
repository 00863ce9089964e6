/*
 * Chooses between a local-preview and a signed-release client source and rebuilds the launch
 * service when either the source or the desktop preview changes. Reload replaces the caller's
 * service through ref and reports whether it did. Invalidate then resets client state so each
 * client is checked again.
 */
using System.Collections.Generic;
using System.IO;
using GarveNia;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    internal static class HubClientSourceSettings
    {
        internal static bool Reload(string settingsDirectory, bool development,
            ref HubLaunchService service, string payloadCacheDirectory = null)
        {
            var local = UsesLocalPreview(settingsDirectory, development);
            var preview = HubDesktopPreview.Load(settingsDirectory, development);
            // The service is kept when both the mode and the preview identity match; a missing
            // preview compares as null.
            if (service != null && service.UsesLocalPreview == local &&
                service.DesktopPreviewIdentity == (preview == null ? null : preview.Identity))
            {
                return false;
            }
            // Local mode loads the preview source lazily on each request; the other mode reads
            // from the payload cache.
            var next = local
                ? new HubLaunchService(delegate
                {
                    return HubLocalPreviewSource.Load(settingsDirectory, true);
                })
                : new HubLaunchService(payloadCacheDirectory);
            next.ConfigureDesktopPreview(preview);
            service = next;
            return true;
        }

        internal static void Invalidate(IEnumerable<HubClient> clients, string detail, bool unavailable = false)
        {
            foreach (var client in clients)
            {
                // Missing clients keep their state. Others become blocked (no update offered) or
                // unchecked (update offered), and cannot launch until checked again.
                if (client.State == "missing") continue;
                client.State = unavailable ? "blocked" : "unchecked";
                client.CanLaunch = false;
                client.UpdateAvailable = !unavailable;
                client.Requirements = HubRequirement.Unknown();
                client.TweaksAvailable = false;
                client.TweakReason = "Check this client to see its supported options.";
                client.VerificationProgress = null;
                client.VerificationPhase = "";
                client.Detail = detail;
            }
        }

        internal static bool UsesLocalPreview(string settingsDirectory, bool development)
        {
            // Only development builds can use the local preview; with no marker file, development
            // defaults to it.
            if (!development)
                return false;
            var marker = Path.Combine(settingsDirectory, "client-source.json");
            if (!File.Exists(marker))
                return true;
            // Files over 4 KB, unknown modes and malformed JSON all throw instead of falling back
            // to a default.
            if (new FileInfo(marker).Length > 4096)
                throw new InvalidDataException("The client source setting is too large.");
            try
            {
                var mode = (string)JObject.Parse(File.ReadAllText(marker))["mode"];
                if (mode == "signed-release")
                    return false;
                if (mode == "local-preview")
                    return true;
                throw new InvalidDataException("The client update source is unavailable.");
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                throw new InvalidDataException("The client update source setting could not be read.", ex);
            }
        }
    }
}
