/*
 * Boots the launcher from one executable: it checks the manifest bundled inside it against its
 * signature and an RSA public key, reuses or extracts the runtime in a cache folder, then starts
 * the hub executable with the same arguments. Main wraps everything so that any failure ends in a
 * dialog and exit code 1. Run keeps failStage pointed at the current phase, so its catch can
 * record where the failure happened. Passing exactly "--hub-smoke <dir>" puts the cache under that
 * folder, makes Run wait for the hub's exit code, and writes error.txt there instead of showing
 * dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using GarveNia;
using Norrimex.Updater;

namespace Norrimex.Entry
{
    internal static class Program
    {
        // Single-file host: the launcher payload rides in this assembly as an
        // embedded zip, verified against an embedded signed manifest, and is
        // extracted to a per-user runtime root.
        // Any exception escaping here would be a silent process death, so Main
        // shows a message and returns a nonzero exit code.
        [STAThread]
        private static int Main(string[] args)
        {
            // This runs before the try block, so a failure in SingleFile.Install can still be
            // marked on the trail.
            StartupTrail.Start(args, wrapper: true);
            try
            {
                SingleFile.Install();
                return Run(args);
            }
            catch (Exception)
            {
                StartupTrail.Mark("runtime-failed");
                // --hub-smoke is a test entry whose exit code is the product
                // signal; it must show no message.
                if (args.Length != 2 || args[0] != "--hub-smoke")
                {
                    MessageBox.Show("The launcher could not start. Local diagnostics: %LOCALAPPDATA%\\Norrimex\\Launcher\\Startup", "GarveNia");
                }
                return 1;
            }
        }

        /// <summary>
        /// NoInlining keeps Run a separate method, so it is compiled only when first called, after
        /// SingleFile.Install has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            // Smoke mode needs exactly two arguments. For example, "--hub-smoke out" resolves out
            // against the current directory, while "--hub-smoke" alone falls back to normal mode.
            string smokeDirectory = args.Length == 2 && args[0] == "--hub-smoke"
                ? Path.GetFullPath(args[1])
                : null;
            // Each phase updates this before it starts, so the catch block marks and reports the
            // phase that threw.
            string failStage = "bundle-verification-failed";
            try
            {
                StartupTrail.Mark("bundle-verifying");
                byte[] embeddedManifest = SingleFile.Read("channel.json");
                // The signature resource is base64 text, and Trim drops surrounding whitespace
                // such as a trailing newline. Malformed text throws here and is reported as a
                // verification failure.
                byte[] embeddedSignature = Convert.FromBase64String(
                    Encoding.ASCII.GetString(SingleFile.Read("channel.sig")).Trim());
                HubPackageRelease embedded;
                string embeddedRejection;
                // On rejection, the reason from TryVerify is added to the exception message.
                if (!HubPackageRelease.TryVerify(embeddedManifest, embeddedSignature,
                    "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                    ReleaseChannel.Origins, out embedded,
                    out embeddedRejection))
                {
                    throw new IOException("The bundled launcher could not be verified. " + embeddedRejection);
                }
                StartupTrail.Mark("bundle-verified");
                failStage = "bundle-extraction-failed";
                StartupTrail.Mark("bundle-checking-cache");
                string cacheDir = smokeDirectory == null
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Norrimex", "Launcher", "Runtime")
                    : Path.Combine(smokeDirectory, "portable-runtime");
                // Only the payload callback sets this, so it stays false when HubPortable.Install
                // is satisfied by the cache.
                bool extracted = false;
                // Open the entry lazily: the cached runtime path (the healthy
                // steady state) never reads the payload, so a damaged bundle
                // must not fail a boot whose cache still holds.
                string hubExe = HubPortable.Install(cacheDir, embedded, () =>
                {
                    extracted = true;
                    StartupTrail.Mark("bundle-extracting");
                    return typeof(Program).Assembly.GetManifestResourceStream("launcher.zip");
                });
                if (!extracted)
                {
                    StartupTrail.Mark("runtime-cache-verified");
                }
                failStage = "runtime-start-failed";
                StartupTrail.Mark("runtime-starting");
                // Every original argument, including the smoke pair, is quoted one by one and
                // forwarded to the hub.
                var startInfo = new ProcessStartInfo(
                    hubExe,
                    string.Join(" ", Array.ConvertAll(args, HubRuntime.Quote)))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(hubExe)
                };
                StartupTrail.Pass(startInfo);
                // In normal mode, the using block releases only this process handle and returns 0
                // without waiting for the hub.
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        throw new IOException("The launcher could not start.");
                    }
                    if (smokeDirectory != null)
                    {
                        // Smoke runs pass the hub's own exit code back as this process's result.
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                }
                return 0;
            }
            catch (Exception exception)
            {
                StartupTrail.Mark(failStage);
                // Smoke mode records the full exception text in a file and shows no dialog.
                if (smokeDirectory != null)
                {
                    Directory.CreateDirectory(smokeDirectory);
                    File.WriteAllText(Path.Combine(smokeDirectory, "error.txt"), exception.ToString());
                }
                else
                {
                    StartupRecovery.Fatal("The launcher could not open.\n\n" + exception.Message,
                        failStage, null);
                }
                // Main's catch never sees this failure, so no second message appears.
                return 1;
            }
        }
    }
}
