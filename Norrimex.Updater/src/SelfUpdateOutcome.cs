/*
 * Three self-update outcomes: already current, handed off, declined.
 */
namespace Norrimex.Updater
{
    public enum SelfUpdateOutcome
    {
        AlreadyCurrent,
        HandedOff,
        Declined
    }
}
