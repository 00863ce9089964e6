/*
 * Drives a child process through line-based JSON on stdin and stdout: it sends "ready", reads
 * until both a state message and the reply with id "1" arrive, checks that the state is signed out
 * and the reply has no error, then asks the window to close and expects exit code zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveNia.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ReadyBringsSignedOutStateAndClosingEndsWithZero()
        {
            string home = Launcher.NewHome();
            using (Process window = Launcher.Start(home))
            {
                window.StandardInput.WriteLine("{\"id\":\"1\",\"command\":\"ready\",\"args\":{}}");
                window.StandardInput.Flush();
                JObject state = null, reply = null;
                var clock = Stopwatch.StartNew();
                // The clock is checked only between lines, so a blocking ReadLine can wait past 90
                // seconds.
                while ((state == null || reply == null) && clock.Elapsed < TimeSpan.FromSeconds(90))
                {
                    string line = window.StandardOutput.ReadLine();
                    // A null line means the output stream has closed, so the loop stops and the
                    // asserts report what is missing.
                    if (line == null) break;
                    // Output lines that don't start with a brace are skipped before JSON parsing.
                    if (!line.StartsWith("{")) continue;
                    JObject message = JObject.Parse(line);
                    if ((string)message["type"] == "state") state = (JObject)message["state"];
                    if ((string)message["type"] == "reply" && (string)message["id"] == "1") reply = message;
                }
                Assert.NotNull(state);
                Assert.False((bool)state["signedIn"]);
                Assert.NotNull(reply);
                Assert.Null((string)reply["error"]);

                window.StandardInput.WriteLine("{\"id\":\"2\",\"command\":\"window\",\"args\":{\"action\":\"close\"}}");
                window.StandardInput.Flush();
                Assert.True(window.WaitForExit(60000));
                Assert.Equal(0, window.ExitCode);
            }
            // A failed Assert throws before this line, so the home directory is left behind.
            Directory.Delete(home, true);
        }
    }
}
