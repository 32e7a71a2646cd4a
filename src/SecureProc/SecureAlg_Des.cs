using System;

namespace SecureProc
{
   /*
    *  1. It's Provider that decide Encryprtor, Decryptor and Hasher. Be careful to all kind of Block support and Padding.
    *     Different provider may not support, for example: SecureAlg_Des(v1.0.0) not support CFB mode.
    *  2. If do not specific padding explicitly, some algorithm is auto and some not. Here we not do the padding implicitly.
    *     If in one encrypt operation use the padding aligned must use othter code to do it first.
    *     The transforms are made with PaddingMode.Zeros and TransformBlock, so they pad nothing themselves.
    * 
     */
    class SecureAlg_Des
    {
        /// <summary>
        /// DesCrypto copies padded input into m_tmpBy starting at this offset. This keeps bytes
        /// 0..15, the two 8-byte working blocks of the hand-made CBC loop, from overwriting the
        /// source.
        /// </summary>
        const int TMP_BUFFER_POS_RFU = 16;  // Reserve some buffer for padding

        private System.Security.Cryptography.DESCryptoServiceProvider m_DesService = new System.Security.Cryptography.DESCryptoServiceProvider();

        private int m_keyLen;
        /// <summary>
        /// Scratch buffer shared by DesCrypto and CalMacByDes, grown on demand and never shrunk.
        /// Two calls running at once on one instance would overwrite each other's data.
        /// </summary>
        private byte[] m_tmpBy = new byte[1000];    // For padding and CBC mode
        private byte[] m_lKey = new byte[8];        // for single and triple no use for mac
        private byte[] m_mKey = new byte[8];        // for extended triple MAC verification only
        private byte[] m_rKey = new byte[8];        // for extended triple MAC verification only

        #region Pulbic function

        /// <summary>
        /// NewTransform copies Zeros into every transform. Only TransformBlock is used, and it
        /// applies no padding, so inputs must already be a multiple of 8 bytes when they reach the
        /// transforms.
        /// </summary>
        public SecureAlg_Des()
        {
            m_DesService.Padding = System.Security.Cryptography.PaddingMode.Zeros;
        }

