namespace GarveNia;
using System;
using System.Collections.Generic;
using System.Linq;
using Norrimex.Updater;

internal static partial class HubContentOptions
{
    private static readonly string[] InverseWeapons={"thunderfury","sulfuras"};
    /// <summary>
    /// The option ids a stored profile stands for; the reverse of ProfileFor. Null and "original"
    /// give no parts, except an inverse weapon, which is chosen while its classic part is left
    /// out. A profile that does not split into known parts is one whole variant, as ProfileFor
    /// stores it.
    /// </summary>
    internal static string[] Components(string? profile,ValidatedGraphicsRelease? graphics)
    {
        string[] parts;
        try{parts=ModularGraphics.Components(profile);}catch(InvalidOperationException){parts=new[]{profile!};}
        var result=parts.Where(part=>!(part==OriginalThunderfury&&UsesInverseWeapon(graphics,"thunderfury"))&&!(part==OriginalSulfuras&&UsesInverseWeapon(graphics,"sulfuras"))).ToList();
        if(UsesInverseWeapon(graphics,"thunderfury")&&!parts.Contains(OriginalThunderfury))result.Add("thunderfury");
        if(UsesInverseWeapon(graphics,"sulfuras")&&!parts.Contains(OriginalSulfuras))result.Add("sulfuras");
        return result.ToArray();
    }
    /// <summary>
    /// The visual options of the client's checked release, what is chosen and what is installed.
    /// Null until a check has read a signed release for the instance the library holds.
    /// </summary>
    internal static object? GraphicsSummary(HubClient client,string root,HubLibrary library)
    {
        if(client==null||library.Find(client.Id)!=client||client.Graphics==null)return null;
        var graphics=client.Graphics;
        // Installed parts are known only once the applied profile was verified.
        string[]? installed=client.GraphicsVerified?Components(client.AppliedGraphicsProfile,graphics):null;
        // Character models need 4x skin rendering in this folder before they can be used.
        CharacterModelSupport.IsReady(root,client.GraphicsEditProfile,out var modelsDetail);
        return new
        {
            profile=client.GraphicsEditProfile??"original",
            applied=client.GraphicsVerified?client.AppliedGraphicsProfile??"original":null,
            chosen=Components(client.GraphicsEditProfile,graphics),
            installed,
            withdrawn=Withdrawn(client,out _),
            pending=client.GraphicsPending,
            modular=graphics.Modular!=null,
            options=graphics.Variants.Select(variant=>new{id=variant.Id,label=variant.Label,description=variant.Description,author=variant.Author,source=variant.SourceUrl}).ToArray(),
            // These weapons are chosen by leaving their classic variant out of the profile.
            inverseWeapons=InverseWeapons.Where(id=>UsesInverseWeapon(graphics,id)).ToArray(),
            modelsDetail
        };
    }
    /// <summary>
    /// The character-resolution setting of a registered Vanilla client, in the same shape the
    /// skins-only refresh returns.
    /// </summary>
    internal static CharacterSkinSettingStatus? CharacterSkinSummary(HubClient client,string root,HubLibrary library)
    {
        if(client==null||library.Find(client.Id)!=client||client.Expansion!="vanilla"||client.DesktopPreview)return null;
        return CharacterSkinSettings.Inspect(root);
    }
    /// <summary>
    /// An older external water archive and the actions the externalGraphics commands would take
    /// on it. Null when there is nothing to review.
    /// </summary>
    internal static object? ExternalGraphicsReview(HubLibrary library,HubClient client,string root)
    {
        // Only a regular Vanilla client qualifies, as ReconcileExternalGraphicsAsync requires.
        if(client==null||library.Find(client.Id)!=client||client.Expansion!="vanilla"||client.DesktopPreview)return null;
        var status=new ExternalGraphicsArchives().Inspect(root);
        if(status.State==ExternalGraphicsArchiveState.None)return null;
        return new
        {
            state=status.State.ToString(),
            message=status.Message,
            // Retiring needs a launchable client with no pending configuration; restore and
            // recover do not.
            canRetire=status.CanMigrate&&client.CanLaunch&&!client.ConfigurationPending,
            canRestore=status.State==ExternalGraphicsArchiveState.Preserved,
            canRecover=status.State==ExternalGraphicsArchiveState.RecoveryRequired
        };
    }
}
