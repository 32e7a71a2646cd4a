using System;
using System.Collections.Generic;
using System.Text;

namespace NSCommunication
{
    /// <summary>
    /// Builds and parses control frames made of a 2-byte PID, a 2-byte big-endian length of the
    /// data that follows, and then the data. The StringBuilder overloads carry the same frame as
    /// hex text, with four characters for each header field.
    /// </summary>
    class CtrlProtocol
    {
        /* 0x001D */
        public const int SIZE_CTRL_PROTOCOL_COMM_HEAD = 6;

        /* -------------pack和unpack中控制协议数据增加的值 -------------*/
        public const UInt16 INCREASE_0x01 = 0x01;

        /*--------structured*-------*/
        public const UInt16 CP_DO_MASK = 0x8000;
        /// <summary>
        /// A tag is constructed when (tag &amp; CP_DO_MASK) equals this value, and primitive when
        /// that bit is clear.
        /// </summary>
        public const UInt16 CP_DO_CONSTRUCTED = 0x8000;
        public const UInt16 CP_DO_PRIMITIVE = 0x0000;

        /* Tag */
        public const UInt16	CP_INVALID     = 0x0000;                   /*	Invalid protocol id							*/
        /// <summary>
        /// The class of a PID is PID &amp; CP_CLA. For example, 0x0203 &amp; 0x0F00 gives 0x0200,
        /// which is CP_CLA_INFO.
        /// </summary>
        public const UInt16	CP_CLA         = 0x0F00;                   /* Apply PID -> CP_CLA & PID 					*/
        /* CLA 分类传输*/
        public const UInt16	CP_CLA_TRANS   = 0x0100;                   /*	Apply PID -> CP_CLA_TRANS & PID				*/
        public const UInt16	CP_CLA_INFO    = 0x0200;                   /*	Apply PID -> CP_CLA_INFO & PID				*/
        public const UInt16	CP_CLA_MANAGE  = 0x0300;                   /*	Apply PID -> CP_CLA_MANAGE & PID			*/


        /*
         *  交易类命令列表
         */
        public const UInt16	CP_TRANS_START                 = 0x0101;   /*	Request transaction for refund/cancel		*/
        public const UInt16	CP_TRANS_ABORT                 = 0x0102;
        public const UInt16	CP_TRANS_END                   = 0x0103;   /*	End the transaction with success			*/
        public const UInt16	CP_TRANS_CFG                   = 0x0104;   /*  Request Fixed configuration					*/
        public const UInt16	CP_TRANS_CFG_OK                = 0x0105;   /* Success Fixed configuration 					*/
        public const UInt16	CP_TRANS_PERSON                = 0x0106;   /* Request Personalization						*/
        public const UInt16	CP_TRANS_PERSO_OK              = 0x0107;   /* Response Ok  								*/
        public const UInt16	CP_TRANS_DET_DEK_XML           = 0x0108;   /* Request UP2000 DET/DEK/XML       			*/
        public const UInt16	CP_TRANS_DET_DEK_XML_OK        = 0x0109;   /* Response Ok  								*/

        public const UInt16	CP_TRANS_SIGNAL_REQ            = 0x010A;   /* Request Signal sent to tap check 			*/
        public const UInt16	CP_TRANS_SIGNAL_RESP           = 0x010B;   /* Response Ok  								*/
        public const UInt16	CP_TRANS_ONLINE_REQ            = 0x010C;   /* Request Online sent to tap check 			*/
        public const UInt16	CP_TRANS_ONLINE_RESP           = 0x010D;   /* Response Ok  								*/
        public const UInt16	CP_TRANS_CFG_DYNAMIC           = 0x010E;
        public const UInt16	CP_TRANS_Online_BATCH_DATA_REQ = 0x010F;   /* The Online Batch DATA request  */

        public const UInt16	CP_TRANS_Offline_BATCH_DATA_REQ  = 0x0110;   /* The Offline Batch DATA request */
        public const UInt16	CP_TRANS_Offline_BATCH_DATA_RESP = 0x0111;
        public const UInt16  CP_TRANS_CLEAR_TRANSACTION_LOG = 0x0112; // 清除交易日志
        public const UInt16 CP_TRANS_CANCEL_DETECT = 0x0113;          // Cancel Smart_Card_Detect

        /*
         *  交易信息类命令列表
         */
        public const UInt16	CP_INFO_LOG                    = 0x0201;   /* Display log message on POS UI				*/
        public const UInt16	CP_INFO_CHECKED                = 0x0202;   /* Display checked return 						*/
        public const UInt16	CP_INFO_APDU                   = 0x0203;   /*	Send an APDU for the mPOS program			*/
        public const UInt16	CP_INFO_TA                     = 0x0204;   /* Send terminal Application to POS			*/

        public const UInt16  CP_INFO_PP_TRANS_LOG   = 0x0205;   /* PP交易信息-PP交易log到POS提示信息 */
        public const UInt16	CP_INFO_LOG_NO_NEWLINE         = 0x0206;   /*	Display log message, but no newline			*/


