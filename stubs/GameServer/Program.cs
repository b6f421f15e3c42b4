// Stand-in for the game server, which is not part of this project. It listens on 127.0.0.1 at
// the port given, takes clients one after another, prints each message it reads (type, flag,
// UTF-8 text) and answers a message whose type is not 0 with the same type byte and text.
// No game logic.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("listening on {0}", listener.LocalEndpoint);
byte[] buf = new byte[257];
while (true)
{
	using Socket client = listener.AcceptSocket();
	Console.WriteLine("client {0} connected", client.RemoteEndPoint);
	try
	{
		int n;
		// Like the client, each completed read is taken as one message.
		while ((n = client.Receive(buf)) > 0)
		{
			Console.WriteLine("type {0} flag {1}: {2}", buf[0], buf[1],
				Encoding.UTF8.GetString(buf, 2, Math.Max(n - 2, 0)));
			if (buf[0] != 0)
			{
				buf[1] = buf[0]; // the answer is the type byte followed by the text
				client.Send(buf, 1, n - 1, SocketFlags.None);
			}
		}
	}
	catch (SocketException)
	{
	}
	Console.WriteLine("client disconnected");
}
