namespace GarveNia
{
    /// <summary>
    /// How a status line reads at a glance, so a player can tell "a check is running" from "there
    /// is nothing to install yet" without reading the words.
    /// </summary>
    public enum StatusTone
    {
        /// <summary>Nothing notable; the ordinary secondary text colour.</summary>
        Normal,

        /// <summary>Work is happening.</summary>
        Busy,

        /// <summary>Something needs a player's attention.</summary>
        Alert
    }
}
