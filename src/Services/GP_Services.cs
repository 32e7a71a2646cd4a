using System;
using System.Collections.Generic;
using System.Text;
using MyUtil;
using SecureProc;

namespace Services
{
    /// <summary>
    /// Keeps a list of master key sets plus the four current session keys, and does all cryptogram,
    /// MAC and data-encryption work with one shared DES object and one shared 500-byte scratch
    /// buffer, so an instance is not safe for concurrent calls.
    /// </summary>
    public class GP_Services
    {
        /// <summary>
        /// Never written to, so CalCmdEnc and CalCmdDec always start their chaining from 16 zero
        /// bytes, unlike the IV field.
        /// </summary>
        static byte[] IV_ZERO = new byte[16];

        /// <summary>
        /// Layout of a master key set: version byte, component length byte, then three components
        /// back to back, so a set with 16-byte components takes 2 + 48 = 50 bytes.
        /// </summary>
        public const byte KEY_POS_VERSION = 0;
        public const byte KEY_POS_LENGTH = 1;
        public const byte KEY_POS_VALUE = 2;

        /// <summary>
        /// Layout of a session key buffer: length byte, then the key; a length of 0 means no
        /// session key has been made yet.
        /// </summary>
        public const byte KEY_SESSION_POS_LENGTH = 0;
        public const byte KEY_SESSION_POS_VALUE = 1;

        /// <summary>
        /// Life cycle kinds; ShowLifeCycle multiplies each by 4 to find its first row in
        /// LCS_STRING.
        /// </summary>
        const byte LCS_EXE_LOAD_FILE = 0;
        const byte LCS_APPLICATION = 1;
        const byte LCS_SEC_DOMAIN = 2;
        const byte LCS_CARD = 3;

        static GP_Services s_ownObj = null;
        /// <summary>
        /// Chaining value that carries over between calls: GenAuthSessionKey resets it to zero and
        /// CalMAC leaves it set to the encrypted MAC for the next command.
        /// </summary>
        byte[] IV = new byte[16];
        
        /// <summary>
        /// Four rows per life cycle kind, at index kind * 4; the null entries fill out the load
        /// file row, and the card row has a fifth entry that ShowLifeCycle reaches with i + 4.
        /// </summary>
        string[] LCS_STRING = {
                                "LOADED",
                                null,
                                null,
                                null,

                                "INSTALLED",
                                "SELECTABLE",
                                "Application Specific State",
                                "LOCKED",

                                "INSTALLED",
                                "SELECTABLE",
                                "PERSONALIZED",
                                "LOCKED",

                                "OP_READY",
                                "INITIALIZED",
                                "SECURED",
                                "CARD_LOCKED",
                                "TERMINATED"
                        };

        /// <summary>
        /// Each entry follows the KEY_POS_* layout; entry 0 is the one GetKeyByVersion uses when
        /// asked for version 0.
        /// </summary>
        public List<byte[]> m_Keys_Base = new List<byte[]>();
        /// <summary>
        /// 33 bytes is the length byte plus room for a key of up to 32 bytes.
        /// </summary>
        public byte[] m_Key_Enc_Session = new byte[33];
        public byte[] m_Key_CMac_Session = new byte[33];
        public byte[] m_Key_RMac_Session = new byte[33];
        public byte[] m_Key_Dek_Session = new byte[33];
        /// <summary>
        /// Shared scratch space; the padding methods write one byte past the input, so inputs must
        /// stay under 500 bytes.
        /// </summary>
        byte[] m_tmpBys = new byte[500];
        SecureAlg_Des m_secureProc = new SecureAlg_Des();

        /// <summary>
        /// Starts the list with three 16-byte-component key sets, so versions 0, 32 and 1 can be
        /// found before any SetKey call.
        /// </summary>
        private GP_Services()
        {
            m_Keys_Base.Add(  new byte[]{0,16,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00});

            m_Keys_Base.Add(new byte[]{32,16,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00});

            m_Keys_Base.Add(new byte[] { 1,16,
                                        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                        0x00,
                                        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                        0x00,
                                        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                        0x00});
        }

