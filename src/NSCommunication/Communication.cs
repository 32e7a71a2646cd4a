/*
 * Sends and receives length-framed packets over a socket reached only through the delegate given
 * to InitCommunication. Each packet is a two-byte big-endian length followed by the payload.
 * CommSend puts that header in front of the converted text, and CommRecv reads raw bytes into a
 * ring buffer, strips the header and returns one payload per successful call. The ring's read
 * position, write position, buffered count and pending packet length are kept between calls, so
 * bytes of a following packet stay buffered for the next CommRecv. SetTimeOut changes the wait
 * limit, or with 0 interrupts a waiting CommRecv through a shared flag, and ClearSocketBuffer
 * resets the ring.
 */
using System;
using System.Text;
using MyUtil;

namespace NSCommunication
{
    public class Communication
    {
        /// <summary>
        /// States of m_flagTimeOut: INVALID means no interrupt, TIMEOUT means SetTimeOut(0) asked
        /// for one, and WAITING means CommRecv has consumed it; the next CommRecv loop pass returns
        /// the flag to INVALID.
        /// </summary>
        private const int TIMEOUT_INVALID = 0;
        private const int TIMEOUT_TIMEOUT = 1;
        private const int TIMEOUT_WAITING = 2;

        //protocol max size
        public const int SIZE_PROTOCOL = 65535;

        //data buffer size
        private const int SIZE_DATABUF = SIZE_PROTOCOL + 2;

        //socket method invoke function
        private CommNameSpace.Func_ModuleDMethodInvoke m_funcSocketMI;

        //buffer for receive
        private byte[] m_recvBuf = null;

        //buffer for send
        private byte[] m_sendBuf = null;

        //current recvBuf position
        private int m_recvOff = 0;

        //current recvBuf from posProc begin
        private int m_posProc = 0;

        //current receive buffer length
        private int m_recvLen = 0;

        //package recv length 
        private int m_pkgLen = 0;

        //time out time 
        private int m_timeOut = 1000;

        //time out flag 
        private volatile int m_flagTimeOut = 0;

        //waiting flag 
        public bool WaitingTimeOut 
        {
             get 
             {
                 // True from an interrupt request until a later CommRecv pass clears the WAITING
                 // state; SetTimeOut(0) fails during that span.
                 return m_flagTimeOut != TIMEOUT_INVALID; 
             }
        }
        
        //constructor
        public Communication()
        {
            // Each buffer holds the largest payload a two-byte length can state, 65535, plus the 2
            // header bytes.
            m_recvBuf = new byte[SIZE_DATABUF];
            m_sendBuf = new byte[SIZE_DATABUF];
        }

        //init communication
        public int InitCommunication(CommNameSpace.Func_ModuleDMethodInvoke funcSocketMI)
        {
            // Until this runs the delegate is null, and CommSend returns RET_ERR_UNINITED.
            m_funcSocketMI = funcSocketMI;
            return 0;
        }

        //socket method invoke
        private int SocketMethodInvoke(int mmiType, object param1, object param2)
        {
            return m_funcSocketMI(mmiType, param1, param2, null);
        }

        //socket method invoke
        private int SocketMethodInvoke(int mmiType, object param1, object param2, object param3)
        {
            return m_funcSocketMI(mmiType, param1, param2, param3);
        }

        //set timeout
        public int SetTimeOut(int timeOut)
        {
            // A timeout of 0 does not set a duration; it asks a running CommRecv to stop with
            // RET_ERR_TIME_OUT.
            // It fails if an interrupt is already in progress.
            if (timeOut == 0)// interrupt the waiting receive
            {
                if (m_flagTimeOut != TIMEOUT_INVALID)
                {
                    return -1;
                }
                m_flagTimeOut = TIMEOUT_TIMEOUT;
            }
            else
            {
                // Any non-zero value becomes the limit that CommRecv counts down, by 50 per empty
                // poll and by 1000 per other pass; -1 means no limit.
                m_timeOut = timeOut;
            }
            return 0;
        }

        //timeout if buffer is not empty
        public bool IsSocketBufferNotEmpty()
        {
            // A header already read while its body is still incomplete counts as non-empty even
            // when m_recvLen is 0.
            if (m_recvLen != 0 || m_pkgLen != 0)
            {
                return true;
            }
            return false;
        }

        //clear socket buffer
        public int ClearSocketBuffer(bool isForced)
        {
            // Without isForced, any buffered data makes this fail with -1 and leaves the state
            // unchanged; CommRecv calls it unforced only after the last buffered byte is consumed.
            if ((m_recvLen != 0 )|| (m_pkgLen != 0) )
            {
                if( !isForced )
                {
                    return -1;
                }
            }

            if (isForced)
            {
                if ((m_recvLen != 0) || (m_pkgLen != 0))
                {
                    // The socket is cleared only when bytes are buffered and a forced clear was
                    // asked for.
                    SocketMethodInvoke(CommNameSpace.CommMacro.MMIT_CLEAR_BUFFER, null, null, null);
                }
            }            

            // Resetting all four positions restarts the ring at index 0.
            m_recvLen = 0;
            m_recvOff = 0;
            m_posProc = 0;
            m_pkgLen = 0;

            return 0;
        }
        
