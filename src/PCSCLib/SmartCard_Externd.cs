using System;
using System.Diagnostics;
using System.Text;
using CommNameSpace;
using MyUtil;
using NSCommunication;

namespace PCSCLib
{
    /// <summary>
    /// The card reader as a client of a reader agent: each call sends one CP_SMART_CARD_REQ frame
    /// through Communication and reads one CP_SMART_CARD_RESP frame back. A payload is a row of
    /// items of 1-byte type (CPS_TYPE_*), 2-byte length and value; a request starts with its
    /// command code, a reply with its return code.
    /// </summary>
    class SmartCard_Externd
    {
        // Time in ms that a reply of the agent may take
        private const int TIMEOUT_REPLY = 5000;

        private static SmartCard_Externd s_ownObj = null;
        private Communication m_comm;

        private SmartCard_Externd()
        {
        }

        public static SmartCard_Externd GetInstance(Communication comm)
        {
            if (s_ownObj == null)
            {
                s_ownObj = new SmartCard_Externd();
            }
            // The shared instance talks through the link of the window that asked last.
            s_ownObj.m_comm = comm;
            return s_ownObj;
        }

        public string getATR(int hCard)
        {
            TLVElement[] items;
            if (Exchange(0, null, out items, CtrlProtocol_Self.CPS_PCSC_getATR, hCard) != 0)
            {
                return "";
            }
            return items[1].ValueStr;
        }

        public int IsCardValid(int hCard)
        {
            TLVElement[] items;
            return Exchange(0, null, out items, CtrlProtocol_Self.CPS_PCSC_getATR, hCard);
        }

        public int PrePareSmartCard_AutoMode(byte[] readerName, ref int hCard, ref int protocol, Stopwatch watch)
        {
            TLVElement[] items;
            int ret = Exchange(0, watch, out items, CtrlProtocol_Self.CPS_PCSC_PrePareSmartCard_AutoMode);
            if (ret == 0)
            {
                readerName[ProcCharacter.ToBytes(items[1].ValueStr, readerName, 0)] = 0;
                hCard = ToInt(items[2]);
                protocol = ToInt(items[3]);
            }
            return ret;
        }

        public int PrePareSmartCard(byte[] readerName, ref int hCard, ref int protocol, Stopwatch watch)
        {
            TLVElement[] items;
            string name = Encoding.ASCII.GetString(readerName, 0, Array.IndexOf(readerName, (byte)0));
            int ret = Exchange(0, watch, out items, CtrlProtocol_Self.CPS_PCSC_PrePareSmartCard, name);
            if (ret == 0)
            {
                hCard = ToInt(items[1]);
                protocol = ToInt(items[2]);
            }
            return ret;
        }

        public int PowerDownCard(int hCard)
        {
            TLVElement[] items;
            return Exchange(0, null, out items, CtrlProtocol_Self.CPS_PCSC_PowerDownCard, hCard);
        }

        public int TransmitApdu(int hCard, int protocol, byte[] apdu, int apduLen, byte[] resp, int respOff, ref int respLen, Stopwatch watch)
        {
            TLVElement[] items;
            byte[] command = new byte[apduLen];
            ProcCharacter.MemCpy(apdu, 0, apduLen, command, 0);
            int ret = Exchange(0, watch, out items, CtrlProtocol_Self.CPS_PCSC_TransmitApdu, hCard, protocol, command);
            if (ret == 0)
            {
                respLen = ProcCharacter.ToBytes(items[1].ValueStr, resp, respOff);
            }
            return ret;
        }

        public int WaitForCardRemoved(int hCard, int timeOut)
        {
            TLVElement[] items;
            return Exchange(timeOut, null, out items, CtrlProtocol_Self.CPS_PCSC_WaitForCardRemoved, hCard, timeOut);
        }

        public int WaitForCardInserted(string reader, int timeOut)
        {
            TLVElement[] items;
            return Exchange(timeOut, null, out items, CtrlProtocol_Self.CPS_PCSC_WaitForCardInserted, reader, timeOut);
        }