        /********************************************************************
        Brief:	Get Instance of GP Spec.

        Return:	A instance of GP_Services

        Notes:	None
        ********************************************************************/
        public static GP_Services GetInstance(bool isNew)
        {
            // Passing true gives a separate object with its own keys and buffers and leaves the
            // shared instance alone.
            if (isNew)
            {
                return new GP_Services();
            }
            else if (s_ownObj == null)
            {
                s_ownObj = new GP_Services();
            }
            return s_ownObj;
        }
        /********************************************************************
        Brief: Set a Key in the non-volatile memory.

        Parameter(s):	
                version[IN]	  - The version of the key
                keyUnitLen[IN]- The length of the every Key Component
                keyValues[IN]	- The value of the key will be updated. 
                                  It has a fixed format as the return value of GetKeyByVersion:
                                  Kmc = keyValues[keyOff: keyOff+keyLen] = K13 + K16 +K19
                keyOff[IN]	  - The start offset of the key value in the keyValue
                keyLen[IN]	  - The length of the key value 

        Return:	TRUE for success, FALSE for failure
        ********************************************************************/
        public bool SetKey(byte version, int keyUnitLen, byte[] keyValue, int keyOff, int keyLen)
        {
            byte[] keyArray = null;
            // keyUnitLen has to fit the one-byte length field, and keyLen must be a multiple of 8
            // bytes, the DES block size.
            if (keyUnitLen > 255 || (keyLen & 0x07) != 0)
            {
                return false;        //只能是8的倍数
            }
            foreach (byte[] keyBys in m_Keys_Base)
            {
                if (keyBys[KEY_POS_VERSION] == version)
                {
                    keyArray = keyBys;
                    break;        //版本一样
                }
            }
            // A new set is sized from keyLen; a set that already exists and is too short for
            // keyLen is replaced, in its place in the list, by one of the new size.
            if ((null != keyArray) && (keyArray.Length < keyLen + 2))
            {
                byte[] longer = new byte[keyLen + 2];
                longer[KEY_POS_VERSION] = version;
                m_Keys_Base[m_Keys_Base.IndexOf(keyArray)] = longer;
                keyArray = longer;
            }
            if (null == keyArray)            //没找到
            {
                keyArray = new byte[keyLen + 2];
                keyArray[KEY_POS_VERSION] = version;
                m_Keys_Base.Add(keyArray);
            }
            // The same length byte is used for all three components, so keyLen is expected to be 3
            // * keyUnitLen.
            keyArray[KEY_POS_LENGTH] = (byte)keyUnitLen;
            ProcCharacter.MemCpy(keyValue, keyOff, keyLen, keyArray, KEY_POS_VALUE);
            return true;
        }

        /********************************************************************
        Brief: Mark a Key with a specific index as the first key used in the "GenAuthSessionKey" function.
        
        Parameter(s):
                keyIndex[IN]

        Return:	
                TRUE - success
                FALSE - failure

        Notes:	None
        ********************************************************************/        
        public bool SetFirstKey(byte keyIndex)
        {
            // Indexes start at 1; index 1 is already first, so nothing moves.
            if (keyIndex == 0)
            {
                return false;
            }
            else if (keyIndex == 1)
            {
                return true;
            }
            else if (m_Keys_Base.Count >= keyIndex)
            {
                // Moves the chosen set to the front so that a version 0 request in GetKeyByVersion
                // picks it.
                keyIndex--;
                byte[] t = m_Keys_Base[keyIndex];
                m_Keys_Base.RemoveAt(keyIndex);
                m_Keys_Base.Insert(0, t);
                return true;
            }
            else
            {
                return false;
            }
        }

