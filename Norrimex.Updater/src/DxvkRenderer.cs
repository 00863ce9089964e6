/*
 * Installs, updates, removes and recovers an optional DXVK d3d9.dll in a game client folder,
 * checking each file it touches by size and SHA-256 against a release record. Inspect works out
 * what is allowed from the DLL on disk, a signed ownership record (installed.json) and leftovers
 * in a per-client state folder. The changing methods take the install lock, run Inspect again, and
 * write intent.json before touching d3d9.dll, so Recover can finish or undo an interrupted change.
 * ReadDll takes the DLL out of a gzip-compressed tar archive and checks its tar headers, gzip
 * footer and PE header, and files that fail a check are kept rather than deleted.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace Norrimex.Updater {
    public static class DxvkRenderer {
        /// <summary>
        /// Name of the DLL placed next to WoW.exe; the client loads it in place of its own Direct3D
        /// 9 library.
        /// </summary>
        public const string FileName = "d3d9.dll";
        /// <summary>
        /// Default verification key; the public entry points pass it to the internal overloads,
        /// which hand it to RendererRelease.TryVerify through TrustedPin.
        /// </summary>
        const string PublicKeyXml = "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Every journal, ownership record, download and .disabled backup lives in this "renderer"
        /// subfolder of the lock directory.
        /// </summary>
        static string State(string root) { return Path.Combine(InstallLock.DirectoryFor(root), "renderer"); }
        /// <summary>
        /// Every path is checked here just before use; the detail in problem is dropped and one
        /// generic message is thrown instead.
        /// </summary>
        static void Clean(string root, string path) { string problem; if(!FileSystemGuard.WalkIsClean(root,path,out problem)) throw new IOException("Renderer path is linked or inaccessible."); }
        /// <summary>
        /// Canonicalizes the root and refuses any folder without WoW.exe; all later paths are built
        /// from the returned value, not the caller's string.
        /// </summary>
        static string Root(string root) { string problem; string actual=FileSystemGuard.CanonicalRoot(root,out problem); if(actual==null) throw new IOException(problem); Clean(actual,Path.Combine(actual,"WoW.exe")); if(!File.Exists(Path.Combine(actual,"WoW.exe"))) throw new IOException("Choose a Vanilla client."); return actual; }
        /// <summary>
        /// Called again right before each file move or delete, because the game may have been
        /// started after the previous check.
        /// </summary>
        static void Closed(string root) { string problem; if(GameProcess.IsRunningFrom(root,out problem)) throw new IOException(problem ?? "Close this client's game window first."); }
        /// <summary>
        /// A missing file or a wrong length returns false before any hashing, so only files of the
        /// expected size are read in full.
        /// </summary>
        static bool Matches(string path,string hash,long size) { return File.Exists(path)&&new FileInfo(path).Length==size&&Hashing.ConstantTimeEquals(Hashing.Sha256File(path),hash); }

        public static RendererStatus Inspect(string root,RendererRelease release) {
            return Inspect(root,release,PublicKeyXml);
        }

        /// <summary>
        /// Works out the status from disk and never changes it; IO, access and argument errors
        /// become the Message, leaving every Can flag false.
        /// </summary>
        internal static RendererStatus Inspect(string root,RendererRelease release,string key) {
            RendererStatus status=new RendererStatus { Version=release==null?null:release.Version };
            try {
                root=Root(root); string target=Path.Combine(root,FileName); string intent=Path.Combine(State(root),"intent.json"); Clean(root,target); Clean(root,intent); Clean(root,Path.Combine(root,"dxvk.conf"));
                status.CustomConfiguration=File.Exists(Path.Combine(root,"dxvk.conf"));
                // Any journal or leftover preparation file means an earlier change did not finish,
                // and that blocks every action until Recover runs.
                string download=Path.Combine(State(root),"download.tar.gz"); string next=Path.Combine(State(root),"next.dll"); Clean(root,download); Clean(root,next); status.RecoveryPending=File.Exists(intent)||File.Exists(download)||File.Exists(next);
                bool selected=release!=null&&Matches(target,release.DllSha256,release.DllSize);
                RendererRelease builtIn=RendererRelease.BuiltIn();
                // pinned covers a DLL this code put there earlier but that differs from the
                // release passed in, first by the built-in identity and then by the ownership
                // record.
                bool pinned=Matches(target,builtIn.DllSha256,builtIn.DllSize);
                RendererRelease owner=ReadOwnership(root,release,key);
                // When the file matches the recorded owner, the reported version switches to the
                // owner's, even if the caller's release is newer.
                if(owner!=null&&Matches(target,owner.DllSha256,owner.DllSize)) { pinned=true; builtIn=owner; }
                // A release is current only if no owner is recorded, or it has a higher
                // generation, or the same generation and manifest hash; for example owner
                // generation 3 with release generation 2 is refused, which blocks downgrades.
                bool current=owner==null||(release!=null&&(release.Generation>owner.Generation||(release.Generation==owner.Generation&&release.DocumentSha256==owner.DocumentSha256)));
                status.Installed=selected||pinned; if(pinned) status.Version=builtIn.Version; string problem; bool running=GameProcess.IsRunningFrom(root,out problem);
                // A fresh install never overwrites an existing d3d9.dll, whatever its contents.
                status.CanInstall=!running&&!status.RecoveryPending&&current&&release!=null&&!File.Exists(target);
                status.CanRemove=!running&&!status.RecoveryPending&&status.Installed;
                // Update needs something this code installed and is pointless when the selected
                // release is already on disk.
                status.CanUpdate=status.CanRemove&&current&&release!=null&&!selected;
                // Only the first matching condition is reported, in this order: recovery, running
                // game, installed, stale release, foreign DLL, no release, then the default offer.
                status.Message=status.RecoveryPending?"A renderer change needs recovery. Your files were kept.":running?"Close this client's game window before changing the renderer.":status.Installed?("DXVK "+status.Version+" is installed. In-game Vulkan rendering has not been checked."):!current?"An older or conflicting renderer release was refused. Your installed release record was kept.":File.Exists(target)?"Another d3d9.dll is present. It was preserved; remove it yourself before choosing DXVK.":release==null?"No verified renderer release is available.":"Optional Vulkan renderer. Requires a compatible graphics driver; native Direct3D stays available.";
                return status;
            } catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException||ex is ArgumentException) { status.Message=ex.Message; return status; }
        }

        public static RendererStatus Install(string root,RendererRelease release,string cacheDirectory,IFileFetcher fetcher,IProgress<long> progress,CancellationToken cancel) {
            return Install(root,release,cacheDirectory,fetcher,progress,cancel,PublicKeyXml);
        }

        internal static RendererStatus Install(string root,RendererRelease release,string cacheDirectory,IFileFetcher fetcher,IProgress<long> progress,CancellationToken cancel,string key) {
            return Change(root,release,cacheDirectory,fetcher,progress,cancel,key,false);
        }

        public static RendererStatus Update(string root,RendererRelease release,string cacheDirectory,IFileFetcher fetcher,IProgress<long> progress,CancellationToken cancel) {
            return Update(root,release,cacheDirectory,fetcher,progress,cancel,PublicKeyXml);
        }

        internal static RendererStatus Update(string root,RendererRelease release,string cacheDirectory,IFileFetcher fetcher,IProgress<long> progress,CancellationToken cancel,string key) {
            return Change(root,release,cacheDirectory,fetcher,progress,cancel,key,true);
        }

        /// <summary>
        /// Takes phase-level progress; the byte progress is null here and is built from activity
        /// inside Change.
        /// </summary>
        public static RendererStatus InstallOrUpdate(string root,RendererRelease release,string cacheDirectory,IFileFetcher fetcher,bool update,IProgress<UpdateProgress> activity,CancellationToken cancel) {
            return Change(root,release,cacheDirectory,fetcher,null,cancel,PublicKeyXml,update,activity);
        }

        /// <summary>
        /// Install and update share this path: check, journal "prepare", stage the archive, extract
        /// next.dll, journal the real action, swap, record ownership, then clear the journal.
        /// </summary>
        internal static RendererStatus Change(string root,RendererRelease release,string cacheDirectory,IFileFetcher fetcher,IProgress<long> progress,CancellationToken cancel,string key,bool updating,IProgress<UpdateProgress> activity=null) {
            if(release==null) throw new IOException("No verified renderer release is available."); root=Root(root); string problem; using(InstallLock install=InstallLock.TryAcquire(root,out problem)) {
                if(install==null) throw new IOException(problem); Closed(root); RendererStatus state=Inspect(root,release,key);
                // Asking for the release that is already installed returns the current status
                // without changing anything, before the CanInstall or CanUpdate test.
                if(state.RecoveryPending) throw new IOException(state.Message); if(state.Installed&&Matches(Path.Combine(root,FileName),release.DllSha256,release.DllSize)) return state; if(updating?!state.CanUpdate:!state.CanInstall) throw new IOException(state.Message);
                // An update must know what it replaces: the recorded owner, or the built-in
                // identity if no record exists; an install has no original.
                RendererRelease original=updating?ReadOwnership(root,release,key)??RendererRelease.BuiltIn():null;
                string stateFolder=State(root); Clean(root,stateFolder); Directory.CreateDirectory(stateFolder); string download=Path.Combine(stateFolder,"download.tar.gz"); string next=Path.Combine(stateFolder,"next.dll"); Clean(root,download); Clean(root,next);
                // Leftovers here mean a crash that Recover has not handled yet, and they must not
                // be mixed into a new run.
                if(File.Exists(download)||File.Exists(next)) throw new IOException("Renderer preparation files remain. Recover this renderer first.");
                // The journal is first written as "prepare", with the original as Previous, so a
                // crash during download leaves d3d9.dll untouched and identifies the files to
                // clean.
                string intent=Path.Combine(stateFolder,"intent.json"); Clean(root,intent); RendererIntent record=Identity(release,"prepare"); record.Previous=original==null?null:Identity(original,"installed");
                AtomicFile.Write(intent,Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record)));
                try {
                    IProgress<long> network=activity==null?progress:new UpdateByteProgress(activity,"Downloading renderer",null,release.ArchiveSize); IProgress<long> cached=activity==null?progress:new UpdateByteProgress(activity,"Copying saved renderer",null,release.ArchiveSize);
                    // The archive is staged into the download path through the shared cache; the
                    // delegate fetches it from ArchiveUrl, and each source reports to its own
                    // progress phase.
                    using(SharedPayloadCache cache=new SharedPayloadCache(cacheDirectory,128L*1024*1024)) cache.StageOrFetch(release.ArchiveSha256,release.ArchiveSize,download,delegate {
                        // Only with phase reporting is the bar reset to zero before a network
                        // fetch.
                        if(activity!=null) network.Report(0); fetcher.Fetch(release.ArchiveUrl,download,release.ArchiveSize,network,cancel);
                    },cancel,cached);
                    // The archive is hashed before it is unpacked, so ReadDll only parses approved
                    // bytes.
                    if(activity!=null) activity.Report(new UpdateProgress { Phase="Verifying renderer…" }); if(!Matches(download,release.ArchiveSha256,release.ArchiveSize)) throw new IOException("DXVK archive does not match its approved identity."); byte[] dll=ReadDll(download,release,cancel);
                    // CreateNew fails if next.dll reappeared, and Flush(true) forces the bytes to
                    // disk before the swap depends on them.
                    Clean(root,next); using(FileStream output=new FileStream(next,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { output.Write(dll,0,dll.Length); output.Flush(true); } if(!Matches(next,release.DllSha256,release.DllSize)) throw new IOException("Prepared DXVK DLL differs from the release."); cancel.ThrowIfCancellationRequested(); Closed(root);
                    // The target is checked again after the slow download: an install still needs
                    // no d3d9.dll, and an update still needs the exact original.
                    string target=Path.Combine(root,FileName); Clean(root,target); if(original==null?File.Exists(target):!Matches(target,original.DllSha256,original.DllSize)) throw new IOException("The d3d9.dll changed during preparation. It was kept.");
                    // The backup is named after the original's hash, so an identical earlier
                    // backup can be reused but an edited one stops the update.
                    string backup=original==null?null:Path.Combine(stateFolder,original.DllSha256+".disabled"); if(backup!=null) { Clean(root,backup); if(File.Exists(backup)&&!Matches(backup,original.DllSha256,original.DllSize)) throw new IOException("An edited renderer backup was preserved."); }
                    // The journal is switched to the real action just before d3d9.dll is touched,
                    // so Recover knows the target may already be the new DLL.
                    record.Action=original==null?"install":"update"; AtomicFile.Write(intent,Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record)));
                    if(activity!=null) activity.Report(new UpdateProgress { Phase="Installing renderer…" }); Closed(root); Clean(root,target);
                    // File.Replace gets no backup name when a verified backup already exists, so
                    // that copy is not overwritten; the backup is then checked either way.
                    if(original==null) File.Move(next,target); else { if(!Matches(target,original.DllSha256,original.DllSize)) throw new IOException("The original renderer changed. It was kept."); File.Replace(next,target,File.Exists(backup)?null:backup); if(!Matches(backup,original.DllSha256,original.DllSize)) throw new IOException("The previous renderer backup could not be verified."); }
                    // Ownership is recorded only after the new DLL verifies, and the journal is
                    // deleted last, so a crash before that still leaves recovery pending.
                    if(!Matches(target,release.DllSha256,release.DllSize)) throw new IOException("Installed DXVK DLL could not be verified."); WriteOwnership(root,release); CleanPreparation(root,stateFolder,release,true); File.Delete(intent); return Inspect(root,release,key);
                } finally { if(File.Exists(download)&&Matches(download,release.ArchiveSha256,release.ArchiveSize)) File.Delete(download); if(File.Exists(next)&&Matches(next,release.DllSha256,release.DllSize)) File.Delete(next); }
            }
        }

        public static RendererStatus Remove(string root,RendererRelease release) {
            return Remove(root,release,PublicKeyXml);
        }

        /// <summary>
        /// Removal disables rather than deletes: d3d9.dll moves to a hash-named .disabled file in
        /// the state folder, journaled as "remove".
        /// </summary>
        internal static RendererStatus Remove(string root,RendererRelease release,string key) {
            root=Root(root); string problem; using(InstallLock install=InstallLock.TryAcquire(root,out problem)) { if(install==null) throw new IOException(problem); Closed(root); RendererStatus state=Inspect(root,release,key); if(!state.CanRemove) throw new IOException(state.Message);
                // The identity to remove is the caller's release if it matches, else the ownership
                // record, else the built-in release.
                RendererRelease pin=release!=null&&Matches(Path.Combine(root,FileName),release.DllSha256,release.DllSize)?release:ReadOwnership(root,release,key)??RendererRelease.BuiltIn();
                string stateFolder=State(root); Clean(root,stateFolder); Directory.CreateDirectory(stateFolder); string backup=Path.Combine(stateFolder,pin.DllSha256+".disabled"); Clean(root,backup); string target=Path.Combine(root,FileName); Clean(root,target); if(File.Exists(backup)&&!Matches(backup,pin.DllSha256,pin.DllSize)) throw new IOException("An edited renderer backup was preserved.");
                string intent=Path.Combine(stateFolder,"intent.json"); Clean(root,intent); AtomicFile.Write(intent,Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new RendererIntent { Schema=1,Action="remove",Sha256=pin.DllSha256,Size=pin.DllSize,Version=pin.Version,Trust=Trust(pin) }))); Closed(root); Clean(root,target); if(!Matches(target,pin.DllSha256,pin.DllSize)) throw new IOException("The renderer changed. Your files were kept.");
                // If a matching backup already exists, the target is simply deleted; the last
                // check makes sure the backup still verifies and the target is gone before the
                // journal is cleared.
                if(File.Exists(backup)) File.Delete(target); else File.Move(target,backup); if(File.Exists(target)||!Matches(backup,pin.DllSha256,pin.DllSize)) throw new IOException("Renderer removal needs recovery."); File.Delete(intent); return Inspect(root,release,key);
            }
        }

        public static RendererStatus Recover(string root,RendererRelease release) {
            return Recover(root,release,PublicKeyXml);
        }

        /// <summary>
        /// Reads intent.json and brings d3d9.dll, the backups and installed.json into a consistent
        /// state for the recorded action; with no journal it only checks and deletes preparation
        /// leftovers.
        /// </summary>
        internal static RendererStatus Recover(string root,RendererRelease release,string key) {
            root=Root(root); string problem; using(InstallLock install=InstallLock.TryAcquire(root,out problem)) { if(install==null) throw new IOException(problem); Closed(root);
                string state=State(root); string intentPath=Path.Combine(state,"intent.json"); Clean(root,intentPath);
                if(!File.Exists(intentPath)) { CleanPreparation(root,state,release??RendererRelease.BuiltIn(),true); return Inspect(root,release,key); }
                // The journal is capped at 64 KiB and parsed with nesting depth 6, enough for an
                // intent holding a Previous and Trust records.
                if(new FileInfo(intentPath).Length>65536) throw new IOException("Renderer recovery record exceeds its limit."); RendererIntent intent; if(!StrictJson.TryParse(File.ReadAllBytes(intentPath),6,out intent,out problem)||intent.Schema!=1||(intent.Action!="prepare"&&intent.Action!="install"&&intent.Action!="remove"&&intent.Action!="update")) throw new IOException("Renderer recovery record is invalid.");
                // Each identity must resolve to a trusted release; Previous must be a flat
                // "installed" record, and an update cannot be finished without one.
                RendererRelease pin=TrustedPin(intent,release,key); RendererRelease previous=intent.Previous==null?null:TrustedPin(intent.Previous,release,key); if(intent.Previous!=null&&(intent.Previous.Schema!=1||intent.Previous.Action!="installed"||intent.Previous.Previous!=null)) throw new IOException("Previous renderer recovery identity is invalid."); if(intent.Action=="update"&&previous==null) throw new IOException("The renderer update has no original identity.");
                // The target may only be absent, the original or the journaled DLL; any other
                // d3d9.dll is left alone and recovery stops.
                string target=Path.Combine(root,FileName); Clean(root,target); bool originalPresent=previous!=null&&Matches(target,previous.DllSha256,previous.DllSize); if(File.Exists(target)&&!originalPresent&&!Matches(target,pin.DllSha256,pin.DllSize)) throw new IOException("A changed d3d9.dll was preserved.");
                // Only an interrupted preparation can leave partial downloads; mismatched ones are
                // renamed aside, not deleted.
                if(intent.Action=="prepare"){QuarantinePreparationFile(root,state,"download.tar.gz",pin.ArchiveSha256,pin.ArchiveSize,"download",".tar.gz");QuarantinePreparationFile(root,state,"next.dll",pin.DllSha256,pin.DllSize,"dll",".dll.disabled");}
                // Checks leftovers without deleting them, so a bad file stops recovery before any
                // renderer file moves.
                CleanPreparation(root,state,pin,false);
                // Finishes a removal: moves the target into the backup, or deletes it if a
                // verified backup already exists.
                if(intent.Action=="remove") { string backupPath=Path.Combine(state,pin.DllSha256+".disabled"); Clean(root,backupPath); if(!Matches(backupPath,pin.DllSha256,pin.DllSize)) { if(!Matches(target,pin.DllSha256,pin.DllSize)) throw new IOException("The original renderer could not be found for recovery."); if(File.Exists(backupPath)) throw new IOException("An edited renderer backup was kept."); Closed(root); File.Move(target,backupPath); } else if(File.Exists(target)) { Closed(root); File.Delete(target); } }
                // An install records no Previous, so the pinned DLL is the only possible target
                // here.
                if(intent.Action=="install"&&File.Exists(target)) WriteOwnership(root,pin);
                // If the original is still in place, the swap never happened and ownership goes
                // back to the original; otherwise the new DLL is kept only once its backup
                // verifies.
                if(intent.Action=="update") {
                    if(!File.Exists(target)) throw new IOException("The renderer update target is missing. Your backups were kept.");
                    if(originalPresent) WriteOwnership(root,previous);
                    else {
                        string backup=Path.Combine(state,previous.DllSha256+".disabled"); Clean(root,backup);
                        if(!Matches(backup,previous.DllSha256,previous.DllSize)) throw new IOException("The previous renderer backup could not be verified.");
                        WriteOwnership(root,pin);
                    }
                }
                // Leftovers are deleted and the journal removed only after every action branch
                // succeeded.
                CleanPreparation(root,state,pin,true); File.Delete(intentPath); return Inspect(root,release,key);
            }
        }

        /// <summary>
        /// Builds the identity stored in journals: DLL hash, size and version, plus the signed
        /// manifest when the release has one.
        /// </summary>
        static RendererIntent Identity(RendererRelease pin,string action) {
            return new RendererIntent { Schema=1,Action=action,Version=pin.Version,Sha256=pin.DllSha256,Size=pin.DllSize,Trust=Trust(pin) };
        }

        /// <summary>
        /// Moves a preparation file that does not match the approved identity to
        /// "preserved-&lt;label&gt;-&lt;its hash&gt;&lt;suffix&gt;", so it is neither deleted nor
        /// left to block a new run.
        /// </summary>
        static void QuarantinePreparationFile(string root,string state,string name,string approvedHash,long approvedSize,string label,string suffix) {
            // A pin change between app updates must not strand a valid download
            // permanently. Never overwrite state that already has that exact name.
            string file=Path.Combine(state,name); Clean(root,file);
            if(!File.Exists(file)||Matches(file,approvedHash,approvedSize)) return;
            // Files over 64 MiB are not hashed or moved; recovery stops and the file stays.
            long length=new FileInfo(file).Length; if(length>64L*1024*1024) throw new IOException("An oversized renderer preparation file was kept.");
            string hash=Hashing.Sha256File(file); string backup=Path.Combine(state,"preserved-"+label+"-"+hash+suffix); Clean(root,backup);
            // A preserved file with the same name must still hash to the hash in its name; if it
            // does, the duplicate is just deleted.
            if(File.Exists(backup)&&!Matches(backup,hash,length)) throw new IOException("An edited interrupted-download backup was kept.");
            // The file is hashed again after the game check, so a file that changed after the
            // first hash is kept, not moved.
            Closed(root); Clean(root,file); if(!Matches(file,hash,length)) throw new IOException("The interrupted download changed. It was kept.");
            if(File.Exists(backup)) File.Delete(file); else File.Move(file,backup);
            if(!Matches(backup,hash,length)) throw new IOException("The interrupted download could not be preserved.");
        }

        /// <summary>
        /// Turns a stored identity into a release: the caller's release if hash and size match,
        /// else the built-in one, replaced by the signed manifest when Trust is present.
        /// </summary>
        static RendererRelease TrustedPin(RendererIntent intent,RendererRelease release,string key) {
            RendererRelease pin=release!=null&&intent.Sha256==release.DllSha256&&intent.Size==release.DllSize?release:RendererRelease.BuiltIn();
            // Bad base64 raises FormatException, which becomes the same IOException as a failed
            // signature; generation and manifest hash must equal the verified document.
            if(intent.Trust!=null) { try { RendererRelease signed; string problem; if(intent.Trust.Schema!=1||!RendererRelease.TryVerify(Convert.FromBase64String(intent.Trust.Manifest??""),Convert.FromBase64String(intent.Trust.Signature??""),key,out signed,out problem)||intent.Trust.Generation!=signed.Generation||intent.Trust.Sha256!=signed.DocumentSha256) throw new IOException("Renderer ownership or recovery signature is invalid."); pin=signed; } catch(FormatException) { throw new IOException("Renderer ownership or recovery signature is invalid."); } }
            // The stored DLL hash, size and version must equal the chosen release, so an unsigned
            // record can only name the caller's release or the built-in one.
            if(intent.Sha256!=pin.DllSha256||intent.Size!=pin.DllSize||intent.Version!=pin.Version) throw new IOException("Renderer ownership or recovery does not match a trusted component.");
            return pin;
        }

        /// <summary>
        /// Returns null when no record exists; a record that is present but too large, malformed or
        /// not "installed" throws instead.
        /// </summary>
        static RendererRelease ReadOwnership(string root,RendererRelease release,string key) {
            string directory=State(root); string path=Path.Combine(directory,"installed.json"); Clean(root,path); if(!File.Exists(path)) return null;
            if(new FileInfo(path).Length>65536) throw new IOException("Renderer ownership record exceeds its limit.");
            // Depth 5 allows a Trust record but no nested Previous.
            RendererIntent owner; string problem; if(!StrictJson.TryParse(File.ReadAllBytes(path),5,out owner,out problem)||owner.Schema!=1||owner.Action!="installed") throw new IOException("Renderer ownership record is invalid. Your files were kept.");
            return TrustedPin(owner,release,key);
        }

        static void WriteOwnership(string root,RendererRelease pin) {
            string state=State(root); string path=Path.Combine(state,"installed.json"); Clean(root,path); AtomicFile.Write(path,Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new RendererIntent { Schema=1,Action="installed",Version=pin.Version,Sha256=pin.DllSha256,Size=pin.DllSize,Trust=Trust(pin) })));
        }

        /// <summary>
        /// A release with no raw manifest gets no Trust record, so TrustedPin later falls back to
        /// the caller's or the built-in release.
        /// </summary>
        static RendererTrustRecord Trust(RendererRelease release) {
            return release.Raw==null?null:new RendererTrustRecord { Schema=1,Generation=release.Generation,Sha256=release.DocumentSha256,Manifest=Convert.ToBase64String(release.Raw),Signature=Convert.ToBase64String(release.Signature) };
        }

        /// <summary>
        /// Leftovers matching either the given release or the built-in one are accepted; with
        /// remove set they are deleted once the game is confirmed closed.
        /// </summary>
        static void CleanPreparation(string root,string state,RendererRelease pin,bool remove) {
            string download=Path.Combine(state,"download.tar.gz"),next=Path.Combine(state,"next.dll"); Clean(root,download);
            Clean(root,next); RendererRelease builtIn=RendererRelease.BuiltIn();
            if(File.Exists(download)&&!Matches(download,pin.ArchiveSha256,pin.ArchiveSize)&&!Matches(download,builtIn.ArchiveSha256,builtIn.ArchiveSize)) throw new IOException("Changed or incomplete renderer download was kept.");
            if(File.Exists(next)&&!Matches(next,pin.DllSha256,pin.DllSize)&&!Matches(next,builtIn.DllSha256,builtIn.DllSize)) throw new IOException("Changed renderer preparation was kept.");
            if(remove) { Closed(root); if(File.Exists(download)) File.Delete(download); if(File.Exists(next)) File.Delete(next); }
        }

        /// <summary>
        /// Checks the archive identity and parses it in full, with no cancellation, throwing on any
        /// problem.
        /// </summary>
        public static void VerifyArchive(string archive,RendererRelease release) {
            if(release==null||!Matches(archive,release.ArchiveSha256,release.ArchiveSize)) throw new IOException("DXVK archive identity is invalid."); ReadDll(archive,release,CancellationToken.None);
        }

        /// <summary>
        /// Reads the tar stream one 512-byte header at a time, keeps only the entry named
        /// release.Member, and checks the gzip CRC and length once the end marker is reached.
        /// </summary>
        internal static byte[] ReadDll(string archive,RendererRelease release,CancellationToken cancel) {
            byte[] result=null; long offset=0; int entries=0; using(FileStream file=File.OpenRead(archive))
            using(GZipStream gzip=new GZipStream(file,CompressionMode.Decompress))
            using(GzipContentCheck content=new GzipContentCheck(gzip))
            {
                byte[] header=new byte[512];
                while(true) {
                    cancel.ThrowIfCancellationRequested(); ReadExact(content,header,0,512); offset+=512;
                    // A tar stream ends with two zero blocks; everything after them, up to the 256
                    // MiB total, must also be zero before the gzip footer is compared.
                    if(IsZero(header)) { ReadExact(content,header,0,512); offset+=512; if(!IsZero(header)) throw new IOException("DXVK archive end marker is invalid."); byte[] scratch=new byte[1<<16]; int n; while((n=content.Read(scratch,0,scratch.Length))>0) { cancel.ThrowIfCancellationRequested(); offset+=n; if(offset>256L*1024*1024) throw new IOException("DXVK archive exceeds its bounds."); for(int i=0;i<n;i++) if(scratch[i]!=0) throw new IOException("DXVK archive has unexpected trailing data."); } content.VerifyFooter(archive); break; }
                    if(++entries>256) throw new IOException("Too many DXVK archive entries.");
                    // Tar checksum rule: sum every header byte with the 8-byte checksum field
                    // counted as spaces (8×32), then compare with the octal value stored in that
                    // field.
                    long sum=0; for(int i=0;i<512;i++) sum+=i>=148&&i<156?32:header[i]; if(sum!=Octal(header,148,8)) throw new IOException("DXVK archive header is invalid.");
                    // The name is the 100-byte field, joined with the 155-byte prefix when there
                    // is one; entries over 64 MiB or a total past 256 MiB are refused.
                    string name=Text(header,0,100),prefix=Text(header,345,155); if(prefix.Length>0) name=prefix+"/"+name; long size=Octal(header,124,12); if(size<0||size>64L*1024*1024||offset+size>256L*1024*1024) throw new IOException("DXVK archive exceeds its bounds.");
                    // The wanted entry must appear once, be a regular file (type flag NUL or '0')
                    // and have exactly the release's DLL size.
                    bool member=name==release.Member; if(member&&(result!=null||((header[156]!=0&&header[156]!=(byte)'0')||size!=release.DllSize))) throw new IOException("DXVK DLL entry is duplicated, linked or invalid.");
                    if(member) { result=new byte[(int)size]; ReadExact(content,result,0,result.Length); } else Skip(content,size,cancel);
                    // Data is padded to 512 bytes: size 1000 gives (512-488)%512 = 24, so 1024
                    // bytes are consumed; size 1024 gives 0.
                    long padded=(512-size%512)%512; Skip(content,padded,cancel); offset+=size+padded;
                }
            }
            if(result==null||!Hashing.ConstantTimeEquals(Hashing.Sha256Bytes(result),release.DllSha256)) throw new IOException("DXVK DLL identity is invalid.");
            // A valid DLL begins with "MZ"; 512 bytes is the minimum so the header offset at 60
            // can be read.
            if(result.Length<512||result[0]!=(byte)'M'||result[1]!=(byte)'Z') throw new IOException("DXVK is not a PE DLL.");
            // The PE offset must leave room for the fields checked: the "PE\0\0" signature,
            // machine 0x14c (x86), the DLL flag 0x2000 in Characteristics, and optional-header
            // magic 0x10b (PE32).
            int pe=BitConverter.ToInt32(result,60); if(pe<64||pe>result.Length-26||result[pe]!=(byte)'P'||result[pe+1]!=(byte)'E'||result[pe+2]!=0||result[pe+3]!=0||BitConverter.ToUInt16(result,pe+4)!=0x14c||(BitConverter.ToUInt16(result,pe+22)&0x2000)==0||BitConverter.ToUInt16(result,pe+24)!=0x10b) throw new IOException("DXVK must be a 32-bit D3D9 DLL.");
            return result;
        }
        static bool IsZero(byte[] bytes) { foreach(byte value in bytes) if(value!=0) return false; return true; }
        /// <summary>
        /// Reads a NUL-terminated ASCII field, stopping at the field width when there is no NUL.
        /// </summary>
        static string Text(byte[] bytes,int offset,int count) { int end=offset; while(end<offset+count&&bytes[end]!=0) end++; return Encoding.ASCII.GetString(bytes,offset,end-offset); }
        /// <summary>
        /// Octal digits end at the first NUL or space, and a digit after that is rejected; "17"
        /// gives 15 and an empty field gives 0, while checked arithmetic throws on overflow.
        /// </summary>
        static long Octal(byte[] bytes,int offset,int count) { long value=0; bool ended=false; for(int i=offset;i<offset+count;i++) { byte b=bytes[i]; if(b==0||b==32) ended=true; else { if(ended||b<(byte)'0'||b>(byte)'7') throw new IOException("Invalid DXVK archive size/checksum."); value=checked(value*8+(b-(byte)'0')); } } return value; }
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops; a zero read before count
        /// is reached means truncation.
        /// </summary>
        static void ReadExact(Stream stream,byte[] bytes,int offset,int count) { while(count>0) { int n=stream.Read(bytes,offset,count); if(n==0) throw new IOException("DXVK archive is truncated."); offset+=n; count-=n; } }
        /// <summary>
        /// The gzip stream cannot seek, so bytes are skipped by reading them into a 64 KiB buffer.
        /// </summary>
        static void Skip(Stream stream,long count,CancellationToken cancel) { byte[] buffer=new byte[1<<16]; while(count>0) { cancel.ThrowIfCancellationRequested(); int n=(int)Math.Min(count,buffer.Length); ReadExact(stream,buffer,0,n); count-=n; } }

        /// <summary>
        /// Read-only wrapper that counts the decompressed bytes and keeps a CRC-32 of them, so the
        /// gzip trailer can be checked once the tar end is reached.
        /// </summary>
        sealed class GzipContentCheck : Stream {
            /// <summary>
            /// The CRC starts at all ones and is inverted when compared, as gzip's CRC-32 requires.
            /// </summary>
            readonly Stream inner; long count; uint crc=uint.MaxValue;
            public GzipContentCheck(Stream inner) { this.inner=inner; }
            /// <summary>
            /// Bitwise reflected CRC-32 with polynomial 0xEDB88320 over every byte returned to the
            /// caller.
            /// </summary>
            public override int Read(byte[] buffer,int offset,int size) { int n=inner.Read(buffer,offset,size); count+=n; for(int i=offset;i<offset+n;i++) { crc^=buffer[i]; for(int bit=0;bit<8;bit++) crc=(crc>>1)^(uint)((crc&1)!=0?0xedb88320:0); } return n; }
            /// <summary>
            /// Reads the last 8 bytes of the archive file: the CRC-32, then the length modulo 2^32;
            /// 18 bytes is the smallest gzip file, a 10-byte header plus that trailer.
            /// </summary>
            public void VerifyFooter(string path) { using(FileStream file=File.OpenRead(path)) { if(file.Length<18) throw new IOException("DXVK gzip footer is missing."); file.Position=file.Length-8; byte[] foot=new byte[8]; ReadExact(file,foot,0,8); if(BitConverter.ToUInt32(foot,0)!=(crc^uint.MaxValue)||BitConverter.ToUInt32(foot,4)!=(uint)count) throw new IOException("DXVK gzip checksum or size is invalid."); } }
            public override bool CanRead { get { return true; } } public override bool CanSeek { get { return false; } } public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } } public override long Position { get { return count; } set { throw new NotSupportedException(); } }
            public override void Flush() {} public override long Seek(long offset,SeekOrigin origin) { throw new NotSupportedException(); } public override void SetLength(long value) { throw new NotSupportedException(); } public override void Write(byte[] buffer,int offset,int size) { throw new NotSupportedException(); }
        }
    }
}
