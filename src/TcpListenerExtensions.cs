using System.Net.Sockets;

namespace TlakAdmin;

internal static class TcpListenerExtensions
{
    /// <summary>
    /// .NET Framework has no cancellable accept. Cancelling stops the listener, which ends the
    /// pending accept, and the call then throws OperationCanceledException.
    /// </summary>
    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct)
    {
        using (ct.Register(listener.Stop))
        {
            try { return await listener.AcceptTcpClientAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        }
    }
}
