/*
 * Parses and rebuilds a nested tag-length-value format written as hexadecimal text, where each
 * element is an 8-digit tag, a 4-digit byte count and that many bytes of value at two hex digits
 * each. StringToTlv4 walks a range of a StringBuilder and appends one StrustTlv per element to the
 * given parent, recording character offsets into that shared builder instead of copying values. A
 * tag with its top bit set is treated as constructed: the bit is stripped and the value range is
 * parsed again as children. Tlv4ToString reverses this, writing each child's header and value and
 * re-adding the top bit for any node whose child list is not null. TLV4Database holds the bit
 * masks and the fixed tag numbers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FileAnalysis
{
    class AnalysisPlaceholder
    {
    }
}
namespace TLV
{
    /// <summary>
    /// One node of the parsed tree; its offsets are character positions in m_valStrBuild, the
    /// builder the parse read from, and Tlv4ToString slices that builder again, so its text must
    /// stay as it was while the nodes are in use.
    /// </summary>
    class StrustTlv
    {
        /// <summary>
        /// Holds the tag with the constructed bit already cleared by the parse.
        /// </summary>
        public UInt32 m_tagNum;
        /// <summary>
        /// Value length in hex characters, twice the byte count read from the header; Tlv4ToString
        /// slices this many characters.
        /// </summary>
        public int m_lenNum;
        public int m_lenReal;
        public StringBuilder m_valStrBuild;
        public int m_tagOff;
        public int m_lenOff;
        public int m_valOff;
        public byte[] m_valBys;
        /// <summary>
        /// When not null, Tlv4ToString writes this text as the value instead of slicing
        /// m_valStrBuild.
        /// </summary>
        public String m_valStr;
        /// <summary>
        /// Left null for primitive elements and set, even when empty, for constructed ones; a
        /// non-null list is what makes Tlv4ToString set the constructed bit.
        /// </summary>
        public List<StrustTlv> m_childTlvs;
        public StrustTlv m_parentTlv;
    }
    class Tlv4Analysis
    {
        public const int SIZE_TAG = 4;
        public const int SIZE_LEN = 2;
        public static int Tlv4ToString()
        {
            return 0;
        }
        /// <summary>
        /// Returns 0 on success and -1 on a bad range, a truncated header or value, a failed child
        /// or any exception. Each element is added to root before its checks, so a truncated
        /// element stays in root.m_childTlvs holding only the offsets reached so far.
        /// </summary>
        public static int StringToTlv4(StringBuilder src,int startPos,int srcLen,StrustTlv root)
        {
            int ret = 0;
            try
            { 
                root.m_childTlvs = new List<StrustTlv>();
                if (src == null || root == null || startPos < 0 || srcLen < 0 || srcLen +startPos > src.Length)
                {
                    ret = -1;
                }
                else
                {
                    while (srcLen > 0)
                    {
                        StrustTlv tlv = new StrustTlv();
                        tlv.m_valStrBuild = src;
                        tlv.m_parentTlv = root;
                        root.m_childTlvs.Add(tlv);
                        int len = SIZE_TAG*2;
                        if (srcLen < len)
                        {
                            ret = -1;
                            break;
                        }
                        tlv.m_tagOff = startPos;
                        tlv.m_tagNum = Convert.ToUInt32(src.ToString(startPos, len), 16);
                        startPos += len;
                        srcLen -= len;
                        len = SIZE_LEN*2;
                        if (srcLen < len)
                        {
                            ret = -1;
                            break;
                        }
                        tlv.m_lenOff = startPos;
                        // A header length of "0003" gives m_lenNum 6, so the value spans six hex
                        // characters.
                        tlv.m_lenNum = Convert.ToInt32(src.ToString(startPos, len), 16) * 2;
                        startPos += len;
                        srcLen -= len;
                        len = tlv.m_lenNum;
                        if (srcLen < len || len <0)
                        {
                            ret = -1;
                            break;
                        }
                        tlv.m_valOff = startPos;
                        startPos += len;
                        srcLen -= len;
                        // The recursion reads the same builder at the value's offset and length,
                        // so the children's offsets are also absolute positions in src.
                        if ((tlv.m_tagNum & TLV4Database.TAG_BIT_ISCONSTRUCT) == TLV4Database.TAG_BIT_ISCONSTRUCT)
                        {
                            tlv.m_tagNum &= TLV4Database.TAG_MASK_TAG;
                            ret = StringToTlv4(src, tlv.m_valOff, len,tlv);
                            if (ret != 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("StringToTlv4: " + e.Message);
                ret = -1;
            }
            return ret;
        }
        /// <summary>
        /// Writes only root's children, not root itself. The length field is recomputed as
        /// value.Length / 2 bytes, so a changed m_valStr gets a matching header. Returns -1 on null
        /// arguments, a failed child or an exception.
        /// </summary>
        public static int Tlv4ToString(StrustTlv root, StringBuilder des)
        {
            int ret = 0;
            try
            {
                if (root == null || des == null)
                {
                    ret = -1;
                }
                else
                { 
                    if(root.m_childTlvs != null)
                    {
                        foreach(StrustTlv tlv in root.m_childTlvs)
                        {
                            // A child with children is written with the top tag bit, its value
                            // being its children written the same way.
                            StringBuilder value = new StringBuilder();
                            uint tag = tlv.m_tagNum;
                            if (tlv.m_childTlvs != null)
                            {
                                tag |= TLV4Database.TAG_BIT_ISCONSTRUCT;
                                ret = Tlv4ToString(tlv, value);
                                if (ret != 0)
                                {
                                    break;
                                }
                            }
                            else if (tlv.m_valStr != null)
                            {
                                value.Append(tlv.m_valStr);
                            }
                            else
                            {
                                value.Append(tlv.m_valStrBuild.ToString(tlv.m_valOff, tlv.m_lenNum));
                            }
                            // Example: tag 5 with value "ABCD" writes "000000050002ABCD".
                            des.Append(tag.ToString("X8") + (value.Length / 2).ToString("X4"));
                            des.Append(value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("StringToTlv4: " + e.Message);
                ret = -1;
            }
            return ret;

        }
    }
    class TLV4Database
    {
        public const uint TAG_MASK_TAG = 2147483647;//0x7fffffff
        public const uint TAG_BIT_ISCONSTRUCT = 2147483648;//0x80000000;//在最高位上
        public const uint TAG_USER_DEFINE = 16777216;//0x1000000,供用户定义的tag。
        /// <summary>
        ///表示该TLV是方法调用指示
        /// </summary>
        public const uint TAG_METHOD_INVOKE = 16777217;//0x1000001
        /// <summary>
        ///表示该TLV是方法调用的ID
        /// </summary>
        public const uint TAG_METHOD_ID = 16777218;//0x1000002
        /// <summary>
        /// 表示方法调用的逐个参数
        /// </summary>
        public const uint TAG_METHOD_PARAM = 16777219;//0x1000003
        /// <summary>
        /// 表示方法调用中的逐个参数type
        /// </summary>
        public const uint TAG_METHOD_PARAM_TYPE = 16777220;//0x1000004
        /// <summary>
        /// 表示方法调用中逐个参数的值
        /// </summary>
        public const uint TAG_METHOD_PARAM_VALUE = 16777221;//0x1000005
        /// <summary>
        /// 表示方法返回结果
        /// </summary>
        public const uint TAG_METHOD_RETURN = 16777222;//0x1000006
        /// <summary>
        /// 表示方法返回结果type
        /// </summary>
        public const uint TAG_METHOD_RETURN_TYPE = 16777223;//0x1000007
        /// <summary>
        /// 表示方法返回结果值
        /// </summary>
        public const uint TAG_METHOD_RETURN_VALUE = 16777224;//0x1000008
    }
}