        /********************************************************************
        Brief: Get key with a specific key.
        
        Parameter(s):	
                version[IN]	- The version number of the key.
                keyData[IN]	- The diversification data. If NULL, no diversification.
                kdOff[IN]	- The offset of the keyData in the keyData
                 
        Return:	
                The key value. Kmc = byte[3][byte+1+byte] = K13 + K16 +K19

        Notes:	None
        ********************************************************************/
        public byte[][] GetKeyByVersion(byte version, byte[] keyData, int kdOff)
        {
            byte[][] keyValues = null;
            byte[] keyBase = null;
            int keyOff = 0;
            
            if (m_Keys_Base.Count > 0)
            {
                // Version 0 means the first set in the list, and its components are always
                // returned without diversification.
                if (version == 0)
                {
                    keyBase = m_Keys_Base[0];
                    keyData = null;
                }
                else
                {
                    foreach (byte[] keyArray in m_Keys_Base)
                    {
                        if (keyArray[KEY_POS_VERSION] == version)
                        {
                            keyBase = keyArray;
                            break;
                        }
                    }
                }
            }

            // Returns null when the list is empty, when no set has the version, or when
            // diversification throws.
            if (keyBase != null)
            {
                keyValues = new byte[][]
                                {
                                    new Byte[keyBase[KEY_POS_LENGTH]], 
                                    new Byte[keyBase[KEY_POS_LENGTH]], 
                                    new Byte[keyBase[KEY_POS_LENGTH]]
                                };

                if (keyData == null)
                {
                    keyOff = KEY_POS_VALUE;
                    ProcCharacter.MemCpy(keyBase, keyOff, keyBase[KEY_POS_LENGTH], keyValues[0], 0);
                    keyOff += keyBase[KEY_POS_LENGTH];
                    ProcCharacter.MemCpy(keyBase, keyOff, keyBase[KEY_POS_LENGTH], keyValues[1], 0);
                    keyOff += keyBase[KEY_POS_LENGTH];
                    ProcCharacter.MemCpy(keyBase, keyOff, keyBase[KEY_POS_LENGTH], keyValues[2], 0);
                    keyOff += keyBase[KEY_POS_LENGTH];
                }
                else
                {
                    int dLen = 0;
                    try
                    {
                        // Diversification encrypts with the first component length only, taken
                        // from the start of the key value.
                        m_secureProc.SetKey(keyBase, KEY_POS_VALUE, keyBase[KEY_POS_LENGTH]);
                        // Makes two 8-byte blocks from the same 6 bytes of keyData: block 1 is
                        // data, F0, component number; block 2 is data, 0F, component number. With
                        // data D that gives D F0 01 D 0F 01 for the first component.
                        ProcCharacter.MemCpy(keyData, kdOff, 6, m_tmpBys, 0);
                        dLen = 6;
                        m_tmpBys[dLen++] = 0xf0;
                        // Skips the byte at offset 7, which is set to the component number below;
                        // offset 15 works the same way.
                        dLen++;
                        ProcCharacter.MemCpy(keyData, kdOff, 6, m_tmpBys, dLen);
                        dLen += 6;
                        m_tmpBys[dLen++] = 0x0f;
                        dLen++;

                        m_tmpBys[7] = 0x01;
                        m_tmpBys[15] = 0x01;
                        m_secureProc.DesCrypto(m_tmpBys, 0, dLen, keyValues[0], 0, null, Crypt_Mode.ENCRYPTION);

                        m_tmpBys[7] = 0x02;
                        m_tmpBys[15] = 0x02;
                        m_secureProc.DesCrypto(m_tmpBys, 0, dLen, keyValues[1], 0, null, Crypt_Mode.ENCRYPTION);

                        m_tmpBys[7] = 0x03;
                        m_tmpBys[15] = 0x03;
                        m_secureProc.DesCrypto(m_tmpBys, 0, dLen, keyValues[2], 0, null, Crypt_Mode.ENCRYPTION);
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine("GetKeyByVersion: " + e.Message);
                        return null;
                    }
                }
			}
			return keyValues;
        }

