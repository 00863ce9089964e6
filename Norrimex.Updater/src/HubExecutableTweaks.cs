/*
 * Patches a game client executable in place, byte by byte, but only for builds whose SHA-256 is
 * listed in one of two hash-keyed tables. A signed manifest entry or a pinned local hash picks an
 * ExecutableTweakRecipe. The stream is read whole after an exact length check, and the bytes go to
 * the recipe to inspect or build. Selections are checked against the patch table and returned in
 * catalog order. For some recipes, building adds required ids that inspection then hides. All
 * tables are static fields built from earlier ones, so their order in the class matters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Norrimex.Updater
{
    public static class HubExecutableTweaks
    {
        /// <summary>
        /// Length passed to the two inline base recipes and to RequiredTextureRecipe and
        /// RequiredBuiltInRecipe. TryRead and TryReadLocalPreview demand a stream of exactly the
        /// recipe length, so a file one byte off is rejected.
        /// </summary>
        private const int VanillaLength = 4775986;
        /// <summary>
        /// Each ...ExecutableSha256 is a key in ApprovedBases or ApprovedLocalPreviewBases. The
        /// matching ...NormalizedSha256 is the second argument to that base's
        /// ExecutableTweakRecipe.
        /// </summary>
        public const string RequiredTextureExecutableSha256 = "14cfdfaf8b1b03c14f4cdaba430f8d756c9d93fa79b6158c2df50bef9fb3b782";
        internal const string RequiredTextureNormalizedSha256 = "f4793d7c771cadea9c9c84f95c81663d6d8ed009dfbb578f0d474eb6ca345dfd";
        public const string RequiredBuiltInExecutableSha256 = "78a50bf02be3ab538431b969c976b45910e968366794be9a3fe0d726e650d928";
        internal const string RequiredBuiltInNormalizedSha256 = "9713285f5643f116aba3005362002bdb209f3e9834e08b764c29c63d8c495e69";
        public const string RequiredClientExtensionsExecutableSha256 = "b13e1783d22ad79b88460570793af0275605151b47fdd6ab477206c9d1eea869";
        public const int RequiredClientExtensionsExecutableSize = 4812800;
        public const string ClientExtensionsMinimumLauncherVersion = "1.1.54.0";
        internal const string RequiredClientExtensionsNormalizedSha256 = "9c258b13186e0e7a6988ada28462dc28fda6a11af0266c55490ec1ab2abb205b";
        public const string CorrectedClientExtensionsExecutableSha256 = "a531ceea2b1cc152e8c5a8cd36105c5f889b3b2a04cb297a5c69ba63a48be45d";
        public const string CorrectedClientExtensionsMinimumLauncherVersion = "1.1.59.0";
        internal const string CorrectedClientExtensionsNormalizedSha256 = "119aebf786471f3671e8c3ff87a7089ee2506d6b92b7b66291f23abbae41b4ba";
        /// <summary>
        /// This aliases the corrected normalized hash. Both dictionaries map it to
        /// CorrectedClientExtensionsRecipe, the same instance used for
        /// CorrectedClientExtensionsExecutableSha256.
        /// </summary>
        public const string RequiredOnlyClientExtensionsExecutableSha256 = CorrectedClientExtensionsNormalizedSha256;
        public const string RequiredOnlyClientExtensionsMinimumLauncherVersion = "1.1.74.0";
        public const string FourfoldClientExtensionsExecutableSha256 = "b2de19c21dcf5d5f1c28d301309890546dca523476b603fe13bcd917e82b7337";
        public const string FourfoldClientExtensionsMinimumLauncherVersion = "1.1.68.0";
        internal const string FourfoldClientExtensionsNormalizedSha256 = "c4605e58f3165cc4dd535e79cd9712966541a1230534b0248ded9637dd69e419";
        public const string PetCombatExecutableSha256 = "24ce9cd701932a6b9bdcba80890d37bff43f9e5fccb1ce87603a8359007d7d71";
        public const int PetCombatExecutableSize = 4825088;
        public const string PetCombatMinimumLauncherVersion = "1.1.90.0";
        public const string PetCombatLocalPreviewSha256 = "132070dac680bdf230c27a9fd3bfb0469c262190abd9638b0014c7217fd9e112";
        /// <summary>
        /// ValidateSelection accepts this id even though it is not in Patches. Only
        /// PetCombatPatches, and so only PetCombatRecipe, contains the patch behind it.
        /// </summary>
        public const string PetOwnerNamesId = "mb-petownernames";
        public const string PetOwnerNamesOnlyVariantSha256 = "65161d43aea298f73175bdf2488263e6a11cf14ed574ae96131cf18950fe499c";
        
        /// <summary>
        /// Listed in Patches but left out of Catalog by IsRequired. BuildWithRequiredTextures adds
        /// it itself for some recipes.
        /// </summary>
        private const string MemoryFlagId = "vt-largeaddressaware";
        
        /// <summary>
        /// These three ids decide which patches are left out of OptionalPatches and the catalog,
        /// and which ids the TryInspect methods remove from their results.
        /// </summary>
        private static bool IsRequired(string id)
        {
            return id == "mb-high-resolution-textures" ||
                   id == "mb-expanded-allocator" ||
                   id == MemoryFlagId;
        }

        /// <summary>
        /// Catalog order is the order used for every id list this class returns.
        /// </summary>
        public static IReadOnlyList<HubExecutableTweakOption> Options { get { return Catalog; } }
        /// <summary>
        /// Yields each key of either table once. A key in both keeps its ApprovedLocalPreviewBases
        /// entry, because that sequence comes first and First picks it. PetCombatLocalPreviewSha256
        /// is filtered out, so a key found only in the local-preview table for pet combat is never
        /// published.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, ExecutableTweakRecipe>> PublisherRecipes
        {
            get
            {
                return ApprovedLocalPreviewBases.Where(item => item.Key != PetCombatLocalPreviewSha256)
                    .Concat(ApprovedBases)
                    .GroupBy(item => item.Key, StringComparer.Ordinal)
                    .Select(group => group.First());
            }
        }

        /// <summary>
        /// Throws instead of silently dropping bad input. A null or unknown id and a repeated id
        /// each raise ArgumentException, and a null sequence raises ArgumentNullException.
        /// </summary>
        public static List<string> ValidateSelection(IEnumerable<string> desired)
        {
            if (desired == null) throw new ArgumentNullException("desired");
            var selected = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in desired)
            {
                // The check runs against all of Patches, so required ids such as
                // vt-largeaddressaware pass here. They are then dropped below because Catalog
                // lacks them.
                if (id == null || (!Patches.Any(p => p.Option.Id == id) && id != PetOwnerNamesId))
                    throw new ArgumentException("An unknown Vanilla tweak was selected.", "desired");
                if (!selected.Add(id))
                    throw new ArgumentException("A Vanilla tweak was selected more than once.", "desired");
            }
            // Output follows Catalog order, not input order. For example, desired
            // {"vt-quickloot","vt-fov"} returns ["vt-fov","vt-quickloot"], and desired
            // {"vt-largeaddressaware"} returns an empty list.
            return Catalog.Where(option => selected.Contains(option.Id)).Select(option => option.Id).ToList();
        }

        /// <summary>
        /// The desired ids are still fully validated first, so an unknown id throws even when it
        /// would be filtered out. A null supported sequence gives an empty result.
        /// </summary>
        public static List<string> ValidateSelection(IEnumerable<string> desired, IEnumerable<string> supported)
        {
            var supportedSet = new HashSet<string>(supported ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            return ValidateSelection(desired).Where(supportedSet.Contains).ToList();
        }

        /// <summary>
        /// Checks only the hash and size, not the path or policy that TryRead also checks. An empty
        /// list means no options, either because the base is unknown or because its recipe supports
        /// none.
        /// </summary>
        public static List<string> SupportedOptions(ValidatedFile signedExe)
        {
            ExecutableTweakRecipe recipe;
            // The hash lookup is case-insensitive through the dictionary comparer. A matching hash
            // with a different size is treated as unknown.
            if (signedExe == null || signedExe.Sha256 == null ||
                !ApprovedBases.TryGetValue(signedExe.Sha256, out recipe) || signedExe.Size != recipe.Length)
                return new List<string>();
            return Catalog.Where(option => recipe.Has(option.Id)).Select(option => option.Id).ToList();
        }

        /// <summary>
        /// Looks up only the pinned hash; no size is known until a stream is read. The result is
        /// the catalog ids this recipe's Has accepts.
        /// </summary>
        public static List<string> SupportedLocalPreviewOptions(string pinnedSourceSha256)
        {
            ExecutableTweakRecipe recipe;
            if (pinnedSourceSha256 == null ||
                !ApprovedLocalPreviewBases.TryGetValue(pinnedSourceSha256, out recipe))
                return new List<string>();
            return Catalog.Where(option => recipe.Has(option.Id)).Select(option => option.Id).ToList();
        }

        /// <summary>
        /// On a read failure, applied is an empty list and reason explains why. On success, applied
        /// lists the optional ids the recipe finds, with required ids removed.
        /// </summary>
        public static bool TryInspect(Stream current, ValidatedFile signedExe, out List<string> applied, out string reason)
        {
            applied = new List<string>();
            ExecutableTweakRecipe recipe; byte[] bytes;
            if (!TryRead(current, signedExe, out recipe, out bytes, out reason)) return false;
            if (!recipe.TryInspect(bytes, out applied, out reason)) return false;
            // Strips the ids that are added on their own, so callers see only ids they could
            // select.
            applied.Remove("mb-high-resolution-textures");
            applied.Remove(MemoryFlagId);
            applied.Remove("mb-expanded-allocator");
            return true;
        }

        /// <summary>
        /// Validation errors come out as ArgumentException. A base that is not approved, or that
        /// cannot be read, comes out as InvalidDataException carrying the reason from TryRead.
        /// </summary>
        public static byte[] Build(Stream current, ValidatedFile signedExe, IEnumerable<string> desired)
        {
            var selection = new HashSet<string>(ValidateSelection(desired), StringComparer.Ordinal);
            ExecutableTweakRecipe recipe; byte[] bytes; string reason;
            // TryRead leaves the caller's stream position where it was, so the stream can be
            // reused after the build.
            if (!TryRead(current, signedExe, out recipe, out bytes, out reason)) throw new InvalidDataException(reason);
            return BuildWithRequiredTextures(recipe, bytes, selection);
        }

        /// <summary>
        /// Same flow as TryInspect, but the recipe comes from the pinned hash in
        /// ApprovedLocalPreviewBases and no manifest entry is needed.
        /// </summary>
        public static bool TryInspectLocalPreview(Stream current, string pinnedSourceSha256, out List<string> applied, out string reason)
        {
            applied = new List<string>();
            ExecutableTweakRecipe recipe; byte[] bytes;
            if (!TryReadLocalPreview(current, pinnedSourceSha256, out recipe, out bytes, out reason)) return false;
            if (!recipe.TryInspect(bytes, out applied, out reason)) return false;
            applied.Remove("mb-high-resolution-textures");
            applied.Remove(MemoryFlagId);
            applied.Remove("mb-expanded-allocator");
            return true;
        }

        /// <summary>
        /// Same flow as Build, keyed by the pinned local hash. A read failure also throws
        /// InvalidDataException.
        /// </summary>
        public static byte[] BuildLocalPreview(Stream current, string pinnedSourceSha256, IEnumerable<string> desired)
        {
            var selection = new HashSet<string>(ValidateSelection(desired), StringComparer.Ordinal);
            ExecutableTweakRecipe recipe; byte[] bytes; string reason;
            if (!TryReadLocalPreview(current, pinnedSourceSha256, out recipe, out bytes, out reason)) throw new InvalidDataException(reason);
            return BuildWithRequiredTextures(recipe, bytes, selection);
        }

        /// <summary>
        /// Changes the given set; both callers pass a fresh copy. Ids the recipe does not support
        /// are dropped silently. For example, mb-petownernames requested for RequiredBuiltInRecipe
        /// is removed if that recipe's Has returns false.
        /// </summary>
        private static byte[] BuildWithRequiredTextures(ExecutableTweakRecipe recipe, byte[] bytes, HashSet<string> selection)
        {
            selection.RemoveWhere(delegate(string id) { return !recipe.Has(id); });
            // Comparison is by instance. The inline vanilla recipes in the dictionaries are
            // separate new instances, so they, like RequiredTextureRecipe, take the branch that
            // forces required ids.
            if (!ReferenceEquals(recipe, RequiredBuiltInRecipe) &&
                !ReferenceEquals(recipe, RequiredClientExtensionsRecipe) &&
                !ReferenceEquals(recipe, CorrectedClientExtensionsRecipe) &&
                !ReferenceEquals(recipe, FourfoldClientExtensionsRecipe) &&
                !ReferenceEquals(recipe, PetCombatRecipe))
            {
                // These required ids are added after the Has filter, so recipe.Build receives them
                // whether or not the recipe reports them.
                selection.Add(MemoryFlagId);
                selection.Add("mb-expanded-allocator");
                // RequiredTextureRecipe is built without the texture patch, so adding that id
                // would ask for a patch it lacks. For example, a vanilla base with {vt-fov} builds
                // with vt-fov plus the three required ids.
                if (!ReferenceEquals(recipe, RequiredTextureRecipe)) selection.Add("mb-high-resolution-textures");
            }
            return recipe.Build(bytes, selection);
        }

        /// <summary>
        /// Uses the recipe's own length as the expected size, since no manifest size is available
        /// here.
        /// </summary>
        private static bool TryReadLocalPreview(Stream current, string pinnedSourceSha256, out ExecutableTweakRecipe recipe, out byte[] bytes, out string reason)
        {
            recipe = null; bytes = null;
            // Set before the lookup so an unknown hash returns this message. When the lookup
            // succeeds, TryReadBytes replaces it.
            reason = "Optional EXE switches are unavailable for this local Vanilla source.";
            if (pinnedSourceSha256 == null ||
                !ApprovedLocalPreviewBases.TryGetValue(pinnedSourceSha256, out recipe)) return false;
            return TryReadBytes(current, recipe.Length, out bytes, out reason);
        }

        /// <summary>
        /// Lets only a manifest entry with the expected file name and the "repair" policy through.
        /// The name match ignores case, but the policy string must match exactly.
        /// </summary>
        private static bool TryRead(Stream current, ValidatedFile signedExe, out ExecutableTweakRecipe recipe, out byte[] bytes, out string reason)
        {
            recipe = null; bytes = null;
            reason = "Vanilla tweaks are not available for this signed client release.";
            // A manifest size different from the approved recipe length is rejected before any
            // bytes are read.
            if (signedExe == null || !string.Equals(signedExe.Path, "WoW.exe", StringComparison.OrdinalIgnoreCase) ||
                signedExe.Policy != "repair" || signedExe.Sha256 == null ||
                !ApprovedBases.TryGetValue(signedExe.Sha256, out recipe) || signedExe.Size != recipe.Length) return false;
            return TryReadBytes(current, signedExe.Size, out bytes, out reason);
        }

        /// <summary>
        /// Reads exactly expectedSize bytes from offset zero and returns them only if the stream
        /// ends right there. The caller's position is restored on every path.
        /// </summary>
        private static bool TryReadBytes(Stream current, long expectedSize, out byte[] bytes, out string reason)
        {
            bytes = null; reason = string.Empty;
            if (current == null) { reason = "The client executable could not be read."; return false; }
            try
            {
                // Seeking is needed both to check Length and to rewind to offset zero.
                if (!current.CanRead || !current.CanSeek) { reason = "The client executable must be readable and seekable."; return false; }
                // The finally below puts this position back, so a caller that has already read
                // part of the stream sees no change.
                var saved = current.Position;
                try
                {
                    // Length is checked before reading so a wrong-sized file fails fast without
                    // allocating a buffer.
                    if (current.Length != expectedSize) { reason = "The client executable size does not match the approved version."; return false; }
                    current.Position = 0;
                    // The checked cast throws OverflowException for sizes above int.MaxValue, and
                    // the catch filter below does not handle it. The sizes used here are far below
                    // that limit.
                    var data = new byte[checked((int)expectedSize)]; int total = 0;
                    while (total < data.Length)
                    {
                        // Some platforms can complete a short read. Keep reading until the approved length is
                        // reached, then reject any byte produced after the expected end.
                        var read = current.Read(data, total, data.Length - total);
                        // Zero means end of stream before expectedSize bytes, so the file shrank
                        // after the Length check.
                        if (read == 0) { reason = "The client executable changed or could not be read completely."; return false; }
                        total += read;
                    }
                    // Any extra byte means the file grew after the Length check, so the buffer
                    // would not be the whole file.
                    if (current.ReadByte() != -1) { reason = "The client executable changed while it was being inspected."; return false; }
                    bytes = data; reason = string.Empty; return true;
                }
                finally { current.Position = saved; }
            }
            catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException || exc is ObjectDisposedException || exc is NotSupportedException)
            {
                // Only these four exception types become a false return. Any other exception
                // reaches the caller.
                bytes = null;
                reason = "The client executable could not be read. Close the client and try again.";
                return false;
            }
        }

        /// <summary>
        /// Wraps a new option and its sites. The ExecutableTweakPatch constructor rejects a patch
        /// with no sites.
        /// </summary>
        private static ExecutableTweakPatch Patch(string id, string label, string description, params ExecutableTweakSite[] sites)
        {
            return new ExecutableTweakPatch(new HubExecutableTweakOption(id, label, description), sites);
        }

        /// <summary>
        /// Both byte strings are parsed here, during static initialization. A malformed entry makes
        /// the class fail on first use rather than when the patch is chosen.
        /// </summary>
        private static ExecutableTweakSite Site(int offset, string off, string on)
        {
            return new ExecutableTweakSite(offset, Hex(off), Hex(on));
        }

        /// <summary>
        /// Reads two hex digits per byte, with either letter case, so "0A0b" gives {0x0A, 0x0B}. An
        /// odd-length string loses its last digit, and a non-hex digit makes Convert.ToByte throw
        /// FormatException.
        /// </summary>
        private static byte[] Hex(string value)
        {
            var result = new byte[value.Length / 2];
            for (int i = 0; i < result.Length; i++) result[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            return result;
        }

        /// <summary>
        /// Each Site gives a file offset, the expected bytes when the tweak is off, and the bytes
        /// written when it is on. Off and on must be the same length and must differ, or
        /// ExecutableTweakSite throws. The two Create() calls supply patches whose sites are not
        /// listed here.
        /// </summary>
        private static readonly ExecutableTweakPatch[] Patches = new[]
        {
            Patch("vt-fov","Widescreen field of view","Use a wider field of view (1.925 radians). SuperWoW's FoV setting takes precedence when its loader is used.",
                Site(4229556,"DB0FC9","6666F6")),
            Patch("vt-soundinbackground","Sound in the background","Keep sound playing when another window is focused. SuperWoW's BackgroundSound setting takes precedence when its loader is used.",
                Site(3819625,"14","27")),
            Patch("vt-soundchannels","More sound channels","Raise the default number of simultaneous sounds from 12 to 32. SuperAPI's uncapped-sound option separately sets 64 channels and may cause crashes.",
                Site(4414776,"3132","3332")),
            Patch("vt-farclip","Extended terrain distance","Raise the terrain distance limit to 10,000. Your game setting still controls the actual distance.",
                Site(4259546,"4244","1C46")),
            Patch("vt-frilldistance","Extended grass distance","Draw grass up to 300 yards away. Higher distances can reduce performance.",
                Site(4618586,"8C42","9643")),
            Patch("vt-largeaddressaware","More available memory","Allow the client to use more than 2 GB of memory on supported Windows systems.",
                Site(294,"0F","2F")),
            Patch("vt-quickloot","Quick loot","Loot with one click; hold Shift to show the loot window. Do not combine this with SuperAPI: it reverses SuperAPI's autoloot choices.",
                Site(794319,"74","75"), Site(797477,"74","75")),
            Patch("vt-nameplatedistance","Extended nameplate range","Show nameplates up to 41 yards away instead of 20. SuperWoW's NameplateRange setting takes precedence when its loader is used.",
                Site(4244554,"A041","2442")),
            Patch("vt-maxcameradistance","Extended camera distance","Raise the camera distance limit from 50 to 100. Your game setting still controls the actual distance.",
                Site(4229542,"48","C8")),
            Patch("vt-cameraskipfix","Camera skip fix","Prevent the camera from suddenly facing an unexpected direction.",
                Site(183506,
                    "EC83EC108D45F05033C9E84F8F000050FF1564F67F008B45F8992BC28BC88B45FC992BC2D1F8D1F95051890D384E8800A33C4E8800FF155CF67F008BE55DC39090",
                    "05484E88008B0D444E8800E93390320083C03283C1323B0DA8EBC4007E0383E9013B05ACEBC4007E0383E80183E93283E8328905484E8800890D444E88005DEB0D"),
                Site(185126,"8B45F08B15","E9B18A3200"), Site(185142,"3C","48"),
                Site(3497237,"CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC","83F8327D0383C00183F9327D0383C101E9B86FCDFF"),
                Site(3497436,"CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC","8D4DF051FF35004E8800FF1550F67F008B45F08B15444E8800E93575CDFF")),
            Patch("vt-bluemoon","Blue moon","Show the blue moon on alternating nights.",
                Site(4086659,"C2040090909090909090909090","C7A872E859F9FE5E1CF90D3FF3")),
            HighResolutionTexturePatch.Create(),
            ExpandedMemoryPatch.Create()
        };

        /// <summary>
        /// Kept out of Patches so that only PetCombatPatches includes it. ValidateSelection names
        /// it separately for the same reason.
        /// </summary>
        private static readonly ExecutableTweakPatch PetOwnerNamesPatch = Patch(
            PetOwnerNamesId,
            "Pet owner names",
            "Add the owner's name to pet combat messages, such as Bear (Kilrak), so damage meters credit each pet to the right player. Older KLHThreatMeter and DPSMate versions may miscount pets while this is installed.",
            Site(2257751,"E884F1FFFF","E8749DF000"),
            Site(2257813,"E846F1FFFF","E8369DF000"),
            Site(2261676,"E82FE2FFFF","E81F8EF000"),
            Site(2261762,"E8D9E1FFFF","E8C98DF000"),
            Site(2268781,"E86EC6FFFF","E85E72F000"),
            Site(2268848,"E82BC6FFFF","E81B72F000"),
            Site(2279564,"E84F9CFFFF","E83F48F000"),
            Site(2279635,"E8089CFFFF","E8F847F000"),
            Site(2280198,"E8D599FFFF","E8C545F000"),
            Site(2280269,"E88E99FFFF","E87E45F000"),
            Site(2281386,"E83195FFFF","E82141F000"),
            Site(2281481,"E8D294FFFF","E8C240F000"),
            Site(2285405,"E87E85FFFF","E86E31F000"),
            Site(2285496,"E82385FFFF","E81331F000"));
        /// <summary>
        /// Must stay below Patches and IsRequired's constants. Static initializers run in textual
        /// order, so moving this line above Patches would make it see null.
        /// </summary>
        private static readonly ExecutableTweakPatch[] OptionalPatches = Patches.Where(patch => !IsRequired(patch.Option.Id)).ToArray();
        /// <summary>
        /// The full list for the pet-combat base: every optional patch plus the owner-name patch,
        /// in that order, which also sets catalog order.
        /// </summary>
        private static readonly ExecutableTweakPatch[] PetCombatPatches = OptionalPatches
            .Concat(new[] { PetOwnerNamesPatch })
            .ToArray();
        /// <summary>
        /// Wrapped read-only so callers of Options cannot change the shared list.
        /// </summary>
        private static readonly IReadOnlyList<HubExecutableTweakOption> Catalog =
            new ReadOnlyCollection<HubExecutableTweakOption>(PetCombatPatches.Select(patch => patch.Option).ToList());
        /// <summary>
        /// Leaves out only the texture patch, so it still carries the memory-flag and allocator
        /// patches that BuildWithRequiredTextures forces for this recipe.
        /// </summary>
        private static readonly ExecutableTweakRecipe RequiredTextureRecipe = new ExecutableTweakRecipe(
            VanillaLength,
            RequiredTextureNormalizedSha256,
            Patches.Where(patch => patch.Option.Id != "mb-high-resolution-textures").ToArray());
        /// <summary>
        /// These recipes get only optional patches. BuildWithRequiredTextures never forces required
        /// ids for them.
        /// </summary>
        private static readonly ExecutableTweakRecipe RequiredBuiltInRecipe = new ExecutableTweakRecipe(
            VanillaLength,
            RequiredBuiltInNormalizedSha256,
            OptionalPatches);
        /// <summary>
        /// Three client-extension bases share one size and patch list. They differ only in the hash
        /// passed as the second argument.
        /// </summary>
        private static readonly ExecutableTweakRecipe RequiredClientExtensionsRecipe = new ExecutableTweakRecipe(
            RequiredClientExtensionsExecutableSize,
            RequiredClientExtensionsNormalizedSha256,
            OptionalPatches);
        private static readonly ExecutableTweakRecipe CorrectedClientExtensionsRecipe = new ExecutableTweakRecipe(
            RequiredClientExtensionsExecutableSize,
            CorrectedClientExtensionsNormalizedSha256,
            OptionalPatches);
        private static readonly ExecutableTweakRecipe FourfoldClientExtensionsRecipe = new ExecutableTweakRecipe(
            RequiredClientExtensionsExecutableSize,
            FourfoldClientExtensionsNormalizedSha256,
            OptionalPatches);
        /// <summary>
        /// This recipe passes the executable hash itself where the others pass a separate
        /// normalized hash.
        /// </summary>
        private static readonly ExecutableTweakRecipe PetCombatRecipe = new ExecutableTweakRecipe(
            PetCombatExecutableSize,
            PetCombatExecutableSha256,
            PetCombatPatches);

        /// <summary>
        /// Keys ignore case, so an uppercase hex digest from a manifest still matches. Repeating a
        /// key in this initializer throws ArgumentException during type initialization.
        /// </summary>
        private static readonly Dictionary<string, ExecutableTweakRecipe> ApprovedBases = new Dictionary<string, ExecutableTweakRecipe>(StringComparer.OrdinalIgnoreCase)
        {
            { "8f030e104f23c6aa1b2596e66128df993bb02ed06a7d170218c231ca600218a6", new ExecutableTweakRecipe(VanillaLength, "63c053e98b80d38aad4483f76ec57130d06548d3bd6ea52c73d9d620e4f07585", Patches) },
            { "bb774ce183c4c92158e0e50fa2227d33ac85d93ab9c163b4163df85c285c2622", new ExecutableTweakRecipe(VanillaLength, "3b2466ee6ac9ea480b2ee023d9d9e298ec805c74d9f110cb45779fa0bc7ce97f", Patches) },
            { RequiredTextureExecutableSha256, RequiredTextureRecipe },
            { RequiredBuiltInExecutableSha256, RequiredBuiltInRecipe },
            { RequiredClientExtensionsExecutableSha256, RequiredClientExtensionsRecipe },
            { CorrectedClientExtensionsExecutableSha256, CorrectedClientExtensionsRecipe },
            { RequiredOnlyClientExtensionsExecutableSha256, CorrectedClientExtensionsRecipe },
            { FourfoldClientExtensionsExecutableSha256, FourfoldClientExtensionsRecipe },
            { PetCombatExecutableSha256, PetCombatRecipe }
        };

        /// <summary>
        /// Differs from ApprovedBases by lacking the first inline base and by adding
        /// PetCombatLocalPreviewSha256, which maps to the same PetCombatRecipe. Its inline vanilla
        /// recipe is a separate instance from the one in ApprovedBases.
        /// </summary>
        private static readonly Dictionary<string, ExecutableTweakRecipe> ApprovedLocalPreviewBases = new Dictionary<string, ExecutableTweakRecipe>(StringComparer.OrdinalIgnoreCase)
        {
            { "bb774ce183c4c92158e0e50fa2227d33ac85d93ab9c163b4163df85c285c2622", new ExecutableTweakRecipe(VanillaLength, "3b2466ee6ac9ea480b2ee023d9d9e298ec805c74d9f110cb45779fa0bc7ce97f", Patches) },
            { RequiredTextureExecutableSha256, RequiredTextureRecipe },
            { RequiredBuiltInExecutableSha256, RequiredBuiltInRecipe },
            { RequiredClientExtensionsExecutableSha256, RequiredClientExtensionsRecipe },
            { CorrectedClientExtensionsExecutableSha256, CorrectedClientExtensionsRecipe },
            { RequiredOnlyClientExtensionsExecutableSha256, CorrectedClientExtensionsRecipe },
            { FourfoldClientExtensionsExecutableSha256, FourfoldClientExtensionsRecipe },
            { PetCombatExecutableSha256, PetCombatRecipe },
            { PetCombatLocalPreviewSha256, PetCombatRecipe }
        };
    }

    /// <summary>
    /// One patch location: a start offset with its off and on byte states. Nothing here checks the
    /// offset against the file length.
    /// </summary>
    internal sealed class ExecutableTweakSite
    {
        internal readonly int Offset;
        internal readonly byte[] Off;
        internal readonly byte[] On;
        internal ExecutableTweakSite(int offset, byte[] off, byte[] on)
        {
            // Requires a nonnegative offset and two non-empty states of equal length that differ.
            // Equal states would make on and off impossible to tell apart.
            if (offset < 0 || off == null || on == null || off.Length == 0 || off.Length != on.Length || off.SequenceEqual(on)) throw new ArgumentException("A tweak site must have distinct equal-length states and a nonnegative offset.");
            // The arrays are cloned so that later changes to the caller's buffers cannot alter a
            // site after it is checked.
            Offset = offset; Off = (byte[])off.Clone(); On = (byte[])on.Clone();
        }
    }

    /// <summary>
    /// Links one selectable option to all the sites it changes together, such as the two sites of
    /// quick loot.
    /// </summary>
    internal sealed class ExecutableTweakPatch
    {
        internal readonly HubExecutableTweakOption Option;
        internal readonly ExecutableTweakSite[] Sites;
        internal ExecutableTweakPatch(HubExecutableTweakOption option, params ExecutableTweakSite[] sites)
        {
            // A patch without sites, or with a null site, is rejected. The sites array is cloned,
            // so the params array passed in can be reused safely.
            if (option == null || sites == null || sites.Length == 0 || sites.Any(site => site == null)) throw new ArgumentException("A tweak must have an option and at least one site.");
            Option = option; Sites = (ExecutableTweakSite[])sites.Clone();
        }
    }
}
