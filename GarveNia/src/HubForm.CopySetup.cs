/*
 * Copies one client's setup (game executable choices, patch choices, add-ons and saved
 * preferences) to a list of destination clients, driven by a JSON argument object. The arguments
 * are checked first, then the source is checked once through the launcher and an add-on snapshot
 * is taken once, and each target is then processed in turn with its own success or failure entry.
 * Progress is shown by writing the form's shared fields (busy, completed, total, setupPhase,
 * setupPercent, status and the diagnostic fields) and calling PushState after each change. Cleanup
 * always runs in a nested finally, and the method returns the per-target results plus a cancelled
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Norrimex.Updater;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = System.Windows.Forms.Application;
using Cursors = System.Windows.Forms.Cursors;
using FileDialog = System.Windows.Forms.FileDialog;
using Form = System.Windows.Forms.Form;
using Label = System.Windows.Forms.Label;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using ProgressBar = System.Windows.Forms.ProgressBar;
using TabControl = System.Windows.Forms.TabControl;

namespace GarveNia;

internal sealed partial class HubForm : Form
{
    async Task<object> CopySetup(JObject args)
    {
        var source = FindClient(args);
        // An empty array passes this check because Any is false for no elements; only non-string
        // entries are rejected here.
        if (args["targets"] is not JArray ids || ids.Any(id => id.Type != JTokenType.String))
            throw new InvalidOperationException("Choose destination clients.");
        // Each flag must be present as a JSON boolean: a missing key gives a null type, which is
        // not Boolean, so it throws as well.
        foreach (var name in new[] { "executable", "patch", "addons", "savedPreferences" })
            if (args[name]?.Type != JTokenType.Boolean)
                throw new InvalidOperationException("Choose which parts of this setup to copy.");
        // The preferences value is optional and may be absent, an explicit JSON null or a string;
        // any other token type is refused.
        if (args["preferences"] is not null && args["preferences"]!.Type is not JTokenType.String and not JTokenType.Null)
            throw new InvalidOperationException("Choose the add-on preferences to copy.");
        var options = new HubSetupOptions
        {
            Executable = (bool)args["executable"]!, Patch = (bool)args["patch"]!,
            Addons = (bool)args["addons"]!, SavedPreferences = (bool)args["savedPreferences"]!,
            Preferences = (string?)args["preferences"]
        };
        options.Validate();
        var targets = HubSetupTransfer.Targets(library, source, ids.Values<string>());
        var destinations = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Only when saved preferences are copied, every target id needs its own entry in
        // "destinations". A string gives the place to copy to, an explicit null skips saved
        // preferences for that target, and a missing key throws before any work starts.
        if (options.SavedPreferences)
        {
            var places = args["destinations"] as JObject;
            foreach (var target in targets)
            {
                var value = places?[target.Id];
                if (value is null || value.Type != JTokenType.String && value.Type != JTokenType.Null)
                    throw new InvalidOperationException($"Choose where the saved preferences go for {target.Name}.");
                destinations[target.Id] = value.Type == JTokenType.Null ? null : (string?)value;
            }
        }
        // Executable and patch copies are refused when the source or any target is a desktop
        // preview client; add-on and preference copies are still allowed.
        if ((options.Executable || options.Patch) && (source.DesktopPreview || targets.Any(target => target.DesktopPreview)))
            throw new InvalidOperationException("Keep desktop preview game files separate. Copy this setup between regular clients instead.");

        // Linking to the form's lifetime token means closing the form cancels the copy as well as
        // an explicit cancel.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        BeginClientOperation(operation);
        busy = true;
        completed = 0; total = targets.Count; setupPercent = null; setupPhase = "Checking clients…"; status = setupPhase;
        var results = new List<object>();
        var done = 0;
        IDisposable? updateBatch = null;
        HubSetupTransfer.Snapshot? snapshot = null;
        // The incident is read once, so every step below is recorded against the same incident
        // even if currentIncident changes during the awaits.
        var copyingIncident = currentIncident?.Value;
        incidents?.Step(copyingIncident, "verify", "none");
        Action<HubCopyProgress> report = progress =>
        {
            if (operation.IsCancellationRequested) return;
            completed = progress.Completed;
            total = progress.Total;
            progress = progress with
            {
                Phase = progress.Total > 0
                    ? $"Copying {Math.Min(progress.CurrentItem, progress.Total)} of {progress.Total}"
                    : "Preparing copy"
            };
            setupPhase = progress.Phase;
            setupPercent = progress.PercentComplete;
            status = progress.Phase;
            PushState();
        };
        diagnosticAction = "copy-setup";
        diagnosticOutcome = "working";
        PushState();
        bool cancelled;
        try
        {
            // If the token is already cancelled, the cancellation is raised here before any
            // launcher work and lands in the OperationCanceledException handler.
            await Task.Run(operation.Token.ThrowIfCancellationRequested, operation.Token);
            if (options.Executable || options.Patch)
            {
                // The update batch is opened only for game-file copies and is disposed in the
                // finally block.
                updateBatch = launcher.BeginUpdateBatch();
                var check = await launcher.CheckAsync(source, operation.Token);
                // The source itself must be launchable with no pending configuration, otherwise
                // copying its files would spread an unfinished setup.
                if (!check.CanLaunch || check.ConfigurationPending)
                    throw ContentRefusal($"Update the source client's setup first, then copy it. {check.Summary}", check);
                if (options.Executable && !check.TweaksAvailable)
                    throw new InvalidOperationException("This source's WoW.exe options are not supported by the current release.");
                if (!launcher.UsesLocalPreview)
                    await launcher.SeedSetupPayloadsAsync(source, check, operation.Token);
            }
            // The snapshot is taken once from the source on a worker thread and reused for every
            // target, so all targets get the same add-on state.
            if (options.Addons || options.SavedPreferences)
                snapshot = await Task.Run(() => HubSetupTransfer.Create(source, options.Addons,
                    options.SavedPreferences, operation.Token), operation.Token);
            foreach (var target in targets)
            {
                // Cancellation is checked between targets; targets finished earlier keep their
                // results in the returned list.
                operation.Token.ThrowIfCancellationRequested();
                setupPhase = $"Copying setup to {target.Name}…";
                setupPercent = null;
                status = setupPhase;
                PushState();
                try
                {
                    if (options.Executable || options.Patch)
                    {
                        // The target's game must be closed before its game files are changed.
                        if (GameProcess.IsRunningFrom(target.Folder, out string running)) throw new IOException(running ?? "Close this client's game window first.");
                        operation.Token.ThrowIfCancellationRequested();
                        // With Patch set, visual choices are copied through the launcher and the
                        // executable flag is passed along. Otherwise only the executable choice is
                        // copied, with settings copying turned off.
                        if (options.Patch) await launcher.CopyVisualChoicesAsync(library, source, target,
                            executable: options.Executable, operation.Token);
                        else library.CopySetupChoices(source, target, copyExecutable: options.Executable,
                            copySettings: false, null, null);
                        // After the choices are copied, the target is updated and checked again,
                        // and it counts as failed unless it ends up launchable with nothing
                        // pending.
                        var check = await HubClientUpdate.RunAsync(library, launcher, target, operation.Token,
                            client => PushState());
                        if (!check.CanLaunch || check.ConfigurationPending)
                            throw new IOException(check.Detail ?? check.Summary ?? "The selected settings could not be applied.",
                                check.DiagnosticError);
                    }
                    // A null place means saved preferences are skipped for this target, which the
                    // detail text below reports.
                    var place = options.SavedPreferences ? destinations[target.Id] : null;
                    if (snapshot is not null) await Task.Run(() => snapshot.Apply(target, place, operation.Token),
                        operation.Token);
                    results.Add(new { id = target.Id, name = target.Name, ok = true,
                        detail = !options.SavedPreferences ? "Setup copied." :
                            place is null ? "Setup copied. Saved preferences were skipped." : $"Setup copied. Saved preferences went to {HubSetupTransfer.Label(place)}." });
                    done++;
                    // Both successful and failed targets are queued for a later client check.
                    pendingClientChecks.Add(target.Id);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception)
                {
                    incidents?.Step(copyingIncident, "failed", HubOperationHistory.FailureCode(exception), true);
                    RecordReportFault(exception, "copySetup", false);
                    results.Add(new { id = target.Id, name = target.Name, ok = false, detail = exception.Message });
                    pendingClientChecks.Add(target.Id);
                }
                // completed counts failed targets too, so it reaches the target count even when
                // some copies fail.
                completed++;
                PushState();
            }
            // For example, 1 of 1 succeeding gives "Setup copied to 1 client.", while 2 of 3 gives
            // "Setup copied to 2 of 3 clients. Review the results in Content."
            status = done == targets.Count ? $"Setup copied to {done} client{(done == 1 ? "" : "s")}."
                : $"Setup copied to {done} of {targets.Count} clients. Review the results in Content.";
            diagnosticOutcome = done == targets.Count ? "completed" : "needs attention";
            cancelled = false;
        }
        catch (OperationCanceledException)
        {
            incidents?.Step(copyingIncident, "cancelled", "cancelled", true);
            diagnosticOutcome = "cancelled";
            status = "Setup copy stopped. Completed clients keep their setup. Check interrupted clients again before launching.";
            cancelled = true;
        }
        catch (Exception exception)
        {
            status = exception.Message;
            diagnosticOutcome = "needs attention";
            throw;
        }
        finally
        {
            // The nested finally still ends the update batch and the client operation, and clears
            // the busy state, even if disposing the snapshot throws.
            try
            {
                snapshot?.Dispose();
            }
            finally
            {
                updateBatch?.Dispose();
                EndClientOperation(operation);
                setupPhase = null;
                setupPercent = null;
                busy = false; PushState();
            }
        }
        return new { results, cancelled };
    }
}
