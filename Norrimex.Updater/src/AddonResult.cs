namespace Norrimex.Updater
{
    /// <summary>
    /// What one add-on install or removal did. Summary is written for the player; Detail, when
    /// present, says why in plainer technical terms.
    /// </summary>
    public sealed class AddonResult
    {
        internal AddonResult(AddonOutcome outcome, string summary, string detail)
        {
            Outcome = outcome;
            Summary = summary;
            Detail = detail;
        }

        public AddonOutcome Outcome { get; private set; }
        public string Summary { get; private set; }
        public string Detail { get; private set; }

        /// <summary>True when the add-on folder is now as the player asked.</summary>
        public bool Ok
        {
            get
            {
                return Outcome == AddonOutcome.Installed || Outcome == AddonOutcome.Removed ||
                    Outcome == AddonOutcome.AlreadyCurrent;
            }
        }
    }
}
