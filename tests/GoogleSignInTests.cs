/*
 * Drives GoogleSignIn.RunAsync end to end with the test playing the browser. RunAsync hands a
 * callback the relay URI, and the callback reads the local port and state from its query. A
 * background task then hits that port, first with a stray request, then with the crafted redirect.
 * Each run checks that the stray got a 404 and that nothing listens on the port afterwards,
 * whether sign-in succeeded or threw. The cases cover returned tokens, an idle connection arriving
 * first, rejected answers and query parsing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace TlakAdmin.Tests;

public sealed class GoogleSignInTests
{
    /// <summary>
    /// One sign-in with the test as the browser: a stray favicon request first, then the relay's
    /// redirect with the answer ("{state}" stands for the state of this run). With idleFirst, a
    /// connection that sends nothing comes before both, as a browser's speculative one does.
    /// </summary>
    private static async Task<GoogleTokens> SignIn(string answer, bool idleFirst = false)
    {
        using var http = new HttpClient();
        using var idle = new TcpClient();
        Task? browser = null;
        var port = 0;
        try
        {
            return await GoogleSignIn.RunAsync(relay =>
            {
                // Substring(1) drops the leading '?' that Uri.Query keeps.
                var query = GoogleSignIn.ParseQuery(relay.Query.Substring(1));
                port = int.Parse(query["port"]);
                browser = Task.Run(async () =>
                {
                    if (idleFirst) await idle.ConnectAsync(IPAddress.Loopback, port);
                    var stray = await http.GetAsync($"http://127.0.0.1:{port}/favicon.ico");
                    Assert.Equal(HttpStatusCode.NotFound, stray.StatusCode);
                    await http.GetAsync($"http://127.0.0.1:{port}/?" + answer.Replace("{state}", query["state"]));
                });
            });
        }
        finally
        {
            // Awaiting the browser task here surfaces its own assertion failures, such as a
            // non-404 stray, even when RunAsync has already thrown.
            await browser!;
            // Once RunAsync has returned or thrown, the listener must be closed, so connecting to
            // the same port fails.
            Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", port));
        }
    }

    [Fact]
    public async Task RunAsync_ReturnsTokens_WithOrWithoutAccessToken()
    {
        Assert.Equal(new GoogleTokens("id", "access"), await SignIn("state={state}&idToken=id&accessToken=access"));
        Assert.Equal(new GoogleTokens("id", null), await SignIn("state={state}&idToken=id"));
    }

    /// <summary>
    /// The timeout turns a sign-in stuck waiting on the silent connection into a failure instead of
    /// a hung run.
    /// </summary>
    [Fact(Timeout = 30000)]
    public async Task RunAsync_ClosesAnIdleConnection_AndTakesTheRedirectAfterIt() =>
        Assert.Equal(new GoogleTokens("id", null), await SignIn("state={state}&idToken=id", idleFirst: true));

    [Theory]
    [InlineData("state={state}&error=access_denied", "Prihlásenie bolo zrušené.")]
    [InlineData("state={state}&error=server_error", "Google: server_error")]
    [InlineData("state=other&idToken=id", "Prihlásenie: odpoveď nesedí s požiadavkou (state).")]
    [InlineData("state={state}&idToken=", "Google nevrátil idToken.")]
    public async Task RunAsync_RejectsAnswer(string answer, string message) =>
        Assert.Equal(message, (await Assert.ThrowsAnyAsync<Exception>(() => SignIn(answer))).Message);

    /// <summary>
    /// Traced: "a+b" becomes "a b", "x+y%2Bz" becomes "x y+z", a bare "flag" maps to "", and the
    /// second k overwrites the first.
    /// </summary>
    [Fact]
    public void ParseQuery_DecodesPlusAndPercent_KeyWithoutValue_LastRepeatWins() =>
        Assert.Equal(
            new Dictionary<string, string> { ["a b"] = "x y+z", ["flag"] = "", ["k"] = "2" },
            GoogleSignIn.ParseQuery("a+b=x+y%2Bz&flag&k=1&k=2"));
}
