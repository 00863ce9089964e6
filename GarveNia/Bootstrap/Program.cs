using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using GarveNia;
using Norrimex.Updater;

namespace Norrimex.Bootstrap
{
    /// <summary>
    /// The launcher's restart helper, started as "NorrimexBootstrap.exe --hub-runtime HANDOFF" with
    /// the session token in NORRIMEX_HUB_UPDATE_TOKEN (HubRuntimeUpdate.HelperStart). It waits for
    /// the old launcher to close, starts the new one and commits or rolls back the update.
    /// </summary>
    internal static class Program
    {
        // EX_USAGE, as GarveNia.exe answers a wrong command line.
        private const int UsageExitCode = 64;

        private static int Main(string[] args)
        {
            SingleFile.Install();
            return Run(args);
        }

        /// <summary>
        /// Not inlined, so its types resolve only after SingleFile.Install has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            if (args.Length != 2 || args[0] != HubRuntime.BootstrapArgument) return UsageExitCode;
            // Its own path, not the process image: under Mono the image is the runtime itself.
            return HubRuntimeBootstrap.Run(args[1], Environment.GetEnvironmentVariable(HubRuntime.TokenVariable),
                Assembly.GetEntryAssembly().Location, ReleaseChannel.PublicKeyXml, ReleaseChannel.Origins);
        }
    }
}