        /********************************************************************
        Brief: Generate session key with a specific key by version
        
        Parameter(s):	
                version[IN]	   - The version of the key.
                SeqCounter[IN] - The value of sequence counter
                keyData[IN]	   - The diversification data. If NULL, no diversification.
                kdOff[IN]	   - The offset of the keyData in the keyData

        Return:	TRUE for Success, FALSE for Failure
        ********************************************************************/
        public bool GenAuthSessionKey(byte version, ushort SeqCounter, byte[] keyData, int kdOff)
        {
            // Resets the chaining value so that each new session starts MAC chaining from zero.
            ProcCharacter.MemSet(0x00, 16, IV, 0);

            byte[][] keyValues = GetKeyByVersion(version, keyData, kdOff);

            if (keyValues == null)
            {
                return false;
            }

            m_secureProc.SetKey(keyValues[0], 0, keyValues[0].Length);

            // Derivation block: 2 constant bytes, the sequence counter as 2 bytes big-endian, then
            // 12 zero bytes. With counter 0x0102 the first 4 bytes are 01 82 01 02 for the Enc
            // key.
            ProcCharacter.MemSet(0x00, 12, m_tmpBys, 4);   // Zero Ic: 4; Zero Sc: 8;
            m_tmpBys[2] = (byte)(SeqCounter >> 8);
            m_tmpBys[3] = (byte)(SeqCounter & 0xFF);

            m_tmpBys[0] = 0x01; m_tmpBys[1] = 0x82;
            // IV is still all zero here, so each 16-byte session key is the CBC encryption of the
            // derivation block under one component.
            m_secureProc.DesCrypto(m_tmpBys, 0, 16, m_Key_Enc_Session, 1, IV, Crypt_Mode.ENCRYPTION);
            m_Key_Enc_Session[0] = 16;

            // The C-MAC and R-MAC keys both come from the second component; only the second
            // constant byte differs (01 vs 02).
            m_secureProc.SetKey(keyValues[1], 0, keyValues[1].Length);
            m_tmpBys[0] = 0x01; m_tmpBys[1] = 0x01;
            m_secureProc.DesCrypto(m_tmpBys, 0, 16, m_Key_CMac_Session, 1, IV, Crypt_Mode.ENCRYPTION);
            m_Key_CMac_Session[0] = 16;

            m_tmpBys[0] = 0x01; m_tmpBys[1] = 0x02;
            m_secureProc.DesCrypto(m_tmpBys, 0, 16, m_Key_RMac_Session, 1, IV, Crypt_Mode.ENCRYPTION);
            m_Key_RMac_Session[0] = 16;

            // The DEK session key comes from the third component with constant 81.
            m_secureProc.SetKey(keyValues[2], 0, keyValues[2].Length);
            m_tmpBys[0] = 0x01; m_tmpBys[1] = 0x81;
            m_secureProc.DesCrypto(m_tmpBys, 0, 16, m_Key_Dek_Session, 1, IV, Crypt_Mode.ENCRYPTION);
            m_Key_Dek_Session[0] = 16;

            return true;
        }

        public string GetSessionKey()
        {
            StringBuilder sb = new StringBuilder();

            // Each key prints using its own length byte, so a key not made yet prints as empty.
            sb.AppendLine("Session Key(Enc) : " + ProcCharacter.ToString(m_Key_Enc_Session, 1, m_Key_Enc_Session[0]));
            sb.AppendLine("Session Key(Cmac): " + ProcCharacter.ToString(m_Key_CMac_Session, 1, m_Key_CMac_Session[0]));
            sb.AppendLine("Session Key(Rmac): " + ProcCharacter.ToString(m_Key_RMac_Session, 1, m_Key_RMac_Session[0]));
            sb.AppendLine("Session Key(Dek) : " + ProcCharacter.ToString(m_Key_Dek_Session, 1, m_Key_Dek_Session[0]));
            return sb.ToString();
        }
        /********************************************************************
        Brief: Calculate an authentication cryptogram by using pure DES algorithm.

        Parameter(s):	
                src[IN]	 - The source data to be encrypted.
                sOff[IN] - The start offset of the src.
                sLen[IN] - The length of the src.
                des[IN]	 - The destination data to store the generated authentication cryptogram.
                dOff[IN] - The start offset of the des to store the authentication cryptogram which takes 8 bytes.

        Return:	TRUE for success, FALSE for failure
        ********************************************************************/
        public bool CalAuthCryptogram(byte[] src, int sOff, int sLen, byte[] des, int dOff)
        {
            //Calculate the cryptogram with Enc key
            if (m_Key_Enc_Session[0] == 0)
            {
                return false;
            }

            // Copies into scratch before padding so the caller's buffer is not changed; the 80
            // byte marks where the data ends, and the DES object presumably fills the rest of the
            // block.
            ProcCharacter.MemCpy(src, sOff, sLen, m_tmpBys, 0);
            src = m_tmpBys;
            src[sLen] = 0x80;
            sLen += 1;
            
            m_secureProc.SetKey(m_Key_Enc_Session, KEY_SESSION_POS_VALUE, m_Key_Enc_Session[KEY_SESSION_POS_LENGTH]);
            // Only the last 8-byte block of the CBC output is kept as the cryptogram.
            sLen = m_secureProc.DesCrypto(src, 0, sLen, src, 0, IV, Crypt_Mode.ENCRYPTION);
            ProcCharacter.MemCpy(src, sLen - 8, 8, des, dOff);

            return true;
        }

