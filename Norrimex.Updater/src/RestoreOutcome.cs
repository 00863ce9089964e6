/*
 * Four restore outcomes: restored, nothing to do, refused, incomplete.
 */
namespace Norrimex.Updater
{
    public enum RestoreOutcome
    {
        Restored,
        NothingToDo,
        Refused,
        Incomplete
    }
}
