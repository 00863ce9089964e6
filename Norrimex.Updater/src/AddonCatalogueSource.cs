using System.Threading;

namespace Norrimex.Updater
{
    /// <summary>
    /// Outcome of fetching the add-on catalogue entry.
    /// </summary>
    public enum AddonCatalogueFetchState
    {
        /// <summary>
        /// Available is 0, so an unset state reads as Available.
        /// </summary>
        Available,
        Absent,
        Unavailable,
        Refused
    }

    public interface IAddonCatalogueSource
    {
        AddonCatalogueFetch Fetch(CancellationToken cancel);
    }

    /// <summary>
    /// Every outcome of acting on an add-on catalogue.
    /// </summary>
    public enum AddonOutcome
    {
        /// <summary>
        /// Installed is 0, so an unset outcome reads as Installed.
        /// </summary>
        Installed,
        Removed,
        AlreadyCurrent,
        Refused,
        Failed
    }
}
