/*
 * Four planned action kinds: already correct, fetch, left alone, remove.
 */
namespace Norrimex.Updater
{
    public enum PlannedActionKind
    {
        AlreadyCorrect,
        Fetch,
        LeftAlone,
        Remove
    }
}
