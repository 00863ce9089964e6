/*
 * Tests copying one client's add-ons and account setup onto another client held in a shared
 * library. The constructor builds two clients of the same expansion under a per-test temporary
 * root and gives the target an extra add-on of its own. Dispose deletes the whole root. The tests
 * cover four things: choosing targets, planning where the source account lands, an apply that
 * fails partway and is rolled back by the next recovery check, and a malformed journal that
 * recovery refuses to follow. Text reads files back from the target, so assertions can tell a
 * missing file from its contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GarveNia.Tests
{
    public class SetupCopyTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own random folder because xUnit builds a new instance per test, so
        /// clients and journals never leak from one test into another.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "setup-" + Path.GetRandomFileName());
        private readonly HubLibrary library;
        private readonly HubClient source;
        private readonly HubClient target;

        public SetupCopyTests()
        {
            library = new HubLibrary(Path.Combine(root, "settings"));
            // Both clients are added as the same expansion, which is what lets Targets accept one
            // for the other. The later checks expect the target to start with an Old add-on and
            // saved variables of its own.
            source = library.AddExistingFolder(ClientCopyTests.LivedIn(Path.Combine(root, "one"), "Atlas"), "Main", "vanilla");
            target = library.AddExistingFolder(ClientCopyTests.LivedIn(Path.Combine(root, "two"), "Old"), "Alt", "vanilla");
            // A required add-on the target's own update installed.
            ClientCopyTests.Write(target.Folder, "Interface/AddOns/CCP/CCP.toc", "## Title: CCP\n");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Returns null rather than throwing when the file is missing, so rollback checks can
        /// assert that a copied file is gone.
        /// </summary>
        private string Text(string relative)
        {
            string path = Path.Combine(target.Folder, relative);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void TargetsAreOtherClientsOfTheSameExpansionOnce()
        {
            // A third client of another expansion exists only to trip the expansion rule in
            // Targets.
            HubClient tbc = library.AddExistingFolder(FakeClient.Create(Path.Combine(root, "three"), "tbc"), "Burning", "tbc");
            Assert.Equal(new[] { target }, HubSetupTransfer.Targets(library, source, new[] { target.Id }));
            Assert.Equal("Choose clients other than the one being copied.",
                Assert.Throws<InvalidOperationException>(() => HubSetupTransfer.Targets(library, source, new[] { source.Id })).Message);
            Assert.Equal("Copy a setup only between clients of the same expansion.",
                Assert.Throws<InvalidOperationException>(() => HubSetupTransfer.Targets(library, source, new[] { tbc.Id })).Message);
            Assert.Equal("Choose each destination client once.",
                Assert.Throws<InvalidOperationException>(() => HubSetupTransfer.Targets(library, source, new[] { target.Id, target.Id })).Message);
            Assert.Equal("Choose destination clients.",
                Assert.Throws<InvalidOperationException>(() => HubSetupTransfer.Targets(library, source, new string[0])).Message);
        }

        [Fact]
        public void PlanSendsTheAccountToTheTargetsOwnAccountFolderOrProposesANewOne()
        {
            Assert.Equal(new[] { "PLAYER" }, HubSetupTransfer.SourceContexts(library, source, null).Select(context => context.Id));
            // The target already has an account folder of the same name, so Plan matches it
            // directly.
            HubSetupDestination matched = Assert.Single(HubSetupTransfer.Plan(source, new[] { target }.ToList(), "PLAYER", null));
            Assert.Equal("PLAYER/PLAYER", matched.Match);

            // Renaming the target's account folder removes the match. Plan then proposes creating
            // the source's account and offers the one existing folder as the only choice.
            Directory.Move(Path.Combine(target.Folder, "WTF/Account/PLAYER"), Path.Combine(target.Folder, "WTF/Account/OTHER"));
            HubSetupDestination proposed = Assert.Single(HubSetupTransfer.Plan(source, new[] { target }.ToList(), "PLAYER", null));
            Assert.Null(proposed.Match);
            Assert.Equal("PLAYER/PLAYER", proposed.Proposed);
            Assert.Equal("PLAYER/OTHER", Assert.Single(proposed.Choices).Id);
            // An account that the source does not have cannot be planned at all.
            Assert.Throws<InvalidOperationException>(() => HubSetupTransfer.Plan(source, new[] { target }.ToList(), "NOBODY", null));
        }

        [Fact]
        public void SetupCopyInterruptedHalfwayIsUndoneByTheNextCheck()
        {
            using (HubSetupTransfer.Snapshot snapshot = HubSetupTransfer.Create(source, true, true, CancellationToken.None))
            {
                // The launcher stopping after the add-ons were replaced and while the account was
                // being written: the account's copy in the snapshot is gone midway.
                Directory.Delete(snapshot.Accounts["PLAYER"], true);
                // The apply fails after the add-ons were already replaced. This leaves the target
                // half-written with a pending journal behind, as the next two checks confirm.
                Assert.Throws<DirectoryNotFoundException>(() => snapshot.Apply(target, "PLAYER/PLAYER", CancellationToken.None));
            }
            Assert.NotNull(Text("Interface/AddOns/Atlas/Atlas.toc"));
            Assert.True(HubSetupTransfer.HasPending(target.Folder));

            Assert.Contains("interrupted setup copy was undone", HubSetupTransfer.Recover(target.Folder));
            Assert.False(HubSetupTransfer.HasPending(target.Folder));
            Assert.Null(Text("Interface/AddOns/Atlas/Atlas.toc"));
            // Rollback restores the target's earlier add-on, the one its own update installed, and
            // the account's saved variables.
            Assert.Equal("## Title: Old\n", Text("Interface/AddOns/Old/Old.toc"));
            Assert.Equal("## Title: CCP\n", Text("Interface/AddOns/CCP/CCP.toc"));
            Assert.Equal("OldDB = { shown = true }\n", Text("WTF/Account/PLAYER/SavedVariables/Old.lua"));
            // The note stays until the check that shows it acknowledges it.
            Assert.NotNull(HubSetupTransfer.Recover(target.Folder));
            HubSetupTransfer.AcknowledgeNotice(target.Folder);
            Assert.Null(HubSetupTransfer.Recover(target.Folder));
        }

        [Fact]
        public void UnreadableJournalLeavesTheClientAsItIs()
        {
            string state = Path.Combine(Norrimex.Updater.InstallLock.DirectoryFor(target.Folder), "setup-transfer");
            Directory.CreateDirectory(state);
            // A journal naming a folder outside the two it writes is never followed.
            File.WriteAllText(Path.Combine(state, "pending.json"), "{\"Schema\":1,\"Parts\":[{\"Live\":\"Data\",\"Backup\":\"0\",\"Existed\":false}]}");
            // Recovery throws instead of acting on the bad entry, so the Data folder survives and
            // the journal is kept for a later check.
            Assert.Throws<IOException>(() => HubSetupTransfer.Recover(target.Folder));
            Assert.True(Directory.Exists(Path.Combine(target.Folder, "Data")));
            Assert.True(HubSetupTransfer.HasPending(target.Folder));
        }
    }
}
