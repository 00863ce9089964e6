using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        /// <summary>
        /// Reads the website's account list into the form. The flag keeps restarts and other
        /// actions waiting while the read runs, and the state shows it.
        /// </summary>
        private async Task RefreshAccountsCore(CancellationToken? token)
        {
            refreshingAccounts = true;
            PushState();
            try
            {
                await LoadProfileDirectory(token);
            }
            finally
            {
                refreshingAccounts = false;
                PushState();
            }
        }

        /// <summary>
        /// The account list is refreshed after the startup client check, but a website failure
        /// there must not turn a finished check into a failed one: the directory keeps its own
        /// stale mark for that.
        /// </summary>
        private async Task MirrorRosterSafelyAsync()
        {
            if (!accounts.IsConnected || authorization != null) return;
            try
            {
                await RefreshAccounts();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The status line after the deferred client pass: how many need attention.</summary>
        private static string Describe(HubClientIntegrity.Report report)
        {
            int missing = report.Clients.Count(entry => entry.State == "missing");
            if (report.Clients.Count == 0) return "";
            return missing == 0 ? "Clients checked. Check their files before the next launch."
                : missing + (missing == 1 ? " client folder is" : " client folders are") + " missing or unusable.";
        }

        private void IncidentStepFor(string incident, string stage) => incidents?.Step(incident, stage);

        /// <summary>
        /// Searches the given root, or the common places when none is given, off the UI thread.
        /// Progress and the results reach the state through ApplyDiscoveryProgress.
        /// </summary>
        private async void DiscoverClients(string root)
        {
            var cancel = new CancellationTokenSource();
            discoveryCancel = cancel;
            discoveryRunning = true;
            discoveryCompleted = discoveryCancelled = false;
            discoveredDirectories = 0;
            discoveredClients = new List<object>();
            discoveryStatus = "Searching for game folders…";
            PushState();
            try
            {
                Action<DiscoveryProgress> progress = value => BeginInvoke((Action)(() => ApplyDiscoveryProgress(value)));
                DiscoveryResult result = await Task.Run(() => string.IsNullOrWhiteSpace(root)
                    ? HubDiscovery.ScanCommon(cancel.Token, progress)
                    : HubDiscovery.Scan(new[] { root }, cancel.Token, progress));
                ApplyDiscoveryProgress(result);
                discoveryCompleted = result.Completed;
                discoveryCancelled = result.Cancelled;
            }
            catch (Exception error)
            {
                discoveryCancelled = error is OperationCanceledException;
                discoveryStatus = discoveryCancelled ? "The search was cancelled." : "The search failed: " + error.Message;
            }
            finally
            {
                discoveryRunning = false;
                if (ReferenceEquals(discoveryCancel, cancel)) discoveryCancel = null;
                cancel.Dispose();
                PushState();
            }
        }

        /// <summary>
        /// Asks for one game account's password and keeps it in this expansion's encrypted store.
        /// The account must be one the website lists now; an unreadable store is replaced only
        /// through its recovery, which drops the other saved passwords.
        /// </summary>
        private async Task<object> SaveProfilePassword(JObject args)
        {
            HubGameCredentials vault = gameCredentials;
            HubAccountDirectory directory = await LoadProfileDirectory();
            long accountId = (long)args["accountId"];
            HubGameAccount account = directory.Accounts.FirstOrDefault(item => item.Id == accountId)
                ?? throw new InvalidOperationException("This game account is no longer linked.");
            HubGameCredentials.Recovery recovery;
            bool saved = vault.InspectForEntry(account.Id, account.Username, out recovery);
            string password;
            bool forget;
            if (!HubGameCredentialDialog.Prompt(this, account.Label ?? account.Username, saved, currentExpansion, out password, out forget))
                return new { saved };
            if (forget)
            {
                vault.Forget(account.Id);
                return new { saved = false };
            }
            if (recovery != null)
                vault.RecoverWithPassword(recovery, account.Id, account.Username, password,
                    () => { if (!directory.Accounts.Any(item => item.Id == accountId)) throw new InvalidOperationException("This game account is no longer linked."); });
            else
                vault.Save(account.Id, account.Username, password);
            return new { saved = true };
        }
    }
}
