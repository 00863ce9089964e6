/*
 * Chooses which website origin the launcher talks to: a fixed production origin, or a loopback
 * development origin named in environment.json in the settings directory. Load returns Production
 * when that file is absent and sends development addresses through Development, so every
 * development instance has passed the loopback checks. Each instance derives its API address,
 * session address and a hash-based storage key from the origin. The directory methods use that key
 * to give each development origin its own account and WebView folders.
 * VerifyDevelopmentWebsiteAsync probes a development origin's local site and requires it to report
 * the same origin; for Production it does nothing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    /// <summary>A pinned website origin; development websites get their own isolated local storage.</summary>
    public sealed class HubWebsiteEnvironment
    {
        public static readonly HubWebsiteEnvironment Production =
            new HubWebsiteEnvironment(new Uri("https://launcher-site.example/"), false);
        public const string FileName = "environment.json";

        /// <summary>
        /// Lowercase hex SHA-256 of WebsiteUri.AbsoluteUri, 64 characters long; the directory
        /// methods read it only in development mode.
        /// </summary>
        private readonly string storageKey;
        public Uri WebsiteUri { get; private set; }
        public Uri LauncherEndpoint { get; private set; }
        public Uri WebsiteSessionUri { get; private set; }
        public bool IsDevelopment { get; private set; }

        private HubWebsiteEnvironment(Uri websiteUri, bool development)
        {
            WebsiteUri = websiteUri;
            IsDevelopment = development;
            LauncherEndpoint = new Uri(websiteUri, "api/launcher/");
            WebsiteSessionUri = new Uri(websiteUri, "account/launcher-session/");
            using (SHA256 digest = SHA256.Create())
                storageKey = BitConverter.ToString(
                    digest.ComputeHash(Encoding.UTF8.GetBytes(websiteUri.AbsoluteUri)))
                    .Replace("-", string.Empty).ToLowerInvariant();
        }

        public static HubWebsiteEnvironment Development(Uri websiteUri)
        {
            if (websiteUri == null || !websiteUri.IsAbsoluteUri
                || (websiteUri.Scheme != Uri.UriSchemeHttp && websiteUri.Scheme != Uri.UriSchemeHttps)
                || (websiteUri.Host != "127.0.0.1" && websiteUri.Host != "[::1]"
                    && websiteUri.Host != "::1")
                || websiteUri.AbsolutePath != "/" || websiteUri.UserInfo.Length > 0
                || websiteUri.Query.Length > 0 || websiteUri.Fragment.Length > 0)
                throw new InvalidDataException(
                    "Development website must be a loopback address such as http://127.0.0.1:8080/.");
            return new HubWebsiteEnvironment(websiteUri, true);
        }

        public static HubWebsiteEnvironment Load(string settingsDirectory)
        {
            string file = Path.Combine(settingsDirectory, FileName);
            // A missing file is not an error; the launcher falls back to the production origin.
            if (!File.Exists(file)) return Production;
            try
            {
                // Files over 4096 bytes are rejected before they are read; the catch below wraps
                // this empty exception into the user-facing message.
                if (new FileInfo(file).Length > 4096) throw new InvalidDataException();
                JObject settings = JObject.Parse(File.ReadAllText(file));
                string environment = (string)settings["environment"];
                // Production accepts website_url only when it is absent or exactly equals the
                // built-in origin string, so a production file cannot point the launcher
                // elsewhere. Any other value or environment name falls through to the throw.
                if (environment == "production"
                    && (settings["website_url"] == null
                        || (string)settings["website_url"] == Production.WebsiteUri.AbsoluteUri))
                    return Production;
                // A missing website_url makes the Uri constructor throw ArgumentNullException,
                // which the ArgumentException filter wraps like the other format errors.
                if (environment == "development")
                    return Development(new Uri((string)settings["website_url"], UriKind.Absolute));
                throw new InvalidDataException();
            }
            catch (Exception error) when (error is ArgumentException || error is UriFormatException
                || error is JsonException || error is InvalidDataException)
            {
                // Parse errors, non-string JSON values, bad URIs and failed checks all become one
                // InvalidDataException. Exceptions outside the filter, such as I/O errors while
                // reading the file, pass through unchanged.
                throw new InvalidDataException(
                    "Launcher environment.json is invalid. Set development to your loopback website address, or production to use the public website.",
                    error);
            }
        }

        public bool IsTrustedAddress(Uri uri)
        {
            // Compares scheme, host and port only, so any path or query on the same origin passes.
            // An address with user info, or with :8081 against :8080, fails.
            return uri != null && uri.IsAbsoluteUri && uri.UserInfo.Length == 0
                && uri.Scheme == WebsiteUri.Scheme && uri.Host == WebsiteUri.Host
                && uri.Port == WebsiteUri.Port;
        }

        /// <summary>Keeps classic settings in production; isolates every website in development.</summary>
        public string GetAccountDataDirectory(string settingsDirectory)
        {
            // Production keeps the settings directory itself. Development nests under development
            // and the storage key, so two loopback ports never share account data.
            return IsDevelopment
                ? Path.Combine(settingsDirectory, "development", storageKey)
                : settingsDirectory;
        }

        public string GetAccountWebViewDirectory(string webViewDirectory)
        {
            // Production and development WebView account data sit in separate trees, each ending
            // in an Accounts folder.
            return IsDevelopment
                ? Path.Combine(webViewDirectory, "Development", storageKey, "Accounts")
                : Path.Combine(webViewDirectory, "Accounts");
        }

        public async Task VerifyDevelopmentWebsiteAsync(CancellationToken cancel)
        {
            if (!IsDevelopment) return;
            // With redirects, cookies and proxies disabled, the probe goes straight to the
            // loopback site, and a redirect response counts as a failed check instead of being
            // followed.
            using (var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            })
            using (var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(5)
            })
            {
                await VerifyDevelopmentWebsiteAsync(client, cancel).ConfigureAwait(false);
            }
        }

        internal async Task VerifyDevelopmentWebsiteAsync(HttpClient client, CancellationToken cancel)
        {
            if (!IsDevelopment) return;
            // The linked source limits the whole exchange, including the body read, to five
            // seconds regardless of any timeout on the supplied client, and still honours the
            // caller's token.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    using (HttpResponseMessage response = await client.GetAsync(
                        new Uri(WebsiteUri, "api/launcher-environment/"),
                        HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                        .ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // 408, 429 and any 5xx status become HttpRequestException, while other
                            // non-success codes, including redirects, become InvalidDataException.
                            // Both are wrapped below, so they differ only in the inner exception.
                            switch ((int)response.StatusCode)
                            {
                                case 408:
                                case 429:
                                    throw new HttpRequestException("The development website is temporarily unavailable.");
                            }
                            if ((int)response.StatusCode >= 500)
                                throw new HttpRequestException("The development website is temporarily unavailable.");
                            throw new InvalidDataException();
                        }
                        using (Stream input = await response.Content.ReadAsStreamAsync()
                            .ConfigureAwait(false))
                        using (var output = new MemoryStream())
                        {
                            var buffer = new byte[1024];
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length,
                                deadline.Token).ConfigureAwait(false)) > 0)
                            {
                                // Caps the body at 4096 bytes: after 4000 bytes, a further
                                // 1024-byte chunk makes 5024 and aborts before it is written.
                                if (output.Length + read > 4096) throw new InvalidDataException();
                                output.Write(buffer, 0, read);
                            }
                            JObject identity = JObject.Parse(Encoding.UTF8.GetString(output.ToArray()));
                            // The site must report the expected application name, version 1, the
                            // development environment and a website_url equal to this instance's
                            // AbsoluteUri. A different service on the same port therefore fails.
                            if ((string)identity["application"] != "norrimex-website" || (int?)identity["version"] != 1
                                || (string)identity["environment"] != "development"
                                || (string)identity["website_url"] != WebsiteUri.AbsoluteUri)
                                throw new InvalidDataException();
                        }
                    }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    // Cancellation by the caller propagates unchanged. Cancellation caused only by
                    // the five-second deadline falls to the next catch and is reported as a
                    // connection failure.
                    throw;
                }
                catch (Exception error) when (error is HttpRequestException || error is IOException
                    || error is InvalidDataException || error is JsonException
                    || error is OperationCanceledException || error is FormatException
                    || error is InvalidCastException)
                {
                    throw new InvalidOperationException(
                        "Cannot connect to the local Norrimex website at " + WebsiteUri.AbsoluteUri +
                        " Start the local website and try again. The launcher stays in development mode.",
                        error);
                }
            }
        }
    }
}
