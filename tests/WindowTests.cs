using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    private const string CloudStatus = "Secure cloud workspace · workspace.example";

    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one; the offline folder
    /// must already exist under the output folder or WriteAllText throws.
    /// </summary>
    public WindowTests() {
        // The cloud pages come from the workspace stand-in, so no test reaches the network.
        Environment.SetEnvironmentVariable("WEBVIEW2_HOST_FOLDERS", "workspace.example=" + Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/workspace")));
        // The page holds an image of its own index, an image and a frame on another host, and a
        // bare download link, which give the lines the policy tests look for.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline", "policy-page.html"),
            "<p>Policy page</p><img src=\"index.html\"><img src=\"https://evil.test/pixel.png\"><iframe src=\"https://evil.test/frame\"></iframe><a href=\"https://evil.test/report.json\" download>report</a>");
    }

    [Fact]
    public void CloudButtonsLoadTheirPages() {
        using (ConnectWindow window = Open()) {
            WaitFor(window, "https://workspace.example/connect/ · 200 OK");
            Assert.Equal(CloudStatus, Status(window));
            Click(window, "My reports");
            WaitFor(window, "https://workspace.example/reports/ · 200 OK");
            Assert.Equal(CloudStatus, Status(window));
            Click(window, "Support");
            WaitFor(window, "https://workspace.example/support/ · 200 OK");
            Assert.Equal(CloudStatus, Status(window));
        }
    }

    [Fact]
    public void OfflineToolsLoadsTheBundledIndex() {
        using (ConnectWindow window = OpenOffline()) {
            Assert.Contains("Files you open here stay on this device.", Page(window));
            Assert.Equal("Offline mode · no uploads · professional billing closed", Status(window));
        }
    }

    [Fact]
    public void OfflinePageGetsAnEmpty403FromOtherHostsWhileItsOwnFilesLoad() {
        using (ConnectWindow window = OpenPolicyPage()) {
            Assert.Contains("https://evil.test/pixel.png · 403 Offline mode blocks network access · 0 bytes", Page(window));
            Assert.Contains("https://local.zalronia.invalid/index.html · 200 OK", Page(window));
        }
    }

    [Fact]
    public void OfflineNavigationAndFramesToAnotherOriginAreCancelled() {
        using (ConnectWindow window = OpenPolicyPage()) {
            Assert.Contains("https://evil.test/frame · frame cancelled", Page(window));
            // Navigate only posts the load, so WaitFor must pump the loop before the blocked
            // message can appear.
            View(window).CoreWebView2.Navigate("https://evil.test/");
            WaitFor(window, "Navigation blocked. Use Cloud workspace for online services.");
        }
    }

    [Fact]
    public void DownloadFromAnotherOriginIsCancelledBeforeAnyDialog() {
        using (ConnectWindow window = OpenPolicyPage()) {
            bool? cancelled = null;
            bool dialogShown = false;
            // Added after any handler the window set up, this one runs last and records Cancel as
            // those left it.
            View(window).CoreWebView2.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { cancelled = e.Cancel; };
            using (System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 500 }) {
                // A save dialog would block this thread, so the timer notes and closes any other window.
                watch.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) if (form != window) { dialogShown = true; form.Close(); } };
                watch.Start();
                // Single requires exactly one link; the policy page's only link is the download
                // link.
                LinkLabel link = Descendants(window).OfType<LinkLabel>().Single();
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                Pump(delegate { return cancelled.HasValue; });
            }
            Assert.False(dialogShown);
            Assert.True(cancelled);
        }
    }

    [Fact]
    public void MissingRuntimeShowsTheInstallMessage() {
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Path.GetTempPath(), "no-webview2-runtime"));
        try {
            using (ConnectWindow window = Open()) {
                WaitFor(window, "WebView2 Runtime not installed. No app data was uploaded.");
                Assert.Contains("Microsoft Edge WebView2 Runtime is required.", Page(window));
            }
        } finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
    }

    private static ConnectWindow Open() {
        ConnectWindow window = new ConnectWindow();
        window.Show();
        return window;
    }

    private static ConnectWindow OpenOffline() {
        ConnectWindow window = Open();
        WaitFor(window, "https://workspace.example/connect/ · 200 OK");
        Click(window, "Offline tools");
        WaitFor(window, "https://local.zalronia.invalid/index.html · 200 OK");
        return window;
    }

    private static ConnectWindow OpenPolicyPage() {
        ConnectWindow window = OpenOffline();
        View(window).CoreWebView2.Navigate(Policy.Local + "/policy-page.html");
        WaitFor(window, "Policy page");
        return window;
    }

    private static void Click(Control window, string text) { Descendants(window).OfType<Button>().Single(delegate(Button button) { return button.Text == text; }).PerformClick(); }

    /// <summary>
    /// Only the window's direct children are searched, and Single requires exactly one Label among
    /// them.
    /// </summary>
    private static string Status(Control window) { return window.Controls.OfType<Label>().Single().Text; }

    /// <summary>
    /// Joins the text of every control, parents before children, so Contains checks see the status
    /// and every listed line.
    /// </summary>
    private static string Page(Control window) { return string.Join("\n", Descendants(window).ConvertAll(delegate(Control control) { return control.Text; })); }

    private static WebView2 View(Control window) { return Descendants(window).OfType<WebView2>().Single(); }

    private static void WaitFor(Control window, string text) {
        Pump(delegate { return Page(window).Contains(text); });
        Assert.Contains(text, Page(window));
    }

    private static void Pump(Func<bool> done) {
        DateTime end = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    private static List<Control> Descendants(Control root) {
        List<Control> all = new List<Control>();
        foreach (Control child in root.Controls) { all.Add(child); all.AddRange(Descendants(child)); }
        return all;
    }
}
