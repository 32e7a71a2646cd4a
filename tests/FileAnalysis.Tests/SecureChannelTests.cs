/*
 * Checks the DES and triple-DES routines and the secure channel services against fixed answers,
 * from raw cipher calls up to authentication through the command window. Des turns the hex key, an
 * optional IV and the data into bytes, makes one DesCrypto call and returns the result as hex.
 * Session stores three copies of KEY under key version 0 and derives the session keys that the
 * cryptogram and MAC tests read. The window tests use the typed .SET-KEY, .AUTH and .PUT-KEY lines
 * instead of the service methods.
 */
using MyUtil;
using SecureProc;
using Services;
using Xunit;

namespace FileAnalysis.Tests
{
    // Known answers computed with openssl.
    public class SecureChannelTests
    {
        private const string DATA = "00112233445566778899AABBCCDDEEFF";
        private const string KEY = "404142434445464748494A4B4C4D4E4F";

        private static string Des(string key, string iv, string data, Crypt_Mode mode)
        {
            SecureAlg_Des des = new SecureAlg_Des();
            byte[] keyBys = ProcCharacter.ToBytes(key);
            byte[] src = ProcCharacter.ToBytes(data);
            // The output buffer is exactly as long as the input, and DATA is two 8-byte blocks.
            // The returned length decides how much is printed.
            byte[] result = new byte[src.Length];
            des.SetKey(keyBys, 0, keyBys.Length);
            int len = des.DesCrypto(src, 0, src.Length, result, 0, (iv == null) ? null : ProcCharacter.ToBytes(iv), mode);
            return ProcCharacter.ToString(result, 0, len);
        }

        /// <summary>
        /// An 8-byte key is paired with the 16-byte KEY, and a null IV with a given one, to cover
        /// both modes. Each cipher text must also decrypt back to DATA.
        /// </summary>
        [Theory]
        [InlineData("0123456789ABCDEF", null, "CADB6782EE2B4823EDD076666F6AE130")]
        [InlineData("0123456789ABCDEF", "1122334455667788", "56D2714E5AE1EE197FE7377F998D0B2E")]
        [InlineData(KEY, null, "6260E7C6A3E3376E21B427EF79471763")]
        [InlineData(KEY, "1122334455667788", "1F6D83B6288A9D09BDD32342262A0B3B")]
        public void DesAndTripleDesInBothModesAndDirections(string key, string iv, string cipher)
        {
            Assert.Equal(cipher, Des(key, iv, DATA, Crypt_Mode.ENCRYPTION));
            Assert.Equal(DATA, Des(key, iv, cipher, Crypt_Mode.DECRYPTION));
        }

        [Fact]
        public void RetailMacPadsWithZeros()
        {
            SecureAlg_Des des = new SecureAlg_Des();
            des.SetKey(ProcCharacter.ToBytes(KEY), 0, 16);
            byte[] mac = new byte[8];
            // The 13 data bytes are padded with zeros to two 8-byte blocks, using an 8-byte IV of
            // zeros. The call returns the MAC length, 8.
            Assert.Equal(8, des.CalMacByDes(ProcCharacter.ToBytes("0102030405060708090A0B0C0D"), 0, 13, new byte[8], mac, 0));
            Assert.Equal("033446FB88D758E3", ProcCharacter.ToString(mac, 0, 8));
            // The same 13 bytes placed at offset 1, behind FF, must give the same MAC. This shows
            // the offset is honoured.
            des.CalMacByDes(ProcCharacter.ToBytes("FF0102030405060708090A0B0C0D"), 1, 13, new byte[8], mac, 0);
            Assert.Equal("033446FB88D758E3", ProcCharacter.ToString(mac, 0, 8));
        }

