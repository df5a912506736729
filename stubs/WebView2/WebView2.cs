// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms and .Core), used where the
// real control can't run (not Windows). Only the members SetupFenster calls. It serves the filtered address
// on a loopback HttpListener through WebResourceRequested, bridges chrome.webview.postMessage and
// PostWebMessageAsJson over HTTP (POST /__nachricht, server-sent events on /__ereignisse), and opens the
// page in Chromium when it is installed. WEBVIEW2_PORT fixes the port, WEBVIEW2_BROWSER names the browser
// ("none": no browser).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
        public string Uri { get; }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal Stream? Content;
        internal int StatusCode;
        internal string ReasonPhrase = "", Headers = "";
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new CoreWebView2WebResourceRequest(uri);
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string nachricht;
        internal CoreWebView2WebMessageReceivedEventArgs(string nachricht) => this.nachricht = nachricht;
        public string TryGetWebMessageAsString() => nachricht;
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;
        public string? UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment(userDataFolder));

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
            new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }

    public sealed class CoreWebView2
    {
        // Injected into every HTML page: chrome.webview over HTTP, and window.open as NewWindowRequested.
        private const string Bruecke = "<script>(function(){if(window.chrome&&window.chrome.webview)return;" +
            "var h=[],es=new EventSource('/__ereignisse'),bereit=new Promise(function(r){es.onopen=r;});" +
            "es.onmessage=function(e){var d=JSON.parse(e.data);h.forEach(function(f){f({data:d});});};" +
            "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){bereit.then(function(){" +
            "fetch('/__nachricht',{method:'POST',body:typeof m==='string'?m:JSON.stringify(m)});});}," +
            "addEventListener:function(t,f){if(t==='message')h.push(f);}};" +
            "window.open=function(u){fetch('/__fenster',{method:'POST',body:String(u)});return null;};})();</script>";

        private readonly Control steuerung;
        private readonly HttpListener listener = new();
        private readonly List<string> filter = new();
        private readonly List<HttpListenerResponse> hoerer = new();
        private readonly List<string> warteschlange = new();
        private Process? browser;

        internal CoreWebView2(Control steuerung, CoreWebView2Environment umgebung)
        {
            this.steuerung = steuerung;
            Environment = umgebung;
            var port = int.TryParse(System.Environment.GetEnvironmentVariable("WEBVIEW2_PORT"), out var p) ? p : FreierPort();
            Adresse = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Adresse);
            listener.Start();
            new Thread(Bedienen) { IsBackground = true }.Start();
        }

        internal string Adresse { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filter.Add(uri.TrimEnd('*'));

        public void Navigate(string uri)
        {
            var basis = filter.FirstOrDefault(uri.StartsWith);
            var ziel = basis == null ? uri : Adresse + uri.Substring(basis.Length);
            Console.WriteLine("WebView2 stand-in: " + ziel);
            steuerung.Text = ziel;
            var programm = System.Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER") ?? "/usr/bin/chromium";
            if (!File.Exists(programm)) return;
            var daten = Environment.UserDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-stand-in");
            browser = Process.Start(programm, "--no-sandbox --no-first-run --disable-background-networking --disable-component-update " +
                $"--disable-sync --user-data-dir=\"{daten}\" --app=\"{ziel}\"");
        }

        public void PostWebMessageAsJson(string json)
        {
            lock (hoerer)
            {
                if (hoerer.Count == 0) { warteschlange.Add(json); return; }
                Verteilen(json);
            }
        }

        private void Verteilen(string json)
        {
            var daten = Encoding.UTF8.GetBytes("data: " + json.Replace("\n", "\ndata: ") + "\n\n");
            foreach (var r in hoerer.ToArray())
            {
                try { r.OutputStream.Write(daten, 0, daten.Length); r.OutputStream.Flush(); }
                catch { hoerer.Remove(r); }
            }
        }

        internal void Schliessen()
        {
            try { browser?.Kill(); } catch { /* schon zu */ }
            try { listener.Stop(); } catch { /* schon zu */ }
        }

        private static int FreierPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Bedienen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext k;
                try { k = listener.GetContext(); } catch { return; }
                Task.Run(() => { try { Antworten(k); } catch { try { k.Response.Abort(); } catch { } } });
            }
        }

        private void Antworten(HttpListenerContext k)
        {
            var pfad = k.Request.Url!.AbsolutePath;
            var antwort = k.Response;
            string Koerper() { using var r = new StreamReader(k.Request.InputStream, Encoding.UTF8); return r.ReadToEnd(); }
            switch (pfad)
            {
                case "/__ereignisse":
                    antwort.ContentType = "text/event-stream";
                    antwort.SendChunked = true;
                    antwort.OutputStream.Write(new byte[] { (byte)':', (byte)'\n', (byte)'\n' }, 0, 3);
                    antwort.OutputStream.Flush();
                    lock (hoerer)
                    {
                        hoerer.Add(antwort);
                        foreach (var json in warteschlange) Verteilen(json);
                        warteschlange.Clear();
                    }
                    return;
                case "/__nachricht":
                    var nachricht = Koerper();
                    steuerung.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(nachricht))));
                    antwort.StatusCode = 204;
                    antwort.Close();
                    return;
                case "/__fenster":
                    var fenster = new CoreWebView2NewWindowRequestedEventArgs(Koerper());
                    steuerung.BeginInvoke(new Action(() => NewWindowRequested?.Invoke(this, fenster)));
                    antwort.StatusCode = 204;
                    antwort.Close();
                    return;
            }
            var basis = filter.FirstOrDefault();
            var e = new CoreWebView2WebResourceRequestedEventArgs((basis ?? Adresse) + k.Request.Url.PathAndQuery.TrimStart('/'));
            if (basis != null) steuerung.Invoke(new Action(() => WebResourceRequested?.Invoke(this, e)));
            var r = e.Response ?? new CoreWebView2WebResourceResponse { StatusCode = 404, ReasonPhrase = "Not found" };
            antwort.StatusCode = r.StatusCode;
            antwort.StatusDescription = r.ReasonPhrase;
            foreach (var zeile in r.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var teile = zeile.Split(new[] { ':' }, 2);
                if (teile.Length != 2) continue;
                if (teile[0].Trim().Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) antwort.ContentType = teile[1].Trim();
                else antwort.Headers[teile[0].Trim()] = teile[1].Trim();
            }
            var inhalt = new MemoryStream();
            r.Content?.CopyTo(inhalt);
            var bytes = inhalt.ToArray();
            if (antwort.ContentType?.StartsWith("text/html") == true)
                bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("<head>", "<head>" + Bruecke));
            antwort.ContentLength64 = bytes.Length;
            antwort.OutputStream.Write(bytes, 0, bytes.Length);
            antwort.Close();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }
        public System.Drawing.Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment ?? CoreWebView2Environment.CreateAsync().Result);
            return Task.CompletedTask;
        }

        // Shows where the page is served, so the window isn't empty.
        private readonly Label hinweis = new() { Dock = DockStyle.Top, Height = 40, ForeColor = System.Drawing.Color.White };

        public WebView2() => Controls.Add(hinweis);

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            hinweis.Text = "WebView2 stand-in: " + Text;
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Schliessen();
            base.Dispose(disposing);
        }
    }
}
