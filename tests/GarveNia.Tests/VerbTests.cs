/*
 * Runs the launcher's command-line verbs against fake client folders and checks each exit code and
 * printed text. Every test instance gets a fresh home folder that Dispose deletes. The verbs
 * covered are checking for updates, repairing, restoring a backup, listing or changing settings,
 * and rejecting an unknown command line. The check test also holds the folder's install lock to
 * show the verb backs off when another launcher owns the folder.
 */
using System;
using System.IO;
using Norrimex.Updater;
using Xunit;

namespace GarveNia.Tests
{
    public class VerbTests : IDisposable
    {
        private readonly string home = Launcher.NewHome();

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public void CheckSaysTheReleaseHostIsUnreachableAndRefusesOtherFolders()
        {
            string output;
            string vanilla = FakeClient.Create(home, "vanilla");
            // With no reachable update server, the check fails with exit code 1 and says why.
            Assert.Equal(1, Launcher.Run(home, out output, "--check", vanilla));
            Assert.Contains("Could not check for updates", output);
            Assert.Contains("could not reach the update server", output);

            // A folder created as another expansion and an empty folder are both refused with exit
            // code 1.
            Assert.Equal(1, Launcher.Run(home, out output, "--check", FakeClient.Create(home, "tbc")));
            Assert.Contains("does not hold the game", output);
            Directory.CreateDirectory(Path.Combine(home, "empty"));
            Assert.Equal(1, Launcher.Run(home, out output, "--check", Path.Combine(home, "empty")));

            string reason;
            // While this lock is held, the check exits with 3 instead of touching the folder.
            // Disposing the lock at the end of the block releases it.
            using (InstallLock held = InstallLock.TryAcquire(vanilla, out reason))
            {
                Assert.NotNull(held);
                Assert.Equal(3, Launcher.Run(home, out output, "--check", vanilla));
                Assert.Contains("Another launcher is using this folder", output);
            }
        }

        [Fact]
        public void RepairDiscardsTheStagedLauncherUpdate()
        {
            string folder = FakeClient.Create(home, "vanilla");
            // Repair must discard a staged launcher file in the update state folder. It names the
            // file in its output and removes the folder, while the game files stay.
            string stage = LauncherSelfUpdate.StateDirectory(folder);
            Directory.CreateDirectory(stage);
            File.WriteAllText(Path.Combine(stage, "GarveNia.exe.new"), "staged");
            string output;
            Assert.Equal(0, Launcher.Run(home, out output, "--repair", folder));
            Assert.Contains("GarveNia.exe.new", output);
            Assert.False(Directory.Exists(stage));
            Assert.True(File.Exists(Path.Combine(folder, "WoW.exe")));
        }

        [Fact]
        public void RestorePutsBackTheNewestBackupAndSaysWhenThereIsNone()
        {
            string folder = FakeClient.Create(home, "vanilla");
            string output;
            Assert.Equal(1, Launcher.Run(home, out output, "--restore", folder));
            Assert.Contains("no complete backup", output);

            string patch = Path.Combine(folder, "Data", "patch.MPQ");
            byte[] before = File.ReadAllBytes(patch);
            // The backup captures the patch archive before it is altered, so restore has a
            // complete backup to bring back.
            new BackupVault(folder).Capture(new[] { "Data/patch.MPQ" }, 2, DateTime.UtcNow);
            // Bytes past the archive's declared end keep it a valid archive, so the folder is still the game.
            File.AppendAllText(patch, "changed by an update");
            Assert.Equal(0, Launcher.Run(home, out output, "--restore", folder));
            Assert.Equal(before, File.ReadAllBytes(patch));
        }

        [Fact]
        public void SettingsListsTheKnobsAndClampsANewValue()
        {
            string folder = FakeClient.Create(home, "vanilla");
            string output;
            Assert.Equal(0, Launcher.Run(home, out output, "--settings", folder));
            Assert.Contains("farclip", output);
            // A request for 5000 is clamped to 1000, which is both reported and written to
            // Config.wtf.
            Assert.Equal(0, Launcher.Run(home, out output, "--settings", folder, "farclip", "5000"));
            Assert.Contains("1000 was used instead", output);
            Assert.Contains("1000", File.ReadAllText(Path.Combine(folder, "WTF", "Config.wtf")));
            // An unknown setting name is refused with exit code 1.
            Assert.Equal(1, Launcher.Run(home, out output, "--settings", folder, "nosuch", "1"));
        }

        [Fact]
        public void AnUnknownCommandLinePrintsUsage()
        {
            string output;
            // A malformed command line exits with 64, apart from the 1 and 3 that the other
            // failures use.
            Assert.Equal(64, Launcher.Run(home, out output, "--bogus"));
            Assert.Contains("usage:", output);
        }
    }
}
