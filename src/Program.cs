/*
 * Runs MainForm's message loop on an STA thread after turning on visual styles and the GDI-based
 * text rendering default.
 */
using System.Windows.Forms;

namespace TlakAdmin;

internal static class Program
{
    /// <summary>Reported to the page by tlakNative.info().</summary>
    public const string Version = "1.0.0";

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
