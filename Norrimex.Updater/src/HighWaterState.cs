/*
 * Three states of a high-water record: absent, valid or damaged.
 */
namespace Norrimex.Updater
{
    public enum HighWaterState
    {
        Absent,
        Valid,
        Damaged
    }
}
