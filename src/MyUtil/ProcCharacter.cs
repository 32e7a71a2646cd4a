/*
 * Converts between hex text and raw bytes or chars, renders bytes and chars as printable strings,
 * and offers C-style copy, fill, compare and XOR helpers over arrays at given offsets. The hex
 * parsing core is the two array-based ToBytes overloads. The string overloads upper-case their
 * input and pass it to the byte-array version. GetStrToByteLength predicts the length that the
 * line-break-skipping string overload writes. All members are static and share no state, so calls
 * can come in any order.
 */
using System;
using System.Text;

namespace MyUtil
{
    public class ProcCharacter
    {
        /// <summary>
        /// Parses hex digits from src into des two at a time, holding the first digit of a pair in
        /// cBuf until the second arrives. Returns the number of slots written to des, or -1 on a
        /// character that is neither a hex digit nor listed in ignoreChs.
        /// </summary>
        public static int ToBytes(char[] src, int sOffset, int sLen, char[] des, int dOffset, string ignoreChs)
        {
            char[] cBuf = new char[2];
            int i, j, cBufOffset;
            if (ignoreChs == null)
            {
                ignoreChs = "";
            }
            else
            {
                ignoreChs = ignoreChs.ToUpper();
            }
            i = sOffset;
            j = dOffset;
            cBufOffset = 0;
            // sLen is compared with the absolute index i, so scanning stops before index sLen
            // rather than after sLen characters from sOffset.
            for (; i < sLen; i++)
            {
                // A character listed in ignoreChs is copied through unconverted and takes up no
                // nibble slot, so a line break between or inside byte pairs leaves the pairing
                // unchanged. ignoreChs is upper-cased, so a lower-case letter in src never matches
                // it.
                if (ignoreChs.IndexOf(src[i]) > -1)
                {
                    des[j++] = src[i];
                }
                //0~9
                else if ((src[i] >= 48) && (src[i] <= 57))
                {
                    cBuf[cBufOffset++] = (char)(src[i] - 48);
                }//A~F
                else if ((src[i] >= 65) && (src[i] <= 70))
                {
                    cBuf[cBufOffset++] = (char)(src[i] - 55);
                }//a~f
                else if ((src[i] >= 97) && (src[i] <= 102))
                {
                    cBuf[cBufOffset++] = (char)(src[i] - 87);
                }
                else
                {
                    // Slots already written before the bad character stay in des; only the return
                    // value signals the failure.
                    return -1;
                }
                // For "3A", '3' gives nibble 3 and 'A' gives 65-55=10, so the stored value is 3<<4
                // | 10 = 0x3A.
                if (cBufOffset == 2)
                {
                    // Both nibbles are at most 15, so the shifted high nibble cannot spill past 8
                    // bits and needs no mask here.
                    des[j++] = (char)(cBuf[0] << 4 | (cBuf[1] & 0xF));
                    cBufOffset = 0;
                }
            }
            // The count includes ignored characters copied through. A trailing unpaired digit is
            // left in cBuf and is not written.
            return j - dOffset;
        }

        /// <summary>
        /// Same parsing rules as the char-array overload. Ignored characters are stored with a
        /// (byte) cast, which keeps only their low 8 bits.
        /// </summary>
        public static int ToBytes(char[] src, int sOffset, int sLen, byte[] des, int dOffset, string ignoreChs)
        {
            byte[] cBuf = new byte[2];
            int i, j, cBufOffset;
            if (ignoreChs == null)
            {
                ignoreChs = "";
            }
            else
            {
                ignoreChs = ignoreChs.ToUpper();
            }
            i = sOffset;
            j = dOffset;
            cBufOffset = 0;
            for (; i < sLen; i++)
            {
                if (ignoreChs.IndexOf(src[i]) > -1)
                {
                    des[j++] = (byte)src[i];
                }
                //0~9
                else if ((src[i] >= 48) && (src[i] <= 57))
                {
                    cBuf[cBufOffset++] = (byte)(src[i] - 48);
                }//A~F
                else if ((src[i] >= 65) && (src[i] <= 70))
                {
                    cBuf[cBufOffset++] = (byte)(src[i] - 55);
                }//a~f
                else if ((src[i] >= 97) && (src[i] <= 102))
                {
                    cBuf[cBufOffset++] = (byte)(src[i] - 87);
                }
                else
                {
                    return -1;
                }
                if (cBufOffset == 2)
                {
                    // The 0xF0 mask keeps the high nibble in place before combining it with the
                    // low nibble.
                    des[j++] = (byte)(((cBuf[0] << 4) & 0xF0) | (cBuf[1] & 0x0F));
                    cBufOffset = 0;
                }
            }
            return j - dOffset;
        }

