using System;
using Microsoft.Web.WebView2.Core;

namespace GarveNia
{
    internal static class HubScreenFailure
    {
        // The decisions taken when a WebView2 process dies, kept apart from the
        // form so the rules can be checked for every combination.
        internal struct Plan
        {
            // Nothing of the attempt had rendered: the same situation as a
            // failed creation, so the caller may start over.
            internal bool Early;

            // The page can be loaded again. The caller decides whether the
            // faults are few and recent enough to allow it.
            internal bool OfferReload;

            // The browser can never be obtained again, so the control has to be
            // replaced along with every component taken from it.
            internal bool NewControl;

            // A launcher the user already works with gets to know rather than
            // silently doing something else.
            internal bool Report;
        }

        // Only the browser process or the page's renderer exiting counts; an
        // unresponsive renderer or any other helper process does not.
        internal static Plan For(CoreWebView2ProcessFailedKind kind, bool ready, bool startupCompleted, bool reportable)
        {
            bool consumed = kind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                || kind == CoreWebView2ProcessFailedKind.RenderProcessExited;
            // Early needs all three: a failure before readiness that is only an unresponsive
            // renderer stays not early, and so does any failure once startup has completed.
            bool early = !ready && !startupCompleted && consumed;

            // Report follows readiness alone, so a failure before the control was ready is never
            // reported, whatever `reportable` says.
            return new Plan
            {
                Early = early,
                OfferReload = consumed,
                NewControl = kind == CoreWebView2ProcessFailedKind.BrowserProcessExited,
                Report = ready && reportable,
            };
        }

        // A reload in the same control is only possible once navigation has
        // started, while the browser is still open and the control still exists.
        internal static bool ReloadInPlace(bool navigationStarted, bool browserClosed, Func<bool> controlExists)
        {
            if (!navigationStarted)
            {
                return false;
            }

            // Short-circuits, so `controlExists` runs only when navigation has started and the
            // browser is still open.
            return !browserClosed && controlExists();
        }
    }
}
