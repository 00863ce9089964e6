using System;
using System.Collections.Generic;
using System.IO;
using Norrimex.Updater;
namespace GarveNia {
// Auto-login remains installed; this prefix records only its off preference.
internal static class HubClientLoginMode {
    internal const string Prefix="~norrimex-manual~ ";
    internal const int Limit=3564;
    internal const string DisabledReason="Install Auto-login and saved accounts under Content > Game options to use a launch profile.";
    internal static bool IsDisabled(string value) {
        return value!=null && value.StartsWith(Prefix, StringComparison.Ordinal);
    }
    // False means the saved-account setting itself could not be read,
    // so opening the manager has nothing safe to display.
    internal static bool TryRead(string root,out bool enabled) {
        // Reports enabled even when the setting cannot be read, so callers must check the return
        // value.
        enabled=true;
        string current; bool exists;
        if(!GameConfig.TryRead(root,"accountName",out current,out exists)) return false;
        enabled=!IsDisabled(current);
        return true;
    }
    internal static string Change(string original,bool enabled) {
        string current=original ?? "";
        if(IsDisabled(current)) {
            // The escaped copy never holds ';', so the first one after the prefix ends it and the
            // rest is the original value.
            int separator=current.IndexOf(';', Prefix.Length);
            // Preserve every byte of an unparseable prior preference.
            if(separator<0)
                throw new InvalidDataException("The client's login preference cannot be read safely. Its saved settings were left alone.");
            // Disabling twice leaves the value unchanged.
            if(!enabled) return current;
            return current.Substring(separator + 1);
        }
        if(enabled) return current;
        // Keep the credential-shaped value; UI and status never show it.
        string escaped=current.IndexOf(';')<0 && current.IndexOf(' ')<0 ? current : "";
        escaped=escaped.Replace("~", "~t");
        // For "alice" this stores "~norrimex-manual~ alice;alice", and re-enabling yields "alice".
        string preserved=Prefix + escaped + ";" + current;
        if(preserved.Length>Limit)
            throw new InvalidDataException("The saved-account list has no room for this preference. Remove an unused saved account first; nothing was changed.");
        return preserved;
    }
    // The caller has validated the profile against the installed version.
    internal static void Apply(string root,bool enabled,ValidatedProfileLogin profile,Version version) {
        if(!ProfileLoginReview.SupportsLoginMode(profile, version))
            throw new InvalidOperationException("This client needs the new Norrimex login-screen update before changing auto-login.");
        string process;
        if(GameProcess.IsRunningFrom(root,out process))
            throw new IOException("Close this client's game window before changing auto-login.");
        string current; bool exists;
        if(!GameConfig.TryRead(root,"accountName",out current,out exists))
            throw new IOException("The client's login settings could not be read. They were left alone.");
        string value=Change(current,enabled);
        // Change turns null into "", so compare against the same; an unchanged value skips the
        // write.
        if(value==(current ?? "")) return;
        string message;
        var changes=new Dictionary<string,string>(StringComparer.Ordinal)
            {{"accountName",value}};
        if(!GameConfig.Apply(root,changes,out message))
            throw new IOException(message);
    }
}
}
