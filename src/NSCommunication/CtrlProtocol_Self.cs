using System;

namespace NSCommunication
{
    class CtrlProtocol_Self
    {   //定义：CPS:   Control Protocol between two sides
        //PS_:         Payload used in the Ctrl Protocol between two sides
        //CMSM_FT_:    Frame Type

        public const int CPS_PCSC_INVLID = (0x00);

        /// <summary>
        /// Command codes sent to the PC/SC side; CPS_PCSC_ is one past the last command.
        /// </summary>
        public const int CPS_PCSC_getATR = (0x01);
        public const int CPS_PCSC_WaitForCardRemoved = (0x02);
        public const int CPS_PCSC_WaitForCardInserted = (0x03);
        public const int CPS_PCSC_ListAllReaders = (0x04);
        public const int CPS_PCSC_PrePareSmartCard_AutoMode = (0x05);
        public const int CPS_PCSC_PrePareSmartCard = (0x06);
        public const int CPS_PCSC_PowerDownCard = (0x07);
        public const int CPS_PCSC_TransmitApdu = (0x08);
        public const int CPS_PCSC_ReleaseContext = (0x09);
        public const int CPS_PCSC_GetScardErrMsg = (0x0A);

        public const int CPS_PCSC_ = (0x0B);
        //Type of Payload2 in ICMSM_Self.txt
        public const int CPS_TYPE_INVALID = 0x00;
        public const int CPS_TYPE_INT32 = 0x01;
        public const int CPS_TYPE_BYTES = 0x02;
        public const int CPS_TYPE_NULL = 0x03;
        public const int CPS_TYPE_STRINGS = 0x04;
        public const int CPS_TYPE_ = 0x05;

        /// <summary>
        /// Kept apart from the small type codes and given a high bit, so it can be set together
        /// with one of them.
        /// </summary>
        public const Int32 CPS_TYPE_OBJECT = 0x8000;

    }
}
