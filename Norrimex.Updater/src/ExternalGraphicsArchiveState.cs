/*
 * Names six states an external graphics archive can be in.
 */
namespace Norrimex.Updater
{
    public enum ExternalGraphicsArchiveState
    {
        None,
        KnownEpoch,
        Unknown,
        Unavailable,
        RecoveryRequired,
        Preserved
    }
}