        /********************************************************************
        Brief: Calculate an authentication cryptogram by using CMAC algorithm.

        Parameter(s):	
                src[IN]	 - The source data to be encrypted.
                sOff[IN] - The start offset of the src.
                sLen[IN] - The length of the src.
                des[IN]	 - The destination data to store the generated authentication cryptogram.
                dOff[IN] - The start offset of the des to store the authentication cryptogram which takes 8 bytes.
                Cmac[IN] - TRUE for Cmac, FALSE for Rmac

        Return:	TRUE for success, FALSE for failure
        ********************************************************************/
        public bool CalMAC(byte[] src, int sOff, int sLen, byte[] des, int dOff, bool Cmac)
        {
            byte[] sessionKey;
            if (Cmac)
            {
                // Changes the caller's buffer, not the copy, at the class byte.
                src[sOff] &= 0xFC;     //清除前两位，以表示非加密安全机制
                sessionKey = m_Key_CMac_Session;
            }
            else
            {
                sessionKey = m_Key_RMac_Session;
            }

            if (sessionKey[0] == 0)
            {
                return false;
            }

            m_secureProc.SetKey(sessionKey, KEY_SESSION_POS_VALUE, sessionKey[KEY_SESSION_POS_LENGTH]);
            // After this copy the data starts at 0 in scratch.
            ProcCharacter.MemCpy(src, sOff, sLen, m_tmpBys, 0);
            src = m_tmpBys;
            src[sLen] = 0x80;
            sLen += 1;

            // The MAC uses the current IV, so every command MAC depends on the one before it in
            // the session.
            m_secureProc.CalMacByDes(src, 0, sLen, IV, des, dOff);

            // Encrypts the new MAC with the first 8 bytes of the session key only and keeps it as
            // the IV for the next MAC.
            ProcCharacter.MemCpy(des, dOff, 8, IV, 0);
            m_secureProc.SetKey(sessionKey, KEY_SESSION_POS_VALUE, 8);
            m_secureProc.DesCrypto(IV, 0, 8, IV, 0, null, Crypt_Mode.ENCRYPTION);

            return true;
        }

        /********************************************************************
        Brief: Encrypt command data to be transmitted APDU.

        Parameter(s):	
                src[IN]	 - The source data to be encrypted.
                sOff[IN] - The start offset of the src.
                sLen[IN] - The length of the src.
                des[IN]	 - The destination data to store the encrypted data.
                dOff[IN] - The start offset of the des to store the authentication cryptogram which takes 8 bytes.

        Return:	TRUE for success, FALSE for failure
        ********************************************************************/
        public int CalCmdEnc(byte[] src, int sOff, int sLen, byte[] des, int dOff)
        {//计算发送数据域信息
            if (m_Key_Enc_Session[0] == 0)
            {
                return 0;
            }

            // Always adds 80 even when the data already fills whole blocks, so 8 bytes of input
            // give 16 bytes of output.
            ProcCharacter.MemCpy(src, sOff, sLen, m_tmpBys, 0);
            src = m_tmpBys;
            src[sLen] = 0x80;
            sLen++;

            m_secureProc.SetKey(m_Key_Enc_Session, KEY_SESSION_POS_VALUE, m_Key_Enc_Session[KEY_SESSION_POS_LENGTH]);
            return m_secureProc.DesCrypto(m_tmpBys, 0, sLen, des, dOff, IV_ZERO, Crypt_Mode.ENCRYPTION);
        }
        /********************************************************************
        Brief: Decrypt the response data to make it clear.

        Parameter(s):	
                src[IN]	 - The source data to be encrypted.
                sOff[IN] - The start offset of the src.
                sLen[IN] - The length of the src.
                des[IN]	 - The destination data to store the encrypted data.
                dOff[IN] - The start offset of the des to store the authentication cryptogram which takes 8 bytes.

        Return:	TRUE for success, FALSE for failure
        ********************************************************************/
        public int CalCmdDec(byte[] src, int sOff, int sLen, byte[] des, int dOff)
        {
            if (m_Key_Enc_Session[0] == 0)
            {
                return 0;
            }

            ProcCharacter.MemCpy(src, sOff, sLen, m_tmpBys, 0);
            // Adds 80 only when the length is not a multiple of 8; data that already fills whole
            // blocks is decrypted as it is.
            if (sLen % 8 != 0)      //加了80之后成为 8的整数倍                
            {
                m_tmpBys[sLen] = 0x80;
                sLen++;
            }
                
            m_secureProc.SetKey(m_Key_Enc_Session, KEY_SESSION_POS_VALUE, m_Key_Enc_Session[KEY_SESSION_POS_LENGTH]);
            //到脱密的时候会自动减去以上的 80 存储
            return m_secureProc.DesCrypto(m_tmpBys, 0, sLen, des, dOff, IV_ZERO, Crypt_Mode.DECRYPTION);
        }

