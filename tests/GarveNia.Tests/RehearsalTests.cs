/*
 * Runs update, repair, launch, profile login and refusal rules against the rehearsal through
 * HubLaunchService, the way the form uses it. xUnit builds a new instance per test, so each test
 * gets its own home folder and a freshly signed rehearsal, and Dispose frees the key and deletes
 * the folder. Update wraps HubClientUpdate.RunAsync in an update batch for the client's expansion.
 * Tests that read acceptance or the high-water mark rely on an earlier update having accepted
 * generation 12.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Norrimex.Updater;
using Xunit;

namespace GarveNia.Tests
{
    /// <summary>
    /// Update and launch through the development rehearsal (desktop preview), driven through
    /// HubLaunchService as the form drives it, and the rules the rehearsal rests on.
    /// </summary>
    // Tests that start the game share its window title, so they run one at a time.
    [Collection("Game window")]
    public class RehearsalTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so home exists by the time Rehearsal
        /// is built on it.
        /// </summary>
        private readonly string home = Launcher.NewHome();
        private readonly Rehearsal rehearsal;

        public RehearsalTests()
        {
            rehearsal = new Rehearsal(home);
        }

        public void Dispose()
        {
            rehearsal.Dispose();
            Directory.Delete(home, true);
        }

        private string Patch { get { return Path.Combine(rehearsal.Client, "Data", "patch-3.MPQ"); } }

        // The form opens a batch per expansion and updates through HubClientUpdate (HubForm.ClientRuns.cs).
        private static async Task<HubCheckResult> Update(HubLaunchService service, HubClient client, string settings)
        {
            // The await sits inside the using, so the batch is disposed only after the update has
            // finished.
            using (service.ForExpansion(client.Expansion).BeginUpdateBatch())
                return await HubClientUpdate.RunAsync(new HubLibrary(settings), service, client, CancellationToken.None);
        }

        [Fact]
        public async Task UpdateBringsTheClientToTheSignedRehearsalAndRepairsAChangedFile()
        {
            HubLaunchService service = rehearsal.Service();
            HubClient client = rehearsal.NewClient();
            HubCheckResult check = await service.CheckAsync(client, CancellationToken.None);
            // The client's patch differs from the payload at first, so the check offers an update
            // and refuses launch.
            Assert.True(check.UpdateAvailable, check.Summary);
            Assert.False(check.CanLaunch);

            HubCheckResult updated = await Update(service, client, rehearsal.Settings);
            Assert.True(updated.CanLaunch, updated.Summary + " " + updated.Detail);
            Assert.Equal("ready", client.State);
            Assert.Equal(Rehearsal.Files["Data/patch-3.MPQ"], File.ReadAllBytes(Patch));
            string norrimex = Path.Combine(rehearsal.Client, ".norrimex");
            // accepted.json records the generation and the hash of the exact manifest bytes, and
            // accepted-12.json keeps those bytes unchanged.
            JObject accepted = JObject.Parse(File.ReadAllText(Path.Combine(norrimex, "accepted.json")));
            Assert.Equal(Rehearsal.Generation, (long)accepted["Generation"]);
            byte[] manifest = File.ReadAllBytes(Path.Combine(rehearsal.Root, "manifest.json"));
            Assert.Equal(Hashing.Sha256Bytes(manifest), (string)accepted["ManifestSha256"]);
            Assert.Equal(manifest, File.ReadAllBytes(Path.Combine(norrimex, "accepted-12.json")));
            // The first update leaves exactly one backup folder in the client.
            Assert.Single(Directory.GetDirectories(Path.Combine(rehearsal.Client, BackupVault.FolderName)));

            // A file changed by hand is found by the next check and put right by the next update.
            File.AppendAllText(Patch, "changed by hand");
            // The hand-changed bytes are kept so the restore can later be compared against the
            // state the second update backed up.
            byte[] changed = File.ReadAllBytes(Patch);
            check = await service.CheckAsync(client, CancellationToken.None);
            Assert.False(check.CanLaunch);
            Assert.True(check.UpdateAvailable);
            // Only the patch requirement turns outdated; the check finds the change by content.
            Assert.Equal("outdated", check.Requirements.Single(item => item.Id == "patch").Status);
            updated = await Update(service, client, rehearsal.Settings);
            Assert.True(updated.CanLaunch, updated.Summary + " " + updated.Detail);
            Assert.Equal(Rehearsal.Files["Data/patch-3.MPQ"], File.ReadAllBytes(Patch));

            // --restore puts back the backup that update took, hand change and all.
            string output;
            // Run returns the process exit code, so 0 means --restore succeeded.
            Assert.Equal(0, Launcher.Run(home, out output, "--restore", rehearsal.Client));
            Assert.Equal(changed, File.ReadAllBytes(Patch));
        }

        [Fact]
        public async Task LaunchStartsTheGameStandInAndRecordsItsExit()
        {
            HubLaunchService service = rehearsal.Service();
            HubClient client = rehearsal.NewClient();
            Assert.True((await Update(service, client, rehearsal.Settings)).CanLaunch);
            // A clock that moves on every reading, as Mono's does between two close calls.
            DateTimeOffset clock = DateTimeOffset.UtcNow;
            // Each read advances the captured clock by one tick, so two readings are never equal.
            var history = new HubOperationHistory(rehearsal.Settings, () => clock = clock.AddTicks(1));
            // The id Begin returns is handed to HubTrackedGame, so the exit is recorded against
            // this launch.
            string diagnostic = history.Begin("launch", client.Expansion, 1);

            HubLaunchResult launch = await service.LaunchAsync(client, CancellationToken.None);
            Assert.True(launch.Started, launch.Summary + " " + launch.Detail);
            Assert.Equal("running", client.State);
            // The form tracks the process it was given, and records its exit once it has ended.
            var game = new HubTrackedGame(launch.Process, diagnostic, client.Expansion,
                service.LastDiagnosticRelease(client).Item2, 0, null, client.Folder);
            Assert.Equal(Path.Combine(rehearsal.Client, "WoW.exe"), launch.Process.StartInfo.FileName);
            // This waits up to a minute for a window with that title and closes it. It returns
            // false if the window never appeared.
            Assert.True(GameWindow.Close("World of Warcraft", TimeSpan.FromSeconds(60)), "the game window did not open");
            Assert.True(launch.Process.WaitForExit(60000));
            Assert.Equal(0, launch.Process.ExitCode);
            // RecordExit writes a GameExit entry into Reports/operations.json, formatting the code
            // as eight hex digits, so 0 becomes 0x00000000.
            game.RecordExit(history, null, 0);
            JToken exit = JToken.Parse(File.ReadAllText(Path.Combine(rehearsal.Settings, "Reports", "operations.json")))
                .SelectTokens("$..GameExit").Single();
            Assert.Equal("0x00000000", (string)exit["exit_code"]);

            // Until GameClosed resets the client from running, the next check would not allow a
            // launch.
            HubClientLifecycle.GameClosed(client);
            Assert.True((await service.CheckAsync(client, CancellationToken.None)).CanLaunch);
        }

        [Fact]
        public async Task AProfileLaunchWritesTheSavedLoginAndItIsRestoredAfter()
        {
            HubLaunchService service = rehearsal.Service();
            HubClient client = rehearsal.NewClient();
            Assert.True((await Update(service, client, rehearsal.Settings)).CanLaunch);
            string config = Path.Combine(rehearsal.Client, "WTF", "Config.wtf");
            // The before bytes are taken after this line is added, so the restore must bring back
            // the old name byte for byte, CRLF included.
            File.AppendAllText(config, "SET accountName \"OLDNAME\"\r\n");
            byte[] before = File.ReadAllBytes(config);

            // As LaunchProfile prepares and applies each slot before the group starts (HubForm.ClientRuns.cs).
            HubSavedLogin.Plan plan;
            string detail;
            // The launcher version comes from the assembly that holds HubForm. The written
            // accountName line joins the three given values in the order asserted after launch.
            Assert.True(HubSavedLogin.TryPrepare(client.Folder, "PLAYER", "Hero", "secret", client.ProfileLogin,
                typeof(HubForm).Assembly.GetName().Version, out plan, out detail, client.Expansion, true), detail);
            Assert.True(HubSavedLogin.Apply(plan, out detail), detail);
            // The applied plan is passed to LaunchAsync, so the launch knows a saved login is in
            // place.
            HubLaunchResult launch = await service.LaunchAsync(client, CancellationToken.None, plan);
            Assert.True(launch.Started, launch.Summary + " " + launch.Detail);
            Assert.Contains("SET accountName \"PLAYER secret Hero\"", File.ReadAllText(config));
            Assert.True(GameWindow.Close("World of Warcraft", TimeSpan.FromSeconds(60)), "the game window did not open");
            Assert.True(launch.Process.WaitForExit(60000));

            // LaunchProfile restores the login of a client that did not start; one that started
            // keeps it, as the password dialog tells the player.
            Assert.True(HubSavedLogin.Restore(plan, out detail), detail);
            Assert.Equal(before, File.ReadAllBytes(config));
        }

        [Fact]
        public async Task RehearsalsAreRefusedOutsideDevelopmentWithTheReleaseKeyOrWhenChanged()
        {
            HubLaunchService service = null;
            // false turns development off. Even a correctly signed and pinned rehearsal is then
            // refused before any signature is looked at.
            HubClientSourceSettings.Reload(rehearsal.Settings, false, ref service);
            HubCheckResult outside = await service.CheckAsync(rehearsal.NewClient(), CancellationToken.None);
            Assert.Equal("The desktop preview is unavailable.", outside.Summary);
            Assert.Contains("unavailable in this launcher environment", outside.Detail);

            JObject manifest = rehearsal.Manifest();
            // The manifest is still signed with the rehearsal key, but the release key is pinned
            // as the preview key. That is refused because previews must use their own key.
            rehearsal.Write(manifest, ReleaseChannel.PublicKeyXml);
            HubCheckResult refused = await rehearsal.Service().CheckAsync(rehearsal.NewClient(), CancellationToken.None);
            Assert.Equal("The desktop preview is unavailable: Desktop previews need a pinned rehearsal signature and a separate test key.", refused.Detail);

            // Signed with another key than the one the preview names.
            using (var other = new RSACryptoServiceProvider(2048))
                rehearsal.Write(manifest, rehearsal.PublicKey, other);
            Assert.Contains("not correctly signed", (await rehearsal.Service().CheckAsync(rehearsal.NewClient(), CancellationToken.None)).Detail);

            // Changed after signing and pinning.
            rehearsal.Write(manifest, rehearsal.PublicKey);
            File.AppendAllText(Path.Combine(rehearsal.Root, "manifest.json"), " ");
            HubCheckResult changed = await rehearsal.Service().CheckAsync(rehearsal.NewClient(), CancellationToken.None);
            Assert.False(changed.CanLaunch);
            Assert.Contains("The frozen desktop preview metadata changed.", changed.Detail);
        }

        [Fact]
        public async Task AnOlderOrConflictingReleaseIsRefusedOnceOneWasAccepted()
        {
            HubClient client = rehearsal.NewClient();
            Assert.True((await Update(rehearsal.Service(), client, rehearsal.Settings)).CanLaunch);

            JObject older = rehearsal.Manifest(Rehearsal.Generation - 1);
            // After generation 12 was accepted, generation 11 is refused both by the check and by
            // an update attempt.
            rehearsal.Write(older, rehearsal.PublicKey);
            HubLaunchService service = rehearsal.Service();
            Assert.Equal("The update service returned an older release that cannot be used.",
                (await service.CheckAsync(client, CancellationToken.None)).Summary);
            Assert.False((await Update(service, client, rehearsal.Settings)).CanLaunch);

            JObject conflicting = rehearsal.Manifest();
            // The extra field changes the signed bytes but keeps generation 12. The same
            // generation with different content counts as a conflict.
            conflicting["generated"] = "another build";
            rehearsal.Write(conflicting, rehearsal.PublicKey);
            Assert.Equal("The update service returned conflicting releases. This client remains blocked.",
                (await rehearsal.Service().CheckAsync(client, CancellationToken.None)).Summary);
            // The high-water mark in the client still holds generation 12 after both refusals.
            Assert.Equal(Rehearsal.Generation, new HighWaterMark(rehearsal.Client, 1).Read().Release.Generation);
        }
    }
}
