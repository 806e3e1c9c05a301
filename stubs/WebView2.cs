// Stand-in for Microsoft's WebView2 package and its Edge runtime, which can't run off Windows; it
// holds only what ConnectWindow uses. It runs no scripts: it requests a page and its resources,
// raises ConnectWindow's events, and lists the page's text, links and resources plainly.
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2PermissionState { Default, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { Default, Cancel }
    public enum CoreWebView2HostResourceAccessKind { DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved }

    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// Every setting here starts false and nothing reads it, unlike WebView2, where most of these
    /// default to true and each changes how the browser behaves.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2Deferral {
        internal Action Completed;

        public void Complete() { Completed(); }
    }

    public class CoreWebView2DownloadOperation {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        internal Action Finish;
        internal bool Deferred;

        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral() { Deferred = true; return new CoreWebView2Deferral { Completed = Finish }; }
    }

    public class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse {
        internal readonly byte[] Content;
        internal readonly int StatusCode;
        internal readonly string ReasonPhrase;
        internal CoreWebView2WebErrorStatus Error;

        internal CoreWebView2WebResourceResponse(byte[] content, int statusCode, string reasonPhrase) { Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; }

        internal bool IsSuccess { get { return StatusCode > 0 && StatusCode < 400; } }

        public override string ToString() { return StatusCode > 0 ? StatusCode + " " + ReasonPhrase + " · " + Content.Length + " bytes" : "failed: " + Error + " (" + ReasonPhrase + ")"; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            // The runtime is looked for where this variable points, so a folder that is not there
            // means that no runtime is installed.
            string runtime = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (runtime != null && !Directory.Exists(runtime)) throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + runtime);
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// The headers argument is ignored here, unlike WebView2, which parses it into the
        /// response's headers.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            MemoryStream buffer = new MemoryStream();
            content.CopyTo(buffer);
            return new CoreWebView2WebResourceResponse(buffer.ToArray(), statusCode, reasonPhrase);
        }
    }

    public class CoreWebView2 {
        private readonly WinForms.WebView2 view;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>();
        private bool filtered;
        private string source;

        internal CoreWebView2(WinForms.WebView2 view) {
            this.view = view;
            // host=folder pairs split by ';' let a run serve a server's name from a folder on this
            // machine.
            foreach (string pair in (Environment.GetEnvironmentVariable("WEBVIEW2_HOST_FOLDERS") ?? "").Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries)) {
                string[] parts = pair.Split(new char[] {'='}, 2);
                if (parts.Length == 2) folders[parts[0]] = parts[1];
            }
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

#pragma warning disable 67 // Never raised: the stand-in asks no permissions, checks no certificates and runs no process.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        /// <summary>
        /// The access kind is ignored here, unlike WebView2, where it sets whether other origins
        /// may reach the mapped host's files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = folderPath; }

        // ConnectWindow only adds the filter "*", so any filter sends every request to the handler.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { filtered = true; }

        /// <summary>
        /// A malformed address throws only later, inside the posted load, unlike WebView2, which
        /// throws ArgumentException from Navigate itself.
        /// </summary>
        public void Navigate(string uri) { Post(delegate { Load(uri, false); }); }

        internal void Reload() { if (source != null) Navigate(source); }

        // As with the real control, navigation runs after the caller returns, on the window's thread.
        private void Post(MethodInvoker action) { view.BeginInvoke((MethodInvoker)delegate { if (!view.IsDisposed) action(); }); }

        private void Load(string uri, bool userInitiated) {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            source = uri;
            CoreWebView2WebResourceResponse page = Request(uri);
            string html = Encoding.UTF8.GetString(page.Content);
            while (view.Page.Controls.Count > 0) view.Page.Controls[0].Dispose();
            view.Page.Controls.Add(Line(uri + " · " + page));
            view.Page.Controls.Add(Line(Text(html)));
            foreach (Match link in Regex.Matches(html, @"<a\s([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
                string href = Attribute(link.Groups[1].Value, "href");
                if (href == null) continue;
                string target = new Uri(new Uri(uri), href).AbsoluteUri;
                string window = Attribute(link.Groups[1].Value, "target");
                string download = Attribute(link.Groups[1].Value, "download");
                LinkLabel label = new LinkLabel { Text = Text(link.Groups[2].Value) + " · " + target, AutoSize = true };
                label.LinkClicked += delegate { Post(delegate { Click(target, window, download); }); };
                view.Page.Controls.Add(label);
            }
            foreach (Match resource in Regex.Matches(html, @"<(\w+)[^>]*?\ssrc\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase)) {
                string address = new Uri(new Uri(uri), WebUtility.HtmlDecode(resource.Groups[2].Value)).AbsoluteUri;
                if (resource.Groups[1].Value.Equals("iframe", StringComparison.OrdinalIgnoreCase)) {
                    CoreWebView2NavigationStartingEventArgs frame = new CoreWebView2NavigationStartingEventArgs { Uri = address };
                    if (FrameNavigationStarting != null) FrameNavigationStarting(this, frame);
                    if (frame.Cancel) { view.Page.Controls.Add(Line(address + " · frame cancelled")); continue; }
                }
                view.Page.Controls.Add(Line(address + " · " + Request(address)));
            }
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = page.IsSuccess, WebErrorStatus = page.Error });
        }

        private void Click(string uri, string window, string download) {
            if (download != null) { Download(uri, download); return; }
            if (window == "_blank") {
                CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = true };
                if (NewWindowRequested != null) NewWindowRequested(this, args);
                if (args.Handled) return;
            }
            Load(uri, true);
        }

        private void Download(string uri, string name) {
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            CoreWebView2DownloadStartingEventArgs args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation { Uri = uri }, ResultFilePath = Path.Combine(downloads, name.Length > 0 ? name : Path.GetFileName(new Uri(uri).AbsolutePath)) };
            args.Finish = delegate {
                if (args.Cancel) return;
                CoreWebView2WebResourceResponse response = Request(uri);
                if (response.IsSuccess) File.WriteAllBytes(args.ResultFilePath, response.Content);
            };
            if (DownloadStarting != null) DownloadStarting(this, args);
            if (!args.Deferred) args.Finish();
        }

        private CoreWebView2WebResourceResponse Request(string uri) {
            if (filtered && WebResourceRequested != null) {
                CoreWebView2WebResourceRequestedEventArgs args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested(this, args);
                if (args.Response != null) return args.Response;
            }
            Uri address = new Uri(uri);
            string folder;
            if (folders.TryGetValue(address.Host, out folder)) {
                string path = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
                if (address.AbsolutePath.EndsWith("/")) path = Path.Combine(path, "index.html");
                return File.Exists(path) ? new CoreWebView2WebResourceResponse(File.ReadAllBytes(path), 200, "OK") : new CoreWebView2WebResourceResponse(new byte[0], 404, "Not Found");
            }
            try {
                using (WebClient client = new WebClient()) return new CoreWebView2WebResourceResponse(client.DownloadData(address), 200, "OK");
            } catch (WebException e) {
                HttpWebResponse http = e.Response as HttpWebResponse;
                if (http != null) return new CoreWebView2WebResourceResponse(new byte[0], (int)http.StatusCode, http.StatusDescription);
                return new CoreWebView2WebResourceResponse(new byte[0], 0, e.Message) { Error = e.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved : CoreWebView2WebErrorStatus.Unknown };
            }
        }

        private static Label Line(string text) { return new Label { Text = text, AutoSize = true, MaximumSize = new Size(1100, 0), Margin = new Padding(0, 0, 0, 8) }; }

        private static string Text(string html) {
            string text = Regex.Replace(html, @"<!--.*?-->|<(script|style|title)\b.*?</\1>|<[^>]*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return WebUtility.HtmlDecode(Regex.Replace(text, @"\s+", " ").Trim());
        }

        // The attribute's quoted value, "" where it stands without one, or null where it is absent.
        private static string Attribute(string tag, string name) {
            Match match = Regex.Match(" " + tag, @"\s" + name + @"\b(\s*=\s*[""']([^""']*)[""'])?", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[2].Value) : null;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        internal readonly FlowLayoutPanel Page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16), BackColor = Color.White };

        public WebView2() { Controls.Add(Page); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored and the core is ready when the call returns, unlike WebView2,
        /// which starts its browser process from that environment and completes later.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void Reload() { CoreWebView2.Reload(); }
    }
}
