using System;

namespace CommNameSpace
{
    public class CommMacro
    {
        //Some Helpfull Named Constant to reduce Meaningless Number
        public const int CONST_INT32_1 = 1;
        public const int CONST_INT32_2 = 2;
        public const int CONST_INT32_4 = 4;
        public const int CONST_INT32_10 = 10;
        public const int CONST_INT32_16 = 16;
        public const string STR_FORMAT_X2 = "X2";
        public const string STR_FORMAT_X4 = "X4";
        public const string STR_FORMAT_X8 = "X8";

        public const string BOOL_STR_TRUE = "1";
        public const string BOOL_STR_FALSE = "0";
        public const Int32 BOOL_INT32_TRUE = 1;
        public const Int32 BOOL_INT32_FALSE = 0;

        //Message Type of Event
        public const Int32   MMIT_MASK_MI          = (Int32)(Int32.MaxValue);//Mask of Message Id
        /// <summary>
        /// The top bit of a message id is a "wait" flag; MMIT_MASK_MI removes it to get the plain
        /// id.
        /// </summary>
        public const Int32   MMIT_MSB_NEED_WAIT    = Int32.MinValue;//the most significant bit of the message id, indicate whether it's need to wait
        public const Int32   MMIT_RECV_DATA        = 1;  //data received
        /// <summary>
        /// After RET_ERR_TIME_OUT the same data can be sent again.
        /// </summary>
        public const Int32   MMIT_SEND_DATA        = 2;  //data sent(the data can be resent when ret(RET_ERR_TIME_OUT))
        public const Int32   MMIT_TIME_OUT         = 3;  //function timeout
        public const Int32   MMIT_CLEAR_BUFFER     = 4;  //clear the buffer(data + tlv)
        public const Int32   MMIT_STOP_SOCKET      = 5;  //stop the socket(the communication is no valid)
        //UI Event
        public const Int32   MMIT_DISPLAYTEXT       = 200;// Displaw Text
        public const Int32   MMIT_DISPLAYSTATUS     = 201;// Display Status / Value 
        public const Int32   MMIT_DISPLAYOTHER      = 202;// Display Other Information
        public const Int32   MMIT_DISPLAYLOG_NONEWLINE = 203; // Display Log without returning
        public const Int32   MMIT_FILE_PROCESS      = 204;// Start to find files or End
        /// <summary>
        /// Words in the 【】 brackets are payload names and are kept as they stand.
        /// </summary>
        public const Int32   MMIT_GET_UI_INFOR      = 205;//ui_infor_need :T1 【ui_infor_need】 
        public const Int32   MMIT_SET_UI_INFOR      = 206;//ui_infor_set  :T1 【ui_infor_set】
        public const Int32   MMIT_USER_ENSURE       = 207;// For USER to Ensure
        public const Int32   MMIT_USER_PROGRESS     = 208;// Notify user the progress of the operation
        public const Int32   MMIT_KERNEL_DATAEXCH   = 500;//V:int:command T2 【cmd_data】
        //Return Code
        public const int RET_NO = 10000;
        public const int RET_YES = 9999;
        public const Int32  RET_FUNC_COMPLETE  = 9998;            
        public const Int32  RET_OK             = 0;             
        public const Int32  RET_ERROR          = -1;            
        public const Int32  RET_ERR_UNINITED       = -2;        
        public const Int32  RET_ERR_BUF_OVERFLOW   = -3;        
        public const Int32   RET_ERR_INVOKE_ERROR   = -4;       
        public const Int32  RET_ERR_SOCKET_CLOSED  = -5;        
        public const Int32  RET_ERR_TIME_OUT   = -9;            



        public const Int32  RET_ERR_FILE_FORMAT   = -6;         
        public const Int32  RET_ERR_BUF_FORMAT   = -7;          
        public const Int32  RET_ERR_DATA_NOT_FOUND   = -8;      

        /**************************************************************
        Description: The method to return 
        Parameter(s): errCode[IN]: The errCode returned from a function
        Return:      The error message associated with the errCode
        ***************************************************************/
        public static string GetErrorMsg(int errCode)
        {
            String result;
            switch (errCode)
            {
                case RET_OK:
                    result = "No Error";
                    break;
                case RET_ERROR:
                    result = "Error Occur";
                    break;
                case RET_ERR_UNINITED:
                    result = "Not be Initialized";
                    break;
                case RET_ERR_BUF_OVERFLOW:
                    result = "Exceed the Buffer size";
                    break;
                case RET_ERR_INVOKE_ERROR:
                    result = "Invoke Error";
                    break;
                case RET_ERR_SOCKET_CLOSED:
                    result = "Socket is Closed";
                    break;
                case RET_ERR_TIME_OUT:
                    result = "Function is TimeOut";
                    break;
                case RET_ERR_FILE_FORMAT:
                    result = "Format of File does Not Meet the Requirement";
                    break;
                case RET_ERR_BUF_FORMAT:
                    result = "Format of Buffer does Not Meet the Requirement";
                    break;
                case RET_ERR_DATA_NOT_FOUND:
                    result = "Can't Find the Data";
                    break;
                default:
                    // A code with no message is returned as its number.
                    result = errCode.ToString();
                    break;
            }
            return result;
        }
    }
}
