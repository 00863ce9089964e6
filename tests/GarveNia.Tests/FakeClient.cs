// Builds a fake game client folder for tests: the game client stand-in WoW.exe (stubs/game, built
// by this project into game/vanilla and game/tbc of the test output) and empty MPQ archives that
// pass InstallScan.
using System;
using System.IO;
using Norrimex.Updater;

namespace GarveNia.Tests
{
    internal static class FakeClient
    {
        private static readonly string[] VanillaArchives =
            { "base.MPQ", "dbc.MPQ", "interface.MPQ", "model.MPQ", "patch.MPQ", "patch-2.MPQ" };

        private static readonly string[] TbcArchives = { "common.MPQ", "expansion.MPQ", "patch.MPQ", "patch-2.MPQ" };

        private static readonly string[] TbcLocaleArchives =
            { "base-enUS.MPQ", "locale-enUS.MPQ", "expansion-locale-enUS.MPQ", "patch-enUS.MPQ", "patch-enUS-2.MPQ" };

        /// <summary>
        /// Creates the client in root/expansion ("vanilla" or "tbc") and returns that folder.
        /// </summary>
        public static string Create(string root, string expansion)
        {
            expansion = GameExpansion.Require(expansion);
            string folder = Path.Combine(root, expansion);
            string data = Path.Combine(folder, "Data");
            Directory.CreateDirectory(data);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game", expansion, "WoW.exe"), Path.Combine(folder, "WoW.exe"), true);
            if (expansion == GameExpansion.Tbc)
            {
                foreach (string archive in TbcArchives) WriteArchive(Path.Combine(data, archive));
                string locale = Path.Combine(data, "enUS");
                Directory.CreateDirectory(locale);
                foreach (string archive in TbcLocaleArchives) WriteArchive(Path.Combine(locale, archive));
            }
            else
            {
                foreach (string archive in VanillaArchives) WriteArchive(Path.Combine(data, archive));
            }
            return folder;
        }

        // The smallest MPQ v0 archive: a 32-byte header declaring 64 bytes, a one-entry hash table
        // at 32 and a one-entry block table at 48, both left zeroed.
        private static void WriteArchive(string path)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(0x1A51504Du);
                writer.Write(32u);
                writer.Write(64u);
                writer.Write((ushort)0);
                writer.Write((ushort)3);
                writer.Write(32u);
                writer.Write(48u);
                writer.Write(1u);
                writer.Write(1u);
                writer.Write(new byte[32]);
            }
        }
    }
}
