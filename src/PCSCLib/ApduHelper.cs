/*
 * Runs APDU test scripts against a smart card and checks each reply. Each script line is expanded
 * into APDU lines, parsed into command bytes plus optional expected data and status patterns,
 * sent, and compared with the reply. Dot-prefixed directives reset the card, sleep, time runs,
 * switch modes or dump memory. RunScripts and RunBatCommand1 drive RunBatCommand, which hands each
 * APDU line to RunSingleComm. RunSingleComm calls ProcSpecComm once before transmitting, to
 * complete or wrap the command for the secure channel, and once after, to check cryptograms,
 * derive keys, verify response MACs and feed the cooperation hook. A successful BindCard, called
 * directly or through a .RESET line, supplies the card handle and protocol that every transmit
 * uses; log text builds up in m_ShowString under a lock and reaches the main form through
 * GetMessage and UI_Access.
 */
namespace PCSCLib
{
    using CommNameSpace;
    using MyUtil;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Holds one card connection (m_hCard, m_protocol) plus the buffers and flags of the script
    /// being run. RunScripts and RunBatCommand1 take a single object parameter, so they can serve
    /// as thread start routines. All results go back to the form through UI_Access codes and the
    /// shared message buffer.
    /// </summary>
    internal class ApduHelper
    {
        /// <summary>
        /// RunBatCommand1 writes the hex lines collected by a .MEMORYMAP run to this relative path,
        /// replacing any earlier file content.
        /// </summary>
        private const string PATH_MEMORY_MAP = ".\\memory.map";
        public const string PATH_LOG = ".\\log_files";
        /// <summary>
        /// When an expected-status pattern or a .RESET parameter contains this text,
        /// m_isTempIgnoreError is set, and RunScripts lets the next failing line pass without
        /// stopping in debug mode.
        /// </summary>
        private const string TXT_APDU_RESP_IGNORE_ERROR = "****";
        public const string TXT_SCRIPT_SPEC_HEADER = ".";
        public const char TXT_PARAM_SPLIT = ' ';
        /// <summary>
        /// In the script syntax, ';' ends the command part of a line and the rest is comment. ';'
        /// directly followed by '*' opens a block that ParseAPDU skips until a line containing
        /// '*;'.
        /// </summary>
        public const char TXT_APDU_NOTATION = ';';
        /// <summary>
        /// Marker pairs in an APDU line: ( ) hold accepted status words, [ ] expected response data
        /// and &lt; &gt; a method text. Each pair must start at character 8 or later of the
        /// whitespace-free line, and the command hex ends at the first of them.
        /// </summary>
        private const char TXT_APDU_EXP_STATUS_BEGIN = '(';
        private const char TXT_APDU_EXP_STATUS_END = ')';
        private const char TXT_APDU_EXP_DATA_BEGIN = '[';
        private const char TXT_APDU_EXP_DATA_END = ']';
        private const char TXT_APDU_CALCULATE_BEGIN = '<';
        private const char TXT_APDU_CALCULATE_END = '>';
        /// <summary>
        /// Wildcard in expected data or status patterns: CompareRespectData accepts any character
        /// wherever the pattern has 'X'.
        /// </summary>
        private const char TXT_APDU_RESP_IGNORE = 'X';
        private const char TXT_APDU_NOTATION_BLOCK = '*';
        /// <summary>
        /// Security level bit flags. m_SecLevel takes the P1 of a successful APDU_INS_AUTH_EXT_AUTH
        /// command, and ProcSpecComm tests each bit separately, so P1 0x13 (16 + 2 + 1) turns on
        /// command MAC, command encryption and the response MAC check together.
        /// </summary>
        private const byte SEC_LV_PLAIN = 0;
        private const byte SEC_LV_CMAC = 1;
        private const byte SEC_LV_CENC = 2;
        private const byte SEC_LV_RMAC = 16;
        public const int ERR_COMM = 1;
        public const int ERR_EDATA = 2;
        /// <summary>
        /// INS byte values that ProcSpecComm switches on or tests, before and after each transmit,
        /// to decide what automatic cryptography applies.
        /// </summary>
        private const byte APDU_INS_SELECT = 164;
        private const byte APDU_INS_AUTH_INIT_UPDATE = 80;
        private const byte APDU_INS_AUTH_EXT_AUTH = 130;
        private const byte APDU_INS_GET_STATUS = 242;
        private const byte APDU_INS_STROE_DATA = 226;
        private const byte APDU_INS_PUT_KEY = 216;
        public const char TXT_APDU_SLPIT = ',';
        public const char TXT_LINE_SLPIT = '\n';
        /// <summary>
        /// Prefixes of sent and received lines in the log. ParseAPDU removes "&lt;=" before
        /// parsing, so logged command lines parse like plain ones.
        /// </summary>
        public const string TXT_APDU_SEND = "<=";
        public const string TXT_APDU_RECIEVE = "=>";
        /// <summary>
        /// Directive words recognised by RunBatCommand; .MEMORYMAP and .VERSION are also expanded
        /// by GetBatScripts. Matching is done on the upper-cased first word of the line.
        /// </summary>
        public const string TXT_SCRIPT_RESET = ".RESET";
        public const string TXT_SCRIPT_POWERDOWN = ".POWERDOWN";
        public const string TXT_SCRIPT_CAP_MODE = ".SWITCHCAPMODE";
        public const string TXT_SCRIPT_CHANGE_LC = ".CHANGELC";
        public const string TXT_SCRIPT_AUTOCAL = ".SWITCHAUTOCAL";
        public const string TXT_SCRIPT_SLEEP = ".SLEEP";
        public const string TXT_SCRIPT_START_WATCH = ".STARTWATCH";
        public const string TXT_SCRIPT_STOP_WATCH = ".STOPWATCH";
        public const string TXT_SCRIPT_IGNORE_ERROR = ".SWITCHIGNOREERROR";
        public const string TXT_SCRIPT_IGNORE_APPLET = ".SWITCHIGNOREAPPLET";
        public const string TXT_SCRIPT_PAUSE = ".PAUSE";
        public const string TXT_SCRIPT_BREAK = ".BREAK";
        public const string TXT_SCRIPT_MEMORY_MAP = ".MEMORYMAP";
        public const string TXT_SCRIPT_VERSION = ".VERSION";
        public const string TXT_SCRIPT_HELP = ".HELP";

        private static byte[] IV_ZERO = new byte[0x10];
        private byte[] m_apduTmpBuf;
        /// <summary>
        /// One-shot flag: RunBatCommand applies it to the next line that converts to exactly one
        /// script line, then clears it.
        /// </summary>
        private volatile bool m_isAddTXT_SCRIPT_SPEC_HEADER;
        /// <summary>
        /// When set, ProcessAgain waits for the card to be removed and another inserted once the
        /// repeats are finished.
        /// </summary>
        private volatile bool m_isBatGenCard;
        /// <summary>
        /// Turns on the automatic 61xx GET RESPONSE and 6Cxx resend handling in RunSingleComm.
        /// </summary>
        public bool m_isFix;
        /// <summary>
        /// When true, RunScripts logs failing lines but never stops in debug mode for them.
        /// </summary>
        private bool m_isIgnaorErr;
        /// <summary>
        /// Checked by RunScripts after every line and set by .BREAK or EnterDebugMode; volatile so
        /// that a set from another thread is seen by the script loop.
        /// </summary>
        private volatile bool m_isDebugMode;
        /// <summary>
        /// When true, RunSingleComm refuses any APDU whose INS byte is 0 and reports 1 without
        /// transmitting it.
        /// </summary>
        private volatile bool m_isForbitJcopAcitve;
        /// <summary>
        /// Receives the 8-byte MAC computed over a response, for comparison with the MAC the card
        /// appended.
        /// </summary>
        private byte[] m_MacBuffer;
        /// <summary>
        /// Capacity of m_sendBuf and m_recvBuf. It is also the receive length offered to each
        /// transmit, and RunSingleComm rejects a command whose length reaches it.
        /// </summary>
        public static int MAX_BUFSIZE = 0x10006;
        /// <summary>
        /// Null-terminated 8-bit copy of the reader name in 100 bytes, filled by the ReaderName
        /// setter or by the auto-mode bind.
        /// </summary>
        private byte[] m_ReaderName;
        private string m_ReaderNameStr;
        /// <summary>
        /// Response bytes of the current command. Chained GET RESPONSE replies are appended so the
        /// data stays contiguous, and only the final status word remains at the end.
        /// </summary>
        private byte[] m_recvBuf;