        /// <summary>
        /// Runs single DES (8-byte key) or two- or three-key triple DES. Uses ECB when iv is null
        /// and CBC otherwise, with iv as the 8-byte starting value. Writes the input, rounded up to
        /// a multiple of 8, to des at dOff and returns that length, so 13 bytes in give 16 out.
        /// Throws ArgumentException if SetKey has not been called.
        /// </summary>
        public int DesCrypto(byte[] src, int sOff, int sLen, byte[] des, int dOff, byte[] iv, Crypt_Mode cryptMode)
        {
            System.Security.Cryptography.ICryptoTransform encryptor = null;
            System.Security.Cryptography.ICryptoTransform decryptor = null;
            System.Security.Cryptography.ICryptoTransform rEncryptor = null;

            System.Security.Cryptography.CipherMode opMode;

            if (iv == null)
            {
                opMode = System.Security.Cryptography.CipherMode.ECB;
            }
            else
            {
                opMode = System.Security.Cryptography.CipherMode.CBC;
            }

            // Check the key length and prepare the transforms first
            if (m_keyLen == 8)
            {
                encryptor = NewTransform(m_lKey, opMode, iv, cryptMode);
            }
            else if (m_keyLen == 16 || m_keyLen == 24)
            {
                if (cryptMode == Crypt_Mode.ENCRYPTION)
                {
                    // Encrypting is E(K1).D(K2).E(K3), the outer steps use two encryptors
                    encryptor = NewTransform(m_lKey, System.Security.Cryptography.CipherMode.ECB, iv, cryptMode);
                    decryptor = NewTransform(m_rKey, System.Security.Cryptography.CipherMode.ECB, iv, cryptMode);
                }
                else
                {
                    // Decrypting is D(K3).E(K2).D(K1), the outer steps use two decryptors
                    decryptor = NewTransform(m_lKey, System.Security.Cryptography.CipherMode.ECB, iv, cryptMode);
                    encryptor = NewTransform(m_rKey, System.Security.Cryptography.CipherMode.ECB, iv, cryptMode);
                }
                // The middle step always runs in the opposite direction with m_mKey. The ^ 1
                // relies on ENCRYPTION and DECRYPTION differing only in bit 0. All three
                // transforms are ECB; when CBC is wanted, the chaining is done by hand below.
                rEncryptor = NewTransform(m_mKey, System.Security.Cryptography.CipherMode.ECB, iv, (Crypt_Mode)(((int)cryptMode) ^ 1));
            }
            else
            {
                throw new System.ArgumentException("Cryptography_InvalidKeySize");
            }

            // Padding if necessary
            int bufLen;
            if ((sLen & 7) != 0)
            {
                // Rounds up to the next multiple of 8: 13 + 8 = 21, and 21 & ~7 gives 16. Lengths
                // that are already a multiple of 8, including zero, are left unchanged.
                bufLen = ((sLen + 8) & ~7);
            }
            else
            {
                bufLen = sLen;
            }

            // Make sure the buffer is big enough
            if (m_tmpBy.Length < bufLen + TMP_BUFFER_POS_RFU)
            {
                // Old contents need not survive, because the source is copied in right after.
                m_tmpBy = new byte[bufLen + TMP_BUFFER_POS_RFU + 10];      // I think the 10 is undance
            }

            // Pad 0 to make the source lenght align at 8. It's for both Encryption and Detecryption.
            if (sLen != bufLen)
            {
                // Normal copy data to temp buffer
                MyUtil.ProcCharacter.MemCpy(src, sOff, sLen, m_tmpBy, TMP_BUFFER_POS_RFU);

                // Zero pading
                MyUtil.ProcCharacter.MemSet(0, bufLen - sLen, m_tmpBy, sLen + TMP_BUFFER_POS_RFU);

                // Source length change
                sLen = bufLen;

                // Work whth temp buffer from now on
                src = m_tmpBy;
                // The caller's src is only read; from here on the padded copy is used.
                sOff = TMP_BUFFER_POS_RFU;
            }

            // Transform from here
            if (decryptor != null)
            {
                // Need do algorithm ourself
                if (opMode == System.Security.Cryptography.CipherMode.ECB)
                {
                    // des serves as the working buffer for the second and third steps, so it must
                    // hold the whole padded length from dOff.
                    sLen = encryptor.TransformBlock(src, sOff, sLen, des, dOff);
                    rEncryptor.TransformBlock(des, dOff, sLen, des, dOff);
                    decryptor.TransformBlock(des, dOff, sLen, des, dOff);
                }
                else
                {
                    // The ciphertext block before the current one, kept for decryption in place
                    byte[] chain = new byte[8];
                    // After each block, m_tmpBy[0..7] holds the block just written to des. On
                    // encryption, that block is the chaining value XORed into the next one. A
                    // 24-byte input runs three rounds.
                    for (int i = 0; i < sLen; i += 8)
                    {
                        // Preare data for xor or copy
                        MyUtil.ProcCharacter.MemCpy(src, sOff, 8, m_tmpBy, 8);

                        // The xor process
                        if (cryptMode == Crypt_Mode.ENCRYPTION)
                        {
                            // For Encryption iv comme first
                            if (i == 0)
                            {
                                MyUtil.ProcCharacter.MemCpy(iv, 0, 8, m_tmpBy, 0);
                            }

                            MyUtil.ProcCharacter.MemXor(m_tmpBy, 0, 8, m_tmpBy, 8);
                        }

                        // Do work
                        encryptor.TransformBlock(m_tmpBy, 8, 8, m_tmpBy, 0);
                        rEncryptor.TransformBlock(m_tmpBy, 0, 8, m_tmpBy, 8);
                        decryptor.TransformBlock(m_tmpBy, 8, 8, m_tmpBy, 0);

                        // Do Xor if decryption mode
                        if (cryptMode == Crypt_Mode.DECRYPTION)
                        {
                            // For decryption apply iv first
                            if (i == 0)
                            {
                                MyUtil.ProcCharacter.MemXor(iv, 0, 8, m_tmpBy, 0);
                            }
                            else
                            {
                                MyUtil.ProcCharacter.MemXor(chain, 0, 8, m_tmpBy, 0);
                            }
                            // Saved before the result is copied to des, so the chain still holds
                            // this ciphertext block when des and src overlap.
                            MyUtil.ProcCharacter.MemCpy(src, sOff, 8, chain, 0);
                        }

                        // Copy back to destination
                        MyUtil.ProcCharacter.MemCpy(m_tmpBy, 0, 8, des, dOff);

                        // Update location
                        sOff += 8;
                        dOff += 8;
                    }
                }
            }
            else
            {
                // Let the CryptoTransform to do algorithm
                sLen = encryptor.TransformBlock(src, sOff, sLen, des, dOff);
            }

            // The padded length, which is the number of bytes written to des.
            return sLen;
        }