        /// <summary>
        /// The text of a code that a call of the tool returns; a PC/SC code is asked of the agent,
        /// and shown in hex when it gives no answer.
        /// </summary>
        public static string GetScardErrMsg(int code)
        {
            switch (code)
            {
                case 1:
                    return "Command format error, or a command with INS 00 refused";
                case 7:
                    return "Script command or secure channel processing failed";
                case 8:
                    return "Command protocol repair went past its limit";
                case 11:
                    return "Response refused (ATR pattern or cooperation check)";
                case (int)ERet_Code.Ret_Error:
                    return "Error";
                case (int)ERet_Code.Ret_Err_Cmd_Status:
                    return "Response status differs from the expected status";
                case (int)ERet_Code.Ret_Err_Cmd_Data:
                    return "Response data differs from the expected data";
            }
            if ((code <= CommMacro.RET_OK) && (code >= CommMacro.RET_ERR_TIME_OUT))
            {
                return CommMacro.GetErrorMsg(code);
            }
            TLVElement[] items;
            if ((s_ownObj != null) && (s_ownObj.Exchange(0, null, out items, CtrlProtocol_Self.CPS_PCSC_GetScardErrMsg, code) == 0))
            {
                return ProcCharacter.ToStrAsc2(items[1].ValueStr);
            }
            return code.ToString("X8");
        }

        /// <summary>
        /// One request and its reply: args are the command code and its inputs (int, byte[] or
        /// string); items gets the reply's items. Returns the agent's return code, or the negative
        /// code of Communication when the exchange fails. The watch runs from send to reply.
        /// </summary>
        private int Exchange(int timeOut, Stopwatch watch, out TLVElement[] items, params object[] args)
        {
            StringBuilder sb = new StringBuilder();
            int pid = 0;
            int ret;
            items = null;
            foreach (object arg in args)
            {
                if (arg is int)
                {
                    sb.Append(CtrlProtocol_Self.CPS_TYPE_INT32.ToString("X2") + "0004" + ((int)arg).ToString("X8"));
                }
                else if (arg is byte[])
                {
                    byte[] bys = (byte[])arg;
                    sb.Append(CtrlProtocol_Self.CPS_TYPE_BYTES.ToString("X2") + bys.Length.ToString("X4") + ProcCharacter.ToString(bys, 0, bys.Length));
                }
                else
                {
                    string str = (string)arg;
                    sb.Append(CtrlProtocol_Self.CPS_TYPE_STRINGS.ToString("X2") + str.Length.ToString("X4") + ProcCharacter.ToStrHex(str));
                }
            }
            lock (this)
            {
                m_comm.SetTimeOut(TIMEOUT_REPLY + timeOut);
                CtrlProtocol.GetInstance().CtrlProtocolPack(CtrlProtocol.CP_SMART_CARD_REQ, sb);
                if (watch != null)
                {
                    watch.Start();
                }
                ret = m_comm.CommSend(sb.ToString());
                if (ret >= 0)
                {
                    ret = m_comm.CommRecv(sb);
                }
                if (watch != null)
                {
                    watch.Stop();
                }
            }
            if (ret < 0)
            {
                return ret;
            }
            ret = CtrlProtocol.GetInstance().CtrlProtocolUnpack(sb, ref pid);
            if (ret != 0)
            {
                return ret;
            }
            if (pid != CtrlProtocol.CP_SMART_CARD_RESP)
            {
                return CommMacro.RET_ERR_BUF_FORMAT;
            }
            items = TLVHelper.getLikeTLVs(sb.ToString(), 0x12);
            if ((items.Length == 0) || (items[0].LenI != 4))
            {
                return CommMacro.RET_ERR_BUF_FORMAT;
            }
            return ToInt(items[0]);
        }

        private static int ToInt(TLVElement item)
        {
            return Convert.ToInt32(item.ValueStr, 16);
        }
    }
}