        [Fact]
        public void TripleDesCbcDecryptsInPlace()
        {
            SecureAlg_Des des = new SecureAlg_Des();
            des.SetKey(ProcCharacter.ToBytes(KEY), 0, 16);
            byte[] buffer = ProcCharacter.ToBytes("1F6D83B6288A9D09BDD32342262A0B3B");
            // Source and destination are one buffer. In CBC each cipher block is also the chaining
            // value for the next block, so the result is right only if that block is kept before
            // it is overwritten.
            des.DesCrypto(buffer, 0, 16, buffer, 0, ProcCharacter.ToBytes("1122334455667788"), Crypt_Mode.DECRYPTION);
            Assert.Equal(DATA, ProcCharacter.ToString(buffer, 0, 16));
        }

        private static GP_Services Session()
        {
            GP_Services gp = GP_Services.GetInstance(true);
            byte[] keys = ProcCharacter.ToBytes(KEY + KEY + KEY);
            // Three copies of KEY, 48 bytes in all, are set as 16-byte keys for version 0.
            Assert.True(gp.SetKey(0, 16, keys, 0, keys.Length));
            Assert.True(gp.GenAuthSessionKey(0, 1, null, 0));
            return gp;
        }

        [Fact]
        public void KeySetIsReplacedByLongerKeys()
        {
            GP_Services gp = GP_Services.GetInstance(true);
            string key24 = KEY + "5051525354555657";
            byte[] keys = ProcCharacter.ToBytes(KEY + KEY + KEY);
            // Version 7 first holds 16-byte keys; SetKey with length 24 then replaces them. Index
            // 2 of the returned set is the third key, now all 24 bytes of key24.
            Assert.True(gp.SetKey(7, 16, keys, 0, keys.Length));
            keys = ProcCharacter.ToBytes(key24 + key24 + key24);
            Assert.True(gp.SetKey(7, 24, keys, 0, keys.Length));
            Assert.Equal(key24, ProcCharacter.ToString(gp.GetKeyByVersion(7, null, 0)[2], 0, 24));
        }

        [Fact]
        public void SessionKeyAndCardCryptogram()
        {
            GP_Services gp = Session();
            // Each session key is read as 16 bytes from offset 1 of its array.
            Assert.Equal("25C9794A1205FF244F5FA0378D2F8D59", ProcCharacter.ToString(gp.m_Key_Enc_Session, 1, 16));
            Assert.Equal("9BED98891580C3B245FE9EC58BFA8D2A", ProcCharacter.ToString(gp.m_Key_CMac_Session, 1, 16));
            byte[] cryptogram = new byte[8];
            // An 8-byte cryptogram is computed from the 16 input bytes under the session just
            // derived.
            Assert.True(gp.CalAuthCryptogram(ProcCharacter.ToBytes("11223344556677880001020304050607"), 0, 16, cryptogram, 0));
            Assert.Equal("851758D69DCA44FA", ProcCharacter.ToString(cryptogram, 0, 8));
        }

        [Fact]
        public void CmacChainsFromOneCommandToTheNext()
        {
            GP_Services gp = Session();
            byte[] command = ProcCharacter.ToBytes("8480000000");
            byte[] mac = new byte[8];
            Assert.True(gp.CalMAC(command, 0, 5, mac, 0, true));
            Assert.Equal("C5AC5C3FB3A6AB75", ProcCharacter.ToString(mac, 0, 8));
            // The same command gives a different MAC the second time, so the first MAC is carried
            // into the next calculation.
            Assert.True(gp.CalMAC(command, 0, 5, mac, 0, true));
            Assert.Equal("0C7CE1C2BFB86E8D", ProcCharacter.ToString(mac, 0, 8));

            // The same first command behind another byte
            gp = Session();
            // In a fresh session, the command at offset 1 must reproduce the first MAC, and the FF
            // before it must be left untouched.
            command = ProcCharacter.ToBytes("FF8480000000");
            Assert.True(gp.CalMAC(command, 1, 5, mac, 0, true));
            Assert.Equal("C5AC5C3FB3A6AB75", ProcCharacter.ToString(mac, 0, 8));
            Assert.Equal(0xFF, command[0]);
        }

