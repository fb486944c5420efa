/*
 * Wraps a TCP connection that is made either directly or through a SOCKS5 proxy, behind a
 * TcpClient-like surface. The proxy constructor only records proxy settings and creates no socket
 * until Connect or ConnectAsync builds one through the proxy library. The socket constructor, and
 * an empty proxy address, use a plain TcpClient instead. Socket options set before a proxied
 * connect are held in pending fields and copied onto the new client once it exists, and the status
 * tells the getters whether a client exists yet.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ProxyLib.Proxy;
using System.Threading.Tasks;

namespace ConveyorTunnel.Data
{
    public class ProxiableTcpClient : IDisposable
    {
        /// <summary>
        /// Direct means wrappedClient was supplied or created up front; the two proxied states mark
        /// whether CreateProxyClient has run yet.
        /// </summary>
        enum WrappedClientStatus
        {
            Direct,
            ProxiedUnconnected,
            ProxiedConnected
        }

        public ProxiableTcpClient(TcpClient tcpClient)
        {
            wrappedClient = tcpClient;
            clientStatus = WrappedClientStatus.Direct;
        }

        /// <summary>
        /// A null or empty proxyAddress yields a direct client and the credentials are ignored; if
        /// no credential is found, user name and password stay empty strings.
        /// </summary>
        public ProxiableTcpClient(string proxyAddress, int proxyPort, ICredentials credentials)
        {
            string proxyUser = "";
            string proxyPwd = "";

            if (credentials != null && !string.IsNullOrEmpty(proxyAddress))
            {
                // The credential lookup uses the "Basic" scheme against the proxy address.
                var cred = credentials.GetCredential(new UriBuilder(proxyAddress).Uri, "Basic");

                if (cred != null)
                {
                    proxyUser = cred.UserName;
                    proxyPwd = cred.Password;
                }
            }

            if (!string.IsNullOrEmpty(proxyAddress))
            {
                // No TcpClient is created here, so wrappedClient stays null until
                // CreateProxyClient runs.
                clientStatus = WrappedClientStatus.ProxiedUnconnected;
                this.proxyAddress = proxyAddress;
                this.proxyPort = proxyPort;
                this.proxyUsername = proxyUser;
                this.proxyPassword = proxyPwd;
            }
            else
            {
                clientStatus = WrappedClientStatus.Direct;
                wrappedClient = new TcpClient();
            }
        }

        private TcpClient wrappedClient;
        private bool disposedValue;
        private WrappedClientStatus clientStatus;
        private string proxyAddress;
        private int proxyPort;
        private string proxyUsername;
        private string proxyPassword;
        /// <summary>
        /// These hold socket options set while wrappedClient is null; pendingNoDelay defaults to
        /// false, so a proxied client ends up with NoDelay false unless it was set.
        /// </summary>
        private bool pendingNoDelay;
        private LingerOption pendingLingerState;

        /// <summary>
        /// Opens a connection to the target through the stored proxy settings and makes it the
        /// wrapped client; calling it again replaces the earlier connection.
        /// </summary>
        public void CreateProxyClient(string targetHost, int targetPort)
        {
            ProxyClientFactory factory = new ProxyClientFactory();
            IProxyClient proxyClient = factory.CreateProxyClient(
                ProxyType.Socks5,
                proxyAddress,
                proxyPort,
                proxyUsername,
                proxyPassword);
            // Any earlier wrappedClient is disposed; this always uses SOCKS5.
            wrappedClient?.Dispose();
            wrappedClient = proxyClient.CreateConnection(targetHost, targetPort);
            // NoDelay is applied every time, while linger keeps the library's own setting when
            // none was given.
            wrappedClient.NoDelay = pendingNoDelay;
            if (pendingLingerState != null)
                wrappedClient.LingerState = pendingLingerState;
            clientStatus = WrappedClientStatus.ProxiedConnected;
        }

        /// <summary>
        /// For proxied clients the connect runs synchronously inside CreateProxyClient and an
        /// already completed task is returned, so its exceptions are thrown here rather than
        /// through the task.
        /// </summary>
        public Task ConnectAsync(string host, int port)
        {
            if (clientStatus != WrappedClientStatus.Direct)
            {
                CreateProxyClient(host, port);
                return Task.CompletedTask;
            }
            else
                return wrappedClient?.ConnectAsync(host, port);
        }

        public Socket Client
        {
            get
            {
                // Before a proxied connect there is no socket to return.
                if (clientStatus == WrappedClientStatus.ProxiedUnconnected)
                    return null;

                return wrappedClient.Client;
            }
        }
        
        public bool Connected
        {
            get
            {
                if (clientStatus == WrappedClientStatus.ProxiedUnconnected)
                    return false;

                return wrappedClient.Connected;
            }
        }

        public LingerOption LingerState
        {
            get
            {
                if (clientStatus == WrappedClientStatus.ProxiedUnconnected)
                    return null;

                return wrappedClient.LingerState;
            }
            // This tests wrappedClient rather than the status. For example, new LingerOption(true,
            // 5) set before a proxied Connect is stored, then copied onto the client after the
            // connection is made.
            set
            {
                // Before a proxied connect, wrappedClient is null and the value is kept until
                // CreateProxyClient applies it.
                if(wrappedClient != null)
                    wrappedClient.LingerState = value;
                else
                    pendingLingerState = value;
            }
        }

        public bool NoDelay
        {
            get
            {
                if (clientStatus == WrappedClientStatus.ProxiedUnconnected)
                    return false;

                return wrappedClient.NoDelay;
            }
            // As with LingerState, a value set before a proxied connect waits in pendingNoDelay.
            set
            {
                if (wrappedClient != null)
                    wrappedClient.NoDelay = value;
                else
                    pendingNoDelay = value;
            }
        }

        /// <summary>
        /// Before a proxied connect there is no client, so nothing is closed.
        /// </summary>
        public void Close()
        {
            wrappedClient?.Close();
        }

        public virtual NetworkStream GetStream()
        {
            return wrappedClient?.GetStream();
        }

        /// <summary>
        /// Follows the same direct-or-proxy split as ConnectAsync, but the direct path blocks.
        /// </summary>
        public void Connect(string targetHost, int targetServicePort)
        {
            if(clientStatus == WrappedClientStatus.Direct)
                wrappedClient.Connect(targetHost, targetServicePort);
            else
            {
                CreateProxyClient(targetHost, targetServicePort);
                clientStatus = WrappedClientStatus.ProxiedConnected;
            }
        }

        /// <summary>
        /// disposedValue makes repeated calls do nothing; only the wrapped client is released, and
        /// only on the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    wrappedClient?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