        /******************************************************************
        * Function : CalMacByDes <br>
        * Description : Triple DEA MAC  as ANSI x9.19  
        * Parameter : [I]src - source data
        *             [I]sOff - start position of source data
        *             [I]sLen - Source data length
        *             [I]iv - Initial Vector
        *             [I/O]des - destination data buff
        *             [I]dOff - start position of destination
        * Return :        8  length of the MAC
        * Note: the des padding ensure that 8 bytes output.
        *  To speed up process, will packaging all DES as one function
        *  
        * ****************************************************************/
        public int CalMacByDes(byte[] src, int sOff, int sLen, byte[] iv, byte[] des, int dOff)
        {
            // CBC runs over all padded blocks with m_lKey. For 16- or 24-byte keys, only the last
            // block then goes through D(m_mKey) and E(m_rKey). For example, 20 bytes pad to 24,
            // and the MAC comes from the third block. Input must not be empty, because bufLen 0
            // makes the last-block offset -8.
            System.Security.Cryptography.ICryptoTransform encryptor = null;
            System.Security.Cryptography.ICryptoTransform decryptor = null;
            System.Security.Cryptography.ICryptoTransform rEncryptor = null;

            if (m_keyLen == 8)
            {
                encryptor = NewTransform(m_lKey, System.Security.Cryptography.CipherMode.CBC, iv, Crypt_Mode.ENCRYPTION);
            }
            else if (m_keyLen == 16 || m_keyLen == 24)
            {
                encryptor = NewTransform(m_lKey, System.Security.Cryptography.CipherMode.CBC, iv, Crypt_Mode.ENCRYPTION);
                rEncryptor = NewTransform(m_rKey, System.Security.Cryptography.CipherMode.ECB, null, Crypt_Mode.ENCRYPTION);
                decryptor = NewTransform(m_mKey, System.Security.Cryptography.CipherMode.ECB, null, Crypt_Mode.DECRYPTION);
            }
            else
            {
                throw new System.ArgumentException("Cryptography_InvalidKeySize");
            }

            // If padding other 0 request, must first.Here I Implement for use.
            int bufLen;
            if ((sLen & 7) != 0)
            {
                bufLen = ((sLen + 8) & ~7);

                // The source is copied into m_tmpBy at offset 0, and the CBC output is written
                // over it at offset 0 as well, so m_tmpBy must hold bufLen bytes.
                if (m_tmpBy.Length < bufLen)
                {
                    m_tmpBy = new byte[bufLen + 10];
                }

                // Normal copy data to temp buffer
                MyUtil.ProcCharacter.MemCpy(src, sOff, sLen, m_tmpBy, 0);

                // Zero pading
                MyUtil.ProcCharacter.MemSet(0, bufLen - sLen, m_tmpBy, sLen);

                // Source length change
                sLen = bufLen;

                // Work whth temp buffer from now on
                src = m_tmpBy;
                sOff = 0;
            }
            else
            {
                bufLen = sLen;
            }

            // Make sure the buffer is big enough
            if (m_tmpBy.Length < bufLen)
            {
                m_tmpBy = new byte[bufLen + 10];      // I think the 10 is undance
            }

            // A non-null rEncryptor marks a 16- or 24-byte key. Every CBC block except the last is
            // discarded.
            if (rEncryptor != null)
            {
                // CBC encryptor
                encryptor.TransformBlock(src, sOff, sLen, m_tmpBy, 0);
                // ECB decryptor
                decryptor.TransformBlock(m_tmpBy, bufLen - 8, 8, m_tmpBy, bufLen - 8);
                // ECB encryptor
                rEncryptor.TransformBlock(m_tmpBy, bufLen - 8, 8, des, dOff);
            }
            else
            {
                encryptor.TransformBlock(src, sOff, sLen, m_tmpBy, 0);
                // With a single key, the MAC is the last CBC block, unchanged.
                MyUtil.ProcCharacter.MemCpy(m_tmpBy, bufLen - 8, 8, des, dOff);
            }

            // Always 8, since the MAC is one DES block written to des at dOff.
            return 8;
        }

