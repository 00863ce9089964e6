/*
 * Six verdicts on pending state, ranging from none to damaged.
 */
namespace Norrimex.Updater
{
    public enum PendingVerdict
    {
        /// <summary>Nothing pending</summary>
        None,
        Tidied,
        RolledBack,
        Resume,
        Unresolved,
        Damaged,
    }
}
