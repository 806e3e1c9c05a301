/*
 * Checks Policy through the program's entry point and directly: the self-test must exit with 0 and
 * write a 14-of-14 result file, and the download-name, external-address and download checks must
 * give the listed answers.
 */
using System;
using System.IO;
using Xunit;

public class PolicyTests {
    [Fact]
    public void SelfTestThroughTheEntryPointPassesAndWritesItsCount() {
        string result = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "policy-test.json");
        // Removing the old result first means only this run's self-test can produce the file that
        // the next lines read.
        File.Delete(result);
        // ExecuteAssembly runs the program's Main in this process with --self-test and returns
        // Main's int, so the expected 0 is Policy.SelfTest's own result.
        Assert.Equal(0, AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalroNiaConnect.exe"), new string[] {"--self-test"}));
        Assert.Equal("{\"passed\":14,\"total\":14}", File.ReadAllText(result));
    }

    [Fact]
    public void DownloadNameFallsBackForEmptyNamesAndKeepsAllowedExtensionsInAnyCase() {
        Assert.Equal("zalronia-report.json", Policy.DownloadName(""));
        Assert.Equal("zalronia-report.json", Policy.DownloadName("reports/"));
        Assert.Equal("REPORT.CSV", Policy.DownloadName("/home/user/Downloads/REPORT.CSV"));
    }

    [Fact]
    public void IsExternalRejectsInvalidHostsAndUserInfo() {
        Assert.True(Policy.IsExternal("https://example.org/"));
        Assert.False(Policy.IsExternal("https://local.zalronia.invalid/index.html"));
        Assert.False(Policy.IsExternal("https://user@example.org/"));
    }

    [Fact]
    public void IsDownloadTakesBlobsOfTheActiveOriginOnly() {
        Assert.True(Policy.IsDownload("blob:https://local.zalronia.invalid/id", true));
        Assert.False(Policy.IsDownload("blob:https://local.zalronia.invalid/id", false));
        Assert.False(Policy.IsDownload("blob:https://workspace.example.evil.test/id", false));
    }
}
