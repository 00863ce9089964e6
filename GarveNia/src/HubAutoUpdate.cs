using System;
using Norrimex.Updater;

namespace GarveNia
{
    // A release is not installed automatically while the game or a client action
    // owns the launcher.
    static class HubAutoUpdate
    {
        internal enum Decision { No, Install, WaitForWindow }
        internal static Decision Decide(HubUpdateView view, bool checkOnOpen, bool alreadyTried,
                                        bool launcherIdle, bool gameRunning,
                                        bool hiddenAtWindowsStart, bool smoke)
        {
            // A self-test launch or an already-decided launch moves on without
            // installing, as does a turned-off setting, no offered update, or one
            // that already failed.
            if (smoke || alreadyTried || !checkOnOpen || !Newer(view))
                return Decision.No;
            // The game owns the launcher while it runs.
            if (gameRunning || !launcherIdle)
                return Decision.No;
            // A launch hidden at Windows start defers the install until the window is shown.
            return hiddenAtWindowsStart ? Decision.WaitForWindow : Decision.Install;
        }
        internal static bool Newer(HubUpdateView view)
        {
            if (view == null || !view.CanUpdate || view.State != "available" || view.FailedBefore)
                return false;
            // Versions that do not parse never count as newer. The comparison is numeric, so
            // 1.10.0 is newer than 1.9.0.
            return Version.TryParse(view.Version ?? "", out var installed) &&
                   Version.TryParse(view.AvailableVersion ?? "", out var offered) &&
                   offered > installed;
        }
    }
}