        /********************************************************************
        Brief: Encrypt sensitive data (DEK) and put the encrypted data into DAP block of load file.

        Parameter(s):	
                src[IN]	 - The source data to be encrypted.
                sOff[IN] - The start offset of the src.
                sLen[IN] - The length of the src.
                des[IN]	 - The destination data to store the encrypted data.
                dOff[IN] - The start offset of the des to store the authentication cryptogram which takes 8 bytes.

        Return:	TRUE for success, FALSE for failure
        ********************************************************************/
        public int CalCmdDek(byte[] src, int sOff, int sLen, byte[] des, int dOff)
        {
            if (m_Key_Dek_Session[0] == 0)
            {
                return 0;
            }

            // Same padding rule as CalCmdDec; DEK encryption uses no IV, unlike the Enc key.
            ProcCharacter.MemCpy(src, sOff, sLen, m_tmpBys, 0);
            if (sLen % 8 != 0)      //加了80之后成为 8的整数倍                
            {
                m_tmpBys[sLen] = 0x80;
                sLen++;
            }

            m_secureProc.SetKey(m_Key_Dek_Session, KEY_SESSION_POS_VALUE, m_Key_Dek_Session[KEY_SESSION_POS_LENGTH]);
            return m_secureProc.DesCrypto(m_tmpBys, 0, sLen, des, dOff, null, Crypt_Mode.ENCRYPTION);
        }

        /********************************************************************
        Brief: Calculate DES
        
        Parameter(s):	
                src[IN]	    - The source data to be encrypted.
                sOff[IN]    - The start offset of the src.
                sLen[IN]    - The length of the src.
                key[IN]     - The key.
                kOff[IN]    - The start offset of the key.
                keyLen[IN]  - The length of the key.
                des[IN]     - The destination data to store the encrypted data.
                dOff[IN]    - The start offset of the des to store the authentication cryptogram which takes 8 bytes.
                cryptMode[IN]- TRUE for encryption, FALSE for decryption

        Return:	TRUE for success, FALSE for failure
        ********************************************************************/
        public int CalDesWithKey(byte[] src, int sOff, int sLen, byte[] key, int kOff, int keyLen, byte[] des, int dOff, Crypt_Mode cryptMode)
        {
            // Goes through scratch so src and des may be the same buffer; sLen must stay under
            // 500.
            ProcCharacter.MemCpy(src, sOff, sLen, m_tmpBys, 0);
            m_secureProc.SetKey(key, kOff, keyLen);
            return m_secureProc.DesCrypto(m_tmpBys, 0, sLen, des, dOff, null, cryptMode);
        }


