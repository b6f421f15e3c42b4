/*
 * Tests ClientAgent from the caller's side against a TcpListener on a port the OS picks. Each test
 * connects through Connect, which checks the two opening bytes (0, then the flag 7). The test then
 * works the server socket, and waits on the state and message callbacks through Next. The shared
 * agent is ended with Fint in Dispose, and tests that need a second agent make and end their own.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
namespace ClientDll.Tests
{
	// Drives ClientAgent as a caller does, against a listener on a free loopback port.
	public class ClientAgentTests : IDisposable
	{
		readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
		readonly ClientAgent m_agent = new ClientAgent();
		/// <summary>
		/// The callbacks fill these collections, and Next waits up to 5 s on them.
		/// </summary>
		readonly BlockingCollection<int> m_states = new BlockingCollection<int>();
		readonly BlockingCollection<(int, string)> m_msgs = new BlockingCollection<(int, string)>();
		int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;
		public ClientAgentTests() { m_listener.Start(); }
		/// <summary>
		/// Fint runs first, so the agent ends before the listener stops.
		/// </summary>
		public void Dispose() { m_agent.Fint(); m_listener.Stop(); }

		long Init(ClientAgent agent, int port) =>
			agent.Init("127.0.0.1", port, 7, (t, s) => m_msgs.Add((t, s)), m_states.Add);
		Socket Accept(int ms)
		{
			var accept = m_listener.AcceptSocketAsync();
			// Gives null if no client connects within ms.
			return accept.Wait(ms) ? accept.Result : null;
		}
		// Connects the agent, checks the opening bytes 0 and the flag, and returns the server side.
		Socket Connect(ClientAgent agent)
		{
			Assert.Equal(1, Init(agent, Port));
			Socket server = Accept(5000);
			Assert.Equal(new byte[] { 0, 7 }, Read(server, 2));
			Assert.Equal(1, Next(m_states));
			return server;
		}
		static byte[] Read(Socket s, int n)
		{
			s.ReceiveTimeout = 12000;
			byte[] buf = new byte[n];
			int got = 0, r;
			while (got < n && (r = s.Receive(buf, got, n - got, SocketFlags.None)) > 0) got += r;
			// Returns fewer than n bytes if the peer closes first, and a receive timeout throws
			// instead.
			return buf[..got];
		}
		// .NET on Linux closes a socket with a receive pending by a reset, so either ends the link.
		static bool Ended(Socket s)
		{
			try { return Read(s, 1).Length == 0; }
			catch (SocketException e) { return e.SocketErrorCode == SocketError.ConnectionReset; }
		}
		static T Next<T>(BlockingCollection<T> c)
		{
			Assert.True(c.TryTake(out T v, 5000), "no callback");
			return v;
		}

		[Fact]
		public void Connect_OpensWithFlagAndReportsState()
		{
			using Socket server = Connect(m_agent);
			var bad = new ClientAgent();
			// An address that does not parse gives -1 from Init.
			Assert.Equal(-1, bad.Init("not an ip", Port, 7, null, null));
			bad.Fint();
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Nothing listens on this port, yet Init still returns 1, and the refused connect
			// shows only as state 0.
			int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var refused = new ClientAgent();
			Assert.Equal(1, Init(refused, closedPort));
			Assert.Equal(0, Next(m_states));
			refused.Fint();
		}

		[Fact]
		public void SendCmd_WritesTypeFlagAndUtf8()
		{
			using Socket server = Connect(m_agent);
			byte[] text = Encoding.UTF8.GetBytes("héllo");
			Assert.Equal(1, m_agent.SendCmd(300, "héllo"));
			// Type 300 goes out as byte 44 (300 mod 256), then flag 7 and the UTF-8 text, where é
			// takes two bytes.
			Assert.Equal(new byte[] { 44, 7 }.Concat(text), Read(server, text.Length + 2));
			server.Close();
			Assert.Equal(0, Next(m_states));
			Assert.Equal(-1, m_agent.SendCmd(1, "x"));
		}

		[Fact]
		public void ServerMessages_ReachRecvCallback()
		{
			using Socket server = Connect(m_agent);
			// A server message is the type byte and the text with no flag, so the callback gets
			// (5, "señal").
			server.Send(new byte[] { 5 }.Concat(Encoding.UTF8.GetBytes("señal")).ToArray());
			Assert.Equal((5, "señal"), Next(m_msgs));
			server.Close();
			Assert.Equal(0, Next(m_states));
			var other = new ClientAgent();
			using Socket reset = Connect(other);
			// Checks that a reset, not just a close, also reports state 0.
			reset.LingerState = new LingerOption(true, 0); // the close resets the link
			reset.Close();
			Assert.Equal(0, Next(m_states));
			other.Fint();
		}

		[Fact]
		public void KeepAlive_HeartbeatsWhileConnectedAndReconnectsAfterDrop()
		{
			using Socket server = Connect(m_agent);
			// A second 0, 7 within the 12 s receive timeout is the heartbeat.
			Assert.Equal(new byte[] { 0, 7 }, Read(server, 2));
			server.Close();
			Assert.Equal(0, Next(m_states));
			using Socket again = Accept(12000);
			Assert.NotNull(again);
			Assert.Equal(new byte[] { 0, 7 }, Read(again, 2));
			Assert.Equal(1, Next(m_states));
		}

		[Fact]
		public void Fint_ClosesLinkAndStopsTimer()
		{
			// An agent never given Init returns 0 from Fint.
			Assert.Equal(0, m_agent.Fint());
			using Socket live = Connect(m_agent);
			var dropped = new ClientAgent();
			using Socket gone = Connect(dropped);
			gone.Close();
			Assert.Equal(0, Next(m_states));
			Assert.Equal(1, m_agent.Fint());
			Assert.Equal(-1, m_agent.SendCmd(1, "x"));
			Assert.True(Ended(live));
			// Fint returns 1 for a live link but -1 once the link has dropped.
			Assert.Equal(-1, dropped.Fint());
			// After Fint no reconnect arrives within 12 s.
			Assert.Null(Accept(12000));
		}
	}
}
