/*
 * Holds one registered game client's saved settings and the status its last check produced.
 * Derived properties combine several flags: KeepInstalledGraphics and GraphicsEditProfile read
 * GraphicsProfile, ExplicitOriginalGraphics, PendingGraphicsBaseline and the applied and verified
 * graphics to decide what to keep or edit, and Launchable depends on CanLaunch. StopNorrimex must
 * run before the client's game files change. After it, the client stays unlaunchable until a later
 * check sets CanLaunch again.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Norrimex.Updater;

namespace GarveNia {
    public sealed class HubClient {
        /// <summary>
        /// CheckSummary returns this same wording when every client is missing, so a client's row
        /// and its group read alike.
        /// </summary>
        internal const string FolderUnavailableDetail =
            "The client folder is unavailable. " +
            "Reconnect its drive, then choose Check again.";

        public string Id { get; set; }
        public string Name { get; set; }
        public string Folder { get; set; }
        public bool DesktopPreview { get; set; }
        /// <summary>
        /// KeepInstalledGraphics can only be true while this stays "vanilla".
        /// </summary>
        public string Expansion { get; set; } = "vanilla";
        public string Account { get; set; } = "";
        public string Character { get; set; } = "";
        public bool Selected { get; set; } = true;
        public string State { get; set; } = "unchecked";
        public string Detail { get; set; } = "Check this client before launching.";
        public bool CanLaunch { get; set; }
        public bool RepairAvailable { get; set; }
        /// <summary>
        /// Starts true and is cleared by GameClosed; RequiredUpdates only selects clients with this
        /// set.
        /// </summary>
        public bool UpdateAvailable { get; set; } = true;
        public bool VisualUpdateAvailable { get; set; }
        internal bool GraphicsOnline { get; set; }
        internal long PlayedGeneration { get; set; }
        internal string PlayedManifestSha256 { get; set; }
        public List<HubRequirement> Requirements { get; set; } =
            HubRequirement.Unknown();
        public bool AutoLoginEnabled { get; set; } = true;
        public string AutoLoginReason { get; set; } =
            "Check the client for the Norrimex login-screen update.";
        public List<string> OptionalTweaks { get; set; }
        public List<string> AppliedTweaks { get; set; } = new List<string>();
        public List<string> SupportedTweaks { get; set; } = new List<string>();
        public string ConfigurationError { get; set; } = "";
        public bool? AutoLogin { get; set; }
        public bool AutoLoginAvailable { get; set; }
        public bool AutoLoginPending { get; set; }
        public string GraphicsProfile { get; set; }
        internal bool ExplicitOriginalGraphics { get; set; }
        /// <summary>
        /// True only when nothing asks to replace the graphics files: a vanilla client with no
        /// chosen profile, no explicit request for the original graphics and no pending baseline. A
        /// "tbc" client is always false.
        /// </summary>
        internal bool KeepInstalledGraphics {
            get {
                return Expansion == "vanilla" &&
                    GraphicsProfile == null &&
                    !ExplicitOriginalGraphics &&
                    PendingGraphicsBaseline == null;
            }
        }
        /// <summary>
        /// Yields the chosen profile when there is one. Otherwise it falls back to the applied
        /// profile, but only once that profile is verified and no original-graphics or baseline
        /// request is waiting. In any other case it returns null.
        /// </summary>
        public string GraphicsEditProfile {
            get {
                string edit = GraphicsProfile;
                if (edit == null && !ExplicitOriginalGraphics &&
                    PendingGraphicsBaseline == null && GraphicsVerified) {
                    edit = AppliedGraphicsProfile;
                }
                return edit;
            }
        }
        public string PendingGraphicsBaseline { get; set; }
        public string AppliedGraphicsProfile { get; set; }
        public bool GraphicsVerified { get; set; }
        public ValidatedGraphicsRelease Graphics { get; set; }
        internal ValidatedManifest GraphicsManifest { get; set; }
        public string GraphicsReleaseHash { get; internal set; }
        public string WithdrawnGraphicsProfile { get; internal set; }
        /// <summary>
        /// Null until a graphics manifest has been set; after that it is the manifest's generation.
        /// </summary>
        public long? GraphicsGeneration {
            get {
                return GraphicsManifest == null ?
                    (long?)null : GraphicsManifest.Generation;
            }
        }
        public bool GraphicsPending { get; set; }
        public bool BaselinePending { get; set; }
        internal bool DeferDpiUntilMove { get; set; }
        public bool ConfigurationPending { get; set; }
        public string ConfigurationErrorKind { get; set; }
        public bool TweaksAvailable { get; set; }
        internal UpdateProgress NativeProgress { get; set; }
        public string TweakReason { get; set; } =
            "Check the required files to see available options.";
        public string VerificationPhase { get; set; } = "";
        public int? VerificationProgress { get; set; }
        internal ValidatedProfileLogin ProfileLogin { get; set; }
        internal List<HubFileIdentity> DiagnosticFiles { get; set; } =
            new List<HubFileIdentity>();
        // Desktop preview settings, stored with the client.
        public string Variant { get; set; }
        public string Resolution { get; set; }
        public string Performance { get; set; }
        public bool FullscreenMain { get; set; }
        public bool LocalAccess { get; set; }
        // The registered folder is the install folder; its journals sit beside it.
        internal string InstallFolder { get { return Folder; } }
        /// <summary>
        /// Ready after its last check, and not an isolated desktop preview.
        /// </summary>
        internal bool Launchable { get { return CanLaunch && !DesktopPreview; } }
        /// <summary>
        /// Takes the client out of service before its game files change: its game must not be
        /// running, and it cannot launch again until it is checked.
        /// </summary>
        internal void StopNorrimex() {
            // The running check comes before the state reset. If the game is running, the
            // exception leaves State, CanLaunch and Detail unchanged.
            string reason;
            if (GameProcess.IsRunningFrom(Folder, out reason))
                throw new System.IO.IOException("Close " + Name + " before its game files change. " + reason);
            State = "unchecked";
            CanLaunch = false;
            Detail = "Check this client before launching.";
        }
    }
}
