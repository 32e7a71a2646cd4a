/*
 * Wraps one TCP connection, opened either as a client by Connect or as a server by StartServer
 * followed by ServerAcceptTCPSocket. Once connected, it carries raw byte buffers through SendData,
 * ReceiveData and ClearSocketBuffer. The client, stream and listener fields are shared by all
 * methods: accepting a connection stops and drops the listener, and DisConnect or CloseSocket
 * release what is still held. Most methods return 0 on success and a negative code on failure,
 * printing caught exceptions. SocketMethodInvoke dispatches to these methods by an integer code
 * after checking the argument types.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace TransPortMethod
{
    class MySocket
    {
        TcpClient m_client;
        NetworkStream m_networkStream;   // 用于写入和读取数据的网络流
        /// <summary>
        /// Holds a listener only between StartServer and ServerAcceptTCPSocket, or until
        /// CloseSocket stops it.
        /// </summary>
        TcpListener m_listener;
        /// <summary>
        /// 构造函数
        /// </summary>
        public MySocket()
        {
        }

        /// <summary>
        /// 控制端口的初始化
        /// </summary>
        /// <returns>初始化结果，-1：失败。非-1：成功</returns>
        public int InitTransmit()
        {
            int ret = 0;
            return ret;
        }

        /// <summary>
        /// 服务器端启动监听
        /// </summary>
        /// <param name="Info"></param>
        /// <returns></returns>
        public int StartServer(object Info)
        {
            int ret = 0;
            try
            {
                // A non-IPEndPoint argument makes the cast throw, and null makes the TcpListener
                // constructor throw; both are caught and return -1.
                IPEndPoint pep = (IPEndPoint)Info;
                m_listener = new TcpListener(pep);
                m_listener.Start();
            }
            catch (Exception e)
            {
                // The listener may already exist when Start fails, for example when the port is in
                // use, so it is stopped and cleared here.
                if (null != m_listener)
                {
                    m_listener.Stop();
                    m_listener = null;
                }
                Console.WriteLine("StartServer: " + e.Message);
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <returns>0:成功, <0:失败</returns>
        public int CloseSocket()
        {
            // Each resource is released in its own try block, so a failure on one still releases
            // the others, and the method returns -1 if any of them failed. Unlike DisConnect, this
            // method also stops a pending listener.
            int ret = 0;
            try
            {
                if (m_networkStream != null)
                {
                    m_networkStream.Close();
                    m_networkStream = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("DisConnect: " + e.Message);
                ret = -1;
            }
            try
            {
                if (null != m_client)
                {
                    m_client.Close();
                    m_client = null;
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("DisConnect2: " + e.Message);
                ret = -1;
            }
            try
            {
                if (null != m_listener)
                {
                    m_listener.Stop();
                    m_listener = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("DisConnect2: " + e.Message);
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// 接受拦截
        /// </summary>
        /// <returns></returns>
        public int ServerAcceptTCPSocket()
        {
            int ret = 0;
            if (m_listener == null)
            {
                return -1;
            }
            // AcceptTcpClient blocks until a client connects. The listener is then stopped, so
            // this object serves one connection per StartServer call.
            m_client = m_listener.AcceptTcpClient();
            m_listener.Stop();
            m_listener = null;
            m_networkStream = m_client.GetStream();
            // Reads give up after 1000 ms, while -1 lets writes wait without limit.
            m_networkStream.ReadTimeout = 1000;
            m_networkStream.WriteTimeout = -1;
            return ret;
        }
        /// <summary>
        /// 获取客户端地址
        /// </summary>
        /// <returns></returns>
        public EndPoint GetClientIP()
        {
            if (m_client == null)
            {
                return null;
            }
            return m_client.Client.RemoteEndPoint;
        }
        /// <summary>
        /// 建立连接（传输层）
        /// </summary>
        /// <param name="Info">连接所需要的信息</param>
        /// <returns>0:连接成功; <0:连接失败</returns>
        public int Connect(object Info)
        {
            int ret = 0;
            try
            {
                // Connect blocks until the connection succeeds or throws. On failure the stream is
                // cleared, so SendData returns -2 afterwards.
                IPEndPoint pep = (IPEndPoint)Info;
                m_client = new TcpClient();
                m_client.Connect(pep);
                m_networkStream = m_client.GetStream();
                m_networkStream.ReadTimeout = 1000;
                m_networkStream.WriteTimeout = -1;
            }
            catch (Exception e)
            {
                m_networkStream = null;
                Console.WriteLine("Connect: " + e.Message);
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        /// <returns>0:成功, <0:失败</returns>
        public int DisConnect()
        {
            // Releases the stream and client but leaves any listener running, unlike CloseSocket.
            int ret = 0;
            try
            {
                if (m_networkStream != null)
                {
                    m_networkStream.Close();
                    m_networkStream = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("DisConnect: " + e.Message);
                ret = -1;
            }
            try
            {
                if (null != m_client)
                {
                    m_client.Close();
                    m_client = null;
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("DisConnect2: " + e.Message);
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// 向读卡器发送APDU请求数据
        /// </summary>
        /// <param name="SendBuf">待发送数据缓冲区</param>
        /// <returns>0:成功, <0:失败</returns>
        public int SendData(byte[] SendBuf, int startIndex, int nLen)
        {
            int ret = 0;
            // -2 marks "no connection", which is distinct from the -1 returned when the write
            // itself fails.
            if (m_networkStream == null)
            {
                return -2;
            }
            try
            {
                m_networkStream.Write(SendBuf, startIndex, nLen);
            }
            catch (Exception e)
            {
                Console.WriteLine("SendData: " + e.Message);
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// 接收读卡器返回的响应数据
        /// </summary>
        /// <returns>大于等于0:实际接收数据长度;小于0:表示失败</returns>
        public Int32 ReceiveData(byte[] src,int sOff,int maxSize)
        {
            // Returns -1 at once when nothing has arrived, instead of waiting for ReadTimeout. The
            // read is capped at the bytes already available, so maxSize 256 with 40 bytes waiting
            // reads at most 40. A connection must already be open.
            if (m_networkStream.DataAvailable)
            {
                if (m_client.Available < maxSize)
                {
                    maxSize = m_client.Available;
                }
                return m_networkStream.Read(src, sOff, maxSize);
            }
            return -1;
        }
        /// <summary>
        /// 设置接收READ和发送WRITE 超时时间
        /// </summary>
        /// <param name="timeOut">时间值，对应时间纳秒(ns)</param>
        /// <param name="isRecv">是否是接收超时，否为发送超时 . 默认为接收超时</param>
        /// <returns></returns>
        public int SetTimeOut(int timeOut, bool isRecv)
        {
            return 0;
        }

        /// <summary>
        /// 清正socket缓冲区
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public int ClearSocketBuffer(Byte[] src,int sOff,int[] sLen)
        {
            int len = 0;
            int readOffSet = 0;
            try
            {
                // Reads until nothing more is waiting, each time appending at the advanced offset;
                // src must have room for everything pending.
                while (m_client.Available > 0)
                {
                    len = m_networkStream.Read(src, sOff, m_client.Available);
                    sOff += len;
                }
                // The return value is the offset after the last byte read, not the number of bytes
                // read: starting at 10 with 30 bytes pending returns 40. On an exception it
                // returns -1.
                readOffSet = sOff;
            }
            catch (Exception e)
            {
                Console.WriteLine("ClearSocketBuffer: " + e.Message);
                readOffSet = -1;
            }

            return readOffSet;
        }
        /// <summary>
        /// 调用方法
        /// </summary>
        /// <param name="mmiType">从枚举MyMethodItemType获得</param>
        /// <param name="param1">把指定的参数传递给方法</param>
        /// <param name="param2">把指定的参数传递给方法</param>
        /// <param name="param3">把指定的参数传递给方法</param>
        /// <returns>返回所调用方法的返回值，返回-4：参数不合法或该方法不存在</returns>
        public int SocketMethodInvoke(int mmiType, Object param1, Object param2, Object param3)
        {
            // -4 is returned for an unknown code or for arguments of the wrong types; the int
            // checks accept only boxed Int32 values.
            int numStatus = -4;

            switch (mmiType)
            {
                case (int)MyMethodItemType.CLA_METHOD_RECIVE_DATA:
                    if (param1 is Byte[] && param2 is int && param3 is int)
                    {
                        numStatus = ReceiveData((Byte[])param1, (Int32)param2, (Int32)param3);
                    }
                    break;
                case (int)MyMethodItemType.CLA_METHOD_SEND_DATA:
                    if (param1 is Byte[] && param2 is int && param3 is int)
                    {
                        numStatus = SendData((Byte[])param1, (Int32)param2, (Int32)param3);
                    }
                    break;
                case (int)MyMethodItemType.CLA_METHOD_CLEAR_SOCKET_BUF:
                    // The buffer-clearing call also requires a non-empty int array as its third
                    // argument.
                    if (param1 is Byte[] && param2 is int && param3 is int[] && ((int[])param3).Length > 0)
                    {
                        numStatus = ClearSocketBuffer((Byte[])param1, (Int32)param2, (int[])param3);
                    }
                    break;
                case (int)MyMethodItemType.CLA_METHOD_CLOSE_SOCKET:
                    // The close code maps to DisConnect, so a pending listener is not stopped by
                    // this path.
                    numStatus = DisConnect();
                    break;
            }
            return numStatus;
        }

    }
}
