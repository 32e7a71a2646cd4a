/*
 * Holds the settings of an install operation as public fields with defaults: a security domain
 * name, security level "plain", key version "00", a key algorithm, three key strings, a flag and a
 * list of applet entries. Each applet entry carries its own AIDs, specific parameters and
 * privilege "00".
 */
using System.Collections.Generic;

namespace FileAnalysis
{
    public class Struct_Cap_Install_Param 
    {
        public class Struct_Cap_Applet
        {
            /// <summary>
            /// Static, so one value is shared by every applet entry rather than held per entry.
            /// </summary>
            public static string PackageAid = "";
            public string AppletAid = "";
            public string InstanceAid = "";
            public string AppSpecParam = "";
            public string AppPrivilege = "00";
        }

        public string Issuer_Sec_Domain = "";
        public string Sec_Level = "plain";
        public string KeyVersion = "00";

        /// <summary>
        /// KeyAlg keeps the mode in bit 31 and the type in the lower bits; for example KEYALG_CBC |
        /// KEYALG_TYPE_AES is 0x80000002, and masking it with KEYALG_MASK_TYPE gives 2.
        /// </summary>
        public const int KEYALG_MASK_ECB_CBC = unchecked((int)0x80000000);
        public const int KEYALG_ECB = 0;
        public const int KEYALG_CBC = unchecked ((int)0x80000000);
        public const int KEYALG_MASK_TYPE = unchecked((int)0x7fffffff);
        public const int KEYALG_TYPE_DES = 1;
        public const int KEYALG_TYPE_AES = 2;
        public int KeyAlg = KEYALG_TYPE_DES;
        
        public string KeyEnc = "404142434445464748494a4b4c4d4e4f";
        public string KeyMac = "404142434445464748494a4b4c4d4e4f";
        public string KeyDek = "404142434445464748494a4b4c4d4e4f";
        public List<Struct_Cap_Applet> Struct_Cap_Applets = new List<Struct_Cap_Applet>();

        public bool m_isIgnoreApplets = false;

    }
}