        /*
         *  交易管理类命令列表
         */
        public const UInt16	CP_MANAGE_TEST_MODE            = 0x0301;   /* PP交易管理类命令-交易服务器测试模式		*/
        public const UInt16	CP_MANAGE_TRSANS_OPTION        = 0x0302;   /* PP工具箱-交易选项							*/
        public const UInt16	CP_MANAGE_DEVICE_INFOR         = 0x0303;   /* PP工具箱-PP设备信息及网络配置				*/

        /**
         *  外设类命令列表          A00049-(K00049)
         */
        public const UInt16	CP_EXTER_PIN_REQ                    = 0x0401;   /*	输入 PIN 请求								*/
        public const UInt16	CP_EXTER_PIN_RESP                   = 0x0402;   /*	输入 PIN 响应								*/
        public const UInt16	CP_EXTER_AMOUNT_REQ                 = 0x0403;   /*	输入 AMOUNT 请求							*/
        public const UInt16	CP_EXTER_AMOUNT_RESP                = 0x0404;   /*	输入 AMOUNT 响应							*/
        public const UInt16	CP_EXTER_CH_CONFIRM_APP_SEL_REQ     = 0x0405;   /*	请求持卡人确认app选择					    */
        public const UInt16	CP_EXTER_CH_CONFIRM_APP_SEL_RESP    = 0x0406;   /*	持卡人确认app选择结果					    */
        public const UInt16	CP_EXTER_CH_CONFIRM_LANG_SEL_REQ    = 0x0407;   /*	请求持卡人确认语言					        */
        public const UInt16	CP_EXTER_CH_CONFIRM_LANG_SEL_RESP   = 0x0408;   /*	持卡人语言							        */
        public const UInt16	CP_EXTER_REFERRAL_REQ               = 0x0409;   /*	请求持卡人联机授权请求						*/
        public const UInt16	CP_EXTER_REFERRAL_RESP              = 0x040A;   /*	请求持卡人联机授权响应						*/
        public const UInt16	CP_EXTER_AMOUNT_OTHER_REQ           = 0x040B;   /*	输入小费 请求								*/
        public const UInt16	CP_EXTER_AMOUNT_OTHER_RESP          = 0x040C;   /*	输入小费 响应								*/
        public const UInt16	CP_EXTER_ONLINE_PIN_CV_REQ          = 0x040D;   /*	联机PIN验证请求							*/
        public const UInt16	CP_EXTER_ONLINE_PIN_CV_RESP         = 0x040E;   /*	联机PIN验证响应							*/
        public const UInt16	CP_SMART_CARD_REQ                   = 0x040F;   /*	智能卡请求								*/
        public const UInt16	CP_SMART_CARD_RESP                  = 0x0410;   /*	智能卡响应								*/
        public const UInt16	CP_METHOD_INVOKE_REQ                = 0x0411;   /*  通用接口 请求                               */
        public const UInt16	CP_METHOD_INVOKE_RESP               = 0x0412;   /*  通用接口 响应                               */

        /* Option */
        /* PP工具箱-交易服务器测试模式 */
        public const string CP_MANAGE_TEST_MODE_INTERNAL   = "01";         /* 开发模式						            */
        public const string CP_MANAGE_TEST_MODE_LAB        = "02";         /* 测试环境						            */

        /* PP工具箱-交易选项 */
        public const string CP_MANAGE_TRSANS_OPTION_FIX    = "01";         /* Fixed Configuration              		*/
        public const string CP_MANAGE_TRSANS_OPTION_AUTORUN= "02";         /* Auto run 						        */
        /// <summary>
        /// Shares the text "01" with CP_MANAGE_TRSANS_OPTION_FIX, so the value alone does not tell
        /// the two apart.
        /// </summary>
        public const string CP_MANAGE_TRSANS_OPTION_TRUE   = "01";         /* option true						        */
        public const string CP_MANAGE_TRSANS_OPTION_FALSE  = "00";         /* option false						        */

        /* PP工具箱-PP设备信息及网络配置 */
        public const string CP_MANAGER_DEVICE_INFOR_B1_TIME     = "01";   /* 时间设置						   */
        public const string CP_MANAGER_DEVICE_INFOR_B1_CONFIG   = "02";   /* 网络配置						   */
        /// <summary>
        /// B1 and B2 codes reuse "01" and "02", so the value alone does not tell a B1 code from a
        /// B2 code.
        /// </summary>
        public const string CP_MANAGER_DEVICE_INFOR_B2_SET      = "01";   /* 设置						   */
        public const string CP_MANAGER_DEVICE_INFOR_B2_GET      = "02";   /* 读取						   */

        //------------------------------------------------------------------------------

        private static CtrlProtocol s_ownObj = null;
        /// <summary>
        /// Private so that GetInstance is the only way to get an object.
        /// </summary>
        private CtrlProtocol()
        {
        }

        /// <summary>
        /// Creates the object on the first call and returns that same object on every later call.
        /// </summary>
        public static CtrlProtocol GetInstance()
        {
            if (s_ownObj == null)
            {
                s_ownObj = new CtrlProtocol();
            }
            return s_ownObj;
        }

