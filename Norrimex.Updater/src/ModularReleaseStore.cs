/*
 * Declares the data shapes for a modular graphics release. The raw release record holds a recipe
 * name, a catalogue payload and source payloads, plus feature version thresholds. Its validated
 * counterpart holds checked payloads in a read-only list together with their origins. An exception
 * type covers visual options that still need their files prepared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace Norrimex.Updater {
    public sealed class ModularGraphicsRelease {
        public const string RecipeName = "mpq-members-v1";
        public const string MinimumVersion = "1.1.42.0";
        public const string LightingMinimumVersion = "1.1.44.0";
        public const string DruidColoursMinimumVersion = "1.1.51.0";
        public const string NightPresetsMinimumVersion = "1.1.58.0";
        public const string OptionalWeaponsMinimumVersion = "1.1.74.0";
        public string Recipe { get; set; }
        public GraphicsPayload Catalogue { get; set; }
        public List<GraphicsPayload> Sources { get; set; }
    }

    /// <summary>
    /// The internal constructor means only this assembly can build validated instances.
    /// </summary>
    public sealed class ValidatedModularGraphics {
        internal ValidatedModularGraphics(ValidatedGraphicsPayload catalogue,
            IList<ValidatedGraphicsPayload> sources, ReleaseOrigin.Set origins) {
            Catalogue = catalogue;
            // ReadOnlyCollection wraps the given list without copying it, so later changes to that
            // list show through, but callers cannot modify it via Sources.
            Sources = new ReadOnlyCollection<ValidatedGraphicsPayload>(sources);
            Origins = origins;
        }
        public ValidatedGraphicsPayload Catalogue { get; private set; }
        public IList<ValidatedGraphicsPayload> Sources { get; private set; }
        internal ReleaseOrigin.Set Origins { get; private set; }
    }

    public sealed class GraphicsPreparationRequired : InvalidOperationException {
        /// <summary>
        /// Internal, so only this assembly can raise it, always with the fixed message.
        /// </summary>
        internal GraphicsPreparationRequired()
            : base("Install the selected visual options from Content to prepare their files.") {
        }
    }
}
