/*
 * Checks how GatewayPort.Keep picks and stores a port. With no saved tokens it returns null. Once
 * tokens exist and the requested port is taken, it returns another port and writes it into the
 * saved tokens. A later call returns that stored port again.
 */
using System.Net;
using System.Net.Sockets;
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Tests;

public sealed class GatewayPortTests
{
    [Fact]
    public void The_kept_port_stays_while_free_and_a_taken_one_is_walked_past()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The fresh folder has no saved tokens, so both the result and the out value are null.
        Assert.Null(GatewayPort.Keep(folder, 20000, out var none));
        Assert.Null(none);

        new GatewayTokens { UserId = "u", PrivateKey = "k", RennonoUrl = "http://127.0.0.1:1/", Tokens = [new GatewayToken { Name = "t" }] }.Save(folder);
        // Port 0 lets the OS pick a free loopback port, which stays taken until Stop runs in
        // finally.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var busy = ((IPEndPoint)taken.LocalEndpoint).Port;
        try
        {
            var port = GatewayPort.Keep(folder, busy, out _);
            Assert.NotNull(port);
            Assert.NotEqual(busy, port);
            Assert.Equal(port, GatewayTokens.Load(folder, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance)!.Port);
            // The requested port is still held here, yet the stored port comes back.
            Assert.Equal(port, GatewayPort.Keep(folder, busy, out _));
        }
        finally
        {
            taken.Stop();
        }
    }
}
