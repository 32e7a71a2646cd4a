using System;

namespace PCSCLib
{
    class CONST_APDU
    {   // Changed Class based on CONST_APDU.h
        // Constant Value used in APDU Processing
        public const int CLA = 0;       //!< Byte position of CLA.
        public const int INS = 1;       //!< Byte position of INS.
        public const int P1 = 2;        //!< Byte position of P1.
        public const int P2 = 3;        //!< Byte position of P2.
        public const int P3 = 4;        //!< Byte position of P3.
        public const int DATA = 5;      //!< Byte position of Data start for case 3 and case 4, Used mainly by Applets.
        
        /// <summary>
        /// The header is 5 bytes, so command data starts at DATA = SIZE_HEAD.
        /// </summary>
        public const int SIZE_HEAD = 5; //!< Size of Head of a APDU command, i.e., CLA INS P1 P2 P3.
    }
}