        //send data
        //src: send data
        //return: success return sent length, else return minus
        public int CommSend(string src)
        {
            // The text holds two characters per byte, so half its length is the payload size
            // checked against the two-byte length limit.
            int sendLen = src.Length / 2;
            if (sendLen > SIZE_PROTOCOL)
            {
                return CommNameSpace.CommMacro.RET_ERR_BUF_OVERFLOW;
            }

            if (m_funcSocketMI == null)
            {
                return CommNameSpace.CommMacro.RET_ERR_UNINITED;
            }

            if (sendLen > m_sendBuf.Length)
            {
                m_sendBuf = new byte[sendLen + 10000];
            }

            //convert to bytes
            sendLen = ProcCharacter.ToBytes(src, m_sendBuf, 2);
            if (sendLen < 0)
            {
                return CommNameSpace.CommMacro.RET_ERR_BUF_FORMAT;
            }

            //add protocol head and length
            m_sendBuf[0] = (byte)((sendLen >> 8) & 0xFF);
            m_sendBuf[1] = (byte)((sendLen) & 0xFF);
            sendLen += 2;

            return SocketMethodInvoke(CommNameSpace.CommMacro.MMIT_SEND_DATA, m_sendBuf, 0, sendLen);
        }

        //send data
        //src: send data
        //return: success return sent length, else return minus
        private int CommSend(byte []src, int sOff, int sLen)
        {   
            // Sends the bytes as they are, with no length header added.
            return SocketMethodInvoke(CommNameSpace.CommMacro.MMIT_SEND_DATA, src, sOff, sLen);
        }

