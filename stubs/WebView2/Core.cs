// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core), which exists only on Windows.
// A renderer is not rebuilt here: this draws nothing and runs no script. It keeps what the desktop
// calls working: navigation events, virtual host folders, real HTTPS GETs with one cookie jar per
// environment, and web messages both ways. The "page side" members at the end let tests and tries
// act as the loaded page.
using System.Net;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public sealed class CoreWebView2Environment
    {
        internal readonly CookieContainer Jar = new();
        internal readonly HttpClient Http;

        private CoreWebView2Environment() =>
            Http = new HttpClient(new HttpClientHandler { CookieContainer = Jar, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            // browserExecutableFolder is ignored in this stub, which only creates the data folder;
            // WebView2 uses that argument to choose its runtime.
            Directory.CreateDirectory(userDataFolder ?? Path.Combine(AppContext.BaseDirectory, "WebView2Data"));
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(Cookie cookie) => Inner = cookie;
        internal Cookie Inner { get; }
        public string Name => Inner.Name;
        public string Value => Inner.Value;
        public string Domain => Inner.Domain;
    }

    public sealed class CoreWebView2CookieManager
    {
        private readonly CookieContainer jar;
        internal CoreWebView2CookieManager(CookieContainer jar) => this.jar = jar;

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) =>
            Task.FromResult(jar.GetCookies(new Uri(uri)).Cast<Cookie>().Select(c => new CoreWebView2Cookie(c)).ToList());

        // The jar hands out its own cookie objects, so expiring one removes it from later requests.
        public void DeleteCookie(CoreWebView2Cookie cookie) => cookie.Inner.Expired = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, int status) { IsSuccess = success; HttpStatusCode = status; }
        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> posted = [];
        private int documentScripts;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            CookieManager = new CoreWebView2CookieManager(environment.Jar);
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; }
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        /// <summary>
        /// accessKind is ignored in this stub, unlike WebView2, which uses it to allow or deny the
        /// mapped host's resources to other origins.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            folders[hostName] = folderPath;

        public void Navigate(string uri) => PendingNavigation = LoadAsync(uri, 0);

        public void Reload() => Navigate(Source);

        /// <summary>
        /// In this stub the script never runs and only a counter is returned as its id, whereas
        /// WebView2 runs it on every new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            Task.FromResult((++documentScripts).ToString());

        /// <summary>
        /// This stub only records the script and always answers "null", while WebView2 runs it and
        /// returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        /// <summary>
        /// The message is only stored for PostedMessages here; WebView2 delivers it to the loaded
        /// page.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (posted) posted.Add(webMessageAsJson);
        }

        private async Task LoadAsync(string uri, int depth)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            int status = 0;
            Uri.TryCreate(uri, UriKind.Absolute, out var target);
            if (uri == "about:blank") status = 200;
            else if (target?.Scheme == "https" && folders.TryGetValue(target.Host, out var folder))
            {
                var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/')));
                if (file.StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal) && File.Exists(file)) status = 200;
                else status = 404;
            }
            else if (target?.Scheme == "https")
            {
                try
                {
                    using var response = await Environment.Http.GetAsync(target);
                    status = (int)response.StatusCode;
                    if (status is >= 300 and < 400 && response.Headers.Location is { } location && depth < 10)
                    {
                        await LoadAsync(new Uri(target, location).AbsoluteUri, depth + 1);
                        return;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { status = 0; }
            }
            Source = uri;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status is >= 200 and < 300, status));
        }

        // Page side, for tests and tries: what a page would see or do.
        public Task PendingNavigation { get; private set; } = Task.CompletedTask;
        public List<string> ExecutedScripts { get; } = [];
        public IReadOnlyList<string> PostedMessages { get { lock (posted) return posted.ToArray(); } }

        public void PostMessageAsPage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));
    }
}
