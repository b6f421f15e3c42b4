/*
 * Keeps one TCP client socket: it connects asynchronously, sends a two-byte handshake of 0 and the
 * flag, then reads in a loop, passing each read's first byte as the type and the rest as UTF-8
 * text to the receive callback. Outgoing messages are a type byte, a flag byte, then UTF-8
 * content. A one-second timer acts every tenth tick, sending a keep-alive when connected and
 * otherwise reconnecting with the stored address, port and flag. The connect callback gets 1 on
 * connect and 0 on failure or close.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;
namespace ClientDll
{
	class ConnectionAgent
	{
		Socket m_sock;
		string m_ServerIP;
		int m_nServerPort;
		int m_Flag;
		RecvMsgCallback m_RecvCb;
		ConnectCallback m_pConCb;
		public bool isConnected()
		{
			if (m_sock!=null&&m_sock.Connected==true)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		public ConnectionAgent(RecvMsgCallback RecvCb,ConnectCallback pConCb)
		{
			m_RecvCb=RecvCb;
			m_pConCb=pConCb;

			statusChecker = new StatusChecker(10);
			timerDelegate = new TimerCallback(statusChecker.CheckStatus);
			stateTimer    = new Timer(timerDelegate, this, 1000, 1000);

		}
		public void OnConnect(IAsyncResult ar)
		{
			Socket sock =(Socket)ar.AsyncState;
			try
			{
				if (sock.Connected)
				{
					byte[] BodyBuff=new byte[2];
					BodyBuff[0]=0;
					// The cast keeps the low eight bits, so flag 300 is sent as 44.
					BodyBuff[1]=(byte)this.m_Flag;
					sock.Send(BodyBuff);
					// State 1 is reported before the first receive is queued.
					m_pConCb(1);
					SetupRecieveCallback(sock);
					return;
				}
			}
			catch
			{
				sock.Close();
			}
			m_pConCb(0);
		}
		public void SetupRecieveCallback(Socket sock)
		{
			try
			{
				// One 256-byte buffer serves every read, so each read holds at most 255 content
				// bytes after the type byte.
				System.Array.Clear(m_byBuff, 0, m_byBuff.Length);
				sock.BeginReceive(m_byBuff, 0,  m_byBuff.Length, SocketFlags.None,OnRecievedData,sock);
			}
			catch
			{

				if (m_sock!=null&&m_sock.Connected)
				{
					m_sock.Close();
					m_pConCb(0);
				}
			}
		}
		byte[] m_byBuff = new byte[256];
		public void OnRecievedData(IAsyncResult ar)
		{
			Socket sock=(Socket)ar.AsyncState;
			bool bReset=false;
			try
			{
				int nEnd = sock.EndReceive(ar);
				if (nEnd>0)
				{
					int nType=m_byBuff[0];
					// For example, a read of the 3 bytes 3, 'h', 'i' gives type 3 and the text
					// "hi".
					string szData=Encoding.UTF8.GetString(m_byBuff, 1, nEnd - 1);
					m_RecvCb(nType, szData);
					// The next read is queued only after the receive callback returns.
					SetupRecieveCallback(sock);
					return;
				}
				else  //Client disconnected
				{
					Console.WriteLine("Client {0}, disconnected", sock.RemoteEndPoint);
				}
			}
			catch (SocketException e)
			{
				bReset=e.SocketErrorCode==SocketError.ConnectionReset;
			}
			catch
			{
			}
			// The close and the state 0 report happen only while m_sock still reports connected, or
			// when the peer reset the link, which already marks it not connected.
			if (m_sock!=null&&(m_sock.Connected||bReset))
			{
				m_sock.Close();
				m_pConCb(0);
			}
		}
		/*MsgFormat; Type[byte]+Flag[byte]+Content;*/
	    public long SendContent(int nType, string sMessage)
		{
			try
			{
				{
					if (m_sock!=null &&m_sock.Connected)
					{
						byte[] ContentBuff;
						if (sMessage!=null)
						{
							byte[] byMsg=Encoding.UTF8.GetBytes(sMessage);
							// For example, type 5 with message "ok" gives the 4 bytes 5, flag,
							// 'o', 'k'.
							ContentBuff=new byte[byMsg.Length+2];
							System.Array.Copy(byMsg, 0, ContentBuff, 2, byMsg.Length);
							ContentBuff[0]=(byte)nType;
							ContentBuff[1]=(byte)m_Flag;
						}
						else
						{
							// A null message sends the two-byte 0, flag keep-alive frame and
							// ignores nType.
							ContentBuff=new byte[2];
							ContentBuff[0]=0;
							ContentBuff[1]=(byte)m_Flag;
						}

						m_sock.Send(ContentBuff);
						
						return 1;
					}
				}
			}
			catch
			{
				if (m_sock!=null&&m_sock.Connected)
				{
					m_sock.Close();
					m_pConCb(0);
				}
			}
			return -1;
		}
		public long ReConnectImpl()
		{
			return ConnectImpl(m_ServerIP, m_nServerPort, m_Flag);
		}
		public long ConnectImpl(string ServerIP,int nServerPort, int nFlag)
		{
				try
				{
					m_ServerIP=ServerIP;
					m_nServerPort=nServerPort;
					m_Flag=nFlag;
					if (m_sock!=null)
					{
						m_sock.Close();
						Thread.Sleep(50);
					}
					m_sock=new Socket(AddressFamily.InterNetwork, SocketType.Stream,ProtocolType.Tcp);
					IPEndPoint ipAdr=new IPEndPoint(IPAddress.Parse(ServerIP), nServerPort);
					m_sock.Blocking=false;//异步非阻塞连接
					// Returns 1 once the connect is started, and OnConnect receives the outcome;
					// any throw above, such as an unparsable address, yields -1.
					m_sock.BeginConnect(ipAdr, OnConnect, m_sock);
					return 1;
				}
				catch
				{
				}
			return -1;

		}
		public long DisConnectImpl()
		{
			try
			{
				{
					if (m_sock!=null&&m_sock.Connected)
					{
						// A connected socket is closed but kept, returning 1; otherwise the socket
						// is dropped and -1 is returned, and the timer stops either way.
						m_sock.Close();
						if (stateTimer != null)
						{
							stateTimer.Dispose();
							stateTimer = null;
						}
						return 1;
					}
					else
					{
						m_sock?.Close();
						m_sock = null; 
					}
				}
			}
			catch
			{
			}
			if (stateTimer != null)
			{
				stateTimer.Dispose();
				stateTimer = null; 
			}
		   return -1;

		}
		internal class StatusChecker
		{
			int invokeCount;
			int  maxCount;

			public StatusChecker(int count)
			{
				invokeCount  = 0; 
				maxCount = count;
			}
			public void CheckStatus(Object stateInfo)
			{
				ConnectionAgent pConn=(ConnectionAgent)stateInfo;
				invokeCount++;
				// With the constructor's count of 10 and the timer's one-second period, this runs
				// about every ten seconds.
				if (invokeCount == maxCount)
				{
					
					if (pConn.isConnected())
					{
						pConn.SendContent(0, null);
					}
					else
					{
						pConn.ReConnectImpl();

					}				
					invokeCount  = 0; 
				}
			}
		}

		Timer stateTimer;
		TimerCallback timerDelegate;
		StatusChecker statusChecker;
		
    }
}
