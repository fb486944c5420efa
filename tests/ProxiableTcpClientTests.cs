/*
 * Tests ProxiableTcpClient against loopback echo servers, reached either directly or through two
 * microsocks SOCKS5 proxies, one of which requires a login. Microsocks is shared by every test in
 * the class. It starts both proxy processes, waits until each is listening and kills them on
 * disposal. Each test starts its own echo listener, and RoundTrip checks that four bytes sent come
 * back unchanged. Other tests check that socket options set before a proxied connect take effect
 * after it, and that a proxy refusal throws an IOException naming the failed step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ConveyorTunnel.Data.Tests
{
    // Two microsocks on free loopback ports, one asking for user "user" and password "secret".
    public sealed class Microsocks : IDisposable
    {
        /// <summary>
        /// These field initializers run before the constructor body, so both ports are known when
        /// Start launches the servers.
        /// </summary>
        public readonly int LoginPort = FreePort(), OpenPort = FreePort();
        readonly Process[] servers;

        public Microsocks()
        {
            servers = [Start(LoginPort, " -u user -P secret"), Start(OpenPort, "")];
        }

        internal static int FreePort()
        {
            // Binding to port 0 makes the OS pick an unused port. Stopping the listener releases
            // that port for microsocks or a test to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Start(int port, string login)
        {
            var server = Process.Start("microsocks", $"-i 127.0.0.1 -p {port}{login}");
            // Polls the system's TCP listener table for up to 5000 ms so that no test connects
            // before microsocks is listening.
            SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Any(listener => listener.Port == port), 5000);
            return server;
        }

        public void Dispose()
        {
            Array.ForEach(servers, server => server.Kill());
        }
    }

    /// <summary>
    /// xUnit creates one Microsocks for the whole class and disposes it after the last test.
    /// </summary>
    public class ProxiableTcpClientTests(Microsocks socks) : IClassFixture<Microsocks>
    {
        static readonly NetworkCredential Login = new("user", "secret");

        // A loopback listener that echoes what one client sends; Closed ends when that client closes.
        static (int Port, Task Closed) StartEcho()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The port is returned at once because the listener has already started, so a client
            // can connect before the accept runs. Closed completes only after that one client
            // closes its side and the copy loop ends.
            return (((IPEndPoint)listener.LocalEndpoint).Port, Task.Run(async () =>
            {
                using var peer = await listener.AcceptTcpClientAsync();
                await peer.GetStream().CopyToAsync(peer.GetStream());
                listener.Stop();
            }));
        }

        static void RoundTrip(ProxiableTcpClient client)
        {
            Assert.True(client.Connected);
            client.GetStream().Write("ping"u8);
            var reply = new byte[4];
            // ReadExactly waits for all four bytes, because TCP may deliver the echo in pieces.
            client.GetStream().ReadExactly(reply);
            Assert.Equal("ping"u8.ToArray(), reply);
        }

        [Fact]
        public void DirectConnect_RoundTripsWithSocketOptions()
        {
            using var client = new ProxiableTcpClient(new TcpClient());
            client.Connect("127.0.0.1", StartEcho().Port);
            client.NoDelay = true;
            client.LingerState = new LingerOption(true, 2);
            RoundTrip(client);
            Assert.True(client.Client.NoDelay);
            Assert.Equal(2, client.LingerState.LingerTime);
        }

        [Fact]
        public async Task CredentialsWithoutProxyAddress_ConnectDirectly()
        {
            // An empty proxy host means no proxy is used, even though credentials are given.
            using var client = new ProxiableTcpClient("", 0, Login);
            await client.ConnectAsync("127.0.0.1", StartEcho().Port);
            RoundTrip(client);
        }

        [Fact]
        public void ProxiedConnect_WithLogin_KeepsSocketOptionsSetBefore()
        {
            using var client = new ProxiableTcpClient("127.0.0.1", socks.LoginPort, Login);
            client.NoDelay = true;
            client.LingerState = new LingerOption(true, 3);
            // Until a proxied connect, there is no socket. The option getters report defaults,
            // while the values set above are kept to be applied later.
            Assert.Null(client.Client);
            Assert.False(client.Connected);
            Assert.Null(client.LingerState);
            Assert.False(client.NoDelay);
            client.Connect("127.0.0.1", StartEcho().Port);
            RoundTrip(client);
            Assert.True(client.NoDelay);
            Assert.Equal(3, client.LingerState.LingerTime);
        }

        [Fact]
        public async Task ProxiedConnectAsync_WithoutCredentials_ReachesHostName()
        {
            using var client = new ProxiableTcpClient("127.0.0.1", socks.OpenPort, null);
            await client.ConnectAsync("localhost", StartEcho().Port);
            RoundTrip(client);
        }

        [Theory]
        [InlineData("wrong", "authentication refused")]
        [InlineData(null, "greeting refused")]
        [InlineData("secret", "connect refused")]
        public void ProxyRefusal_ThrowsAtItsStep(string password, string step)
        {
            // Null credentials fail at the greeting to the login proxy. A wrong password fails at
            // authentication. The right password reaches the connect step, which is refused
            // because nothing listens on the fresh port.
            var credentials = password == null ? null : new NetworkCredential("user", password);
            using var client = new ProxiableTcpClient("127.0.0.1", socks.LoginPort, credentials);
            Assert.Contains(step, Assert.Throws<IOException>(() => client.Connect("127.0.0.1", Microsocks.FreePort())).Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task CloseOrDispose_EndsTheConnection(bool close)
        {
            var (port, closed) = StartEcho();
            var client = new ProxiableTcpClient("127.0.0.1", socks.LoginPort, Login);
            client.Connect("127.0.0.1", port);
            if (close)
                client.Close();
            else
                client.Dispose();
            // This only finishes if the echo peer sees end of stream. Otherwise WaitAsync throws
            // TimeoutException after five seconds.
            await closed.WaitAsync(TimeSpan.FromSeconds(5));
            // Disposing a second time, after Close or Dispose, must not throw.
            client.Dispose();
        }
    }
}
