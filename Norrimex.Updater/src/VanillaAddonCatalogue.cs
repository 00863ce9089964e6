/*
 * Lists a fixed set of add-ons that can be installed. Each entry pins one repository commit, with
 * the expected SHA-256 and byte size of its download. All entries are built through one helper, so
 * the download address and the runtime-only flag are set in one place.
 */
namespace Norrimex.Updater {

public static class VanillaAddonCatalogue {
    /// <summary>
    /// Builds a new array on each call, so callers can change the returned list without affecting
    /// later calls.
    /// </summary>
    public static System.Collections.Generic.IList<CatalogueEntry> Entries() {
        return new[] {
            Entry("NorrimexContextMenus", "Norrimex Context Menus", "Tolvar / Quiet_Ember", "Control companions from their right-click menus.", "1.0", "tolvar-dev/NorrimexContextMenus", "5ff651b6e38329905f54d9af1488ed3c45117d8d", "c67dc10082dce7ce25dd784c4b1c908fcd3ebf8227f9ef15fab8b627f52d8d5d", 38843L, ""),
            Entry("MarwensInventory", "Marwen's Inventory", "Orrin", "Combined inventory and bank with sorting and junk tools.", "0.8.5", "marwen-dev/marwens-inventory", "5faac7d88d92b05b9e7c37162049c94f279162d4", "019dfedc55dff647adb2761bbe842efc4e90b64323ad6000e4a33fe44fdedf0e", 231898L, "addon/MarwensInventory/"),
            Entry("MarwensRaidBuilder", "Marwen's Raid Builder", "Marwen", "Build, hire and organize Norrimex raid groups.", "0.76", "marwen-dev/marwens-raid-builder", "40bba034b9e08c7e19bbf6388234d06330d48a08", "5e51d40ff2f564c0d3e6fbf6500cf7cbbb032aab2e6b76610cb416627d605a27", 109163L, "addon/MarwensRaidBuilder/"),
            Entry("MarwensMCPKeybindDisplay", "Marwen's MCP Keybind Display", "Marwen", "Show current Norrimex Control Panel key bindings. Requires that add-on to be enabled.", "0.1.0", "marwen-dev/marwens-mcp-keybind-display", "e90bbaee2f1d8e1480a3b443a7634cfbbe9311c5", "300d03c1597e8020b521fa6063e5688a6a70573593bd75b80f24b48f59db134a", 36985L, "runtime/", "NorrimexControlPanel"),
            Entry("MarwensLazyTrix", "Marwen's LazyTrix", "Marwen", "Optional quest, vendor, invite, trainer and other convenience tools.", "0.0.23", "marwen-dev/marwens-lazytrix", "eb78a0d4cdbf9e171559e36c77b9ea517530b53b", "3586da0c4417ab80917cd3c722bc91ca40114d99bf23f2ab1f7dcaaa1c66f0cf", 132167L, "")
        };
    }

    /// <summary>
    /// Turns a repository path and commit into a GitHub codeload zip address for that exact commit.
    /// It sets RuntimeFilesOnly to true for every entry. requiredAddon defaults to null, and only
    /// the keybind display entry passes a folder name for it.
    /// </summary>
    static CatalogueEntry Entry(string folder, string name, string author,
                                string summary, string version, string repository, string commit,
                                string sha256, long size, string subdirectory,
                                string requiredAddon = null) {
        return new CatalogueEntry {
            Folder = folder,
            Name = name,
            Author = author,
            Summary = summary,
            Version = version,
            Url = "https://codeload.github.com/" + repository + "/zip/" + commit,
            Sha256 = sha256,
            Size = size,
            ArchiveSubdirectory = subdirectory,
            RuntimeFilesOnly = true,
            RequiredAddon = requiredAddon
        };
    }
}
}
