using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace TlakAdmin;

/// <summary>The Google tokens we need downstream.</summary>
internal sealed record GoogleTokens(string IdToken, string? AccessToken);

internal static class GoogleSignIn
{
    /// <summary>
    /// Shown by the browser once the tokens have arrived. They sit in the page's
    /// URL, so the script clears it again here.
    /// </summary>
    private const string DonePage =
        "<!doctype html><html lang=\"sk\"><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        "<title>Tlak Admin</title>" +
        "<script>try{history.replaceState(null,'','/')}catch(e){}</script>\r\n" +
        "<body style=\"font-family:Segoe UI,system-ui,sans-serif;background:#ebf1fb;color:#1a1a2e;"
        + "display:grid;place-items:center;min-height:100vh;margin:0\">\r\n"
        + "<div style=\"background:#fff;padding:36px 44px;border-radius:20px;"
        + "box-shadow:0 10px 40px rgba(26,115,232,.18);text-align:center;max-width:380px\">\r\n"
        + "<div style=\"font-size:44px\">✅</div><h2 style=\"margin:8px 0\">Hotovo</h2>\r\n"
        + "<p style=\"color:#5b6478\">Si prihlásený. Toto okno môžeš zavrieť a vrátiť sa do Tlak Admin.</p></div></body></html>";

    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(4);

    /// <summary>How long one connection may take to send its request line.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(5);

    public static bool IsConfigured => true;

    /// <summary>RFC 3986 unreserved characters, for the state token.</summary>
    public static string RandomString(int length)
    {
        const string allowed =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
        var sb = new StringBuilder(length);
        for (var i = 0; i < length; i++)
            sb.Append(allowed[RandomNumberGenerator.GetInt32(allowed.Length)]);
        return sb.ToString();
    }

    /// <summary>Where the system browser has to take the user to start the flow.</summary>
    public static Uri RelayUrl(int port, string state) =>
        new($"https://login.example/desktop-login/?port={port}&state={Uri.EscapeDataString(state)}");

    /// <summary>
    /// Runs one sign-in.
    /// </summary>
    public static async Task<GoogleTokens> RunAsync(Action<Uri> openBrowser)
    {
        // Port 0 lets the OS pick a free port on loopback only. That port goes into the relay URL,
        // so the redirect comes back here.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The relay echoes this value back. Comparing it below rejects any answer that this
            // run did not start.
            var state = RandomString(32);

            openBrowser(RelayUrl(port, state));

            // After four minutes the wait returns null, and the sign-in fails as cancelled.
            using var cts = new CancellationTokenSource(Timeout);
            var answer = await WaitForAnswerAsync(listener, cts.Token);
            if (answer == null)
                throw new OperationCanceledException("Prihlásenie bolo zrušené.");

            // Google's access_denied means the user declined, so it gets the same message as a
            // timeout.
            if (answer.TryGetValue("error", out var error))
                throw new InvalidOperationException(error == "access_denied"
                    ? "Prihlásenie bolo zrušené."
                    : "Google: " + error);
            if (!answer.TryGetValue("state", out var echoed) || echoed != state)
                throw new InvalidOperationException("Prihlásenie: odpoveď nesedí s požiadavkou (state).");
            if (!answer.TryGetValue("idToken", out var id) || string.IsNullOrEmpty(id))
                throw new InvalidOperationException("Google nevrátil idToken.");

            answer.TryGetValue("accessToken", out var accessToken);
            return new GoogleTokens(id, string.IsNullOrEmpty(accessToken) ? null : accessToken);
        }
        finally
        {
            // Runs on success and on every failure, so the port never stays open after one
            // sign-in.
            listener.Stop();
        }
    }

    /// <summary>
    /// Accepts redirects until one carries the tokens (or fails). Anything else
    /// hitting the port (stray scans, favicon requests) gets a 404 and waiting continues.
    /// </summary>
    private static async Task<Dictionary<string, string>?> WaitForAnswerAsync(
        TcpListener listener, CancellationToken ct)
    {
        // Handles one connection at a time. Each connection is closed before the next accept.
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { return null; }

            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[32 * 1024];
                var total = 0;
                // A browser may open a connection ahead and send nothing on it. The token ends no
                // pending read on .NET Framework, so the connection is closed after IdleTimeout (or
                // on cancel) and the next accept takes the real redirect.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(IdleTimeout);
                using var closeIdle = idle.Token.Register(client.Close);
                // Only the request line is needed. Reading stops at the first CRLF, when 32 KiB
                // are full, or when the peer closes or fails, or the connection is closed as idle.
                while (total < buffer.Length)
                {
                    int read;
                    try { read = await stream.ReadAsync(buffer.AsMemory(total), ct); }
                    catch (Exception e) when (e is IOException || idle.IsCancellationRequested) { break; }
                    if (read == 0) break;
                    total += read;
                    if (Encoding.ASCII.GetString(buffer, 0, total).Contains("\r\n"))
                        break;
                }

                var requestLine = Encoding.ASCII.GetString(buffer, 0, total)
                    .Split("\r\n", 2)[0].Split(' ');
                // Keeps what follows the first '?' in the target. For example, "GET
                // /?state=ab&idToken=x HTTP/1.1" yields "state=ab&idToken=x".
                var target = requestLine.Length >= 2 && requestLine[1].Contains('?')
                    ? requestLine[1][(requestLine[1].IndexOf('?') + 1)..]
                    : "";
                var values = ParseQuery(target);

                // Only a request carrying idToken or error ends the wait. Anything else gets a 404
                // and another accept.
                var answered = values.ContainsKey("idToken") || values.ContainsKey("error");
                var body = Encoding.UTF8.GetBytes(answered ? DonePage : "");
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(answered ? "200 OK" : "404 Not Found")}\r\n" +
                    "Content-Type: text/html; charset=utf-8\r\n" +
                    $"Content-Length: {body.Length}\r\n" +
                    "Connection: close\r\n\r\n");
                // Write errors are ignored because the browser may already have gone, or the
                // connection was closed as idle. The parsed values are still returned.
                try
                {
                    await stream.WriteAsync(head, ct);
                    await stream.WriteAsync(body, ct);
                }
                catch (Exception e) when (e is IOException || idle.IsCancellationRequested) { }

                if (answered) return values;
            }
        }
        return null;
    }

    /// <summary>Query string into a case-sensitive dictionary.</summary>
    public static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>();
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            // '+' becomes a space before unescaping, so an encoded "%2B" survives as '+'. For
            // example, "a+b%2Bc" gives "a b+c".
            var key = Uri.UnescapeDataString((i < 0 ? pair : pair[..i]).Replace('+', ' '));
            var value = i < 0 ? "" : Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
            // A key without '=' maps to "". A repeated key keeps its last value.
            result[key] = value;
        }
        return result;
    }
}
