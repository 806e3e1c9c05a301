/*
 * Runs a WebView2 browser in a WinForms window that switches between a remote cloud origin and a
 * local folder served under a virtual host. Navigation, frames, pop-ups, downloads and permissions
 * are confined to whichever origin is active. The static Policy class holds the URL checks, and
 * the window's WebView2 event handlers call them while reading the shared offline flag. Each mode
 * switch disposes the old view and builds a new environment in a separate user-data folder per
 * mode, and the switching flag drops further switch requests until that finishes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Policy {
    public const string Cloud = "https://workspace.example";
    public const string Local = "https://local.zalronia.invalid";

    /// <summary>
    /// Compares scheme, host and port only, never the path. The value must parse as an absolute
    /// https URL on the default port with no user info, and its host must equal the origin's host
    /// exactly. A host that merely begins with the expected host, or text placed before an @,
    /// fails.
    /// </summary>
    public static bool IsOrigin(string value, string origin) {
        Uri uri, expected;
        return Uri.TryCreate(value, UriKind.Absolute, out uri) && Uri.TryCreate(origin, UriKind.Absolute, out expected) &&
            uri.Scheme == "https" && uri.Host == expected.Host && uri.IsDefaultPort && uri.UserInfo == "";
    }

    /// <summary>
    /// Gate for handing a URL to the system browser. Custom schemes, non-default ports, user info,
    /// empty hosts, loopback addresses and hosts ending in .invalid are refused.
    /// </summary>
    public static bool IsExternal(string value) {
        Uri uri;
        return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.IsDefaultPort &&
            uri.UserInfo == "" && uri.Host.Length > 0 && !uri.IsLoopback && !uri.Host.EndsWith(".invalid");
    }

    /// <summary>
    /// Accepts a direct URL on the active origin, or a blob URL created by a page from that origin.
    /// The blob prefix includes the trailing slash, so a host that only starts with the origin text
    /// does not match.
    /// </summary>
    public static bool IsDownload(string value, bool offline) {
        return IsOrigin(value, offline ? Local : Cloud) || value.StartsWith("blob:" + (offline ? Local : Cloud) + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reduces the runtime's proposed path to its last segment. It falls back to the fixed default
    /// name when that segment is blank, contains invalid characters, or has an extension outside
    /// the list. Example: "report.PDF" lowercases to ".pdf", passes, and is returned with its
    /// original casing. "evil.exe" gets the default.
    /// </summary>
    public static string DownloadName(string value) {
        string name = Path.GetFileName(value);
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "zalronia-report.json";
        string ext = Path.GetExtension(name).ToLowerInvariant();
        string[] allowed = {".json", ".csv", ".html", ".txt", ".zip", ".pdf"};
        if (Array.IndexOf(allowed, ext) < 0) return "zalronia-report.json";
        return name;
    }

    /// <summary>
    /// Runs 14 fixed policy checks and returns 0 only when all pass, otherwise 1, which suits use
    /// as a process exit code.
    /// </summary>
    public static int SelfTest() {
        bool[] checks = {
            IsOrigin("https://workspace.example/account/", Cloud),
            !IsOrigin("https://workspace.example.evil.test/", Cloud),
            !IsOrigin("https://workspace.example@evil.test/", Cloud),
            !IsOrigin("http://workspace.example/", Cloud),
            !IsOrigin("https://workspace.example:444/", Cloud),
            !IsOrigin("file:///c:/Windows/", Cloud),
            !IsOrigin("javascript:alert(1)", Cloud),
            !IsExternal("ms-settings:privacy"),
            !IsExternal("https://127.0.0.1/"),
            !IsDownload("blob:https://evil.test/id", false),
            IsDownload("blob:https://workspace.example/id", false),
            !IsDownload("https://workspace.example/x", true),
            DownloadName("evil.exe") == "zalronia-report.json",
            DownloadName("report.json") == "report.json"
        };
        // The pass count and total are written before the result is returned, whatever the
        // outcome, and each run overwrites the file.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "policy-test.json"), "{\"passed\":" + Array.FindAll(checks, delegate(bool x) { return x; }).Length + ",\"total\":" + checks.Length + "}");
        return Array.TrueForAll(checks, delegate(bool x) { return x; }) ? 0 : 1;
    }
}

internal sealed class ConnectWindow : Form {
    private WebView2 view;
    private readonly Label status;
    private readonly Panel body;
    private bool offline;
    /// <summary>
    /// True for the whole of LoadMode. Switch ignores clicks while it is set, so an overlapping
    /// click is dropped rather than queued.
    /// </summary>
    private bool switching;
    /// <summary>
    /// Root profile folder. LoadMode appends a per-mode subfolder so cloud and offline data are
    /// kept apart.
    /// </summary>
    private readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalroNia", "Connect", "WebView2");

    public ConnectWindow() {
        Text = "ZalroNia Connect";
        Width = 1280; Height = 850; MinimumSize = new Size(880, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(250, 251, 248);
        Font = new Font("Segoe UI", 10);
        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connect.ico");
        if (File.Exists(iconPath)) Icon = new Icon(iconPath);

        FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(12, 12, 8, 8), BackColor = Color.FromArgb(32, 41, 35), WrapContents = false };
        AddButton(bar, "Cloud workspace", delegate { Switch(false, "/connect/"); });
        AddButton(bar, "Offline tools", delegate { Switch(true, "/index.html"); });
        AddButton(bar, "My reports", delegate { Switch(false, "/reports/"); });
        AddButton(bar, "Support", delegate { Switch(false, "/support/"); });
        // Guarded because the view is null before the first load, and CoreWebView2 stays null
        // until initialization succeeds.
        AddButton(bar, "Reload", delegate { if (view != null && view.CoreWebView2 != null) view.Reload(); });
        AddButton(bar, "About", About);

        status = new Label {Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(12, 5, 0, 0), Text = "Starting secure workspace…", BackColor = Color.FromArgb(236, 240, 233)};
        body = new Panel { Dock = DockStyle.Fill };
        Controls.Add(body); Controls.Add(status); Controls.Add(bar);
        // The first load waits for Shown, so the form is on screen before asynchronous
        // initialization starts; it opens in cloud mode.
        Shown += async delegate { await LoadMode(false, "/connect/"); };
    }

    private void AddButton(FlowLayoutPanel panel, string text, Action action) {
        Button button = new Button { Text = text, AutoSize = true, Height = 34, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(32, 41, 35), Margin = new Padding(0, 0, 8, 0) };
        button.FlatAppearance.BorderColor = Color.FromArgb(100, 120, 105);
        button.Click += delegate { action(); };
        panel.Controls.Add(button);
    }

    private void About() {
        MessageBox.Show(this, "ZalroNia Connect 1.0.0\n\nCloud: your account, 20 cloud reports and support. Internet is required.\nOffline: 3 browser tools, 10 evidence workbenches, tool catalog and 17 fictional demonstrations. Advanced network/database collectors still require the documented runner setup.\n\nNo wallet keys, background service, local listening port, telemetry or automatic purchases. Close the app to release its resources.\n\nUpdates: download a new installer from workspace.example/connect/. Microsoft services WebView2 separately.\n\nThis release has no publisher code-signing certificate. SHA-256 is published for integrity; it is not a publisher signature.", "About ZalroNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// async void because it is called from click delegates, and LoadMode catches its own
    /// exceptions.
    /// </summary>
    private async void Switch(bool local, string path) { if (!switching) await LoadMode(local, path); }

    /// <summary>
    /// Sets offline before creating the view so every handler attached below tests the new mode.
    /// The old view is removed and disposed before its replacement is added.
    /// </summary>
    private async Task LoadMode(bool local, string path) {
        switching = true; offline = local;
        if (view != null) { body.Controls.Remove(view); view.Dispose(); }
        view = new WebView2 { Dock = DockStyle.Fill };
        body.Controls.Add(view);
        status.Text = local ? "Offline mode · files stay on this device · external requests blocked" : "Connecting to workspace.example…";
        try {
            // A null browser folder selects the installed runtime.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, local ? "Offline" : "Cloud"));
            await view.EnsureCoreWebView2Async(env);
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Every permission request is denied.
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
            core.ServerCertificateErrorDetected += delegate(object s, CoreWebView2ServerCertificateErrorDetectedEventArgs e) { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; status.Text = "Connection blocked: certificate validation failed."; };
            // A top-level navigation off the active origin is cancelled. In cloud mode a
            // user-initiated one is offered to the system browser; otherwise only the status line
            // changes.
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (!Policy.IsOrigin(e.Uri, offline ? Policy.Local : Policy.Cloud)) { e.Cancel = true; if (!offline && e.IsUserInitiated) OpenExternal(e.Uri); else status.Text = "Navigation blocked. Use Cloud workspace for online services."; } };
            // Off-origin frames are cancelled silently and are never passed to an external
            // browser.
            core.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (!Policy.IsOrigin(e.Uri, offline ? Policy.Local : Policy.Cloud)) e.Cancel = true; };
            // Marking Handled without supplying a window suppresses every pop-up. A same-origin
            // user-initiated request loads in the current view, while other user-initiated ones go
            // to OpenExternal in cloud mode only.
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (e.IsUserInitiated) { if (Policy.IsOrigin(e.Uri, offline ? Policy.Local : Policy.Cloud)) core.Navigate(e.Uri); else if (!offline) OpenExternal(e.Uri); } };
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) { status.Text = e.IsSuccess ? (offline ? "Offline mode · no uploads · professional billing closed" : "Secure cloud workspace · workspace.example") : "Page unavailable. Reload, or use Offline tools. Error: " + e.WebErrorStatus; };
            core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e) { status.Text = "Web view stopped. Select Cloud workspace or Offline tools to restart it."; };
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) {
                // The deferral keeps the download pending while the modal save dialog runs. The
                // finally block completes it on every path, including the early returns.
                CoreWebView2Deferral deferral = e.GetDeferral();
                try {
                    e.Handled = true;
                    string uri = e.DownloadOperation.Uri;
                    if (!Policy.IsDownload(uri, offline)) { e.Cancel = true; return; }
                    // The installer link is never downloaded inside the view. The user is sent to
                    // the cloud connect page in the default browser instead.
                    if (!offline && uri == Policy.Cloud + "/ZalroNia-Connect-Setup-1.0.0.exe") {
                        e.Cancel = true; OpenExternal(Policy.Cloud + "/connect/"); return;
                    }
                    using (SaveFileDialog save = new SaveFileDialog { FileName = Policy.DownloadName(e.ResultFilePath), Filter = "Reports and source kits|*.json;*.csv;*.html;*.txt;*.zip;*.pdf", OverwritePrompt = true, CheckPathExists = true }) {
                        // Dismissing the dialog cancels the download rather than saving to the
                        // default path.
                        if (save.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
                        e.ResultFilePath = save.FileName;
                    }
                } finally { deferral.Complete(); }
            };
            // Offline mode serves the app's offline folder under the local host name and
            // intercepts every request.
            if (local) {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline");
                core.SetVirtualHostNameToFolderMapping("local.zalronia.invalid", folder, CoreWebView2HostResourceAccessKind.DenyCors);
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) {
                    // Anything that is not the local origin, a data: URL or a local blob receives
                    // an empty 403 response instead of reaching the network.
                    if (!Policy.IsOrigin(e.Request.Uri, Policy.Local) && !e.Request.Uri.StartsWith("data:") && !e.Request.Uri.StartsWith("blob:" + Policy.Local + "/"))
                        e.Response = env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "Offline mode blocks network access", "Content-Type: text/plain");
                };
            }
            // For example, offline mode with "/index.html" loads the mapped folder's index.html.
            core.Navigate((local ? Policy.Local : Policy.Cloud) + path);
        } catch (WebView2RuntimeNotFoundException) {
            // The half-built view is discarded and replaced by instructions, leaving the view
            // reference disposed but non-null.
            body.Controls.Clear();
            Label download = new Label {Dock = DockStyle.Fill, Padding = new Padding(35), Text = "Microsoft Edge WebView2 Runtime is required. It is normally present on Windows 11.\n\nInstall Microsoft's Evergreen Runtime, then reopen ZalroNia Connect.\nhttps://developer.microsoft.com/microsoft-edge/webview2/", Font = new Font("Segoe UI", 15)};
            body.Controls.Add(download); status.Text = "WebView2 Runtime not installed. No app data was uploaded.";
        } catch (Exception) {
            status.Text = "Unable to start the workspace. Close and reopen the app. Your reports remain in your account.";
        } finally { switching = false; }
    }

    /// <summary>
    /// Refuses anything IsExternal rejects and asks for confirmation, showing only the host. Shell
    /// execution opens the default handler, and a launch failure is reported in the status line.
    /// </summary>
    private void OpenExternal(string url) {
        if (!Policy.IsExternal(url)) return;
        if (MessageBox.Show(this, "Open this external website in your default browser?\n\n" + new Uri(url).Host, "External website", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { status.Text = "Could not open the external browser."; }
    }

    /// <summary>
    /// Disposes the current view along with the form.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && view != null) view.Dispose(); base.Dispose(disposing); }
}
