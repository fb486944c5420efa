// Sends standard input to HOST:PORT, directly or through a SOCKS5 proxy, then prints what comes back
// until the server closes the connection.
using System;
using System.Net;
using ConveyorTunnel.Data;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example HOST PORT [PROXYHOST PROXYPORT [USER PASSWORD]]");
    return 2;
}

using var client = new ProxiableTcpClient(
    args.Length > 2 ? args[2] : "",
    args.Length > 3 ? int.Parse(args[3]) : 0,
    args.Length > 5 ? new NetworkCredential(args[4], args[5]) : null);
client.Connect(args[0], int.Parse(args[1]));
var stream = client.GetStream();
Console.OpenStandardInput().CopyTo(stream);
stream.CopyTo(Console.OpenStandardOutput());
return 0;