        /********************************************************************
        Brief: List all loaded applet & all instanced applet.
        
        Parameter(s):
            src[IN]     - source data store all loaded/instanced applets.
            sOff[IN]    - the start offset in the src of elements.
            sLen[IN]    - the length of the elements.

        Return:	TRUE for success, FALSE for failure
        ********************************************************************/
        public string ListAllApplet(byte[] src, int sOff, int sLen)
        {
            StringBuilder sb = new StringBuilder("\r\n");
            int offset, entryOff;
            // Splits the response into TLV elements; the tags below decide how each value is read.
            TLVElement[] tlvArr = TLVHelper.getLikeTLVs(src, sOff, sLen, 0x11);
            char[] tmp = new char[200];

            try
            {
                foreach (TLVElement tlv in tlvArr)
                {//遍历每一个元素
                    switch (tlv.TagUI)
                    {
                        case 0x80:
                            {
                                sb.Append("Card Manager AID".PadRight(22, ' ') + ": ");
                                // Value layout for tag 80: AID length, AID, life cycle byte,
                                // privilege byte.
                                sb.Append(ProcCharacter.ToString(tlv.ValueBys, 1 + tlv.ValueOffset, tlv.ValueBys[tlv.ValueOffset]));
                                ProcCharacter.MemCpy(tlv.ValueBys, 1 + tlv.ValueOffset, tlv.ValueBys[tlv.ValueOffset], tmp, 0);
                                sb.AppendLine(" \t\"" + ProcCharacter.ToStringCandDisplay(tmp, 0, tlv.ValueBys[tlv.ValueOffset]) + "\" ");

                                offset = 1 + tlv.ValueOffset + tlv.ValueBys[tlv.ValueOffset];
                                sb.Append("Card Manager AID".PadRight(22, ' ') + ": ");
                                sb.AppendLine(ShowLifeCycle(LCS_CARD, tlv.ValueBys[offset]));
                                offset++;

                                sb.Append("Card Manager privilege: ");
                                sb.AppendLine(ShowPrivilege(tlv.ValueBys[offset]) + "\r\n");

                                break;
                            }
                        case 0x40:
                            {//应用
                                offset = tlv.ValueOffset;
                                // Each entry is AID length, AID, life cycle, privilege; the loop
                                // stops once the offset reaches the end of the value.
                                while (offset < tlv.ValueOffset + tlv.LenI)
                                {
                                    entryOff = offset;
                                    sb.Append("  Application: ");
                                    offset += 1 + tlv.ValueBys[entryOff];
                                    sb.Append(ShowLifeCycle(LCS_APPLICATION, tlv.ValueBys[offset]) + " ");
                                    offset++;

                                    sb.Append(ShowPrivilege(tlv.ValueBys[offset]));
                                    offset++;
                                    sb.Append(" " + ProcCharacter.ToString(tlv.ValueBys, 1 + entryOff, tlv.ValueBys[entryOff]));
                                    ProcCharacter.MemCpy(tlv.ValueBys, 1 + entryOff, tlv.ValueBys[entryOff], tmp, 0);
                                    sb.AppendLine(" \t\"" + ProcCharacter.ToStringCandDisplay(tmp, 0, tlv.ValueBys[entryOff]) + "\" ");
                                }
                                break;
                            }
                        // Read the same way as tag 40, with the load file life cycle table.
                        case 0x20:
                            {//仅被加载的Load File decription
                                offset = tlv.ValueOffset;
                                while (offset < tlv.ValueOffset + tlv.LenI)
                                {
                                    entryOff = offset;
                                    sb.Append("  Load File".PadRight(13, ' ') + ": ");
                                    offset += 1 + tlv.ValueBys[entryOff];
                                    sb.Append(ShowLifeCycle(LCS_EXE_LOAD_FILE, tlv.ValueBys[offset]).PadLeft(10, ' ') + " ");
                                    offset++;

                                    sb.Append(ShowPrivilege(tlv.ValueBys[offset]));
                                    offset++;
                                    sb.Append(" " + ProcCharacter.ToString(tlv.ValueBys, 1 + entryOff, tlv.ValueBys[entryOff]));
                                    ProcCharacter.MemCpy(tlv.ValueBys, 1 + entryOff, tlv.ValueBys[entryOff], tmp, 0);
                                    sb.AppendLine(" \t\"" + ProcCharacter.ToStringCandDisplay(tmp, 0, tlv.ValueBys[entryOff]) + "\"");
                                }
                                break;
                            }
                        // Each entry also has a module count and then that many length-prefixed
                        // module AIDs after the privilege byte.
                        case 0x10:
                            {//被加载的load file包含module
                                offset = tlv.ValueOffset;
                                while (offset < tlv.ValueOffset + tlv.LenI)
                                {
                                    entryOff = offset;
                                    sb.Append("  Load File".PadRight(13, ' ') + ": ");
                                    offset += 1 + tlv.ValueBys[entryOff];
                                    sb.Append(ShowLifeCycle(LCS_EXE_LOAD_FILE, tlv.ValueBys[offset]).PadLeft(10, ' ') + " ");
                                    offset++;

                                    sb.Append(ShowPrivilege(tlv.ValueBys[offset]));
                                    offset++;
                                    sb.Append(" " + ProcCharacter.ToString(tlv.ValueBys, 1 + entryOff, tlv.ValueBys[entryOff]));
                                    ProcCharacter.MemCpy(tlv.ValueBys, 1 + entryOff, tlv.ValueBys[entryOff], tmp, 0);
                                    sb.AppendLine(" \t\"" + ProcCharacter.ToStringCandDisplay(tmp, 0, tlv.ValueBys[entryOff]) + "\"");

                                    // A count of 0 means the load file has no modules, and the
                                    // inner loop does not run.
                                    int moduleCount = tlv.ValueBys[offset++];
                                    while (moduleCount > 0)
                                    {
                                        sb.Append("  Module     : ".PadRight(36, ' '));
                                        sb.Append(" " + ProcCharacter.ToString(tlv.ValueBys, 1 + offset, tlv.ValueBys[offset]));
                                        ProcCharacter.MemCpy(tlv.ValueBys, 1 + offset, tlv.ValueBys[offset], tmp, 0);
                                        sb.AppendLine(" \t\"" + ProcCharacter.ToStringCandDisplay(tmp, 0, tlv.ValueBys[offset]) + "\"");

                                        offset += 1 + tlv.ValueBys[offset];
                                        moduleCount--;
                                    }
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ListAllApplet: " + e.Message);
            }
            return sb.ToString();
        }


        //show privilege
        private string ShowPrivilege(byte src)
        {
            // Each privilege bit sets one letter in a fixed place between the brackets; a bit that
            // is not set shows as '-'.
            StringBuilder res = new StringBuilder("(--------)");
            //byte:
            //bit 1: Security Domain
            //bit 2: DAP Verification
            //bit 3: Delegated Management
            //bit 4: Card Lock
            //bit 5: Card Terminate
            //bit 6: Card Reset
            //bit 7: CVM Management
            //bit 8: Mandated DAP Verification

            if ((src & 0x80) == 0x80)
            {//security domain
                res[1] = 's';
            }
            if ((src & 0x40) == 0x40)
            {//DAP
                res[2] = 'b';
            }
            if ((src & 0x20) == 0x20)
            {//deleage
                res[3] = 'e';
            }
            if ((src & 0x10) == 0x10)
            {
                res[4] = 'l';
            }
            if ((src & 0x08) == 0x08)
            {
                res[5] = 't';
            }
            if ((src & 0x04) == 0x04)
            {
                res[6] = 'd';
            }
            if ((src & 0x02) == 0x02)
            {
                res[7] = 'p';
            }
            if ((src & 0x01) == 0x01)
            {
                res[8] = 'm';
            }
            
            return res.ToString();
        }
        //show life circle
        private string ShowLifeCycle(byte type, byte src)
        {
            // First LCS_STRING row for this kind, with 4 rows per kind.
            byte i = (byte)(type << 2);
            //byte:
            //00000001: Loaded
            //00000011: Installed
            //00000111: Selectable
            //0000X111: Application Specific State
            //       X: Locked(0x80)
            string res = null;
            try
            {
                switch (type)
                {
                    case LCS_EXE_LOAD_FILE:
                        {
                            if (src == 0x01)
                            {
                                res = LCS_STRING[i];
                            }
                            break;
                        }
                    case LCS_APPLICATION:
                        {
                            if (src == 0x03)
                            {
                                res = LCS_STRING[i];
                            }
                            else if (src == 0x07)
                            {
                                res = LCS_STRING[i + 1];
                            }
                            else if ((src & 0x87) == 0x07)
                            {
                                res = LCS_STRING[i + 2];
                            }
                            else if ((src & 0x83) == 0x83)
                            {
                                res = LCS_STRING[i + 3];
                            }
                            break;
                        }
                    case LCS_SEC_DOMAIN:
                        {
                            if (src == 0x03)
                            {
                                res = LCS_STRING[i];
                            }
                            else if (src == 0x07)
                            {
                                res = LCS_STRING[i + 1];
                            }
                            else if (src == 0x0F)
                            {
                                res = LCS_STRING[i + 2];
                            }
                            else if ((src & 0xF3) == 0x83)
                            {
                                res = LCS_STRING[i + 3];
                            }
                            break;
                        }
                    case LCS_CARD:
                        {
                            if (src == 0x01)
                            {
                                res = LCS_STRING[i];
                            }
                            else if (src == 0x07)
                            {
                                res = LCS_STRING[i + 1];
                            }
                            else if (src == 0x0F)
                            {
                                res = LCS_STRING[i + 2];
                            }
                            else if (src == 0x7F)
                            {
                                res = LCS_STRING[i + 3];
                            }
                            else if (src == 0xFF)
                            {
                                res = LCS_STRING[i + 4];
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ShowLifeCycle: " + e.Message);
            }
            // An unmatched state, or an index error, prints as UNKNOWN and never as null.
            if (res == null)
            {
                res = "UNKNOWN";
            }
            return res;
        }
    }
}
