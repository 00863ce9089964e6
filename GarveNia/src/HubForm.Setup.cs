/*
 * Builds and starts the launcher's main window, which hosts a web UI in a WebView2 control. The
 * constructor picks the data directories (a per-user store, or a "profile" folder under the smoke
 * directory when one is given), loads preferences, accounts, credentials and profiles, and wires
 * the tray menu and timer handlers. OnShown starts the loading animation and calls OpenScreen,
 * which creates the browser environment, locks down its settings, allows only the UI address and
 * hooks the message bridge. Opening failures lead to OfferScreenReload, whose panel either reloads
 * in place or replaces the browser and reopens it; FinishScreenReload removes that panel.
 * MessageReceived checks each web message, runs it and replies under the message's id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Norrimex.Updater;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Timer = System.Windows.Forms.Timer;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        private readonly ConcurrentDictionary<string, string[]> measuredClients = new ConcurrentDictionary<string, string[]>();
        private Task launchBlockTurn = Task.CompletedTask;
        private readonly HubRealmStatusService realmStatusService = new HubRealmStatusService();
        private HubRealmStatusSnapshot realmStatus = HubRealmStatusSnapshot.Unknown();
        /// <summary>
        /// Each tick awaits RefreshRealmStatus; the interval is 60 seconds.
        /// </summary>
        private readonly Timer realmTimer = new Timer { Interval = 60000 };
        /// <summary>
        /// Each tick refreshes accounts only while connected, not exiting or disconnecting, and
        /// with no authorization in progress.
        /// </summary>
        private readonly Timer accountTimer = new Timer { Interval = 60000 };
        private readonly HubRefreshFaults accountRefreshFaults = new HubRefreshFaults();
        private WebView2 browser = new WebView2();
        /// <summary>
        /// Acts once per start: its tick handler stops it first, so a tick after 30 seconds without
        /// a ready page shows the recovery panel once.
        /// </summary>
        private readonly Timer openingDeadline = new Timer { Interval = 30000 };
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly SemaphoreSlim estimateGate = new SemaphoreSlim(1, 1);
        private string discoveryStatus = "";
        private List<object> discoveredClients = new List<object>();
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Polls game processes every second; OpenScreen starts it only after the first navigation
        /// has been set up.
        /// </summary>
        private readonly Timer processTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// Each tick awaits PollRelease(false) every 60 seconds.
        /// </summary>
        private readonly Timer updateTimer = new Timer { Interval = 60000 };
        /// <summary>
        /// One release monitor per expansion key, and the keys match the "vanilla" and "tbc" values
        /// used for credentials and profiles.
        /// </summary>
        private readonly Dictionary<string, HubReleaseMonitor> releaseMonitors = new Dictionary<string, HubReleaseMonitor>
        {
            { "vanilla", new HubReleaseMonitor(ReleaseChannel.MinimumGeneration, "vanilla") },
            { "tbc", new HubReleaseMonitor(ReleaseChannel.TbcMinimumGeneration, "tbc") }
        };
        /// <summary>
        /// Debounces bounds saving: the tick stops the timer and then saves, so a burst of moves or
        /// resizes ends in a single save 600 ms after the timer is last started.
        /// </summary>
        private readonly Timer boundsTimer = new Timer { Interval = 600 };
        private readonly Dictionary<string, HubTrackedGame> processes = new Dictionary<string, HubTrackedGame>();
        private readonly HashSet<string> pendingClientChecks = new HashSet<string>();
        private readonly HubLoadingView loading = new HubLoadingView();
        private IList<ChangelogNote> notes = new List<ChangelogNote>();
        private string notesStatus = "Loading patch notes…";
        private string connectionStatus = "Website not connected";
        private string connectionDetail = "Log in to see your linked game accounts and characters.";
        private string currentPage = "play";
        private string currentExpansion = "vanilla";
        private string statusText = "Add a client to get started.";
        /// <summary>
        /// Starts with no clients, no per-client messages and no status, so there is always a group
        /// object to read.
        /// </summary>
        private HubClientLifecycle.ManualGroupFeedback statusGroup = new HubClientLifecycle.ManualGroupFeedback(Array.Empty<HubClient>(), new Dictionary<string, string>(), null);
        private bool restoredForGroup = true;
        private readonly ConcurrentDictionary<string, string> visualIncidents = new ConcurrentDictionary<string, string>();
        private readonly AsyncLocal<string> currentIncident = new AsyncLocal<string>();
        private string publisherPhase = "";
        private readonly Dictionary<string, DateTimeOffset> deferredReliability = new Dictionary<string, DateTimeOffset>();
        private readonly ConcurrentDictionary<string, string> clientDiagnostics = new ConcurrentDictionary<string, string>();
        private readonly Timer reportsTimer = new Timer { Interval = 60000 };
        private string reportDiagnostics = "";
        /// <summary>
        /// Stays "startup" until MessageReceived sets it to the category of the first reported
        /// command.
        /// </summary>
        private string reportAction = "startup";
        private JArray reportUsers = new JArray();

        /// <summary>
        /// Builds all services before any UI work, because the window setup below reads preferences
        /// that the library load supplies.
        /// </summary>
        public HubForm(string smokeDirectory = null, bool startupLaunch = false, bool connectFromWebsite = false, string healthHandoff = null, string updateWarning = null)
        {
            // An RSA public key in XML form (modulus and exponent only), given to both the runtime
            // updater and its package client.
            const string releaseKey = "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

            this.healthHandoff = healthHandoff;
            this.updateWarning = updateWarning;
            this.startupLaunch = startupLaunch;
            pendingWebsiteConnection = connectFromWebsite;
            // A full path is stored, so the profile, WebView and Downloads paths below are
            // absolute even when a relative smoke directory is passed.
            this.smokeDirectory = smokeDirectory == null ? null : Path.GetFullPath(smokeDirectory);
            if (smokeDirectory == null)
            {
                // Outside smoke mode the storage helper creates and migrates the per-user folders
                // before their paths are read.
                var storage = new HubStorage(null, null);
                storage.EnsureCreatedAndMigrate();
                dataDirectory = storage.SettingsDirectory;
                webViewDirectory = storage.WebViewDirectory;
                payloadCacheDirectory = storage.PayloadCacheDirectory;
            }
            else
            {
                // Smoke mode keeps settings, browser data and downloads all under one profile
                // folder, leaving the per-user store untouched.
                dataDirectory = Path.Combine(this.smokeDirectory, "profile");
                webViewDirectory = Path.Combine(dataDirectory, "WebView");
                payloadCacheDirectory = Path.Combine(dataDirectory, "Downloads");
            }
            // The proof file goes in the parent of the payload cache; in smoke mode that is the
            // profile folder, since the cache is profile/Downloads.
            ModularGraphics.KeepProofsIn(Path.Combine(Path.GetDirectoryName(payloadCacheDirectory), "visual-proofs.dpapi"));
            library = HubLibrary.LoadForHub(dataDirectory);
            // The intro is skipped only when all three hold: launched at startup,
            // start-with-Windows set, and start-minimized set. For example, a manual launch always
            // gets the intro.
            startupIntroEnabled = !startupLaunch || !library.Preferences.StartWithWindows || !library.Preferences.StartMinimized;
            // Registration runs only outside smoke mode; a failure becomes the status text instead
            // of stopping the constructor.
            if (smokeDirectory == null && library.Preferences.StartWithWindows)
            {
                try
                {
                    HubWindowsStartup.Synchronize(true, HubRuntime.StableEntry(Application.ExecutablePath));
                }
                catch (Exception ex)
                {
                    status = "Windows startup could not be updated: " + ex.Message;
                }
            }
            // Without remembered bounds the saved size preference is reset, so ApplyWindowSize
            // uses the standard size.
            if (!library.Preferences.RememberBounds)
                library.Preferences.WindowSize = "standard";
            websiteEnvironment = HubWebsiteEnvironment.Load(dataDirectory);
            // Passed by ref because Reload may set launcher; this has to come before the
            // StatusChanged subscription further down.
            HubClientSourceSettings.Reload(dataDirectory, websiteEnvironment.IsDevelopment, ref launcher, payloadCacheDirectory);
            addons = new HubAddonService(Path.Combine(payloadCacheDirectory, "Addons"), null, null);
            hubUpdate = new HubRuntimeUpdate(
                Application.ExecutablePath,
                releaseKey,
                ReleaseChannel.Origins,
                new HubPackageClient(ReleaseChannel.Origins, releaseKey, "https://release-host.example/files/launcher/channel.json", "https://release-host.example/files/launcher/channel.sig"),
                ReleaseChannel.CreateFetcher());
            // BeginInvoke posts PushState to the UI thread. The guards skip it once the form is
            // exiting, disposed or has no handle yet, because BeginInvoke needs a live handle.
            hubUpdate.Changed += () =>
            {
                if (!exiting && !IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(PushState));
            };
            accounts = new HubAccounts(dataDirectory, websiteEnvironment);
            InitializeReports();
            // A load failure leaves the launcher usable but shows the error text on the connection
            // card and records a report fault.
            if (accounts.LoadError != null)
            {
                connectionStatus = "Website access unavailable";
                connectionDetail = accounts.LoadError;
                RecordReportFault(accounts.LoadFailure, "accounts", false, true);
            }
            vanillaCredentials = new HubGameCredentials(dataDirectory, websiteEnvironment, "vanilla");
            tbcCredentials = new HubGameCredentials(dataDirectory, websiteEnvironment, "tbc");
            vanillaProfiles = new HubLaunchProfiles(dataDirectory, websiteEnvironment.WebsiteUri, "vanilla");
            tbcProfiles = new HubLaunchProfiles(dataDirectory, websiteEnvironment.WebsiteUri, "tbc");
            if (profiles.LoadError != null)
                status = profiles.LoadError;
            // Assigned after the profile error, so a library error replaces it in status when both
            // fail.
            if (library.LoadError != null)
                status = library.LoadError;
            // The development hint replaces the default detail only when accounts loaded, so a
            // load error message is kept.
            if (websiteEnvironment.IsDevelopment && accounts.LoadError == null)
                connectionDetail = "Log in to see your development accounts on the local website.";
            if (smokeDirectory == null)
            {
                try
                {
                    HubWebsiteProtocol.Synchronize(HubRuntime.StableEntry(Application.ExecutablePath));
                }
                catch (Exception ex)
                {
                    // A failed protocol registration is shown as a hint to log in from the
                    // launcher itself rather than failing startup.
                    connectionDetail = "Windows could not open this launcher from the website. Choose Log in here. " + ex.Message;
                }
            }
            launcher.StatusChanged += ClientStatusChanged;
            currentPage = library.Preferences.StartPage;
            // Placeholder text while a stored connection is restored; the refresh replaces it.
            if (accounts.IsConnected)
            {
                connectionStatus = "Restoring website connection…";
                connectionDetail = "Loading your linked game accounts and characters.";
            }

            Text = "GarveNia";
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(14, 15, 17);
            // Pixels painted in the loading view's background colour become transparent, so the
            // splash can take a non-rectangular shape; error and recovery paths set this back to
            // Color.Empty so their panels draw opaque.
            TransparencyKey = loading.BackColor;
            // When the icon resource is absent the form keeps its default icon, and the tray uses
            // the system application icon instead.
            var iconBytes = SingleFile.Read("norrimex.ico");
            if (iconBytes != null)
            {
                using (var stream = new MemoryStream(iconBytes))
                    Icon = new Icon(stream);
            }
            ApplyWindowSize();
            // The saved position is used only if the whole window, at its current size, fits
            // inside the working area of some screen; otherwise the window stays centred.
            if (library.Preferences.RememberBounds && library.Preferences.WindowX.HasValue && library.Preferences.WindowY.HasValue)
            {
                var point = new Point(library.Preferences.WindowX.Value, library.Preferences.WindowY.Value);
                if (Screen.AllScreens.Any(s => s.WorkingArea.Contains(new Rectangle(point, Size))))
                {
                    StartPosition = FormStartPosition.Manual;
                    Location = point;
                }
            }
            ConfigureBrowser(browser);
            if (!MonoForms) WatchDpiChanges();
            // The deadline does nothing once the page is ready, startup has finished, the form is
            // closing, or a health handoff is running. The first timeout seeds the startup issue
            // and records it as the opening-timeout incident; the panel then opens with late ready
            // allowed.
            openingDeadline.Tick += (s, e) =>
            {
                openingDeadline.Stop();
                if (ready || startupCompleted || exiting || IsDisposed || healthHandoff != null)
                    return;
                if (screenRecovery == null)
                {
                    SeedStartupIssue("webview-failed", null);
                    openingTimeoutIncident = startupIncident;
                }
                OfferScreenReload(true);
            };
            loading.PrepareAnimation(startupIntroEnabled);
            Controls.Add(browser);
            // Every animation frame repaints the splash and checks whether startup can finish.
            loading.AnimationAdvanced += (sender, args) =>
            {
                Invalidate();
                TryFinishStartup();
            };

            tray.Icon = Icon ?? SystemIcons.Application;
            tray.Text = "GarveNia";
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Norrimex", null, (s, e) => RestoreWindow());
            menu.Items.Add("Launcher settings", null, async (s, e) =>
            {
                RestoreWindow();
                await ShowPage("settings");
            });
            menu.Items.Add(new ToolStripSeparator());
            // Sets exiting before Close, so the guards in this file stop reacting to later browser
            // events and timer ticks.
            menu.Items.Add("Exit", null, (s, e) =>
            {
                exiting = true;
                Close();
            });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => RestoreWindow();

            // The handlers are attached here, but only processTimer is started in this file, and
            // only after navigation begins.
            processTimer.Tick += (s, e) => ObserveProcesses();
            realmTimer.Tick += async (s, e) => await RefreshRealmStatus();
            accountTimer.Tick += async (s, e) =>
            {
                if (!exiting && !disconnecting && authorization == null && accounts.IsConnected)
                    await RefreshAccounts();
            };
            updateTimer.Tick += async (s, e) => await PollRelease(false);
            boundsTimer.Tick += (s, e) =>
            {
                boundsTimer.Stop();
                SaveBounds();
            };
        }

        /// <summary>
        /// async void because it overrides a WinForms event method; OpenScreen catches its own
        /// exceptions.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            tray.Visible = true;
            ApplyWindowSize();
            loading.StartAnimation();
            // Hidden to the tray under the same three conditions that turn off the intro in the
            // constructor.
            if (startupLaunch && library.Preferences.StartWithWindows && library.Preferences.StartMinimized)
                HideToTray();
            // The same browser field is passed in, so OpenScreen can tell whether a later reload
            // has replaced it.
            await OpenScreen(browser);
        }

        /// <summary>
        /// The control stays hidden behind the splash until FinishScreenReload or startup shows it,
        /// and its background matches the form so no contrasting colour shows before the page
        /// paints.
        /// </summary>
        private void ConfigureBrowser(WebView2 view)
        {
            view.Dock = DockStyle.Fill;
            view.Visible = false;
            view.DefaultBackgroundColor = BackColor;
        }

        /// <summary>
        /// Creates the browser for the given control and navigates it to the UI. After each await
        /// it returns quietly if a reload has replaced the control or the form is closing, so a
        /// stale attempt never touches the current browser.
        /// </summary>
        private async Task OpenScreen(WebView2 view)
        {
            // The deadline covers the first opening only; health handoffs and reopenings after
            // startup do not start it.
            if (healthHandoff == null && !startupCompleted)
                openingDeadline.Start();
            try
            {
                StartupTrail.Mark("webview-creating");
                var environment = await CoreWebView2Environment.CreateAsync(null, webViewDirectory, null);
                if (view != browser || exiting || IsDisposed)
                    return;
                AdvanceStartup(HubStartupMilestone.BrowserEnvironmentCreated);
                await view.EnsureCoreWebView2Async(environment);
                if (view != browser || exiting || IsDisposed)
                    return;
                StartupTrail.Mark("webview-created");
                AdvanceStartup(HubStartupMilestone.BrowserControlCreated);

                // Dev tools, default context menus, host objects, status bar, zoom and the
                // built-in error page are all turned off; non-client region support is turned on
                // so the page can mark regions as window chrome.
                var settings = browser.CoreWebView2.Settings;
                settings.AreDevToolsEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreHostObjectsAllowed = false;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsNonClientRegionSupportEnabled = true;
                settings.IsBuiltInErrorPageEnabled = false;
                // Serves the HubUi folder beside the executable under the UiHost virtual host
                // name; Deny blocks those resources from being loaded by other origins.
                browser.CoreWebView2.SetVirtualHostNameToFolderMapping(UiHost, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HubUi"), CoreWebView2HostResourceAccessKind.Deny);

                // Any navigation to an address other than the exact UiAddress is cancelled, so
                // links cannot move the window away from the UI.
                browser.CoreWebView2.NavigationStarting += (s, args) =>
                {
                    if (args.Uri != UiAddress)
                    {
                        args.Cancel = true;
                        return;
                    }
                    AdvanceStartup(HubStartupMilestone.PageNavigationStarted);
                };
                // Popups, permission requests and downloads are refused outright.
                browser.CoreWebView2.NewWindowRequested += (s, args) => args.Handled = true;
                browser.CoreWebView2.PermissionRequested += (s, args) => args.State = CoreWebView2PermissionState.Deny;
                browser.CoreWebView2.DownloadStarting += (s, args) => args.Cancel = true;
                browser.CoreWebView2.WebMessageReceived += MessageReceived;
                // A failed navigation before ready opens the recovery panel. Any completed
                // navigation re-enables the reload button, which a click had disabled.
                browser.CoreWebView2.NavigationCompleted += (s, args) =>
                {
                    if (!args.IsSuccess && !ready && !exiting)
                    {
                        if (!startupCompleted)
                            SeedStartupIssue("webview-failed", null);
                        OfferScreenReload(false);
                    }
                    if (reloadScreen != null)
                        reloadScreen.Enabled = true;
                };
                // HubScreenFailure.For picks the response. NewControl marks the browser closed, so
                // the next reload builds a fresh control instead of calling Reload; the failure
                // details are read through lambdas only when a report is wanted.
                browser.CoreWebView2.ProcessFailed += (s, args) =>
                {
                    if (view != browser)
                        return;
                    var plan = HubScreenFailure.For(args.ProcessFailedKind, ready, startupCompleted, LauncherSignedIn && smokeDirectory == null && reports.Enabled);
                    if (plan.NewControl)
                        browserClosed = true;
                    if (plan.Early)
                        SeedStartupIssue("webview-failed", null);
                    var failure = plan.Report
                        ? HubWebViewFailure.Read(() => args.ProcessFailedKind, () => args.Reason, () => environment.BrowserVersionString)
                        : null;
                    if (plan.OfferReload)
                        OfferScreenReload(false);
                    operationHistory.Failure("startup", "none", null, "webview");
                    if (failure != null)
                        reports.CaptureOperation("startup", "none", default(long?), "webview", reportDiagnostics, failure, null, null, null, null, null);
                };

                // Read by HubScreenFailure.ReloadInPlace to decide whether an in-place reload is
                // possible.
                screenNavigationStarted = true;
                browser.Source = new Uri(UiAddress);
                processTimer.Start();
            }
            catch (Exception ex)
            {
                if (view != browser || exiting || IsDisposed)
                    return;
                openingDeadline.Stop();
                FinishScreenReload();
                SeedStartupIssue("webview-failed", null);
                RecordReportFault(ex, "startup", true, true);
                TransparencyKey = Color.Empty;
                loading.ShowError(ex is WebView2RuntimeNotFoundException
                    ? "Microsoft Edge WebView2 Runtime is missing.\nInstall it, then reopen GarveNia."
                    : "Norrimex could not open its interface.\nClose and reopen the launcher. If this continues, extract the complete launcher package again.");
                // A health handoff does not wait for the user; the window closes right away.
                if (healthHandoff != null)
                {
                    exiting = true;
                    Close();
                    return;
                }
                if (smokeDirectory == null)
                {
                    var recovery = new FlowLayoutPanel
                    {
                        AutoSize = true,
                        Anchor = AnchorStyles.Bottom,
                        FlowDirection = FlowDirection.LeftToRight,
                        BackColor = BackColor,
                        AccessibleName = "Launcher startup recovery"
                    };
                    // Opens the runtime download page through the shell; if that fails, a message
                    // box tells the user the address to visit.
                    var getRuntime = new Button { Text = "Get WebView2 Runtime", AutoSize = true, UseVisualStyleBackColor = true };
                    getRuntime.Click += (sender, args) =>
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
                        }
                        catch
                        {
                            MessageBox.Show("Open developer.microsoft.com/microsoft-edge/webview2/ in your browser to install the Evergreen Runtime.", Text);
                        }
                    };
                    var closeLauncher = new Button { Text = "Close launcher", AutoSize = true, UseVisualStyleBackColor = true };
                    closeLauncher.Click += (sender, args) =>
                    {
                        exiting = true;
                        Close();
                    };
                    // The runtime button is added only when the runtime is missing, and the
                    // diagnostics and close buttons are always added.
                    if (ex is WebView2RuntimeNotFoundException)
                        recovery.Controls.Add(getRuntime);
                    var diagnostics = new Button { Text = "Startup diagnostics", AutoSize = true };
                    diagnostics.Click += (sender, args) => StartupRecovery.Show(this, startupSupport, startupIncident);
                    recovery.Controls.Add(diagnostics);
                    recovery.Controls.Add(closeLauncher);
                    Controls.Add(recovery);
                    // Centred horizontally and 24 px above the bottom edge; both coordinates are
                    // clamped at 0, so a panel wider or taller than the client area starts at the
                    // edge.
                    recovery.Location = new Point(
                        Math.Max(0, (ClientSize.Width - recovery.PreferredSize.Width) / 2),
                        Math.Max(0, ClientSize.Height - recovery.PreferredSize.Height - 24));
                    recovery.BringToFront();
                }
                Invalidate();
                // Smoke runs write the exception to error.txt and close, so an automated check can
                // read the result.
                if (smokeDirectory != null)
                {
                    WriteSmoke("error.txt", ex.ToString());
                    exiting = true;
                    Close();
                }
            }
        }

        /// <summary>
        /// The operation history comes first, followed by a heading and the startup milestone
        /// timings.
        /// </summary>
        private string ExportSupportDiagnostics()
        {
            return operationHistory.Export(reportDiagnostics)
                + Environment.NewLine + "Startup milestones (milliseconds)"
                + Environment.NewLine + StartupTrail.Export();
        }

        /// <summary>
        /// Hides the browser and shows the recovery panel, creating it only on first use.
        /// allowLateReady marks that a late "ready" message may still end recovery. The message
        /// label's text is chosen only when the panel is built, so later calls keep the first
        /// wording.
        /// </summary>
        private void OfferScreenReload(bool allowLateReady = false)
        {
            if (exiting || IsDisposed)
                return;
            openingDeadline.Stop();
            // Clearing ready and reloadRequested makes MessageReceived drop everything except an
            // allowed "ready" until the screen recovers.
            ready = false;
            waitingForLateReady = allowLateReady;
            reloadRequested = false;
            browser.Visible = false;
            TransparencyKey = Color.Empty;
            if (screenRecovery == null)
            {
                screenRecovery = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = BackColor,
                    ColumnCount = 1,
                    RowCount = 1,
                    AccessibleName = "Launcher screen recovery"
                };
                reloadScreen = new Button
                {
                    AutoSize = true,
                    Padding = new Padding(12, 6, 12, 6),
                    Text = "Reload launcher screen",
                    AccessibleDescription = "The launcher screen stopped responding.",
                    Anchor = AnchorStyles.None,
                    UseVisualStyleBackColor = true
                };
                // The button is disabled while a reload runs, so repeated clicks cannot start
                // overlapping reloads.
                reloadScreen.Click += async (sender, args) =>
                {
                    reloadScreen.Enabled = false;
                    reloadRequested = true;
                    try
                    {
                        // If the current browser can be reused it reloads in place and restarts
                        // the opening deadline during startup. Otherwise the old control is
                        // removed and disposed, a fresh one is configured and added, the panel is
                        // kept on top, and OpenScreen runs again for the new control.
                        if (HubScreenFailure.ReloadInPlace(screenNavigationStarted, browserClosed, () => browser.CoreWebView2 != null))
                        {
                            browser.CoreWebView2.Reload();
                            if (healthHandoff == null && !startupCompleted)
                                openingDeadline.Start();
                        }
                        else
                        {
                            var previous = browser;
                            browser = new WebView2();
                            ConfigureBrowser(browser);
                            browserClosed = false;
                            Controls.Remove(previous);
                            previous.Dispose();
                            Controls.Add(browser);
                            screenRecovery.BringToFront();
                            await OpenScreen(browser);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!LauncherSignedIn)
                            SeedStartupIssue("webview-failed", null);
                        OfferScreenReload(false);
                        RecordReportFault(ex, "startup", false, !LauncherSignedIn);
                    }
                };
                var message = new Label
                {
                    AutoSize = true,
                    Anchor = AnchorStyles.None,
                    ForeColor = Color.Gainsboro,
                    Text = allowLateReady ? "The launcher is taking longer to open. You can wait or reload." : "The launcher screen stopped responding."
                };
                screenRecovery.Controls.Add(message);
                screenRecovery.Controls.Add(reloadScreen);
                if (startupIncident != null)
                {
                    var diagnostics = new Button { Text = "Startup diagnostics", AutoSize = true, Anchor = AnchorStyles.None };
                    diagnostics.Click += (s, e) => StartupRecovery.Show(this, startupSupport, startupIncident);
                    screenRecovery.Controls.Add(diagnostics);
                }
                var closeLauncher = new Button { Text = "Close launcher", AutoSize = true, Anchor = AnchorStyles.None };
                closeLauncher.Click += (s, e) =>
                {
                    exiting = true;
                    Close();
                };
                screenRecovery.Controls.Add(closeLauncher);
                Controls.Add(screenRecovery);
            }
            screenRecovery.BringToFront();
            reloadScreen.Enabled = true;
            reloadScreen.Focus();
        }

        /// <summary>
        /// Removes the recovery panel and clears the late-ready and reload flags. The browser is
        /// shown and focused only once startup has completed; before that it stays hidden under the
        /// splash.
        /// </summary>
        private void FinishScreenReload()
        {
            if (screenRecovery == null)
                return;
            screenRecovery.Dispose();
            screenRecovery = null;
            reloadScreen = null;
            waitingForLateReady = false;
            reloadRequested = false;
            if (startupCompleted)
            {
                browser.Visible = true;
                browser.BringToFront();
                browser.Focus();
            }
        }

        /// <summary>
        /// The splash is drawn only before startup completes; the last argument tells the renderer
        /// whether the transparency key is still active.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!startupCompleted && loading.Visible)
                loading.Render(e.Graphics, ClientSize, DeviceDpi, TransparencyKey == loading.BackColor);
        }

        /// <summary>
        /// Rejects messages not from UiAddress or longer than 65536 characters, and requires an id
        /// of at most 64 characters. While the recovery panel is up, only "ready" gets through, and
        /// only after a reload click or a timeout that allowed late ready.
        /// </summary>
        private async void MessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (e.Source != UiAddress || e.WebMessageAsJson.Length > 65536)
                return;
            string id = null;
            string reportCommand = null;
            try
            {
                var message = JsonConvert.DeserializeObject<JObject>(e.WebMessageAsJson, Json);
                id = (string)message["id"];
                if (id == null || id.Length > 64)
                    return;
                var command = (string)message["command"];
                if (screenRecovery != null && (command != "ready" || !reloadRequested && !waitingForLateReady))
                    return;
                var args = message["args"] as JObject ?? new JObject();
                // These two commands swallow every error and always get an empty reply, so the
                // page's request resolves whatever the handler does.
                if (command == "observeLaunchBlock" || command == "downloadFormOutcome")
                {
                    try
                    {
                        await HandleBridgeCommand(args, command);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Reply(id, null, null);
                    }
                    catch
                    {
                    }
                    return;
                }
                // Set only for reported commands, so the catch blocks below know which command
                // failed.
                reportCommand = command;
                reportAction = HubReports.Category(command);
                var result = await Execute(command, args);
                Reply(id, result, null);
            }
            catch (OperationCanceledException ex)
            {
                Reply(id, null, reportCommand == "downloadClient" || ex is HubCopyKeptException ? ex.Message : "Cancelled.");
            }
            catch (Exception ex)
            {
                if (reportCommand != "downloadClient")
                    RecordReportFault(ex, reportCommand, false, !LauncherSignedIn);
                PushState();
                Reply(id, null, ex.Message);
            }
        }
    }
}
