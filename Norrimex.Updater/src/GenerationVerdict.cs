/*
 * Names five verdicts on a generation, from acceptance to damage.
 */
namespace Norrimex.Updater
{
    public enum GenerationVerdict
    {
        Accept,
        AlreadyAccepted,
        Replay,
        Equivocation,
        Damaged
    }
}