        /// <summary>
        /// Total response length including the status word. RunSingleComm sets it just before the
        /// post-transmit ProcSpecComm call and zeroes it after a failed exchange.
        /// </summary>
        private int m_recvLen;
        /// <summary>
        /// Remaining-run counter kept by ProcessAgain; 0 means no repeat sequence is in progress.
        /// </summary>
        private int m_repeatTmp;
        private byte[] m_respData;
        /// <summary>
        /// Bit 1 is set after a .MEMORYMAP expansion and bit 2 by .VERSION. RunBatCommand1 clears
        /// it for each command and uses the bits to decide which responses go into m_tmpStrBuild.
        /// </summary>
        private volatile int m_isInMemoryMap = 0;
        /// <summary>
        /// True while inside a ';*' ... '*;' comment block. It must outlive a single call because
        /// each script line is parsed on its own.
        /// </summary>
        private bool m_isInNotation;
        /// <summary>
        /// Excuses one error in RunScripts. It is set by the '****' marker and cleared once an
        /// error has been handled.
        /// </summary>
        private bool m_isTempIgnoreError;
        /// <summary>
        /// Gates all automatic cryptography in ProcSpecComm. RunScripts sets it from the menu at
        /// the start of a run, and .SWITCHAUTOCAL changes it.
        /// </summary>
        private bool m_isAutoCal;
        /// <summary>
        /// Protocol value returned by the bind and passed unchanged to every TransmitApdu call.
        /// </summary>
        private int m_protocol;
        /// <summary>
        /// Total runs requested per script; ProcessAgain counts down only when it is 2 or more.
        /// </summary>
        private volatile int m_runRepeat;
        private byte[] m_respStatus;
        /// <summary>
        /// Card handle from BindCard, used by every transmit, ATR read, validity check, card wait
        /// and power-down.
        /// </summary>
        private int m_hCard;
        /// <summary>
        /// Current secure-channel flags (SEC_LV_*). They are plain after binding, after SELECT or
        /// the INIT UPDATE command, and after an APDU_INS_AUTH_EXT_AUTH command that did not return
        /// 9000.
        /// </summary>
        private byte m_SecLevel;
        /// <summary>
        /// Texts between &lt; &gt;, [ ] and ( ) of the last parsed line, or null when a marker is
        /// absent or empty. RunSingleComm checks the response against the data and status texts.
        /// </summary>
        private string m_strProcMethod;
        private string m_strRespData;
        private string m_strRespStatus;
        /// <summary>
        /// Milliseconds summed over transmits and .RESET binds since the last .STARTWATCH or
        /// .STOPWATCH.
        /// </summary>
        private long m_totolTime;
        /// <summary>
        /// Bytes in use in m_tmpBys. The value 16, left by a verified INIT UPDATE, tells the next
        /// APDU_INS_AUTH_EXT_AUTH command to compute its cryptogram.
        /// </summary>
        private int m_tmpBysLen;
        /// <summary>
        /// Scratch buffer shared by authentication and GET STATUS. After INIT UPDATE it holds two
        /// 8-byte pieces for the host cryptogram; otherwise it collects GET STATUS records until
        /// .CARD lists and empties it.
        /// </summary>
        private byte[] m_tmpBys;
        /// <summary>
        /// Hex response data collected during a .MEMORYMAP or .VERSION run, one line per response,
        /// which RunBatCommand1 saves to a file or decodes.
        /// </summary>
        private StringBuilder m_tmpStrBuild;
        /// <summary>
        /// The command being sent. ParseAPDU may replace it with a larger array and ProcSpecComm
        /// rewrites it in place, so m_sendLen is the only valid length.
        /// </summary>
        private byte[] m_sendBuf;
        private int m_sendLen;
        /// <summary>
        /// addMessage, GetMessage and the byte overload of DisplayAdpuResp all lock on this object
        /// before writing or reading it.
        /// </summary>
        private StringBuilder m_ShowString;
        private SmartCard_Externd m_smartCard;
        private Services.GP_Services m_Gp_Services;
        /// <summary>
        /// Times each exchange. DisplayAdpuResp prints its elapsed time and resets it after every
        /// response line.
        /// </summary>
        private Stopwatch m_watch;
        private FileAnalysis.FormMain m_mainForm;
        /// <summary>
        /// Optional hook. When not null, it sees each command before the MAC and encryption wrap
        /// and each response afterwards, and it can fail a response with result 11.
        /// </summary>
        private Cooperation1.ICooperation1 m_Cooperation;
        /// <summary>
        /// Gets the first look at every script line in RunScripts, and may rewrite the line or move
        /// execution to another line.
        /// </summary>
        private FileAnalysis.Code.AdvanceScripts m_advanceScript;
        /// <summary>
        /// Passed as the wait limit to WaitForCardRemoved and WaitForCardInserted in ProcessAgain.
        /// </summary>
        private int m_timeOut;

        /// <summary>
        /// Allocates the fixed buffers and fetches the GP_Services, SmartCard_Externd and
        /// cooperation objects. No card is connected until BindCard runs.
        /// </summary>
        public ApduHelper(FileAnalysis.FormMain mainForm)
        {
            m_sendBuf = new byte[MAX_BUFSIZE];
            m_recvBuf = new byte[MAX_BUFSIZE];
            m_respData = new byte[0x106];
            m_respStatus = new byte[0x106];
            m_tmpBys = new byte[0x3e8];
            m_MacBuffer = new byte[8];
            m_apduTmpBuf = new byte[5];
            m_ReaderName = new byte[0x64];
            m_ReaderNameStr = "";
            m_ShowString = new StringBuilder();
            m_tmpStrBuild = new StringBuilder();
            // Defaults: 61xx/6Cxx handling on, automatic cryptography on, INS-0 commands blocked
            // and a wait limit of 50.
            m_isFix = true;
            m_timeOut = 50;
            m_isAutoCal = true;
            m_Gp_Services = Services.GP_Services.GetInstance(false);
            m_watch = new Stopwatch();
            m_isForbitJcopAcitve = true;
            m_advanceScript = new FileAnalysis.Code.AdvanceScripts();
            m_mainForm = mainForm;
            m_smartCard = SmartCard_Externd.GetInstance(m_mainForm.m_communication);
            m_Cooperation = Cooperation.CooperationManager.getCoopration();
        }

        public int RunRepeat
        {
            get
            {
                return m_runRepeat;
            }
            set
            {
                m_runRepeat = value;
            }
        }

        public bool ForbitJcopAcitve
        {
            get
            {
                return m_isForbitJcopAcitve;
            }
            set
            {
                m_isForbitJcopAcitve = value;
            }
        }

        public bool IsAddTXT_SCRIPT_SPEC_HEADER
        {
            get
            {
                return m_isAddTXT_SCRIPT_SPEC_HEADER;
            }
            set
            {
                m_isAddTXT_SCRIPT_SPEC_HEADER = value;
            }
        }

        public int TimeOut
        {
            get
            {
                return m_timeOut;
            }
            set
            {
                m_timeOut = value;
            }
        }

        /// <summary>
        /// Setting it also rebuilds the byte copy in m_ReaderName, which is what the bind methods
        /// read.
        /// </summary>
        public string ReaderName
        {
            get
            {
                return m_ReaderNameStr;
            }
            set
            {
                // Copies one char per byte, keeping only the low 8 bits of each char, and stops at
                // an embedded NUL. Names must stay under 100 characters to leave room for the
                // terminator.
                int index = 0;
                for (; index < value.Length; index++)
                {
                    if (value[index] == 0)
                    {
                        break;
                    }
                    m_ReaderName[index] = (byte)value[index];
                }
                m_ReaderName[index] = 0;
                m_ReaderNameStr = value;
            }
        }

        /// <summary>
        /// Queried from the card layer on every read, so it reflects the handle from the latest
        /// bind.
        /// </summary>
        public string ATR
        {
            get
            {
                return m_smartCard.getATR(m_hCard);
            }
        }

        public bool BATGEN_CARD
        {
            get
            {
                return m_isBatGenCard;
            }
            set
            {
                m_isBatGenCard = value;
            }
        }

        public bool IGNORE_ERROR
        {
            get
            {
                return m_isIgnaorErr;
            }
            set
            {
                m_isIgnaorErr = value;
            }
        }

        /// <summary>
        /// Write-only switch for m_isFix, the automatic 61xx/6Cxx handling.
        /// </summary>
        public bool FIXED_PROTOCOL
        {
            set
            {
                m_isFix = value;
            }
        }

        public bool AUTO_CALCULATE
        {
            set
            {
                m_isAutoCal = value;
            }
        }

        /// <summary>
        /// Lets the caller set or clear the block-comment state; otherwise ParseAPDU changes it
        /// only on ';*' and '*;'.
        /// </summary>
        public bool InNotation
        {
            set
            {
                m_isInNotation = value;
            }
        }

        /// <summary>
        /// Appends one line to the shared log under its lock; the text stays there until GetMessage
        /// is called with isClean true.
        /// </summary>
        public void addMessage(string showStr)
        {
            lock (m_ShowString)
            {
                m_ShowString.AppendLine(showStr);
            }
        }

        /// <summary>
        /// Connects to a card and stores its handle and protocol. Returns 0 on success, 7 when
        /// manual mode has no reader name, or the card layer's own code otherwise.
        /// </summary>
        public int BindCard(string readerName, bool bAutoMode, Stopwatch watch)
        {
            // A new connection has no secure channel, so MAC and encryption wrapping stop until
            // the next successful APDU_INS_AUTH_EXT_AUTH command.
            m_SecLevel = 0;
            int iRet;
            if (bAutoMode)
            {
                char[] cResName = new char[100];
                // In auto mode the card layer picks the reader and writes its name into
                // m_ReaderName. The name is copied back into m_ReaderNameStr so that ReaderName
                // and later re-binds use it.
                iRet = m_smartCard.PrePareSmartCard_AutoMode(m_ReaderName, ref m_hCard, ref m_protocol, watch);
                ProcCharacter.MemCpy(m_ReaderName, 0, 100, cResName, 0);
                m_ReaderNameStr = ProcCharacter.ToString(cResName, 0);
            }
            else
            {
                if ((readerName == null) || (readerName == ""))
                {
                    return 7;
                }
                // Going through the property refreshes the byte copy that PrePareSmartCard reads.
                this.ReaderName = readerName;
                addMessage(readerName);
                iRet = m_smartCard.PrePareSmartCard(m_ReaderName, ref m_hCard, ref m_protocol, watch);
            }
            if (iRet == 0)
            {
                addMessage(m_ReaderNameStr);
            }
            return iRet;
        }

        public int IsCardValid()
        {
            return m_smartCard.IsCardValid(m_hCard);
        }

        /// <summary>
        /// respData is a list of alternatives separated by ','. data matches when it equals one
        /// whole alternative, with 'X' in the pattern accepting any character. A null or empty
        /// pattern accepts everything.
        /// </summary>
        private bool CompareRespectData(string data, string respData)
        {
            bool result = false;
            if ((respData == null) || (respData == ""))
            {
                return true;
            }
            int i = 0;
            int j = 0;
            while ((i < data.Length) && (j < respData.Length))
            {
                // On a mismatch, j jumps to the comma ending this alternative. Setting i to -1
                // makes the shared increment land on i = 0 and j just past the comma. Example:
                // data 9000 against 6A82,9000 fails on the first character, resumes at index 5 and
                // then matches.
                if ((data[i] != respData[j]) && (respData[j] != 'X'))
                {
                    int index = respData.IndexOf(',', j);
                    // No comma left (IndexOf returns -1) means every alternative has failed.
                    if (index < j)
                    {
                        return false;
                    }
                    j = index;
                    i = -1;
                }
                i++;
                j++;
            }
            // The data must be used up and the alternative must end exactly here. So 900 against
            // 9000 fails, because pattern text remains.
            if (i == data.Length)
            {
                if ((j == respData.Length) || (respData[j] == ','))
                {
                    result = true;
                }
            }
            return result;
        }

        public int DisconnectCard()
        {
            return m_smartCard.PowerDownCard(m_hCard);
        }

