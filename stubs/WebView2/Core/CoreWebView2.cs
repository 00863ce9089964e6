// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Navigation here loads only about:blank, a host mapped to a folder, and http or https
    /// addresses; any other scheme, such as file or data, completes as failed, unlike WebView2,
    /// which loads those too.
    /// </summary>
    public class CoreWebView2
    {
        private readonly WinForms.WebView2 owner;
        private readonly Dictionary<string, string> virtualHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Regex> requestFilters = new List<Regex>();
        private readonly Queue<string> waitingMessages = new Queue<string>();
        private CancellationTokenSource navigation;
        private ulong lastNavigationId;
        private string address = "about:blank";
        private string document;
        private bool closed;

        internal CoreWebView2(WinForms.WebView2 owner, CoreWebView2Environment environment)
        {
            this.owner = owner;
            Environment = environment;
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
#pragma warning disable CS0067 // No page script runs and no other process exists, so these never fire.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get { return Environment.Profile; } }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored in this stub, unlike WebView2, which uses it to decide whether
            // pages from other origins may reach the mapped host.
            virtualHosts[hostName] = folderPath;
        }

        // A filter is an address in which * stands for any run of characters.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            // resourceContext is ignored here, so a filter matches requests of any kind, unlike
            // WebView2, which raises the event only for the given context; only the navigations
            // themselves are ever checked.
            requestFilters.Add(new Regex("\\A" + Regex.Escape(uri).Replace("\\*", ".*") + "\\z"));
        }

        public void Navigate(string uri)
        {
            Begin(new CoreWebView2WebResourceRequest(uri, "GET", null, null));
        }

        public void NavigateWithWebResourceRequest(CoreWebView2WebResourceRequest request)
        {
            Begin(request);
        }

        public void Reload()
        {
            Navigate(address);
        }

        // A stopped navigation completes as failed and the page it would replace stays.
        public void Stop()
        {
            if (navigation != null) { navigation.Cancel(); }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            PageConsole.WriteMessage(webMessageAsJson);
        }

        // No script engine runs here, so every script has no value: JSON null.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            PageConsole.WriteScript(javaScript);
            return Task.FromResult("null");
        }

        // Nothing is rendered, so the picture is the control filled with its background colour.
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var picture = new Bitmap(Math.Max(1, owner.Width), Math.Max(1, owner.Height)))
            {
                using (Graphics graphics = Graphics.FromImage(picture)) { graphics.Clear(owner.DefaultBackgroundColor); }
                // The picture is always written as PNG, whatever imageFormat asks, unlike
                // WebView2, which writes JPEG when that format is given.
                picture.Save(imageStream, ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        internal void Close()
        {
            closed = true;
            Stop();
            PageConsole.Detach(this);
        }

        // Called on the reader thread; the message is raised on the UI thread.
        internal void PostFromPage(string line)
        {
            try
            {
                if (!closed && owner.IsHandleCreated) { owner.BeginInvoke((Action)(() => Deliver(line))); }
            }
            catch (InvalidOperationException) { }
        }

        private void Deliver(string line)
        {
            if (closed || !Settings.IsWebMessageEnabled) { return; }
            // A page can post only once it has loaded, so earlier lines wait for it.
            if (document == null) { waitingMessages.Enqueue(line); return; }
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(document, line));
        }

        private void Begin(CoreWebView2WebResourceRequest request)
        {
            Uri parsed;
            if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out parsed)) { throw new ArgumentException("Not an absolute address: " + request.Uri); }
            if (navigation != null) { navigation.Cancel(); }
            var cancel = new CancellationTokenSource();
            navigation = cancel;
            address = request.Uri;
            Run(request, ++lastNavigationId, cancel);
        }

        // Events are raised later on the UI thread, as the engine raises them.
        private async void Run(CoreWebView2WebResourceRequest request, ulong navigationId, CancellationTokenSource cancel)
        {
            await Task.Yield();
            bool success = false, stopped = false;
            int status = 0;
            while (!closed)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(request.Uri, navigationId);
                if (!cancel.IsCancellationRequested) { NavigationStarting?.Invoke(this, starting); }
                if (starting.Cancel || cancel.IsCancellationRequested) { stopped = true; break; }
                foreach (Regex filter in requestFilters)
                {
                    if (filter.IsMatch(request.Uri))
                    {
                        WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs(request));
                        break;
                    }
                }
                var uri = new Uri(request.Uri);
                string folder;
                if (request.Uri == "about:blank")
                {
                    success = true;
                }
                else if ((uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && virtualHosts.TryGetValue(uri.Host, out folder))
                {
                    // The mapped page loads when its file is in the folder.
                    string file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                    success = File.Exists(file);
                    status = success ? 200 : 404;
                }
                else if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                {
                    Tuple<int, Uri> answer;
                    try { answer = await Send(request, cancel.Token); }
                    catch (OperationCanceledException) { stopped = cancel.IsCancellationRequested; break; }
                    catch (HttpRequestException) { break; }
                    if (closed) { return; }
                    status = answer.Item1;
                    WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs(request, new CoreWebView2WebResourceResponseView(status)));
                    if (answer.Item2 != null)
                    {
                        // A redirect starts again at the new address; only 307 and 308 keep the method and body.
                        bool keep = status == 307 || status == 308;
                        request = keep
                            ? new CoreWebView2WebResourceRequest(answer.Item2.AbsoluteUri, request.Method, request.Content, Lines(request.Headers))
                            : new CoreWebView2WebResourceRequest(answer.Item2.AbsoluteUri, "GET", null, null);
                        address = request.Uri;
                        continue;
                    }
                    success = true;
                }
                break;
            }
            if (closed) { return; }
            if (navigation == cancel) { navigation = null; }
            if (!stopped) { document = success ? request.Uri : null; }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status, navigationId));
            while (success && document != null && waitingMessages.Count > 0) { Deliver(waitingMessages.Dequeue()); }
        }

        // Returns the status and, for a redirect, where it points.
        private async Task<Tuple<int, Uri>> Send(CoreWebView2WebResourceRequest request, CancellationToken cancel)
        {
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, CookieContainer = Profile.Cookies })
            using (var client = new HttpClient(handler))
            using (var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Uri))
            {
                if (request.Content != null) { message.Content = new ByteArrayContent(request.Content); }
                foreach (var header in request.Headers.All)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                    {
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    int status = (int)response.StatusCode;
                    Uri location = status >= 300 && status < 400 && response.Headers.Location != null
                        ? new Uri(new Uri(request.Uri), response.Headers.Location)
                        : null;
                    return Tuple.Create(status, location);
                }
            }
        }

        private static string Lines(CoreWebView2HttpRequestHeaders headers)
        {
            var text = new System.Text.StringBuilder();
            foreach (var header in headers.All) { text.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n"); }
            return text.ToString();
        }
    }
}
