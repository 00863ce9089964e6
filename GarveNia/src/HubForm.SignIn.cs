/*
 * Runs website sign-in for the launcher hub and defines small state holders that background
 * graphics, skin and folder-reconnect actions run against. TrySignInAsync checks the development
 * website first. With no embedded mode it tries a direct browser connection; otherwise, or if that
 * fails, it uses a device-code flow that polls until approval, then refreshes accounts and may
 * open a website session in the account window. Cancellation and real failures are handled
 * separately, and each sets connectionStatus and connectionDetail before the final PushState
 * publishes them. The nested classes hold a form, client, root folder, command and args so that
 * worker callbacks can act on them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using Norrimex.Updater;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        /// <summary>
        /// A null embeddedMode means the user's external browser is used; a non-null value means
        /// pages open inside the account window instead.
        /// </summary>
        private async Task TrySignInAsync(string embeddedMode)
        {
            // Keeps a local reference so the finally block can tell whether a newer attempt has
            // since replaced the field.
            CancellationTokenSource authorization = this.authorization;
            // Holds the last phase reached, so a failure can be reported against that phase; the
            // browser attempt overwrites it through its callback.
            string step = "sign-in-site";
            StartupTrail.Mark("sign-in-started");
            try
            {
                connectionStatus = "Starting website connection…";
                connectionDetail = "";
                PushState();
                await websiteEnvironment.VerifyDevelopmentWebsiteAsync(authorization.Token);
                // A successful direct browser connection only refreshes accounts and returns, so
                // the device-code flow below is skipped.
                if (embeddedMode == null && await TryConnectBrowser(authorization.Token, detail => { step = detail; }))
                {
                    await RefreshAccountsCore(authorization.Token);
                    // Checking after the refresh sends a cancellation that happened during it to
                    // the cancellation handler rather than treating the attempt as complete.
                    authorization.Token.ThrowIfCancellationRequested();
                    return;
                }
                step = "sign-in-device-start";
                device = await accounts.StartAsync(authorization.Token);
                step = "sign-in-device-approval";
                connectionStatus = "Waiting for your approval";
                connectionDetail = embeddedMode == null
                    ? "Sign in and approve the displayed code in your browser."
                    : "Sign in and approve the displayed code in the account window.";
                PushState();
                // The external browser goes straight to the device verification address, while the
                // embedded window gets the mode and the device to show its own page.
                if (embeddedMode == null) OpenWebsite(device.VerificationUri);
                else await GetAccountWindow().OpenPage(embeddedMode, device);
                // The loop body is empty because each awaited poll sets the pace, and any status
                // other than Pending ends the wait.
                while (await accounts.PollAsync(authorization.Token) == HubAuthorizationStatus.Pending)
                {
                }
                device = null;
                await RefreshAccountsCore(authorization.Token);
                authorization.Token.ThrowIfCancellationRequested();
                // A website session is requested only for embedded sign-in, when the account may
                // manage the website and the account window is still showing.
                if (embeddedMode != null && accounts.CanManageWebsite && accountWindow.Visible)
                {
                    step = "sign-in-session";
                    HubWebsiteSession session = await accounts.GetWebsiteSessionAsync("accounts", authorization.Token);
                    authorization.Token.ThrowIfCancellationRequested();
                    await accountWindow.OpenSession(session);
                }
            }
            catch (Exception) when (authorization.IsCancellationRequested || exiting)
            {
                // The cancellation is marked only while sign-in has not fully finished: not
                // connected, no directory yet, or a stale directory.
                if (!accounts.IsConnected || directory == null || accountDirectoryStale) StartupTrail.Mark("sign-in-cancelled");
                connectionStatus = LauncherSignedIn ? "Website connected" : "Connection cancelled";
                // If the account connection was saved but the launcher is not yet signed in, the
                // detail tells the user to refresh accounts.
                connectionDetail = accounts.IsConnected && !LauncherSignedIn
                    ? "Your sign-in was saved. Refresh accounts to finish connecting."
                    : "";
                if (embeddedMode != null && accountWindow != null && !accountWindow.IsDisposed && !exiting)
                {
                    accountWindow.ShowConnectionError("Connection cancelled. Close this window and choose Log in or Create account to try again.");
                }
            }
            catch (Exception exception)
            {
                bool timedOut = SignInTimedOut(exception);
                if (!accounts.IsConnected || directory == null || accountDirectoryStale)
                {
                    // Like the cancellation mark, the startup issue is recorded only while sign-in
                    // has not fully finished, and it carries the step reached.
                    SeedStartupIssue(timedOut ? "sign-in-timeout-failed" : "sign-in-failed", step);
                }
                connectionStatus = timedOut ? "Website sign-in timed out" : "Website connection unavailable";
                connectionDetail = timedOut
                    ? "The website did not respond in time. Choose Log in to try again."
                    : exception.Message;
                // A timeout is wrapped in a TimeoutException that carries the shown detail, and
                // the record goes to history only and is not fatal.
                RecordReportFault(timedOut ? new TimeoutException(connectionDetail, exception) : exception, "accounts", fatal: false, historyOnly: true);
                // A 404 from the accounts service leads the user to the account page: in the
                // browser under "#account", or in the embedded window with no device.
                if (!authorization.IsCancellationRequested
                    && !disconnecting
                    && exception is HubAccountsException accountException
                    && accountException.StatusCode == (int)HttpStatusCode.NotFound)
                {
                    try
                    {
                        if (embeddedMode == null)
                        {
                            OpenWebsite(new Uri(websiteEnvironment.WebsiteUri, "#account"));
                        }
                        else await GetAccountWindow().OpenPage(embeddedMode, null);
                    }
                    catch (Exception browserException)
                    {
                        // If opening that page fails, its message is appended to the existing
                        // detail rather than replacing it.
                        connectionDetail += " " + browserException.Message;
                        if (embeddedMode != null) GetAccountWindow().ShowConnectionError(connectionDetail);
                    }
                }
                else if (embeddedMode != null && accountWindow != null && !accountWindow.IsDisposed && !exiting)
                {
                    accountWindow.ShowConnectionError(connectionDetail);
                }
            }
            finally
            {
                device = null;
                // The field is cleared only if it still holds this attempt's source, so a newer
                // attempt keeps its own.
                if (ReferenceEquals(this.authorization, authorization)) this.authorization = null;
                // The source is disposed on every path, including early returns and either catch.
                authorization.Dispose();
                PushState();
            }
        }

        /// <summary>
        /// Shared context for one renderer operation, linking the form, the client, the install
        /// root, the requested command and its args to the cancellation source.
        /// </summary>
        private sealed class RendererOperationState
        {
            public HubForm form;
            public HubClient client;
            public string root;
            public string command;
            public JObject args;
            public CancellationTokenSource operation;

            internal void ReportRendererProgress(UpdateProgress value)
            {
                // Progress is dropped if this operation is no longer the form's current one, has
                // been cancelled, or the form is exiting, so stale updates never overwrite newer
                // state.
                if (!ReferenceEquals(form.clientOperationCancel, operation)
                        || operation.IsCancellationRequested
                        || form.exiting)
                    return;
                // Each report replaces the whole progress object; it is not merged with the
                // previous one.
                form.rendererOperation = new
                {
                    clientId = client.Id,
                    phase = value.Phase,
                    bytesDone = value.BytesDone,
                    bytesTotal = value.BytesTotal,
                };
                form.PushState();
            }
        }

        private sealed class RendererActionState
        {
            public bool transferring;
            public IProgress<UpdateProgress> rendererProgress;
            public RendererOperationState scope;

            /// <summary>
            /// Refreshes renderer release data first, then installs or updates, removes or
            /// recovers, and returns the status message.
            /// </summary>
            internal string RunRendererAction()
            {
                scope.form.Renderers.Refresh(scope.operation.Token, transferring);
                RendererRelease release = scope.form.Renderers.Current;
                RendererStatus status;
                if (transferring)
                {
                    // Downloads may come only from these two HTTPS hosts.
                    var endpoint = new Norrimex.Updater.ReleaseOrigin.Set(new[]
                    {
                            Norrimex.Updater.ReleaseOrigin.Https("github.com"),
                            Norrimex.Updater.ReleaseOrigin.Https("release-assets.githubusercontent.com"),
                        }, null);
                    var fetcher = new HttpFileFetcher(endpoint, null, "GarveNia");
                    // The command "rendererUpdate" passes update as true; any other transfer
                    // command passes it as false.
                    status = DxvkRenderer.InstallOrUpdate(
                            scope.root,
                            release,
                            Path.Combine(scope.form.payloadCacheDirectory, "Renderers"),
                            fetcher,
                            update: scope.command == "rendererUpdate",
                            activity: rendererProgress,
                            cancel: scope.operation.Token);
                }
                else if (scope.command == "rendererRemove")
                {
                    status = DxvkRenderer.Remove(scope.root, release);
                }
                else if (scope.command == "rendererRecovery")
                {
                    status = DxvkRenderer.Recover(scope.root, release);
                }
                else
                {
                    // Reached by any non-transfer command other than removal or recovery.
                    throw new InvalidOperationException("Choose a supported graphics action.");
                }
                return status.Message;
            }
        }

        private sealed class SkinSettingState
        {
            public bool standard;
            public string verifiedPatch;
            public RendererActionState action;

            /// <summary>
            /// Picks one of three skin operations and returns the new status message, or throws
            /// with the library's detail.
            /// </summary>
            internal string ApplySkinSetting()
            {
                // When standard is true, TrySetStandard runs whatever the command. If not,
                // "skinSetting" reads the integer factor from args. Any other command restores
                // settings, with rollback set only for "skinRollback".
                bool changed = standard
                        ? CharacterSkinSettings.TrySetStandard(
                            action.scope.root,
                            verifiedPatch,
                            out CharacterSkinSettingStatus updated,
                            out string detail)
                        : action.scope.command == "skinSetting"
                            ? CharacterSkinSettings.TrySet(
                                action.scope.root,
                                (int)action.scope.args["factor"],
                                out updated,
                                out detail)
                            : CharacterSkinSettings.TryRestoreForContent(
                                action.scope.root,
                                action.scope.command == "skinRollback",
                                verifiedPatch,
                                out updated,
                                out detail);
                // A false result becomes an IOException so the caller's error handling sees the
                // detail text.
                if (!changed) throw new IOException(detail);
                return updated.Message;
            }
        }

        private sealed class ReconnectFolderState
        {
            public HubForm form;
            public JObject args;
            public HubClient client;
            public string oldFolder;
            public string folder;

            /// <summary>
            /// Throws unless the user is signed in, the form is not exiting, the args give an
            /// integer accountGeneration equal to the form's, the expansion matches the client and
            /// args, and the client has no running process.
            /// </summary>
            internal void VerifyReconnectTarget()
            {
                if (!form.LauncherSignedIn
                        || form.exiting
                        || args["accountGeneration"]?.Type != JTokenType.Integer
                        || (long)args["accountGeneration"] != form.accountGeneration
                        || form.currentExpansion != client.Expansion
                        || (string)args["expansion"] != form.currentExpansion
                        || form.processes.ContainsKey(client.Id))
                    throw new InvalidOperationException("The selected client or account changed. Choose the folder again.");
                // Runs only after every check above has passed, against the client's previous
                // folder.
                form.library.RequireMissingRegistration(client, oldFolder);
            }

            /// <summary>
            /// Checks the chosen folder against this client's expansion.
            /// </summary>
            internal string InspectFolder() => InspectReconnectFolder(folder, client.Expansion);
        }
    }
}
