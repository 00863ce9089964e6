/*
 * Drives an automated end-to-end check of the launcher window and writes its outcome into the
 * smoke directory, and also recovers client folders that finished installing before the last
 * close. RunSmoke walks through the startup state, window sizing, realm status, client discovery
 * and registration, ordering, the launch gate, patch notes, tray behaviour and preferences. It
 * acts through the embedded web page by running scripts, and through direct calls to the form's
 * command and state methods. Each failed expectation throws, and a single catch writes the
 * exception text to error.txt; success writes result.json, and the form is closed either way.
 * RecoverFinishedClients is skipped entirely in smoke mode and adds finished client folders found
 * in the data stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Norrimex.Updater;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia {
    internal sealed partial class HubForm : Form {
        /// <summary>
        /// Steps run in a fixed order because later ones depend on earlier state: the fixture
        /// client registered here is checked, configured, renamed and removed further down.
        /// Signed-out sessions branch into the sign-in gate check and return early. Every awaited
        /// step resumes on the UI thread, so the checks read form state directly.
        /// </summary>
        private async Task RunSmoke() {
            try {
                // Short settle time so the startup view and tray icon have reached their steady
                // state before anything is asserted.
                await Task.Delay(400);
                // A launch at Windows startup must begin hidden with only the tray icon showing;
                // the window is then restored so the remaining checks run against a visible
                // window.
                if (startupLaunch) {
                    if (Visible || !tray.Visible) {
                        throw new InvalidOperationException("Windows startup did not begin minimized to tray.");
                    }
                    RestoreWindow();
                }
                if (!Visible || !tray.Visible) {
                    throw new InvalidOperationException("The tray icon must remain present while the launcher window is visible.");
                }
                if (loading.Visible) {
                    throw new InvalidOperationException("The startup animation continued after the interface opened.");
                }
                // The && binds tighter than ||, so this fails when the intro was enabled and its
                // first paint was not transparent, or, whether or not the intro ran, when a
                // transparency key is still set on the form.
                if (startupIntroEnabled && !loading.FirstVisiblePaintHadTransparentBackground || TransparencyKey != Color.Empty) {
                    throw new InvalidOperationException("The startup background was not transparent or remained transparent after startup.");
                }
                // With the intro enabled, the first visible paint must have shown activity and the
                // animation must have run for at least 1000 ms.
                if (startupIntroEnabled && (!loading.FirstVisiblePaintHadActivity || !startupAnimationVerified || startupAnimationMilliseconds < 1000)) {
                    throw new InvalidOperationException("The native startup view did not paint moving progress for its minimum duration.");
                }
                if (loading.Milestone != HubStartupMilestone.InterfaceReady) {
                    throw new InvalidOperationException("The startup bar reached the interface before its loading milestones completed.");
                }
                Size initial = Size;
                // The chosen size counts as locked only when the maximize box is off and both
                // minimum and maximum size equal the current size.
                if (MaximizeBox || MinimumSize != initial || MaximumSize != initial) {
                    throw new InvalidOperationException("The selected window size was not locked.");
                }
                // Sends a caption double-click and a maximize system command straight to the
                // window, then checks that neither changed the state or size.
                SendMessage(Handle, WmNcLButtonDoubleClick, new IntPtr(HtCaption), IntPtr.Zero);
                SendMessage(Handle, WmSysCommand, new IntPtr(ScMaximize), IntPtr.Zero);
                if (WindowState != FormWindowState.Normal || Size != initial) {
                    throw new InvalidOperationException("A title-bar double-click or system command maximized the launcher.");
                }
                // The Win32 awareness value 2 means per-monitor DPI aware; any other value fails
                // the run.
                int dpiAwareness = GetAwarenessFromDpiAwarenessContext(GetWindowDpiAwarenessContext(Handle));
                if (dpiAwareness != 2) {
                    throw new InvalidOperationException("The launcher is not per-monitor DPI aware.");
                }
                // Signed-out sessions verify only the sign-in gate, which closes the form and
                // writes its own result.
                if (!LauncherSignedIn) {
                    await RunSignInGateSmoke(dpiAwareness);
                    return;
                }
                await CapturePage("play.png");
                // Seeds one online and one offline realm; PushState sends the new state to the
                // page and the short delay lets it render.
                realmStatus.Realms["vanilla"] = new HubRealmStatus("vanilla", "online", 12, "smoke");
                realmStatus.Realms["tbc"] = new HubRealmStatus("tbc", "offline", null, "smoke");
                PushState(); await Task.Delay(100);
                string displayed = await browser.CoreWebView2.ExecuteScriptAsync("Array.from(document.querySelectorAll('[data-realm]'),el=>el.textContent)");
                // ExecuteScriptAsync returns the script result as JSON, so the mapped text
                // contents come back as a JSON array literal and are compared as an exact string,
                // including a third "Planned" entry that is not seeded here.
                if (displayed != "[\"12 players online\",\"Offline\",\"Planned\"]") {
                    throw new InvalidOperationException("Realm status did not reach the expansion selector: " + displayed);
                }
                await CapturePage("realm-status.png");
                // Status is reset to unknown so the seeded realm values do not leak into later
                // screenshots.
                realmStatus = HubRealmStatusSnapshot.Unknown(); PushState();

                await ShowPage("settings"); await Task.Delay(150);
                await CapturePage("settings.png");
                // Changes the size preference through the page's own select and a bubbling change
                // event, so the request travels through the UI bridge rather than a direct call.
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-preference=windowSize]').value='compact'; document.querySelector('[data-preference=windowSize]').dispatchEvent(new Event('change',{bubbles:true}));");
                await Task.Delay(200);
                Rectangle workingArea = Screen.FromControl(this).WorkingArea;
                // The expected compact size is 900×640 scaled by DPI and clamped to the working
                // area; at 144 DPI that is 1350×960, reduced to the working area's width or height
                // where the screen is smaller.
                Size compact = new Size(Math.Min((int)Math.Round(900 * DeviceDpi / 96d), workingArea.Width), Math.Min((int)Math.Round(640 * DeviceDpi / 96d), workingArea.Height));
                if (Size != compact) { throw new InvalidOperationException("Compact size was not applied by the UI bridge."); }
                if (MinimumSize != compact || MaximumSize != compact) { throw new InvalidOperationException("Compact size was not locked after the settings change."); }
                await ShowPage("clients"); await Task.Delay(100);
                if (Size != compact) { throw new InvalidOperationException("Navigation changed the window size."); }
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-preference=windowSize]').value='standard'; document.querySelector('[data-preference=windowSize]').dispatchEvent(new Event('change',{bubbles:true}));");
                await Task.Delay(150);
                if (Size != initial || MinimumSize != initial || MaximumSize != initial) { throw new InvalidOperationException("Standard size was not restored by the UI bridge."); }

                // Builds a folder that has the expected file names but only text content, so both
                // discovery and manual registration should reject it.
                string fixture = Path.Combine(smokeDirectory, "client-fixture");
                Directory.CreateDirectory(Path.Combine(fixture, "Data"));
                foreach (string name in new[] { "base.MPQ", "dbc.MPQ", "interface.MPQ", "model.MPQ", "patch.MPQ", "patch-2.MPQ" }) {
                    File.WriteAllText(Path.Combine(fixture, "Data", name), "UI fixture; not game data");
                }
                File.WriteAllText(Path.Combine(fixture, "WoW.exe"), "UI fixture; not executable");
                await Execute("discover", new JObject { ["root"] = fixture });
                // Waits until discovery has finished and visited at least one directory; it must
                // then report no clients and enroll nothing automatically.
                await WaitUntil(() => !discoveryRunning && discoveredDirectories > 0, "Client discovery did not finish.");
                if (discoveredClients.Count != 0) { throw new InvalidOperationException("Client discovery accepted a text-only test fixture as a game client."); }
                if (library.Clients.Count != 0) { throw new InvalidOperationException("Discovery enrolled clients without a choice."); }
                int initialCount = library.Clients.Count;
                // The fixture path is JSON-serialized so that backslashes and quotes are escaped
                // correctly inside the injected script.
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-add]').click(); document.querySelector('[name=clientName]').value='UI verification client'; document.querySelector('[name=clientPath]').value=" + JsonConvert.SerializeObject(fixture) + "; document.querySelector('[data-add-form]').requestSubmit();");
                // Rejection is recognised by the status text prefix once the form is no longer
                // busy.
                await WaitUntil(() => !busy && status.StartsWith("The client could not be added."), "Manual client registration did not reject the text-only fixture.");
                if (library.Clients.Count != initialCount) { throw new InvalidOperationException("Manual registration accepted a text-only test fixture."); }
                // Having confirmed the rejection, the fixture is enrolled directly so the later
                // steps have a client to work with.
                library.AddValidated(fixture, "UI verification client"); PushState();
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-cancel-add]').click()");
                await Task.Delay(150);

                // With the fixture at index 0, these two sit at indexes 1 and 2; clicking "up" on
                // the third should move it to index 1, which the wait below checks.
                HubClient orderSecond = library.AddValidated(Path.Combine(smokeDirectory, "order-second"), "Order second");
                HubClient orderThird = library.AddValidated(Path.Combine(smokeDirectory, "order-third"), "Order third");
                PushState(); await Task.Delay(100);
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-client-move=\"" + orderThird.Id + "\"][data-direction=up]').click()");
                await WaitUntil(() => library.Clients[1].Id == orderThird.Id, "Client ordering did not pass through the UI bridge.");
                string expectedOrder = JsonConvert.SerializeObject(library.Clients.Select(client => client.Id));
                // A fresh HubLibrary reads the data directory again, so matching ids prove the new
                // order was saved to disk and not only held in memory.
                if (JsonConvert.SerializeObject(new HubLibrary(dataDirectory).Clients.Select(client => client.Id)) != expectedOrder) { throw new InvalidOperationException("Client order did not persist on disk."); }
                await ShowPage("play"); await Task.Delay(100);
                string playOrder = await browser.CoreWebView2.ExecuteScriptAsync("JSON.stringify([...document.querySelectorAll('[data-select-id]')].map(input=>input.dataset.selectId))");
                await ShowPage("content"); await Task.Delay(100);
                string smokeContentOrder = await browser.CoreWebView2.ExecuteScriptAsync("JSON.stringify([...document.querySelector('[data-content-client]').options].map(option=>option.value))");
                // Both page scripts return a JSON.stringify result, which ExecuteScriptAsync
                // encodes again as a JSON string; deserializing once yields the raw array text to
                // compare with expectedOrder.
                if (JsonConvert.DeserializeObject<string>(playOrder) != expectedOrder || JsonConvert.DeserializeObject<string>(smokeContentOrder) != expectedOrder) { throw new InvalidOperationException("Play and Content did not share the saved client order."); }
                // Removing the two ordering clients leaves only the fixture, which the Clients
                // list check below expects.
                library.Remove(orderSecond.Id); library.Remove(orderThird.Id); PushState();

                await ShowPage("clients"); await Task.Delay(100);
                // Exactly one listed client, and none of the update, configuration or paging
                // controls on the Clients page.
                if (await browser.CoreWebView2.ExecuteScriptAsync("document.querySelectorAll('[data-client-list] [data-client-id]').length===1 && document.querySelectorAll('[data-detail-state],[data-check-client],[data-range=clients],[data-prev=clients],[data-next=clients]').length===0") != "true") {
                    throw new InvalidOperationException("Clients did not show its management list or still exposed update/configuration/page actions.");
                }
                await Execute("check", new JObject { ["id"] = library.Clients.Last().Id });
                await ShowPage("play"); await Task.Delay(100);
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-config-id]').click()");
                // The fixture holds no real files, so opening configuration should run a check
                // that ends in the error state.
                await WaitUntil(() => !busy && library.Clients.Last().State == "error",
                    "The configuration popup did not check the required files.");
                await Task.Delay(100);
                // The dialog must be open, launch disabled, three requirement rows shown and no
                // optional content choices offered while the files are unverified.
                if (await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('.ml-config-dialog').open && document.querySelector('[data-launch]').disabled && document.querySelectorAll('.ml-config-dialog .ml-requirement').length===3 && document.querySelectorAll('.ml-config-dialog [data-content-option-kind]').length===0") != "true") {
                    throw new InvalidOperationException("Unverified required files did not keep launch disabled or showed optional customization.");
                }
                // The executable bytes are captured so that later steps can prove neither
                // configuration nor launch wrote to it.
                byte[] beforeConfiguration = File.ReadAllBytes(Path.Combine(fixture, "WoW.exe"));
                // Execute is expected to throw; a throw from Execute is swallowed by the filter,
                // while the sentinel thrown when it succeeds passes the filter and fails the run.
                try { await Execute("clientConfiguration", new JObject { ["id"] = library.Clients.Last().Id, ["tweaks"] = new JArray("vt-fov") }); throw new InvalidOperationException("Unverified executable options were accepted."); } catch (InvalidOperationException error) when (error.Message != "Unverified executable options were accepted.") { }
                await Execute("launch", new JObject());
                if (processes.Count != 0 || !beforeConfiguration.SequenceEqual(File.ReadAllBytes(Path.Combine(fixture, "WoW.exe")))) { throw new InvalidOperationException("The launch gate changed or started an unverified client."); }
                // The old service is unsubscribed before it is replaced so its status events no
                // longer reach the form, and the new one is subscribed in its place.
                launcher.StatusChanged -= ClientStatusChanged;
                launcher = new HubLaunchService(() => null);
                launcher.StatusChanged += ClientStatusChanged;
                PushState(); await Task.Delay(100);
                // Expects the dialog to report the local development source after the swap; the
                // expected text is JSON-serialized to match how ExecuteScriptAsync encodes
                // strings.
                if (await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-config-update-source]').textContent") != JsonConvert.SerializeObject("Update source: local Vanilla client (development).")) {
                    throw new InvalidOperationException("The isolated stale preview state did not reach the dialog.");
                }
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-recheck-client]').click()");
                // Check again must leave local preview mode and still end in the error state for
                // the text-only fixture.
                await WaitUntil(() => !busy && !launcher.UsesLocalPreview && library.Clients.Last().State == "error",
                    "Check again did not reload the configured signed source.");
                await Task.Delay(100);
                // After the retry, the source must read as the signed release, the client must
                // still be unable to launch, nothing may be running and the executable must be
                // unchanged.
                if (await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-config-update-source]').textContent") != JsonConvert.SerializeObject("Update source: signed server release.") || library.Clients.Last().CanLaunch || processes.Count != 0 || !beforeConfiguration.SequenceEqual(File.ReadAllBytes(Path.Combine(fixture, "WoW.exe")))) { throw new InvalidOperationException("Source retry bypassed verification or retained the stale source."); }
                await CapturePage("client-requirements.png");
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-close-config]').click()");
                await ShowPage("clients"); await Task.Delay(100);
                await CapturePage("clients.png");
                // Edits the name and account label through the settings form; the wait and the
                // fresh HubLibrary then confirm the name in memory and on disk.
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-settings]').click(); document.querySelector('[name=settingsName]').value='Renamed verification client'; document.querySelector('[name=settingsAccount]').value='UI label'; document.querySelector('[data-settings-form]').requestSubmit();");
                await WaitUntil(() => library.Clients.Last().Name == "Renamed verification client", "Client edit was not persisted.");
                HubLibrary restarted = new HubLibrary(dataDirectory);
                if (restarted.Clients.Last().Name != "Renamed verification client") { throw new InvalidOperationException("Registry restart persistence failed."); }
                await Task.Delay(100);
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-remove]').click()");
                await WaitUntil(() => library.Clients.Count == initialCount, "Client removal failed.");
                // Removing a client from the list must leave its files in place.
                if (!File.Exists(Path.Combine(fixture, "WoW.exe"))) { throw new InvalidOperationException("Unregistering deleted client files."); }

                // Clearing the last-read marker makes the seeded notes count as unread, so the
                // badge should show before the notes page opens.
                library.Preferences.LastReadNotes = "";
                // The seeded changelog has two entries on one day and one on an earlier day; the
                // page should group them into two releases with two sections.
                notes = Changelog.Read(Encoding.UTF8.GetBytes("{\"schema\":1,\"entries\":[{\"date\":\"2026-09-12\",\"patch\":\"Server update\",\"body\":\"First update for this day.\"},{\"date\":\"2026-09-12\",\"patch\":\"Add-on update\",\"body\":\"Second update, grouped with the first.\"},{\"date\":\"2026-09-11\",\"body\":\"Previous day.\"}]}"), out string noteFailure);
                if (notes == null) { throw new InvalidOperationException(noteFailure); }
                notesStatus = "Isolated verification fixture"; PushState(); await Task.Delay(100);
                string badgeBefore = await browser.CoreWebView2.ExecuteScriptAsync("!document.querySelector('[data-unread]').hidden");
                await ShowPage("notes"); await Task.Delay(180);
                // Opening the notes page should hide the unread badge, so both readings are
                // expected to be "true".
                string badgeAfter = await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-unread]').hidden");
                if (badgeBefore != "true" || badgeAfter != "true") { throw new InvalidOperationException("Patch notes unread state did not follow opening the page."); }
                if (await browser.CoreWebView2.ExecuteScriptAsync("document.querySelectorAll('[data-release]').length===2 && document.querySelectorAll('.ml-article-section').length===2") != "true") {
                    throw new InvalidOperationException("Same-day notes were not grouped while preserving both updates.");
                }
                await CapturePage("notes.png");
                // The page's close button must hide the window while the tray icon stays.
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-window=close]').click()");
                await Task.Delay(120);
                if (Visible || !tray.Visible) { throw new InvalidOperationException("Close-to-tray failed."); }
                RestoreWindow();
                if (!Visible || !tray.Visible) { throw new InvalidOperationException("Tray restore did not preserve both the window and its tray icon."); }
                library.Preferences.AfterLaunch = "keep";
                library.Preferences.RestoreAfterExit = true;
                // Two short-lived shell processes stand in for a launch group: one exits after
                // about 200 ms and the other after about 1800 ms.
                string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                Process firstChild = Process.Start(new ProcessStartInfo(shell, "-NoProfile -NonInteractive -Command \"Start-Sleep -Milliseconds 200\"") { UseShellExecute = false, CreateNoWindow = true });
                Process lastChild = Process.Start(new ProcessStartInfo(shell, "-NoProfile -NonInteractive -Command \"Start-Sleep -Milliseconds 1800\"") { UseShellExecute = false, CreateNoWindow = true });
                processes["smoke-first"] = new HubTrackedGame(firstChild, null, null, null, 0, null, null);
                processes["smoke-last"] = new HubTrackedGame(lastChild, null, null, null, 0, null, null);
                // Marks a launch as in progress and clears the group-restored flag so that the
                // restore logic treats this as a new group.
                busy = true; restoredForGroup = false; HideToTray();
                // Waiting happens on a worker thread so the UI thread is not blocked; after the
                // first exit the window must stay hidden because one tracked process remains.
                await Task.Run(() => firstChild.WaitForExit(5000));
                ObserveProcesses();
                if (Visible) { throw new InvalidOperationException("The launcher restored before the launch group finished."); }
                await Task.Run(() => lastChild.WaitForExit(5000));
                ObserveProcesses();
                // Once both have exited and the busy flag is cleared, the window must come back
                // and the tracked set must be empty.
                busy = false; RestoreAfterGroupIfNeeded();
                if (!Visible || processes.Count != 0) { throw new InvalidOperationException("The launcher did not restore after all tracked processes exited."); }
                library.Preferences.AfterLaunch = "keep";
                PushState();
                await ShowPage("settings");
                await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-preferences-tab=launching]').click()");
                await Task.Delay(100);
                await CapturePage("tray-settings.png");
                await Execute("preferences", new JObject { ["name"] = "startWithWindows", ["value"] = true });
                await Execute("preferences", new JObject { ["name"] = "startMinimized", ["value"] = true });
                // Reloading from disk confirms both startup preferences were saved before the
                // defaults command resets them.
                HubPreferences reloaded = new HubLibrary(dataDirectory).Preferences;
                if (!reloaded.StartWithWindows || !reloaded.StartMinimized) { throw new InvalidOperationException("Startup preferences were not persisted."); }
                await Execute("defaults", new JObject());
                if (library.Preferences.StartWithWindows || library.Preferences.StartMinimized) { throw new InvalidOperationException("Global defaults did not reset startup preferences."); }
                // Page state taken through the page's inspect hook, stored in the result for
                // diagnosis.
                string dom = await browser.CoreWebView2.ExecuteScriptAsync("window.norrimex.inspect()");
                // The account checks run only when the environment variable is set to "1".
                if (Environment.GetEnvironmentVariable("NORRIMEX_ACCOUNT_SMOKE") == "1") { await HubAccountSmoke.Run(smokeDirectory); }
                if (!Visible || !tray.Visible) { throw new InvalidOperationException("The launcher window and tray icon must both be visible before Exit."); }
                Size active = Size;
                // The last item of the tray menu is used as Exit; afterwards the form must be
                // exiting, hidden and without a tray icon.
                tray.ContextMenuStrip.Items[tray.ContextMenuStrip.Items.Count - 1].PerformClick();
                if (!exiting || Visible || tray.Visible) { throw new InvalidOperationException("Tray Exit did not close the visible launcher directly."); }
                // Records the measurements and each passed check; it is written only after every
                // assertion above has succeeded.
                WriteSmoke("result.json", JsonConvert.SerializeObject(new { passed = true, sourceSelectionReloadedByRetry = true, dpiAwareness, deviceDpi = DeviceDpi, startupMinimized = startupLaunch, startupFirstPaintHadActivity = loading.FirstVisiblePaintHadActivity, startupAnimationVerified, startupAnimationMilliseconds, startupPaintedFrames = loading.PaintedFrames, persistentTray = true, trayExitFromVisibleWindow = true, textFixtureDiscoveryRejected = true, textFixtureRegistrationRejected = true, configurationPopupAndUnverifiedLaunchBlocked = true, dailyPatchNotes = true, startupPreferencesAndGlobalDefaults = true, seededMetadataEditRemovalPersistence = true, closeToTray = true, restoreAfterAllProcesses = true, initial = new { initial.Width, initial.Height }, final = new { active.Width, active.Height }, badgeBefore, badgeAfter, dom }, Formatting.Indented));
            } catch (Exception error) {
                // Any failure, whether an assertion or an unexpected exception, ends the run here
                // with the full exception text.
                WriteSmoke("error.txt", error.ToString());
            } finally {
                // Closes the form after success or failure unless something has already disposed
                // of it, as the sign-in gate path does.
                if (!IsDisposed) { exiting = true; Close(); }
            }
        }

        /// <summary>
        /// Saves a PNG preview of the current page into the smoke directory, replacing any earlier
        /// file with the same name.
        /// </summary>
        private async Task CapturePage(string name) {
            using (FileStream image = File.Create(Path.Combine(smokeDirectory, name))) { await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image); }
        }

        /// <summary>
        /// Polls the condition every 80 ms and throws with the given message once more than 8000 ms
        /// have passed; a condition that is already true returns without any delay.
        /// </summary>
        private async Task WaitUntil(Func<bool> condition, string failure) {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition()) { if (waited.ElapsedMilliseconds > 8000) { throw new InvalidOperationException(failure); } await Task.Delay(80); }
        }

        /// <summary>
        /// Every listed command must be refused with the exact sign-in message; any other exception
        /// escapes to RunSmoke's catch, and an accepted command throws the sentinel.
        /// </summary>
        private async Task RunSignInGateSmoke(int dpiAwareness) {
            foreach (string command in new[] { "page", "browse", "add", "discover", "preferences", "launch", "profileLaunch", "clientContent", "publisherPublish", "hubUpdate" }) {
                try { await Execute(command, new JObject()); throw new InvalidOperationException("Signed-out command was accepted: " + command); }
                catch (InvalidOperationException error) when (error.Message == "Log in or create an account before using the launcher.") { }
            }
            // The page builds a JSON string of five flags; each must be true, meaning the page is
            // marked as requiring sign-in, both account forms have width, navigation is inert and
            // the footer is collapsed.
            JObject gate = JObject.Parse(JsonConvert.DeserializeObject<string>(await browser.CoreWebView2.ExecuteScriptAsync(@"JSON.stringify({
                locked: document.querySelector('#norrimex-dark-clients').dataset.signIn === 'required',
                loginVisible: document.querySelector('[data-account-window=login]').getBoundingClientRect().width > 0,
                registerVisible: document.querySelector('[data-account-window=register]').getBoundingClientRect().width > 0,
                navInert: document.querySelector('.ml-nav').inert,
                footerHidden: document.querySelector('.ml-footer').getBoundingClientRect().width === 0
            })")));
            if (gate.Properties().Any(property => !(bool)property.Value)) { throw new InvalidOperationException("The native signed-out screen did not verify: " + gate); }
            await ShowPage("settings");
            // Attempts to reach Clients and its add form while signed out; the page should stay on
            // accounts and no client should be added.
            await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-nav=clients]').click(); document.querySelector('[data-add]').click();");
            await Task.Delay(100);
            string dom = await browser.CoreWebView2.ExecuteScriptAsync("window.norrimex.inspect()");
            if ((string)JObject.Parse(dom)["page"] != "accounts" || library.Clients.Count != 0) { throw new InvalidOperationException("Signed-out navigation escaped the gate."); }
            await CapturePage("sign-in.png");
            // Closes before the result is written, so RunSmoke's finally sees a disposed form and
            // does not close it again; nativeCommandsBlocked matches the ten commands tried above.
            exiting = true; Close();
            WriteSmoke("result.json", JsonConvert.SerializeObject(new { passed = true, signInRequired = true, nativeCommandsBlocked = 10, websiteLoginAcceptance = false, dpiAwareness, deviceDpi = DeviceDpi, startupFirstPaintHadActivity = loading.FirstVisiblePaintHadActivity, startupAnimationVerified, startupAnimationMilliseconds, startupPaintedFrames = loading.PaintedFrames, gate, dom }, Formatting.Indented));
        }

        /// <summary>
        /// Creates the smoke directory if needed and overwrites the named file.
        /// </summary>
        private void WriteSmoke(string name, string text) { Directory.CreateDirectory(smokeDirectory); File.WriteAllText(Path.Combine(smokeDirectory, name), text); }

        /// <summary>
        /// Does nothing while the library failed to load, during a smoke run or while exiting; the
        /// clients are copied to a list before the background search so it works from a fixed
        /// snapshot.
        /// </summary>
        private async Task RecoverFinishedClients() {
            if (library.LoadError != null || smokeDirectory != null || exiting) { return; }
            string[] stores = { Path.Combine(dataDirectory, "ClientCopies"), Path.Combine(dataDirectory, "ClientInstalls") };
            List<HubClient> registered = library.Clients.ToList();
            List<HubFinishedClients.Found> found;
            try {
                // Any failure of the search abandons recovery silently for this run.
                found = await Task.Run(() => HubFinishedClients.Find(stores, registered));
            } catch (Exception) {
                return;
            }
            List<string> names = new List<string>();
            bool scaling = false;
            foreach (HubFinishedClients.Found item in found) {
                // Stops part way if the form starts exiting or is disposed between awaited
                // additions.
                if (exiting || IsDisposed) { return; }
                try {
                    AddedClient added = await AddFinishedClient(item);
                    names.Add(added.Name);
                    scaling |= added.ScalingPending;
                } catch (InvalidOperationException) {
                    HubFinishedClients.Retire(item);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) { }
            }
            if (names.Count == 0) { return; }
            // With one name: "A was … is now in your client list"; with two: "A, B were … are now
            // …", with the scaling hint added when any added client still needs it.
            status = (names.Count == 1 ? names[0] + " was" : string.Join(", ", names) + " were") + " finished before the launcher last closed and " + (names.Count == 1 ? "is" : "are") + " now in your client list. Checking the files next…" + (scaling ? " Use Update to finish Windows scaling." : "");
            PushState();
        }

        private async Task<AddedClient> AddFinishedClient(HubFinishedClients.Found item) {
            // The parent is the registered, non-preview client whose id matches the copy source
            // and whose expansion matches; when none matches it is null.
            HubClient parent = library.Clients.FirstOrDefault(other => other.Id == item.CopyFrom && other.Expansion == item.Expansion && !other.DesktopPreview);
            HubClient client = library.AddValidated(item.Folder, item.Name, parent, item.Expansion, item.Identity);
            // The found entry is retired only after AddValidated succeeds, and the new client is
            // queued for a file check.
            HubFinishedClients.Retire(item);
            pendingClientChecks.Add(client.Id);
            string failure;
            // Scaling is pending only for downloaded vanilla clients whose scaling step reports
            // failure; the && chain means FinishVanillaScaling is not called for any other kind or
            // expansion.
            bool scaling = item.Kind == "download" && client.Expansion == "vanilla" && !HubClientInstaller.FinishVanillaScaling(client.Folder, out failure);
            if (item.Kind == "download" && item.Package != null) {
                string cache = payloadCacheDirectory, package = item.Package;
                string beside = HubClientInstaller.BesideArchiveRoot(client.Folder);
                try {
                    // Retires the download package from the payload cache and from the archive
                    // root beside the client folder, on a worker thread; IO and access errors are
                    // ignored so the client is still reported as added.
                    await Task.Run(() => {
                        accounts.RetireClientDownload(package, cache, false);
                        accounts.RetireClientDownload(package, beside, true);
                    });
                } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
            }
            return new AddedClient { Name = client.Name, ScalingPending = scaling };
        }

        private RendererCatalogue Renderers {
            // Created on first use and kept in the field, rooted in the payload cache and given
            // this assembly's version.
            get { return rendererCatalogue ?? (rendererCatalogue = new RendererCatalogue(Path.Combine(payloadCacheDirectory, "RendererCatalogue"), typeof(HubForm).Assembly.GetName().Version)); }
        }
    }
}
