using System;
using System.Collections.Generic;

namespace GarveNia
{
    // One other folder the setup can be copied to, as the launcher page sees it.
    internal sealed class HubSetupDestination
    {
        public string Id { get; set; }
        public string Name { get; set; }

        // The configuration that is preselected, if one was recognised.
        public string Match { get; set; }
        public string MatchLabel { get; set; }

        // What would be proposed when no configuration was recognised.
        public string Proposed { get; set; }
        public string ProposedLabel { get; set; }
        /// <summary>
        /// Starts empty, so the page gets an empty list rather than null unless one is assigned.
        /// </summary>
        public List<HubSetupContext> Choices { get; set; } = new List<HubSetupContext>();
    }

    internal sealed class HubSetupContext
    {
        public string Id { get; set; }
        public string Label { get; set; }
    }

    internal sealed class HubSetupOptions
    {
        internal bool Executable;
        internal bool Patch;
        internal bool Addons;
        internal bool SavedPreferences;

        /// <summary>
        /// Needed only when SavedPreferences is chosen; otherwise Validate ignores it.
        /// </summary>
        internal string Preferences;

        internal void Validate()
        {
            // With all four parts unchecked, the copy would do nothing.
            if (!Executable && !Patch && !Addons && !SavedPreferences)
                throw new InvalidOperationException("Choose at least one part of the setup to copy.");
            // Whitespace alone counts as no choice.
            if (SavedPreferences && string.IsNullOrWhiteSpace(Preferences))
                throw new InvalidOperationException("Choose the add-on preferences to copy.");
        }
    }
}