        /// <summary>
        /// Line breaks are passed through unconverted, so the result count matches
        /// GetStrToByteLength for the same text.
        /// </summary>
        public static int ToBytes(string src, byte[] des, int dOffset)
        {
            src = src.ToUpper();
            char[] cc = src.ToCharArray();
            return ToBytes(cc, 0, cc.Length, des, dOffset, "\r\n");
        }

        /// <summary>
        /// Each non-line-break pair of characters yields one slot and each line break yields one.
        /// For "0A1B\r\n", length 6 with 2 breaks gives (4&gt;&gt;1)+2 = 4.
        /// </summary>
        public static int GetStrToByteLength(StringBuilder src)
        {
            int filterLen = 0;
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i] == '\r' || src[i] == '\n')
                {
                    filterLen++;
                }
            }
            return ((src.Length - filterLen) >> 1) + filterLen;
        }
        /// <summary>
        /// Same count as the StringBuilder overload, taken over a string.
        /// </summary>
        public static int GetStrToByteLength(string src)
        {
            int filterLen = 0;
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i] == '\r' || src[i] == '\n')
                {
                    filterLen++;
                }
            }
            return ((src.Length - filterLen) >> 1) + filterLen;
        }
        
        /// <summary>
        /// The caller's ignoreChs is upper-cased inside the array overload, matching the
        /// upper-cased src.
        /// </summary>
        public static int ToBytes(string src, byte[] des, int dOffset, string ignoreChs)
        {
            src = src.ToUpper();
            char[] cc = src.ToCharArray();
            return ToBytes(cc, 0, cc.Length, des, dOffset, ignoreChs);
        }

        public static byte[] ToBytes(string src)
        {
            src = src.ToUpper();
            char[] cc = src.ToCharArray();
            // The buffer holds one byte per digit pair, so a trailing odd digit is dropped.
            // Passing null for ignoreChs means no characters are skipped.
            byte[] dt = new byte[cc.Length >> 1];
            // Returns null both on a non-hex character (-1) and when nothing was written, for
            // example on an empty string.
            if (ToBytes(cc, 0, cc.Length, dt, 0, null) > 0)
                return dt;
            return null;
        }

        /// <summary>
        /// Writes each byte as two upper-case hex digits, high nibble first, so the result is 2*len
        /// characters long.
        /// </summary>
        public static string ToString(byte[] src, int sOffset, int len)
        {
            StringBuilder sb = new StringBuilder();
            char c;
            for (int i = 0; i < len; i++)
            {
                c = (char)((src[sOffset] >> 4) & 0x0F);
                // Values 0 to 9 map to '0' to '9' (+48) and 10 to 15 map to 'A' to 'F' (+55). For
                // 0x3A, 3 gives '3' and 10 gives 'A'.
                c = (char)((c > 9) ? (c + 55) : (c + 48));
                sb.Append(c);
                c = (char)(src[sOffset] & 0x0F);
                c = (char)((c > 9) ? (c + 55) : (c + 48));
                sb.Append(c);
                sOffset++;
            }
            return sb.ToString();
        }

        public static string ToString(char[] src, int sOffset, int len)
        {
            StringBuilder sb = new StringBuilder(new string(src, sOffset, len));
            for (int i = 0; i < len; i++)
            {
                // Anything outside the printable range 0x21 to 0x7E becomes a space, including
                // control characters and non-ASCII characters.
                if ((src[sOffset] < 0x21) || (src[sOffset] > 0x7E))
                {
                    sb[i] = ' ';
                }
                sOffset++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same printable filter as ToString, but a '.' marks each replaced character, so a space
        /// (0x20) also shows as '.'.
        /// </summary>
        public static string ToStringCandDisplay(char[] src, int sOffset, int len)
        {
            StringBuilder sb = new StringBuilder(new string(src, sOffset, len));
            for (int i = 0; i < len; i++)
            {
                if ((src[sOffset] < 0x21) || (src[sOffset] > 0x7E))
                {
                    sb[i] = '.';
                }
                sOffset++;
            }
            return sb.ToString();
        }

        public static string ToString(char[] src, int sOffset)
        {
            // The builder copies the whole array so its indexes line up with src while characters
            // are replaced in place.
            StringBuilder sb = new StringBuilder(new string(src));
            int start = sOffset;
            // The text runs from sOffset up to the first zero char. src must contain one, or
            // indexing runs past the end of the array.
            for (; src[sOffset] != 0x00; sOffset++)
            {
                if ((src[sOffset] < 0x21) || (src[sOffset] > 0x7E))
                {
                    sb[sOffset] = ' ';
                }
            }
            // Truncating at the terminator and then taking start..sOffset returns only the text
            // between sOffset and the zero char.
            sb.Length = sOffset;
            return sb.ToString(start, sOffset - start);
        }

        /// <summary>
        /// Writes each character as two hex digits of its low 8 bits. For example, 'A' gives "41".
        /// </summary>
        public static string ToStrHex(string src)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in src)
            {
                sb.Append(((byte)c).ToString("X2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Decodes pairs of hex digits into one character each. "4142" gives "AB".
        /// </summary>
        public static string ToStrAsc2(string src)
        {
            char[] c2 = new char[2];
            int c2Offset;
            StringBuilder sb = new StringBuilder();
            c2Offset = 0;

            foreach (char c in src)
            {
                //0~9
                if (c >= '0' && c <= '9')
                {
                    c2[c2Offset++] = (char)(c - '0');
                }//A~F
                else if (c >= 'A' && c <= 'F')
                {
                    c2[c2Offset++] = (char)(c - 'A' + 10);
                }//a~f
                else if (c >= 'a' && c <= 'f')
                {
                    c2[c2Offset++] = (char)(c - 'a' + 10);
                }
                else
                {
                    // Unlike ToBytes, a non-hex character ends decoding without error, and the
                    // pairs decoded so far are returned. A pending single digit is dropped.
                    break;
                }
                if (c2Offset == 2)
                {
                    sb.Append((char)((c2[0] << 4) | (c2[1] & 0x0F)));
                    c2Offset = 0;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 从源字符串中移除指定字符集
        /// </summary>
        /// <param name="resource">资源字符串</param>
        /// <param name="findStr">要查找的字符集</param>
        /// <returns>清除的结果</returns>
        public static string Remove(string resource, string findStr)
        {
            // Null or empty input gives an empty string. findStr must be non-null, because
            // ToCharArray is called on it.
            if (resource == null || resource == "") return "";
            StringBuilder sb = new StringBuilder(resource);
            char[] c = findStr.ToCharArray();
            System.Collections.Generic.List<char> cs = new System.Collections.Generic.List<char>();
            cs.AddRange(c);
            // An empty findStr leaves the input unchanged.
            if (cs.Count == 0) return resource;
            char minChar, maxChar;
            // The min and max of findStr form a cheap range test that skips the list search for
            // most characters outside that range. Because both start at cs[0], a value cannot be
            // both below min and above max, so else-if is enough.
            minChar = maxChar = cs[0];
            for (int i = 1; i < cs.Count; i++)
            {
                if (minChar > cs[i])
                {
                    minChar = cs[i];
                }
                else if (maxChar < cs[i])
                {
                    maxChar = cs[i];
                }
            }
            // Walking backward means that removing a character does not shift the indexes still to
            // be visited.
            for (int i = sb.Length - 1; i >= 0; i--)
            {
                if (sb[i] >= minChar && sb[i] <= maxChar && cs.IndexOf(sb[i]) != -1)
                {
                    sb.Remove(i, 1);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 内存拷贝
        /// </summary>
        /// <param name="src">原始数组</param>
        /// <param name="sOff">原始数组起始偏移</param>
        /// <param name="sLen">原始数组数据长度</param>
        /// <param name="des">目标数组</param>
        /// <param name="dOff">目标数组起始偏移</param>
        public static void MemCpy(byte[] src, int sOff, int sLen, byte[] des, int dOff)
        {
            // Copies sLen bytes forward one at a time, from src[sOff] to des[dOff].
            for (int i = 0; i < sLen; i++)
            {
                des[dOff] = src[sOff];
                dOff++;
                sOff++;
            }
        }

        /// <summary>
        /// 内存拷贝,将字节数组拷贝给字符数组 
        /// </summary>
        /// <param name="src">字节拷贝数组</param>
        /// <param name="sOff">字节拷贝数组起始偏移</param>
        /// <param name="sLen">字节拷贝数据长度</param>
        /// <param name="des">字符数组</param>
        /// <param name="dOff">字符数组起始偏移</param>
        public static void MemCpy(byte[] src, int sOff, int sLen, char[] des, int dOff)
        {
            for (int i = 0; i < sLen; i++)
            {
                // Each byte widens to a char with the same numeric value, 0 to 255.
                des[dOff] = (char)src[sOff];
                dOff++;
                sOff++;
            }
        }

        /// <summary>
        /// 内存拷贝,将字符数组拷贝给字节数组 
        /// </summary>
        /// <param name="src">字符拷贝数组</param>
        /// <param name="sOff">字符拷贝数组起始偏移</param>
        /// <param name="sLen">字符拷贝数据长度</param>
        /// <param name="des">字节数组</param>
        /// <param name="dOff">字节数组起始偏移</param>
        public static void MemCpy(char[] src, int sOff, int sLen, byte[] des, int dOff)
        {
            for (int i = 0; i < sLen; i++)
            {
                // The (byte) cast keeps only the low 8 bits of each char.
                des[dOff] = (byte)src[sOff];
                dOff++;
                sOff++;
            }
        }
        /// <summary>
        /// 内存设置 
        /// </summary>
        /// <param name="src">拷贝数据</param>
        /// <param name="sLen">拷贝数据长度</param>
        /// <param name="des">目标数组</param>
        /// <param name="dOff">目标数组起始偏移</param>
        public static void MemSet(byte src, int sLen, byte[] des, int dOff)
        {
            // Fills sLen slots of des starting at dOff with the same byte.
            for (int i = 0; i < sLen; i++)
            {
                des[dOff] = src;
                dOff++;
            }
        }

        /// <summary>
        /// 内存比较 
        /// </summary>
        /// <param name="src">对比数组</param>
        /// <param name="sOff">对比数组起始偏移</param>
        /// <param name="sLen">对比数据长度</param>
        /// <param name="des">目标数组</param>
        /// <param name="dOff">目标数组起始偏移</param>
        /// <returns>返回结果 匹配返回 0 ；des &gt; src返回1 ；des &lt; src 返回-1 </returns>
        public static int MemCmp(byte[] src, int sOff, int sLen, byte[] des, int dOff)
        {
            // Compares bytes as unsigned values and stops at the first difference. An sLen of 0
            // returns 0.
            for (int i = 0; i < sLen; i++)
            {
                if (des[dOff] > src[sOff])
                {
                    return 1;
                }
                else if (des[dOff] < src[sOff])
                {
                    return -1;
                }
                dOff++;
                sOff++;
            }
            return 0;
        }
        /// <summary>
        /// 内存异或处理 
        /// </summary>
        /// <param name="src">异或数组</param>
        /// <param name="sOff">异或数组起始偏移</param>
        /// <param name="sLen">异或数据长度</param>
        /// <param name="des">目标数组</param>
        /// <param name="dOff">目标数组起始偏移</param>
        public static void MemXor(byte[] src, int sOff, int sLen, byte[] des, int dOff)
        {
            // XORs src into des in place. Applying the same src twice restores the original des.
            for (int i = 0; i < sLen; i++)
            {
                des[dOff] ^= src[sOff];
                dOff++;
                sOff++;
            }
        }
    }
}
