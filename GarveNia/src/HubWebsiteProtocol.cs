/*
 * Handles the launcher's custom URL scheme. It parses and builds connect links that carry a
 * website origin, parses authorization links that carry a state and code pair, derives a
 * per-origin suffix, and registers the scheme for the current Windows user. TryParse and Address
 * are inverses for every accepted origin. TryParse reuses HubWebsiteEnvironment.Development, so a
 * connect link can name only the production origin or a loopback origin. HubAuthorizationCallback
 * rebuilds the exact address form that TryParseAuthorizationCallback accepts, and
 * HubWebViewFailure reduces WebView2 process-failure details to allow-listed names and a numeric
 * runtime version.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace GarveNia
{
    /// <summary>Only this website origin can make the connection deep link deliver to the account window.</summary>
    internal static class HubWebsiteProtocol
    {
        internal const string Scheme = "garvenia";
        private const string RegistryKey = @"Software\Classes\garvenia";

        internal static bool TryParse(string address, out Uri websiteOrigin)
        {
            websiteOrigin = null;
            Uri deepLink;
            if (string.IsNullOrEmpty(address) || address.Length > 512
                || !Uri.TryCreate(address, UriKind.Absolute, out deepLink)
                || !string.Equals(deepLink.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(deepLink.Host, "connect", StringComparison.OrdinalIgnoreCase)
                || deepLink.AbsolutePath != "/" || deepLink.UserInfo.Length > 0
                || deepLink.Port != -1 || deepLink.Fragment.Length > 0
                || !deepLink.Query.StartsWith("?origin=", StringComparison.Ordinal)
                || deepLink.Query.IndexOf('&') >= 0)
                return false;
            string value = deepLink.Query.Substring("?origin=".Length);
            // An empty value, or one over 256 escaped characters, is rejected before decoding.
            if (value.Length == 0 || value.Length > 256) return false;
            string decoded = Uri.UnescapeDataString(value);
            Uri unescapedConvertedOrigin;
            if (!Uri.TryCreate(decoded, UriKind.Absolute, out unescapedConvertedOrigin)
                || !string.Equals(decoded, unescapedConvertedOrigin.AbsoluteUri, StringComparison.Ordinal))
                return false;
            Uri parsed = unescapedConvertedOrigin;
            // Anything other than the exact production origin must pass the development loopback
            // checks. Their exception becomes a false result, and the environment they create is
            // discarded.
            if (!string.Equals(parsed.AbsoluteUri, HubWebsiteEnvironment.Production.WebsiteUri.AbsoluteUri,
                    StringComparison.Ordinal))
                try
                {
                    HubWebsiteEnvironment.Development(parsed);
                }
                catch (InvalidDataException)
                {
                    return false;
                }
            websiteOrigin = parsed;
            return true;
        }

        internal static bool TryParseAuthorizationCallback(
            string address, out HubAuthorizationCallback callback)
        {
            callback = null;
            Uri deepLink;
            // An accepted callback is 162 characters: 28 for the scheme, host and state prefix, 64
            // for each hex value and 6 for the code separator, well under the 200 cap.
            if (string.IsNullOrEmpty(address) || address.Length > 200
                || !Uri.TryCreate(address, UriKind.Absolute, out deepLink)
                || !string.Equals(deepLink.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(deepLink.Host, "authorize", StringComparison.OrdinalIgnoreCase)
                || deepLink.AbsolutePath != "/" || deepLink.UserInfo.Length > 0
                || deepLink.Port != -1 || deepLink.Fragment.Length > 0)
                return false;
            // The query must be exactly state then code, each 64 lowercase hex characters. The \A
            // and \z anchors make extra parameters, uppercase hex or a trailing newline fail.
            Match match = Regex.Match(deepLink.Query,
                @"\A\?state=([a-f0-9]{64})&code=([a-f0-9]{64})\z", RegexOptions.CultureInvariant);
            if (!match.Success) return false;
            callback = new HubAuthorizationCallback(match.Groups[1].Value, match.Groups[2].Value);
            return true;
        }

        internal static string Address(Uri websiteOrigin)
        {
            if (websiteOrigin == null) throw new ArgumentNullException("websiteOrigin");
            // Escape all reserved characters because this nested URI is a query value.
            return Scheme + "://connect/?origin=" + Uri.EscapeDataString(websiteOrigin.AbsoluteUri);
        }

        internal static string EventSuffix(Uri websiteOrigin)
        {
            // Produces ".connect." plus the uppercase hex SHA-256 of the origin's AbsoluteUri, a
            // fixed-length suffix that differs per origin.
            using (SHA256 digest = SHA256.Create())
                return ".connect." + BitConverter.ToString(
                    digest.ComputeHash(Encoding.UTF8.GetBytes(websiteOrigin.AbsoluteUri))).Replace("-", string.Empty);
        }

        internal static string OpenCommand(string executablePath)
        {
            // Rejects blank paths, relative paths, control characters and any double quote. The
            // path is wrapped in quotes, and a quote inside it would end that segment early.
            if (string.IsNullOrWhiteSpace(executablePath)
                || executablePath.Any(char.IsControl) || executablePath.IndexOf('"') >= 0
                || !Path.IsPathRooted(executablePath))
                throw new ArgumentException("Website connection needs the launcher's full executable path.");
            string fullPath = Path.GetFullPath(executablePath);
            if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Website connection needs a launcher executable.");
            // Windows substitutes the opened link address for %1, and the quotes keep paths with
            // spaces as single arguments.
            return "\"" + fullPath + "\" \"%1\"";
        }

        internal static void Synchronize(string executablePath)
        {
            string command = OpenCommand(executablePath);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            {
                if (key == null) throw new IOException("Windows could not register the launcher website link.");
                // The default value and the empty URL Protocol value mark the key as a URL scheme
                // handler and are rewritten on every call. The command below is written only when
                // it differs.
                key.SetValue(string.Empty, "URL:GarveNia", RegistryValueKind.String);
                key.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
                using (RegistryKey shell = key.CreateSubKey(@"shell\open\command"))
                {
                    if (shell == null) throw new IOException("Windows could not register the launcher website link.");
                    // A missing or non-string value reads as null here and is replaced, while an
                    // identical command is left untouched.
                    if (!string.Equals(shell.GetValue(string.Empty) as string, command, StringComparison.Ordinal))
                        shell.SetValue(string.Empty, command, RegistryValueKind.String);
                }
            }
        }
    }

    internal sealed class HubAuthorizationCallback
    {
        internal string State { get; private set; }
        internal string Code { get; private set; }
        /// <summary>
        /// Values are stored as given; in this file, instances come from
        /// TryParseAuthorizationCallback after its pattern check.
        /// </summary>
        internal HubAuthorizationCallback(string state, string code) { State = state; Code = code; }
        internal string Address
        {
            get { return HubWebsiteProtocol.Scheme + "://authorize/?state=" + State + "&code=" + Code; }
        }
    }

    /// <summary>Allow-listed process-failure diagnostics with known constrained values.</summary>
    internal sealed class HubWebViewFailure
    {
        /// <summary>
        /// Only these CoreWebView2ProcessFailedKind names are kept for Kind. Any other name,
        /// including the numeric text of an unnamed enum value, becomes unknown.
        /// </summary>
        private static readonly string[] Kinds = {
            "BrowserProcessExited", "RenderProcessExited", "RenderProcessUnresponsive",
            "FrameRenderProcessExited", "UtilityProcessExited", "SandboxHelperProcessExited",
            "GpuProcessExited", "PpapiPluginProcessExited", "PpapiBrokerProcessExited",
            "UnknownProcessExited" };
        private static readonly string[] Reasons = {
            "Unexpected", "Unresponsive", "Terminated", "Crashed", "LaunchFailed", "OutOfMemory",
            "ProfileDeleted", "NormalExit", "AbnormalExit", "IntegrityFailure" };
        /// <summary>
        /// Four dot-separated groups of one to five digits; this is the only runtime shape kept.
        /// </summary>
        private const string Numeric = @"[0-9]{1,5}(?:\.[0-9]{1,5}){3}";
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("reason")] public string Reason { get; set; }
        [JsonProperty("runtime")] public string Runtime { get; set; }

        internal static HubWebViewFailure Read(
            Func<Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind> kind,
            Func<Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedReason> reason,
            Func<string> version)
        {
            Match runtime = Regex.Match(Try(() => version()),
                @"\A(" + Numeric + @")(?: (?:beta|dev|canary|extended stable))?\z",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            string kindName = Try(() => kind().ToString());
            string reasonName = Try(() => reason().ToString());
            return new HubWebViewFailure { Kind = Kinds.Contains(kindName) ? kindName : "unknown",
                Reason = Reasons.Contains(reasonName) ? reasonName : "unknown",
                Runtime = runtime.Success ? runtime.Groups[1].Value : "unknown" };
        }

        private static string Try(Func<string> get)
        {
            // A throwing getter or a null result becomes an empty string. That string matches
            // neither allow-list nor the version pattern, so it turns into unknown.
            try { return get() ?? ""; } catch (Exception) { return ""; }
        }

        internal bool Valid
        {
            get
            {
                // Re-checks an instance, such as one filled by JSON deserialization, against the
                // same rules. Runtime must be the bare numeric form here, and a null Kind or
                // Reason fails because it is neither unknown nor listed.
                return (Kind == "unknown" || Kinds.Contains(Kind))
                    && (Reason == "unknown" || Reasons.Contains(Reason))
                    && (Runtime == "unknown"
                        || System.Text.RegularExpressions.Regex.IsMatch(Runtime ?? "",
                            @"\A[0-9]{1,5}(?:\.[0-9]{1,5}){3}\z"));
            }
        }
    }
}
