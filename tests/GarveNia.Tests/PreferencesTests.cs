/*
 * Runs the launcher twice against one home to show that preferences survive a restart. The first
 * run signs in and sets window size, Windows startup, start minimized and close-to-tray. It then
 * checks the Run registry value and the offline update and notes states, opens the settings
 * folder, and closes; with close-to-tray off the process exits. The second run starts with
 * --startup and a diagnostics variable, reads back the saved preferences and confirms it opened
 * hidden to the tray. It then restores defaults and shows that closing now only hides the window.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static GarveNia.Tests.SignInTests;

namespace GarveNia.Tests
{
    public class PreferencesTests
    {
        [Fact]
        public void PreferencesPersistAndWindowsStartupOpensHiddenToTheTray()
        {
            string home = Launcher.NewHome();
            string settings = Path.Combine(home, ".config", "Norrimex", "Launcher", "settings");
            using (var website = new Website())
            {
                website.PointAt(home);
                using (Process window = Launcher.Start(home))
                {
                    BlockingCollection<JObject> states = States(window);
                    Post(window, "1", "ready");
                    Post(window, "2", "connect");
                    // Sign-in works by the website approving the device code from the first state
                    // that carries one.
                    website.Send("approve " + (string)Next(states, s => s["device"]?.Type == JTokenType.Object)["device"]["userCode"]);
                    Next(states, s => (bool)s["signedIn"]);

                    Post(window, "3", "preferences", new JObject { ["name"] = "windowSize", ["value"] = "large" });
                    Post(window, "4", "preferences", new JObject { ["name"] = "startWithWindows", ["value"] = true });
                    Post(window, "5", "preferences", new JObject { ["name"] = "startMinimized", ["value"] = true });
                    Post(window, "6", "preferences", new JObject { ["name"] = "closeToTray", ["value"] = false });
                    // The test waits for the last preference posted before reading the Run value.
                    Next(states, s => !(bool)s["preferences"]["closeToTray"]);
                    // Windows startup is the current user's Run value, in Mono's emulated registry.
                    string run = File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml"));
                    // The registry file holds the quoted executable path, XML-escaped, followed by
                    // the --startup argument.
                    Assert.Contains("GarveNia.exe&quot; --startup", run);

                    Post(window, "7", "page", new JObject { ["page"] = "notes", ["expansion"] = "vanilla" });
                    Next(states, s => (string)s["screenPage"] == "notes");
                    Post(window, "8", "hubCheck");
                    // Neither the release host nor the realm board can be reached here.
                    JObject state = Next(states, s => (string)s["hubUpdate"]["state"] == "unavailable" && ((string)s["notesStatus"]).StartsWith("Patch notes could not be loaded."));
                    Assert.Equal("Launcher updates are unavailable right now. Your current launcher still works.", (string)state["hubUpdate"]["summary"]);
                    Assert.Equal("unavailable", (string)state["realms"]["vanilla"]["source"]);
                    Assert.False((bool)state["unread"]);

                    Post(window, "9", "openSettingsFolder");
                    Post(window, "10", "window", new JObject { ["action"] = "close" });
                    // With close-to-tray off, a close request ends the process; up to 60 s is
                    // allowed.
                    Assert.True(window.WaitForExit(60000));
                    // After openSettingsFolder, the settings folder's path must appear in
                    // opened.txt under home.
                    Assert.Contains(settings, File.ReadAllText(Path.Combine(home, "opened.txt")));
                }

                // A started process inherits this process's environment, so the next launcher
                // writes the startup diagnostic; the finally clears the variable for later tests.
                Environment.SetEnvironmentVariable("NORRIMEX_STARTUP_DIAGNOSTICS", "1");
                try
                {
                    using (Process window = Launcher.Start(home, "--startup"))
                    {
                        BlockingCollection<JObject> states = States(window);
                        Post(window, "1", "ready");
                        // The first state after ready already carries the preferences saved by the
                        // first run.
                        JObject preferences = (JObject)Next(states, s => true)["preferences"];
                        Assert.Equal("large", (string)preferences["windowSize"]);
                        Assert.True((bool)preferences["startWithWindows"]);
                        string diagnostic = Path.Combine(settings, "startup-diagnostic.json");
                        // Polls every 200 ms, for up to 90 s, until the diagnostic file exists.
                        for (var clock = Stopwatch.StartNew(); !File.Exists(diagnostic) && clock.Elapsed < TimeSpan.FromSeconds(90); ) System.Threading.Thread.Sleep(200);
                        Assert.True((bool)JObject.Parse(File.ReadAllText(diagnostic))["startupHiddenToTray"]);

                        // Defaults turn Windows startup off again, which removes the Run value.
                        Post(window, "2", "connect");
                        website.Send("approve " + (string)Next(states, s => s["device"]?.Type == JTokenType.Object)["device"]["userCode"]);
                        Next(states, s => (bool)s["signedIn"]);
                        Post(window, "3", "defaults");
                        // Waits for the state where startWithWindows is off, then checks the other
                        // defaults in that same state.
                        preferences = (JObject)Next(states, s => !(bool)s["preferences"]["startWithWindows"])["preferences"];
                        Assert.Equal("standard", (string)preferences["windowSize"]);
                        Assert.DoesNotContain("--startup", File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
                        // Signed in with the default close-to-tray, closing hides the window and the
                        // launcher keeps running.
                        Post(window, "4", "window", new JObject { ["action"] = "close" });
                        // Still running after 5 s shows the window only hid.
                        Assert.False(window.WaitForExit(5000));
                        window.Kill();
                        window.WaitForExit();
                    }
                }
                finally { Environment.SetEnvironmentVariable("NORRIMEX_STARTUP_DIAGNOSTICS", null); }
            }
            // Removing the home also removes the registry values written under it.
            Directory.Delete(home, true);
        }
    }
}