        /**********************************************************************
         * Function : SetKey <br>
         * Description : Set Triple DEA keys  
         * Parameter : [I]key - key data
         *             [I]kOff - start position of key
         *             [I]kLen - len of key data (8, 16 or 24)
         * Throws : ArgumentException on an unsupported key length
         * *********************************************************************/
        public void SetKey(byte[] key, int kOff, int kLen)
        {
            // Triple DES Key L M R
            if (kLen == 8)
            {
                // An 8-byte key touches only m_lKey. m_mKey and m_rKey keep their earlier values,
                // which the 8-byte paths never read.
                MyUtil.ProcCharacter.MemCpy(key, kOff, 8, m_lKey, 0);
            }
            else if (kLen == 16)
            {
                MyUtil.ProcCharacter.MemCpy(key, kOff, 8, m_lKey, 0);
                MyUtil.ProcCharacter.MemCpy(key, kOff + 8, 8, m_mKey, 0);
                // A 16-byte key reuses its first half as the third key, so R equals L.
                MyUtil.ProcCharacter.MemCpy(key, kOff, 8, m_rKey, 0);
            }
            else if (kLen == 24)
            {
                MyUtil.ProcCharacter.MemCpy(key, kOff, 8, m_lKey, 0);
                MyUtil.ProcCharacter.MemCpy(key, kOff + 8, 8, m_mKey, 0);
                MyUtil.ProcCharacter.MemCpy(key, kOff + 16, 8, m_rKey, 0);
            }
            else
            {
                // An unsupported length leaves the current keys and m_keyLen unchanged.
                throw new System.ArgumentException("Cryptography_InvalidKeySize");
            }

            m_keyLen = kLen;
        }
        #endregion Pulbic function

        #region Private Function And Var Define
        // A transform for one key, cipher mode, IV and direction, with the padding of
        // m_DesService. Each has a provider of its own: Mono's transforms follow the Mode their
        // provider has when they run, and CalMacByDes runs CBC and ECB transforms together.
        private System.Security.Cryptography.ICryptoTransform NewTransform(byte[] key, System.Security.Cryptography.CipherMode mode, byte[] iv, Crypt_Mode cryptMode)
        {
            System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
            des.Mode = mode;
            des.Padding = m_DesService.Padding;
            if (cryptMode == Crypt_Mode.ENCRYPTION)
            {
                return des.CreateEncryptor(key, iv);
            }
            return des.CreateDecryptor(key, iv);
        }
        #endregion Private Function And Var Define
    }
}
