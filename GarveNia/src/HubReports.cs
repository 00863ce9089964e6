/*
 * Keeps a bounded, disk-backed queue of problem reports (player-written bug reports plus automatic
 * launcher and crash reports) and hands them to a sender the caller supplies. All state lives in
 * one Saved object stored as queue.json under a Reports folder. Changes are made under the sync
 * lock and followed by Save. If the queue cannot be loaded or validated, the instance is marked
 * unreadable and the methods that would save return early, so the file on disk is left as it was.
 * Automatic reports depend on consent: each report carries the consentRevision it was created
 * under, and enabling, disabling or suspending bumps that revision and cancels any automatic send
 * in flight, so Enqueue and SendAutomatic refuse stale reports. Reports are built by Create
 * (through Capture, CaptureOperation or Manual), checked by Validate and added by Enqueue;
 * FlushAsync drains them, fixing each report's wire choices in PrepareWires and removing it
 * through Delivered.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Net.Http; using System.Net.Sockets; using System.Reflection; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Runtime.CompilerServices;
using Newtonsoft.Json; using Norrimex.Updater;
namespace GarveNia {
/// <summary>
/// Members that touch shared state take the sync lock, and FlushAsync also runs whole flush passes
/// one at a time through the sending semaphore.
/// </summary>
internal sealed class HubReports {
 /// <summary>
 /// Action categories that Category passes through unchanged; LegacyAction folds each of them into
 /// an older, coarser category.
 /// </summary>
 internal static readonly string[] DetailedActions={"renderer-install","skin-setting","profile-save","profile-launch"};
 /// <summary>
 /// Persisted root of queue.json. Files with schema 1 are accepted on load and rewritten as 2.
 /// Installation is 32 lowercase hex characters from a new Guid, Owner and OwnerConnection are 64
 /// hex characters or empty, and Seen holds at most 500 crash stamps, oldest first; the constructor
 /// refuses anything else.
 /// </summary>
 private sealed class Saved{public DateTimeOffset Since{get;set;}public int Schema{get;set;}=2;public string Installation{get;set;}=Guid.NewGuid().ToString("N");public string Owner{get;set;}="";public string OwnerConnection{get;set;}="";public List<string> Seen{get;set;}=new List<string>();public List<HubReport> Queue{get;set;}=new List<HubReport>();}
 /// <summary>
 /// root is the full path of the Reports folder and file is its queue.json. history, when given,
 /// supplies the operation history for reports that arrive at Enqueue without one.
 /// </summary>
 private readonly string root,file;private readonly Func<DateTimeOffset> now;private readonly Func<List<string>> history;private readonly object sync=new object();
 /// <summary>
 /// crashFolders being null means every folder may be scanned. lastManual, lastManualConnection and
 /// lastManualReceived track only the most recent player report, for ManualResult. Create stamps
 /// consentRevision into every report. activeAutomaticSend is the in-flight automatic send that
 /// consent changes cancel.
 /// </summary>
 private HashSet<string> crashFolders;private Saved saved;private HubReport lastManual;private string lastManualConnection;private bool lastManualReceived;private bool enabled,unreadable;private bool suspended;private long consentRevision;private CancellationTokenSource activeAutomaticSend;private readonly SemaphoreSlim sending=new SemaphoreSlim(1,1);
 /// <summary>
 /// Cap on queued automatic (non-bug) reports. The whole queue is capped at 50, so at least 10
 /// slots stay open to bug reports.
 /// </summary>
 internal const int AutomaticLimit=40;
 /// <summary>
 /// The scanner is reset whenever consent is turned off or automatic reports are suspended.
 /// </summary>
 internal readonly HubWowReports.Scanner WowScanner=new HubWowReports.Scanner(8*1024);internal string Status{get;private set;}="No reports waiting to send.";
 /// <summary>
 /// The revision that FlushAsync passes to SendAutomatic. It is null while consent is off,
 /// suspended or unreadable, and FlushAsync then skips automatic reports.
 /// </summary>
 internal long? AutomaticGrant{get{lock(sync)return enabled&&!unreadable&&!suspended?consentRevision:(long?)null;}}
 internal bool Enabled{get{lock(sync)return enabled&&!unreadable&&!suspended;}}
 /// <summary>
 /// Suspending or resuming bumps the revision, so reports created before the change are refused. On
 /// resume with consent on, Since restarts at now, and Enqueue then refuses crash reports that
 /// carry the old Since. If that save fails, the instance stays suspended. The scanner is reset
 /// outside the lock.
 /// </summary>
 internal void SuspendAutomatic(bool value){lock(sync){if(suspended==value)return;suspended=value;++consentRevision;activeAutomaticSend?.Cancel();if(!value&&enabled&&!unreadable){saved.Since=now();try{Save();}catch{suspended=true;Status="Automatic reports are paused. Retry saving the reporting preference.";}}}if(value)WowScanner.Reset();}
 internal DateTimeOffset Since{get{lock(sync)return saved.Since;}}
 /// <summary>
 /// Set only when the constructor created a fresh queue file, and then holds the new installation
 /// id; otherwise null.
 /// </summary>
 internal string NewlyCreatedInstallation{get;private set;}
 internal int Pending{get{lock(sync)return saved.Queue.Count;}}
 /// <summary>
 /// The load order matters. A file that is a reparse point or larger than 1 MiB is refused, then
 /// every field and each queued report is validated before the loaded state is adopted. After that,
 /// expired reports are pruned, automatic reports are dropped when consent is off, duplicates are
 /// collapsed, and the result is saved. Any exception sets unreadable.
 /// </summary>
 internal HubReports(string directory,bool enabled,Func<DateTimeOffset> now=null,Func<List<string>> history=null,bool suspended=false){root=Path.Combine(Path.GetFullPath(directory),"Reports");file=Path.Combine(root,"queue.json");this.now=now??(()=>DateTimeOffset.UtcNow);this.enabled=enabled;this.history=history;this.suspended=suspended;saved=new Saved{Since=this.now()};try{HubPublisher.GuardDirectory(root);if(File.Exists(file)){HubPublisher.GuardDirectory(Path.GetDirectoryName(file));if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0||new FileInfo(file).Length>1024*1024)throw new IOException();Saved loaded=JsonConvert.DeserializeObject<Saved>(File.ReadAllText(file));if(loaded==null||(loaded.Schema!=1&&loaded.Schema!=2)||!Hex(loaded.Installation,32)||(!Hex(loaded.Owner,64)&&loaded.Owner!="")||loaded.Queue==null||loaded.Queue.Count>50||(!Hex(loaded.OwnerConnection,64)&&loaded.OwnerConnection!="")||loaded.Seen==null||loaded.Seen.Count>500||loaded.Seen.Any(x=>!Hex(x,64)))throw new IOException();foreach(HubReport r in loaded.Queue)Validate(r);loaded.Schema=2;saved=loaded;}else{Save();NewlyCreatedInstallation=saved.Installation;}Prune();if(!enabled)saved.Queue.RemoveAll(r=>r.Kind!="bug");CollapseAutomatic();Save();UpdateStatus();}catch(Exception){unreadable=true;Status="Reports could not be opened. The original queue was kept.";}}
 /// <summary>
 /// A real change restarts Since and bumps the revision. Turning consent off removes every queued
 /// automatic report even when it was already off; bug reports stay.
 /// </summary>
 internal void SetEnabled(bool value){lock(sync){if(unreadable)return;if(enabled!=value){saved.Since=now();++consentRevision;activeAutomaticSend?.Cancel();}enabled=value;if(!value)saved.Queue.RemoveAll(r=>r.Kind!="bug");try{Save();UpdateStatus();}catch{Status="The report preference is saved, but the local queue is unavailable.";}}if(!value)WowScanner.Reset();}
 /// <summary>
 /// owner must be 64 lowercase hex characters or empty, and connection must be 64 hex characters or
 /// null. The last manual result is forgotten on sign-out, on a different connection, or on a
 /// different owner. Passing a connection records it and adopts reports Manual held as pending for
 /// that same connection: a report filed under connection C before sign-in gains the owner once
 /// SetOwner(owner, C) runs.
 /// </summary>
 internal void SetOwner(string owner,string connection=null){if(!Hex(owner,64)&&owner!="")throw new ArgumentException("Invalid report owner.");if(connection!=null&&!Hex(connection,64))throw new ArgumentException("Invalid report connection.");lock(sync){if(unreadable)return;if(owner==""||(connection!=null&&connection!=lastManualConnection)||(lastManual!=null&&lastManual.Owner!=""&&lastManual.Owner!=owner))lastManual=null;if(saved.Owner!=owner||owner=="")saved.OwnerConnection="";saved.Owner=owner;if(owner!=""&&connection!=null){saved.OwnerConnection=connection;foreach(HubReport r in saved.Queue.Where(item=>item.PendingOwner&&item.PendingConnection==connection)){r.Owner=owner;r.PendingOwner=false;r.PendingConnection=null;}}try{Save();}catch{Status="Reports could not be saved. Normal launcher use is unaffected.";}}}
 /// <summary>
 /// Builds a report that is not yet queued, stamped with the current consent revision, installation
 /// and owner. Inputs are normalized to what Validate accepts: unknown expansions become "none",
 /// generations outside 1..int.MaxValue become null, the action goes through Category, and null
 /// diagnostics become empty. Utc is kept to whole seconds with a Z suffix.
 /// </summary>
 internal HubReport Create(string kind,string expansion,long? generation,string action,string diagnostics){lock(sync){var version=Environment.OSVersion.Version;return new HubReport{ConsentRevision=consentRevision,Installation=saved.Installation,Owner=saved.Owner,Kind=kind,Utc=now().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture),Version=typeof(HubReports).Assembly.GetName().Version.ToString(),Os="Windows "+version.Major+"."+version.Minor+"."+version.Build,Expansion=new[]{"vanilla","tbc","wrath"}.Contains(expansion)?expansion:"none",Generation=generation>0&&generation<=int.MaxValue?generation:(long?)null,Action=Category(action),Diagnostics=diagnostics??""};}}
 /// <summary>
 /// Returns false instead of throwing on any failure. The code is the HResult as eight hex digits,
 /// so -2147024894 becomes 0x80070002. At most 24 frames are kept, each cleaned to the identifier
 /// alphabet and cut to 180 characters. Enqueue is asked to collapse, so a repeat of a failure
 /// already in the queue is not added.
 /// </summary>
 internal bool Capture(Exception error,bool fatal,string expansion,long? generation,string action,string diagnostics,List<string> exactHistory=null){if(!Enabled||error==null)return false;try{var report=Create(fatal?"launcher-crash":"launcher-error",expansion,generation,action,diagnostics);report.History=exactHistory;report.Error.Type=Identifier(error.GetType().FullName,160);report.Error.Code="0x"+((uint)error.HResult).ToString("X8");report.Error.Frames=(new StackTrace(error,false).GetFrames()??new StackFrame[0]).Select(frame=>frame.GetMethod()).Where(method=>method!=null).Select(method=>Identifier((method.DeclaringType?.FullName??"unknown")+"."+method.Name,180)).Take(24).ToList();return Enqueue(report,true);}catch{return false;}}
 /// <summary>
 /// Lengths are checked on the raw text before Clean, and emptiness after it, so text made only of
 /// removable content is refused. lastManual is cleared first, so a failed attempt leaves no stale
 /// result. When the connection is not the one the saved owner signed in with, the report is saved
 /// without an owner and marked pending until SetOwner sees that connection. Returns the new
 /// report's Id; a failed save throws.
 /// </summary>
 internal string Manual(string summary,string description,string expansion,long? generation,string diagnostics,string connection=null,List<string> timeline=null){if(connection!=null&&!Hex(connection,64))throw new ArgumentException("Invalid report connection.");lock(sync){lastManual=null;if(summary==null||summary.Length>120||description==null||description.Length>3000)throw new ArgumentException("Use a title of up to 120 characters and details of up to 3,000 characters.");var report=Create("bug",expansion,generation,"report",diagnostics);report.Timeline=timeline;report.Summary=Clean(summary,120);report.Description=Clean(description,3000);if(report.Summary.Length==0||report.Description.Length==0)throw new ArgumentException("Describe the problem before sending it.");report.Owner=saved.Owner;if(connection!=null&&(saved.OwnerConnection!=connection||saved.Owner=="")){report.Owner="";report.PendingOwner=true;report.PendingConnection=connection;}if(!Enqueue(report))throw new IOException("The report could not be saved. Try again.");lastManual=report;lastManualConnection=connection;lastManualReceived=false;return report.Id;}}
 /// <summary>
 /// Answers only for the connection, and optionally the id, of the latest manual report, and
 /// returns an empty string otherwise. A report that is no longer queued and was never marked
 /// received was removed some other way, for example refused by the receiver or pruned, so delivery
 /// is reported as unconfirmed.
 /// </summary>
 internal string ManualResult(string connection,out bool received,string id=null){lock(sync){received=false;if(connection==null||connection!=lastManualConnection||lastManual==null||(id!=null&&id!=lastManual.Id))return "";received=lastManualReceived;if(received)return "Report received. Reference: "+lastManual.Id.Substring(0,8)+".";return saved.Queue.Contains(lastManual)?"Report saved locally. It will retry when the website is available.":"Delivery could not be confirmed.";}}
 /// <summary>
 /// Folder matching ignores case. The set is built outside the lock and swapped in whole.
 /// </summary>
 internal void SetCrashFolders(IEnumerable<string> folders){var exact=new HashSet<string>(folders,StringComparer.OrdinalIgnoreCase);lock(sync)crashFolders=exact;}
 /// <summary>
 /// Until SetCrashFolders is first called, every folder is allowed.
 /// </summary>
 internal bool CanScanCrashFolder(string folder){lock(sync)return crashFolders==null||crashFolders.Contains(folder);}
 /// <summary>
 /// Validate runs outside the lock and throws for a malformed report, so callers that must not
 /// throw wrap this call. Bug reports are accepted whenever the queue is readable; automatic ones
 /// need current consent. A crashStamp also requires that Since still equals consentSince, that the
 /// folder is allowed, and that the stamp is unseen. Seen keeps 500 stamps: when it is full, the
 /// oldest gets an empty receipt file before the new stamp is appended, so Seen still finds it. A
 /// save failure rolls back both the queue and Seen.
 /// </summary>
 internal bool Enqueue(HubReport report,bool collapse=false,string crashStamp=null,DateTimeOffset? consentSince=null,string crashFolder=null){if(report.History==null&&history!=null)report.History=history();Validate(report);lock(sync){if(unreadable||((!enabled||suspended||report.ConsentRevision!=consentRevision)&&report.Kind!="bug"))return false;if(crashStamp!=null&&(suspended||saved.Since!=consentSince||(crashFolders!=null&&!crashFolders.Contains(crashFolder))||Seen(crashStamp)))return false;Prune();if(saved.Queue.Count>=50){Status="The report queue is full. Reconnect to send waiting reports.";return false;}if(report.Kind!="bug"&&saved.Queue.Count(item=>item.Kind!="bug")>=AutomaticLimit)return false;if(collapse&&saved.Queue.Any(item=>SameFailure(item,report)))return false;var oldSeen=saved.Seen;saved.Queue.Add(report);try{if(crashStamp!=null){if(oldSeen.Count==500){string old=OlderCrashReceipt(oldSeen[0]);Directory.CreateDirectory(Path.GetDirectoryName(old));HubPublisher.GuardDirectory(Path.GetDirectoryName(old));if(!File.Exists(old))using(new FileStream(old,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){}}saved.Seen=oldSeen.Skip(oldSeen.Count==500?1:0).Append(crashStamp).ToList();}Save();UpdateStatus();return true;}catch{saved.Seen=oldSeen;saved.Queue.Remove(report);Status="The report could not be saved locally.";return false;}}}
 /// <summary>
 /// Error.Type becomes Operation.&lt;category&gt;.&lt;code&gt;, with "unexpected" when code is
 /// null. Validate accepts a game exit only with action launch and code early-exit, and a WebView
 /// failure only with action startup and code webview. Any other combination makes Enqueue throw,
 /// which is caught here and returns false.
 /// </summary>
 internal bool CaptureOperation(string action,string expansion,long? generation,string code,string diagnostics,HubWebViewFailure webView=null,HubGameExit gameExit=null,List<string> incident=null,string incidentConnection=null,List<string> exactHistory=null,Exception error=null){if(!Enabled)return false;var report=Create("launcher-error",expansion,generation,action,diagnostics);report.Error.Type="Operation."+Category(action)+"."+(code??"unexpected");report.Timeline=incident;report.IncidentConnection=incidentConnection;report.History=exactHistory;report.WebView=webView;report.GameExit=gameExit;if(gameExit!=null)report.Error.Code=gameExit.HexCode;else if(code=="io"||code=="file-busy")report.Error.Code=WindowsErrorNumber(error);try{return Enqueue(report,true);}catch{return false;}}
 /// <summary>
 /// Walks the exception and its inner exceptions. A Win32Exception with a native code of 1 to 65535
 /// is folded into the Win32 HRESULT form, so code 32 gives 0x80070020. An IOException or
 /// UnauthorizedAccessException whose HResult facility is 7 (Win32) is returned unchanged. Returns
 /// empty when nothing matches.
 /// </summary>
 internal static string WindowsErrorNumber(Exception error){for(Exception current=error;current!=null;current=current.InnerException){var win=current as System.ComponentModel.Win32Exception;if(win!=null&&win.NativeErrorCode>0&&win.NativeErrorCode<=65535)return "0x"+((uint)(unchecked((int)0x80070000)|win.NativeErrorCode)).ToString("X8",CultureInfo.InvariantCulture);if((current is IOException||current is UnauthorizedAccessException)&&((unchecked((uint)current.HResult)>>16)&0x1fff)==7)return "0x"+((uint)current.HResult).ToString("X8",CultureInfo.InvariantCulture);}return "";}
 /// <summary>
 /// Stores the resume offset for one crash folder in a 16-byte file: the UTC ticks of since, then
 /// the offset. The file name hashes the uppercased full path, so spellings that differ only in
 /// case share one file. A read returns the offset only when the stored ticks equal since, so a new
 /// consent window starts again from zero. A write skips unchanged bytes and does not create a file
 /// just to record zero. IO and access errors return 0.
 /// </summary>
 internal long ScanPosition(string folder,DateTimeOffset since,long? next=null){try{string dir=Path.Combine(root,"CrashScan");HubPublisher.GuardDirectory(dir);string hash=Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(Path.GetFullPath(folder).ToUpperInvariant()));string file=Path.Combine(dir,hash);if(File.Exists(file)&&((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0||new FileInfo(file).Length>32))return 0;if(next!=null){if(next==0&&!File.Exists(file))return 0;Directory.CreateDirectory(dir);var bytes=BitConverter.GetBytes(since.UtcTicks).Concat(BitConverter.GetBytes(next.Value)).ToArray();if(!File.Exists(file)||!File.ReadAllBytes(file).SequenceEqual(bytes))AtomicFile.Write(file,bytes);return next.Value;}if(!File.Exists(file))return 0;var payload=File.ReadAllBytes(file);return payload.Length==16&&BitConverter.ToInt64(payload,0)==since.UtcTicks?Math.Max(0,BitConverter.ToInt64(payload,8)):0;}catch(IOException){return 0;}catch(UnauthorizedAccessException){return 0;}}
 /// <summary>
 /// Removes automatic reports that carry an incident timeline and cancels the automatic send in
 /// flight. If the shorter queue cannot be saved, automatic sending is suspended.
 /// </summary>
 internal void ForgetIncidentReports(){lock(sync){if(unreadable)return;activeAutomaticSend?.Cancel();if(saved.Queue.RemoveAll(r=>r.Kind!="bug"&&r.Timeline!=null)>0)try{Save();}catch{suspended=true;}}}
 /// <summary>
 /// Spreads receipts over folders named by the stamp's first two hex characters; the remaining 62
 /// form the file name. A malformed stamp throws.
 /// </summary>
 private string OlderCrashReceipt(string hash){if(!Hex(hash,64))throw new ArgumentException("Invalid crash fingerprint.");string dir=Path.Combine(root,"CrashReceipts",hash.Substring(0,2));HubPublisher.GuardDirectory(dir);return Path.Combine(dir,hash.Substring(2));}
 /// <summary>
 /// Checks the in-memory list, then the receipt files written when stamps rolled off it. Throws for
 /// a stamp that is not 64 lowercase hex characters.
 /// </summary>
 internal bool Seen(string hash){lock(sync)return saved.Seen.Contains(hash)||File.Exists(OlderCrashReceipt(hash));}
 /// <summary>
 /// The consent, revision and queue checks and the start of the send all happen inside one lock.
 /// SetEnabled or SuspendAutomatic therefore either finds activeAutomaticSend and cancels it, or
 /// runs first and makes the check fail. Returns false when the report is skipped; failures of the
 /// send itself propagate. The finally block clears activeAutomaticSend only if no newer send has
 /// replaced it.
 /// </summary>
 private async Task<bool> SendAutomatic(HubReport report,long revision,Func<HubReport,CancellationToken,Task> send,CancellationToken cancel){using(var attempt=CancellationTokenSource.CreateLinkedTokenSource(cancel)){try{Task pending;lock(sync){if(!Enabled||revision!=consentRevision||!saved.Queue.Contains(report))return false;attempt.Token.ThrowIfCancellationRequested();activeAutomaticSend=attempt;pending=send(report,attempt.Token);}await pending.ConfigureAwait(false);return true;}finally{lock(sync)if(activeAutomaticSend==attempt)activeAutomaticSend=null;}}}
 /// <summary>
 /// Sends the reports this owner may send, oldest first, and on a manual send the player's own
 /// reports first. A report's wire choices are fixed and saved on its first send, so a retry keeps
 /// its shape; a receiver without a fixed choice leaves the report waiting. A refused report is
 /// dropped so it cannot block the queue; any other failure stops the pass and keeps the rest.
 /// </summary>
 internal async Task FlushAsync(string owner,Func<HubReport,CancellationToken,Task> send,CancellationToken cancel,bool history,bool install,bool details,bool manual,bool timeline){await sending.WaitAsync(cancel).ConfigureAwait(false);try{List<HubReport> due;lock(sync){if(unreadable)return;due=saved.Queue.Where(r=>!r.PendingOwner&&(r.Owner==owner||r.Owner=="")).OrderBy(r=>manual&&r.Kind!="bug"?1:0).ToList();}foreach(HubReport report in due){cancel.ThrowIfCancellationRequested();if(!PrepareWires(report,history,install,details,timeline))continue;try{if(report.Kind=="bug")await send(report,cancel).ConfigureAwait(false);else{long? grant=AutomaticGrant;if(grant==null||!await SendAutomatic(report,grant.Value,send,cancel).ConfigureAwait(false))continue;}}catch(HubReportItemRejected){Delivered(report,false);continue;}Delivered(report,true);}}finally{sending.Release();}}
 /// <summary>
 /// An incident timeline goes only to the connection it was recorded under.
 /// </summary>
 private bool PrepareWires(HubReport r,bool history,bool install,bool details,bool timeline){lock(sync){if(!saved.Queue.Contains(r)||r.HistoryWire==true&&!history||r.InstallWire==true&&!install||r.DetailsWire==true&&!details||r.TimelineWire==true&&!timeline)return false;if(r.HistoryWire!=null&&r.InstallWire!=null&&r.DetailsWire!=null&&r.TimelineWire!=null)return true;r.HistoryWire=r.HistoryWire??history;r.InstallWire=r.InstallWire??install;r.DetailsWire=r.DetailsWire??details;r.TimelineWire=r.TimelineWire??(timeline&&(r.IncidentConnection==null||r.IncidentConnection==saved.OwnerConnection));try{Save();return true;}catch{return false;}}}
 /// <summary>
 /// Removes a report that was sent or refused. Only a received one marks the latest manual report
 /// as received for ManualResult. The status is refreshed even when saving fails.
 /// </summary>
 private void Delivered(HubReport r,bool received){lock(sync){saved.Queue.Remove(r);if(received&&r==lastManual)lastManualReceived=true;UpdateStatus();try{Save();}catch{Status="Reports could not be saved. Normal launcher use is unaffected.";}}}
 /// <summary>
 /// Matches by report Id and returns false for unknown ids.
 /// </summary>
 internal bool IsPending(string id){lock(sync)return saved.Queue.Any(r=>r.Id==id);}
 /// <summary>
 /// Runs at load. It keeps the first of each group of matching launcher errors or crashes (other
 /// kinds are never collapsed here), then removes the oldest automatic reports beyond
 /// AutomaticLimit; for example, 45 retained automatic reports lose their first 5.
 /// </summary>
 private void CollapseAutomatic(){var keep=new List<HubReport>();foreach(HubReport report in saved.Queue)if(!((report.Kind=="launcher-error"||report.Kind=="launcher-crash")&&keep.Any(item=>SameFailure(item,report))))keep.Add(report);var retainedAutomatic=keep.Where(item=>item.Kind!="bug").ToList();foreach(HubReport overflow in retainedAutomatic.Take(Math.Max(0,retainedAutomatic.Count-AutomaticLimit)))keep.Remove(overflow);saved.Queue=keep;}
 /// <summary>
 /// A report with an incident timeline never matches. Otherwise every identifying field must agree,
 /// including owner, pending-connection state and the full frame list, so reports for different
 /// owners stay separate.
 /// </summary>
 private static bool SameFailure(HubReport a,HubReport b)=>a.Timeline==null&&b.Timeline==null&&a.Kind==b.Kind&&a.Action==b.Action&&a.Expansion==b.Expansion&&a.Generation==b.Generation&&a.Version==b.Version&&a.Owner==b.Owner&&a.PendingOwner==b.PendingOwner&&a.PendingConnection==b.PendingConnection&&a.Error.Type==b.Error.Type&&a.Error.Code==b.Error.Code&&a.Error.Frames.SequenceEqual(b.Error.Frames)&&a.WebView?.Kind==b.WebView?.Kind&&a.WebView?.Reason==b.WebView?.Reason&&a.WebView?.Runtime==b.WebView?.Runtime;
 /// <summary>
 /// A cancellation counts only when it is wrapped inside another exception, not when it is the
 /// error itself. Account errors count only for status 500 and above.
 /// </summary>
 internal static bool IsConnectionFailure(Exception error){for(Exception current=error;current!=null;current=current.InnerException)if(current is HttpRequestException||current is System.Net.WebException||current is SocketException||current is TimeoutException||(current is OperationCanceledException&&current!=error)||(current is HubAccountsException account&&account.StatusCode>=500))return true;return false;}
 /// <summary>
 /// Removes reports older than seven days and any whose Utc cannot be parsed.
 /// </summary>
 private void Prune(){DateTimeOffset limit=now().AddDays(-7);saved.Queue.RemoveAll(r=>{DateTimeOffset at;return !DateTimeOffset.TryParse(r.Utc,out at)||at<limit;});}
 private void UpdateStatus(){Status=saved.Queue.Count==0?"No reports waiting to send.":saved.Queue.Count+" report(s) saved locally, waiting to send.";}
 /// <summary>
 /// The directory is guarded both before and after it is created, and an existing queue file that
 /// is a reparse point is refused. The serialized queue must fit the same 1 MiB limit the
 /// constructor enforces on load, or an IOException is thrown before anything is written.
 /// </summary>
 private void Save(){HubPublisher.GuardDirectory(root);Directory.CreateDirectory(root);HubPublisher.GuardDirectory(root);if(File.Exists(file)&&(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException();byte[] bytes=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(saved));if(bytes.Length>1024*1024)throw new IOException("The bounded report queue is full.");AtomicFile.Write(file,bytes);}
 /// <summary>
 /// Maps the detailed categories onto the coarser ones, e.g. profile-save becomes accounts; other
 /// values pass through.
 /// </summary>
 internal static string LegacyAction(string action){switch(action){case "renderer-install": case "skin-setting": return "content";case "profile-save": return "accounts";case "profile-launch": return "launch";default: return action;}}
 /// <summary>
 /// Turns an action name into a fixed category. Every result maps to itself, which Validate relies
 /// on when it checks that r.Action equals Category(r.Action). For example, profileLaunch gives
 /// profile-launch, addonSync gives addon through the prefix rule, and null or unknown names give
 /// idle.
 /// </summary>
 internal static string Category(string action){if(DetailedActions.Contains(action))return action;switch(action){case "rendererInstall": return "renderer-install";case "skinSetting": return "skin-setting";case "applyVisualSelection": case "contentOption": return "content";case "profileSave": return "profile-save";case "profileRestore": return "accounts";case "profileLaunch": return "profile-launch";case "reportReference": case "deliveryReports": case "loadReports": case "sendProblem": case "signInReports": case "sharedReports": case "journeyReports": case "startupSupport": case "releaseReports": case "actionStatsConsent": case "actionStatsReports": case "reliabilityConsent": case "reliabilityReports": case "reportStatus": return "report";case "downloadClient": case "client-install": return "client-install";}if(new[]{"startup","check","update","launch","addon","content","copy","accounts","publisher","report","idle"}.Contains(action))return action;if((action??"").StartsWith("addon",StringComparison.Ordinal))return "addon";if((action??"").StartsWith("publisher",StringComparison.Ordinal))return "publisher";if(new[]{"copySetup","duplicate"}.Contains(action))return "copy";if(new[]{"clientAutoLogin","clientTweaks","clientGraphics","content"}.Contains(action))return "content";if(new[]{"connect","refreshAccounts","disconnect","accountWindow"}.Contains(action))return "accounts";return "idle";}
 /// <summary>
 /// Strips control characters except tab, line feed and carriage return. It then replaces with
 /// markers: token-shaped strings, key=value text naming private fields, URLs, drive and network
 /// paths, e-mail addresses and IPv4-shaped numbers. Finally it trims and truncates to max.
 /// Validate requires stored text to come out of another pass unchanged.
 /// </summary>
 internal static string Clean(string value,int max){value=value??"";value=Regex.Replace(value,"[\\x00-\\x08\\x0B\\x0C\\x0E-\\x1F\\x7F]","",RegexOptions.CultureInvariant);value=Regex.Replace(value,"[a-f0-9]{24}\\.[a-f0-9]{64}|\\bBearer\\s+[^\\s]+","[token removed]",RegexOptions.IgnoreCase);value=Regex.Replace(value,"\\b(?:password|passwd|token|secret|email|username|account|character|computer|machine)\\s*[:=][^\\r\\n]*","[private value removed]",RegexOptions.IgnoreCase);value=Regex.Replace(value,"(?:https?://|[A-Za-z]:[\\\\/]|\\\\\\\\)[^\\r\\n<>]+","[address or path removed]",RegexOptions.IgnoreCase);value=Regex.Replace(value,"[A-Z0-9._%+\\-]+@[A-Z0-9.\\-]+\\.[A-Z]{2,}","[email removed]",RegexOptions.IgnoreCase);value=Regex.Replace(value,"\\b(?:[0-9]{1,3}\\.){3}[0-9]{1,3}\\b","[address removed]",RegexOptions.CultureInvariant);value=value.Trim();return value.Length>max?value.Substring(0,max):value;}
 /// <summary>
 /// Replaces every character outside the set Validate allows for error types and frames with an
 /// underscore, then truncates; null yields an empty string.
 /// </summary>
 private static string Identifier(string value,int max){value=Regex.Replace(value??"","[^A-Za-z0-9_.+`<>:-]","_",RegexOptions.CultureInvariant);return value.Length>max?value.Substring(0,max):value;}
    /// <summary>
    /// Accepts only lowercase hex of exactly size characters; null fails.
    /// </summary>
    private static bool Hex(string value,int size)=>value!=null&&value.Length==size&&Regex.IsMatch(value,@"\A[a-f0-9]+\z",RegexOptions.CultureInvariant);
 /// <summary>
 /// Allows only a fixed set of line shapes, at most 20 non-empty lines and 5000 characters.
 /// Carriage returns are dropped and blank lines ignored, so an empty string passes.
 /// </summary>
 internal static bool SafeDiagnostics(string value){if(value==null||value.Length>5000)return false;string[] lines=value.Replace("\r","").Split('\n').Where(x=>x.Length>0).ToArray();return lines.Length<=20&&lines.All(line=>Regex.IsMatch(line,@"\A(?:GarveNia diagnostics|Version: (?:[0-9.]{5,24}|unknown)|Update source: (?:development preview|signed player release)|Authenticated generation: (?:[0-9]{1,10}|not checked)|Last action: (?:check|update|launch|client-install|none)|Result: (?:working|completed|needs attention|cancelled|not checked)|Client-list recovery needed: (?:yes|no)|(?:unchecked|ready|running|checking|updating|update|blocked|missing|error): [0-9]{1,5})\z"));}
 /// <summary>
 /// Throws InvalidDataException for any report that breaks the queue's rules. Among them: bug
 /// reports must have a summary and description, and automatic ones neither; stored text must
 /// already be Clean; a pending owner means an empty owner and a 64-hex pending connection, and
 /// without one there is no pending connection; game exits and WebView failures are allowed only on
 /// their matching operation errors.
 /// </summary>
 internal static void Validate(HubReport r){if(r==null||r.Schema!=1||!Hex(r.Id,32)||!Hex(r.Installation,32)||(!Hex(r.Owner,64)&&r.Owner!="")||!new[]{"bug","launcher-crash","launcher-error","wow-crash"}.Contains(r.Kind)||!Regex.IsMatch(r.Utc??"",@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z\z")||!DateTimeOffset.TryParse(r.Utc,out _)||!Version.TryParse(r.Version,out _)||!Regex.IsMatch(r.Os??"",@"\AWindows [0-9]{1,2}\.[0-9]{1,2}\.[0-9]{1,6}\z")||!new[]{"vanilla","tbc","wrath","none"}.Contains(r.Expansion)||r.Action!=Category(r.Action)||(r.Generation!=null&&(r.Generation<1||r.Generation>int.MaxValue))||r.Error==null||r.Error.Frames==null||r.Error.Frames.Count>24||(r.GameExit!=null&&!r.GameExit.Early)||(r.GameExit!=null&&(r.Kind!="launcher-error"||r.Action!="launch"||r.Error.Type!="Operation.launch.early-exit"||r.Error.Code!=r.GameExit.HexCode))||(r.WebView!=null&&!r.WebView.Valid)||(r.WebView!=null&&(r.Kind!="launcher-error"||r.Action!="startup"||r.Error.Type!="Operation.startup.webview"))||(r.PendingOwner&&(r.Owner!=""||!Hex(r.PendingConnection,64)))||(!r.PendingOwner&&r.PendingConnection!=null)||!Regex.IsMatch(r.Error.Type??"",@"\A[A-Za-z0-9_.+`<>:-]{0,160}\z")||!Regex.IsMatch(r.Error.Code??"",@"\A(?:0x[A-Fa-f0-9]{8}|[0-9]{1,5})?\z")||!Regex.IsMatch(r.Error.Build??"",@"\A[0-9]{0,6}\z")||r.Error.Frames.Any(f=>!Regex.IsMatch(f??"",@"\A[A-Za-z0-9_.+`<>:-]{1,180}\z"))||r.Summary==null||r.Summary.Length>120||r.Description==null||r.Description.Length>3000||(r.Timeline!=null&&!HubIncidents.Safe(r.Timeline))||(r.IncidentConnection!=null&&!Hex(r.IncidentConnection,64))||!SafeDiagnostics(r.Diagnostics)||(r.History!=null&&!HubOperationHistory.SafeRows(r.History))||Clean(r.Summary,120)!=r.Summary||Clean(r.Description,3000)!=r.Description||(r.Kind!="bug"&&(r.Summary!=""||r.Description!=""))||(r.Kind=="bug"&&(r.Summary==""||r.Description==""))) throw new InvalidDataException("Invalid saved report.");}
}}
