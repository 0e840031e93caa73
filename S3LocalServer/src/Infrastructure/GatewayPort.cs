using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// The port the gateway serves on, kept in the tokens file so that the S3
/// clients set up for it find it again after a restart.
/// </summary>
public static class GatewayPort
{
    /// <summary>
    /// The port in the tokens file while it is free on 127.0.0.1, else the first
    /// free one from <paramref name="firstPort"/> up, written back to the file.
    /// Null with <paramref name="reason"/> null when there is no tokens file, and
    /// with a sentence when no port can be had.
    /// </summary>
    public static int? Keep(string folder, int firstPort, out string? reason)
    {
        reason = null;
        using (GatewayTokens.Lock(folder))
        {
            var tokens = GatewayTokens.Load(folder, NullLogger.Instance);
            if (tokens is null)
                return null;
            if (tokens.Port is { } kept && Free(kept))
                return kept;

            for (var port = firstPort; port <= IPEndPoint.MaxPort; port++)
            {
                if (!Free(port))
                    continue;
                tokens.Port = port;
                tokens.Save(folder);
                return port;
            }
        }

        reason = $"No port from {firstPort} up is free on 127.0.0.1, so the gateway cannot serve. Close a program that holds one, then start the gateway again.";
        return null;
    }

    /// <summary>
    /// Writes <paramref name="port"/> into the tokens file when the file holds
    /// none yet.
    /// </summary>
    public static void KeepIfNone(string folder, int port)
    {
        using (GatewayTokens.Lock(folder))
        {
            var tokens = GatewayTokens.Load(folder, NullLogger.Instance);
            if (tokens is null || tokens.Port is not null)
                return;
            tokens.Port = port;
            tokens.Save(folder);
        }
    }

    /// <summary>Whether nothing listens on the port at 127.0.0.1 now.</summary>
    private static bool Free(int port)
    {
        if (port is < 1 or > IPEndPoint.MaxPort)
            return false;
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
