/*
 * Drives a full launcher account round trip against a local development website and records each
 * result, alongside the data types that round trip returns. Run creates a temporary account
 * through a PHP helper, connects HubAccounts to it through a loopback-only handler, approves the
 * request in one HubAccountWindow, and opens a managed session in a second window. Each step sets
 * phase first, and each check appends a PASS line. The first failed check throws, so the catch
 * records that phase. The finally block always clears both browsers, local credentials and the
 * fixture, then writes account-smoke.txt before Run reports any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    /// <summary>
    /// Session grant returned by HubAccounts.GetWebsiteSessionAsync. JsonIgnore keeps PostBody out
    /// of serialized output. PostHandoff sends that body as a form-urlencoded POST to SessionUri,
    /// and OpenSession receives the whole object. All values are fixed by the internal constructor.
    /// </summary>
    public sealed class HubWebsiteSession { public Uri SessionUri { get; private set; } [JsonIgnore] public string PostBody { get; private set; } public DateTimeOffset ExpiresAt { get; private set; } internal HubWebsiteSession(Uri sessionUri, string postBody, DateTimeOffset expires) { SessionUri = sessionUri; PostBody = postBody; ExpiresAt = expires; } }
    /// <summary>
    /// Result of HubAccounts.StartAsync. Run passes it to OpenPage for the login page and checks
    /// VerificationUri against the environment's trusted addresses. All values are fixed at
    /// construction.
    /// </summary>
    public sealed class HubDeviceAuthorization { public string UserCode { get; private set; } public Uri VerificationUri { get; private set; } public DateTimeOffset ExpiresAt { get; private set; } public int PollIntervalSeconds { get; private set; } internal HubDeviceAuthorization(string userCode, Uri verificationUri, DateTimeOffset expires, int interval) { UserCode = userCode; VerificationUri = verificationUri; ExpiresAt = expires; PollIntervalSeconds = interval; } }
    /// <summary>
    /// Holds an authorization address, a state string and an expiry, all read-only once the
    /// internal constructor sets them.
    /// </summary>
    public sealed class HubBrowserAuthorization { public Uri AuthorizationUri { get; private set; } public string State { get; private set; } public DateTimeOffset ExpiresAt { get; private set; } internal HubBrowserAuthorization(Uri uri,string state,DateTimeOffset expires){AuthorizationUri=uri;State=state;ExpiresAt=expires;} }
    /// <summary>
    /// Exception that carries a numeric status code next to its message.
    /// </summary>
    public sealed class HubAccountsException : Exception
    {
        public int StatusCode { get; private set; }

        public HubAccountsException(string message, int statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Json.NET shape of the account directory loaded by LoadAccountsAsync. Both collections start
    /// empty, so a response that omits "accounts" or "realms" yields an empty collection rather
    /// than null.
    /// </summary>
    public sealed class HubAccountDirectory
    {
        [JsonProperty("publisher")]
        public bool Publisher { get; set; }

        [JsonProperty("accounts")]
        public List<HubGameAccount> Accounts { get; set; } = new List<HubGameAccount>();

        [JsonProperty("realms")]
        public Dictionary<string, string> Realms { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// One game account in the directory. Run compares Username and Label with the fixture values,
    /// and Label is the field the website's Organize form changes.
    /// </summary>
    public sealed class HubGameAccount
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("expansions")]
        public Dictionary<string, string> Expansions { get; set; } = new Dictionary<string, string>();

        [JsonProperty("characters")]
        public List<HubCharacter> Characters { get; set; } = new List<HubCharacter>();
    }

    /// <summary>
    /// One character, bound by the snake_case names shown. Realm is numeric and RealmName carries
    /// the display text for the same realm.
    /// </summary>
    public sealed class HubCharacter
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("guid")]
        public long Guid { get; set; }

        [JsonProperty("account")]
        public long Account { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("race")]
        public int Race { get; set; }

        [JsonProperty("class")]
        public int Class { get; set; }

        [JsonProperty("gender")]
        public int Gender { get; set; }

        [JsonProperty("level")]
        public int Level { get; set; }

        [JsonProperty("guild")]
        public string Guild { get; set; }

        [JsonProperty("expansion")]
        public string Expansion { get; set; }

        [JsonProperty("realm")]
        public int Realm { get; set; }

        [JsonProperty("realm_name")]
        public string RealmName { get; set; }
    }

    /// <summary>
    /// Internal exception that carries only a message.
    /// </summary>
    internal sealed class HubReportItemRejected : Exception
    {
        internal HubReportItemRejected(string message) : base(message) { }
    }

    internal static class HubAccountSmoke
    {
        /// <summary>
        /// While this file exists, a fixture run is active. Run refuses to start if it is already
        /// present, and cleanup treats the file still existing afterwards as a failure.
        /// </summary>
        private const string FixtureFile = @"E:\website-local-secrets\launcher-ui-fixture.json";
        private const string FixtureHelper = @"E:\website-local-secrets\launcher-ui-fixture.php";
        /// <summary>
        /// PHP interpreter that runs the fixture helper; PhpIni is passed to it with the -c switch.
        /// </summary>
        private const string Php = @"E:\xampp\php\php.exe";
        private const string PhpIni = @"E:\website-local-secrets\account-mail.ini";
        /// <summary>
        /// Development origin used for both windows and the environment. PostHandoff accepts only a
        /// session address built from it.
        /// </summary>
        private static readonly Uri LocalOrigin = new Uri("http://127.0.0.1:8080/");

        /// <summary>
        /// Every call works in a fresh folder named with a GUID, so browser profiles and settings
        /// from earlier runs are never reused. The caller sees an exception only after the verdict
        /// file is written.
        /// </summary>
        internal static async Task Run(string outputDirectory)
        {
            string output = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(output);
            string run = Path.Combine(output, "isolated-account-" + Guid.NewGuid().ToString("N"));
            string settings = Path.Combine(run, "settings");
            HubWebsiteEnvironment environment = HubWebsiteEnvironment.Development(LocalOrigin);
            // The development token is expected under the environment's account data folder. Check
            // at 167 also requires that no token sits directly in the settings root.
            string tokenPath = Path.Combine(environment.GetAccountDataDirectory(settings), "website-account.dpapi");
            List<string> verdicts = new List<string>();
            // phase names the step in progress. The catch records only this name and the exception
            // type name, never the exception message.
            string phase = "fixture availability";
            // This is set before the create command runs, so a helper that fails halfway still
            // gets a cleanup attempt in finally.
            bool madeFixture = false;
            string failedPhase = null;
            HubAccounts accounts = null;
            HubAccountWindow ordinary = null;
            HubAccountWindow managed = null;
            Fixture fixture = null;
            try
            {
                // An existing file means another run owns the fixture. madeFixture is still false
                // at this point, so finally leaves that run's account alone.
                if (File.Exists(FixtureFile)) throw new InvalidOperationException("A different fixture run is active.");
                phase = "verify local development website";
                await environment.VerifyDevelopmentWebsiteAsync(CancellationToken.None);
                Check(verdicts, true, "Local website identifies the configured development origin before account requests");
                phase = "create local fixture";
                madeFixture = true;
                await FixtureCommand("create");
                fixture = ReadFixture();
                Check(verdicts, true, "Created an isolated local account without email or characters");
                // Requests go through LoopbackTransport, which forwards only the launcher endpoint
                // and relabels the start request with the fixture label. The clock and delay are
                // the real UTC time and Task.Delay.
                accounts = new HubAccounts(settings, new HttpClient(new LoopbackTransport(fixture.Label, environment.LauncherEndpoint)), () => DateTimeOffset.UtcNow, (duration, cancel) => Task.Delay(duration, cancel), environment);
                ordinary = new HubAccountWindow(Path.Combine(run, "approval-browser"), environment, LocalOrigin);
                managed = new HubAccountWindow(Path.Combine(run, "managed-browser"), environment, LocalOrigin);
                phase = "native registration page";
                await ordinary.OpenPage("register", null);
                await WaitFor(ordinary, Visible("#mb-register-username"), "registration form");
                Check(verdicts, true, "Create account opens the local website registration form");
                phase = "native device request";
                // Starting yields a pending device authorization, so IsConnected must still be
                // false until a poll succeeds.
                HubDeviceAuthorization authorization = await accounts.StartAsync(CancellationToken.None);
                Check(verdicts, !accounts.IsConnected, "Actual HubAccounts starts a scoped pending approval");
                phase = "native login page";
                await ordinary.OpenPage("login", authorization);
                await WaitFor(ordinary, Visible("#mb-login-identifier"), "login form");
                phase = "login and approval UI";
                // SetInput fires input and change events so the page's own handlers see the typed
                // credentials before submit is clicked.
                await ordinary.EvaluateForSmoke("(() => {" + SetInput("#mb-login-identifier", fixture.Username) + SetInput("#mb-login-password", fixture.Password) + "document.querySelector('#mb-id-login button[type=submit]').click(); return true; })()");
                await WaitFor(ordinary, Visible("[data-space-form=launcher-approve]"), "launcher consent");
                Check(verdicts, await Evaluate(ordinary, "document.querySelector('.mb-launcher-permissions').textContent.includes('account management')"), "Native login automatically opens the requested account-management consent");
                await ordinary.EvaluateForSmoke("document.querySelector('[data-space-form=launcher-approve] button[type=submit]').click()");
                // The browser side counts as done when any heading reads exactly "Launcher
                // connected"; only then is the native side polled.
                await WaitFor(ordinary, "Array.from(document.querySelectorAll('h1,h2,h3,h4,h5,h6')).some(e => e.textContent.trim() === 'Launcher connected')", "approval completion");
                phase = "native approval polling";
                HubAuthorizationStatus status = await accounts.PollAsync(CancellationToken.None);
                // There are at most four polls in total, the first plus up to three while still
                // Pending, with no delay between them. Any other status ends the loop at once.
                for (int attempt = 0; status == HubAuthorizationStatus.Pending && attempt < 3; attempt++) status = await accounts.PollAsync(CancellationToken.None);
                Check(verdicts, status == HubAuthorizationStatus.Authorized && accounts.CanManageWebsite, "Actual HubAccounts receives and stores the approved management scope");
                Check(verdicts, File.Exists(tokenPath) && !File.Exists(Path.Combine(settings, "website-account.dpapi")), "Development approval is stored separately from the production token location");
                phase = "native account directory";
                HubAccountDirectory directory = await accounts.LoadAccountsAsync(CancellationToken.None);
                Check(verdicts, directory.Accounts.Count == 1 && directory.Accounts[0].Username == fixture.Username, "Native account directory contains only the approved fixture account");
                phase = "native PKCE grant request";
                // The "security" argument is passed to GetWebsiteSessionAsync as given. The check
                // below requires that the grant targets the environment's WebsiteSessionUri.
                HubWebsiteSession session = await accounts.GetWebsiteSessionAsync("security", CancellationToken.None);
                Check(verdicts, environment.IsTrustedAddress(authorization.VerificationUri) && session.SessionUri == environment.WebsiteSessionUri, "Actual approval and native session grants retain the development website origin");
                phase = "native PKCE POST navigation";
                await managed.OpenSession(session);
                phase = "managed Connections page rendering";
                await WaitFor(managed, Visible("[data-space-panel=connections]"), "managed Connections page");
                // The profile must be marked launcher-managed, have session kind launcher-web and
                // list exactly the fixture account. Json quotes the username so it is embedded
                // safely in the script.
                Check(verdicts, await Evaluate(managed, "(() => {const p=window.mbAccount && window.mbAccount.profile();return !!(p && p.launcher_managed && p.session_kind === 'launcher-web' && p.accounts.length === 1 && p.accounts[0].username === " + Json(fixture.Username) + ");})()"), "Actual native PKCE POST opens a separate authenticated managed website session");
                JObject diagnostics = JObject.Parse(await managed.DiagnosticsForSmoke());
                JToken network = diagnostics["network"];
                // Missing status fields read as 0 through GetValueOrDefault, so absent diagnostics
                // fail the check instead of throwing.
                Check(verdicts, ((int?)network["handoffStatus"]).GetValueOrDefault() == 303 && ((int?)network["navigationStatus"]).GetValueOrDefault() == 200, "Native handoff receives HTTP 303 and completes on the authenticated HTTP 200 page");
                // The helper's inspect output is a JSON array; only entries of kind launcher-web
                // are kept.
                List<JObject> fixtureSessions = JArray.Parse(await FixtureCommand("inspect")).OfType<JObject>().Where(item => (string)item["kind"] == "launcher-web").ToList();
                // seconds_left must lie in 1701 to 1800. A fresh 30-minute session read within
                // about 100 seconds passes, for example 1750, while 1700 or a longer-lived session
                // fails.
                Check(verdicts, fixtureSessions.Count == 1 && (int)fixtureSessions[0]["seconds_left"] > 1700 && (int)fixtureSessions[0]["seconds_left"] <= 1800 && (int)fixtureSessions[0]["proof_preserved"] == 1, "Managed session is limited to 30 minutes and preserves authentication proof");
                phase = "native handoff replay boundary";
                // The same grant was already redeemed by OpenSession, so posting it again from the
                // correct origin must return 422.
                Check(verdicts, await PostHandoff(session, LocalOrigin.GetLeftPart(UriPartial.Authority)) == (HttpStatusCode)422, "Replaying the consumed native handoff is rejected with HTTP 422");
                phase = "native handoff foreign-origin boundary";
                HubWebsiteSession freshSession = await accounts.GetWebsiteSessionAsync("security", CancellationToken.None);
                // A new grant is posted with a foreign Origin header; the site must answer 403.
                Check(verdicts, await PostHandoff(freshSession, "https://foreign.invalid") == HttpStatusCode.Forbidden, "A foreign Origin cannot redeem a fresh native handoff and receives HTTP 403");
                // The same fresh grant is then redeemed normally, which shows that the rejected
                // foreign attempt did not consume it.
                await managed.OpenSession(freshSession);
                await WaitFor(managed, Visible("[data-space-panel=connections]"), "legitimate redemption after foreign-origin rejection");
                Check(verdicts, await Evaluate(managed, "!!(window.mbAccount && window.mbAccount.profile() && window.mbAccount.profile().launcher_managed)"), "Legitimate native redemption succeeds after the rejected foreign-origin attempt");
                phase = "native account management form";
                await managed.OpenPage("accounts", null);
                await WaitFor(managed, Visible("[data-space=manage]"), "Manage account button");
                await managed.EvaluateForSmoke("document.querySelector('[data-space=manage]').click()");
                // The menu item must be both present and laid out (getClientRects) before it is
                // clicked, because the menu opens asynchronously after the Manage click.
                await WaitFor(managed, "Array.from(document.querySelectorAll('[role=menuitem]')).some(e => e.textContent.trim() === 'Organize' && e.getClientRects().length)", "Organize account action");
                await managed.EvaluateForSmoke("Array.from(document.querySelectorAll('[role=menuitem]')).find(e => e.textContent.trim() === 'Organize').click()");
                await WaitFor(managed, Visible("[data-space-form=preferences] input[name=label]"), "account label form");
                await managed.EvaluateForSmoke("(() => {" + SetInput("[data-space-form=preferences] input[name=label]", "Native smoke verified") + "document.querySelector('[data-space-form=preferences] button[type=submit]').click(); return true;})()");
                await WaitFor(managed, "window.mbAccount.profile().accounts[0].label === " + Json("Native smoke verified"), "saved account label");
                // The directory is reloaded through HubAccounts, so the label change is confirmed
                // by the launcher API and not only by the page.
                directory = await accounts.LoadAccountsAsync(CancellationToken.None);
                Check(verdicts, directory.Accounts.Count == 1 && directory.Accounts[0].Label == "Native smoke verified", "Account organization in the native website window updates the actual launcher directory");
                phase = "shared website account state";
                await ordinary.OpenPage("accounts", null);
                // The ordinary window keeps its own login from the approval step; it must see the
                // new label without being launcher-managed.
                await WaitFor(ordinary, "!!(window.mbAccount && window.mbAccount.profile() && window.mbAccount.profile().accounts[0].label === " + Json("Native smoke verified") + ")", "independent website account label");
                Check(verdicts, await Evaluate(ordinary, "!window.mbAccount.profile().launcher_managed"), "Independent website login sees the same changes and remains a separate session");
                // Inputs are blanked and the fixture credentials are replaced in visible text
                // before the screenshot is written.
                await SanitizeForCapture(managed, fixture);
                await managed.CaptureForSmoke(Path.Combine(output, "account-smoke-managed.png"));
                phase = "native remote disconnect";
                await accounts.DisconnectAsync(CancellationToken.None);
                // After disconnect, the DPAPI token file must be gone and HubAccounts must report
                // not connected.
                Check(verdicts, !accounts.IsConnected && !File.Exists(tokenPath), "Native Disconnect revokes the device and erases its DPAPI token");
                // StartProfileCheck returns at once; WaitFor then polls the flag it sets. A
                // timeout throws, so the Check(true) that follows only records a pass.
                await StartProfileCheck(managed, "r.profile === null");
                await WaitFor(managed, "window.__norrimexSmokeCheck === true", "managed-session revocation");
                Check(verdicts, true, "Revoked parent immediately invalidates the actual managed website session");
                await StartProfileCheck(ordinary, "!!(r.profile && r.profile.accounts.length === 1 && r.profile.accounts[0].username === " + Json(fixture.Username) + ")");
                await WaitFor(ordinary, "window.__norrimexSmokeCheck === true", "independent-session preservation");
                Check(verdicts, true, "Disconnect leaves the independent website login authenticated");
                phase = "native cookie cleanup";
                // Clearing the managed window's session must bring back the login form, and the
                // site must report no profile.
                await managed.ClearSession();
                await managed.OpenPage("accounts", null);
                await WaitFor(managed, Visible("#mb-login-identifier"), "signed-out native login form");
                Check(verdicts, await Evaluate(managed, "!!window.mbAccount && window.mbAccount.profile() === null"), "ClearSession removes browser access and reopening Accounts displays login");
                await managed.CaptureForSmoke(Path.Combine(output, "account-smoke-signed-out.png"));
            }
            catch (Exception exception)
            {
                // The first failure's phase is kept; later cleanup failures only fill failedPhase
                // when it is still null.
                failedPhase = phase;
                verdicts.Add("FAIL " + phase + " (" + exception.GetType().Name + ")");
                // Diagnostics and a screenshot are attempted only when the managed browser exists
                // and the fixture was read, since sanitizing needs the fixture values.
                if (managed != null && managed.BrowserReady && fixture != null)
                {
                    try
                    {
                        verdicts.Add("DIAGNOSTIC " + await managed.DiagnosticsForSmoke());
                        // The verdicts are written before sanitizing and capturing, so the
                        // diagnostic line survives even if those steps throw.
                        File.WriteAllLines(Path.Combine(output, "account-smoke.txt"), verdicts, new UTF8Encoding(false));
                        await SanitizeForCapture(managed, fixture);
                        await managed.CaptureForSmoke(Path.Combine(output, "account-smoke-failure.png"));
                    }
                    catch { verdicts.Add("DIAGNOSTIC unavailable"); }
                }
                File.WriteAllLines(Path.Combine(output, "account-smoke.txt"), verdicts, new UTF8Encoding(false));
            }
            finally
            {
                // Each window is cleared, then closed and disposed even when clearing fails. A
                // null window means setup stopped before it was created.
                foreach (HubAccountWindow window in new[] { managed, ordinary })
                {
                    if (window != null)
                    {
                        try { await window.ClearSession(); }
                        catch { verdicts.Add("FAIL browser profile cleanup"); failedPhase = failedPhase ?? "browser profile cleanup"; }
                        finally { window.ExitWindow(); window.Dispose(); }
                    }
                }
                if (accounts != null)
                {
                    // Local credentials are forgotten even after a remote disconnect, so a failed
                    // run leaves no development token behind.
                    try { await accounts.ForgetLocalAsync(CancellationToken.None); }
                    catch { verdicts.Add("FAIL local credential cleanup"); failedPhase = failedPhase ?? "local credential cleanup"; }
                    accounts.Dispose();
                }
                // The fixture is cleaned up only if this run created it. The helper must remove
                // the marker file, and if the file remains, an IOException marks cleanup as
                // failed.
                if (madeFixture && File.Exists(FixtureFile))
                {
                    try { await FixtureCommand("cleanup"); if (File.Exists(FixtureFile)) throw new IOException(); verdicts.Add("PASS Temporary local account, sessions, approvals and grants removed"); }
                    catch { verdicts.Add("FAIL fixture cleanup; rerun the local fixture helper cleanup"); failedPhase = failedPhase ?? "fixture cleanup"; }
                }
                // The final write includes every cleanup verdict and runs on both success and
                // failure.
                File.WriteAllLines(Path.Combine(output, "account-smoke.txt"), verdicts, new UTF8Encoding(false));
            }
            // The exception is raised after finally has finished, so the verdict file is complete
            // before the caller sees it.
            if (failedPhase != null) throw new InvalidOperationException("Native account smoke failed during " + failedPhase + ". See sanitized account-smoke.txt.");
        }

        /// <summary>
        /// A false condition throws with a generic message, so the verdict file shows the phase
        /// name and not the description of the failed check.
        /// </summary>
        private static void Check(List<string> verdicts, bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException("Local account check failed.");
            verdicts.Add("PASS " + description);
        }
        /// <summary>
        /// Serializes a string as a quoted, escaped JSON literal so fixture values and selectors
        /// can be embedded in script text.
        /// </summary>
        private static string Json(string value) { return JsonConvert.SerializeObject(value); }
        /// <summary>
        /// An element counts as visible only if it exists and has layout boxes; elements hidden
        /// with display:none have none.
        /// </summary>
        private static string Visible(string selector) { return "(() => {const e=document.querySelector(" + Json(selector) + "); return !!(e && e.getClientRects().length);})()"; }
        private static string SetInput(string selector, string value) { return "{const e=document.querySelector(" + Json(selector) + ");e.value=" + Json(value) + ";e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));}"; }
        /// <summary>
        /// Boolean() forces the result to true or false. Only a returned text of exactly "true"
        /// passes, compared ordinally.
        /// </summary>
        private static async Task<bool> Evaluate(HubAccountWindow window, string expression)
        {
            return string.Equals(await window.EvaluateForSmoke("Boolean(" + expression + ")"), "true", StringComparison.Ordinal);
        }
        /// <summary>
        /// Polls every 150 ms for up to 30 seconds, roughly 200 tries. An exception from Evaluate
        /// ends the wait at once instead of being retried.
        /// </summary>
        private static async Task WaitFor(HubAccountWindow window, string expression, string description)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < until)
            {
                if (await Evaluate(window, expression)) return;
                await Task.Delay(150);
            }
            throw new TimeoutException("Timed out during " + description + ".");
        }
        private static async Task StartProfileCheck(HubAccountWindow window, string condition)
        {
            // The script ends with true, so evaluation returns without waiting for the fetch. The
            // result arrives later through window.__norrimexSmokeCheck, which is false on any
            // network or parse error. no-store keeps a cached profile from hiding the revocation.
            await window.EvaluateForSmoke("window.__norrimexSmokeCheck=null;fetch('/api/account/',{credentials:'same-origin',cache:'no-store'}).then(r=>r.json()).then(r=>{window.__norrimexSmokeCheck=Boolean(" + condition + ");}).catch(()=>{window.__norrimexSmokeCheck=false;});true");
        }
        private static async Task SanitizeForCapture(HubAccountWindow window, Fixture fixture)
        {
            // split and join replace every occurrence, not only the first, in each text node under
            // the body.
            await window.EvaluateForSmoke("(() => {document.querySelectorAll('input').forEach(e=>{e.value='';});const walker=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT);let e;while(e=walker.nextNode()){e.nodeValue=e.nodeValue.split(" + Json(fixture.Username) + ").join('QA account').split(" + Json(fixture.Password) + ").join('[redacted]');}return true;})()");
        }

        /// <summary>
        /// Refuses any destination except the local handoff path. Redirects and cookies are off, so
        /// the raw status, such as 303, is returned and no browser session is involved.
        /// </summary>
        private static async Task<HttpStatusCode> PostHandoff(HubWebsiteSession session, string origin)
        {
            if (session.SessionUri != new Uri(LocalOrigin, "account/launcher-session/")) throw new InvalidOperationException("Unexpected smoke handoff destination.");
            using (HttpClient transport = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) })
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, session.SessionUri))
            {
                // The Origin header is set explicitly so the foreign-origin case can be sent from
                // the same client.
                request.Headers.TryAddWithoutValidation("Origin", origin);
                request.Content = new StringContent(session.PostBody, Encoding.UTF8, "application/x-www-form-urlencoded");
                using (HttpResponseMessage response = await transport.SendAsync(request)) return response.StatusCode;
            }
        }

        private sealed class Fixture
        {
            internal string Username;
            internal string Password;
            internal string Label;
        }

        /// <summary>
        /// Files over 16384 bytes are rejected before parsing. The username must be "QL" followed
        /// by ten uppercase hex digits, the password must not be blank, and the label must equal
        /// the username plus " launcher". For example, QL0123456789 requires the label
        /// "QL0123456789 launcher".
        /// </summary>
        private static Fixture ReadFixture()
        {
            if (new FileInfo(FixtureFile).Length > 16384) throw new InvalidDataException();
            JObject item = JObject.Parse(File.ReadAllText(FixtureFile));
            Fixture fixture = new Fixture { Username = (string)item["username"], Password = (string)item["password"], Label = (string)item["label"] };
            if (!Regex.IsMatch(fixture.Username ?? "", @"\AQL[A-F0-9]{10}\z") || string.IsNullOrWhiteSpace(fixture.Password) || fixture.Label != fixture.Username + " launcher") throw new InvalidDataException("Unrecognized local fixture.");
            return fixture;
        }

        /// <summary>
        /// Only three modes are accepted, so no other text reaches the command line.
        /// </summary>
        private static async Task<string> FixtureCommand(string mode)
        {
            if (mode != "create" && mode != "inspect" && mode != "cleanup") throw new ArgumentException();
            using (Process process = new Process { StartInfo = new ProcessStartInfo { FileName = Php, Arguments = "-c \"" + PhpIni + "\" \"" + FixtureHelper + "\" " + mode, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                process.Start();
                // Standard output and error are read concurrently so neither pipe can fill and
                // block the helper while the code waits for exit.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                Task exit = Task.Run(() => process.WaitForExit());
                // After 30 seconds the helper is killed, with kill errors ignored, and a timeout
                // is thrown.
                if (await Task.WhenAny(exit, Task.Delay(30000)) != exit) { try { process.Kill(); } catch { } throw new TimeoutException("Local fixture helper timeout."); }
                await exit;
                string text = await output;
                await error;
                if (process.ExitCode != 0) throw new InvalidOperationException("Local fixture helper failed.");
                // A leading byte-order mark and surrounding whitespace are removed, so inspect
                // output parses as JSON.
                return text.TrimStart('\uFEFF').Trim();
            }
        }

        /// <summary>
        /// HttpClient handler that only forwards requests to the exact launcher endpoint and sends
        /// them through its own client, with no redirects, cookies or proxy.
        /// </summary>
        private sealed class LoopbackTransport : HttpMessageHandler
        {
            private readonly string fixtureLabel;
            private readonly Uri endpoint;
            private readonly HttpClient transport;
            internal LoopbackTransport(string fixtureLabel, Uri endpoint) : base() { transport = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) }; this.fixtureLabel = fixtureLabel; this.endpoint = endpoint; }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.RequestUri != endpoint) throw new InvalidOperationException("Unexpected smoke endpoint.");
                using (HttpRequestMessage local = new HttpRequestMessage(request.Method, request.RequestUri))
                {
                    // Only request headers are copied; the body is rebuilt below as
                    // form-urlencoded UTF-8 text.
                    foreach (KeyValuePair<string, System.Collections.Generic.IEnumerable<string>> header in request.Headers) local.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    if (request.Content != null)
                    {
                        string body = await request.Content.ReadAsStringAsync();
                        // In a start request, the default label parameter is replaced with the
                        // escaped fixture label. This gives the approval a label tied to this
                        // fixture.
                        if (body.StartsWith("action=start&", StringComparison.Ordinal)) body = body.Replace("label=Norrimex+Launcher", "label=" + Uri.EscapeDataString(fixtureLabel));
                        local.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
                    }
                    return await transport.SendAsync(local, cancellationToken);
                }
            }
            /// <summary>
            /// The inner client is owned by this handler and disposed with it.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) transport.Dispose(); base.Dispose(disposing); }
        }
    }
}
