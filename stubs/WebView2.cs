// Stand-in for the Microsoft.Web.WebView2 package where there is no WebView2 runtime (Mono on
// Linux). It renders nothing. Navigating writes "navigate <url>" to standard output. Standard input
// plays the page: each line read is one web message, and each posted answer is one line on
// standard output. Only the members MainForm calls, with the real package's signatures.
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment { }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2
    {
        private int _scripts;

        internal CoreWebView2(Control owner)
        {
            // Messages arrive on the UI thread, as the real control raises them.
            new Thread(() =>
            {
                string? line;
                while ((line = Console.ReadLine()) != null)
                {
                    var json = line;
                    owner.BeginInvoke(() => WebMessageReceived?.Invoke(this, new(json)));
                }
            }) { IsBackground = true }.Start();
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>No page runs here, so the script is only counted; the id is what the real call returns.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            Task.FromResult((++_scripts).ToString());

        public void Navigate(string uri) => Console.WriteLine("navigate " + uri);

        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine(webMessageAsJson);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
