/*
 * Turns a client's visual-option choices into one hyphen-joined graphics profile string, and
 * guards every change to that profile. ProfileFor puts the chosen components in a fixed order.
 * GraphicsProfile checks a single add or remove against the client's loaded release and edit
 * profile, then calls ProfileFor. Choose sends graphics, executable-tweak and auto-login requests
 * to the library. Withdrawn, RemoveWithdrawn and Restore drop components the release no longer
 * offers and keep a snapshot for rollback, while RequireReviewedSelection refuses an apply if the
 * client changed after the user reviewed it.
 */
namespace GarveNia;
using System;
using System.Collections.Generic;
using System.Linq;
using Norrimex.Updater;

internal static partial class HubContentOptions
{
    internal const string CombinedProfile="water-druid-forms";
    /// <summary>
    /// Classic weapon parts are never chosen directly; ProfileFor adds them itself when a release
    /// expresses a weapon inversely.
    /// </summary>
    internal const string OriginalThunderfury="tf-classic";
    internal const string OriginalSulfuras="sf-classic";
    /// <summary>
    /// Water and druid colours always come first in a built profile; the other parts follow in this
    /// order, so choices sky and water give water-sky.
    /// </summary>
    private static readonly string[] ProfileParts={"water","druid-forms","druid-white","druid-black","druid-purple","druid-grey","tf-classic","sf-classic","thunderfury","sulfuras","ashbringer","characters","scenery","gathering","sky","fog","nights-soft","nights","lava","slime"};
    private static readonly string[] NormalOptions=ProfileParts.Where(part=>part!="tf-classic"&&part!="sf-classic").ToArray();
    private static bool HasOriginal(ValidatedGraphicsRelease? graphics,string id)=>graphics!=null&&graphics.Variants.Any(variant=>variant.Id==id);
    /// <summary>
    /// True only for thunderfury or sulfuras, when the release lacks stock weapon defaults and
    /// offers the classic part but not the named one. In that case the weapon is shown by leaving
    /// its classic part out, and not choosing it adds the classic part.
    /// </summary>
    private static bool UsesInverseWeapon(ValidatedGraphicsRelease? graphics,string id)
    {
        var original=id=="thunderfury"?OriginalThunderfury:id=="sulfuras"?OriginalSulfuras:null;
        return original!=null&&graphics!=null&&!graphics.StockWeaponDefaults&&HasOriginal(graphics,original)&&!HasOriginal(graphics,id);
    }
    /// <summary>
    /// Builds water, then the one druid colour, then any inverse classic parts, then the remaining
    /// chosen options. Returns null when nothing is chosen. Example: with thunderfury inverse,
    /// choices {sky} give tf-classic-sky, while {sky, thunderfury} give sky.
    /// </summary>
    internal static string? ProfileFor(IEnumerable<string> components,ValidatedGraphicsRelease? graphics)
    {
        var choices=new HashSet<string>(components,StringComparer.Ordinal);var profile=new List<string>();
        if(choices.Contains("water"))profile.Add("water");
        var druid=ModularGraphics.DruidColours.Where(choices.Contains).ToArray();
        // Druid colours and night presets are each exclusive groups; more than one from either
        // group throws rather than picking one.
        if(druid.Length>1)throw new InvalidOperationException("Choose one druid form colour at a time.");
        if(ModularGraphics.NightPresets.Count(choices.Contains)>1)throw new InvalidOperationException("Choose one night lighting preset at a time.");
        profile.AddRange(druid);
        if(UsesInverseWeapon(graphics,"thunderfury")&&!choices.Contains("thunderfury"))profile.Add(OriginalThunderfury);
        if(UsesInverseWeapon(graphics,"sulfuras")&&!choices.Contains("sulfuras"))profile.Add(OriginalSulfuras);
        profile.AddRange(NormalOptions.Where(part=>part!="water"&&!ModularGraphics.DruidColours.Contains(part)).Where(choices.Contains).Where(part=>!UsesInverseWeapon(graphics,part)));
        // A choice outside the known parts, such as CombinedProfile or a classic part, cannot be
        // combined: on its own it is returned unchanged, and alongside others it throws.
        if(choices.Except(NormalOptions.Concat(new[]{"thunderfury","sulfuras"})).Any())
        {
            if(choices.Count==1)return choices.Single();
            throw new InvalidOperationException("These visual options are not available together. Your existing choices were kept.");
        }
        return profile.Count==0?null:string.Join("-",profile);
    }
    /// <summary>
    /// Returns the edit profile that results from adding (install) or removing option, or throws
    /// with a message for the user.
    /// </summary>
    internal static string? GraphicsProfile(HubClient client,string option,bool install)
    {
        if(client.Graphics==null)throw new InvalidOperationException("Check this client's visual options first.");
        var selected=client.GraphicsEditProfile;
        // Removing an option the release no longer offers takes this separate path, so that a
        // profile holding withdrawn parts can still be reduced.
        if(!install&&!HasOriginal(client.Graphics,option)&&selected!=null)
        {
            string[]? selectedComponents=null;
            if(client.Graphics.Modular!=null)
            {
                // A profile that cannot be split into components is treated as one whole variant
                // id.
                try{selectedComponents=ModularGraphics.Components(selected);}catch(InvalidOperationException){}
            }
            // Removing a whole unsplit variant returns the client to original visuals.
            if(selectedComponents==null&&option==selected)return null;
            if(selectedComponents!=null)
            {
                var kept=selectedComponents.Where(id=>HasOriginal(client.Graphics,id)).ToArray();
                var withdrawn=selectedComponents.Except(kept).ToArray();
                // Removing the whole profile, or its only withdrawn part, keeps just the parts
                // still offered. For example, selected water-sky with sky withdrawn: removing sky
                // gives water, or null if water is gone too.
                if(withdrawn.Length!=0&&(option==selected||withdrawn.Length==1&&withdrawn[0]==option))return kept.Length==0?null:string.Join("-",kept);
                // With several withdrawn parts, removing only one of them is refused; the whole
                // profile must be removed instead.
                if(withdrawn.Length>1&&withdrawn.Contains(option))throw new InvalidOperationException("Choose Remove for the unavailable options together.");
            }
        }
        // Rejects an empty option, the classic parts, and unknown ids that contain a hyphen. An
        // unknown id without a hyphen goes on to the availability check below.
        if(string.IsNullOrEmpty(option)||option==OriginalThunderfury||option==OriginalSulfuras||!ProfileParts.Contains(option)&&option!="thunderfury"&&option!="sulfuras"&&option.Contains("-"))throw new InvalidOperationException("Choose a visual option from this client.");
        var choices=new HashSet<string>(Components(selected,client.Graphics),StringComparer.Ordinal);
        // Installing needs an offered option or an inverse weapon; removing also accepts an option
        // already present in the current choices.
        if(!(HasOriginal(client.Graphics,option)||UsesInverseWeapon(client.Graphics,option))&&(install||!choices.Contains(option)))throw new InvalidOperationException("This visual option is no longer available.");
        // Installing a druid colour or night preset replaces any other member of its group, so
        // ProfileFor's one-per-group check does not fire.
        if(install&&ModularGraphics.DruidColours.Contains(option))choices.ExceptWith(ModularGraphics.DruidColours);
        if(install&&ModularGraphics.NightPresets.Contains(option))choices.ExceptWith(ModularGraphics.NightPresets);
        if(install)choices.Add(option); else choices.Remove(option);
        var result=ProfileFor(choices,client.Graphics);
        // A release without modular data offers only fixed variants, so the combined result must
        // match one variant id exactly.
        if(result!=null&&client.Graphics.Modular==null&&!client.Graphics.Variants.Any(variant=>variant.Id==result))throw new InvalidOperationException("These visual options are not available together. Your existing choices were kept.");
        return result;
    }
    /// <summary>
    /// Splits the edit profile into still-offered parts (kept) and returns the rest. It returns
    /// empty, with kept null, unless the release is modular, online and has no hidden options, and
    /// the client is vanilla with an edit profile that parses.
    /// </summary>
    private static string[] Withdrawn(HubClient client,out string[]? kept)
    {
        kept=null;
        if(client?.Graphics?.Modular==null||!client.GraphicsOnline||client.Graphics.HiddenOptions!=0||client.Expansion!="vanilla"||client.GraphicsEditProfile==null)return Array.Empty<string>();
        string[] present;try{present=ModularGraphics.Components(client.GraphicsEditProfile);}catch(InvalidOperationException){return Array.Empty<string>();}
        kept=present.Where(id=>HasOriginal(client.Graphics,id)).ToArray();return present.Except(kept).ToArray();
    }
    internal static bool HasWithdrawn(HubClient client)=>Withdrawn(client,out _).Length>0;
    internal sealed class GraphicsPreference
    {
        internal string? Profile;internal string? Baseline;internal bool ExplicitOriginal;internal bool Pending;internal bool ConfigurationPending;
    }
    /// <summary>
    /// Snapshots the graphics preference, then sets the profile to only the still-offered parts, or
    /// null if none are left; the snapshot is meant for Restore. Returns null without changing
    /// anything for a client object that is not the library's current one, a running client, or
    /// nothing withdrawn.
    /// </summary>
    internal static GraphicsPreference? RemoveWithdrawn(HubLibrary library,HubClient client)
    {
        if(client==null||library.Find(client.Id)!=client||client.State=="running")return null;
        var withdrawn=Withdrawn(client,out var kept);if(withdrawn.Length==0)return null;
        var before=new GraphicsPreference{Profile=client.GraphicsProfile,Baseline=client.PendingGraphicsBaseline,ExplicitOriginal=client.ExplicitOriginalGraphics,Pending=client.GraphicsPending,ConfigurationPending=client.ConfigurationPending};
        library.SetGraphicsProfile(client.Id,kept!.Length==0?null:string.Join("-",kept));
        return before;
    }
    /// <summary>
    /// Puts back every field captured by RemoveWithdrawn. Does nothing if there is no snapshot or
    /// the client object is no longer the registered one.
    /// </summary>
    internal static void Restore(HubLibrary library,HubClient client,GraphicsPreference? before)
    {
        if(before==null||client==null||library.Find(client.Id)!=client)return;
        library.RestoreGraphicsPreference(client.Id,before.Profile,before.ExplicitOriginal,before.Baseline,before.Pending,before.ConfigurationPending);
    }
    internal static void RestoreOriginal(HubLibrary library,HubClient client,string? previous,string releaseHash)
    {
        // Each condition must still match what the caller saw: no release loaded, previous equal
        // to the recorded withdrawn profile, and the same well-formed SHA-256 release hash.
        if(client==null||library.Find(client.Id)!=client||client.Expansion!="vanilla"||client.State=="running"||client.Graphics!=null||string.IsNullOrEmpty(previous)||client.WithdrawnGraphicsProfile!=previous||!Hashing.IsWellFormedSha256(releaseHash)||client.GraphicsReleaseHash!=releaseHash)
            throw new InvalidOperationException("Check this client again before restoring Original visuals.");
        library.SetGraphicsProfile(client.Id,null,previous);
    }
    internal static void ApplySelection(HubLibrary library,HubClient client,string releaseHash,string? startingProfile,string? baseline,string? applied,string target)
    {
        RequireReviewedSelection(library,client,releaseHash,startingProfile,baseline,applied,target);
        library.SetGraphicsProfile(client.Id,target);
    }
    /// <summary>
    /// Compares the values shown at review with the client as it is now. A null edit profile counts
    /// as original. applied must be the applied profile, or original, when the client is verified,
    /// but null when it is not. Any mismatch throws, and so does an empty target or one equal to
    /// the starting profile.
    /// </summary>
    internal static void RequireReviewedSelection(HubLibrary library,HubClient client,string releaseHash,string? startingProfile,string? baseline,string? applied,string target)
    {
        if(client==null||library.Find(client.Id)!=client||client.Expansion!="vanilla"||client.State=="running"||client.Graphics==null||!Hashing.IsWellFormedSha256(releaseHash)||releaseHash!=client.GraphicsReleaseHash||
            startingProfile!=(client.GraphicsEditProfile??"original")||baseline!=client.PendingGraphicsBaseline||(client.GraphicsVerified?client.AppliedGraphicsProfile??"original":null)!=applied)
            throw new InvalidOperationException("The client or its visual options changed. Review your choices again.");
        if(string.IsNullOrEmpty(target)||target==startingProfile)throw new InvalidOperationException("Choose a visual change before applying.");
    }
    private static IReadOnlyList<string> OptionGroup(string option)=>ModularGraphics.DruidColours.Contains(option)?ModularGraphics.DruidColours:ModularGraphics.NightPresets.Contains(option)?ModularGraphics.NightPresets:new[]{option};
    internal static void Choose(HubLibrary library,HubClient client,string kind,string option,bool install)
    {
        if(client==null||library.Find(client.Id)!=client)throw new InvalidOperationException("Choose a registered client.");
        if(client.State=="running")throw new InvalidOperationException("Close this client's game window before changing its options.");
        switch(kind)
        {
            case "executable":
                if(!client.TweaksAvailable)throw new InvalidOperationException(client.TweakReason);
                if(!HubExecutableTweaks.Options.Any(item=>item.Id==option))throw new InvalidOperationException("Choose a game option from this client.");
                // A null or empty supported list places no limit on installs, and removals are
                // never limited here.
                if(install&&client.SupportedTweaks!=null&&client.SupportedTweaks.Count!=0&&!client.SupportedTweaks.Contains(option))throw new InvalidOperationException("This option arrives with a later game update.");
                // Starts from the pending optional tweaks when they are set, otherwise from the
                // applied ones.
                var selected=new HashSet<string>(client.OptionalTweaks??client.AppliedTweaks,StringComparer.Ordinal);
                if(install)selected.Add(option);else selected.Remove(option);
                library.SetOptionalTweaks(client.Id,selected);
                break;
            case "graphics":library.SetGraphicsProfile(client.Id,GraphicsProfile(client,option,install));break;
            // Only auto-login is accepted here; install turns it on and removal turns it off.
            case "login":if(option!="auto-login")throw new InvalidOperationException("Choose a game option from this client.");library.SetAutoLogin(client.Id,install);break;
            default:throw new InvalidOperationException("Choose a supported content option.");
        }
    }
}
