using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Norrimex.Updater
{
    /// <summary>
    /// One decision for one signed file, made when the plan was built and not revised afterwards.
    /// </summary>
    public sealed class PlannedAction
    {
        internal PlannedAction(ValidatedFile file, PlannedActionKind kind, string reason)
        {
            File = file;
            Kind = kind;
            Reason = reason;
        }

        public ValidatedFile File { get; private set; }
        public PlannedActionKind Kind { get; private set; }
        public string Reason { get; private set; }

        /// <summary>
        /// The destination was absent when this plan was made.
        /// </summary>
        public bool DestinationWasAbsent { get; internal set; }
    }

    /// <summary>
    /// The totals are computed once from the actions when the plan is made.
    /// </summary>
    public sealed class UpdatePlan
    {
        internal UpdatePlan(long generation, IList<PlannedAction> actions,
                            string graphicsProfile = null)
        {
            Generation = generation;
            GraphicsProfile = graphicsProfile;
            Actions = new ReadOnlyCollection<PlannedAction>(actions);

            long bytes = 0;
            int count = 0;
            foreach (PlannedAction action in actions)
            {
                if (action.Kind == PlannedActionKind.Fetch)
                {
                    count++;
                    // The sum is checked, so a total beyond long.MaxValue throws OverflowException
                    // instead of wrapping. Two fetches of 100 and 250 bytes give FetchCount 2 and
                    // BytesToFetch 350.
                    bytes = checked(bytes + action.File.Size);
                }
            }

            FetchCount = count;
            RemoveCount = actions.Count(action => action.Kind == PlannedActionKind.Remove);
            BytesToFetch = bytes;
        }

        public long Generation { get; private set; }

        /// <summary>
        /// The graphics selection this plan was made for.
        /// </summary>
        public string GraphicsProfile { get; private set; }

        public IList<PlannedAction> Actions { get; private set; }

        public int FetchCount { get; private set; }
        public int RemoveCount { get; private set; }

        /// <summary>How many operations in this plan write to disk when applied.</summary>
        public int WriteCount { get { return FetchCount + RemoveCount; } }

        public long BytesToFetch { get; private set; }

        /// <summary>True if the game must be closed before this plan is applied.</summary>
        public bool RequiresGameClosed { get { return WriteCount > 0; } }

        /// <summary>True if applying this plan - alone - changes nothing on disk.</summary>
        public bool IsEmpty { get { return WriteCount == 0; } }

        /// <summary>
        /// Paths this plan will write, so a game already running from the folder can
        /// be named and the player told to close it before anything is touched.
        /// </summary>
        public IList<string> PathsTheUpdateWillWrite()
        {
            var paths = new List<string>();
            foreach (PlannedAction action in Actions)
            {
                // AlreadyCorrect and LeftAlone entries write nothing, so they are not listed.
                if (action.Kind == PlannedActionKind.Fetch ||
                    action.Kind == PlannedActionKind.Remove)
                {
                    paths.Add(action.File.Path);
                }
            }
            return paths;
        }
    }

    public static class UpdatePlanner
    {
        /// <param name="hashOnDisk">
        /// What is actually there now, or null if the file is absent. Inspected here
        /// and now, rather than assumed from any answer given at any earlier moment,
        /// and must already be confined to the game directory.
        /// </param>
        public static UpdatePlan Plan(ValidatedManifest manifest, Func<string, string> hashOnDisk)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            if (hashOnDisk == null) throw new ArgumentNullException("hashOnDisk");

            var actions = new List<PlannedAction>(manifest.Files.Count);

            foreach (ValidatedFile file in manifest.Files)
            {
                // Asked once per file at planning time. A throw from it ends the planning.
                string current = hashOnDisk(file.Path);

                if (current == null)
                {
                    actions.Add(new PlannedAction(file, PlannedActionKind.Fetch, "missing")
                    {
                        DestinationWasAbsent = true
                    });
                }
                else if (Hashing.ConstantTimeEquals(current, file.Sha256))
                {
                    actions.Add(new PlannedAction(file, PlannedActionKind.AlreadyCorrect, "matches"));
                }
                else if (file.Policy == "once")
                {
                    // A file with policy "once" belongs to the player once present, and
                    // overwriting it would undo their changes.
                    actions.Add(new PlannedAction(file, PlannedActionKind.LeftAlone, "already present, policy is once"));
                }
                else
                {
                    // Called only for a differing file the plan would overwrite. A throw here
                    // fails the whole plan.
                    WorldGraphics.RequireReplaceable(file, current);
                    actions.Add(new PlannedAction(file, PlannedActionKind.Fetch, "differs"));
                }
            }

            // A file the release no longer manages is removed only while it still
            // holds the exact signed bytes. Any other content is local work and is preserved.
            foreach (ValidatedFile file in manifest.ManagedRemovals)
            {
                string current = hashOnDisk(file.Path);
                // The removal entry is built from what is on disk now, even when the file is
                // absent.
                ValidatedFile removal = file.ForRemovalHash(current);
                if (current == null)
                {
                    actions.Add(new PlannedAction(removal, PlannedActionKind.AlreadyCorrect,
                        "already absent"));
                }
                else if (Hashing.ConstantTimeEquals(current, removal.Sha256))
                {
                    actions.Add(new PlannedAction(removal, PlannedActionKind.Remove,
                        "formerly managed file; local changes are preserved"));
                }
                else
                {
                    actions.Add(new PlannedAction(removal, PlannedActionKind.LeftAlone,
                        "formerly managed file; local changes are preserved"));
                }
            }

            // The plan records the manifest's selected graphics id as its profile.
            return new UpdatePlan(manifest.Generation, actions, manifest.SelectedGraphicsId);
        }
    }
}
