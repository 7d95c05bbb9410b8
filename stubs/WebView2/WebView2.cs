// Stand-in for the WebView2 runtime and its WinForms control: serves the mapped folder over HTTP on 127.0.0.1 and bridges web messages to any browser that opens it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public sealed class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// These only store values and start false; in WebView2 all three settings start true and
        /// change how the page behaves.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored and the task always succeeds, so
        /// WebView2RuntimeNotFoundException is never thrown here. WebView2 uses these folders and
        /// fails with that exception when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public sealed class CoreWebView2
    {
        /// <summary>
        /// Gives the page window.chrome.webview. Posts wait until the event stream is open; a stream that
        /// opens again (a relaunched host) reloads the page.
        /// </summary>
        private const string Script = @"(() => {
  const target = new EventTarget(), queue = [];
  let open = false, wasOpen = false, chain = Promise.resolve();
  const send = body => { chain = chain.then(() => fetch('/webview2/message', { method: 'POST', body })).catch(() => {}); };
  const events = new EventSource('/webview2/events');
  events.onopen = () => { if (wasOpen) location.reload(); open = wasOpen = true; queue.splice(0).forEach(send); };
  events.onerror = () => { open = false; };
  events.onmessage = e => target.dispatchEvent(new MessageEvent('message', { data: JSON.parse(e.data) }));
  events.addEventListener('navigate', e => { location.href = e.data; });
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: message => { const body = JSON.stringify(message); if (open) send(body); else queue.push(body); },
    addEventListener: (type, listener) => target.addEventListener(type, listener),
    removeEventListener: (type, listener) => target.removeEventListener(type, listener),
  };
})();
";
        private bool browserStarted;
        private readonly Control owner;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<HttpListenerResponse> streams = new List<HttpListenerResponse>();
        private Uri document;

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_PORT"), out port))
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Address = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Console.WriteLine("WebView2 stand-in serving at " + Address + "/");
            listener.BeginGetContext(Accept, null);
        }

        /// <summary>The stand-in's own address, http://127.0.0.1:port, without a trailing slash.</summary>
        public string Address { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// This stub never raises this event. WebView2 raises it when the page asks to open a new
        /// window.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The accessKind argument is ignored here. WebView2 applies it to cross-origin requests
        /// for the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            lock (folders) { folders[hostName] = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar); }
        }

        public void ClearVirtualHostNameToFolderMapping(string hostName)
        {
            lock (folders) { folders.Remove(hostName); }
        }

        /// <summary>
        /// Raises the navigation events after the call returns, as WebView2 does, then tells open pages to load it.
        /// </summary>
        public void Navigate(string uri)
        {
            Uri target = new Uri(uri);
            owner.BeginInvoke((Action)(() =>
            {
                if (!RaiseNavigation(target)) { return; }
                string address = Address + target.PathAndQuery;
                owner.Text = "WebView2 stand-in: open " + address + " in a browser.";
                Console.WriteLine("WebView2 stand-in: " + uri + " at " + address);
                Broadcast("event: navigate\ndata: " + target.PathAndQuery);
                string browser = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_BROWSER");
                if (!string.IsNullOrEmpty(browser) && !browserStarted)
                {
                    browserStarted = true;
                    string command = browser + (browser.EndsWith("=") ? "" : " ") + address;
                    Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
                }
            }));
        }

        /// <summary>
        /// The message goes to every connected page, not only to the current top-level document as
        /// in WebView2.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Broadcast("data: " + webMessageAsJson);
        }

        internal void Stop()
        {
            lock (streams)
            {
                foreach (HttpListenerResponse stream in streams) { stream.Abort(); }
                streams.Clear();
            }
            listener.Close();
        }

        /// <summary>
        /// On the UI thread: NavigationStarting, and unless cancelled, NavigationCompleted. False when cancelled.
        /// </summary>
        private bool RaiseNavigation(Uri target)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = target.AbsoluteUri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { return false; }
            document = target;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = File.Exists(MapPath(target.AbsolutePath)) });
            return true;
        }

        /// <summary>The file for a path on the navigated host, or null when it has no mapped folder or leaves it.</summary>
        private string MapPath(string path)
        {
            string folder;
            lock (folders)
            {
                if (document == null || !folders.TryGetValue(document.Host, out folder)) { return null; }
            }
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));
            return file.StartsWith(folder + Path.DirectorySeparatorChar) ? file : null;
        }

        private void Broadcast(string eventText)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(eventText + "\n\n");
            lock (streams)
            {
                streams.RemoveAll(stream =>
                {
                    try { stream.OutputStream.Write(bytes, 0, bytes.Length); stream.OutputStream.Flush(); return false; }
                    catch (Exception) { stream.Abort(); return true; }
                });
            }
        }

        private void Accept(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Accept, null);
            }
            catch (Exception) { return; }
            try { Serve(context.Request, context.Response); }
            catch (Exception) { context.Response.Abort(); }
        }

        private void Serve(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            Uri current = document;
            if (path == "/webview2/events")
            {
                response.ContentType = "text/event-stream";
                response.Headers["Cache-Control"] = "no-cache";
                response.SendChunked = true;
                byte[] hello = Encoding.UTF8.GetBytes(": open\n\n");
                lock (streams)
                {
                    response.OutputStream.Write(hello, 0, hello.Length);
                    response.OutputStream.Flush();
                    streams.Add(response);
                }
                return;
            }
            if (path == "/webview2/message" && request.HttpMethod == "POST")
            {
                string message = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                if (current != null)
                {
                    owner.BeginInvoke((Action)(() => WebMessageReceived?.Invoke(this,
                        new CoreWebView2WebMessageReceivedEventArgs { Source = current.AbsoluteUri, WebMessageAsJson = message })));
                }
                Reply(response, 204, null, null);
                return;
            }
            if (path == "/webview2-standin.js")
            {
                Reply(response, 200, "text/javascript", Encoding.UTF8.GetBytes(Script));
                return;
            }
            if (path == "/" && current != null)
            {
                response.Redirect(current.PathAndQuery);
                response.Close();
                return;
            }
            // Loading the navigated document again is a reload, raised on the UI thread before it is served.
            if (current != null && path == current.AbsolutePath && !(bool)owner.Invoke((Func<bool>)(() => RaiseNavigation(current))))
            {
                Reply(response, 204, null, null);
                return;
            }
            string file = MapPath(path);
            if (file == null || !File.Exists(file))
            {
                Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                return;
            }
            byte[] content = File.ReadAllBytes(file);
            string type = ContentType(Path.GetExtension(file));
            if (type.StartsWith("text/html"))
            {
                string html = Encoding.UTF8.GetString(content);
                Match head = Regex.Match(html, "<head[^>]*>", RegexOptions.IgnoreCase);
                int at = head.Success ? head.Index + head.Length : 0;
                content = Encoding.UTF8.GetBytes(html.Insert(at, "<script src=\"/webview2-standin.js\"></script>"));
            }
            Reply(response, 200, type, content);
        }

        private static string ContentType(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": case ".mjs": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".wav": return "audio/wav";
                case ".woff2": return "font/woff2";
                default: return "application/octet-stream";
            }
        }

        private static void Reply(HttpListenerResponse response, int status, string type, byte[] content)
        {
            response.StatusCode = status;
            response.Headers["Cache-Control"] = "no-store";
            if (type != null) { response.ContentType = type; }
            response.ContentLength64 = content == null ? 0 : content.Length;
            if (content != null) { response.OutputStream.Write(content, 0, content.Length); }
            response.Close();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// Shows the address a browser opens in place of the page.
    /// </summary>
    public class WebView2 : Control
    {
        private readonly Label address = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = System.Drawing.Color.White };

        public WebView2()
        {
            Controls.Add(address);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public override string Text
        {
            get { return address.Text; }
            set { address.Text = value; }
        }

        /// <summary>
        /// The environment argument is ignored and the task is already complete on return. WebView2
        /// creates its browser asynchronously from the given environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                Text = "WebView2 stand-in at " + CoreWebView2.Address + "/";
            }
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) { CoreWebView2.Stop(); }
            base.Dispose(disposing);
        }
    }
}
