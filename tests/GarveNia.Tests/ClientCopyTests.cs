/*
 * Checks what duplicating a client leaves behind when the work stops early. Each test gets its own
 * temporary root holding library settings and one registered client filled with the player's own
 * files. It runs HubClientDuplicator.Copy and interrupts it by throwing from the progress or
 * register callback. It then checks what HubStorageList or HubFinishedClients find among the
 * leftovers on the next start. Dispose deletes the whole root, so nothing carries over between
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GarveNia.Tests
{
    public class ClientCopyTests : IDisposable
    {
        /// <summary>
        /// The random file name keeps every test instance in a separate folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "copy-" + Path.GetRandomFileName());
        private readonly HubLibrary library;
        private readonly HubClient source;
        private readonly string store;

        public ClientCopyTests()
        {
            library = new HubLibrary(Path.Combine(root, "settings"));
            // The duplicator writes its journals and records here, and the scans read this same
            // path, so both must point at the same folder.
            store = Path.Combine(root, "settings", "ClientCopies");
            source = library.AddExistingFolder(LivedIn(Path.Combine(root, "games"), "Atlas"), "Main", "vanilla");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>A fake client with files of the player's own: settings, an add-on, saved variables, a screenshot.</summary>
        internal static string LivedIn(string parent, string addon)
        {
            string folder = FakeClient.Create(parent, "vanilla");
            Write(folder, "WTF/Config.wtf", "SET gxResolution \"800x600\"\n");
            Write(folder, "WTF/Account/PLAYER/SavedVariables/" + addon + ".lua", addon + "DB = { shown = true }\n");
            Write(folder, "Interface/AddOns/" + addon + "/" + addon + ".toc", "## Title: " + addon + "\n");
            Write(folder, "Screenshots/WoWScrnShot_1.jpg", "jpeg");
            return folder;
        }

        internal static void Write(string folder, string relative, string text)
        {
            string path = Path.Combine(folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Register stays null unless a test passes a callback that fails after the rename.
        /// </summary>
        private string Copy(string destination, Action<HubCopyProgress> progress, CancellationToken cancel, Action<string, Action> register = null)
        {
            return HubClientDuplicator.Copy(source, destination, library.Clients, progress, cancel, store, register, "Copy");
        }

        private string[] Stages()
        {
            // Temporary copies sit next to the destination under the parent of the source folder,
            // so this pattern lists every leftover stage.
            return Directory.GetDirectories(Path.GetDirectoryName(source.Folder), ".norrimex-copy-*");
        }

        [Fact]
        public void DuplicateIsRefusedWhileATbcLoginIsPending()
        {
            // With this account line in the source's config, the copy is refused before anything
            // is created: there is no destination and no stage.
            Write(source.Folder, "WTF/Config.wtf", "SET accountName \"~norrimex-tbc-request-v1~abc\"\n");
            var pending = Assert.Throws<IOException>(() => Copy(Path.Combine(root, "games", "Copy"), progress => { }, CancellationToken.None));
            Assert.Contains("pending TBC profile launch", pending.Message);
            Assert.False(Directory.Exists(Path.Combine(root, "games", "Copy")));
            Assert.Empty(Stages());
        }

        [Fact]
        public void CopyInterruptedHalfwayIsRemovableAtTheNextStartOnlyWhileItHoldsOnlyItsOwnFiles()
        {
            string destination = Path.Combine(root, "games", "Copy");
            // The launcher stopping mid-copy: no clean-up runs, the temporary folder and its journal stay.
            Assert.Throws<TimeoutException>(() => Copy(destination, progress =>
            {
                // Throwing when the verification phase is reported stops the copy after its files
                // are written, and the exception escapes Copy.
                if (progress.Phase == "Verifying copied files…") throw new TimeoutException();
            }, CancellationToken.None));
            string stage = Assert.Single(Stages());

            var places = new HubStorageList.Places { Copies = store, Installs = Path.Combine(root, "settings", "ClientInstalls") };
            // The filter accepts every client, and Assert.Single requires exactly one copy item
            // among the results.
            HubStorageList.Item item = Assert.Single(HubStorageList.Scan(library.Clients, places, client => true, CancellationToken.None),
                found => found.Kind == "copy");
            Assert.Equal("Unfinished copy of Main", item.Label);
            Assert.True(item.CanRemove);
            // Resume keeps the destination so the copy can be started again.
            Assert.Equal(destination, (string)item.Resume["destination"]);

            // A file the launcher did not write keeps the whole folder.
            Write(stage, "Interface/AddOns/Other/Other.toc", "## Title: Other\n");
            // A file that is not in the journal makes Remove throw, and WoW.exe still existing
            // shows that nothing was deleted.
            Assert.Throws<IOException>(() => HubStorageList.Remove(item, library.Clients, client => true));
            Assert.True(File.Exists(Path.Combine(stage, "WoW.exe")));

            File.Delete(Path.Combine(stage, "Interface/AddOns/Other/Other.toc"));
            Directory.Delete(Path.Combine(stage, "Interface/AddOns/Other"));
            // Once only journaled files remain, Remove deletes the stage and its journal and
            // leaves the source intact.
            HubStorageList.Remove(item, library.Clients, client => true);
            Assert.Empty(Stages());
            Assert.Empty(Directory.GetFiles(store, "*.journal"));
            Assert.True(File.Exists(Path.Combine(source.Folder, "WoW.exe")));
        }

        [Fact]
        public void CopyRenamedButNotRegisteredIsFoundAtTheNextStart()
        {
            string destination = Path.Combine(root, "games", "Copy");
            // The launcher stopping after the rename and before the copy joined the library.
            Assert.Throws<TimeoutException>(() => Copy(destination, progress => { }, CancellationToken.None,
                (folder, check) => { throw new TimeoutException(); }));

            // Find reports a record from the store only while its folder is not among the
            // library's clients.
            HubFinishedClients.Found found = Assert.Single(HubFinishedClients.Find(new[] { store }, library.Clients));
            Assert.Equal(destination, found.Folder);
            Assert.Equal("Copy", found.Name);
            Assert.Equal(source.Id, found.CopyFrom);
            // Once the copy is in the list, the record no longer counts.
            library.AddExistingFolder(found.Folder, found.Name, found.Expansion);
            Assert.Empty(HubFinishedClients.Find(new[] { store }, library.Clients));
        }
    }
}
