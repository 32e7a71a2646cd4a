/*
 * Converts hex text between forms used in Java Card and GlobalPlatform work: card traces to script
 * lines, script lines to data, data to indented TLV, CAP archive hex to annotated ZIP records and
 * components, components to load and install scripts, export-file and bytecode hex to field
 * layouts, and script directives to APDU strings. Most methods copy the hex into a StringBuilder
 * and insert spaces and line breaks at offsets worked out from length fields they read. Static
 * state links some calls: switchCapMode and changeLC set the block length Cap_To_Scripts_GP uses,
 * and GetBatScripts leaves failure text for GetLastErrMsg and keys in one shared GP_Services
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Services;
using MyUtil;
using FileAnalysis;
using System.Windows.Forms;

namespace FileConvert
{
    /// <summary>
    /// Every member is static, so the mode, block length, error text and GP_Services instance held
    /// in the static fields are shared by all callers in the process.
    /// </summary>
    public class JC_Convert
    {
        ///////////////////JCOP文件进行后续解析的标签。///////////////////
        private const string TXT_C_APDU = "=>";
        /// <summary>
        /// Two-character trace markers: Jcop_To_APDU starts collecting response bytes at "&lt;="
        /// and closes the current command and response at each later "=&gt;".
        /// </summary>
        private const string TXT_R_APDU = "<=";
        /// <summary>
        /// Largest data field, in bytes, of one LOAD block. Cap_To_Scripts_GP resets it from
        /// CAP_MODE_LENGTH on every call and then lowers it for secure messaging, so outside that
        /// method it only holds the result of the last call.
        /// </summary>
        private static byte APDU_MAX_LEN_DATA_FIELD = 255;

        public const char TXT_SPLIT_SPACE = ' ';
        /// <summary>
        /// Separates key version and key parts in a .SET-KEY argument such as 1/enc/mac/dek; any
        /// slash in the arguments selects that form in GetBatScripts.
        /// </summary>
        private const char TXT_SPLIT_SLASH = '/';
        //command code
        private const char TXT_APDU_INS_STORE_DATA = '8';
        //exception flag in response APDU
        private const char TXT_APDU_EXP_DATA_BEGIN = '[';
        private const char TXT_APDU_EXP_STATUS_BEGIN = '(';
        //calculation flag
        private const char TXT_APDU_CALCULATE_BEGIN = '<';

        /// <summary>
        /// Hex command heads that scripts start from. Some stop short of a full header: LOAD takes
        /// the block number as P2, EXTERNAL AUTHENTICATE the security level as P1 and INITIALIZE
        /// UPDATE the key version. Cap_To_Scripts_GP patches single characters of the LOAD and
        /// INSTALL heads after inserting them, so their lengths and digit positions matter.
        /// </summary>
        private const string TXT_APDU_HEAD_LOAD = "80E800";
        private const string TXT_APDU_HEAD_DELETE = "80E40080";
        private const string TXT_APDU_HEAD_INSTALL = "80E60000";
        private const string TXT_APDU_HEAD_EXT_AUTH = "8482";
        private const string TXT_APDU_HEAD_INIT_UPD = "8050";
        private const string TXT_APDU_HEAD_SELECT = "00A40400";
        //load file tag
        private const string TXT_TAG_EXE_LOAD_FILE = "4F";
        /// <summary>
        /// Tags used when building data: C4 before the CAP bytes in the load file block, 4F before
        /// an AID in DELETE data, and C9 before the application parameters in install data.
        /// </summary>
        private const string TXT_TAG_LOAD_FILE = "C4";
        private const string TXT_TAG_APP_SPEC_PARAM = "C9";

        //the JC/JCOP cap lead char
        private const string TXT_CAP_HEAD = "504B";

        /// <summary>
        /// Two load modes that differ only in the default LOAD data length: 255 bytes for
        /// CAP_MODE_GP and 246 for CAP_MODE_TCK, as switchCapMode sets them.
        /// </summary>
        public const byte CAP_MODE_GP = 1;
        public const byte CAP_MODE_TCK = 2;
        /// <summary>
        /// Current mode; it starts as CAP_MODE_GP with CAP_MODE_LENGTH at 255, and switchCapMode
        /// changes the two fields together.
        /// </summary>
        private static int m_capMode = CAP_MODE_GP;
        /// <summary>
        /// Default LOAD data length before secure messaging overhead, copied into
        /// APDU_MAX_LEN_DATA_FIELD by each Cap_To_Scripts_GP call. changeLC can set any byte value
        /// here without changing the mode.
        /// </summary>
        private static byte CAP_MODE_LENGTH = 255;

        /// <summary>
        /// Toggles between the two modes and resets the length to that mode's default, so a value
        /// set through changeLC is lost on the next toggle. Returns the new mode, e.g. 2 on the
        /// first call from the start state.
        /// </summary>
        public static int switchCapMode()
        {
            if (m_capMode == CAP_MODE_TCK)
            {
                CAP_MODE_LENGTH = 255;
                m_capMode = CAP_MODE_GP;
            }
            else if (m_capMode == CAP_MODE_GP)
            {
                CAP_MODE_LENGTH = 246;
                m_capMode = CAP_MODE_TCK;
            }

            return m_capMode;
        }

        /// <summary>
        /// Parses lc as hex and stores it as the LOAD data length. The byte cast keeps only the low
        /// eight bits: "F0" stores and returns 240, and "1F0" also stores 240. Text that is not hex
        /// is logged, leaves the length as it was and returns -1.
        /// </summary>
        public static int changeLC(String lc)
        {
            try
            {
                int val = Convert.ToInt32(lc, 16);
                CAP_MODE_LENGTH = (byte)val;
                return CAP_MODE_LENGTH & 0xFF;
            }
            catch (Exception ex)
            {
                Console.WriteLine("changeLC: " + ex.Message);
            }

            return -1;
        }

        //script notation
        public const char TXT_SCRIPT_NOTATION = ';';

        //scripts
        private const string TXT_SCRIPT_SELECT = ".SELECT";
        /// <summary>
        /// Directive words matched in GetBatScripts after the line is upper-cased and one leading
        /// ';' is removed; pairs such as .SELECT and ./SELECT, or .SEND and ./SEND, lead to the
        /// same case.
        /// </summary>
        private const string TXT_SCRIPT_SELECT1 = "./SELECT";
        private const string TXT_SCRIPT_SET_KEY = ".SET-KEY";
        private const string TXT_SCRIPT_PUT_KEY = ".PUT-KEY";
        private const string TXT_SCRIPT_AUTH = ".AUTH";
        /// <summary>
        /// .CARD and .CARD-INFO share one case in GetBatScripts, so both give the same three status
        /// commands.
        /// </summary>
        public const string TXT_SCRIPT_GET_CARD_INFOR = ".CARD";//list status
        private const string TXT_SCRIPT_DELETE = ".DELETE";
        private const string TXT_SCRIPT_INSTALL = ".INSTALL";
        public const string TXT_SCRIPT_GET_CARD_INFORE = ".CARD-INFO";
        private const string TXT_SCRIPT_SEND = "./SEND";
        private const string TXT_SCRIPT_SEND1 = ".SEND";

        //探索分析文件（扩展名cap为探索文件分析函数的输入值而需要的文件）的规则解说

        //C4长度占用规则
        //超过127字节则用一个N字节表示长度
        //超过255个字节则用两个字节表示长度

        //ZIP文件中分析CAP文件需要搜索的文件头

        //Tag 的第一字节的定义
        private const byte TLV_T_B1_b2_MASK_CONTRUCTED = 0x20;
        /// <summary>
        /// Bits of the first tag byte read by Data_To_TlvLike: 0x20 set marks a constructed tag,
        /// whose value is parsed as further TLVs, and all five low bits set mark a tag that goes on
        /// into later bytes, each with bit 8 set while another follows.
        /// </summary>
        private const byte TLV_T_B1_b2_PRIMITIVE = 0x00;
        private const byte TLV_T_B1_b2_CONTRUCTED = 0x20;
        private const byte TLV_T_B1_b51_MASK_SUBBYTES = 0x1F;
        private const byte TLV_T_B1_b51_SUBBYTES = 0x1F;
        //Tag 的第二字节之后（可选）的定义
        private const byte TLV_T_B2X_b8_MASK_ANOTHER_BYTE = 0x80;
        private const byte TLV_T_B2X_b8_ANOTHER_BYTE = 0x80;
        private const byte TLV_T_B2X_b8_LAST_BYTE = 0x80;
        //Length 的第一字节的定义
        private const byte TLV_L_B1_B8_MASK_MORE_BYTE = 0x80;
        /// <summary>
        /// A first length byte with bit 8 set holds in its low seven bits the count of length bytes
        /// that follow, e.g. 82 0104 means 260; otherwise the byte is the length itself.
        /// </summary>
        private const byte TLV_L_B1_B8_MORE_BYTE = 0x80;
        private const byte TLV_L_B1_B8_ONE_BYTE = 0x0;

        /// <summary>
        /// ZIP record signatures as they appear in upper-case hex. Cap_To_Analysis compares the
        /// eight characters at its position with these to choose how to split the next record.
        /// </summary>
        private const string ZIP_LOAD_FILE_HEAD = "504B0304";
        private const string ZIP_DATA_DESCRIPTOR = "504B0708";
        private const string ZIP_CENTRAL_DIR_STRUCT_HEAD = "504B0102";
        private const string ZIP_CENTRAL_DIR_STRUCT_END = "504B0506";
        /// <summary>
        /// States of Cap_To_Analysis: LOAD_FILE after a local header whose version field reads 1400
        /// and method field 0800 in the text, so the bytes that follow are skipped up to the next
        /// data descriptor; INVALID otherwise.
        /// </summary>
        private const int ZIP_STATUS_INVALID = 0;//which can not recognize
        private const int ZIP_STATUS_LOAD_FILE = 0x01;//local extend file header
        private const int ZIP_STATUS_CENTRAL_DIRECTORY = 0x02;//central directory file header

        /// <summary>
        /// Message of the last GetBatScripts failure. It is only set on paths that return null, and
        /// GetLastErrMsg hands it out once and clears it.
        /// </summary>
        private static string s_errorMsg = null;
        /// <summary>
        /// One GP_Services instance for the whole class: .SET-KEY stores keys into it, and .PUT-KEY
        /// uses it to work out key check values.
        /// </summary>
        private static GP_Services s_Gp_Services = GP_Services.GetInstance(false);

        /// <summary>
        /// Turns a trace with "=&gt;" command bytes and "&lt;=" response bytes into one script line
        /// per exchange: the command with spaces after CLA, INS, P1, P2, Lc and the data, then
        /// "[response data](status word)". Returns null when no "=&gt;" is followed by a space.
        /// Only two-character tokens are read; longer or shorter ones are passed over.
        /// </summary>
        public static string Jcop_To_APDU(string src)
        {
            int offset = 0;
            int ipos, apduLength, srcLength;
            StringBuilder strBuilder = new StringBuilder();
            StringBuilder respBuilder = new StringBuilder();
            StringBuilder currentBuilder;
            string temp = "";
            // Start of the current command line inside strBuilder; the header spacing offsets
            // below are counted from it.
            int lastIndex = 0;

            // Tokens are found by single spaces, so pairs of spaces are merged before scanning.
            src = src.Replace("  ", " ");
            srcLength = src.Length;

            // Scanning begins after the first "=>" and the space that follows it; any text before
            // it is ignored.
            offset = src.IndexOf(TXT_C_APDU, offset);
            if ((offset != -1) && ((offset + TXT_C_APDU.Length) < srcLength))
            {
                offset = src.IndexOf(' ', offset + TXT_C_APDU.Length) + 1;
                if (offset == 0)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            // Bytes go to strBuilder while a command is read and to respBuilder after a "<=".
            currentBuilder = strBuilder;
            lastIndex = 0;
            // A token is taken only when a space follows it; at the first token with none after it
            // the loop ends, so the last byte must be followed by a space to be read.
            for (; offset < srcLength; )
            {
                ipos = src.IndexOf(' ', offset);
                // A two-character token that parses as hex is a byte of the current side. Any
                // other, such as the markers, makes Convert.ToByte throw; it is written to the
                // console and handled in the catch block.
                if ((ipos - offset) == 2)
                {
                    try
                    {
                        temp = src.Substring(offset, 2);
                        Convert.ToByte(temp, 16);
                        currentBuilder.Append(temp);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Jcop_To_APDU: " + temp + "\r\n" + ex.Message);

                        // Only the two markers change state; any other two-character token that is
                        // not hex is dropped.
                        if (temp == TXT_R_APDU)
                        {
                            currentBuilder = respBuilder;
                        }
                        else if (temp == TXT_C_APDU)
                        {
                            // A new "=>" closes the previous exchange. The last four response
                            // characters are the status word and the rest is response data:
                            // 6F109000 gives [6F10](9000), 9000 gives [](9000), and fewer than
                            // four characters give []().
                            apduLength = respBuilder.Length;
                            if (apduLength == 4)
                            {
                                strBuilder.AppendFormat("[]({0})\r\n", respBuilder.ToString());
                            }
                            else if (apduLength > 4)
                            {
                                strBuilder.AppendFormat("[{0}]({1})\r\n", respBuilder.ToString(0, (apduLength - 4)), respBuilder.ToString((apduLength - 4), 4));
                            }
                            else
                            {
                                strBuilder.AppendLine("[]()");
                            }

                            // The header is spaced only when the line holds at least ten
                            // characters. Lc is read from characters 8-9 and doubled to a
                            // character count; spaces go in from right to left so each earlier
                            // offset still points at unshifted text. E.g. 00A40400023F00 with Lc
                            // 02 gets spaces at 14, 10, 8, 6, 4 and 2: 00 A4 04 00 02 3F00.
                            apduLength = strBuilder.Length - lastIndex;
                            if (apduLength >= 10)
                            {
                                apduLength = (Convert.ToByte(strBuilder.ToString(lastIndex + 8, 2), 16) << 1);
                                if (apduLength < strBuilder.Length)
                                {
                                    strBuilder.Insert(lastIndex + apduLength + 10, " ");
                                }

                                strBuilder.Insert(lastIndex + 10, " ");
                                strBuilder.Insert(lastIndex + 8, " ");
                                strBuilder.Insert(lastIndex + 6, " ");
                                strBuilder.Insert(lastIndex + 4, " ");
                                strBuilder.Insert(lastIndex + 2, " ");
                            }

                            // Clear the response and return to the command side; lastIndex moves
                            // to where the next command line will start.
                            respBuilder.Remove(0, respBuilder.Length);
                            currentBuilder = strBuilder;
                            lastIndex = strBuilder.Length;
                        }
                    }
                }
                else if (ipos == -1)
                {
                    break;
                }

                offset = ipos + 1;
            }

            // The final exchange has no closing "=>", so it is written out here the same way.
            apduLength = respBuilder.Length;
            if (apduLength == 4)
            {
                strBuilder.AppendFormat("[]({0})\r\n", respBuilder.ToString());
            }
            else if (apduLength > 4)
            {
                strBuilder.AppendFormat("[{0}]({1})\r\n", respBuilder.ToString(0, (apduLength - 4)), respBuilder.ToString((apduLength - 4), 4));
            }
            else
            {
                strBuilder.AppendLine("[]()");
            }

            apduLength = strBuilder.Length - lastIndex;
            if (apduLength >= 10)
            {
                apduLength = (Convert.ToByte(strBuilder.ToString(lastIndex + 8, 2), 16) << 1);
                if (apduLength < strBuilder.Length)
                {
                    strBuilder.Insert(lastIndex + apduLength + 10, " ");
                }

                strBuilder.Insert(lastIndex + 10, " ");
                strBuilder.Insert(lastIndex + 8, " ");
                strBuilder.Insert(lastIndex + 6, " ");
                strBuilder.Insert(lastIndex + 4, " ");
                strBuilder.Insert(lastIndex + 2, " ");
            }

            return strBuilder.ToString();
        }

        /**
        * remove the APDU prefix string, make the remain data string only which can be recognize by other translation function
        * 
        * the apdu is packed one group line by line
        **/
        public static string APDU_To_Data(string[] src)
        {
            // Collects the data fields of script lines into one hex string. After spaces are
            // removed, a line is kept only when its fourth character, the low digit of INS, is '8'
            // (e.g. 80E8...), so comments, empty lines and other commands are passed over. The
            // data taken is the Lc bytes that follow the five-byte header.
            string strTemp;
            int length = 0, index = 0;
            StringBuilder dataBuilder = new StringBuilder();

            foreach (string line in src)
            {
                strTemp = line.Replace(TXT_SPLIT_SPACE.ToString(), "");

                if (strTemp.Length == 0)
                {
                    continue;
                }
                else if ((strTemp)[0] == TXT_SCRIPT_NOTATION)
                {
                    continue;
                }
                else if ((strTemp.Length < 4) || ((strTemp)[3] != TXT_APDU_INS_STORE_DATA))
                {//delete the response field, maintain only the command field with data
                    continue;
                }

                // A '[' at or before character 10 means response data sits where a data field
                // would begin, so such a line adds nothing.
                index = strTemp.IndexOf(TXT_APDU_EXP_DATA_BEGIN);

                if (strTemp.Length > (10))
                {
                    if ((index > (10)) || (index == -1))
                    {
                        try
                        {
                            // Lc from characters 8-9, doubled to a hex character count: FF takes
                            // 510 characters from character 10 on, which leaves out a trailing
                            // status such as (9000).
                            length = Convert.ToByte(strTemp.Substring(8, 2), 16) << 1;//convert the length field to byte 
                        }
                        catch (Exception ex)
                        {
                            // A non-hex Lc skips only this line.
                            Console.WriteLine("APDU_To_Data: " + strTemp.Substring(8, 2) + "\r\n" + ex.Message);
                            continue;
                        }

                        dataBuilder.Append(strTemp.Substring((10), length));
                    }
                }
            }

            return dataBuilder.ToString();
        }

        /// <summary>
        /// add the Tag-Length-Value array structure
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static string Data_To_TlvLike(string src)
        {
            // Lays out hex as TLVs: a space after each tag and length, and a line break plus
            // indent after each primitive value. index walks the byte array while length walks the
            // text, which grows with every insertion, so each text offset includes the characters
            // already inserted. Odd-length or non-hex input gives null.
            byte[] srcBuffer;
            int index, length, length1, count, valueLen, first;
            StringBuilder descBuilder;
            // Separator after each value: a line break and the current indent. It starts at one
            // space and gains one for each constructed tag met.
            StringBuilder blankBuilder = new StringBuilder("\r\n ");

            // Spaces and line breaks are removed, so an earlier layout can be fed back in.
            src = src.Replace(TXT_SPLIT_SPACE.ToString(), "").Replace("\r", "").Replace("\n", "");
            if ((src.Length & 1) == 1)
            {
                return null;
            }

            srcBuffer = new byte[src.Length >> 1];
            // count is the number of bytes converted, -1 when the text is not hex.
            count = ProcCharacter.ToBytes(src, srcBuffer, 0);
            if (count == -1)
            {
                return null;
            }

            descBuilder = new StringBuilder(src);
            length = 0;
            index = 0;
            // E.g. 5003414243 gives "50 03 414243" and a line break; 6F03500141 gives "6F 03 ", a
            // deeper indent, and then 50 01 41 parsed inside the constructed value.
            while (index < count)
            {
                // Tag bytes 0x01-0x0C take a fixed form of one tag byte and a two-byte length,
                // e.g. 01 0003 AABBCC is laid out as "01 0003 AABBCC".
                if ((srcBuffer[index] >= 0x01) && (srcBuffer[index] <= 0x0C))//compatible with visa simple tye: 0x9F51 for counters use in qVSDC
                {
                    //Tag
                    index = index + 1;
                    length = length + 2;
                    descBuilder.Insert(length, TXT_SPLIT_SPACE);
                    length = length + 1;

                    //Length
                    length = length + 4;
                    // Big-endian: bytes 01 04 give 260.
                    valueLen = (srcBuffer[index] << 8) | (srcBuffer[index + 1] & 0xFF);
                    index = index + 2;
                    descBuilder.Insert(length, TXT_SPLIT_SPACE);
                    length = length + 1;
                }
                else
                {
                    // length1 counts the tag bytes; each takes two characters of text, so length
                    // moves by length1 << 1 to reach the end of the tag.
                    length1 = 0;
                    first = srcBuffer[index];
                    if ((srcBuffer[index] & TLV_T_B1_b51_MASK_SUBBYTES) == TLV_T_B1_b51_SUBBYTES)//according to the first byte to check the tag length
                    {
                        index++;
                        length1++;
                        while ((srcBuffer[index] & TLV_T_B2X_b8_MASK_ANOTHER_BYTE) == TLV_T_B2X_b8_ANOTHER_BYTE)
                        {
                            index++;
                            length1++;
                        }
                    }
                    else
                    {
                        index++;
                        length1++;
                    }

                    length = length + (length1 << 1);//Tag
                    descBuilder.Insert(length, TXT_SPLIT_SPACE);
                    length = length + 1;

                    // Long form, e.g. 82 0104. The low seven bits give the count of length bytes,
                    // and more than five gives null; length steps past the 82 and the value length
                    // is read as hex from the next count * 2 characters of the text, here 0x0104 =
                    // 260. One space goes after all length bytes.
                    if ((srcBuffer[index] & TLV_L_B1_B8_MASK_MORE_BYTE) == TLV_L_B1_B8_MORE_BYTE)
                    {
                        length1 = srcBuffer[index] & 0x7F;
                        if (length1 > 5)
                        {
                            return null;
                        }

                        index++;
                        length = length + 2;//Length
                        valueLen = Convert.ToInt32(descBuilder.ToString(length, length1 << 1), 16);
                        length = length + (length1 << 1);
                        index += length1;
                        descBuilder.Insert(length, TXT_SPLIT_SPACE);
                        length = length + 1;
                    }
                    else
                    {
                        // Short form: the byte is the length, e.g. 05 for five value bytes.
                        valueLen = srcBuffer[index];
                        length = length + 2;
                        index++;
                        descBuilder.Insert(length, TXT_SPLIT_SPACE);
                        length = length + 1;
                    }

                    // A constructed tag's value holds nested TLVs: each following TLV is indented
                    // one more space and the value is parsed on. A primitive value is skipped
                    // below.
                    if ((first & TLV_T_B1_b2_MASK_CONTRUCTED) == TLV_T_B1_b2_CONTRUCTED)
                    {
                        blankBuilder.Append(TXT_SPLIT_SPACE);
                        descBuilder.Insert(length, blankBuilder);
                        length = length + blankBuilder.Length;
                        continue;
                    }
                }

                // The prefixed form and primitive tags reach this point. The value is skipped
                // whole, and the text offset moves by two characters per byte.
                length = length + (valueLen << 1);
                index += valueLen;
                try
                {
                    // Inserting past the end of the text throws when a value is shorter than its
                    // length says; this is logged and the layout built so far is returned.
                    descBuilder.Insert(length, blankBuilder);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Data_To_TlvLike: " + length.ToString("X2") + "\n" + ex.Message);
                    break;
                }
                length = length + blankBuilder.Length;
            }

            return descBuilder.ToString();
        }

        /// <summary>
        /// collect the CAP components in the order of the IJC file
        /// </summary>
        /// <param name="src"></param>
        /// <param name="strBuilder"></param>
        /// <returns>0 on success, -1 for an unknown component</returns>
        public static int Binary_To_IjcFile(string[] src, StringBuilder strBuilder)
        {
            // Writes CAP component lines into strBuilder in another order. Each line, spaces
            // removed, starts with its tag byte 01-0C in upper-case hex, and the order changes
            // only once component 03 directly follows 02. E.g. 01 02 03 04 05 06 07 08 09 0A 0B 0C
            // becomes 01 02 04 03 06 07 08 0A 05 09 0B, and 0C is dropped.
            string strTemp;
            string temp = null;
            bool isReordering = false;
            // Tag digit of the last component written directly; reordering starts only when it is
            // '2' as 03 arrives.
            char lastTag = '0';

            foreach (string line in src)
            {
                strTemp = line.Replace(TXT_SPLIT_SPACE.ToString(), "");

                // Lines shorter than two characters, of odd length, or whose first two characters
                // are not '0' followed by a non-zero character are passed over.
                if ((strTemp.Length < 2) ||
                    ((strTemp.Length & 1) == 1) ||
                    (strTemp[1] == '0') ||
                    (strTemp[0] != '0'))
                {
                    continue;
                }

                if ((strTemp[1] == '3') && (lastTag == '2'))
                {
                    isReordering = true;
                    temp = strTemp;
                    continue;
                }

                if (isReordering)
                {
                    // While reordering, temp holds components kept back: 05 writes out what is
                    // held and is kept itself, 09 and 0B join what is held, 0A is written ahead of
                    // it, and 0C is dropped. Other tags fall through and are written at once.
                    if (strTemp[1] == '5')
                    {
                        if (temp != null)
                        {
                            strBuilder.Append(temp);
                        }

                        temp = strTemp;
                        continue;
                    }

                    if (strTemp[1] == '9')
                    {
                        temp += strTemp;
                        continue;
                    }

                    if (strTemp[1] == 'A')
                    {
                        strBuilder.Append(strTemp);
                        strBuilder.Append(temp);
                        temp = null;
                        continue;
                    }

                    if (strTemp[1] == 'B')
                    {
                        if (temp == null)
                        {
                            temp = strTemp;
                        }
                        else
                        {
                            temp += strTemp;
                        }
                        continue;
                    }

                    if (strTemp[1] == 'C')
                    {
                        continue;
                    }
                }

                // Tags 1-9 are written as they come. Before reordering starts, A-C are neither
                // written nor an error; any other second character, including lower-case a-c,
                // returns -1 with strBuilder already partly filled.
                if ((strTemp[1] >= '1') && (strTemp[1] <= '9'))
                {
                    strBuilder.Append(strTemp);
                    lastTag = strTemp[1];
                }
                else if ((strTemp[1] < 'A') || (strTemp[1] > 'C'))
                {
                    return -1;
                }
            }

            // Components still held at the end, such as 0B in the example, go last.
            if (temp != null)
            {
                strBuilder.Append(temp);
            }

            return 0;
        }

        /// <summary>
        /// according to the JC Simulator protocol, analysis data and attach Tag-Length descriptor infor
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static string Cap_To_Analysis(string src)
        {
            // Splits the hex of a CAP archive into its ZIP records and components, one field per
            // space-separated group with a blank line between records. Each pass reads eight
            // characters at index and chooses a record type; each branch inserts separators and
            // moves index past what it split. ZIP counts are little-endian, so they are read from
            // four hex characters and byte-swapped. Returns null on odd or empty input, on a
            // record it cannot place, or when a read runs past the text.
            int index = 0, length = 0, status = ZIP_STATUS_INVALID;
            StringBuilder srcBuilder = null;
            string tag;
            int length1 = 0, length2 = 0;
            int endCdSettingCount = 0, tempCount = 0, commonAttrCount = 0;
            bool isIgnoreTag = true;

            // Spaces and line breaks are removed and the text upper-cased, so the hex signatures
            // compare by plain string equality.
            src = ProcCharacter.Remove(src, " \r\n").ToUpper();
            srcBuilder = new StringBuilder(src);
            if (((src.Length & 1) == 1) || (src.Length == 0))
            {
                return null;
            }

            index = 0;
            // When the first local header is not at the start, the text before it is kept as one
            // block ended by a blank line and index points at the header. With no header anywhere,
            // parsing starts at the beginning.
            index = srcBuilder.ToString().IndexOf(ZIP_LOAD_FILE_HEAD, index);
            if (index > 0)
            {
                srcBuilder.Insert(index, "\r\n\r\n");
                index += 4;
            }
            else if (index == -1)
            {
                isIgnoreTag = true;
                index = 0;
            }

            try
            {
                // Each pass leaves index just after the separator it inserted; the loop ends when
                // index reaches the end of the text exactly.
                while (index < srcBuilder.Length)
                {
                    tag = srcBuilder.ToString(index, ZIP_LOAD_FILE_HEAD.Length);
                    if (tag == ZIP_LOAD_FILE_HEAD)
                    {
                        // Local file header: signature, then two-byte version, flags, method, time
                        // and date, four-byte CRC, compressed and uncompressed sizes, and two-byte
                        // name and extra lengths, then the name and the extra field, each group
                        // followed by a separator.
                        status = ZIP_STATUS_LOAD_FILE;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        // A version field other than 1400 or a method field other than 0800 leaves
                        // the state INVALID, so the data that follows is read as a component or
                        // skipped by commonAttrCount rather than searched for a data descriptor.
                        if (srcBuilder.ToString(index, 4) != "1400")
                        {
                            status = ZIP_STATUS_INVALID;
                        }

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        if (srcBuilder.ToString(index, 4) != "0800")
                        {
                            status = ZIP_STATUS_INVALID;
                        }

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        // Compressed size: only its first four characters, the low two bytes, are
                        // read and swapped, e.g. 2A010000 gives 2A01 and so 0x012A = 298. It skips
                        // an entry's data when that data is not a component.
                        commonAttrCount = Convert.ToInt32(srcBuilder.ToString(index, 4), 16);
                        commonAttrCount = ((commonAttrCount >> 8) & 0xFF) | ((commonAttrCount << 8) & 0xFF00);
                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        // Swapped the same way: 0A00 gives 10 name bytes, skipped as 20
                        // characters.
                        length2 = Convert.ToInt32(srcBuilder.ToString(index, 4), 16);//name length
                        length2 = ((length2 >> 8) & 0xFF) | ((length2 << 8) & 0xFF00);
                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        length1 = Convert.ToInt32(srcBuilder.ToString(index, 4), 16);//extend length
                        length1 = ((length1 >> 8) & 0xFF) | ((length1 << 8) & 0xFF00);
                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        if (length2 > 0)//file packing head file length
                        {
                            index = index + (length2 << 1);
                        }

                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        if (length1 > 0)//extend filed for file packing parameters
                        {
                            index = index + (length1 << 1);
                        }

                        // A line break after the header, so the entry's data starts its own line.
                        srcBuilder.Insert(index, "\r\n");
                        index += 2;
                    }
                    else if (status == ZIP_STATUS_LOAD_FILE)
                    {
                        // After a header in state LOAD_FILE, the data up to the next data
                        // descriptor stays in one piece; with no descriptor after it, null is
                        // returned. The descriptor is split into signature, CRC, compressed and
                        // uncompressed size, eight characters each, and the state resets.
                        commonAttrCount = 0;
                        index = srcBuilder.ToString().IndexOf(ZIP_DATA_DESCRIPTOR, index);
                        if (index < 0)
                        {
                            return null;
                        }

                        srcBuilder.Insert(index, "\r\n");
                        index += 2;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, "\r\n\r\n\r\n");
                        index += 6;
                        status = ZIP_STATUS_INVALID;
                    }
                    else if (((tag[0] == '0') && (((tag[1] >= '1') && (tag[1] <= '9')) || ((tag[1] >= 'A') && (tag[1] <= 'C')))))
                    {
                        // A component: tag byte, a two-byte big-endian size, then size bytes of
                        // body, e.g. 01, 0010 and 32 characters. It ends with a blank line, and
                        // commonAttrCount is cleared so it cannot be used to skip the next record.
                        index += 2;
                        srcBuilder.Insert(index, ' ');
                        index += 1;

                        length = Convert.ToInt32(srcBuilder.ToString(index, 4), 16);
                        if (((length + 3) != commonAttrCount) && (!isIgnoreTag))
                        {
                            return null;
                        }
                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        if (length > 0)
                        {
                            index = index + (length << 1);
                        }

                        srcBuilder.Insert(index, "\r\n");
                        srcBuilder.Insert(index, "\r\n");
                        index += 4;
                        commonAttrCount = 0;
                    }
                    else if (tag == ZIP_CENTRAL_DIR_STRUCT_HEAD)
                    {
                        // Central directory header: the same fixed fields as the local header plus
                        // more, then name, extra and a third length, each swapped; after the name,
                        // the extra field and the bytes of the third length are skipped together
                        // before a blank line.
                        commonAttrCount = 0;
                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        length2 = Convert.ToInt32(srcBuilder.ToString(index, 4), 16);
                        length2 = ((length2 >> 8) & 0xFF) | ((length2 << 8) & 0xFF00);
                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        length1 = Convert.ToInt32(srcBuilder.ToString(index, 4), 16);
                        length1 = ((length1 >> 8) & 0xFF) | ((length1 << 8) & 0xFF00);
                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        // Third swapped length, skipped together with the extra field after the
                        // name.
                        tempCount = Convert.ToInt32(srcBuilder.ToString(index, 4), 16);
                        tempCount = ((tempCount >> 8) & 0xFF) | ((tempCount << 8) & 0xFF00);
                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        if (length2 > 0)
                        {
                            index = index + (length2 << 1);
                        }

                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        if (length1 > 0)
                        {
                            index = index + (length1 << 1);
                        }

                        if (tempCount > 0)
                        {
                            index = index + (tempCount << 1);
                        }

                        srcBuilder.Insert(index, "\r\n\r\n");
                        index += 4;
                    }
                    else if (tag == ZIP_CENTRAL_DIR_STRUCT_END)
                    {
                        // End of central directory record; its last swapped length counts trailing
                        // bytes that are skipped before the final line break.
                        commonAttrCount = 0;

                        index = index + 8;//sign
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;//disk number
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;//first disk number
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;//directory number
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 4;//total directory number
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;//size
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        index = index + 8;//offset
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        endCdSettingCount = Convert.ToInt32(srcBuilder.ToString(index, 4), 16);
                        endCdSettingCount = ((endCdSettingCount >> 8) & 0xFF) | ((endCdSettingCount << 8) & 0xFF00);

                        index = index + 4;
                        srcBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index += 1;

                        if (endCdSettingCount > 0)
                        {
                            index = index + (endCdSettingCount << 1);
                        }

                        srcBuilder.Insert(index, "\r\n");
                        index += 2;
                    }
                    else if (commonAttrCount > 0)
                    {
                        // Data after a header that is neither a component nor another record is
                        // skipped by the header's compressed size, e.g. 298 bytes as 596
                        // characters.
                        index = index + (commonAttrCount << 1);
                        srcBuilder.Insert(index, "\r\n\r\n");
                        index += 4;
                    }
                    else
                    {
                        // Nothing matched and there is no size to skip by, so the layout stops
                        // with null.
                        Console.WriteLine("Cap_To_Analysis: format error");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cap_To_Analysis: " + ex.Message);
                return null;
            }

            return srcBuilder.ToString();
        }

        /// <summary>
        /// LC = 255 for 80E8 and 80E6
        /// </summary>
        /// <param name="strBuilder"></param>
        /// <returns></returns>
        public static string Cap_To_Scripts_GP(StringBuilder strBuilder, Struct_Cap_Install_Param struct_Cap_Param)
        {
            // Builds a GlobalPlatform load-and-install script around the component hex in
            // strBuilder, which is changed in place and returned as text. Most parts are added
            // with Insert(0, ...), so they read in the output in the reverse of the order the code
            // adds them: the 80D5 and .RESET lines, key line, SELECT, authentication, DELETEs,
            // INSTALL for load, the LOAD blocks, then INSTALL lines and a .CARD-INFO line. A null
            // strBuilder or data over 65535 bytes gives an empty string.
            StringBuilder strBuilder1 = new StringBuilder();
            string temp;
            int index;
            byte block, length;
            int index1 = 0;
            int capLength = 0;

            if (strBuilder == null)
            {
                return "";
            }

            // Wraps the data as tag C4 with a BER length: up to 127 bytes one length byte, 128-255
            // as 81 xx, and up to 65535 as 82 xxxx, e.g. 300 bytes give C4 82 012C. The pieces are
            // inserted at 0 in reverse: length, then 81 or 82, then the tag.
            capLength = (strBuilder.Length - index1) >> 1;
            if (capLength <= 255)
            {
                strBuilder.Insert(0, ((strBuilder.Length - index1) >> 1).ToString("X2"));
            }
            else if (capLength <= 65535)
            {
                strBuilder.Insert(0, ((strBuilder.Length - index1) >> 1).ToString("X4"));
            }
            else
            {
                return "";
            }

            if (capLength >= 128)
            {
                if (capLength <= 255)
                {
                    strBuilder.Insert(0, "81");
                }
                else
                {
                    strBuilder.Insert(0, "82");
                }
            }
            strBuilder.Insert(0, TXT_TAG_LOAD_FILE);

            index = 0;
            block = 0;
            var value = 0;
            // Data per LOAD block: the mode length, minus 8 bytes when the level names CMAC and 15
            // more when it names CENC, e.g. 255 with neither, 247 with CMAC and 232 with both.
            APDU_MAX_LEN_DATA_FIELD = CAP_MODE_LENGTH;

            // The level is read in upper case, here and for the EXTERNAL AUTHENTICATE level below.
            string secLevel = struct_Cap_Param.Sec_Level.ToUpper();
            if (secLevel.IndexOf("CMAC") >= 0)
            {
                APDU_MAX_LEN_DATA_FIELD -= 8;
            }

            if (secLevel.IndexOf("CENC") >= 0)
            {
                APDU_MAX_LEN_DATA_FIELD -= 15;
            }
            // Splits the text into LOAD commands: each block gets 80E800, its number as P2, Lc and
            // a space before the data, and (9000) with a line break after it. Everything after
            // index is still raw data, so Length - index is what remains; e.g. 600 bytes at 255
            // per block give Lc FF, FF and 5A for blocks 00, 01 and 02.
            while (index < strBuilder.Length)
            {
                // value keeps the start of the current block, so after the loop it points at the
                // last one; the loop runs at least once because the C4 header is always there.
                value = index;
                strBuilder.Insert(index, TXT_APDU_HEAD_LOAD);
                index += TXT_APDU_HEAD_LOAD.Length;

                strBuilder.Insert(index, block.ToString("X2"));
                index += 2;
                if ((strBuilder.Length - index) > (APDU_MAX_LEN_DATA_FIELD << 1))
                {
                    length = APDU_MAX_LEN_DATA_FIELD;
                }
                else
                {
                    length = (byte)((strBuilder.Length - index) >> 1);
                }

                strBuilder.Insert(index, length.ToString("X2") + ' ');
                index += 3;
                index += length << 1;

                strBuilder.Insert(index, "(9000)\r\n");
                index += 8;

                block += 1;
            }

            //mark the last block
            strBuilder[value + 4] = TXT_APDU_INS_STORE_DATA;

            #region Generate delete original applets script
            // INSTALL for load data: the package AID and the security domain AID, each after a
            // length byte, then three empty fields. E.g. AIDs of 5 and 8 bytes give 18 data bytes,
            // Lc 12.
            temp = Struct_Cap_Install_Param.Struct_Cap_Applet.PackageAid;
            strBuilder1.Append((temp.Length >> 1).ToString("X2") + temp);
            temp = struct_Cap_Param.Issuer_Sec_Domain;
            strBuilder1.Append((temp.Length >> 1).ToString("X2") + temp);
            strBuilder1.Append("000000");
            strBuilder.Insert(0,
                TXT_APDU_HEAD_INSTALL +
                (strBuilder1.Length >> 1).ToString("X2") + TXT_SPLIT_SPACE +
                strBuilder1 + "(9000)\r\n");
            // Index 5 is the second P1 digit of the INSTALL head just inserted at 0, making P1 02;
            // this must run before anything else is inserted in front of it.
            strBuilder[5] = '2';//change INSTALL "for loading" using instance
            strBuilder.Insert(0, ";start upload cap file\r\n");
            strBuilder.Insert(0, "\r\n"); 
            strBuilder1.Length = 0;

            //delete PackageAid
            temp = Struct_Cap_Install_Param.Struct_Cap_Applet.PackageAid;
            // DELETE lines are 80E40080, Lc, a space, then 4F with the AID; unlike the other
            // commands they carry no expected status. Each is inserted at 0, so the package DELETE
            // ends up after those of the applets and instances.
            strBuilder1.Append(TXT_TAG_EXE_LOAD_FILE + (temp.Length >> 1).ToString("X2"));
            strBuilder1.Append(temp);
            strBuilder.Insert(0,
                TXT_APDU_HEAD_DELETE +
                (strBuilder1.Length >> 1).ToString("X2") +
                TXT_SPLIT_SPACE +
                strBuilder1 + "\r\n");

            // For each applet, a DELETE of its applet AID and, when different, of its instance
            // AID; by inserting at 0, the instance line comes before the applet line and the last
            // applet's lines come first of all.
            foreach (Struct_Cap_Install_Param.Struct_Cap_Applet capApplets in struct_Cap_Param.Struct_Cap_Applets)
            {
                strBuilder1.Length = 0;
                temp = capApplets.AppletAid;
                strBuilder1.Append(TXT_TAG_EXE_LOAD_FILE + (temp.Length >> 1).ToString("X2"));
                strBuilder1.Append(temp);
                strBuilder.Insert(0,
                    TXT_APDU_HEAD_DELETE +
                    (strBuilder1.Length >> 1).ToString("X2") +
                    TXT_SPLIT_SPACE +
                    strBuilder1 + "\r\n");

                strBuilder1.Length = 0;
                if (temp != capApplets.InstanceAid)
                {
                    strBuilder1.Length = 0;
                    temp = capApplets.InstanceAid;
                    strBuilder1.Append(TXT_TAG_EXE_LOAD_FILE + (temp.Length >> 1).ToString("X2"));
                    strBuilder1.Append(temp);
                    strBuilder.Insert(0,
                        TXT_APDU_HEAD_DELETE +
                        (strBuilder1.Length >> 1).ToString("X2") +
                        TXT_SPLIT_SPACE +
                        strBuilder1 + "\r\n");
                }
            }

            strBuilder.Insert(0, ";Delete original applets\r\n");
            strBuilder.Insert(0, "\r\n");
            #endregion;

            #region Generate KEY script
            // This line keeps ";.AUTH" as its first word after GetBatScripts strips one ';', so
            // that method passes it over, while the single-';' .SET-KEY and .CARD-INFO lines below
            // are still carried out there.
            strBuilder.Insert(0,
                ";;.AUTH " + struct_Cap_Param.KeyVersion + TXT_SPLIT_SPACE + struct_Cap_Param.Sec_Level + "\r\n");
            // The security level byte for EXTERNAL AUTHENTICATE has 02 when the level names "CENC"
            // and 01 when it names "CMAC", in any case; 00 when it names neither.
            value = 0;
            if (secLevel.IndexOf("CENC") >= 0)
            {
                value |= 0x02;
            }
            if (secLevel.IndexOf("CMAC") >= 0)
            {
                value |= 0x01;
            }
            // The level byte goes in as P1; the <...> part after the hex is a tail that
            // GetBatScripts cuts off into restString.
            strBuilder.Insert(0,
                (TXT_APDU_HEAD_EXT_AUTH) + value.ToString("X2") + "0010 <F,RFU,0>(9000)\r\n");
            // INITIALIZE UPDATE with the key version as P1, P2 00, Lc 08 and a fixed eight-byte
            // challenge as data.
            strBuilder.Insert(0,
                (TXT_APDU_HEAD_INIT_UPD) + struct_Cap_Param.KeyVersion + 
                "0008 1122334455667788 <C,RFU,0>(9000)\r\n");
            strBuilder.Insert(0, ";Authentication\r\n");
            strBuilder.Insert(0, "\r\n");

            // SELECT of the issuer security domain AID, so Lc is its length in bytes.
            temp = struct_Cap_Param.Issuer_Sec_Domain;
            strBuilder.Insert(0,
                (TXT_APDU_HEAD_SELECT) + (temp.Length >> 1).ToString("X2") + temp + " (9000)\r\n");
            strBuilder.Insert(0, ";Select issure secure domain\r\n");
            strBuilder.Insert(0, "\r\n");

            // Slash-separated key line, the form GetBatScripts parses with a decimal key version.
            strBuilder.Insert(0,
                ";.SET-KEY " + struct_Cap_Param.KeyVersion + '/' +
                struct_Cap_Param.KeyEnc + '/' + struct_Cap_Param.KeyMac + '/' + struct_Cap_Param.KeyDek);
            strBuilder.Insert(0, "\r\n");
            #endregion

            strBuilder.Insert(0, ".RESET");
            strBuilder.Insert(0, "\r\n");
            // Inserted last, so the 80D5000000() line opens the script, followed by .RESET.
            strBuilder.Insert(0, "80D5000000()");

            // INSTALL for install lines go after the LOAD blocks, one per applet, unless
            // m_isIgnoreApplets is set.
            if (!struct_Cap_Param.m_isIgnoreApplets)
            {
                strBuilder.AppendLine();
                foreach (Struct_Cap_Install_Param.Struct_Cap_Applet capApplets in struct_Cap_Param.Struct_Cap_Applets)
                {
                    strBuilder1.Length = 0;
                    // Install data is built from the back by inserting at 0: the C9 parameters
                    // with their own length, an empty 00 field appended, then privileges, instance
                    // AID, applet AID and package AID, each behind a length byte. E.g. 4 parameter
                    // bytes give 06 C9 04 and the four bytes; 128 or more give C9 81 xx with the
                    // outer length one higher.
                    temp = capApplets.AppSpecParam;

                    length = (byte)(temp.Length >> 1);
                    strBuilder1.Append(length.ToString("X2") + temp);
                    if (length > 127)
                    {
                        strBuilder1.Insert(0, "81");
                        length = (byte)(length + 1);
                    }

                    strBuilder1.Insert(0, TXT_TAG_APP_SPEC_PARAM);
                    length = (byte)(length + 2);
                    strBuilder1.Insert(0, length.ToString("X2"));

                    strBuilder1.Append("00");
                    strBuilder1.Insert(0,
                        (capApplets.AppPrivilege.Length >> 1).ToString("X2") + capApplets.AppPrivilege);

                    temp = capApplets.InstanceAid;
                    strBuilder1.Insert(0, (temp.Length >> 1).ToString("X2") + temp);

                    temp = capApplets.AppletAid;
                    strBuilder1.Insert(0, (temp.Length >> 1).ToString("X2") + temp);

                    temp = Struct_Cap_Install_Param.Struct_Cap_Applet.PackageAid;
                    strBuilder1.Insert(0, (temp.Length >> 1).ToString("X2") + temp);

                    // Lc counts all install data; index 5 is then the second P1 digit, turning
                    // 80E60000 into 80E60C00.
                    strBuilder1.Insert(0, TXT_APDU_HEAD_INSTALL + (strBuilder1.Length >> 1).ToString("X2") + " ");
                    strBuilder1[5] = 'C';
                    strBuilder.AppendLine(strBuilder1.ToString() + "(9000)");
                }
            }

            strBuilder.AppendLine("\r\n;.CARD-INFO");
            return strBuilder.ToString();
        }

        #region INSTALLER
        /// <summary>
        /// Builds a script of 80Bx commands from component lines: three fixed opening lines, each
        /// kept component sent through Convert_To_INSTALLER, 80BA000000, then one 80B8 line per
        /// byte string collected from component 03. Lines are filtered as in Binary_To_IjcFile, and
        /// only components whose second tag character is 1-9 are written.
        /// </summary>
        public static string Cap_To_Scripts_INSTALLER(string[] src)
        {
            StringBuilder strBuilder = new StringBuilder();
            List<string> strList = new List<string>();
            string strTemp;
            string temp = null;

            strBuilder.AppendLine(".reset\r\n");
            strBuilder.AppendLine("00a4040009a00000006203010801\r\n");
            strBuilder.AppendLine("80B0000000\r\n");

            string method;
            int length, index, index1;
            foreach (string line in src)
            {
                strTemp = line.Replace(TXT_SPLIT_SPACE.ToString(), "");

                if (strTemp.Length < 2)
                {
                    continue;
                }

                if (((strTemp.Length & 1) == 1) ||
                    (strTemp[1] == '0') ||
                    (strTemp[0] != '0'))
                {
                    continue;
                }

                // Component 03 must be exactly its declared size plus the three tag and size
                // bytes, else it is skipped. Each of its entries holds a length byte, that many
                // bytes collected in strList, and two bytes passed over; the count byte at
                // characters 6-7 bounds the loop. The component itself is held back in temp.
                if (strTemp[1] == '3')
                {
                    try
                    {
                        length = (Convert.ToInt32(strTemp.Substring(2, 4), 16) + 3) << 1;
                        index1 = Convert.ToInt32(strTemp.Substring(6, 2), 16);
                        if (strTemp.Length != length)
                        {
                            continue;
                        }

                        index = 8;
                        // index advances past each entry; the loop ends after the count or at the
                        // end of the component.
                        while ((index1 > 0) && (index < strTemp.Length))
                        {
                            length = Convert.ToInt32(strTemp.Substring(index, 2), 16) << 1;//length of the file name
                            index += 2;
                            method = strTemp.Substring(index, length);//file name
                            index += length;
                            index += 4;//length of the file parameters
                            strList.Add(method);

                            index1--;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A malformed 03 is logged and dropped; temp keeps whatever was held
                        // before.
                        Console.WriteLine("Cap_To_Scripts_INSTALLER: " + strTemp.Substring(2, 4) + "\r\n" + ex.Message);
                        continue;
                    }

                    temp = strTemp;
                }
                else if (strTemp[1] == '5')
                {
                    // 05 writes out a held 03 and is held in turn; 09 writes out whatever is held
                    // before itself. E.g. 01 02 03 04 05 06 07 08 09 0A 0B 0C gives 01 02 04 03 06
                    // 07 08 05 09, and tags A-C are not written.
                    if (temp != null)
                    {
                        strBuilder.AppendLine(Convert_To_INSTALLER(temp) + "\r\n");
                        temp = null;
                    }

                    temp = strTemp;
                }
                else
                {
                    if ((strTemp[1] == '9') && (temp != null))
                    {
                        strBuilder.AppendLine(Convert_To_INSTALLER(temp) + "\r\n");
                        temp = null;
                    }

                    if ((strTemp[1] >= '1') && (strTemp[1] <= '9'))
                    {
                        strBuilder.AppendLine(Convert_To_INSTALLER(strTemp) + "\r\n");
                    }
                }
            }
            // One 80B8 line per collected string: Lc is its length plus one, then the length byte
            // and the bytes, e.g. 5 bytes give 80B8000006, 05 and ten hex characters.
            strBuilder.AppendLine("80BA000000\r\n");
            foreach (string line in strList)
            {
                strBuilder.AppendLine(
                    "80B80000" + ((line.Length >> 1) + 1).ToString("X2") + ((line.Length >> 1).ToString("X2") + line));
            }
            return strBuilder.ToString();
        }

        /// <summary>
        /// Wraps one component in 80B2 &lt;tag&gt; 0000, then 80B4 &lt;tag&gt; 00 lines, then 80BC
        /// &lt;tag&gt; 0000; the tag is the component's first byte, which is also sent with the
        /// rest of the data. Any exception yields an empty string.
        /// </summary>
        private static string Convert_To_INSTALLER(string data)
        {
            StringBuilder strBuilder = new StringBuilder();
            string tag = null;
            int length = 0;
            int index = 0;
            int length2;

            try
            {
                length = data.Length;
                tag = data.Substring(0, 2);

                strBuilder.AppendLine("80B2" + data.Substring(0, 2) + "0000");

                // Data lines carry at most 64 hex characters, 32 bytes, and the last one takes
                // what is left: 150 characters give chunks of 64, 64 and 22 with Lc 20, 20 and 0B.
                length2 = 64;
                while (index < length)
                {
                    if ((length - index) < 64)
                    {
                        length2 = length - index;
                    }
                    strBuilder.AppendLine("80B4" + tag + "00" + (length2 >> 1).ToString("X2") + data.Substring(index, length2));
                    index += length2;
                }

                strBuilder.AppendLine("80BC" + data.Substring(0, 2) + "0000");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cap_To_INSTALLER: " + ex.Message);
                return "";
            }

            return strBuilder.ToString();
        }
        #endregion

        /// <summary>
        /// split the export file data into its fields
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static string Export_To_Analysis(string src)
        {
            // Splits export-file hex into fields by inserting spaces and line breaks. index is a
            // text offset that counts both the hex and the separators already inserted, so each
            // step moves by a field's hex width, inserts, then steps over the separator. The input
            // must be one run of hex with no spaces; a read past the end throws out of the method.
            StringBuilder strBuilder;
            int index = 0;
            int count;

            strBuilder = new StringBuilder(src);
            index = 8;//magic
            strBuilder.Insert(index, TXT_SPLIT_SPACE);
            index++;

            index = index + 2;//minor version
            strBuilder.Insert(index, TXT_SPLIT_SPACE);
            index++;

            index = index + 2;//major version
            strBuilder.Insert(index, "\r\n");
            index += 2;

            // A two-byte big-endian count of constant pool entries; the pool starts on its own
            // line.
            count = Convert.ToInt32(strBuilder.ToString(index, 4), 16);//constant pool count
            index = index + 4;
            strBuilder.Insert(index, "\r\n");
            index += 2;

            int j;
            int length, length1, m, attrLength;
            // Each entry starts with a tag byte, read as hex at the current offset; tags 7, 3, 1
            // and 13 are split as below.
            for (int i = 0; i < count; i++)
            {
                byte b = Convert.ToByte(strBuilder.ToString(index, 2), 16);

                if (b == 2)
                {
                    continue;
                }
                else if (b == 7)//class reference
                {
                    // Tag 7: the tag, a space, a two-byte value, then two spaces before the next
                    // entry.
                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 4;
                    strBuilder.Insert(index, "  ");
                    index += 2;
                    continue;
                }
                else if (b == 3)//integer
                {
                    // Tag 3: the tag and a four-byte value.
                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 8;
                    strBuilder.Insert(index, "  ");
                    index += 2;
                    continue;
                }
                else if (b == 1)//utf8 string
                {
                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    // Tag 1: a two-byte length then that many bytes, e.g. 0004 and eight
                    // characters; three spaces end it.
                    length = Convert.ToInt32(strBuilder.ToString(index, 4), 16);
                    index = index + 4;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + (length << 1);
                    strBuilder.Insert(index, "   ");
                    index += 3;
                    continue;
                }
                else if (b == 13)//package
                {
                    // Tag 13: the tag, then fields of one, two, one and one bytes, then a length
                    // byte and that many bytes, e.g. 05 and ten characters, ending the line.
                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 4;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    j = Convert.ToInt32(strBuilder.ToString(index, 2), 16);
                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + (j << 1);
                    strBuilder.Insert(index, "\r\n");
                    index += 2;
                    continue;
                }
            }

            index = index + 4;//this package
            strBuilder.Insert(index, TXT_SPLIT_SPACE);
            index++;

            // One-byte count of the class entries that follow, each ending its own line.
            count = Convert.ToInt32(strBuilder.ToString(index, 2), 16);//export class count
            index = index + 2;
            strBuilder.Insert(index, "\r\n");
            index += 2;

            // Each class entry: fields of one, two and two bytes, a two-byte count of two-byte
            // values, a one-byte count of two-byte values, then counted field and method entries.
            for (int i = 0; i < count; i++)
            {
                index = index + 2;
                strBuilder.Insert(index, TXT_SPLIT_SPACE);
                index++;

                index = index + 4;
                strBuilder.Insert(index, TXT_SPLIT_SPACE);
                index++;

                index = index + 4;
                strBuilder.Insert(index, TXT_SPLIT_SPACE);
                index++;

                j = Convert.ToInt32(strBuilder.ToString(index, 4), 16);//supers count
                index = index + 4;
                strBuilder.Insert(index, TXT_SPLIT_SPACE);
                index++;

                // Two bytes per value, so count << 2 hex characters: a count of 0002 skips 8.
                index = index + (j << 2);
                strBuilder.Insert(index, "  ");
                index += 2;

                j = Convert.ToInt32(strBuilder.ToString(index, 2), 16);//interfaces count
                index = index + 2;
                strBuilder.Insert(index, TXT_SPLIT_SPACE);
                index++;

                index = index + (j << 2);
                strBuilder.Insert(index, "  ");
                index += 2;

                j = Convert.ToInt32(strBuilder.ToString(index, 4), 16);//fields count
                index = index + 4;
                strBuilder.Insert(index, TXT_SPLIT_SPACE);
                index++;

                // Each field entry: a one-byte and three two-byte fields, then a two-byte
                // attribute count and the attributes.
                for (length = 0; length < j; length++)
                {
                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 4;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 4;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 4;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    length1 = Convert.ToInt32(strBuilder.ToString(index, 4), 16);//attributes count
                    index = index + 4;
                    strBuilder.Insert(index, "  ");
                    index += 2;

                    for (m = 0; m < length1; m++)
                    {
                        index = index + 4;
                        strBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index++;

                        // Attribute body length is four bytes, e.g. 00000002 for four characters.
                        attrLength = Convert.ToInt32(strBuilder.ToString(index, 8), 16);
                        index = index + 8;
                        strBuilder.Insert(index, TXT_SPLIT_SPACE);
                        index++;

                        index = index + (attrLength << 1);
                        strBuilder.Insert(index, "  ");
                        index += 2;
                    }
                }

                j = Convert.ToInt32(strBuilder.ToString(index, 4), 16);//methods count
                index = index + 4;
                strBuilder.Insert(index, TXT_SPLIT_SPACE);
                index++;

                // Each method entry: one byte and three two-byte fields, with no variable part.
                for (length = 0; length < j; length++)
                {
                    index = index + 2;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 4;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 4;
                    strBuilder.Insert(index, TXT_SPLIT_SPACE);
                    index++;

                    index = index + 4;
                    strBuilder.Insert(index, "  ");
                    index += 2;
                }

                strBuilder.Insert(index, "\r\n");
                index += 2;
            }

            return strBuilder.ToString();
        }

        /// <summary>
        /// Turns one script line into the list to send: element 0 is the line as given (empty for a
        /// blank line), and any commands the directive produces follow. Unknown directives and
        /// plain hex lines give the line alone. Null input gives null; parameter errors in
        /// .INSTALL, .PUT-KEY and .SET-KEY give null with s_errorMsg set, while bad input in
        /// .DELETE or .SELECT yields the line alone.
        /// </summary>
        public static string[] GetBatScripts(string batScript)
        {
            List<string> strList = new List<string>();
            StringBuilder command = new StringBuilder();
            string strTemp1;
            string strTemp2;
            string temp = null;
            string restString = "";
            string[] tempStrings;
            byte[] byteBuffer;
            byte[] checkBuffer;
            char[] charBuffer;
            byte tag;
            int i, j, k;
            byte installPrivilege = 0;
            if (batScript == null)
            {
                return null;
            }
            
            // Tabs become spaces and pairs of spaces are merged before upper-casing, so keywords
            // and hex compare in upper case; the line as given, not this copy, goes into the
            // result.
            strTemp1 = batScript.TrimEnd().Replace("\t", " ").Replace("  ", " ").ToUpper();
            if (strTemp1 == "")
            {
                strList.Add(strTemp1);
                return strList.ToArray();
            }

            strList.Add(batScript);
            // temp is the first word with one leading ';' removed, so a line such as ;.SET-KEY is
            // still carried out while ;;.AUTH is not.
            i = strTemp1.IndexOf(' ');
            if (i > 0)
            {
                temp = strTemp1.Substring(0, i);
            }
            else
            {
                temp = strTemp1;
            }
            if (temp[0] == TXT_SCRIPT_NOTATION)
            {
                temp = temp.Substring(1);
            }

            // The command part ends at the earliest '(', '<', '[' or ';' after position 0 and
            // before the last character; that tail becomes restString, appended to every command
            // produced. For .INSTALL the first '(' belongs to C9#(, so the second is used. E.g.
            // .SELECT 0102030405(9000) leaves .SELECT 0102030405 and restString (9000).
            j = (strTemp1.Length - 1);
            k = strTemp1.IndexOf('(');
            if ((k > 0) && (k < j))
            {
                if (temp == TXT_SCRIPT_INSTALL)
                {
                    k = strTemp1.IndexOf('(', k + 1);
                    if ((k > 0) && (k < j))
                    {
                        j = k;
                    }
                }
                else
                {
                    j = k;
                }
            }
            k = strTemp1.IndexOf('<');
            if ((k > 0) && (k < j))
            {
                j = k;
            }
            k = strTemp1.IndexOf('[');
            if ((k > 0) && (k < j))
            {
                j = k;
            }
            k = strTemp1.IndexOf(TXT_SCRIPT_NOTATION);
            if ((k > 0) && (k < j))
            {
                j = k;
            }
            if (j < strTemp1.Length - 1)
            {
                restString = strTemp1.Substring(j);
                strTemp1 = strTemp1.Substring(0, j);

                // Only when a tail was cut are the first space and the first word read again from
                // the shortened line.
                i = strTemp1.IndexOf(' ');
                if (i > 0)
                {
                    temp = strTemp1.Substring(0, i);
                }
                else
                {
                    temp = strTemp1;
                }
                if (temp[0] == TXT_SCRIPT_NOTATION)
                {
                    temp = temp.Substring(1);
                }
            }
            
            switch (temp)
            {
                case TXT_SCRIPT_AUTH:
                    temp = strTemp1.Substring(i + 1, strTemp1.Length - i - 1);
                    tempStrings = temp.Split(TXT_SPLIT_SPACE);

                    // A default INITIALIZE UPDATE with key version 00. CENC, CMAC and RMAC set
                    // bits 02, 01 and 10 of the level; a one- or two-character argument is a key
                    // version that replaces it with that version as P1, padded to two digits; any
                    // longer argument ends the scan. E.g. .AUTH 1 CMAC gives
                    // 80500100081122334455667788 and 8482010010.
                    strList.Add("80500000081122334455667788"+restString);
                    j = 0;
                    foreach (string Security in tempStrings)
                    {
                        if (Security == "CENC")
                        {
                            j |= 0x02;
                        }
                        else if (Security == "CMAC")
                        {
                            j |= 0x01;
                        }
                        else if (Security == "RMAC")
                        {
                            j |= 0x10;
                        }
                        else if ((Security.Length > 0x2) || (Security.Length <= 0))
                        {
                            break;
                        }
                        else
                        {
                            strList.RemoveAt(strList.Count - 1);
                            strList.Add((TXT_APDU_HEAD_INIT_UPD) + Security.PadLeft(2, '0') + "00081122334455667788" + restString);
                        }
                    }

                    strList.Add((TXT_APDU_HEAD_EXT_AUTH) + j.ToString("X2") + "0010" + restString);
                    break;

                case TXT_SCRIPT_GET_CARD_INFOR:
                case TXT_SCRIPT_GET_CARD_INFORE:
                    // Three 80F2 commands differing only in P1 (80, 40, 10), each with data 4F00
                    // and the tail.
                    strList.Add("80F28000024F00" + restString);
                    strList.Add("80F24000024F00" + restString);
                    strList.Add("80F21000024F00" + restString);
                    break;

                case TXT_SCRIPT_DELETE:
                    // -A sets bit 80 of P2; every other argument must be 10 to 32 characters,
                    // quotes included, and the last such AID is the one used. A bad AID, non-hex
                    // text or no AID returns the line alone without an error message. E.g. .DELETE
                    // -A 0102030405 gives 80E40080074F050102030405.
                    strTemp2 = null;
                    temp = strTemp1.Substring(i + 1, strTemp1.Length - i - 1);
                    tempStrings = temp.Split(TXT_SPLIT_SPACE);

                    j = 0;
                    foreach (string aid in tempStrings)
                    {
                        if (aid == "-A")
                        {
                            j |= 0x80;
                            continue;
                        }
                        else
                        {
                            if ((aid.Length >= 10) && (aid.Length <= 32))
                            {
                                // A quoted AID is passed through ProcCharacter without its quotes;
                                // any character above 0xFF ends processing first.
                                if ((aid[0] == '"') && (aid[aid.Length - 1] == '"'))
                                {
                                    charBuffer = aid.ToUpper().ToCharArray();
                                    foreach (char c in charBuffer)
                                    {
                                        if ((c & 0xFF00) > 0)
                                        {
                                            return strList.ToArray();
                                        }
                                    }

                                    byteBuffer = new byte[charBuffer.Length - 2];
                                    ProcCharacter.MemCpy(charBuffer, 1, charBuffer.Length - 2, byteBuffer, 0);
                                    strTemp2 = ProcCharacter.ToString(byteBuffer, 0, byteBuffer.Length);
                                }
                                else
                                {
                                    strTemp2 = aid;
                                }

                                if (ProcCharacter.ToBytes(strTemp2) == null)
                                {
                                    return strList.ToArray();
                                }
                            }
                            else
                            {
                                return strList.ToArray();
                            }
                        }
                    }

                    if (strTemp2 == null)
                    {
                        return strList.ToArray();
                    }
                    strList.Add(
                        "80E400" +
                        j.ToString("X2") +
                        ((strTemp2.Length >> 1) + 2).ToString("X2") +
                        TXT_TAG_EXE_LOAD_FILE +
                        (strTemp2.Length >> 1).ToString("X2") +
                        strTemp2 +
                        restString);
                    break;
                case TXT_SCRIPT_INSTALL:
                    temp = strTemp1.Substring(i + 1, strTemp1.Length - i - 1);
                    tempStrings = temp.Split(TXT_SPLIT_SPACE);

                    // -I makes the next argument the first AID; -S, -B, -E, -L, -T, -D, -P and -M
                    // set privilege bits 80 down to 01, e.g. -S -M gives 81; other 10-32 character
                    // arguments are AIDs, each inserted at 0 so later ones come first; C9#(...)
                    // adds the parameters, the privilege field 01 xx and the first AID around what
                    // was built.
                    j = 0;
                    command.Length = 0;

                    foreach (string attr in tempStrings)
                    {
                        if (attr == "-I")//load
                        {
                            temp = null;
                        }
                        else if (temp == null)
                        {
                            temp = attr.ToUpper();
                        }
                        else if (attr == "-S")
                        {
                            installPrivilege |= 0x80;
                        }
                        else if (attr == "-B")
                        {
                            installPrivilege |= 0x40;
                        }
                        else if (attr == "-E")
                        {
                            installPrivilege |= 0x20;
                        }
                        else if (attr == "-L")
                        {
                            installPrivilege |= 0x10;
                        }
                        else if (attr == "-T")
                        {
                            installPrivilege |= 0x08;
                        }
                        else if (attr == "-D")
                        {
                            installPrivilege |= 0x04;
                        }
                        else if (attr == "-P")
                        {
                            installPrivilege |= 0x02;
                        }
                        else if (attr == "-M")
                        {
                            installPrivilege |= 0x01;
                        }
                        else if (attr.StartsWith("C9#("))
                        {
                            command.Append(attr.Substring(4, attr.Length - 5));
                            command.Insert(0, (command.Length >> 1).ToString("X2"));
                            if (command.Length > 256)
                            {
                                command.Insert(0, "81");
                            }
                            command.Insert(0, TXT_TAG_APP_SPEC_PARAM);
                            command.Insert(0, (command.Length >> 1).ToString("X2"));

                            command.Insert(0, "01" + installPrivilege.ToString("X2"));
                            command.Append("00");

                            if ((temp[0] == '"') && (temp[temp.Length - 1] == '"'))
                            {
                                charBuffer = temp.ToUpper().ToCharArray();
                                byteBuffer = new byte[charBuffer.Length - 2];
                                ProcCharacter.MemCpy(charBuffer, 1, charBuffer.Length - 2, byteBuffer, 0);
                                temp = ProcCharacter.ToString(byteBuffer, 0, byteBuffer.Length);
                            }
                            command.Insert(0, (temp.Length >> 1).ToString("X2") + temp);

                            temp = null;
                        }
                        else if ((attr.Length >= 10) && (attr.Length <= 32))
                        {
                            if (temp == null)
                            {
                                temp = attr.ToUpper();
                            }
                            else
                            {
                                command.Insert(0, (attr.Length >> 1).ToString("X2") + attr.ToUpper());
                            }
                        }
                    }

                    // The first AID read last is prepended, so it comes first in the data. Null
                    // when none was given after the parameters, which is an error.
                    if (temp == null)
                    {
                        s_errorMsg = "install too few parameters";
                        return null;
                    }
                    command.Insert(0, (temp.Length >> 1).ToString("X2") + temp);

                    // Data over 255 bytes goes out in 255-byte blocks with P1 8C and the rest in a
                    // last block with P1 0C, each with the tail; e.g. 600 characters give one
                    // 80E68C00FF block and one with Lc 2D.
                    i = command.Length;
                    j = 0;
                    while (i > 510)
                    {
                        strList.Add(
                            "80E68C00FF" +
                            command.ToString(j, 510) + restString);
                        i -= 510;
                        j += 510;
                    }
                    strList.Add("80E60C00" + (i >> 1).ToString("X2") + command.ToString(j, i) + restString);
                    break;

                case TXT_SCRIPT_PUT_KEY:
                    {
                        temp = strTemp1.Substring(i + 1, strTemp1.Length - i - 1);
                        tempStrings = temp.Split(TXT_SPLIT_SPACE);

                        // Arguments: P1 (at most two characters), the new version byte, a key type
                        // of two characters not starting FF or four starting FF, then keys up to
                        // an optional K (any case, as the line is upper-cased). At least five
                        // arguments are needed.
                        command.Length = 0;
                        if (tempStrings.Length < 5)
                        {
                            s_errorMsg = "put-key too few parameters";
                            return null;
                        }
                        if (tempStrings[0].Length > 2)
                        {
                            s_errorMsg = "put-key parameter 1 error: " + tempStrings[0];
                            return null;
                        }

                        // P2 starts at 01; bit 80 is added once a second key is written, giving
                        // 81.
                        tag = 1;
                        if (tempStrings[1].Length != 2)
                        {
                            s_errorMsg = "put-key parameter 2 error: " + tempStrings[1];
                            return null;
                        }
                        command.Append(tempStrings[1]);
                        if ((tempStrings[2].Length != 4) || !tempStrings[2].StartsWith("FF"))
                        {
                            if ((tempStrings[2].Length != 2) || tempStrings[2].StartsWith("FF"))
                            {
                                s_errorMsg = "put-key parameter 3 error: " + tempStrings[2];
                                return null;
                            }
                        }
                        // j is the key type's length in bytes; check values are added only for the
                        // one-byte types 80-84.
                        j = tempStrings[2].Length >> 1;
                        for (k = 3; k < tempStrings.Length; k++)
                        {
                            if (tempStrings[k] == "K")
                            {
                                k++;
                                break;
                            }

                            command.Append(tempStrings[2]);
                            if (k > 3)
                            {
                                tag |= 0x80;
                            }

                            // Key length field: below 80 bytes one byte, 80 to 254 as 81 xx, 255
                            // up to 65534 as 82 xxxx; e.g. 16 bytes give 10 and 100 give 8164.
                            i = tempStrings[k].Length >> 1;
                            if (i >= (64 * 1024 - 1))
                            {
                                s_errorMsg = "put-key parameter" + (k + 1) + "error: " + tempStrings[k];
                                return null;
                            }
                            else if (i >= (255))
                            {
                                command.Append("82" + i.ToString("X4"));
                            }
                            else if (i >= (80))
                            {
                                command.Append("81" + i.ToString("X2"));
                            }
                            else
                            {
                                command.Append(i.ToString("X2"));
                            }

                            command.Append(tempStrings[k]);
                            if (j == 1)
                            {
                                if ((tempStrings[2] == "80") ||
                                    (tempStrings[2] == "81") ||
                                    (tempStrings[2] == "82") ||
                                    (tempStrings[2] == "83") ||
                                    (tempStrings[2] == "84"))
                                {
                                    //key check value
                                    checkBuffer = new byte[8];
                                    // The check value is the first three bytes CalDesWithKey
                                    // writes into an eight-byte zero buffer with this key in
                                    // ENCRYPTION mode, sent as 03 and six hex characters.
                                    byteBuffer = ProcCharacter.ToBytes(tempStrings[k]);
                                    s_Gp_Services.CalDesWithKey(checkBuffer, 0, 8, byteBuffer, 0, byteBuffer.Length, checkBuffer, 0, SecureProc.Crypt_Mode.ENCRYPTION);
                                    command.Append("03" + ProcCharacter.ToString(checkBuffer, 0, 3));
                                }
                            }
                        }
                        // After K, the next argument, if any, is appended as it stands.
                        if (k < tempStrings.Length)
                        {
                            command.Append(tempStrings[k]);
                        }

                        // Head 80D8, P1 from the first argument, P2 from tag and Lc over all data;
                        // e.g. two 16-byte keys of type 80 give 1 + 2 * 22 = 45 bytes, Lc 2D and
                        // P2 81.
                        command.Insert(0, "80D8" + tempStrings[0] + tag.ToString("X2") + (command.Length >> 1).ToString("X2"));
                        strList.Add(command.ToString());
                    }
                    break;

                case TXT_SCRIPT_SELECT:
                case TXT_SCRIPT_SELECT1:
                    // With an argument: a quoted form is handled as in .DELETE, then a hex check;
                    // non-hex leaves the line alone. Without one, the SELECT has Lc 00 and no
                    // data.
                    if (i != -1)
                    {
                        temp = strTemp1.Substring(i + 1, strTemp1.Length - i - 1);
                        if (temp[0] == '"' && temp[temp.Length - 1] == '"')
                        {
                            charBuffer = temp.ToUpper().ToCharArray();

                            byteBuffer = new byte[charBuffer.Length - 2];
                            ProcCharacter.MemCpy(charBuffer, 1, charBuffer.Length - 2, byteBuffer, 0);
                            temp = ProcCharacter.ToString(byteBuffer, 0, byteBuffer.Length);
                        }
                        if (ProcCharacter.ToBytes(temp) == null)
                        {
                            break;
                        }
                        strList.Add((TXT_APDU_HEAD_SELECT) + (temp.Length >> 1).ToString("X2") + temp + restString);
                    }
                    else
                    {
                        strList.Add((TXT_APDU_HEAD_SELECT) + "00" + restString);
                    }
                    break;

                case TXT_SCRIPT_SEND:
                case TXT_SCRIPT_SEND1:
                    // The argument, upper-cased, is sent as it stands with the tail appended; with
                    // no argument only the tail.
                    if (i == -1)
                    {
                        temp = "";
                        strList.Add(temp + restString);
                    }
                    else
                    {
                        temp = strTemp1.Substring(i + 1, strTemp1.Length - i - 1);
                        strList.Add(temp + restString);
                    }
                    break;

                case TXT_SCRIPT_SET_KEY:
                    temp = strTemp1.Substring(i + 1, strTemp1.Length - i - 1);
                    tempStrings = temp.Split(TXT_SPLIT_SPACE);

                    // With any '/', each argument is version/key or version/enc/mac/dek with a
                    // decimal version; otherwise two or four arguments with a two-digit hex
                    // version, or one hex version alone. So 10/... means version 10 while 10 ...
                    // means 0x10 = 16. The one-key forms repeat the key three times in the buffer;
                    // the length passed is one key's bytes.
                    try
                    {
                        if (temp.IndexOf(TXT_SPLIT_SLASH) > (-1))
                        {
                            for (i = 0; i < tempStrings.Length; i++)
                            {
                                j = 0;
                                string[] keys = tempStrings[i].Split(TXT_SPLIT_SLASH);
                                if ((keys.Length != 4) && (keys.Length != 2))
                                {
                                    s_errorMsg = "set-key parameter format error";
                                    return null;
                                }

                                if (keys.Length == 2)
                                {
                                    byteBuffer = ProcCharacter.ToBytes(keys[1] + keys[1] + keys[1]);
                                }
                                else
                                {
                                    byteBuffer = ProcCharacter.ToBytes(keys[1] + keys[2] + keys[3]);
                                }

                                if (byteBuffer == null)
                                {
                                    s_errorMsg = "set-key parameter format error";
                                    return null;
                                }
                                if (!s_Gp_Services.SetKey(
                                        Convert.ToByte(keys[0], 10),
                                        keys[1].Length >> 1,
                                        byteBuffer,
                                        0,
                                        byteBuffer.Length))
                                {
                                    s_errorMsg = "set-key key error";
                                    return null;
                                }
                                // One confirmation comment line per slash argument.
                                strList.Add(";Successful to set the key");
                            }
                        }
                        else if (((tempStrings.Length == 2) ||
                                    (tempStrings.Length == 4))
                                    &&
                                 (tempStrings[0].Length == 2))
                        {
                            tag = Convert.ToByte(tempStrings[0], 16);
                            if (tempStrings.Length == 2)
                            {
                                byteBuffer = ProcCharacter.ToBytes(tempStrings[1] + tempStrings[1] + tempStrings[1]);
                            }
                            else
                            {
                                byteBuffer = ProcCharacter.ToBytes(tempStrings[1] + tempStrings[2] + tempStrings[3]);
                            }

                            if (byteBuffer == null)
                            {
                                s_errorMsg = "set-key parameter format error";
                                return null;
                            }

                            if (!s_Gp_Services.SetKey(
                                    tag,
                                    tempStrings[1].Length >> 1,
                                    byteBuffer,
                                    0,
                                    byteBuffer.Length))
                            {
                                s_errorMsg = "set-key key error";
                                return null;
                            }
                            strList.Add(";Successful to set the key");
                        }
                        else if (tempStrings.Length == 1)
                        {
                            tag = Convert.ToByte(tempStrings[0], 16);
                            // When SetFirstKey accepts the version, the key set GetKeyByVersion(0,
                            // null, 0) returns is listed in one comment line; a null set adds
                            // nothing.
                            if (!s_Gp_Services.SetFirstKey(tag))
                            {
                                s_errorMsg = "set-key parameter error";
                                return null;
                            }

                            byte[][] keySet = s_Gp_Services.GetKeyByVersion(0, null, 0);
                            if (keySet != null)
                            {
                                strList.Add(
                                    ";the Key(" + ProcCharacter.ToString(keySet[0], 0, keySet[0].Length) + '/' +
                                    ProcCharacter.ToString(keySet[1], 0, keySet[1].Length) + '/' +
                                    ProcCharacter.ToString(keySet[2], 0, keySet[2].Length) +
                                    ") is used as the primary key!");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception, such as a version that does not parse, ends with null and
                        // this message.
                        s_errorMsg = "set-key invalid parameter value" + ex.Message;
                        return null;
                    }

                    break;

                default:
                    break;
            }
            return strList.ToArray();
        }

        /// <summary>
        /// Returns the last failure message once: the field is cleared, so a second call gives null
        /// until GetBatScripts fails again.
        /// </summary>
        public static string GetLastErrMsg()
        {
            string strTemp = s_errorMsg;
            s_errorMsg = null;
            return strTemp;
        }

        /// <summary>
        /// Operand bytes of each Java Card bytecode from 0x00 to 0xB8, one digit an opcode; the
        /// switches (0x73 to 0x76) are worked out from their own fields.
        /// </summary>
        private const string BYTECODE_OPERANDS =
            "0000000000000000" + "1212411100000000" + "0000000011100000" + "0000000000000001" +
            "1000000000000000" + "0000000002200000" + "1111111111111111" + "1210000000022222" +
            "2221111111122242" + "1200333322222222" + "2222222222222111" + "122221111";

        /// <summary>
        /// Lays out the bytecode of a method, one instruction a line: the opcode, a space, then
        /// its operands. An opcode that the Java Card VM does not define ends the layout there,
        /// and the rest is left as one line. Odd-length or non-hex input gives null.
        /// </summary>
        public static string ByteCode_Analysis(string src)
        {
            StringBuilder strBuilder = new StringBuilder();
            byte[] code;
            int index = 0;
            int length;

            // Spaces, tabs and line breaks are removed first, so a laid-out listing can be read
            // back in.
            src = ProcCharacter.Remove(src, " \t\r\n").ToUpper();
            if ((src.Length & 1) == 1)
            {
                return null;
            }
            code = ProcCharacter.ToBytes(src);
            if (code == null)
            {
                return null;
            }

            while (index < code.Length)
            {
                byte opcode = code[index];
                length = -1;
                // Operand count per opcode: the switches from their own fields, opcodes inside the
                // table from its digit, FE and FF with none; any other opcode gets -1.
                if ((opcode >= 0x73) && (opcode <= 0x76))
                {
                    length = SwitchLength(code, index);
                }
                else if (opcode < BYTECODE_OPERANDS.Length)
                {
                    length = BYTECODE_OPERANDS[opcode] - '0';
                }
                else if (opcode >= 0xFE)
                {
                    length = 0;
                }

                // An unknown opcode, or operands running past the end, puts the rest of the text
                // from this opcode on one line and stops. E.g. 73 followed by only three bytes
                // gives one line with 73 and those bytes.
                if ((length < 0) || (index + 1 + length > code.Length))
                {
                    strBuilder.AppendLine(src.Substring(index << 1));
                    break;
                }
                // Opcode, a space, and the operands as one hex group; e.g. a switch with six field
                // bytes over three cases gives 73 and 24 characters.
                strBuilder.Append(src.Substring(index << 1, 2));
                if (length > 0)
                {
                    strBuilder.Append(TXT_SPLIT_SPACE + src.Substring((index + 1) << 1, length << 1));
                }
                strBuilder.AppendLine();
                index += 1 + length;
            }

            return strBuilder.ToString();
        }

        /// <summary>
        /// Operand bytes of the switch at offset: its default, low and high (s2 or i4) or npairs
        /// fields, then its table. -1 when its fields run past the end.
        /// </summary>
        private static int SwitchLength(byte[] code, int offset)
        {
            // Field bytes after the opcode: 10 for 0x74 (s2 default, i4 low and high), 6 for 0x73
            // (s2 default, low and high), 4 for the others (s2 default and count). All must be
            // present, else -1.
            int fields = (code[offset] == 0x74) ? 10 : ((code[offset] == 0x73) ? 6 : 4);
            if (offset + fields >= code.Length)
            {
                return -1;
            }
            switch (code[offset])
            {
                // Table forms: one s2 offset per case from low to high. E.g. low 0000 and high
                // 0002 give 6 + 3 * 2 = 12; high below low gives a negative count, which the
                // caller treats as unknown.
                case 0x73:
                    return 6 + ((ReadSigned(code, offset + 5, 2) - ReadSigned(code, offset + 3, 2) + 1) << 1);
                case 0x74:
                    return 10 + ((ReadSigned(code, offset + 7, 4) - ReadSigned(code, offset + 3, 4) + 1) << 1);
                // Lookup forms: the count sits at offset 3, and each pair is 4 bytes for 0x75 and
                // 6 for 0x76, so a count of 0002 gives 12 or 16.
                case 0x75:
                    return 4 + (ReadSigned(code, offset + 3, 2) << 2);
                default:
                    return 4 + ReadSigned(code, offset + 3, 2) * 6;
            }
        }

        /// <summary>
        /// Reads size bytes big-endian; two-byte values are sign-extended through short, so FF FE
        /// gives -2 rather than 65534, and four-byte values are signed by int arithmetic.
        /// </summary>
        private static int ReadSigned(byte[] src, int offset, int size)
        {
            int value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | src[offset + i];
            }
            return (size == 2) ? (short)value : value;
        }
    }
}
