/*
 * Declares enums and one interface used across the hub: refresh faults, authorization and publish
 * states, startup milestones, and a store that reads, writes and deletes a startup command string.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    enum HubRefreshFault { Repeat, HistoryOnly, Report }

    public enum HubAuthorizationStatus { Pending, Authorized }

    public enum HubPublishOutcome { NothingToPublish, AwaitingConfirmation, Published }

    public interface IHubStartupStore
    {
        string Read();

        void Write(string command);

        void Delete();
    }

    enum HubStartupMilestone
    {
        /// <summary>
        /// Declared first, so it has the value zero and is the enum's default.
        /// </summary>
        SplashShown,
        BrowserEnvironmentCreated,
        BrowserControlCreated,
        PageNavigationStarted,
        InterfaceReady
    }
}