        /// <summary>
        /// Appends "=&gt; hex", wraps the last four hex digits (the status word) in parentheses and
        /// adds the elapsed time. For example, bytes 6F 10 90 00 become "=&gt; 6F10(9000)".
        /// </summary>
        private void DisplayAdpuResp(byte[] apduResp, int arOff, int arLen, Stopwatch watch, StringBuilder strBuild)
        {
            lock (strBuild)
            {
                string strAdpuReap = ProcCharacter.ToString(apduResp, arOff, arLen);
                strBuild.Append("=> " + strAdpuReap + "\r\n");
                // Length - 6 is just before the status word and the CRLF. After that insert,
                // Length - 2 is just before the CRLF.
                strBuild.Insert(strBuild.Length - 6, "(");
                strBuild.Insert(strBuild.Length - 2, ")");
                if (watch != null)
                {
                    strBuild.Append("time: " + watch.ElapsedMilliseconds.ToString() + " ms\r\n");
                    // Resetting here makes the next printed time cover only the next exchange.
                    watch.Reset();
                }
            }
        }

        /// <summary>
        /// Same bracketing as the byte overload, for a response already in hex text.
        /// </summary>
        private void DisplayAdpuResp(string apduResp, Stopwatch watch, StringBuilder strBuild)
        {
            strBuild.Append("=> " + apduResp + "\r\n");
            strBuild.Insert(strBuild.Length - 6, "(");
            strBuild.Insert(strBuild.Length - 2, ")");
            if (watch != null)
            {
                strBuild.Append("time: " + watch.ElapsedMilliseconds.ToString() + " ms\r\n");
                watch.Reset();
            }
        }

