using System.Diagnostics;
using System.Drawing;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace TlakAdmin;

/// <summary>
/// The main window: the web client in a WebView2, and the native side of the page's
/// window.tlakNative.
/// </summary>
internal sealed class MainForm : Form, IShell
{
    /// <summary>The web client. GoogleSignIn.RelayUrl points at the same site.</summary>
    public static readonly Uri Home = new("https://login.example/");

    private const string Title = "Tlak Admin";

    // The page reads the answers as JSON, so Slovak text needs no \u escapes.
    private static readonly JsonSerializerOptions AnswerJson =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly Bridge _bridge;

    /// <summary>The balloons of notify; its Tag holds the link of the last one.</summary>
    internal readonly NotifyIcon Tray = new()
    {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
        Text = Title,
    };

    public MainForm()
    {
        Text = Title;
        _bridge = new Bridge(this);
        Controls.Add(_web);
        Tray.BalloonTipClicked += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            if (Tray.Tag is string link && link != "")
                _web.CoreWebView2?.Navigate(new Uri(Home, link).AbsoluteUri);
        };
        Disposed += (_, _) => Tray.Dispose();
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        await _web.EnsureCoreWebView2Async();
        var core = _web.CoreWebView2!;
        // Every page gets window.tlakNative before its own scripts run.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(Bridge.Script);
        core.WebMessageReceived += async (_, m) => core.PostWebMessageAsJson(await AnswerAsync(m.WebMessageAsJson));
        core.Navigate(Home.AbsoluteUri);
    }

    /// <summary>
    /// Answers one message of the page shim, {id, name, payload}, with the fields the shim reads:
    /// {id, ok, result} or {id, ok: false, error}.
    /// </summary>
    internal async Task<string> AnswerAsync(string json)
    {
        var message = JsonNode.Parse(json)!;
        var id = message["id"]?.DeepClone();
        JsonObject answer;
        try
        {
            var result = await _bridge.HandleAsync(message["name"]!.GetValue<string>(), message["payload"]);
            answer = new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result };
        }
        catch (Exception ex)
        {
            answer = new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = ex.Message };
        }
        return answer.ToJsonString(AnswerJson);
    }

    public Task<GoogleTokens> GoogleSignInAsync() => GoogleSignIn.RunAsync(OpenExternal);

    public void SetBadge(int count) => Text = count > 0 ? $"{Title} ({count})" : Title;

    public void Notify(string title, string body, string link)
    {
        Tray.Tag = link;
        Tray.BalloonTipTitle = title;
        // Windows shows no balloon without text, and Bridge lets the body be empty.
        Tray.BalloonTipText = body == "" ? " " : body;
        Tray.Visible = true;
        Tray.ShowBalloonTip(10000);
    }

    public void OpenExternal(Uri uri)
    {
        // Mono on Linux can't shell-execute a URL, so there xdg-open gets it.
        var start = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", uri.AbsoluteUri) { UseShellExecute = false };
        Process.Start(start)?.Dispose();
    }

    public void SetFullscreen(bool on)
    {
        // Normal first, so that a window maximized before is maximized again, now without its
        // border over the whole screen rather than the working area.
        WindowState = FormWindowState.Normal;
        FormBorderStyle = on ? FormBorderStyle.None : FormBorderStyle.Sizable;
        WindowState = on ? FormWindowState.Maximized : FormWindowState.Normal;
    }
}
