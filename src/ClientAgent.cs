/*
 * Gives callers a handle that builds a new ConnectionAgent on each Init call and starts its
 * connect, forwards SendCmd to it, and on Fint disconnects, waits 100 ms and drops it.
 */
using System.Net.Sockets;
using System.Threading;
namespace ClientDll
{
    public delegate void RecvMsgCallback(int nType, string sNewMessage);
	public delegate void ConnectCallback(int  nConnectState);
    public class ClientAgent
    {
		/// <summary>
		/// Null before Init and after Fint, and SendCmd then returns -1.
		/// </summary>
		ConnectionAgent m_pConnectionAgent;	
		public long Init(string ServerIP,int nServerPort, int nFlag, RecvMsgCallback pRecvCb,ConnectCallback pConCb)
		{
			m_pConnectionAgent=new ConnectionAgent(pRecvCb,pConCb);
			return m_pConnectionAgent.ConnectImpl(ServerIP,nServerPort, nFlag);
		}
		public long SendCmd(int nType, string sMsg)
		{
			if (m_pConnectionAgent==null)
			{
				return -1;
			}
			return m_pConnectionAgent.SendContent(nType, sMsg);
		}
		public long Fint()
		{
			long lRet=0;
			if (m_pConnectionAgent!=null)
			{
				lRet=m_pConnectionAgent.DisConnectImpl();
				Thread.Sleep(100);
				m_pConnectionAgent=null;
			}
			return lRet;
		}
    }
}
