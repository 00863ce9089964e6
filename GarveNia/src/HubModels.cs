/*
 * Plain data holders pass results between a client check and a launch. HubCheckResult gathers the
 * outcome of checking one client folder: flags, messages, requirement states, tweak and auto-login
 * options, and graphics release details. HubRequirement describes one required file or folder with
 * its status text. HubLaunchResult reports whether a process was started. Internal members keep
 * diagnostic and graphics verification data visible only inside this assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GarveNia {
    public sealed class HubCheckResult {
        internal bool FolderUnavailable { get; set; }
        public bool CanLaunch { get; set; }
        public bool UpdateAvailable { get; set; }
        public bool RepairAvailable { get; set; }
        public bool IsRunning { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }
        public string VerifiedRoot { get; set; }
        public bool ConfigurationPending { get; set; }
        public bool BaselinePending { get; set; }
        public bool CharacterModelsPending { get; set; }
        public bool TweaksAvailable { get; set; }
        /// <summary>
        /// Each result gets its own fresh list from HubRequirement.Unknown, so every check starts
        /// with the three requirements marked unknown and no two results share one list.
        /// </summary>
        public List<HubRequirement> Requirements { get; set; } = HubRequirement.Unknown();
        public List<string> AppliedTweaks { get; set; } = new List<string>();
        public List<string> SupportedTweaks { get; set; } = new List<string>();
        public string TweakReason { get; set; } = "Check the executable to see its supported options.";
        /// <summary>
        /// AutoLoginEnabled defaults to true while AutoLoginAvailable defaults to false, so a new
        /// result shows the option as switched on but not usable until a check sets availability.
        /// </summary>
        public bool AutoLoginEnabled { get; set; } = true;
        public bool AutoLoginAvailable { get; set; }
        public string AutoLoginReason { get; set; } = "Update this client's required files to enable this option.";
        public bool AutoLoginPending { get; set; }
        internal long Generation { get; set; }
        internal bool VisualUpdateAvailable { get; set; }
        public string ConfigurationError { get; set; }
        public string ConfigurationErrorKind { get; set; }
        public Norrimex.Updater.ValidatedGraphicsRelease Graphics { get; set; }
        internal Norrimex.Updater.ValidatedManifest GraphicsManifest { get; set; }
        public string AppliedGraphicsProfile { get; set; }
        public bool GraphicsVerified { get; set; }
        public bool GraphicsPending { get; set; }
        internal bool RequiresVisualChoice { get; set; }
        internal string GraphicsReleaseHash { get; set; }
        internal string WithdrawnGraphicsProfile { get; set; }
        internal string TargetGraphicsProfile { get; set; }
        internal string VerifiedPatchSha256 { get; set; }
        internal bool GraphicsOnline { get; set; }
        internal bool GraphicsWithdrawn { get; set; }
        internal string ManifestSha256 { get; set; }
        internal Norrimex.Updater.ValidatedProfileLogin ProfileLogin { get; set; }
        internal Exception DiagnosticError { get; set; }
        internal List<HubFileIdentity> DiagnosticFiles { get; set; } = new List<HubFileIdentity>();
    }
    public sealed class HubRequirement {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// These defaults give a requirement that has not been checked a readable status and
        /// message.
        /// </summary>
        public string Status { get; set; } = "unknown";
        public string Detail { get; set; } = "Check this client to verify the required files.";
        /// <summary>
        /// A new list and new entries are built on every call, so a caller may change one result's
        /// requirements without touching another's; paths are relative strings with forward
        /// slashes.
        /// </summary>
        public static List<HubRequirement> Unknown() {
            return new List<HubRequirement> {
                new HubRequirement { Id = "executable", Label = "Game executable", Path = "WoW.exe" },
                new HubRequirement { Id = "patch", Label = "Norrimex patch", Path = "Data/patch-3.MPQ" },
                new HubRequirement { Id = "ccp", Label = "Norrimex Control Panel", Path = "Interface/AddOns/NorrimexControlPanel" }
            };
        }
    }
    /// <summary>
    /// Summary and Detail carry the message text for a launch, while DiagnosticError is kept
    /// internal to this assembly.
    /// </summary>
    public sealed class HubLaunchResult {
        public bool Started { get; set; }
        public Process Process { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }
        internal Exception DiagnosticError { get; set; }
    }
}
