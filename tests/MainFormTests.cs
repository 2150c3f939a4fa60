/*
 * Exercises MainForm's message bridge without a running message loop. Each test feeds AnswerAsync
 * a JSON request with id, name and payload, then checks the JSON reply or the form state the
 * message changed. A static constructor puts a shell script named xdg-open first on PATH. Each URI
 * the form opens externally is appended to a temp file before being passed on, so tests can see
 * which URIs were actually handed out.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

namespace TlakAdmin.Tests;

/// <summary>The page's messages through the window's own bridge, as the program joins them.</summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>Each URI the window hands to the browser, one a line.</summary>
    private static readonly string Opened = Path.GetTempFileName();

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own form, which Dispose
    /// releases.
    /// </summary>
    private readonly MainForm _form = new();

    static MainFormTests()
    {
        // No message loop runs here, so awaits must not wait for one.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        // A browser that notes each URI, then hands it on to the stand-in in stubs/.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // The stubs directory sits four levels above the test output directory.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        // The script appends its first argument to the Opened file, then execs the stubs script
        // with the same argument. Both paths are single-quoted so spaces in them survive.
        File.WriteAllText(Path.Combine(dir, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{Opened}'\nexec '{stubs}/xdg-open' \"$1\"\n");
        // Waiting for chmod ensures the script is executable before any test can launch it.
        Process.Start("chmod", $"+x {dir}/xdg-open")!.WaitForExit();
        // Prepending the directory makes this script shadow any other xdg-open on PATH.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose() => _form.Dispose();

    /// <summary>
    /// With $$, single braces stay literal JSON and {{name}} interpolates. The payload is inserted
    /// raw, so callers pass it already encoded as JSON.
    /// </summary>
    private async Task<JsonNode> Send(string name, string payload) =>
        JsonNode.Parse(await _form.AnswerAsync($$"""{"id":1,"name":"{{name}}","payload":{{payload}}}"""))!;

    [Fact]
    public async Task Info_AnswersPlatformAndVersion() =>
        Assert.Equal(
            """{"id":1,"ok":true,"result":{"platform":"windows","version":"1.0.0","build":"1.0.0"}}""",
            await _form.AnswerAsync("""{"id":1,"name":"info","payload":null}"""));

    [Fact]
    public async Task UnknownName_IsRejectedWithItsMessage() =>
        Assert.Equal(
            """{"id":2,"ok":false,"error":"Neznáma správa: nope"}""",
            await _form.AnswerAsync("""{"id":2,"name":"nope","payload":null}"""));

    [Theory]
    [InlineData("5", "Tlak Admin (5)")]
    [InlineData("-3", "Tlak Admin")]
    [InlineData("\"abc\"", "Tlak Admin")]
    [InlineData("-3000000000", "Tlak Admin")]
    [InlineData("3000000000", "Tlak Admin (2147483647)")]
    [InlineData("2.9", "Tlak Admin (2)")]
    public async Task SetBadge_ShowsTheCountInTheTitle(string payload, string title)
    {
        // Setting 9 first shows that a rejected payload clears the count rather than leaving the
        // old one. The expected results are: negatives, non-numbers and values below int range
        // give the bare title; 3000000000 clamps to 2147483647; 2.9 truncates to 2.
        await Send("setBadge", "9");
        await Send("setBadge", payload);
        Assert.Equal(title, _form.Text);
    }

    [Theory]
    [InlineData("true", FormBorderStyle.None, FormWindowState.Maximized)]
    [InlineData("false", FormBorderStyle.Sizable, FormWindowState.Normal)]
    [InlineData("\"true\"", FormBorderStyle.Sizable, FormWindowState.Normal)]
    [InlineData("1", FormBorderStyle.Sizable, FormWindowState.Normal)]
    public async Task SetFullscreen_OnlyJsonTrueTurnsItOn(string payload, FormBorderStyle border, FormWindowState state)
    {
        // Turning fullscreen on first means the second payload must switch it off unless it is
        // exactly JSON true.
        await Send("setFullscreen", "true");
        await Send("setFullscreen", payload);
        Assert.Equal((border, state), (_form.FormBorderStyle, _form.WindowState));
    }

    [Theory]
    [InlineData("""{"title":"Nová objednávka","body":"Číslo 7","link":"/orders/7"}""", "Nová objednávka", "Číslo 7", "/orders/7")]
    [InlineData("{}", "Tlak Admin", "", "")]
    public async Task Notify_ShowsABalloon_MissingFieldsFallBack(string payload, string title, string body, string link)
    {
        Assert.True((bool)(await Send("notify", payload))["result"]!);
        // Tag holds the link. With {} the title falls back to "Tlak Admin", and the body and link
        // become empty.
        Assert.Equal((title, body, link), (_form.Tray.BalloonTipTitle, _form.Tray.BalloonTipText.Trim(), _form.Tray.Tag));
    }

    [Fact]
    public async Task OpenExternal_HandsOnlyWebAndMailUrlsToTheBrowser()
    {
        // Clears the log so only this test's URIs are counted.
        File.WriteAllText(Opened, "");
        // Every payload is answered true, even the three that must not be opened.
        foreach (var payload in new[] { "\"javascript:alert(1)\"", "\"relative/path\"", "42", "\"http://example.org/a\"", "\"https://example.org/b\"", "\"mailto:info@example.org\"" })
            Assert.True((bool)(await Send("openExternal", payload))["result"]!);
        // Opening is asynchronous, so this polls up to 100 times at 100 ms each, about 10 s, for
        // three logged lines.
        for (var i = 0; i < 100 && File.ReadAllLines(Opened).Length < 3; i++)
            await Task.Delay(100);
        // The extra wait lets a wrongly opened fourth URI land, so the equality below catches it.
        await Task.Delay(300);
        Assert.Equal(
            new[] { "http://example.org/a", "https://example.org/b", "mailto:info@example.org" },
            File.ReadAllLines(Opened).OrderBy(line => line));
    }

    [Fact]
    public async Task GoogleSignIn_HandsThePageTheTokens()
    {
        // Runs the whole sign-in through the xdg-open on PATH; only the token prefixes are
        // checked.
        var answer = await Send("googleSignIn", "null");
        // The message shows the full answer when the bridge reports failure.
        Assert.True((bool)answer["ok"]!, answer.ToJsonString());
        Assert.StartsWith("id-", (string)answer["result"]!["idToken"]!);
        Assert.StartsWith("access-", (string)answer["result"]!["accessToken"]!);
    }
}
