/*
 * Moves a client from the CCP add-on to Norrimex Control Panel. IsPending reports whether the old
 * add-on folder, or any uncopied CCP.lua or CCP.lua.bak under WTF/Account, still remains. Apply
 * needs the new add-on's folder and files to be present. It copies each settings file beside
 * itself under the new name without overwriting and checks the copy by SHA-256, then moves the old
 * folder into a uniquely named backup under the install lock directory. The returned MovedLegacy
 * can move that folder back, and every path is checked through FileSystemGuard before use.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Threading;using Norrimex.Updater;namespace GarveNia;internal static class HubControlPanelMigration{private const string NewName="NorrimexControlPanel";private const int MaximumDirectories=4096;private const int MaximumSettingsFiles=1024;private const long MaximumSettingsBytes=64L*1048576L;
internal static bool IsPending(string root,CancellationToken cancel){if(Directory.Exists(Resolve(root,"Interface/AddOns/CCP")))return true;return FindSettings(root,cancel).Any(item=>!File.Exists(item.Destination));}
internal static MovedLegacy Apply(string root,CancellationToken cancel){
if(!Directory.Exists(Resolve(root,"Interface/AddOns/"+NewName))||!File.Exists(Resolve(root,"Interface/AddOns/"+NewName+"/NorrimexControlPanel.toc"))||!File.Exists(Resolve(root,"Interface/AddOns/"+NewName+"/MCP.lua")))
throw new IOException("Install Norrimex Control Panel before migrating CCP.");
var old=Resolve(root,"Interface/AddOns/CCP");var settings=FindSettings(root,cancel);
// When ClientPreparationWrites tracks the old folder's path, any CCP folder or settings found are
// left untouched and the migration stops.
if(ClientPreparationWrites.Tracks(old)&&(Directory.Exists(old)||settings.Count!=0))throw new IOException("A player add-on or its saved settings appeared in the new installation. They were preserved.");
foreach(var item in settings)
{
cancel.ThrowIfCancellationRequested();
// Existing destinations are skipped, so a rerun copies only what is missing and never overwrites
// new settings; File.Copy without overwrite also throws if a destination appears in between.
if(File.Exists(item.Destination))continue;
if(new FileInfo(item.Source).Length>MaximumSettingsBytes)throw new IOException("A CCP settings file is too large to migrate safely.");
if(!FileSystemGuard.WalkIsClean(root,item.Destination,out var reason))throw new IOException(reason);
File.Copy(item.Source,item.Destination,false);
// The copy counts only if its SHA-256 matches the source's.
if(!Hashing.ConstantTimeEquals(Hashing.Sha256File(item.Source),Hashing.Sha256File(item.Destination)))throw new IOException("A copied CCP settings file did not verify.");
}
// With no old folder, only settings are migrated and there is nothing to roll back.
if(!Directory.Exists(old))return new MovedLegacy(root,old,null);
cancel.ThrowIfCancellationRequested();
if(GameProcess.IsRunningFrom(root,out var running))throw new IOException(running??"Close the game before migrating CCP.");
// The UTC timestamp followed by a 32-digit hex GUID gives each run its own backup path ending in
// CCP.before.
var destination=Path.Combine(InstallLock.DirectoryFor(root),"control-panel-migration",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"),"CCP.before");
if(!FileSystemGuard.WalkIsClean(root,destination,out var unsafeReason)||!FileSystemGuard.WalkIsClean(root,old,out unsafeReason))throw new IOException(unsafeReason??"The old CCP folder is linked.");
// Only the parent folder is created, because Directory.Move requires that its target does not
// exist yet.
Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
Directory.Move(old,destination);
return new MovedLegacy(root,old,destination);
}
private static string Resolve(string root,string relative)
{
if(!SafePath.TryResolve(root,relative,out var path,out var reason)||!FileSystemGuard.WalkIsClean(root,path,out reason))throw new IOException(reason??"The add-on path is outside the client.");
return path;
}
/// <summary>
/// Walks every folder under WTF/Account using an explicit stack, checking each folder and file.
/// Each CCP.lua or CCP.lua.bak found in a folder named SavedVariables (any case) is paired with
/// NorrimexControlPanel.lua or .lua.bak in that same folder. Returns empty when WTF/Account is
/// missing, and throws past 4096 folders or 1024 files.
/// </summary>
private static List<SettingsFile> FindSettings(string root,CancellationToken cancel)
{
var accounts=Resolve(root,"WTF/Account");var result=new List<SettingsFile>();if(!Directory.Exists(accounts))return result;
var pending=new Stack<string>();pending.Push(accounts);int visited=0;
while(pending.Count!=0)
{
cancel.ThrowIfCancellationRequested();var folder=pending.Pop();if(!FileSystemGuard.WalkIsClean(root,folder,out var reason))throw new IOException(reason);
if(++visited>MaximumDirectories)throw new IOException("Too many account folders to migrate CCP safely.");
// Children are pushed before the name check, so folders inside a SavedVariables folder are
// searched too.
foreach(var child in Directory.GetDirectories(folder))pending.Push(child);
if(!string.Equals(Path.GetFileName(folder),"SavedVariables",StringComparison.OrdinalIgnoreCase))continue;
foreach(var file in Directory.GetFiles(folder))
{
var name=Path.GetFileName(file);
if(!string.Equals(name,"CCP.lua",StringComparison.OrdinalIgnoreCase)&&!string.Equals(name,"CCP.lua.bak",StringComparison.OrdinalIgnoreCase))continue;
if(!FileSystemGuard.WalkIsClean(root,file,out reason))throw new IOException(reason);
var destination=Path.Combine(folder,name.EndsWith(".bak",StringComparison.OrdinalIgnoreCase)?"NorrimexControlPanel.lua.bak":"NorrimexControlPanel.lua");
result.Add(new SettingsFile(file,destination));
if(result.Count>MaximumSettingsFiles)throw new IOException("Too many CCP settings files to migrate safely.");
}
}
return result;
}
internal sealed class MovedLegacy
{
private readonly string root;private readonly string oldFolder;internal readonly string? BackupFolder;
internal MovedLegacy(string root,string oldFolder,string? backupFolder){this.root=root;this.oldFolder=oldFolder;BackupFolder=backupFolder;}
/// <summary>
/// Does nothing when no folder was moved. Refuses to run if the old folder has reappeared, and
/// moves the backup back only if it still exists.
/// </summary>
internal void Restore()
{
if(BackupFolder==null)return;
if(!FileSystemGuard.WalkIsClean(root,oldFolder,out var reason)||!FileSystemGuard.WalkIsClean(root,BackupFolder,out reason))throw new IOException(reason??"The control panel backup is linked.");
if(Directory.Exists(oldFolder))throw new IOException("The old CCP folder reappeared during rollback.");
if(Directory.Exists(BackupFolder))Directory.Move(BackupFolder,oldFolder);
}
}
private sealed class SettingsFile
{
internal readonly string Source;internal readonly string Destination;
internal SettingsFile(string source,string destination){Source=source;Destination=destination;}
}}