        //recv data
        //strBuilder subitem is string type, contain entire protocol
        //return: success return recv length, else return minus
        public int CommRecv(StringBuilder strBuilder)
        {
            // to receive buffer
            int ret = 0;
            int recvLen = 0;
            int len = 0;
            // With -1 the local counter is set to 1 and never decreased, because both decrements
            // check for -1. Otherwise, for example, the default 1000 allows 20 empty 50 ms polls
            // before RET_ERR_TIME_OUT.
            int timeOut = ( m_timeOut == -1 ) ? 1 : m_timeOut;
            int recvbufSize = SIZE_DATABUF;
            
            try
            {
                // Cleared first, so the caller gets empty text on a timeout or an error.
                strBuilder.Length = 0;

                while (true)
                {
                    // wait until timeout
                    if (m_flagTimeOut == TIMEOUT_TIMEOUT)
                    {
                        m_flagTimeOut = TIMEOUT_WAITING;
                        ret = CommNameSpace.CommMacro.RET_ERR_TIME_OUT;
                        break;
                    }

                    if (m_flagTimeOut == TIMEOUT_WAITING)
                    {
                        m_flagTimeOut = TIMEOUT_INVALID;
                    }
                    // to wait timeout, return timeout error and interrupt
                    if (timeOut <= 0)
                    {
                        ret = CommNameSpace.CommMacro.RET_ERR_TIME_OUT;
                        break;
                    }

                    // With fewer than 255 free bytes the socket is asked for 0 bytes, so this pass
                    // only parses what is already buffered.
                    if (SIZE_DATABUF - m_recvLen < 255)
                    {
                        recvbufSize = 0;
                    }
                    else
                    {
                        // The read window must not overrun unread data. When the read position is
                        // ahead of the write position, the free span ends at m_posProc; otherwise
                        // it ends at the end of the array, so a write position of 65000 with a
                        // read position of 100 allows 537 bytes.
                        if (m_posProc > m_recvOff)
                        {
                            recvbufSize = m_posProc - m_recvOff;
                        }
                        else
                        {
                            recvbufSize = SIZE_DATABUF - m_recvOff;
                        }
                    }

                    recvLen = SocketMethodInvoke(CommNameSpace.CommMacro.MMIT_RECV_DATA, m_recvBuf, m_recvOff, recvbufSize);
                    // A negative result means no bytes; with nothing buffered the loop sleeps 50
                    // ms and retries, but with data buffered it goes on with 0 so that data is
                    // still parsed.
                    if (recvLen < 0)
                    {
                        if (m_recvLen <= 0)
                        {
                            System.Threading.Thread.Sleep(50);
                            if (m_timeOut == -1)
                            {
                                continue;
                            }
                            else
                            {
                                timeOut -= 50;
                                continue;
                            }
                        }
                        recvLen = 0;
                    }
                    else if (recvLen > recvbufSize)
                    {
                        return CommNameSpace.CommMacro.RET_ERR_BUF_OVERFLOW;
                    }

                    if (m_recvLen + recvLen > SIZE_DATABUF)
                    {
                        return CommNameSpace.CommMacro.RET_ERR_BUF_OVERFLOW;
                    }
                    else
                    {
                        m_recvLen += recvLen;
                    }

                    m_recvOff += recvLen;

                    if (m_recvLen > SIZE_DATABUF)
                    {
                        return CommNameSpace.CommMacro.RET_ERR_BUF_OVERFLOW;
                    }

                    if (m_recvOff > SIZE_DATABUF)
                    {
                        return -1;
                    }

                    // The write position wraps to 0 on reaching the end of the array.
                    m_recvOff = ( m_recvOff == SIZE_DATABUF ) ?  0 : m_recvOff;
                    
                    // to parse recv bufffer
                    if (m_recvLen >= 2 && m_pkgLen <= 0)
                    {
                        // A new header is read only when no packet length is pending; its two
                        // bytes may straddle the end of the ring, and both are removed from
                        // m_recvLen.
                        m_pkgLen = m_recvBuf[m_posProc] & 255;
                        m_pkgLen <<= 8;
                        m_posProc++;

                        if (m_posProc == SIZE_DATABUF)
                        {
                            m_posProc = 0;
                        }
                        
                        m_pkgLen += m_recvBuf[m_posProc] & 255;
                        m_posProc++;
                        
                        m_recvLen -= 2;
                    }

                    if (m_pkgLen > 0)
                    {
                        // recv a complete protocol data package
                        if (m_recvLen >= m_pkgLen)
                        {
                            // The payload leaves the ring in up to two pieces, from the read
                            // position to the end of the array and then from index 0. For example,
                            // read position 65530 and length 20 copy 7 bytes and then 13, leaving
                            // the read position at 13; the header is not part of the text.
                            strBuilder.Length = 0;

                            //first copy
                            len = SIZE_DATABUF - m_posProc;
                            if (m_pkgLen >= len)
                            {
                                strBuilder.Append(
                                        ProcCharacter.ToString(m_recvBuf, m_posProc, len));

                                m_posProc = 0;
                                m_pkgLen -= len;
                                m_recvLen -= len;
                            }

                            //second copy
                            if (m_pkgLen > 0)
                            {
                                strBuilder.Append(
                                        ProcCharacter.ToString(m_recvBuf, m_posProc, m_pkgLen));
                            }

                            // A completed packet leaves ret at 0, and bytes of a following packet
                            // stay buffered for the next call.
                            m_posProc += m_pkgLen;
                            m_recvLen -= m_pkgLen;
                            m_pkgLen = 0;

                            // to clear recv buffer in memory
                            if (m_recvLen == 0)
                            {
                                ClearSocketBuffer(false);
                            }

                            len = 0;
                            break;
                        }
                        else
                        {
                            // Here len counts passes that found the packet incomplete, a different
                            // use from the copy length above.
                            len++;
                            // search it in recvBuf, for better efficiency
                            if (len > 10000 && m_recvLen > 4)
                            {
                                // After more than 10000 such passes with over 4 bytes buffered,
                                // the pending length is taken from the two bytes at the read
                                // position plus 2 and plus 3, and 4 is added.
                                len = m_posProc + 2;
                                m_pkgLen = m_recvBuf[len] & 255;
                                m_pkgLen <<= 8;
                                len++;

                                if (len == SIZE_DATABUF)
                                {
                                    len = 0;
                                }
                                m_pkgLen += m_recvBuf[len] & 255;
                                m_pkgLen += 4;

                                len = 0;
                            }
                        }
                    }
                    
                    if( m_timeOut != -1 )
                    {
                        timeOut -= 1000;
                    }
                }
            }
            catch (Exception exc)
            {
                // On any exception the ring is reset and the socket is stopped, so a half-read
                // packet is not parsed again. The socket is taken as closed.
                m_pkgLen = 0;
                m_recvOff = 0;
                m_posProc = 0;
                m_recvLen = 0;

                // flush reading buffer
                try
                {
                    // A failure while stopping is only logged, so the call still returns
                    // RET_ERR_SOCKET_CLOSED.
                    SocketMethodInvoke(CommNameSpace.CommMacro.MMIT_STOP_SOCKET, null, null);
                }
                catch (Exception flushExc)
                {
                    Console.WriteLine("CommRecv: Exceptioning " + flushExc.Message);
                }

                Console.WriteLine("CommRecv: " + exc.Message);
                ret = CommNameSpace.CommMacro.RET_ERR_SOCKET_CLOSED;
            }

            return ret;
        }
    }
}