        /// <summary>
        /// Expands a .VERSION or .MEMORYMAP line into the lines to run, and returns null for any
        /// other line so the caller runs it directly. Every non-null result starts with the
        /// original line.
        /// </summary>
        public string[] GetBatScripts(string batScript)
        {
            List<string> list;
            string comm;
            string scriptHead;
            string bodyPara;
            string tmpPara = "";
            string[] splitResult;
            int splitPos;
            int bodyEnd;
            int pos;
            int bodyBeg;
            uint cur_pos = 0U;
            if (batScript == null)
            {
                return null;
            }
            list = new List<string>();
            // Normalises the line before parsing: trailing space removed, tabs turned into spaces,
            // doubled spaces collapsed and the text upper-cased.
            comm = batScript.TrimEnd().Replace("\t", " ").Replace("  ", " ").ToUpper();
            // An empty line yields a one-element array holding "", not null.
            if (comm == "")
            {
                list.Add(comm);
                return list.ToArray();
            }
            list.Add(batScript);
            splitPos = comm.IndexOf(' ');
            if (splitPos > 0)
            {
                scriptHead = comm.Substring(0, splitPos);
            }
            else
            {
                scriptHead = comm;
            }
            // A leading ';' is removed from the first word, so a commented form of the directive
            // is still expanded.
            if (scriptHead[0] == ';')
            {
                scriptHead = scriptHead.Substring(1);
            }
            // Cuts the line at the earliest '(', '<', '[' or ';' found after position 0, which
            // drops expected results and comments before the parameters are split. A marker in the
            // last character position is left in place.
            bodyEnd = comm.Length - 1;
            pos = comm.IndexOf('(');
            if ((pos > 0) && (pos < bodyEnd))
            {
                bodyEnd = pos;
            }
            pos = comm.IndexOf('<');
            if ((pos > 0) && (pos < bodyEnd))
            {
                bodyEnd = pos;
            }
            pos = comm.IndexOf('[');
            if ((pos > 0) && (pos < bodyEnd))
            {
                bodyEnd = pos;
            }
            pos = comm.IndexOf(';');
            if ((pos > 0) && (pos < bodyEnd))
            {
                bodyEnd = pos;
            }
            if (bodyEnd < (comm.Length - 1))
            {
                comm = comm.Substring(0, bodyEnd);
                splitPos = comm.IndexOf(' ');
                if (splitPos > 0)
                {
                    scriptHead = comm.Substring(0, splitPos);
                }
                else
                {
                    scriptHead = comm;
                }
                if (scriptHead[0] == ';')
                {
                    scriptHead = scriptHead.Substring(1);
                }
            }
            // .VERSION queues three fixed APDU lines and sets bit 2, so RunBatCommand1 keeps their
            // response data and decodes it afterwards.
            if (scriptHead == TXT_SCRIPT_VERSION)
            {
                list.Add("00A40400106163732E636F732E61636F736A766572");
                list.Add("8014060000");
                list.Add("8014000000");
                m_isInMemoryMap = 2;
                return list.ToArray();
            }
            if (scriptHead != TXT_SCRIPT_MEMORY_MAP)
            {
                return null;
            }
            // The parameters after the first word are: template APDU, decimal position, decimal
            // total size, then any pre-commands. The card is reset before the pre-commands run.
            bodyPara = comm.Substring(splitPos + 1, (comm.Length - splitPos) - 1);
            splitResult = bodyPara.Split(new char[] { ' ' });
            list.Add(TXT_SCRIPT_RESET);
            bodyPara = splitResult[0];
            if (splitResult.Length < 3)
            {
                addMessage(TXT_SCRIPT_MEMORY_MAP + ": Parameters amount error(" + splitResult.Length + ")");
                return null;
            }
            bodyBeg = 3;
            while (bodyBeg < splitResult.Length)
            {
                list.Add(splitResult[bodyBeg]);
                bodyBeg++;
            }
            try
            {
                // Position 0 selects the 5-byte template form and any other value the 10-byte
                // form. Convert throws on non-decimal or non-hex text, and the catch reports that.
                splitPos = Convert.ToInt32(splitResult[1], 10);
                bodyEnd = Convert.ToInt32(splitResult[2], 10);
                if (splitPos == 0)
                {
                    if (bodyPara.Length != 10)
                    {
                        addMessage(TXT_SCRIPT_MEMORY_MAP + ": Parameters length error(" + bodyPara.Length + ")");
                        return null;
                    }
                    // Short form: the address is the first byte followed by bytes 2 and 3, and the
                    // step is the last byte. Example 00B0001020: address 0x000010, step 0x20,
                    // fixed byte B0 and length text 20.
                    cur_pos = Convert.ToUInt32(bodyPara.Substring(0, 2) + bodyPara.Substring(4, 4), 0x10);
                    pos = Convert.ToInt32(bodyPara.Substring(8, 2), 0x10);
                    scriptHead = bodyPara.Substring(2, 2);
                    tmpPara = bodyPara.Substring(8, 2);
                }
                else
                {
                    if (bodyPara.Length != 20)
                    {
                        addMessage(TXT_SCRIPT_MEMORY_MAP + ": Parameters length error(" + bodyPara.Length + ")");
                        return null;
                    }
                    // Long form: the address is 8 hex digits starting at character 'position', the
                    // step is the byte at characters 10-11, and the first 12 characters are kept
                    // as a fixed prefix.
                    cur_pos = Convert.ToUInt32(bodyPara.Substring(splitPos, 8), 0x10);
                    pos = Convert.ToInt32(bodyPara.Substring(10, 2), 0x10);
                    scriptHead = bodyPara.Substring(0, 12);
                }
            }
            catch (Exception exception)
            {
                addMessage(TXT_SCRIPT_MEMORY_MAP + ": Parameters error(" + exception.Message + ")");
                return null;
            }
            // The template must have an even length and the position must be even and inside it,
            // and the step must be positive; otherwise nothing is generated.
            if (((bodyPara.Length & 1) != 0) || (splitPos > bodyPara.Length) || ((splitPos & 1) != 0))
            {
                addMessage(".MEMORYMAP: Parameters tmpStr error(" + bodyPara + "," + splitPos + ")");
            }
            else if (pos <= 0)
            {
                addMessage(".MEMORYMAP: Parameters tmpI3 error(" + pos + ")");
            }
            else
            {
                // Adds one read line per step until the step total reaches the size. The
                // short-form example with size 64 gives 00B0001020(9000) and 00B0003020(9000).
                // With the help text's 80B0000005200015C700 12 110000, the prefix is 80B000000520,
                // the first address is 0015C700, the step is 32, and ceil(110000 / 32) = 3438
                // lines follow.
                bodyBeg = 0;
                while (bodyBeg < bodyEnd)
                {
                    if (splitPos == 0)
                    {
                        list.Add(((cur_pos >> 0x10) & 0xff).ToString("X2") + scriptHead + (cur_pos & 0xffff).ToString("X4") + tmpPara + "(9000)");
                    }
                    else
                    {
                        list.Add(scriptHead + cur_pos.ToString("X8") + "(9000)");
                    }
                    cur_pos += (uint)pos;
                    bodyBeg += pos;
                }
                // A final reset ends the dump. Bit 1 tells RunBatCommand1 to collect each
                // successful response's data.
                list.Add(TXT_SCRIPT_RESET);
                m_isInMemoryMap |= 1;
                return list.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Returns the log so far and, when isClean is true, empties it inside the same lock so no
        /// line is lost between the read and the clear.
        /// </summary>
        public string GetMessage(bool isClean)
        {
            string tmpString;
            lock (m_ShowString)
            {
                tmpString = m_ShowString.ToString();
                if (isClean)
                {
                    m_ShowString.Length = 0;
                }
            }
            return tmpString;
        }

        /// <summary>
        /// Decides what follows a finished run. With RunRepeat 3: the first call sets the counter
        /// to 3 and shows 2 left; the second lowers it to 2 and shows 1; the third lowers it to 1,
        /// shows 0 and clears it. UI_Access(3) is issued only while runs remain, and once they are
        /// done the method falls through to the card swap.
        /// </summary>
        public void ProcessAgain()
        {
            if (RunRepeat > 1)
            {
                if (m_repeatTmp < 1)
                {
                    m_repeatTmp = RunRepeat;
                }
                else
                {
                    m_repeatTmp--;
                }
                if (m_repeatTmp > 1)
                {
                    m_mainForm.UI_Access(5, "Run script(left times): " + (m_repeatTmp - 1));
                    m_mainForm.UI_Access(3);
                    return;
                }
                m_mainForm.UI_Access(5, "Run script(left times): " + (m_repeatTmp - 1));
                m_repeatTmp = 0;
            }
            // In batch mode the log is flushed, then the method waits for the card to be removed
            // and for a card to be inserted, each wait bounded by TimeOut. A failed wait skips the
            // rest of the swap.
            if (m_isBatGenCard)
            {
                m_mainForm.UI_Access(4, GetMessage(true), true);
                m_mainForm.UI_Access(5, "Please remove the card...");
                if (m_smartCard.WaitForCardRemoved(m_hCard, TimeOut) == 0)
                {
                    m_mainForm.UI_Access(1);
                    m_mainForm.UI_Access(5, "Please put in the card...");
                    if (m_smartCard.WaitForCardInserted(this.m_ReaderNameStr, TimeOut) == 0)
                    {
                        m_mainForm.UI_Access(5, "Already put in the card...");
                        m_mainForm.UI_Access(3);
                    }
                }
            }
        }

        /// <summary>
        /// Byte-level variant: turns an APDU line into command bytes, expected data bytes and
        /// accepted status words. Returns the command length, or 0 when the line has no usable
        /// command.
        /// </summary>
        private int ParseAPDU(string comm, ref byte[] apdu, ref byte[] respData, ref int respDataLen, byte[] respStatus, ref int respStatusLen)
        {
            int markerPos;
            int index = 0;
            respStatusLen = 0;
            respDataLen = 0;
            // Whitespace and "<=" are removed first, so marker positions refer to the compacted
            // upper-case text.
            comm = ProcCharacter.Remove(comm, " \t\r\n" ).Replace(TXT_APDU_SEND, "" ).ToUpper();
            markerPos = 0;
            int nOff = 0;
            markerPos = comm.IndexOf(';');
            // A line that begins with ';' is entirely comment.
            if (markerPos == 0)
            {
                return 0;
            }
            if (markerPos > 0)
            {
                comm = comm.Substring(0, comm.IndexOf(';'));
            }
            index = comm.Length;
            markerPos = comm.IndexOf('<');
            if (markerPos > 0)
            {
                // A marker before character 8 leaves fewer than four header bytes of hex, so the
                // line is rejected.
                if (markerPos < 8)
                    return 0;
                if (markerPos < index)
                    index = markerPos;
                nOff = comm.LastIndexOf('>');
                if (nOff <= markerPos)
                    return 0;
            }
            markerPos = comm.IndexOf('[');
            if (markerPos > 0)
            {
                if (markerPos < 8)
                    return 0;
                if (markerPos < index)
                    index = markerPos;
                nOff = comm.LastIndexOf(']');
                if (nOff <= markerPos)
                    return 0;
                markerPos++;
                string strRespData = comm.Substring(markerPos, nOff - markerPos);
                // respData grows through the ref parameter when the expected data would not fit,
                // replacing the caller's array.
                if (respData.Length < (strRespData.Length / 2))
                {
                    respData = new byte[strRespData.Length / 2];
                }
                respDataLen = ProcCharacter.ToBytes(strRespData, respData, 0);
            }
            markerPos = comm.IndexOf('(');
            if (markerPos > 0)
            {
                if (markerPos < 8)
                    return 0;
                if (markerPos < index)
                    index = markerPos;
                nOff = comm.LastIndexOf(')');
                if (nOff <= markerPos)
                    return 0;
                markerPos++;
                // The status text must be empty or at least one 4-digit status word long.
                if (((nOff - markerPos) != 0) && ((nOff - markerPos) < 4))
                {
                    return 0;
                }
                string strRespStatus = comm.Substring(markerPos, nOff - markerPos);
                string[] respStatuss = strRespStatus.Split(new char[] { ',' });
                // Each 4-digit alternative becomes two bytes, with a 0x2C byte between
                // alternatives; entries of any other length are skipped. For example, (9000,6A82)
                // gives 90 00 2C 6A 82.
                foreach (string sResp in respStatuss)
                {
                    if (sResp.Length == 4)
                    {
                        if (respStatusLen != 0)
                            respStatus[respStatusLen++] = 0x2c;
                        respStatusLen = ProcCharacter.ToBytes(sResp, respStatus, respStatusLen);
                    }
                }
            }
            if (index <= 0)
            {
                return 0;
            }
            // apdu is replaced with a larger array when the command hex would not fit, so callers
            // must use the returned ref.
            if (apdu.Length < (index / 2))
            {
                apdu = new byte[index / 2];
            }
            return ProcCharacter.ToBytes(comm.Substring(0, index), apdu, 0);
        }

        /// <summary>
        /// Splits a script line into command bytes and the raw texts of its &lt; &gt;, [ ] and ( )
        /// markers, each null when absent or empty. Returns the command length in bytes, or 0 for
        /// comment, block-comment and malformed lines.
        /// </summary>
        private int ParseAPDU(string comm, ref byte[] apdu, ref string procMethod, ref string respData, ref string respStatus)
        {
            int apduEnd = 0;
            procMethod = null;
            respStatus = null;
            respData = null;
            int index = 0;
            comm = ProcCharacter.Remove(comm, " \t\r\n" ).Replace(TXT_APDU_SEND, "" ).ToUpper();
            index = 0;
            int nOff = 0;
            index = comm.IndexOf(';');
            try
            {
                // Inside a block every line is skipped, including the one holding '*;' and
                // anything before it on that line.
                if (m_isInNotation)
                {
                    if (comm.IndexOf("*;") != -1)
                    {
                        m_isInNotation = false;
                    }
                    return 0;
                }
                // A ';*' that follows some command text opens a block. The check needs index > 0,
                // so this line's own command is still parsed, and only the following lines are
                // skipped.
                if (index > 0 && comm[index + 1] == '*')
                {
                    m_isInNotation = true;
                    if (index == 0)
                        return 0;
                }
            }
            catch (Exception)
            {
                // When ';' is the last character, reading comm[index + 1] throws. Outside a block
                // the line then goes on as a command with an empty trailing comment.
                if (m_isInNotation)
                    return 0;
            }
            if (index == 0)
                return 0;
            if (index > 0)
                comm = comm.Substring(0, comm.IndexOf(';'));
            // apduEnd shrinks to the first marker, so the command is whatever hex precedes all
            // markers. Example: '00B0000004 (9000,6282)' gives 5 command bytes and respStatus
            // "9000,6282".
            apduEnd = comm.Length;
            index = comm.IndexOf('<');
            if (index > 0)
            {
                if (index < 8)
                    return 0;
                if (index < apduEnd)
                    apduEnd = index;
                nOff = comm.LastIndexOf('>');
                index++;
                // A missing closing character fails the line. An empty pair such as () leaves the
                // text null, which means no check.
                if (nOff < index)
                    return 0;
                if (nOff > index)
                    procMethod = comm.Substring(index, nOff - index);
            }
            index = comm.IndexOf('[');
            if (index > 0)
            {
                if (index < 8)
                    return 0;
                if (index < apduEnd)
                    apduEnd = index;
                nOff = comm.LastIndexOf(']');
                index++;
                if (nOff < index)
                    return 0;
                if (nOff > index)
                    respData = comm.Substring(index, nOff - index);
            }
            index = comm.IndexOf('(');
            if (index > 0)
            {
                if (index < 8)
                    return 0;
                if (index < apduEnd)
                    apduEnd = index;
                nOff = comm.LastIndexOf(')');
                index++;
                if (nOff < index)
                    return 0;
                if (nOff > index)
                    respStatus = comm.Substring(index, nOff - index);
            }
            if (apduEnd > 0)
            {
                if (apdu.Length < (apduEnd / 2))
                {
                    apdu = new byte[apduEnd / 2];
                }
                return ProcCharacter.ToBytes(comm.Substring(0, apduEnd), apdu, 0);
            }
            return 0;
        }

        /// <summary>
        /// Runs before a transmit (bHasTranmit false) to complete or wrap m_sendBuf, and after it
        /// (true) to verify the card cryptogram, derive keys, collect GET STATUS data and check
        /// response MACs. Returns 0, 9 when the command bytes were changed, 7 on a cryptographic
        /// failure, or 11 when the cooperation hook rejects the response.
        /// </summary>
        private int ProcSpecComm(bool bHasTranmit)
        {
            int len = 0;
            int off = 0;
            int result = 0;
            bool isNeedSecure = true;
            int keyFormat;
            // INS is read even on lines that send nothing. RunSingleComm zeroes the header after
            // each command, so stale bytes cannot select a case.
            switch (m_sendBuf[CONST_APDU.INS])
            {
                // SELECT drops the level to plain, and the SELECT command itself is never wrapped.
                case APDU_INS_SELECT:
                    m_SecLevel = SEC_LV_PLAIN;
                    isNeedSecure = false;
                    break;
                case APDU_INS_AUTH_INIT_UPDATE:
                    m_SecLevel = SEC_LV_PLAIN;
                    m_tmpBysLen = 0;
                    // Only a 30-byte reply (28 data bytes plus status) is processed. Session keys
                    // come from P1, the 16-bit value in reply bytes 12-13, and the reply data from
                    // offset 4.
                    if ((m_recvLen == 30) && bHasTranmit && m_isAutoCal)
                    {
                        if (!m_Gp_Services.GenAuthSessionKey(m_sendBuf[CONST_APDU.P1], (ushort)((m_recvBuf[12] << 8) | m_recvBuf[13]), m_recvBuf, 4))
                        {
                            addMessage("Authentication failed, process key calculation failed");
                            return 7;
                        }
                        addMessage(m_Gp_Services.GetSessionKey());
                        // Card cryptogram check: 8 bytes of command data and then reply bytes
                        // 12-19 go into m_tmpBys[0..15]. The computed value lands at offset 16 and
                        // must equal reply bytes 20-27.
                        ProcCharacter.MemCpy(m_sendBuf, CONST_APDU.DATA, 8, m_tmpBys, 0);
                        ProcCharacter.MemCpy(m_recvBuf, 12, 8, m_tmpBys, 8);
                        if (!m_Gp_Services.CalAuthCryptogram(m_tmpBys, 0, 16, m_tmpBys, 16))
                        {
                            addMessage("Authentication failure, card encryption calculation failed");
                            return 7;
                        }
                        if (ProcCharacter.MemCmp(m_tmpBys, 16, 8, m_recvBuf, 20) != 0)
                        {
                            addMessage("Authentication failure, card encryption test failed");
                            return 7;
                        }
                        // The same two 8-byte pieces are stored in the opposite order for the next
                        // APDU_INS_AUTH_EXT_AUTH command, and length 16 marks them as ready.
                        ProcCharacter.MemCpy(m_recvBuf, 12, 8, m_tmpBys, 0);
                        ProcCharacter.MemCpy(m_sendBuf, CONST_APDU.DATA, 8, m_tmpBys, 8);
                        m_tmpBysLen = 16;
                        result = 0;
                    }
                    isNeedSecure = false;
                    break;
                case APDU_INS_AUTH_EXT_AUTH:
                    m_SecLevel = SEC_LV_PLAIN;
                    // Only a line that is not already a full 21-byte command is completed here; a
                    // 21-byte line is sent as written.
                    if (!bHasTranmit && (m_tmpBysLen == 16) && (m_sendLen != 21) && m_isAutoCal)
                    {
                        m_tmpBysLen = 0;
                        // The host cryptogram goes into the data field and the length is fixed at
                        // 13. An 8-byte MAC over those 13 bytes is then appended, which makes the
                        // command 21 bytes and returns 9.
                        if (!m_Gp_Services.CalAuthCryptogram(m_tmpBys, 0, 16, m_sendBuf, CONST_APDU.DATA))
                        {
                            addMessage("Authentication failure, terminal encryption calculation failed");
                            return 7;
                        }
                        m_sendLen = 13;
                        if (!m_Gp_Services.CalMAC(m_sendBuf, 0, m_sendLen, m_sendBuf, m_sendLen, true))
                        {
                            addMessage("Authentication failure, terminal MAC calculation failed");
                            return 7;
                        }
                        m_sendLen += 8;
                        result = 9;
                    }
                    else if (bHasTranmit && (m_recvBuf[0] == 0x90) && (m_recvBuf[1] == 0))
                    {
                        // After a 9000 reply, the command's P1 becomes the security level for the
                        // commands that follow.
                        m_SecLevel = m_sendBuf[CONST_APDU.P1];
                    }
                    // The authentication bytes are single-use, whatever the outcome.
                    m_tmpBysLen = 0;
                    isNeedSecure = false;
                    break;
                case APDU_INS_GET_STATUS:
                    // GET STATUS replies are gathered into m_tmpBys as records of P1, length and
                    // data, which .CARD later lists. The buffer grows to hold them.
                    len = m_recvLen - 2;
                    if (bHasTranmit && (len > 0))
                    {
                        if (m_tmpBysLen + 2 + len > m_tmpBys.Length)
                        {
                            Array.Resize(ref m_tmpBys, m_tmpBysLen + 2 + len);
                        }
                        m_tmpBys[m_tmpBysLen++] = m_sendBuf[CONST_APDU.P1];
                        m_tmpBys[m_tmpBysLen++] = (byte)len;
                        ProcCharacter.MemCpy(m_recvBuf, 0, len, m_tmpBys, m_tmpBysLen);
                        m_tmpBysLen += len;
                    }
                    break;
            }
            // The hook sees the command after the switch above but before MAC and encryption are
            // added.
            if (!bHasTranmit && (m_Cooperation != null))
            {
                m_Cooperation.ProcessData(m_sendBuf, 0, m_sendLen, Cooperation.CooperationManager.DT_APDU_COMM);
            }
            // Commands shorter than the header size are never wrapped.
            if (isNeedSecure && m_isAutoCal && (m_sendLen >= CONST_APDU.SIZE_HEAD))
            {
                if (!bHasTranmit)
                {
                    // For STORE DATA with P1 bits 0x60 set, the byte at offset 7 gives the length
                    // of the block that starts at offset 8. That block is encrypted in place with
                    // the DEK when its length is a multiple of 8.
                    if ((m_sendBuf[CONST_APDU.INS] == APDU_INS_STROE_DATA) && ((m_sendBuf[CONST_APDU.P1] & 0x60) == 0x60))
                    {
                        off = 7;
                        len = m_sendBuf[off];
                        if ((len & 7) == 0)
                        {
                            off++;
                            result = 9;
                            if (m_Gp_Services.CalCmdDek(m_sendBuf, off, len, m_sendBuf, off) == 0)
                            {
                                addMessage("Fail to Encryption the command data with DEK");
                                return 7;
                            }
                        }
                    }
                    else if (m_sendBuf[CONST_APDU.INS] == APDU_INS_PUT_KEY)
                    {
                        // For PUT KEY, the loop walks the key blocks from offset 6 and encrypts
                        // each key value in place. keyFormat 2 marks the 0xFF extended form, which
                        // carries two extra length-prefixed fields per key.
                        keyFormat = 1;
                        off = 6;
                        while (off < m_sendLen)
                        {
                            if (m_sendBuf[off] == 0xff)
                            {
                                off += 2;
                                keyFormat = 2;
                            }
                            else
                            {
                                off++;
                            }
                            // Length byte: 0x01-0x80 is the length itself, 0x81 takes the next
                            // byte and 0x82 the next two; anything else stops the walk.
                            if ((m_sendBuf[off] <= 0x80) && (m_sendBuf[off] >= 1))
                            {
                                len = m_sendBuf[off];
                                off++;
                            }
                            else if (m_sendBuf[off] == 0x81)
                            {
                                off++;
                                len = m_sendBuf[off];
                                off++;
                            }
                            else if (m_sendBuf[off] == 0x82)
                            {
                                off++;
                                len = (m_sendBuf[off] << 8) | m_sendBuf[off + 1];
                                off += 2;
                            }
                            else
                            {
                                break;
                            }
                            // A key length that is not a multiple of 8 stops the walk, and that
                            // key and the rest stay unencrypted.
                            if ((len & 7) != 0)
                            {
                                break;
                            }
                            result = 9;
                            if (m_Gp_Services.CalCmdDek(m_sendBuf, off, len, m_sendBuf, off) == 0)
                            {
                                addMessage("Fail to Encryption the command data with DEK");
                                return 7;
                            }
                            off += len;
                            // After the key value come a check-value length and that many bytes.
                            // Example: type 80, length 10, 16 key bytes, then 03 and 3 check bytes
                            // moves off from 6 to 28, the next key's type byte.
                            len = m_sendBuf[off];
                            // In the extended form, 0xFF here starts the next key, so the loop
                            // restarts at that byte without skipping.
                            if ((keyFormat == 2) && (len == 0xff))
                            {
                                continue;
                            }
                            off++;
                            off += len;
                            if (keyFormat == 2)
                            {
                                len = m_sendBuf[off];
                                off++;
                                off += len;
                                len = m_sendBuf[off];
                                off++;
                                off += len;
                            }
                        }
                    }
                }
                // The command is wrapped with the MAC first and encryption second, so the MAC is
                // computed over the plain data.
                if (!bHasTranmit && (((m_SecLevel & SEC_LV_CENC) == SEC_LV_CENC) || ((m_SecLevel & SEC_LV_CMAC) == SEC_LV_CMAC)))
                {
                    if ((m_SecLevel & SEC_LV_CMAC) == SEC_LV_CMAC)
                    {
                        if ((m_SecLevel & SEC_LV_CENC) == SEC_LV_CENC)
                        {
                            // With encryption as well, the MAC is written past where the padded
                            // ciphertext will end. (P3 + 8) & 0xF8 rounds up to the next multiple
                            // of 8 above P3; for example, P3 10 gives 16.
                            len = ((m_sendBuf[CONST_APDU.P3] + 8) & 0xf8) + CONST_APDU.SIZE_HEAD;
                        }
                        else
                        {
                            len = m_sendLen;
                        }
                        // The CLA bit 0x04 and P3 + 8 are set before the MAC is computed, so the
                        // MAC input carries the marked CLA and a length that includes the MAC.
                        m_sendBuf[CONST_APDU.CLA] |= 4;
                        m_sendBuf[CONST_APDU.P3] += 8;
                        if (!m_Gp_Services.CalMAC(m_sendBuf, 0, m_sendLen, m_sendBuf, len, true))
                        {
                            addMessage("encryption of the command calculation failed");
                            return 7;
                        }
                        m_sendLen += 8;
                        result = 9;
                    }
                    // Encryption covers the plain data only. m_sendLen temporarily holds the MAC
                    // length (8 or 0) so that P3 and the total can be rebuilt. Example with a MAC:
                    // 10 data bytes encrypt to 16, P3 becomes 24, and the MAC already at data
                    // offset 16 follows the ciphertext.
                    if ((m_SecLevel & SEC_LV_CENC) == SEC_LV_CENC)
                    {
                        if ((m_SecLevel & SEC_LV_CMAC) == SEC_LV_CMAC)
                        {
                            len = m_sendLen - 8 - CONST_APDU.SIZE_HEAD;
                            m_sendLen = 8;
                        }
                        else
                        {
                            len = m_sendLen - CONST_APDU.SIZE_HEAD;
                            m_sendLen = 0;
                        }
                        m_sendBuf[CONST_APDU.CLA] |= 4;
                        len = m_Gp_Services.CalCmdEnc(m_sendBuf, CONST_APDU.DATA, len, m_sendBuf, CONST_APDU.DATA);
                        if (len == 0)
                        {
                            addMessage("encryption of the command calculation failed");
                            return 7;
                        }
                        m_sendBuf[CONST_APDU.P3] = (byte)(len + m_sendLen);
                        m_sendLen += len + CONST_APDU.SIZE_HEAD;
                        result = 9;
                    }
                }
                else if (bHasTranmit && ((m_SecLevel & SEC_LV_RMAC) == SEC_LV_RMAC))
                {
                    // Response MAC check: CalMAC runs over the whole reply with its last flag
                    // false, and the result must equal the reply's final 8 bytes.
                    if (!m_Gp_Services.CalMAC(m_recvBuf, 0, m_recvLen, m_MacBuffer, 0, false))
                    {
                        addMessage("encryption of the command calculation failed");
                        return 7;
                    }
                    if (ProcCharacter.MemCmp(m_recvBuf, m_recvLen - 8, 8, m_MacBuffer, 0) != 0)
                    {
                        addMessage("RMAC does not match");
                        return 7;
                    }
                }
            }
            // A false from the hook fails the command with 11; the hook's message is logged either
            // way.
            if (bHasTranmit && (m_Cooperation != null))
            {
                if (!m_Cooperation.ProcessData(m_recvBuf, 0, m_recvLen, Cooperation.CooperationManager.DT_APDU_RESP))
                {
                    addMessage(m_Cooperation.GetShowMsg());
                    return 11;
                }
                addMessage(m_Cooperation.GetShowMsg());
            }
            return result;
        }

        /// <summary>
        /// Runs one command line: expands .MEMORYMAP and .VERSION first, runs the resulting lines,
        /// reports the outcome, then saves or decodes any collected response data.
        /// </summary>
        public void RunBatCommand1(object comm)
        {
            string recvData = null;
            int viewPos = -1;
            int iRet = 0;
            string[] batchScript = null;
            string command = comm as string;
            int pos = 0;
            StringBuilder infoBuild = new StringBuilder();
            if (command == null)
            {
                m_mainForm.UI_Access(5, "error parameters");
                return;
            }
            // Cleared before GetBatScripts, which sets the bits for the two expanding directives.
            m_isInMemoryMap = 0;
            batchScript = GetBatScripts(command);
            m_tmpStrBuild.Length = 0;
            string line;
            if (batchScript == null)
            {
                iRet = RunBatCommand(command, ref recvData, ref viewPos);
            }
            else
            {
                // The progress bar counts every expanded line, including the original line at the
                // head of the list.
                m_mainForm.UI_Access(10, "tspb_Progress.Maximum", batchScript.Length);
                foreach (string tmp in batchScript)
                {
                    iRet = RunBatCommand(tmp, ref recvData, ref viewPos);
                    m_mainForm.UI_Access(10, "tspb_Progress.PerformStep");
                    if (m_isInMemoryMap != 0)
                    {
                        // viewPos is the byte count of the last exchange including its status
                        // word, so (viewPos - 2) << 1 hex characters are its data; for example, a
                        // 34-byte reply keeps 64 characters. The memory dump needs success and
                        // more than a bare status word.
                        if (((m_isInMemoryMap & 1) != 0) && ((iRet == 0) && (viewPos > 2)))
                        {
                            m_tmpStrBuild.AppendLine(recvData.Substring(0, (viewPos - 2) << 1));
                        }
                        // .VERSION keeps a line even when the status check failed, and a bare
                        // status word adds an empty line.
                        if (((m_isInMemoryMap & 2) != 0) && (viewPos >= 2))
                        {
                            m_tmpStrBuild.AppendLine(recvData.Substring(0, (viewPos - 2) << 1));
                        }
                        // A data mismatch or an unexpected status stops the dump early.
                        if ((iRet == (int)ERet_Code.Ret_Err_Cmd_Status) || (iRet == (int)ERet_Code.Ret_Err_Cmd_Data))
                        {
                            break;
                        }
                    }
                }
                m_mainForm.UI_Access(9, "FlashWindow");
            }
            m_mainForm.UI_Access(4, GetMessage(true));
            if (iRet == 0)
            {
                m_mainForm.UI_Access(5, "Command execution success");
            }
            else
            {
                m_mainForm.UI_Access(5, SmartCard_Externd.GetScardErrMsg(iRet));
            }
            // The directive word is compared with the same dotted constants whether or not the
            // line started with a dot.
            if (!command.StartsWith("."))
            {
                command = "." + command;
            }
            batchScript = command.Split(new char[] { ' ' });
            switch (batchScript[0].ToUpper())
            {
                case TXT_SCRIPT_MEMORY_MAP:
                    try
                    {
                        if (m_tmpStrBuild.Length > 0)
                        {
                            // Nothing is written when no line was collected, so an earlier file
                            // stays as it was.
                            File.WriteAllText(PATH_MEMORY_MAP, m_tmpStrBuild.ToString());
                        }
                        addMessage("Successful to process TXT_SCRIPT_MEMORY_MAP");
                    }
                    catch (Exception e)
                    {
                        addMessage("fail to TXT_SCRIPT_MEMORY_MAP: " + e.Message);
                    }
                    break;
                case TXT_SCRIPT_VERSION:
                    try
                    {
                        infoBuild.Length = 0;
                        infoBuild.AppendLine();
                        // The three collected lines decoded below are the first three in
                        // m_tmpStrBuild, in the order the responses arrived.
                        batchScript = m_tmpStrBuild.ToString().Split(new char[] { '\n' });
                        line = batchScript[0].Replace("\\r", "");
                        // First line layout, in hex characters: 14 serial, 10 shown as text
                        // through ToStrAsc2, 4 version digits, 2 size and 2 activation flag.
                        // Version digits 0312 print as v3.12, because a leading '0' is dropped.
                        if (line.Length >= 32)
                        {
                            pos = 0;
                            infoBuild.AppendLine("Serial Number: " + line.Substring(pos, 14));
                            pos += 14;
                            infoBuild.Append("Version Number: " + ProcCharacter.ToStrAsc2(line.Substring(pos, 10)) + " v");
                            pos += 10;
                            if (line[pos] != '0')
                            {
                                infoBuild.Append(line[pos]);
                            }
                            pos++;
                            infoBuild.Append(line[pos] + ".");
                            pos++;
                            infoBuild.AppendLine(line.Substring(pos, 2));
                            pos += 2;
                            // Size is one hex byte in kilobytes, so 40 prints 64KB. The text 01 in
                            // the next field prints as activated.
                            infoBuild.AppendLine("Available Size: " + Convert.ToUInt32(line.Substring(pos, 2), 16) + "KB");
                            pos += 2;
                            infoBuild.AppendLine("Actived Status: " + ((line.Substring(pos, 2) == "01") ? "Actived" : "Not Actived"));
                            pos += 2;
                            infoBuild.AppendLine();
                        }
                        line = batchScript[1].Replace("\\r", "");
                        // The second line repeats the version block, then optional 8-digit start
                        // and real addresses when the raw line reaches 28 and 32 characters.
                        if (line.Length >= 20)
                        {
                            pos = 0;
                            infoBuild.Append("Version Number: " + ProcCharacter.ToStrAsc2(line.Substring(pos, 10)) + " v");
                            pos += 10;
                            if (line[pos] != '0')
                            {
                                infoBuild.Append(line[pos]);
                            }
                            pos++;
                            infoBuild.Append(line[pos] + ".");
                            pos++;
                            infoBuild.AppendLine(line.Substring(pos, 2));
                            pos += 2;
                            infoBuild.AppendLine("Available Size: " + Convert.ToUInt32(line.Substring(pos, 2), 16) + "KB");
                            pos += 2;
                            if (batchScript[1].Length >= 28)
                            {
                                infoBuild.AppendLine("Start Address : 0x" + line.Substring(pos, 8));
                                pos += 8;
                            }
                            if (batchScript[1].Length >= 32)
                            {
                                infoBuild.AppendLine("Real Address  : 0x" + line.Substring(pos, 8));
                                pos += 8;
                            }
                            infoBuild.AppendLine();
                        }
                        line = batchScript[2].Replace("\\r", "");
                        // Third line: its first 16 characters are printed as a serial number.
                        if (line.Length >= 20)
                        {
                            pos = 0;
                            infoBuild.AppendLine("Serial Number: " + line.Substring(pos, 16));
                            pos += 16;
                            infoBuild.AppendLine();
                        }
                        addMessage(infoBuild.ToString());
                    }
                    catch (Exception e)
                    {
                        // Fewer than three collected lines, or fields too short, throw above and
                        // are reported here instead.
                        addMessage("Fail to Process TXT_SCRIPT_VERSION: " + e.Message);
                    }
                    break;
            }
            m_mainForm.UI_Access(4, GetMessage(true));
        }

        /// <summary>
        /// Runs one script line. JC_Convert.GetBatScripts turns it into APDU lines, each goes
        /// through RunSingleComm, and a leading directive word is handled afterwards. Returns the
        /// last APDU line's result, 7 when conversion fails, or a directive's own result where the
        /// directive sets one.
        /// </summary>
        public int RunBatCommand(string comm, ref string recvBuf, ref int recvLen)
        {
            int result = 0;
            string[] scripts = FileConvert.JC_Convert.GetBatScripts(comm);
            string head = comm.TrimEnd().Replace("  ", " ").ToUpper();
            // A blank line does nothing and succeeds.
            if (head == "")
            {
                return result;
            }
            if (head[0] == ';')
            {
                head = head.Substring(1);
            }
            if (scripts != null)
            {
                // With the one-shot flag set, a single resulting line is replaced by the input
                // minus its first character, and the flag is cleared after the run.
                if ((scripts.Length == 1) && IsAddTXT_SCRIPT_SPEC_HEADER)
                {
                    scripts[0] = comm.Substring(1);
                }
                foreach (string script in scripts)
                {
                    // Each line overwrites result, so only the last one decides the return value.
                    result = RunSingleComm(script, ref recvBuf, ref recvLen);
                }
                if (IsAddTXT_SCRIPT_SPEC_HEADER)
                {
                    IsAddTXT_SCRIPT_SPEC_HEADER = false;
                }
            }
            else
            {
                // When conversion fails, the line is logged as a comment (with ';' prefixed if
                // needed), followed by the converter's message.
                result = 7;
                if ((comm.Length > 0) && (comm[0] != ';'))
                {
                    addMessage(';' + comm);
                }
                else
                {
                    addMessage(comm);
                }
                addMessage(FileConvert.JC_Convert.GetLastErrMsg());
            }
            // Directive handling runs after the APDU lines. Because head lost its leading ';',
            // commented directives still match here; only .RESET checks the raw line and skips.
            string[] parts = head.Split(new char[] { ' ' });
            bool isIgnoreApplets;
            switch (parts[0])
            {
                case ".CARD":
                case ".CARD-INFO":
                    // Lists the GET STATUS records collected by ProcSpecComm and empties the
                    // buffer, so the next .CARD starts fresh.
                    addMessage(m_Gp_Services.ListAllApplet(m_tmpBys, 0, m_tmpBysLen) + "\r\n");
                    m_tmpBysLen = 0;
                    break;
                case TXT_SCRIPT_RESET:
                    if (comm[0] == ';')
                    {
                        break;
                    }
                    // The bind time is added to the .STARTWATCH total, like a transmit.
                    m_watch.Start();
                    result = BindCard(ReaderName, false, m_watch);
                    m_watch.Stop();
                    m_totolTime += m_watch.ElapsedMilliseconds;
                    // A '****' parameter excuses the next error in RunScripts instead of being
                    // compared with the ATR.
                    if ((parts.Length == 2) && (parts[1].IndexOf(TXT_APDU_RESP_IGNORE_ERROR) != -1))
                    {
                        m_isTempIgnoreError = true;
                    }
                    if (result == 0)
                    {
                        addMessage("Card reset success\r\nATR: " + ATR);
                        if ((parts.Length == 2) && (parts[1].IndexOf(TXT_APDU_RESP_IGNORE_ERROR) == -1))
                        {
                            // Any other parameter is an ATR pattern, with or without brackets. A
                            // mismatch returns 11 even though the card is bound.
                            if (parts[1].StartsWith("[") && parts[1].EndsWith("]"))
                            {
                                if (!CompareRespectData(ATR, parts[1].Substring(1, parts[1].Length - 2)))
                                {
                                    result = 11;
                                }
                            }
                            else if (!CompareRespectData(ATR, parts[1]))
                            {
                                result = 11;
                            }
                        }
                    }
                    addMessage("time: " + m_watch.ElapsedMilliseconds.ToString() + " ms");
                    m_watch.Reset();
                    break;
                case TXT_SCRIPT_POWERDOWN:
                    result = m_smartCard.PowerDownCard(m_hCard);
                    if (result == 0)
                    {
                        addMessage("Card down electric success");
                    }
                    break;
                case TXT_SCRIPT_CAP_MODE:
                    int capMode = FileConvert.JC_Convert.switchCapMode();
                    // switchCapMode reports the new mode; 2 prints as TCK mode and any other value
                    // as GP mode.
                    addMessage("GP TCK mode switch successfully(currently" + ((capMode == 2) ? "TCK mode" : "GP mode") + ")\r\n");
                    result = 0;
                    break;
                case TXT_SCRIPT_AUTOCAL:
                    if (parts.Length != 2)
                    {
                        break;
                    }
                    // Only the exact text 0 turns the setting off; any other parameter turns it
                    // on. The .SWITCHIGNOREERROR and .SWITCHIGNOREAPPLET cases below follow the
                    // same rule.
                    if (parts[1] == "0")
                    {
                        AUTO_CALCULATE = false;
                        addMessage("Auto computing mode has been temporarily closed");
                    }
                    else
                    {
                        AUTO_CALCULATE = true;
                        addMessage("Auto computing mode has been temporarily open");
                    }
                    result = 0;
                    break;
                case TXT_SCRIPT_CHANGE_LC:
                    if (parts.Length != 2)
                    {
                        break;
                    }
                    // changeLC returns -1 on failure, which only skips the message; result is
                    // still 0.
                    int lc = FileConvert.JC_Convert.changeLC(parts[1]);
                    if (lc != -1)
                    {
                        addMessage("GP LC change success(currently" + lc + ")\r\n");
                    }
                    result = 0;
                    break;
                case TXT_SCRIPT_SLEEP:
                    if (parts.Length != 2)
                    {
                        break;
                    }
                    try
                    {
                        // Masking with int.MaxValue clears the sign bit, so Thread.Sleep never
                        // receives a negative value; -1 becomes 2147483647 ms. Non-decimal text
                        // throws and yields 7.
                        int sleepTime = Convert.ToInt32(parts[1], 10) & int.MaxValue;
                        Thread.Sleep(sleepTime);
                        addMessage("already sleep" + sleepTime + "ms");
                        result = 0;
                    }
                    catch (Exception)
                    {
                        addMessage("Special script format error");
                        result = 7;
                    }
                    break;
                case TXT_SCRIPT_START_WATCH:
                    // Starts a new total; only transmits and .RESET binds add to it until
                    // .STOPWATCH prints and zeroes it.
                    m_totolTime = 0L;
                    addMessage("Timing begins...");
                    result = 0;
                    break;
                case TXT_SCRIPT_STOP_WATCH:
                    addMessage("\r\n--------------------------------------\r\n Time completed,a total of time" + m_totolTime.ToString() + "ms\r\n--------------------------------------\r\n");
                    m_totolTime = 0L;
                    result = 0;
                    break;
                case TXT_SCRIPT_IGNORE_ERROR:
                    if (parts.Length != 2)
                    {
                        break;
                    }
                    if (parts[1] == "0")
                    {
                        IGNORE_ERROR = false;
                        addMessage("Ignore script command error mode off");
                    }
                    else
                    {
                        IGNORE_ERROR = true;
                        addMessage("Ignore script command error mode open");
                    }
                    result = 0;
                    break;
                case TXT_SCRIPT_IGNORE_APPLET:
                    if (parts.Length != 2)
                    {
                        break;
                    }
                    if (parts[1] == "0")
                    {
                        isIgnoreApplets = false;
                        addMessage("Ignore install application command mode off");
                    }
                    else
                    {
                        isIgnoreApplets = true;
                        addMessage("Ignore install application command mode open");
                    }
                    // The setting is stored on the form's install parameters, not in this class.
                    m_mainForm.UI_Access(9, "m_formCapInstall.m_Cap_Install_Param.m_isIgnoreApplets", isIgnoreApplets);
                    result = 0;
                    break;
                case TXT_SCRIPT_PAUSE:
                    // Pause and break act only on the thread named runscripts. Elsewhere, result
                    // is left as the APDU lines set it.
                    if (Thread.CurrentThread.Name == "runscripts")
                    {
                        m_mainForm.UI_Access(5, "Script paused, press P to continue");
                        m_mainForm.UI_Access(12);
                        result = 0;
                    }
                    break;
                case TXT_SCRIPT_BREAK:
                    if (Thread.CurrentThread.Name == "runscripts")
                    {
                        // RunScripts sees the flag after this line and enters step mode.
                        m_isDebugMode = true;
                        result = 0;
                    }
                    break;
                case TXT_SCRIPT_HELP:
                    // Prints the list of directive words and their syntax.
                    addMessage("----------------------------------------");
                    addMessage("public const String TXT_SCRIPT_RESET\t= \".RESET\";");
                    addMessage("public const String TXT_SCRIPT_POWERDOWN= \".POWERDOWN\";");
                    addMessage("public const String TXT_SCRIPT_CAP_MODE\t= \".SWITCHCAPMODE\";");
                    addMessage("public const String TXT_SCRIPT_CHANGE_LC= \".CHANGELC\";");
                    addMessage("public const String TXT_SCRIPT_AUTOCAL  = \".SWITCHAUTOCAL\";");
                    addMessage("public const String TXT_SCRIPT_SLEEP    = \".SLEEP\";");
                    addMessage("public const String TXT_SCRIPT_START_WATCH = \".STARTWATCH\";");
                    addMessage("public const String TXT_SCRIPT_STOP_WATCH = \".STOPWATCH\";");
                    addMessage("public const String TXT_SCRIPT_IGNORE_ERROR = \".SWITCHIGNOREERROR\";");
                    addMessage("public const String TXT_SCRIPT_IGNORE_APPLET = \".SWITCHIGNOREAPPLET\";");
                    addMessage("public const String TXT_SCRIPT_PAUSE = \".PAUSE\";");
                    addMessage("public const String TXT_SCRIPT_BREAK = \".BREAK\";");
                    addMessage("public const String TXT_SCRIPT_BREAK = \"backhome\";");
                    addMessage("public const String TXT_SCRIPT_BREAK = \"memorymap 80b0000005200015C700 12 110000 8014060000(9000)\";");
                    addMessage("public const String TXT_SCRIPT_BREAK = \"memorymap command (position of length) size pre-comands\";");
                    addMessage("----------------------------------------");
                    addMessage("private const String TXT_SCRIPT_SELECT = \".SELECT\";");
                    addMessage("private const String TXT_SCRIPT_SELECT1 = \"./SELECT\";");
                    addMessage("public const String TXT_SCRIPT_BREAK = \"SELECT AID\";");
                    addMessage("private const String TXT_SCRIPT_SET_KEY = \".SET-KEY\";");
                    addMessage("private const String TXT_SCRIPT_SET_KEY = \".SET-KEY (key id) (key value1)\";");
                    addMessage("private const String TXT_SCRIPT_AUTH = \".AUTH\";");
                    addMessage("public const String TXT_SCRIPT_GET_CARD_INFOR = \".CARD\";");
                    addMessage("private const String TXT_SCRIPT_DELETE = \".DELETE\";");
                    addMessage("private const String TXT_SCRIPT_INSTALL = \".INSTALL\";");
                    addMessage("public const String TXT_SCRIPT_GET_CARD_INFORE = \".CARD-INFO\";");
                    addMessage("private const String TXT_SCRIPT_SEND = \"./SEND\";");
                    addMessage("private const String TXT_SCRIPT_SEND1 = \".SEND\";");
                    result = 0;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Sends one APDU line and checks the reply. Replies chained through 61xx GET RESPONSE are
        /// appended to m_recvBuf at recvOff, and only the last status word is kept. 6Cxx resends
        /// with the corrected Le. Returns 0 on a match, Ret_Err_Cmd_Data on a data mismatch,
        /// Ret_Err_Cmd_Status on a status mismatch and 8 after 50 retries.
        /// </summary>
        public int RunSingleComm(string comm, ref string recvBuf, ref int recvLen)
        {
            int iRet = 0;
            int statusOff;
            string nextComm;
            int sendLen;
            // sendBuf starts as the command and is switched to m_apduTmpBuf for GET RESPONSE, so
            // each retry sends whichever buffer currently applies.
            byte[] sendBuf = m_sendBuf;
            int specRet;
            int recvOff = 0;
            recvLen = 0;
            // Without a card layer, the line fails with a fixed negative code before anything is
            // parsed.
            if (m_smartCard == null)
            {
                return -2146435069;
            }
            if (comm == null)
            {
                return 0;
            }
            // The line is parsed first, then ProcSpecComm completes or wraps the command before
            // anything is logged or sent.
            m_sendLen = ParseAPDU(comm, ref m_sendBuf, ref m_strProcMethod, ref m_strRespData, ref m_strRespStatus);
            specRet = ProcSpecComm(false);
            // With nothing to send, or with a rewritten command, the source line is logged as
            // given, or with ';' prefixed when it is ordinary text. For text that did not parse,
            // the 1 set here is the result; for a rewritten command, the transmit below replaces
            // it.
            if ((m_sendLen <= 0) || (specRet == 9))
            {
                if ((comm.Length == 0) || m_isInNotation || (comm.Trim()[0] == ';'))
                {
                    addMessage(comm);
                }
                else
                {
                    iRet = 1;
                    addMessage(';' + comm);
                }
            }
            else
            {
                // Any other non-zero pre-step result is a crypto failure and stops the line with
                // 7.
                if (specRet != 0)
                {
                    return 7;
                }
                // A command whose length reaches the buffer capacity is logged but not sent, and
                // fails with 7.
                if (m_sendLen >= MAX_BUFSIZE)
                {
                    addMessage("<= " + comm);
                    return 7;
                }
                addMessage("<= " + comm);
            }
            if (m_sendLen > 0)
            {
                // comm now holds the hex actually sent, which the 6Cxx branch edits for its log
                // line.
                comm = ProcCharacter.ToString(m_sendBuf, 0, m_sendLen);
                // A rewritten command is logged a second time, in its final form.
                if (specRet == 9)
                {
                    addMessage("<= " + comm);
                }
                sendLen = m_sendLen;
                m_watch.Reset();
                nextComm = null;
                statusOff = 0;
                recvLen = 0;
                int tryCount = 0;
                bool isOverTry = false;
                while (true)
                {
                    tryCount++;
                    // Each transmit writes at recvOff, which after a 61xx reply is that reply's
                    // status-word offset, so the next chunk overwrites the status and the data
                    // stays contiguous. Example: 6110 at offset 0, then 16 data bytes plus 6104
                    // written from offset 0, then the next chunk from offset 16.
                    recvOff = statusOff;
                    if (nextComm != null)
                    {
                        addMessage("<= " + nextComm);
                        nextComm = null;
                    }
                    // More than 50 passes means the 61xx/6Cxx exchange has not settled; the result
                    // is 8.
                    if (tryCount > 50)
                    {
                        iRet = 8;
                        addMessage("Command protocol repair times more than limit, please check your communication");
                        isOverTry = true;
                        break;
                    }
                    // recvLen goes in as the capacity and comes back as the number of bytes
                    // received.
                    recvLen = MAX_BUFSIZE;
                    // A blocked INS-0 command is not transmitted, and the resulting 1 ends the
                    // loop below.
                    if ((sendBuf[CONST_APDU.INS] == 0) && ForbitJcopAcitve)
                    {
                        iRet = 1;
                    }
                    else
                    {
                        iRet = m_smartCard.TransmitApdu(m_hCard, m_protocol, sendBuf, sendLen, m_recvBuf, recvOff, ref recvLen, m_watch);
                        m_totolTime += m_watch.ElapsedMilliseconds;
                    }
                    // A transport error, or a reply shorter than a status word, ends the loop with
                    // no response kept.
                    if ((iRet != 0) || (recvLen < 2))
                    {
                        recvLen = 0;
                        break;
                    }
                    statusOff = recvOff + recvLen - 2;
                    // Expected data is compared with all data received so far, excluding the final
                    // status word.
                    if ((m_strRespData != null) && !CompareRespectData(ProcCharacter.ToString(m_recvBuf, 0, statusOff), m_strRespData))
                    {
                        iRet = (int)ERet_Code.Ret_Err_Cmd_Data;
                    }
                    // An accepted status ends the loop at once, even for 61xx or 6Cxx, so listing
                    // those in ( ) turns off the automatic follow-up.
                    if ((m_strRespStatus != null) && CompareRespectData(ProcCharacter.ToString(m_recvBuf, statusOff, 2), m_strRespStatus))
                    {
                        break;
                    }
                    if (m_isFix && (m_recvBuf[statusOff] == 0x61))
                    {
                        // GET RESPONSE uses the original CLA and asks for the SW2 bytes the card
                        // announced.
                        m_apduTmpBuf[CONST_APDU.CLA] = m_sendBuf[CONST_APDU.CLA];
                        m_apduTmpBuf[CONST_APDU.INS] = 0xc0;
                        m_apduTmpBuf[CONST_APDU.P1] = 0;
                        m_apduTmpBuf[CONST_APDU.P2] = 0;
                        m_apduTmpBuf[CONST_APDU.P3] = m_recvBuf[statusOff + 1];
                        sendLen = CONST_APDU.SIZE_HEAD;
                        sendBuf = m_apduTmpBuf;
                        nextComm = "00C00000" + m_recvBuf[statusOff + 1].ToString("X2");
                        DisplayAdpuResp(m_recvBuf, recvOff, recvLen, m_watch, m_ShowString);
                        continue;
                    }
                    if (m_isFix && (m_recvBuf[statusOff] == 0x6c))
                    {
                        // 6Cxx gives the correct Le. With no data field, P3 is Le; otherwise Le is
                        // the trailing byte after the data. A command with data and no Le byte is
                        // resent unchanged.
                        if (sendLen <= CONST_APDU.SIZE_HEAD)
                        {
                            m_sendBuf[CONST_APDU.P3] = m_recvBuf[statusOff + 1];
                            // The log line is patched only when the hex text has at least 10
                            // characters.
                            if (comm.Length >= 10)
                            {
                                nextComm = comm.Remove(8, 2);
                                nextComm = nextComm.Insert(8, m_sendBuf[CONST_APDU.P3].ToString("X2"));
                            }
                        }
                        else if (sendLen > CONST_APDU.SIZE_HEAD + m_sendBuf[CONST_APDU.P3])
                        {
                            m_sendBuf[sendLen - 1] = m_recvBuf[statusOff + 1];
                            nextComm = comm.Remove((sendLen - 1) << 1, 2);
                            nextComm = nextComm.Insert((sendLen - 1) << 1, m_sendBuf[sendLen - 1].ToString("X2"));
                        }
                        DisplayAdpuResp(m_recvBuf, recvOff, recvLen, m_watch, m_ShowString);
                        continue;
                    }
                    // Any other status fails the line only when the script gave an expected
                    // status; without one, every status is accepted.
                    if (m_strRespStatus != null)
                    {
                        iRet = (int)ERet_Code.Ret_Err_Cmd_Status;
                    }
                    break;
                }
                // recvOff becomes the total received length. When the try limit ended the loop,
                // the last pass's bytes are not added.
                if (!isOverTry)
                {
                    recvOff += recvLen;
                }
                recvBuf = ProcCharacter.ToString(m_recvBuf, 0, recvOff);
                DisplayAdpuResp(m_recvBuf, 0, recvOff, m_watch, m_ShowString);
            }
            if (iRet == 0)
            {
                // The post-step runs only after success, with m_recvLen as the full response. A
                // result of 11 from it becomes the line's result.
                m_recvLen = recvOff;
                specRet = ProcSpecComm(true);
                if (specRet == 11)
                {
                    iRet = 11;
                }
            }
            else
            {
                // A failed exchange leaves m_recvLen at 0.
                m_recvLen = 0;
            }
            // Zeroing the header makes INS 0 for the next call, so a following comment line cannot
            // re-trigger the INS cases in ProcSpecComm.
            ProcCharacter.MemSet(0, CONST_APDU.SIZE_HEAD, m_sendBuf, 0);
            // '****' in the expected status sets the one-error excuse that RunScripts uses at the
            // next failure.
            if ((m_strRespStatus != null) && (m_strRespStatus.IndexOf(TXT_APDU_RESP_IGNORE_ERROR) != -1))
            {
                m_isTempIgnoreError = true;
            }
            return iRet;
        }

        /// <summary>
        /// Thread routine for a whole script; parameter is an object array of the string[] lines
        /// and the script path. Each line first goes through the advanced-script processor, which
        /// may rewrite it or jump; otherwise the line runs through RunBatCommand. Failures and
        /// .BREAK lead into step mode unless error ignoring applies.
        /// </summary>
        public void RunScripts(object parameter)
        {
            object[] objArray = parameter as object[];
            string scriptPath = objArray[1] as string;
            string[] scripts = objArray[0] as string[];
            int lineRet;
            string sOut = null;
            int nOutLen = 0;
            bool isErr = false;
            string fileName = FileAnalysis.ApduLog.getPathNameAndSuffix(scriptPath);
            // Automatic cryptography follows the menu setting at the start of every run,
            // discarding any .SWITCHAUTOCAL change from an earlier run.
            AUTO_CALCULATE = (bool)m_mainForm.UI_Access(8, "tsmi_AutoCal.Checked");
            m_mainForm.UI_Access(5, "Please wait while the script is being executed(" + fileName + ")");
            m_mainForm.UI_Access(6, scriptPath);
            // With no lines, status 4 is set and the run ends without the final UI_Access(1) call.
            if (scripts == null)
            {
                m_mainForm.Thread_Status = 4;
                return;
            }
            // Step mode set before this run does not carry into it.
            m_isDebugMode = false;
            m_mainForm.UI_Access(10, "tspb_Progress.Maximum", scripts.Length);
            m_mainForm.UI_Access(11, "tspb_Progress.PerformStep");
            int nFileOff = 0;
            while (nFileOff < scripts.Length)
            {
                string strCommd = scripts[nFileOff];
                m_mainForm.UI_Access(10, "tspb_Progress.PerformStep");
                int nextLine = nFileOff;
                // ProcessAdvancedScript may rewrite strCommd and set nextLine. A non-zero lineRet
                // is treated as an error, and that line is not sent.
                lineRet = m_advanceScript.ProcessAdvancedScript(ref strCommd, ref nextLine);
                string errmsg = m_advanceScript.GetMessage();
                if (errmsg != null)
                {
                    addMessage(errmsg);
                }
                // A jump logs the original line and its result, then continues at nextLine without
                // sending anything; an earlier index repeats lines.
                if (nextLine != nFileOff)
                {
                    addMessage(scripts[nFileOff]);
                    addMessage("Result: " + strCommd);
                    nFileOff = nextLine;
                }
                else
                {
                    if (lineRet == 0)
                    {
                        lineRet = RunBatCommand(strCommd.Trim(), ref sOut, ref nOutLen);
                    }
                    if (lineRet != 0)
                    {
                        m_mainForm.Thread_Status = 4;
                        addMessage("Error: " + SmartCard_Externd.GetScardErrMsg(lineRet));
                        // The first failure logs the script path. Every failure logs its 1-based
                        // line number and the pending messages.
                        if (!isErr)
                        {
                            isErr = true;
                            m_mainForm.UI_Access(14, nFileOff + ". " + scriptPath, true);
                        }
                        m_mainForm.UI_Access(14, "error line: " + (nFileOff + 1) + "\r\n" + GetMessage(false), false);
                        m_mainForm.UI_Access(4, GetMessage(true), true);
                        // Unless errors are ignored globally or excused by '****', the run stops
                        // in step mode, and UI_Access(13) returns whether step mode continues.
                        if (!IGNORE_ERROR && !m_isTempIgnoreError)
                        {
                            m_mainForm.UI_Access(5, "Script Error into the debug mode, press the F10 single step, F5 Exit debug mode, ESC stop execution");
                            m_isDebugMode = (bool)m_mainForm.UI_Access(13);
                            m_mainForm.UI_Access(5, "Scripts continue to execute...");
                        }
                        // The '****' excuse covers one failure only.
                        m_isTempIgnoreError = false;
                    }
                    else if (m_isDebugMode)
                    {
                        // In step mode, each successful line is followed by a prompt.
                        m_mainForm.UI_Access(4, GetMessage(true), true);
                        m_mainForm.UI_Access(5, "Script into the debug mode, press the F10 single step, F5 Exit debug mode, ESC stop execution");
                        m_isDebugMode = (bool)m_mainForm.UI_Access(13);
                        m_mainForm.UI_Access(5, "Scripts continue to execute...");
                    }
                    nFileOff++;
                }
            }
            // A run that ends in step mode prompts once more before finishing.
            if (m_isDebugMode)
            {
                m_mainForm.UI_Access(5, "Script is in debug mode and is about to end, please press F10 single step, F5 exit debug mode, ESC stop execution");
                m_isDebugMode = (bool)m_mainForm.UI_Access(13);
            }
            m_mainForm.UI_Access(1);
        }

        /// <summary>
        /// RunScripts prompts after the line in progress; a run that starts later clears the flag.
        /// </summary>
        public void EnterDebugMode()
        {
            m_isDebugMode = true;
        }
    }
}
