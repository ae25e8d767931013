/*
 * Stand-in for the WebView2 runtime (WebView2Loader.dll and the Edge browser), a Windows host that
 * these machines lack. It keeps the namespaces of Microsoft.Web.WebView2 and only the members that
 * src/ calls, and hands the page work on to Debian's headless chromium through its DevTools
 * protocol. Nothing is painted into the control, and permission, client-certificate and
 * external-scheme prompts never arise in headless chromium, so those events are never raised.
 */
#pragma warning disable CS0067, CS4014 // never-raised prompt events; DevTools calls whose replies nothing waits for
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Empty here, so no environment option such as extra browser arguments or a language reaches
    /// chromium; the WebView2 class of this name carries such options.
    /// </summary>
    public sealed class CoreWebView2EnvironmentOptions { }
    public sealed class CoreWebView2ControllerOptions { public bool IsInPrivateModeEnabled { get; set; } }
    /// <summary>
    /// Each setting here only holds its value and changes nothing in chromium, and every one starts
    /// false, whereas WebView2 starts most of them true, among them AreDevToolsEnabled,
    /// AreDefaultContextMenusEnabled and IsBuiltInErrorPageEnabled.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
    }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, HostNameNotResolved, CannotConnect, OperationCanceled }
    public enum CoreWebView2ServerCertificateErrorAction { Cancel }
    public enum CoreWebView2PermissionState { Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs { public CoreWebView2ServerCertificateErrorAction Action { get; set; } }
    public sealed class CoreWebView2ClientCertificateRequestedEventArgs : EventArgs { public bool Cancel { get; set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public bool Cancel { get; set; } }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(int status, CoreWebView2WebErrorStatus error) { HttpStatusCode = status; WebErrorStatus = error; }
        public bool IsSuccess { get { return HttpStatusCode > 0 && HttpStatusCode < 400; } }
        public int HttpStatusCode { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; private set; }
        public bool IsUserInitiated { get; private set; }
        public bool Handled { get; set; }
    }
    public sealed class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal bool Changed;
        public void SetHeader(string name, string value) { Values[name] = value; Changed = true; }
    }
    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; Headers = new CoreWebView2HttpRequestHeaders(); }
        public string Uri { get; private set; }
        public string Method { get; private set; }
        public CoreWebView2HttpRequestHeaders Headers { get; private set; }
    }
    public sealed class CoreWebView2WebResourceResponse
    {
        internal Stream Content; internal int StatusCode; internal string ReasonPhrase, Headers;
    }
    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }
    public sealed class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal void Raise() { if (StateChanged != null) StateChanged(this, null); }
    }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation) { DownloadOperation = operation; }
        public CoreWebView2DownloadOperation DownloadOperation { get; private set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// One headless chromium with its profile in the user data folder, reached over one DevTools
    /// socket. Events are handed to every CoreWebView2 of this environment on the thread that
    /// created it; the browser closes when its last CoreWebView2 does.
    /// </summary>
    public sealed class CoreWebView2Environment
    {
        readonly Process process;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly Dictionary<int, TaskCompletionSource<JObject>> calls = new Dictionary<int, TaskCompletionSource<JObject>>();
        internal readonly List<CoreWebView2> Views = new List<CoreWebView2>();
        internal readonly SynchronizationContext Context = SynchronizationContext.Current;
        internal readonly string DownloadFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        int lastId;
        CoreWebView2Environment(Process browser) { process = browser; }
        /// <summary>
        /// Both arguments are ignored and the version comes from chromium --version, or null when
        /// chromium cannot be started; WebView2 reports the version of its own runtime and looks in
        /// browserExecutableFolder when one is given.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions environmentOptions)
        {
            try
            {
                using (Process version = Process.Start(new ProcessStartInfo("chromium", "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                    return Regex.Match(version.StandardOutput.ReadToEnd(), @"\d+(\.\d+){3}").Value;
            }
            catch (System.ComponentModel.Win32Exception) { return null; }
        }
        /// <summary>
        /// browserExecutableFolder and options are ignored: chromium is always started from the
        /// path with only userDataFolder passed on, while WebView2 runs a fixed runtime from a
        /// given folder and applies the options.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Process browser = new Process { StartInfo = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run " +
                "--disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 --user-data-dir=\"" + userDataFolder + "\" about:blank")
                { UseShellExecute = false, RedirectStandardError = true } };
            var listening = new TaskCompletionSource<string>();
            browser.ErrorDataReceived += (s, e) => {
                Match address = Regex.Match(e.Data ?? "", @"DevTools listening on (ws://\S+)");
                if (e.Data == null) listening.TrySetException(new IOException("chromium exited"));
                else if (address.Success) listening.TrySetResult(address.Groups[1].Value);
            };
            browser.Start(); browser.BeginErrorReadLine();
            CoreWebView2Environment environment = new CoreWebView2Environment(browser);
            await environment.socket.ConnectAsync(new Uri(await listening.Task), CancellationToken.None);
            Task.Run(environment.Receive);
            await environment.Call("Target.setDiscoverTargets", new JObject { ["discover"] = true });
            return environment;
        }
        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
        internal async Task<JObject> Call(string method, JObject parameters = null, string session = null)
        {
            var reply = new TaskCompletionSource<JObject>();
            var message = new JObject { ["id"] = Interlocked.Increment(ref lastId), ["method"] = method, ["params"] = parameters ?? new JObject() };
            if (session != null) message["sessionId"] = session;
            lock (calls) calls[(int)message["id"]] = reply;
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString())), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sending.Release(); }
            return await reply.Task.ConfigureAwait(false);
        }
        async Task Receive()
        {
            var buffer = new byte[1 << 16];
            try
            {
                while (true)
                {
                    var text = new MemoryStream();
                    WebSocketReceiveResult part;
                    do { part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); text.Write(buffer, 0, part.Count); }
                    while (!part.EndOfMessage && part.MessageType != WebSocketMessageType.Close);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    JObject message = JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                    TaskCompletionSource<JObject> reply = null;
                    if (message["id"] != null) lock (calls) { reply = calls[(int)message["id"]]; calls.Remove((int)message["id"]); }
                    if (reply == null) Context.Post(delegate { foreach (CoreWebView2 view in Views.ToArray()) view.Receive(message); }, null);
                    else if (message["error"] != null) reply.TrySetException(new InvalidOperationException((string)message["error"]["message"]));
                    else reply.TrySetResult((JObject)message["result"]);
                }
            }
            catch (Exception) { }
            lock (calls) foreach (var reply in calls.Values) reply.TrySetException(new IOException("chromium exited"));
            Context.Post(delegate { foreach (CoreWebView2 view in Views.ToArray()) view.Failed(CoreWebView2ProcessFailedKind.BrowserProcessExited); }, null);
        }
        internal void Closed(CoreWebView2 view)
        {
            Views.Remove(view);
            if (Views.Count > 0) return;
            Call("Browser.close");
            if (!process.WaitForExit(5000)) process.Kill();
        }
    }

    public sealed class CoreWebView2
    {
        readonly CoreWebView2Environment environment;
        readonly string target, session, context;
        readonly List<Regex> filters = new List<Regex>();
        readonly Dictionary<string, CoreWebView2DownloadOperation> downloads = new Dictionary<string, CoreWebView2DownloadOperation>();
        string navigation;
        int status;
        JArray history = new JArray();
        int historyIndex;
        CoreWebView2(CoreWebView2Environment owner, string targetId, string sessionId, string contextId) { environment = owner; target = targetId; session = sessionId; context = contextId; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool CanGoBack { get { return historyIndex > 0; } }
        public bool CanGoForward { get { return historyIndex < history.Count - 1; } }
        public bool IsDefaultDownloadDialogOpen { get; private set; }
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2ClientCertificateRequestedEventArgs> ClientCertificateRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting, FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, bool inPrivate)
        {
            string context = inPrivate ? (string)(await environment.Call("Target.createBrowserContext"))["browserContextId"] : null;
            var target = new JObject { ["url"] = "about:blank" };
            if (context != null) target["browserContextId"] = context;
            string targetId = (string)(await environment.Call("Target.createTarget", target))["targetId"];
            string sessionId = (string)(await environment.Call("Target.attachToTarget", new JObject { ["targetId"] = targetId, ["flatten"] = true }))["sessionId"];
            CoreWebView2 view = new CoreWebView2(environment, targetId, sessionId, context);
            environment.Views.Add(view);
            foreach (string domain in new[] { "Page.enable", "Network.enable", "Fetch.enable" }) await view.Call(domain);
            var behavior = new JObject { ["behavior"] = "allow", ["downloadPath"] = environment.DownloadFolder, ["eventsEnabled"] = true };
            if (context != null) behavior["browserContextId"] = context;
            await environment.Call("Browser.setDownloadBehavior", behavior);
            return view;
        }
        Task<JObject> Call(string method, JObject parameters = null) { return environment.Call(method, parameters, session); }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
        }
        public void Navigate(string uri) { Call("Page.navigate", new JObject { ["url"] = uri }); }
        public void Reload() { Call("Page.reload"); }
        public void GoBack() { if (CanGoBack) Call("Page.navigateToHistoryEntry", new JObject { ["entryId"] = history[historyIndex - 1]["id"] }); }
        public void GoForward() { if (CanGoForward) Call("Page.navigateToHistoryEntry", new JObject { ["entryId"] = history[historyIndex + 1]["id"] }); }
        /// <summary>
        /// Only the flag changes: no dialog is shown and no IsDefaultDownloadDialogOpenChanged
        /// event exists here, while WebView2 opens its download dialog and raises that event.
        /// </summary>
        public void OpenDefaultDownloadDialog() { IsDefaultDownloadDialogOpen = true; }
        public void CloseDefaultDownloadDialog() { IsDefaultDownloadDialogOpen = false; }
        /// <summary>The stand-in never keeps a certificate decision, so there is none to clear.</summary>
        public Task ClearServerCertificateErrorActionsAsync() { return Task.FromResult(0); }
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            JObject reply = await Call("Runtime.evaluate", new JObject { ["expression"] = javaScript, ["returnByValue"] = true });
            JToken value = reply["result"]["value"];
            return reply["exceptionDetails"] != null || value == null ? "null" : value.ToString(Newtonsoft.Json.Formatting.None);
        }
        internal void Close()
        {
            Call("Target.closeTarget", new JObject { ["targetId"] = target });
            environment.Closed(this);
        }
        internal void Failed(CoreWebView2ProcessFailedKind kind) { if (ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs(kind)); }
        void Completed(CoreWebView2WebErrorStatus error)
        {
            navigation = null;
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(status, error));
        }
        async void History()
        {
            JObject reply = await Call("Page.getNavigationHistory");
            history = (JArray)reply["entries"]; historyIndex = (int)reply["currentIndex"];
            if (HistoryChanged != null) HistoryChanged(this, null);
        }
        internal void Receive(JObject message)
        {
            var p = (JObject)message["params"];
            string method = (string)message["method"];
            if (method == "Target.targetCreated" && (string)p["targetInfo"]["openerId"] == target)
            {
                // Pop-ups are NewWindowRequested only: the stand-in opens no window of its own.
                environment.Call("Target.closeTarget", new JObject { ["targetId"] = p["targetInfo"]["targetId"] });
            }
            else if (method == "Browser.downloadWillBegin" && (string)p["frameId"] == target)
            {
                var args = new CoreWebView2DownloadStartingEventArgs(new CoreWebView2DownloadOperation((string)p["url"]));
                // Only Cancel is read afterwards; Handled has no effect here, while in WebView2
                // setting it hides the default download UI.
                if (DownloadStarting != null) DownloadStarting(this, args);
                var cancel = new JObject { ["guid"] = p["guid"] };
                if (context != null) cancel["browserContextId"] = context;
                if (args.Cancel) environment.Call("Browser.cancelDownload", cancel);
                else downloads[(string)p["guid"]] = args.DownloadOperation;
            }
            else if (method == "Browser.downloadProgress" && downloads.ContainsKey((string)p["guid"]))
            {
                CoreWebView2DownloadOperation operation = downloads[(string)p["guid"]];
                string state = (string)p["state"];
                var now = state == "inProgress" ? CoreWebView2DownloadState.InProgress : state == "completed" ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted;
                if (now != operation.State) { operation.State = now; operation.Raise(); }
            }
            if ((string)message["sessionId"] != session) return;
            if (method == "Fetch.requestPaused") Paused(p);
            else if (method == "Network.responseReceived" && (string)p["requestId"] == navigation) status = (int)p["response"]["status"];
            else if (method == "Network.loadingFailed" && (string)p["requestId"] == navigation)
            {
                string error = (string)p["errorText"];
                // The event comes only after chromium has already failed the load, so no Action a
                // handler sets changes anything, while WebView2 raises it before deciding and
                // applies the chosen Action.
                if (error.StartsWith("net::ERR_CERT_", StringComparison.Ordinal) && ServerCertificateErrorDetected != null)
                    ServerCertificateErrorDetected(this, new CoreWebView2ServerCertificateErrorDetectedEventArgs());
                Completed(error.StartsWith("net::ERR_CERT_", StringComparison.Ordinal) ? CoreWebView2WebErrorStatus.CertificateIsInvalid :
                    error == "net::ERR_ABORTED" ? CoreWebView2WebErrorStatus.OperationCanceled : error == "net::ERR_NAME_NOT_RESOLVED" ? CoreWebView2WebErrorStatus.HostNameNotResolved :
                    error == "net::ERR_CONNECTION_REFUSED" ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown);
            }
            else if (method == "Page.loadEventFired" && navigation != null) Completed(CoreWebView2WebErrorStatus.Unknown);
            else if ((method == "Page.frameNavigated" && p["frame"]["parentId"] == null) || (method == "Page.navigatedWithinDocument" && (string)p["frameId"] == target))
            {
                Source = method == "Page.frameNavigated" ? (string)p["frame"]["url"] + (string)p["frame"]["urlFragment"] : (string)p["url"];
                History();
            }
            else if (method == "Page.windowOpen" && NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs((string)p["url"], (bool)p["userGesture"]));
            else if (method == "Inspector.targetCrashed") Failed(CoreWebView2ProcessFailedKind.RenderProcessExited);
        }
        void Paused(JObject p)
        {
            var request = (JObject)p["request"];
            string uri = (string)request["url"] + (string)request["urlFragment"];
            var resume = new JObject { ["requestId"] = p["requestId"] };
            if ((string)p["resourceType"] == "Document")
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                bool main = (string)p["frameId"] == target;
                EventHandler<CoreWebView2NavigationStartingEventArgs> handler = main ? NavigationStarting : FrameNavigationStarting;
                if (handler != null) handler(this, starting);
                if (starting.Cancel)
                {
                    resume["errorReason"] = "Aborted";
                    Call("Fetch.failRequest", resume);
                    if (main) { status = 0; Completed(CoreWebView2WebErrorStatus.OperationCanceled); }
                    return;
                }
                if (main) { navigation = (string)p["networkId"]; status = 0; }
            }
            var requested = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, (string)request["method"]));
            if (filters.Any(filter => filter.IsMatch(uri)) && WebResourceRequested != null) WebResourceRequested(this, requested);
            CoreWebView2WebResourceResponse response = requested.Response;
            if (response != null)
            {
                var body = new MemoryStream();
                if (response.Content != null) response.Content.CopyTo(body);
                resume["responseCode"] = response.StatusCode; resume["body"] = Convert.ToBase64String(body.ToArray());
                resume["responseHeaders"] = new JArray(Regex.Matches(response.Headers ?? "", @"^([^:\r\n]+):[ \t]*(.*?)\r?$", RegexOptions.Multiline).Cast<Match>()
                    .Select(header => new JObject { ["name"] = header.Groups[1].Value, ["value"] = header.Groups[2].Value }));
                if (!string.IsNullOrEmpty(response.ReasonPhrase)) resume["responsePhrase"] = response.ReasonPhrase;
                Call("Fetch.fulfillRequest", resume);
                return;
            }
            if (requested.Request.Headers.Changed)
            {
                foreach (var header in (JObject)request["headers"]) if (!requested.Request.Headers.Values.ContainsKey(header.Key)) requested.Request.Headers.Values[header.Key] = (string)header.Value;
                resume["headers"] = new JArray(requested.Request.Headers.Values.Select(header => new JObject { ["name"] = header.Key, ["value"] = header.Value }));
            }
            Call("Fetch.continueRequest", resume);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// Only stored; nothing can be dropped on this control, whereas WebView2 lets a dropped
        /// file or link open in the page when this is true.
        /// </summary>
        public bool AllowExternalDrop { get; set; } = true;
        /// <summary>
        /// Each call makes a new CoreWebView2 from the given environment, and a null environment
        /// fails; WebView2 initializes once, returns at once on a later call with the same
        /// environment, and makes a default environment when given null.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions = null)
        {
            CoreWebView2 = await CoreWebView2.CreateAsync(environment, controllerOptions != null && controllerOptions.IsInPrivateModeEnabled);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
