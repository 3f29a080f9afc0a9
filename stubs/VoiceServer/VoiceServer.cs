// Stand-in for the voice server: listens on 127.0.0.1 (port 64738, or the one given) and holds each
// connection open.
using System.Net;
using System.Net.Sockets;

TcpListener listener = new(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 64738);
listener.Start();
List<TcpClient> held = [];
while (true) held.Add(listener.AcceptTcpClient());