        /*********************************
         * 对协议数据做协议包 /w CLA  使用StringBuilder
         * **********************************/
        public int CtrlProtocolPack(int PID, System.Text.StringBuilder strBuilder)
        {
            // Prefixes the hex text with the PID and the length, each as four uppercase hex
            // digits. PID 0x0201 with a length of 5 gives the prefix "02010005". PID must lie
            // within 0..0xFFFF and the length must be below 0x10000 for each field to stay four
            // digits wide.
            int ret;

            try
            {
                // Insert the OData lenght at the 2 byte
                strBuilder.Insert(0, PID.ToString("X4") + MyUtil.ProcCharacter.GetStrToByteLength(strBuilder).ToString("X4"));
                ret = 0;
            }
            catch (Exception e)
            {
                // Returns -1 instead of throwing. The prefix is inserted only after both fields
                // were built.
                System.Console.WriteLine("CtrlProtocolPack: " + e.Message);
                ret = -1;
            }
            return ret;

        }

        /*********************************
         * 对协议数据做协议包 /w CLA 使用数组
         * **********************************/
        public int CtrlProtocolPack(int PID, byte[] data, int dataStartIndex, int nDataLength,
                                                byte[] packedData, int packedDataStartIndex, ref int nPackedDataLen)
        {

            try
            {
                // CLASS ID in the High byte, FUNC ID at 2 byte
                packedData[packedDataStartIndex] = (byte)((PID >> 8) & 0xFF);
                packedData[packedDataStartIndex + 1] = (byte)(PID & 0xFF);

                // OD lenght next 2 byte
                packedData[packedDataStartIndex + 2] = Convert.ToByte(nDataLength / 256);
                packedData[packedDataStartIndex + 3] = Convert.ToByte(nDataLength % 256);

                // Copy OD
                int i = dataStartIndex;
                // packedData needs room for nDataLength + 4 bytes from packedDataStartIndex. An
                // out-of-range index propagates to the caller, whereas the StringBuilder overload
                // returns -1.
                int j = packedDataStartIndex + 4;
                for (int nCounter = 0; nCounter < nDataLength; nCounter++)
                {
                    packedData[j++] = data[i++];
                }

                // Return the whole length
                nPackedDataLen = nDataLength + 4;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return 0;
        }

        /*******************************************
         * 对协议数据做协议, 使用StringBuilder
         ********************************************/
        public int CtrlProtocolUnpack(System.Text.StringBuilder strBuilder, ref int PID)
        {
            // Returns 0 and strips the 8 header characters when the declared length matches.
            // Returns -7 on a length mismatch, and -1 when the header cannot be read (fewer than 8
            // characters, or non-hex text).
            int ret = 0;
            // PID is assigned before the length check, so the caller has it even on -7. Four hex
            // digits parse as a signed 16-bit value, so "8001" yields -32767.
            try
            {
                // Get Func ID,
                PID = Convert.ToInt16(strBuilder.ToString(0, 4), 16);

                // Get ODL
                int ODL = Convert.ToInt16(strBuilder.ToString(4, 4), 16);

                // Lenght check
                if (ODL * 2 + 8 != strBuilder.Length)
                {
                    // Reached when ODL * 2 + 8 differs from the text length. For example, ODL 3
                    // needs 14 characters: "02010003" followed by "48656C". The text is left as it
                    // was.
                    ret = -7;
                }
                else
                {
                    // Move the OD to the start
                    strBuilder.Remove(0, 8);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("CtrlProtocolUnpack: " + e.Message);
                return -1;
            }
            return ret;
        }

        /*****************************
         * 对协议数据做解包 使用数组
         * In:packedData
         * Out:data;ndataLen;PID
        ****************************/
        public int CtrlProtocolUnpack(byte[] packedData, int packedDataStartIndex, int nPackedDataLen,
                                                        byte[] data, int dataStartInex, ref int ndataLen, ref int PID)
        {
            // PID and length are read big-endian from the first four bytes, so length bytes 01 2C
            // give 300.
            try
            {
                // Get Func ID
                PID = ((packedData[packedDataStartIndex]) << 8) | (packedData[packedDataStartIndex + 1]);

                // OD lenght
                ndataLen = packedData[packedDataStartIndex + 2];
                // The mask keeps only the shifted high byte; the low byte is added next.
                ndataLen = (ndataLen << 8) & 0xFF00;
                ndataLen = ndataLen + packedData[packedDataStartIndex + 3];

                // Copy OD
                int i = packedDataStartIndex + 4;
                int j = dataStartInex;
                // The copy count comes from nPackedDataLen - 4, while ndataLen comes from the
                // header. data needs room for that many bytes from dataStartInex, and a
                // nPackedDataLen below 4 copies nothing.
                for (int nCounter = 0; nCounter < nPackedDataLen - 4; nCounter++)
                {
                    data[j++] = packedData[i++];
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Always 0; failures surface as exceptions.
            return 0;
        }
    }
}
