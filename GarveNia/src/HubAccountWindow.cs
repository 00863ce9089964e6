/*
 * Hosts a WebView2 browser in a WinForms window that shows the account pages of a configured
 * website, or of a loopback HTTP test origin when one is given. Callers open a page view or post a
 * website session through OpenPage or OpenSession. Both wait on a one-slot gate, start the browser
 * once through EnsureReady, and then navigate through NavigateAndWait. NavigateAndWait waits up to
 * 30 seconds for its own navigation to finish and falls back to the site's main page on a 404. A
 * version counter, bumped by InvalidateNavigations and Dispose, cancels callers that were queued
 * before the bump. Failures hide the browser behind an error label, and a user close only hides
 * the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    internal sealed class HubAccountWindow : Form
    {
        /// <summary>
        /// Passed to CreateAsync as the user data folder, so cookies and storage live there until
        /// ClearSession wipes the profile.
        /// </summary>
        private readonly string profileDirectory;
        private readonly HubWebsiteEnvironment website;
        /// <summary>
        /// When non-null, MapWebsiteAddress swaps every website address onto this origin's
        /// authority, and navigation trust checks compare against it instead of the website.
        /// </summary>
        private readonly Uri testOrigin;
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly Label status = new Label
        {
            Dock = DockStyle.Top, Height = 34, Padding = new Padding(12, 8, 12, 0),
            ForeColor = Color.Gainsboro, BackColor = Color.FromArgb(22, 23, 25),
            Text = "Opening your account…"
        };
        private readonly Label connectionError = new Label
        {
            Dock = DockStyle.Fill, Padding = new Padding(32),
            ForeColor = Color.Gainsboro, BackColor = Color.FromArgb(14, 15, 17),
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false, Visible = false
        };
        /// <summary>
        /// Created once by EnsureReady and never reset, so a failed start stays failed for this
        /// window and InitializationFailed keeps reporting it.
        /// </summary>
        private Task initialization;
        /// <summary>
        /// Has a single slot, so OpenPage, OpenSession and ClearSession run one at a time in
        /// arrival order.
        /// </summary>
        private readonly SemaphoreSlim navigationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Callers snapshot this before waiting on the gate. For example, OpenPage captures 3,
        /// ShowConnectionError bumps the counter to 4, and OpenPage then throws
        /// OperationCanceledException once it gets the gate.
        /// </summary>
        private int navigationVersion;
        /// <summary>
        /// Holds a random token sent as a header on the session POST. The request filter rewrites
        /// only a request carrying this exact value, then clears it so the rewrite happens once.
        /// </summary>
        private string pendingNativePostMarker;
        /// <summary>
        /// Set only by ExitWindow. It lets OnFormClosing really close instead of hiding.
        /// </summary>
        private bool disposingForReal;
        /// <summary>
        /// Set when a 404 triggered the fallback navigation, which keeps the normal status text
        /// from replacing the fallback notice. Each OpenPage and OpenSession resets it.
        /// </summary>
        private bool usedFallback;
        /// <summary>
        /// While true, the general NavigationCompleted handler leaves the error view alone.
        /// ShowOpeningPage clears it.
        /// </summary>
        private bool showingConnectionError;
        /// <summary>
        /// True for the duration of NavigateAndWait, so the general completion handler does not
        /// also report tracked navigations.
        /// </summary>
        private bool navigationInProgress;
        /// <summary>
        /// Always one of "accounts", "register" or "login". Together with activeApproval, it picks
        /// the fallback address.
        /// </summary>
        private string activeView = "accounts";
        private HubDeviceAuthorization activeApproval;
        /// <summary>
        /// Filled only when a test origin is set, with request headers and status codes.
        /// DiagnosticsForSmoke returns it.
        /// </summary>
        private readonly JObject smokeNetwork = new JObject();
        /// <summary>
        /// Raised after a successful navigation and also when a user close hides the window.
        /// </summary>
        internal event EventHandler AccountPageChanged;
        internal bool BrowserReady { get { return web.CoreWebView2 != null; } }

        /// <summary>
        /// Reports false before the first open, because initialization is still null then.
        /// </summary>
        internal bool InitializationFailed
        {
            get { return initialization != null && (initialization.IsFaulted || initialization.IsCanceled); }
        }

        public HubAccountWindow(string profileDirectory) : this(profileDirectory, HubWebsiteEnvironment.Production, null) { }
        public HubAccountWindow(string profileDirectory, HubWebsiteEnvironment environment) : this(profileDirectory, environment, null) { }
        internal HubAccountWindow(string profileDirectory, Uri testOrigin) : this(profileDirectory, HubWebsiteEnvironment.Production, testOrigin) { }

        internal HubAccountWindow(string profileDirectory, HubWebsiteEnvironment environment, Uri testOrigin)
        {
            if (testOrigin != null && (!testOrigin.IsAbsoluteUri || testOrigin.Scheme != Uri.UriSchemeHttp
                || !testOrigin.IsLoopback || testOrigin.UserInfo.Length != 0 || testOrigin.AbsolutePath != "/"
                || testOrigin.Query.Length != 0 || testOrigin.Fragment.Length != 0))
            {
                throw new ArgumentException("The account smoke origin must be loopback HTTP.", "testOrigin");
            }
            this.testOrigin = testOrigin;
            website = environment ?? throw new ArgumentNullException("environment");
            this.profileDirectory = profileDirectory;
            Text = "Norrimex · Accounts";
            BackColor = Color.FromArgb(14, 15, 17);
            AutoScaleMode = AutoScaleMode.None;
            // The size is 1000×800 logical pixels scaled by DPI and clamped to the working area.
            // For example, at 144 DPI the scale is 1.5, which gives 1500×1200; on a 1920×1040
            // working area that becomes 1500×1040.
            var workingArea = Screen.FromControl(this).WorkingArea;
            // Mono's WinForms has no DeviceDpi, so it is read only through a method never compiled there.
            double scale = (Type.GetType("Mono.Runtime") != null ? 96 : FormDeviceDpi()) / 96.0;
            Size = new Size(Math.Min((int)(1000 * scale), workingArea.Width), Math.Min((int)(800 * scale), workingArea.Height));
            MinimumSize = new Size(640, 480); StartPosition = FormStartPosition.CenterParent;
            web.DefaultBackgroundColor = BackColor;
            // The fill controls are added before the top-docked status label, so the label claims
            // its strip first and the browser and error label fill the rest.
            Controls.Add(web); Controls.Add(connectionError); Controls.Add(status);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int FormDeviceDpi() => DeviceDpi;

        /// <summary>
        /// Starts Initialize on the first call and hands every caller the same task afterwards,
        /// including a faulted one.
        /// </summary>
        private Task EnsureReady()
        {
            if (initialization == null) { initialization = Initialize(); }
            return initialization;
        }

        private async Task Initialize()
        {
            // Reading both Handle properties forces the form and control windows to exist before
            // the CoreWebView2 is attached to them.
            var handle = Handle;
            var webviewHandle = web.Handle;
            // A null browser folder selects the installed runtime, and the profile directory keeps
            // this window's browsing data apart.
            var environment = await CoreWebView2Environment.CreateAsync(null, profileDirectory);
            await web.EnsureCoreWebView2Async(environment);
            // The session address goes through MapWebsiteAddress, so in test mode the interception
            // filter watches the test origin's session path.
            var nativeSessionAddress = MapWebsiteAddress(website.WebsiteSessionUri.AbsoluteUri);
            web.CoreWebView2.AddWebResourceRequestedFilter(nativeSessionAddress, CoreWebView2WebResourceContext.Document);
            web.CoreWebView2.WebResourceRequested += (s, e) =>
            {
                // All four conditions must hold: a pending marker, the POST method, the exact
                // session address, and a matching header. Any other document request passes
                // through unchanged.
                if (pendingNativePostMarker == null || e.Request.Method != "POST" || e.Request.Uri != nativeSessionAddress
                    || !e.Request.Headers.Contains("X-Norrimex-Native-Handoff")
                    || e.Request.Headers.GetHeader("X-Norrimex-Native-Handoff") != pendingNativePostMarker)
                {
                    return;
                }
                // The marker is cleared before editing the request, so a repeated POST is not
                // rewritten. The marker header is removed, and Origin is set to the scheme, host
                // and port of the test origin or the website.
                pendingNativePostMarker = null;
                e.Request.Headers.RemoveHeader("X-Norrimex-Native-Handoff");
                e.Request.Headers.SetHeader("Origin", (testOrigin ?? website.WebsiteUri).GetLeftPart(UriPartial.Authority));
            };
            if (testOrigin != null)
            {
                // Applies only in test mode. It watches every request context under
                // launcher-session so that the headers the page actually sent can be recorded.
                web.CoreWebView2.AddWebResourceRequestedFilter(testOrigin.AbsoluteUri + "account/launcher-session/*", CoreWebView2WebResourceContext.All);
                web.CoreWebView2.WebResourceRequested += (s, e) =>
                {
                    if (e.Request.Method != "POST") { return; }
                    foreach (var name in new[] { "Origin", "Sec-Fetch-Site", "Content-Type" })
                    {
                        // A missing header is stored as "[absent]". Each later POST overwrites the
                        // earlier values.
                        smokeNetwork[name] = e.Request.Headers.Contains(name) ? e.Request.Headers.GetHeader(name) : "[absent]";
                    }
                };
                web.CoreWebView2.WebResourceResponseReceived += (s, e) =>
                {
                    Uri request;
                    if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out request)
                        && request.AbsolutePath == "/account/launcher-session/")
                    {
                        smokeNetwork["handoffStatus"] = e.Response.StatusCode;
                    }
                };
                // Every completed navigation overwrites these two values, so they describe the
                // last one.
                web.CoreWebView2.NavigationCompleted += (s, e) => { smokeNetwork["navigationStatus"] = e.HttpStatusCode; smokeNetwork["navigationSuccess"] = e.IsSuccess; };
            }
            var settings = web.CoreWebView2.Settings;
            // Host objects, web messages, dev tools, context menus, the status bar and autofill
            // are all switched off for the page.
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            // Every permission prompt is denied and every download is cancelled without asking the
            // user.
            web.CoreWebView2.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            web.CoreWebView2.DownloadStarting += (s, e) => e.Cancel = true;
            web.CoreWebView2.NavigationStarting += (s, e) =>
            {
                // about:blank is always allowed because ClearSession navigates there before wiping
                // data.
                if (e.Uri == "about:blank") { return; }
                if (!TrustedNavigationAddress(e.Uri))
                {
                    e.Cancel = true;
                    status.Text = "Use the launcher's Log in button for external sign-in providers.";
                }
            };
            // New windows never open inside the browser view. A user-initiated trusted address
            // goes to the system's default handler through shell execute, and anything else only
            // updates the status text.
            web.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                if (e.IsUserInitiated && TrustedNavigationAddress(e.Uri))
                {
                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                }
                else
                {
                    status.Text = "Use the launcher's Log in button for external sign-in providers.";
                }
            };
            // Covers navigations the page starts by itself, such as link clicks. It is skipped
            // during tracked navigations and while the error view is showing.
            web.CoreWebView2.NavigationCompleted += (s, e) =>
            {
                if (showingConnectionError || navigationInProgress) { return; }
                if (!e.IsSuccess)
                {
                    ShowConnectionError("The account page could not load. Check your connection, then open it again.");
                    return;
                }
                // IsSuccess can be true for an HTTP error response, so the status code is checked
                // separately.
                if (e.HttpStatusCode >= 400)
                {
                    ShowConnectionError("The website could not open this account page. Try again after the website is available.");
                    return;
                }
                if (!usedFallback)
                {
                    status.Text = "Your Norrimex account · changes are shared with the website";
                }
                EventHandler changed = AccountPageChanged;
                if (changed != null) { changed(this, EventArgs.Empty); }
            };
        }

        internal async Task OpenPage(string mode, HubDeviceAuthorization approval = null)
        {
            // The version is captured before waiting, so an invalidation that happens while this
            // call is queued cancels it.
            var version = navigationVersion;
            await navigationGate.WaitAsync();
            try
            {
                ShowOpeningPage();
                await EnsureReady();
                RequireCurrentNavigation(version);
                // The comparison is exact, so any other value, such as "Register", opens the
                // accounts view.
                activeView = mode == "register" ? "register" : mode == "login" ? "login" : "accounts";
                activeApproval = approval;
                usedFallback = false;
                var address = website.WebsiteUri.AbsoluteUri + "account/launcher/?view=" + activeView;
                // The user code travels in the fragment with its hyphens removed. For example,
                // "ABCD-EFGH" becomes "#account-launcher=ABCDEFGH".
                if (approval != null) { address += "#account-launcher=" + approval.UserCode.Replace("-", ""); }
                // MapWebsiteAddress throws for an untrusted address, and the catch below turns
                // that into the error view.
                await NavigateAndWait(() => web.CoreWebView2.Navigate(MapWebsiteAddress(address)));
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // Cancellations skip this path and propagate without an error view. Every other
                // failure shows the message and is rethrown to the caller.
                ShowConnectionError("The account page could not load. Check your connection, then open it again.");
                throw;
            }
            finally { navigationGate.Release(); }
        }

        internal async Task OpenSession(HubWebsiteSession session)
        {
            // The session must target the same session address, compared ordinally, and must not
            // have expired yet.
            if (session == null || session.SessionUri == null
                || session.ExpiresAt <= DateTimeOffset.UtcNow
                || !string.Equals(session.SessionUri.AbsoluteUri, website.WebsiteSessionUri.AbsoluteUri, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The account session expired. Open Manage accounts again.");
            }
            var version = navigationVersion;
            await navigationGate.WaitAsync();
            try
            {
                ShowOpeningPage();
                await EnsureReady();
                RequireCurrentNavigation(version);
                // Expiry is checked again because waiting for the gate and starting the browser
                // can take time.
                if (session.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    throw new InvalidOperationException("The account session expired. Open Manage accounts again.");
                }
                usedFallback = false;
                activeView = "accounts";
                activeApproval = null;
                using (var body = new MemoryStream(Encoding.UTF8.GetBytes(session.PostBody), false))
                {
                    // The marker is set before the request is built, and the finally clears it
                    // whether the navigation succeeds, fails or times out.
                    pendingNativePostMarker = Guid.NewGuid().ToString("N");
                    try
                    {
                        var request = web.CoreWebView2.Environment.CreateWebResourceRequest(
                            MapWebsiteAddress(website.WebsiteSessionUri.AbsoluteUri), "POST", body,
                            "Content-Type: application/x-www-form-urlencoded\r\nX-Norrimex-Native-Handoff: " + pendingNativePostMarker + "\r\n");
                        // Passing true disables the 404 fallback, so a rejected session fails
                        // instead of showing the main site.
                        await NavigateAndWait(() => web.CoreWebView2.NavigateWithWebResourceRequest(request), true);
                    }
                    finally { pendingNativePostMarker = null; }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                ShowConnectionError("The website did not accept this account session. Reconnect and try again.");
                throw;
            }
            finally { navigationGate.Release(); }
        }

        internal async Task ClearSession()
        {
            // The counter is bumped first, so OpenPage or OpenSession calls still queued are
            // cancelled. Failures here propagate without showing an error view.
            InvalidateNavigations();
            await navigationGate.WaitAsync();
            try
            {
                await EnsureReady();
                web.CoreWebView2.Stop();
                await NavigateAndWait(delegate { web.CoreWebView2.Navigate("about:blank"); });
                // Runs after leaving the site, and clears every kind of profile data, including
                // cookies and storage.
                await web.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
            }
            finally { navigationGate.Release(); }
        }

        internal void InvalidateNavigations()
        {
            navigationVersion++; pendingNativePostMarker = null;
            // Stop is called only once a CoreWebView2 exists and the form is not disposed.
            if (BrowserReady && !IsDisposed) { web.CoreWebView2.Stop(); }
        }
        private void RequireCurrentNavigation(int version)
        {
            if (version != navigationVersion || IsDisposed) { throw new OperationCanceledException(); }
        }
        /// <summary>
        /// Attaches its handlers for this call only and detaches them in the finally. Failures come
        /// back as exceptions from the awaited task.
        /// </summary>
        private async Task NavigateAndWait(Action navigate, bool requireSuccess = false)
        {
            var completed = new TaskCompletionSource<bool>();
            ulong navigationId = 0;
            EventHandler<CoreWebView2NavigationStartingEventArgs> starting = (s, e) =>
            {
                // The first NavigationStarting after the handlers are attached is taken as the
                // tracked navigation, and zero means none has been captured yet.
                if (navigationId == 0) { navigationId = e.NavigationId; }
            };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> changed = (s, e) =>
            {
                if (e.NavigationId != navigationId) { return; }
                // A successful 404 triggers one fallback navigation. usedFallback stops a second
                // 404 from looping, and the id is reset so the fallback's own id gets captured.
                if (e.IsSuccess && e.HttpStatusCode == 404 && !requireSuccess && !usedFallback)
                {
                    usedFallback = true;
                    status.Text = "The server's launcher account page needs its website update. Showing the main website.";
                    navigationId = 0;
                    try
                    { web.CoreWebView2.Navigate(MapWebsiteAddress(FallbackAddress(website, activeView, activeApproval).AbsoluteUri)); }
                    catch (Exception ex) { completed.TrySetException(ex); }
                    return;
                }
                // Any failure or status of 400 or more faults the wait, with a message that
                // depends on whether success was required.
                if (!e.IsSuccess || e.HttpStatusCode >= 400)
                {
                    completed.TrySetException(new InvalidOperationException(requireSuccess
                        ? "The website did not accept this account session. Reconnect and try again."
                        : "The account page could not load. Check your connection, then open it again."));
                    return;
                }
                completed.TrySetResult(true);
            };
            navigationInProgress = true;
            web.CoreWebView2.NavigationStarting += starting;
            web.CoreWebView2.NavigationCompleted += changed;
            try
            {
                navigate.Invoke();
                // If nothing completes within 30 seconds, loading is stopped and a
                // TimeoutException reaches the caller's catch.
                if (await Task.WhenAny(completed.Task, Task.Delay(30000)) != completed.Task)
                {
                    web.CoreWebView2.Stop();
                    throw new TimeoutException("The website took too long to respond. Open the account page again.");
                }
                // Rethrows any exception the completion handler stored.
                await completed.Task;
                if (!usedFallback) { status.Text = "Your Norrimex account · changes are shared with the website"; }
                EventHandler changedPage = AccountPageChanged;
                if (changedPage != null) { changedPage(this, EventArgs.Empty); }
            }
            finally
            {
                // Cleared before the handlers are detached, so later page-driven navigations go
                // back to the general handler.
                navigationInProgress = false;
                // The startup-error prompt/close path disposes this isolated control. Removing an
                // event during a nested destroy/create cycle must become a no-op, not a null fault.
                if (!IsDisposed && web.CoreWebView2 != null)
                {
                    web.CoreWebView2.NavigationStarting -= starting;
                    web.CoreWebView2.NavigationCompleted -= changed;
                }
            }
        }
        private bool TrustedWebsiteAddress(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && website.IsTrustedAddress(uri);
        }

        /// <summary>
        /// Builds a fragment-only relative reference, which resolves against WebsiteUri with its
        /// path and query kept. For example, no approval and mode "register" gives WebsiteUri plus
        /// "#account-register".
        /// </summary>
        internal static Uri FallbackAddress(HubWebsiteEnvironment environment, string mode, HubDeviceAuthorization approval)
        {
            var fragment = approval == null
                ? (mode == "register" ? "#account-register" : "#account")
                : "#account-launcher=" + approval.UserCode.Replace("-", "");
            return new Uri(environment.WebsiteUri, fragment);
        }

        private bool TrustedNavigationAddress(string value)
        {
            // In test mode, only the scheme, host and port must match the test origin with no user
            // info, and any path is accepted.
            if (testOrigin == null) { return TrustedWebsiteAddress(value); }
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.GetLeftPart(UriPartial.Authority) == testOrigin.GetLeftPart(UriPartial.Authority)
                && uri.UserInfo.Length == 0;
        }

        private string MapWebsiteAddress(string value)
        {
            if (!TrustedWebsiteAddress(value)) { throw new InvalidOperationException("Unrecognized account address."); }
            if (testOrigin == null) { return value; }
            var uri = new Uri(value); return testOrigin.GetLeftPart(UriPartial.Authority) + uri.PathAndQuery + uri.Fragment;
        }

        public void ShowConnectionError(string message)
        {
            if (IsDisposed) { return; }
            // The flag is set before invalidating, so completion events from the stopped
            // navigation are ignored until ShowOpeningPage.
            showingConnectionError = true;
            InvalidateNavigations();
            status.Text = "Website connection unavailable";
            // A blank or whitespace message falls back to a generic connection text.
            connectionError.Text = string.IsNullOrWhiteSpace(message)
                ? "The website could not connect. Close this window and try again."
                : message;
            web.Visible = false;
            connectionError.Visible = true;
            // The status label is brought to the front last, so it stays on top of the error
            // label.
            connectionError.BringToFront();
            status.BringToFront();
        }

        private void ShowOpeningPage()
        {
            showingConnectionError = false;
            connectionError.Visible = false;
            web.Visible = true;
            status.Text = "Opening your account…";
        }

        internal async Task<string> EvaluateForSmoke(string script)
        {
            // Evaluation runs only when a test origin was given.
            if (testOrigin == null) { throw new InvalidOperationException("Browser evaluation is only available in the isolated smoke check."); }
            await EnsureReady();
            return await web.CoreWebView2.ExecuteScriptAsync(script);
        }

        internal async Task CaptureForSmoke(string path)
        {
            if (testOrigin == null) { throw new InvalidOperationException("Browser capture is only available in the isolated smoke check."); }
            // Returns without writing a file while the window is hidden. Otherwise File.Create
            // replaces any existing file at the path.
            if (!Visible) { return; }
            await EnsureReady();
            using (var stream = File.Create(path))
            { await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream); }
        }

        internal async Task<string> DiagnosticsForSmoke()
        {
            if (testOrigin == null) { throw new InvalidOperationException("Browser diagnostics are only available in the isolated smoke check."); }
            await EnsureReady();
            // The script returns a plain object describing the page state, which
            // ExecuteScriptAsync serializes as JSON and which is then parsed next to the network
            // record.
            var result = await web.CoreWebView2.ExecuteScriptAsync(
                "(() => {const p=window.mbAccount && window.mbAccount.profile();const e=document.querySelector('[data-space-panel=security]');return {path:location.pathname,ready:document.readyState,securityExists:!!e,securityVisible:!!(e&&e.getClientRects().length),loginExists:!!document.querySelector('#mb-login-identifier'),profilePresent:!!p,managed:!!(p&&p.launcher_managed),accountConnectionError:!!document.querySelector('h1')&&document.querySelector('h1').textContent==='Account connection'};})()");
            return new JObject { ["network"] = smokeNetwork, ["dom"] = JToken.Parse(result) }.ToString(Formatting.None);
        }

        /// <summary>
        /// Marks the close as real, so OnFormClosing lets it through.
        /// </summary>
        internal void ExitWindow() { disposingForReal = true; Close(); }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the window and raises AccountPageChanged. Closes for any
            // other reason, or after ExitWindow, proceed normally.
            if (!disposingForReal && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; Hide();
                var closed = AccountPageChanged;
                if (closed != null) { closed(this, EventArgs.Empty); }
                return;
            }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Bumping the version makes queued opens fail RequireCurrentNavigation instead of using
        /// the disposed browser.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { navigationVersion++; web.Dispose(); } base.Dispose(disposing); }
    }
}
