// Stand-in for the ProxyLib library, which no registry here serves: only the members that
// ProxiableTcpClient calls, with a working SOCKS5 client (RFC 1928, RFC 1929) behind them.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ProxyLib.Proxy
{
    public enum ProxyType
    {
        Socks5
    }

    public interface IProxyClient
    {
        TcpClient CreateConnection(string destinationHost, int destinationPort);
    }

    public class ProxyClientFactory
    {
        public IProxyClient CreateProxyClient(ProxyType type, string proxyHost, int proxyPort,
            string proxyUsername, string proxyPassword)
        {
            // The type argument is ignored, so this stub always returns a SOCKS5 client, whereas
            // the library's factory builds the client that matches the requested proxy type.
            return new Socks5ProxyClient(proxyHost, proxyPort, proxyUsername, proxyPassword);
        }
    }

    class Socks5ProxyClient(string proxyHost, int proxyPort, string proxyUsername, string proxyPassword)
        : IProxyClient
    {
        public TcpClient CreateConnection(string destinationHost, int destinationPort)
        {
            var client = new TcpClient();
            try
            {
                client.Connect(proxyHost, proxyPort);
                NetworkStream stream = client.GetStream();
                bool login = !string.IsNullOrEmpty(proxyUsername);

                // Greeting: version 5, the methods offered: none (0) and, with a user name, login (2).
                byte[] reply = Exchange(stream, login ? [5, 2, 0, 2] : [5, 1, 0], 2, "greeting");
                if (reply[0] != 5 || (reply[1] != 0 && !(login && reply[1] == 2)))
                    throw new IOException("SOCKS5 greeting refused: method " + reply[1]);

                if (reply[1] == 2)
                {
                    byte[] user = Encoding.UTF8.GetBytes(proxyUsername);
                    byte[] password = Encoding.UTF8.GetBytes(proxyPassword);
                    reply = Exchange(stream, [1, (byte)user.Length, .. user, (byte)password.Length, .. password],
                        2, "authentication");
                    if (reply[1] != 0)
                        throw new IOException("SOCKS5 authentication refused: status " + reply[1]);
                }

                // CONNECT: the target as an IPv4 (1), domain name (3) or IPv6 (4) address, then the port.
                byte[] name = Encoding.ASCII.GetBytes(destinationHost);
                byte[] target = IPAddress.TryParse(destinationHost, out IPAddress ip)
                    ? [ip.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4, .. ip.GetAddressBytes()]
                    : [3, (byte)name.Length, .. name];
                reply = Exchange(stream, [5, 1, 0, .. target, (byte)(destinationPort >> 8), (byte)destinationPort],
                    5, "connect");
                if (reply[0] != 5 || reply[1] != 0)
                    throw new IOException("SOCKS5 connect refused: reply " + reply[1]);

                // The rest of the bound address (reply[4] is a domain name's length), then the port.
                Exchange(stream, [], (reply[3] == 1 ? 3 : reply[3] == 4 ? 15 : reply[4]) + 2, "connect");
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        static byte[] Exchange(NetworkStream stream, byte[] request, int replyLength, string step)
        {
            stream.Write(request);
            var reply = new byte[replyLength];
            if (stream.ReadAtLeast(reply, replyLength, false) < replyLength)
                throw new IOException("SOCKS5 " + step + ": the proxy closed the connection");
            return reply;
        }
    }
}
