/*
 * Dispatches named requests from the web page to shell actions and builds their JSON results. The
 * injected script gives each call a rising id, posts the id with the name and payload, and keeps
 * the promise until a message with that id arrives; its ok, result and error fields then resolve
 * or reject it. HandleAsync maps each name to one IShell call. Action-only requests return true,
 * and unknown names throw.
 */
using System.Text.Json.Nodes;

namespace TlakAdmin;

/// <summary>
/// Native surface handed to the web client.
/// The JS shim below becomes window.tlakNative. Every call returns a Promise that
/// resolves with the action's result, or rejects with its error message.
/// </summary>
internal sealed class Bridge
{
    /// <summary>Installed into every page before its own scripts run.</summary>
    public const string Script = """
    (function () {
      if (window.tlakNative) return;
      var pending = {}, seq = 0;
      window.chrome.webview.addEventListener('message', function (e) {
        var m = e.data, p = m && pending[m.id];
        if (!p) return;
        delete pending[m.id];
        if (m.ok) p.resolve(m.result); else p.reject(new Error(m.error || 'Chyba'));
      });
      var post = function (name, payload) {
        return new Promise(function (resolve, reject) {
          var id = ++seq;
          pending[id] = { resolve: resolve, reject: reject };
          window.chrome.webview.postMessage({ id: id, name: name, payload: payload === undefined ? null : payload });
        });
      };
      window.tlakNative = {
        platform: 'windows',
        version: 1,
        info: function () { return post('info'); },
        googleSignIn: function () { return post('googleSignIn'); },
        setBadge: function (n) { return post('setBadge', n); },
        notify: function (title, body, link) { return post('notify', { title: title, body: body, link: link || '' }); },
        openExternal: function (url) { return post('openExternal', url); },
        setFullscreen: function (on) { return post('setFullscreen', !!on); }
      };
    })();
    """;

    private readonly IShell _shell;

    public Bridge(IShell shell) => _shell = shell;

    public async Task<JsonNode?> HandleAsync(string name, JsonNode? payload)
    {
        switch (name)
        {
            case "info":
                return new JsonObject
                {
                    ["platform"] = "windows",
                    ["version"] = Program.Version,
                    ["build"] = Program.Version,
                };
            case "googleSignIn":
                // The access token is added only when present, so the page sees no accessToken key
                // rather than a null.
                var tokens = await _shell.GoogleSignInAsync();
                var result = new JsonObject { ["idToken"] = tokens.IdToken };
                if (tokens.AccessToken != null)
                    result["accessToken"] = tokens.AccessToken;
                return result;
            case "setBadge":
                // Counts below zero are clamped to 0, so -4 clears the badge; a missing or
                // non-numeric payload also gives 0 through ToInt.
                _shell.SetBadge(Math.Max(0, ToInt(payload)));
                return true;
            case "notify":
                // A payload that is not an object makes note null, so the title falls back to
                // "Tlak Admin" and the body and link become empty.
                var note = payload as JsonObject;
                _shell.Notify(
                    note?["title"]?.GetValue<string>() ?? "Tlak Admin",
                    note?["body"]?.GetValue<string>() ?? "",
                    note?["link"]?.GetValue<string>() ?? "");
                return true;
            case "openExternal":
                // Only absolute http, https or mailto URIs reach the shell; anything else is
                // dropped without error and the page still gets true.
                if (payload is JsonValue urlValue && urlValue.TryGetValue<string>(out var urlText)
                    && Uri.TryCreate(urlText, UriKind.Absolute, out var uri)
                    && uri.Scheme is "http" or "https" or "mailto")
                {
                    _shell.OpenExternal(uri);
                }
                return true;
            case "setFullscreen":
                // Only a JSON true turns fullscreen on; null, numbers or strings turn it off.
                _shell.SetFullscreen(payload is JsonValue b && b.TryGetValue<bool>(out var on) && on);
                return true;
            default:
                throw new InvalidOperationException($"Neznáma správa: {name}");
        }
    }

    /// <summary>
    /// Large values saturate and fractions are cut toward zero. For example, 3000000000 gives
    /// 2147483647, -3000000000 gives -2147483648, and 2.9 gives 2.
    /// </summary>
    private static int ToInt(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            // Types are tried in order int, long, double, so 5 returns here, 3000000000 in the
            // long branch and 2.9 in the double branch.
            if (value.TryGetValue<int>(out var i)) return i;
            if (value.TryGetValue<long>(out var l)) return (int)Math.Max(Math.Min(l, int.MaxValue), int.MinValue);
            if (value.TryGetValue<double>(out var d)) return (int)Math.Min(d, int.MaxValue);
        }
        // Null, strings, booleans, objects and arrays all end up as 0.
        return 0;
    }
}