        [Fact]
        public void AuthAgainstTheAgentWithStaticAndDiversifiedKeys()
        {
            FormMain form = Harness.StartWithAgent();
            Harness.Command(form, ".SET-KEY 00 " + KEY);
            Assert.Equal("Command execution success", Harness.Status(form));
            string output = Harness.Command(form, ".AUTH CMAC");
            Assert.Contains("Session Key(Dek)", output);
            Assert.DoesNotContain("failure", output);
            // EXTERNAL AUTHENTICATE goes out with P1 01 and 16 data bytes and must be answered
            // with 9000.
            Assert.Matches("<= 8482010010[0-9A-F]{32}\r\n=> \\(9000\\)", output);
            // Once the session is open, CLA 80 becomes 84, the length byte grows by 8 from 10 to
            // 18, and eight bytes are appended.
            Assert.Matches("<= 84CA00CF18[0-9A-F]{16}\r\n", Harness.Command(form, "80CA00CF10"));

            Harness.Command(form, ".SET-KEY 01 " + KEY);
            output = Harness.Command(form, ".AUTH 01");
            // Authenticating with key version 01 sends INITIALIZE UPDATE with P1 01 and eight
            // bytes of data.
            Assert.Contains("<= 8050010008", output);
            Assert.DoesNotContain("failure", output);
            Assert.Equal("Command execution success", Harness.Status(form));
        }

        [Fact]
        public void SetKeyWithOneArgumentPrintsTheWholeKeys()
        {
            FormMain form = Harness.Window();
            Harness.Command(form, ".SET-KEY 00 " + KEY);
            // Given only a version, SET-KEY prints the keys, here KEY three times joined by
            // slashes.
            Assert.Contains(";the Key(" + KEY + "/" + KEY + "/" + KEY + ")", Harness.Command(form, ".SET-KEY 01"));
        }

        [Fact]
        public void PutKeyShowsTheCheckValue()
        {
            // scripts[1] is the PUT KEY command. Its Lc of 0x17 is 23 bytes: 01, then 80 10, the
            // 16 key bytes, 03 and the three check bytes.
            string[] scripts = FileConvert.JC_Convert.GetBatScripts(".PUT-KEY 01 01 80 " + KEY + " K");
            // 3DES of eight zero bytes under the key, first 3 bytes
            Assert.Equal("80D8010117" + "01" + "8010" + KEY + "03" + "8BAF47", scripts[1]);
        }

        [Fact]
        public void CardListShowsEachLifeCycleTable()
        {
            // Each record starts with a type byte (80, 40, 20 or 10) and a length byte for the
            // rest. For example, 0B is 9 bytes of length-prefixed AID plus 0F 9E. The last record
            // adds the count 01 and one 9-byte AID, making 0x14 = 20 bytes.
            byte[] records = ProcCharacter.ToBytes(
                "800B" + "08A000000003000000" + "0F9E" +
                "400A" + "07A0000001515341" + "0700" +
                "200A" + "07A0000001515350" + "0100" +
                "1014" + "07A0000001515350" + "0100" + "01" + "08A000000151535041");
            // The assertions check the label and state printed for each record type, the privilege
            // letters of the first record, and the extra AID of the last record.
            string list = GP_Services.GetInstance(true).ListAllApplet(records, 0, records.Length);
            Assert.Contains("Card Manager AID      : A000000003000000", list);
            Assert.Contains("SECURED", list);
            Assert.Contains("(s--ltdp-)", list);
            Assert.Contains("Application: SELECTABLE (--------) A0000001515341", list);
            Assert.Contains("  Load File  :     LOADED (--------) A0000001515350", list);
            Assert.DoesNotContain("UNKNOWN", list);
            Assert.Contains("A000000151535041", list);
        }
    }
}
