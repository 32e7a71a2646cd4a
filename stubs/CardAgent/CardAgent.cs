// Stand-in for a device: a reader agent with one PC/SC reader, "Virtual Reader 0", holding one
// card. It is not the real reader agent and uses none of the program's classes. It answers the
// program's smart card request frames (2-byte length, PID 040F, 2-byte length, items of 1-byte
// type, 2-byte length and value) with one response frame (PID 0410) each.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CardAgent
{
    /// <summary>
    /// Acts as a PC/SC reader agent and a single card on one TCP stream. Main either connects to
    /// HOST:PORT or accepts one client on the loopback port, then Serve reads length-prefixed
    /// request frames until the stream ends and writes one PID 0410 frame for each. Answer
    /// dispatches on the first INT32 item of a request. The m_isPowered flag is set by auto mode or
    /// prepare and cleared by power down, and it gates TRANSMIT. Transmit picks the card's answer
    /// by the APDU's INS byte: m_selected carries the AID from SELECT to GET RESPONSE, and
    /// m_counter advances on each INITIALIZE UPDATE.
    /// </summary>
    public class Agent
    {
        const int PID_REQ = 0x040F;
        const int PID_RESP = 0x0410;
        const int TYPE_INT32 = 1, TYPE_BYTES = 2, TYPE_STRINGS = 4;
        const int CMD_GET_ATR = 1, CMD_WAIT_REMOVED = 2, CMD_WAIT_INSERTED = 3, CMD_AUTO_MODE = 5, CMD_PREPARE = 6,
            CMD_POWER_DOWN = 7, CMD_TRANSMIT = 8, CMD_RELEASE = 9, CMD_ERR_MSG = 10;
        const int ERR_INTERNAL = unchecked((int)0x80100001);
        const int ERR_UNKNOWN_READER = unchecked((int)0x80100009);
        const int ERR_UNPOWERED = unchecked((int)0x80100067);
        const string READER = "Virtual Reader 0";
        static readonly byte[] ATR = Hex("3B8A8001505649525455414C3031");
        static readonly byte[] KEY = Hex("404142434445464748494A4B4C4D4E4F");
        static readonly byte[] DIVERSIFY_DATA = Hex("00010203040506070809");
        static readonly byte[] ISD = Hex("A000000003000000");
        static readonly byte[] LOAD_FILE = Hex("A0000001515350");
        static readonly byte[] MODULE = Hex("A000000151535041");
        static readonly byte[] APPLICATION = Hex("A00000015153504101");

        bool m_isPowered;
        int m_counter;
        byte[] m_selected = new byte[0];
        Random m_random = new Random();

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("CardAgent PORT (listen on 127.0.0.1:PORT) or CardAgent HOST:PORT (connect)");
                return 1;
            }
            string[] parts = args[0].Split(':');
            TcpClient client;
            if (parts.Length > 1)
            {
                client = new TcpClient(parts[0], int.Parse(parts[1]));
            }
            else
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(parts[0]));
                listener.Start();
                Console.WriteLine("CardAgent: waiting on 127.0.0.1:" + parts[0]);
                client = listener.AcceptTcpClient();
                listener.Stop();
            }
            Console.WriteLine("CardAgent: linked to " + client.Client.RemoteEndPoint);
            new Agent().Serve(client.GetStream());
            return 0;
        }

        /// <summary>
        /// Answers request frames until the other side closes the stream.
        /// </summary>
        public void Serve(Stream stream)
        {
            byte[] head = new byte[2];
            while (ReadAll(stream, head))
            {
                byte[] frame = new byte[(head[0] << 8) | head[1]];
                if (!ReadAll(stream, frame))
                {
                    break;
                }
                MemoryStream reply = new MemoryStream();
                if ((frame.Length >= 4) && (((frame[0] << 8) | frame[1]) == PID_REQ))
                {
                    Answer(frame, 4, reply);
                }
                else
                {
                    AddInt(reply, ERR_INTERNAL);
                }
                byte[] payload = reply.ToArray();
                byte[] answer = new byte[payload.Length + 6];
                answer[0] = (byte)((payload.Length + 4) >> 8);
                answer[1] = (byte)(payload.Length + 4);
                answer[2] = PID_RESP >> 8;
                answer[3] = PID_RESP & 0xFF;
                answer[4] = (byte)(payload.Length >> 8);
                answer[5] = (byte)payload.Length;
                Array.Copy(payload, 0, answer, 6, payload.Length);
                stream.Write(answer, 0, answer.Length);
            }
        }

        static bool ReadAll(Stream stream, byte[] buffer)
        {
            int off = 0;
            while (off < buffer.Length)
            {
                int n = stream.Read(buffer, off, buffer.Length - off);
                if (n <= 0)
                {
                    return false;
                }
                off += n;
            }
            return true;
        }

        // Items of the request: int for INT32, byte[] for BYTES, string for STRINGS
        static object[] Items(byte[] frame, int off)
        {
            var items = new System.Collections.Generic.List<object>();
            while (off + 3 <= frame.Length)
            {
                int type = frame[off];
                int len = (frame[off + 1] << 8) | frame[off + 2];
                byte[] value = new byte[len];
                Array.Copy(frame, off + 3, value, 0, len);
                off += 3 + len;
                if (type == TYPE_INT32)
                {
                    items.Add((value[0] << 24) | (value[1] << 16) | (value[2] << 8) | value[3]);
                }
                else if (type == TYPE_STRINGS)
                {
                    items.Add(Encoding.ASCII.GetString(value));
                }
                else
                {
                    items.Add(value);
                }
            }
            return items.ToArray();
        }

        void Answer(byte[] frame, int off, MemoryStream reply)
        {
            object[] items = Items(frame, off);
            switch ((int)items[0])
            {
                case CMD_GET_ATR:
                    AddInt(reply, 0);
                    AddItem(reply, TYPE_BYTES, ATR);
                    break;
                case CMD_AUTO_MODE:
                    m_isPowered = true;
                    AddInt(reply, 0);
                    AddItem(reply, TYPE_STRINGS, Encoding.ASCII.GetBytes(READER));
                    AddInt(reply, 1);
                    AddInt(reply, 2);
                    break;
                case CMD_PREPARE:
                    if ((string)items[1] != READER)
                    {
                        AddInt(reply, ERR_UNKNOWN_READER);
                        break;
                    }
                    m_isPowered = true;
                    AddInt(reply, 0);
                    AddInt(reply, 1);
                    AddInt(reply, 2);
                    break;
                case CMD_POWER_DOWN:
                    m_isPowered = false;
                    AddInt(reply, 0);
                    break;
                case CMD_TRANSMIT:
                    if (!m_isPowered)
                    {
                        AddInt(reply, ERR_UNPOWERED);
                        break;
                    }
                    AddInt(reply, 0);
                    AddItem(reply, TYPE_BYTES, Transmit((byte[])items[3]));
                    break;
                case CMD_WAIT_REMOVED:
                case CMD_WAIT_INSERTED:
                case CMD_RELEASE:
                    AddInt(reply, 0);
                    break;
                case CMD_ERR_MSG:
                    string text = ErrorText((int)items[1]);
                    if (text == null)
                    {
                        AddInt(reply, ERR_INTERNAL);
                        break;
                    }
                    AddInt(reply, 0);
                    AddItem(reply, TYPE_STRINGS, Encoding.ASCII.GetBytes(text));
                    break;
                default:
                    AddInt(reply, ERR_INTERNAL);
                    break;
            }
        }

        static string ErrorText(int code)
        {
            switch (code)
            {
                case ERR_INTERNAL:
                    return "SCARD_F_INTERNAL_ERROR: internal error of the reader agent";
                case ERR_UNKNOWN_READER:
                    return "SCARD_E_UNKNOWN_READER: the reader name is not known";
                case ERR_UNPOWERED:
                    return "SCARD_W_UNPOWERED_CARD: the card is powered down";
            }
            return null;
        }

        static void AddInt(MemoryStream reply, int value)
        {
            AddItem(reply, TYPE_INT32, new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        static void AddItem(MemoryStream reply, int type, byte[] value)
        {
            reply.WriteByte((byte)type);
            reply.WriteByte((byte)(value.Length >> 8));
            reply.WriteByte((byte)value.Length);
            reply.Write(value, 0, value.Length);
        }

        /// <summary>
        /// The card: its answer to one APDU, status word included.
        /// </summary>
        protected virtual byte[] Transmit(byte[] apdu)
        {
            byte ins = apdu[1];
            if ((ins == 0x50) && (apdu.Length >= 13))
            {
                return InitializeUpdate(apdu);
            }
            if (ins == 0xF2)
            {
                return GetStatus(apdu[2]);
            }
            if ((ins == 0xA4) && (apdu.Length > 5) && (apdu[4] > 0))
            {
                m_selected = new byte[apdu[4]];
                Array.Copy(apdu, 5, m_selected, 0, m_selected.Length);
                return new byte[] { 0x61, (byte)(m_selected.Length + 4) };
            }
            if (ins == 0xC0)
            {
                return Concat(new byte[] { 0x6F, (byte)(m_selected.Length + 2), 0x84, (byte)m_selected.Length }, m_selected, new byte[] { 0x90, 0x00 });
            }
            if (apdu.Length == 5)
            {
                if (apdu[4] == 0)
                {
                    return new byte[] { 0x6C, 0x10 };
                }
                byte[] data = new byte[apdu[4] + 2];
                for (int i = 0; i < apdu[4]; i++)
                {
                    data[i] = (byte)(apdu[3] + i);
                }
                data[apdu[4]] = 0x90;
                return data;
            }
            // Any other APDU gets 9000 here, EXTERNAL AUTHENTICATE, INSTALL and LOAD among them,
            // with no check of the host cryptogram or C-MAC; a GlobalPlatform card verifies these
            // and refuses a wrong one.
            return new byte[] { 0x90, 0x00 };
        }

        /// <summary>
        /// INITIALIZE UPDATE as GP SCP02 lays it out: diversification data, key version, 02,
        /// sequence counter, card challenge and card cryptogram, then 9000.
        /// </summary>
        byte[] InitializeUpdate(byte[] apdu)
        {
            byte[] hostChallenge = new byte[8];
            Array.Copy(apdu, 5, hostChallenge, 0, 8);
            m_counter++;
            byte[] counter = { (byte)(m_counter >> 8), (byte)m_counter };
            byte[] cardChallenge = new byte[6];
            m_random.NextBytes(cardChallenge);
            byte[] key = KEY;
            if (apdu[2] != 0)
            {
                // The key diversified from bytes 4 to 9 of this reply, its ENC component.
                byte[] data = new byte[16];
                Array.Copy(DIVERSIFY_DATA, 4, data, 0, 6);
                Array.Copy(DIVERSIFY_DATA, 4, data, 8, 6);
                data[6] = 0xF0;
                data[7] = 0x01;
                data[14] = 0x0F;
                data[15] = 0x01;
                key = TripleDes(KEY, CipherMode.ECB, data);
            }
            byte[] cryptogram = CardCryptogram(key, counter, hostChallenge, cardChallenge);
            // The key version byte echoes P1 whatever its value, whereas a GlobalPlatform card
            // answers 6A88 when P1 names a key version it does not hold.
            return Concat(DIVERSIFY_DATA, new byte[] { apdu[2], 0x02 }, counter, cardChallenge, cryptogram, new byte[] { 0x90, 0x00 });
        }

        static byte[] CardCryptogram(byte[] encKey, byte[] counter, byte[] hostChallenge, byte[] cardChallenge)
        {
            byte[] derivation = Concat(new byte[] { 0x01, 0x82 }, counter, new byte[12]);
            byte[] sessionKey = TripleDes(encKey, CipherMode.CBC, derivation);
            byte[] data = Concat(hostChallenge, counter, cardChallenge, new byte[] { 0x80, 0, 0, 0, 0, 0, 0, 0 });
            byte[] result = TripleDes(sessionKey, CipherMode.CBC, data);
            byte[] cryptogram = new byte[8];
            Array.Copy(result, result.Length - 8, cryptogram, 0, 8);
            return cryptogram;
        }

        static byte[] TripleDes(byte[] key, CipherMode mode, byte[] data)
        {
            using (TripleDES des = TripleDES.Create())
            {
                des.Mode = mode;
                des.Padding = PaddingMode.None;
                return des.CreateEncryptor(key, new byte[8]).TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// GET STATUS records: AID length, AID, life cycle, privileges, and for P1 10 the module
        /// count and modules.
        /// </summary>
        static byte[] GetStatus(byte p1)
        {
            switch (p1)
            {
                case 0x80:
                    return Concat(new byte[] { (byte)ISD.Length }, ISD, new byte[] { 0x0F, 0x9E, 0x90, 0x00 });
                case 0x40:
                    return Concat(new byte[] { (byte)APPLICATION.Length }, APPLICATION, new byte[] { 0x07, 0x00, 0x90, 0x00 });
                case 0x20:
                    return Concat(new byte[] { (byte)LOAD_FILE.Length }, LOAD_FILE, new byte[] { 0x01, 0x00, 0x90, 0x00 });
                case 0x10:
                    return Concat(new byte[] { (byte)LOAD_FILE.Length }, LOAD_FILE, new byte[] { 0x01, 0x00, 0x01, (byte)MODULE.Length }, MODULE, new byte[] { 0x90, 0x00 });
            }
            return new byte[] { 0x6A, 0x86 };
        }

        static byte[] Concat(params byte[][] parts)
        {
            MemoryStream all = new MemoryStream();
            foreach (byte[] part in parts)
            {
                all.Write(part, 0, part.Length);
            }
            return all.ToArray();
        }

        static byte[] Hex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
