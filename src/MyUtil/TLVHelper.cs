/*
 * Splits a hexadecimal string into tag-length-value elements and returns them as one flat array.
 * getTLVs follows EMV-style rules: multi-byte tags, short or long length fields and optional
 * descent into constructed values, with runs of 0x00 or 0xFF bytes kept as filler elements under
 * the tag "****". getLikeTLVs instead reads tags and lengths of fixed sizes given in one packed
 * byte. Both public entry points clear the static s_tlvs list, let a private parser append to it,
 * then copy it out, so children appear right after their parent and link back through Parent.
 * TLVElement stores each part as hex text alongside the derived numbers and bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyUtil
{
    // 后面要解析到条目,所以使用public
    public class TLVHelper
    {
        private static List<TLVElement> s_tlvs = new List<TLVElement>();
        // 仅提取TLV信息,遍历每一个TLV值的内容
        public const int MODE_TLV_ALL = 1;
        // 仅提取当前TLV信息,TLV值以字符串形式存储
        public const int MODE_TLV_CURLV = 2;

        /// <summary>
        /// Tag used for filler runs and for the unparsed remainder after a failure; it is not valid
        /// hex, so TLVElement keeps its earlier numeric tag.
        /// </summary>
        public const string TAG_SPECIAL = "****";

        #region TLV Rules （EMV 4.3 std,chapter9)
        private const byte TAG0_BIT5_CONSTRUCTED = 0x20; // 1表示constructed，0表示primitive
        private const byte TAG0_BIT4_0_SUBSEQUENT = 0x1F; // 执行subsequent bytes作为TAG
        private const byte TAG1_BIT7_SUBSEQUENT = 0x80;	// 1表示存在

        private const byte LEN0_BIT7_SUBSEQUENT = 0x80; // 1表示用额外字节表示长度 (后续7位表示字节数量）byte
        #endregion

        public static TLVElement[] getTLVs(string input, int mode)
        {
            s_tlvs.Clear();
            parseTLV(null, input, mode);
            return s_tlvs.ToArray();
        }
        /// <summary>
        /// Uses the bytes for its decisions but cuts TagStr, LenStr and ValueStr from input at
        /// twice the byte position, so input holds two characters per byte. Returns false after a
        /// caught failure; a failing child only stops this level's loop, and this level still
        /// returns true.
        /// </summary>
        private static bool parseTLV(TLVElement parent, string input, int mode)
        {
            TLVElement element = null;
            int fieldStart = 0;
            int pos = 0;
            int elementStart = 0;
            try
            {
                int length = 0;
                byte[] buff = ProcCharacter.ToBytes(input);
                int buffLen = buff.Length;
                bool isConstructed = false;
                while (pos < buffLen)
                {
                    // elementStart marks where the current element began, so the catch handlers can
                    // save the unparsed tail from that point.
                    elementStart = fieldStart = pos;
                    // 获取连续的DummyBytes,
                    while (pos < buffLen && (buff[pos] == 0x00 || buff[pos] == 0xFF))
                    {
                        pos++;
                    }
                    // 存储DummyBytes的内容
                    if (fieldStart < pos)
                    {
                        length = pos - fieldStart;
                        element = new TLVElement(parent);
                        element.TagStr = TAG_SPECIAL;
                        // For 200 filler bytes the result is "81" then "C8"; for 5 it is "05".
                        element.LenStr = "";
                        if (length > 0x7f && length <= 0xff)
                            element.LenStr = "81";

                        element.LenStr += length.ToString(length > 0xff ? "X4" : "X2");
                        // Example: 300 bytes gives "012C", whose four characters are two bytes, so
                        // the result is "82012C".
                        if (length > 0xff)
                            element.LenStr = "8" + (element.LenStr.Length >> 1).ToString(("X1")) + element.LenStr;

                        length = length << 1;
                        element.ValueStr = input.Substring(fieldStart << 1, length);
                        s_tlvs.Add(element);
                    }
                    // Filler at the end of input ends the parse.
                    if (pos == buffLen)
                    {
                        break;
                    }

                    element = new TLVElement(parent);
                    // Reset after the filler so a later failure saves only from the tag onward,
                    // because the filler is already stored.
                    elementStart = fieldStart = pos;
                    // EMV 4.3, Book 3, P128, TAG分为primitive 和 constructed
                    if ((buff[pos] & TAG0_BIT5_CONSTRUCTED) == TAG0_BIT5_CONSTRUCTED)
                        isConstructed = true;
                    else
                        isConstructed = false;

                    // Low five bits all set means more tag bytes follow, and each further byte
                    // with bit 0x80 set adds another. Example: "9F02" reads 0x9F, then 0x02
                    // without 0x80, giving a two-byte tag.
                    if ((buff[pos] & TAG0_BIT4_0_SUBSEQUENT) == TAG0_BIT4_0_SUBSEQUENT)
                    {
                        // check if it has subsequent TAG
                        pos++;
                        // Reading past the end here raises IndexOutOfRangeException, which the
                        // handler below catches by saving the rest as a "****" element.
                        while ((buff[pos] & TAG1_BIT7_SUBSEQUENT) == TAG1_BIT7_SUBSEQUENT)
                        {
                            pos++;
                        }
                    }
                    pos++;
                    length = (pos - fieldStart) << 1;
                    // Tags over four bytes are rejected, and the exception type sends control to
                    // the handler that stores the tail.
                    if (length > 8)
                    {
                        Console.WriteLine("tlv parse failure:\r\n\t TAG bytes of this length are not supported: " + buff[pos].ToString("X2"));
                        throw new System.ArgumentOutOfRangeException("input", "I take the initiative to throw exception");
                    }
                    element.TagStr = input.Substring(fieldStart << 1, length);

                    fieldStart = pos;
                    // In the long form the low seven bits count the extra length bytes, and length
                    // here includes the first byte, so at most four extra bytes pass the check.
                    if ((buff[pos] & LEN0_BIT7_SUBSEQUENT) == LEN0_BIT7_SUBSEQUENT)
                    {
                        length = (buff[pos] ^ LEN0_BIT7_SUBSEQUENT) + 1;
                        if (length > 5)
                        {
                            Console.WriteLine("tlv parse failure:\r\n\t LEN bytes of this length are not supported: " + buff[pos].ToString("X2"));
                            throw new System.ArgumentOutOfRangeException("input", "I take the initiative to throw exception");
                        }
                    }
                    else
                    {
                        length = 1;
                    }
                    pos = pos + length;
                    length = length << 1;
                    element.LenStr = input.Substring(fieldStart << 1, length);
                    // The numeric value is read from the bytes after the first. Example: "820100"
                    // keeps LenStr "820100" and gives LenI 256 from "0100".
                    if (length > 2)
                    {
                        fieldStart++;
                        length = length - 2;
                    }
                    length = Convert.ToInt32(input.Substring(fieldStart << 1, length), 16);
                    element.LenI = length;

                    fieldStart = pos;
                    pos = pos + length;
                    length = length << 1;
                    // A value running past the end makes Substring throw before element is added,
                    // so the handler reuses this element to hold the remainder.
                    element.ValueStr = input.Substring(fieldStart << 1, length);
                    s_tlvs.Add(element);

                    if (mode == MODE_TLV_ALL)
                    {
                        // Children are parsed from the value text alone, so their positions are
                        // relative to it, and they land in s_tlvs after this element.
                        if (isConstructed)
                        {
                            if (!parseTLV(element, element.ValueStr, mode))
                            {
                                Console.WriteLine("tlv parse failure: " + element.ValueStr + "\r\n\t");
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.ArgumentOutOfRangeException e)
            {
                // element is null only when nothing has been created yet; otherwise the current
                // element, possibly with LenStr already set, becomes the holder of the remainder.
                if (element == null) element = new TLVElement();
                element.TagStr = TAG_SPECIAL;
                element.ValueStr = input.Substring(elementStart << 1);
                s_tlvs.Add(element);
                Console.WriteLine("tlv parse failure:\r\n\t" + e.Message);
                return false;
            }
            catch (System.IndexOutOfRangeException e)
            {
                if (element == null) element = new TLVElement();
                element.TagStr = TAG_SPECIAL;
                element.ValueStr = input.Substring(elementStart << 1);
                s_tlvs.Add(element);
                Console.WriteLine("tlv parse failure: " + input + "\r\n\t" + e.Message);
                return false;
            }
            catch (System.Exception e)
            {
                Console.WriteLine("tlv parse failure: " + input + "\r\n\t" + e.Message);
                return false;
            }
            return true;
        }

        //lika-tlv是Tag，Len固定的tlv
        public static TLVElement[] getLikeTLVs(string src, byte tlSize)
        {
            s_tlvs.Clear();
            parseLikeTLV(src, tlSize);
            return s_tlvs.ToArray();
        }
        /// <summary>
        /// Converts the byte range to text with ProcCharacter.ToString, then parses it as the
        /// string overload does.
        /// </summary>
        public static TLVElement[] getLikeTLVs(byte[] src, int sOff, int sLen, byte tlSize)
        {
            string str = ProcCharacter.ToString(src, sOff, sLen);
            s_tlvs.Clear();
            parseLikeTLV(str, tlSize);
            return s_tlvs.ToArray();
        }

        // Tag的Size按字节计算，最多的可以是T=8，L=8
        private static bool parseLikeTLV(string src, byte tlSize)
        {
            // tlSize packs the tag byte count in the high nibble and the length byte count in the
            // low one. Example: 0x12 with "0A0003112233" gives tag "0A", LenStr "0003", LenI 3 and
            // value "112233".
            byte tSize = (byte)(tlSize >> 4);
            byte lSize = (byte)(tlSize & 0x0f);
            try
            {
                if (tSize > 8 || lSize > 8)
                {
                    Console.WriteLine("LikeTLV parse failure:\r\n\t TAG or LEN byte of this length is not supported: " + tSize.ToString("X2") + " " + lSize.ToString("X2"));
                    // Only the general handler below catches this, so the call returns false with
                    // nothing added.
                    throw new System.OutOfMemoryException("I take the initiative to throw exception");
                }
                tSize <<= 1;
                lSize <<= 1;
                TLVElement tlv;
                int start = 0;
                int finish = src.Length;
                while (start < finish)
                {
                    //以下直接将ValueStr的字符串相关给复制过来咯
                    tlv = new TLVElement();
                    tlv.TagStr = src.Substring(start, tSize);
                    start += tSize;
                    tlv.LenStr = src.Substring(start, lSize);
                    start += lSize;
                    tlv.LenI = Convert.ToInt32(tlv.LenStr, 16);
                    tlv.ValueStr = src.Substring(start, tlv.LenI << 1);
                    start += (tlv.LenI << 1);
                    s_tlvs.Add(tlv);
                }
                return true;
            }
            catch (System.Exception e)
            {
                Console.WriteLine("tlv parse failure: " + src + "\r\n\t" + e.Message);
                return false;
            }
        }
    }

    // TLV结构
    // 后面要解析到条目,所以使用public
    public class TLVElement
    {
        private TLVElement m_parent;
        private string m_tag_str;
        private string m_val_str;
        /// <summary>
        /// Starts as "00", a length of zero.
        /// </summary>
        private string m_len_str = "00";
        private byte[] m_val_bys;
        /// <summary>
        /// Numeric tag parsed from TagStr; eight hex digits with the top bit set give a negative
        /// value.
        /// </summary>
        private int m_tag_ui;
        private int m_len_ui;
        private int m_val_Offs;
        public TLVElement()
        {
            this.m_parent = null;
        }
        public TLVElement(TLVElement parent) { this.m_parent = parent; }

        public TLVElement Parent
        {
            get { return this.m_parent; }
            set { this.m_parent = value; }
        }
        public string LenStr
        {
            get { return this.m_len_str; }
            set { this.m_len_str = value; }
        }
        public int LenI
        {
            get { return this.m_len_ui; }
            set { this.m_len_ui = value; }
        }
        public string TagStr
        {
            get { return this.m_tag_str; }
            set
            {
                this.m_tag_str = value;
                try
                {
                    // 将str表示的16进制表达式转化成int的10进制表达式
                    this.m_tag_ui = Convert.ToInt32(value, 16);
                }
                catch (System.Exception e)
                {
                    // On a bad string such as "****" the text is kept, but m_tag_ui keeps its
                    // earlier value.
                    Console.WriteLine("TAG error when parsing TLV:" + e.Message);
                }
            }
        }
        public int TagUI
        {
            get { return this.m_tag_ui; }
            set
            {
                // The string form is lowercase and unpadded: 0x9F02 becomes "9f02" and 5 becomes
                // "5", so it can differ from a parsed TagStr.
                this.m_tag_ui = value;
                // 将int的10进制表达式转化成str表示的16进制表达式
                this.m_tag_str = Convert.ToString(value, 16);
            }
        }
        public string ValueStr
        {
            get
            {
                // Null is replaced by an empty string on first read, so callers never get null.
                if (this.m_val_str == null)
                {
                    this.m_val_str = "";
                }
                return this.m_val_str;
            }
            set
            {
                // Setting the text also rebuilds the bytes and resets ValueOffset to zero.
                this.m_val_str = value;
                this.m_val_bys = ProcCharacter.ToBytes(this.m_val_str);
                this.m_val_Offs = 0;
            }
        }
        public byte[] ValueBys
        {
            get { return this.m_val_bys; }
            set
            {
                // The text is rebuilt from the first LenI bytes, so LenI must be set before this
                // setter runs.
                this.m_val_bys = value;
                // 这种情况下，len表示TLV值的长度
                this.m_val_str = ProcCharacter.ToString(this.m_val_bys, 0, this.m_len_ui);
            }
        }
        public int ValueOffset
        {
            get { return this.m_val_Offs; }
            set { this.m_val_Offs = value; }
        }
    }
}
