/*
 * Exercises the client list on disk through HubLibrary, each test in its own random temporary root
 * with a settings folder inside it. A test adds fake client folders, changes or damages the saved
 * list, then opens a fresh HubLibrary or calls LoadForHub on the same settings folder to see what
 * was kept, so persistence is always checked by a second reader rather than by the object that
 * wrote. The constructor must create the settings folder before any library is made, and Dispose
 * removes the whole root, fake clients included.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GarveNia.Tests
{
    public class ClientLibraryTests : IDisposable
    {
        /// <summary>
        /// A random file name gives each instance its own root, so tests running side by side never
        /// share a list.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "garvenia-library-" + Path.GetRandomFileName());
        private readonly string settings;

        public ClientLibraryTests()
        {
            settings = Path.Combine(root, "settings");
            Directory.CreateDirectory(settings);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void FolderMustBeTheGameAndBelongToNoOtherClient()
        {
            string vanilla = FakeClient.Create(root, "vanilla");
            var library = new HubLibrary(settings);

            // The settings folder holds no game, and the message names the expansion that was
            // asked for.
            var notGame = Assert.Throws<InvalidOperationException>(() => library.AddInspectedFolder(settings, null, "vanilla"));
            Assert.StartsWith("This folder is not a usable Vanilla 1.12.1 client: ", notGame.Message);
            // A Vanilla fake checked as tbc fails on that expansion's own rules, and the end of
            // the message comes from that check.
            var wrongExpansion = Assert.Throws<InvalidOperationException>(() => library.AddInspectedFolder(vanilla, null, "tbc"));
            Assert.StartsWith("This folder is not a usable The Burning Crusade 2.4.3 client: ", wrongExpansion.Message);
            Assert.EndsWith("both locale patches).", wrongExpansion.Message);
            // A name holding a line break is refused with ArgumentException rather than one of the
            // folder messages.
            Assert.Throws<ArgumentException>(() => library.AddInspectedFolder(vanilla, "name\nwith a break", "vanilla"));

            // With a null name, the stored name comes out as "vanilla".
            HubClient added = library.AddInspectedFolder(vanilla, null, "vanilla");
            Assert.Equal("vanilla", added.Name);
            // A trailing slash still counts as the same folder, and on the next check a folder
            // inside a registered one counts as an overlap too.
            var again = Assert.Throws<InvalidOperationException>(() => library.AddInspectedFolder(vanilla + "/", "Again", "vanilla"));
            Assert.Equal("This folder overlaps vanilla, which is already registered. Choose a separate client folder.", again.Message);
            var inside = Assert.Throws<InvalidOperationException>(() => library.AddInspectedFolder(Path.Combine(vanilla, "Data"), "Inside", "vanilla"));
            Assert.StartsWith("This folder", inside.Message);
            // Only the one successful add reached disk, and none of the refusals were saved.
            Assert.Single(new HubLibrary(settings).Clients);
        }

        [Fact]
        public void IdentityOrderAndLabelsSurviveReopening()
        {
            var library = new HubLibrary(settings);
            HubClient first = library.AddInspectedFolder(FakeClient.Create(root, "vanilla"), "First", "vanilla");
            HubClient second = library.AddInspectedFolder(FakeClient.Create(root, "tbc"), "Second", "tbc");
            Assert.Matches("^[0-9a-f]{32}$", first.Id);
            Assert.NotEqual(first.Id, second.Id);

            // Moves second in front of first, which the reopened order below confirms.
            library.Move(second.Id, first.Id, false);
            // The name is trimmed, and the last argument clears Selected, which the reopened copy
            // keeps.
            library.Update(first.Id, " Main ", "ACCOUNT", "Hero", false);
            // A 101-character name is refused.
            Assert.Throws<ArgumentException>(() => library.Update(first.Id, new string('x', 101), "", "", true));
            // Moving relative to an id that is not registered throws.
            Assert.Throws<InvalidOperationException>(() => library.Move(second.Id, Guid.NewGuid().ToString("N"), true));

            var reopened = new HubLibrary(settings);
            Assert.Null(reopened.LoadError);
            Assert.Equal(new[] { second.Id, first.Id }, reopened.Clients.Select(client => client.Id));
            HubClient main = reopened.Find(first.Id);
            Assert.Equal(new[] { "Main", "ACCOUNT", "Hero" }, new[] { main.Name, main.Account, main.Character });
            Assert.False(main.Selected);
            Assert.Equal("tbc", reopened.Find(second.Id).Expansion);
        }

        [Fact]
        public void DamagedListIsKeptUntilRestoredFromItsPreviousCopy()
        {
            var library = new HubLibrary(settings);
            string id = library.AddInspectedFolder(FakeClient.Create(root, "vanilla"), "Kept", "vanilla").Id;
            // A second save, so that a previous copy of the list exists to restore from.
            library.Update(id, "Kept", "", "", false);
            string file = Path.Combine(settings, HubLibrary.FileName);
            // Uppercasing the id is enough to make the whole list unreadable.
            string damaged = File.ReadAllText(file).Replace(id, id.ToUpperInvariant());
            File.WriteAllText(file, damaged);

            var broken = HubLibrary.LoadForHub(settings);
            Assert.Equal("The client list could not be read. Restore its previous copy or a backup, or start a new list.", broken.LoadError);
            Assert.True(broken.CanRestorePrevious);
            // While the list is broken, writes are refused, so the damaged file stays as it is
            // until recovery.
            Assert.False(broken.Save());
            Assert.Throws<InvalidOperationException>(() => broken.Remove(id));

            broken.RecoverPrevious(false);
            Assert.Null(broken.LoadError);
            Assert.Equal(id, broken.Clients.Single().Id);
            // The restored copy is the earlier save, from before Update cleared Selected.
            Assert.True(broken.Clients.Single().Selected);
            // Recovery sets the damaged text aside under a marked name instead of deleting it.
            Assert.Equal(damaged, File.ReadAllText(Directory.GetFiles(settings, HubLibrary.FileName + ".unreadable-*.json").Single()));
            Assert.Equal(id, new HubLibrary(settings).Clients.Single().Id);
            // Once recovered, the library refuses a second restore.
            Assert.Throws<InvalidOperationException>(() => broken.RecoverPrevious(false));
        }

        [Fact]
        public void LostListIsReportedAndStartsAgainEmpty()
        {
            var library = new HubLibrary(settings);
            library.AddInspectedFolder(FakeClient.Create(root, "vanilla"), "Gone", "vanilla");
            // With both the list and its .bak copy gone, and another settings file left beside
            // them, the list is reported as missing.
            File.Delete(Path.Combine(settings, HubLibrary.FileName));
            File.Delete(Path.Combine(settings, HubLibrary.FileName + ".bak"));
            File.WriteAllText(Path.Combine(settings, "launch-profiles.json"), "{}");

            var lost = HubLibrary.LoadForHub(settings);
            Assert.Equal("The client list is missing. Restore a backup or start a new list.", lost.LoadError);
            Assert.False(lost.CanRestorePrevious);
            // Starting a new list leaves it empty, and the reopened preferences have crash reports
            // on.
            lost.Recover(null, true);
            Assert.Empty(lost.Clients);
            Assert.True(new HubLibrary(settings).Preferences.SendCrashReports);

            // A list whose schema is newer than this launcher reads is neither loaded nor offered
            // for recovery, and the file stays on disk.
            File.WriteAllText(Path.Combine(settings, HubLibrary.FileName), "{\"schema\":2,\"clients\":[]}");
            var newer = HubLibrary.LoadForHub(settings);
            Assert.Equal("The client list was saved by a newer launcher. Update the launcher; the file was kept.", newer.LoadError);
            Assert.False(newer.CanRecover);
        }
    }
}
