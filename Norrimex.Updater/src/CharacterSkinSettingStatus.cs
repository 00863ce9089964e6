/*
 * Snapshot of the character skin setting's state. Its setters are internal, so only code in this
 * assembly fills it, and CharacterModelSupport reads it to decide readiness.
 */
namespace Norrimex.Updater
{
    public sealed class CharacterSkinSettingStatus
    {
        public bool InspectionComplete { get; internal set; }
        public bool Supported { get; internal set; }
        public bool CanApply { get; internal set; }
        public bool Running { get; internal set; }
        public bool SettingExists { get; internal set; }
        public bool SettingValid { get; internal set; }
        public int? CurrentFactor { get { return null; } }
        public bool RecoveryPending { get; internal set; }
        public bool CanRecover { get; internal set; }
        public bool CanRollback { get; internal set; }
        public string Message { get; internal set; }
        /// <summary>
        /// Defaults to 1, so a status left unfilled never meets the checks that require 4.
        /// </summary>
        public int NextStartFactor { get; internal set; } = 1;
    }
}
