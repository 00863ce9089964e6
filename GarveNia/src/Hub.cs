/*
 * Defines the JSON shapes of a hub report and its nested error, plus a classifier that decides
 * whether a refresh failure is reported, only noted in history, or suppressed as a repeat.
 * HubRefreshFaults keeps the key of the previous failure between calls, so consecutive failures
 * with the same key are recognised as repeats until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using Norrimex.Updater;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia;

/// <summary>
/// Serialized as the "error" object of a HubReport. Every property defaults to an empty value
/// rather than null, so all four keys are always written.
/// </summary>
internal sealed class HubReportError
{
    [JsonProperty("type")] public string Type { get; set; } = "";
    [JsonProperty("code")] public string Code { get; set; } = "";
    [JsonProperty("build")] public string Build { get; set; } = "";
    [JsonProperty("frames")] public List<string> Frames { get; set; } = new();
}

internal sealed class HubReport
{
    /// <summary>
    /// Marked JsonIgnore, so it is never written to or read from the JSON.
    /// </summary>
    [JsonIgnore] internal long ConsentRevision { get; set; }
    [JsonProperty("schema")] public int Schema { get; set; } = 1;
    /// <summary>
    /// Each new instance gets a fresh 32-character hex GUID unless deserialization or a caller
    /// overwrites it.
    /// </summary>
    [JsonProperty("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonProperty("installation")] public string? Installation { get; set; }
    [JsonProperty("kind")] public string? Kind { get; set; }
    [JsonProperty("owner")] public string Owner { get; set; } = "";
    [JsonProperty("utc")] public string? Utc { get; set; }
    [JsonProperty("launcher_version")] public string? Version { get; set; }
    [JsonProperty("os")] public string? Os { get; set; }
    [JsonProperty("expansion")] public string? Expansion { get; set; }
    [JsonProperty("generation")] public long? Generation { get; set; }
    [JsonProperty("action")] public string? Action { get; set; }
    /// <summary>
    /// This entry and the following ones that use NullValueHandling.Ignore leave their key out of
    /// the JSON while the value is null.
    /// </summary>
    [JsonProperty("history", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? History { get; set; }
    [JsonProperty("webview", NullValueHandling = NullValueHandling.Ignore)]
    public HubWebViewFailure? WebView { get; set; }
    [JsonProperty("game_exit", NullValueHandling = NullValueHandling.Ignore)]
    public HubGameExit? GameExit { get; set; }
    [JsonProperty("timeline", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? Timeline { get; set; }
    [JsonProperty("_timelineWire", NullValueHandling = NullValueHandling.Ignore)]
    public bool? TimelineWire { get; set; }
    [JsonProperty("_incidentConnection", NullValueHandling = NullValueHandling.Ignore)]
    public string? IncidentConnection { get; set; }
    [JsonProperty("_detailsWire", NullValueHandling = NullValueHandling.Ignore)]
    public bool? DetailsWire { get; set; }
    [JsonProperty("_historyWire", NullValueHandling = NullValueHandling.Ignore)]
    public bool? HistoryWire { get; set; }
    [JsonProperty("_installWire", NullValueHandling = NullValueHandling.Ignore)]
    public bool? InstallWire { get; set; }
    /// <summary>
    /// DefaultValueHandling.Ignore omits the key when the value is false.
    /// </summary>
    [JsonProperty("_pendingOwner", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool PendingOwner { get; set; }
    [JsonProperty("_connection", NullValueHandling = NullValueHandling.Ignore)]
    public string? PendingConnection { get; set; }
    [JsonProperty("error")] public HubReportError Error { get; set; } = new();
    [JsonProperty("summary")] public string Summary { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("diagnostics")] public string Diagnostics { get; set; } = "";
}

internal sealed class HubRefreshFaults
{
    /// <summary>
    /// Key of the most recent classified failure; null after Reset or before the first call.
    /// </summary>
    private string? last;

    internal void Reset() => last = null;

    internal HubRefreshFault Classify(Exception error)
    {
        // Connection failures, and account errors other than 401 or 403, all share the single key
        // "website".
        bool connection = HubReports.IsConnectionFailure(error)
            || error is HubAccountsException { StatusCode: not 401 and not 403 };
        string? key = connection ? "website" : error.GetType().FullName + "|" + HubOperationHistory.FailureCode(error);
        // A repeated key is suppressed. For example, two timeouts in a row give HistoryOnly and
        // then Repeat.
        if (key == last) return HubRefreshFault.Repeat;
        last = key;
        // An account error with status 500 shares the "website" key but still returns Report,
        // because it is not a connection failure itself.
        return HubReports.IsConnectionFailure(error) ? HubRefreshFault.HistoryOnly : HubRefreshFault.Report;
    }
}
