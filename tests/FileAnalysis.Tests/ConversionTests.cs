/*
 * Feeds each JC_Convert converter small inputs built inline and checks the exact text, or
 * fragments of it, that comes back; the TLV and Tlv4 helpers are checked the same way. StoredZip
 * and Le assemble a ZIP archive as hex for the CAP tests. Two GlobalPlatform script tests go
 * through a window from Harness: one runs the generated script against the in-process card agent,
 * the other turns on the ignore-applets directive first.
 */
using System.Collections.Generic;
using System.Text;
using FileConvert;
using MyUtil;
using TLV;
using Xunit;

namespace FileAnalysis.Tests
{
    // Each converter as the Convert menu calls it, on inputs made here.
    public class ConversionTests
    {
        [Fact]
        public void SimulatorLogBecomesAScript()
        {
            string script = JC_Convert.Jcop_To_APDU("=> 00 A4 04 00 02 3F 00 <= 6F 10 90 00 => 80 CA 00 CF 00 <= 90 00 ");
            // Each => command and the <= response after it become one line. Header bytes are
            // spaced, command data is joined, response data goes in brackets and the last two
            // bytes go in parentheses as the status. A command without data leaves two spaces and
            // empty brackets.
            Assert.Equal("00 A4 04 00 02 3F00 [6F10](9000)\r\n80 CA 00 CF 00  [](9000)\r\n", script);
            Assert.Null(JC_Convert.Jcop_To_APDU("no exchange here"));
        }

        [Fact]
        public void LoadScriptBecomesItsData()
        {
            string[] lines = { "80E8000003 010203", ";comment", "80E8800002 0405 (9000)", "00A4040000" };
            // Only the data after each LOAD header counts: 010203 from the first block and 0405
            // from the second, whose (9000) is dropped. The comment line adds nothing, and neither
            // does the SELECT, which has Lc 00.
            Assert.Equal("0102030405", JC_Convert.APDU_To_Data(lines));
        }

        [Fact]
        public void DataIsLaidOutAsTlv()
        {
            Assert.Equal("6F 08 \r\n  84 02 0102\r\n  99 02 1122\r\n  ", JC_Convert.Data_To_TlvLike("6F088402010299021122"));
            Assert.Null(JC_Convert.Data_To_TlvLike("6F0"));
        }

        // A ZIP file with its entries stored, as hex.
        private static string StoredZip(params string[] entries)
        {
            // Method 0 means stored, so the compressed and uncompressed sizes are both the entry's
            // byte count, entries[i].Length / 2.
            StringBuilder local = new StringBuilder();
            StringBuilder central = new StringBuilder();
            for (int i = 0; i < entries.Length; i++)
            {
                string name = ProcCharacter.ToStrHex("cap/C" + i + ".cap");
                string sizes = Le(entries[i].Length / 2, 4) + Le(entries[i].Length / 2, 4) + Le(name.Length / 2, 2) + "0000";
                // The offset is taken from local before this entry's local record is appended. So
                // the first entry points at 0 and the second points just past the first local
                // record.
                central.Append("504B0102" + "1400" + "0A00" + "0000" + "0000" + "00000000" + "00000000" + sizes + "0000" + "0000" + "0000" + "00000000" + Le(local.Length / 2, 4) + name);
                local.Append("504B0304" + "0A00" + "0000" + "0000" + "00000000" + "00000000" + sizes + name + entries[i]);
            }
            return local.ToString() + central + "504B0506" + "0000" + "0000" + Le(entries.Length, 2) + Le(entries.Length, 2)
                + Le(central.Length / 2, 4) + Le(local.Length / 2, 4) + "0000";
        }

        /// <summary>
        /// Writes value as size little-endian bytes in hex, lowest first: Le(300, 2) gives 2C01.
        /// </summary>
        private static string Le(int value, int size)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < size; i++)
            {
                sb.Append(((value >> (8 * i)) & 0xFF).ToString("X2"));
            }
            return sb.ToString();
        }

        [Fact]
        public void CapFileIsSplitIntoComponents()
        {
            string layout = JC_Convert.Cap_To_Analysis(StoredZip("0100020A0B", "020003010203"));
            Assert.Contains("\r\n01 0002 0A0B\r\n", layout);
            Assert.Contains("\r\n02 0003 010203\r\n", layout);
            Assert.Contains("504B0506 ", layout);
            Assert.Null(JC_Convert.Cap_To_Analysis("504"));

            // The last entry deflated, its size in a data descriptor, then the central directory.
            string name = ProcCharacter.ToStrHex("cap/C.cap");
            // Flag 0800 sets bit 3 and method 0800 is deflate. So the local header carries zero
            // sizes, and the size 5 follows in the 504B0708 descriptor. The central directory
            // therefore starts at 30 header bytes plus the name plus 21: the 5 data bytes and the
            // 16-byte descriptor.
            string zip = "504B0304" + "1400" + "0800" + "0800" + "0000" + "0000" + "00000000" + "00000000" + "00000000" + Le(name.Length / 2, 2) + "0000" + name
                + "0102030405" + "504B0708" + "00000000" + "05000000" + "05000000"
                + "504B0102" + "1400" + "1400" + "0800" + "0800" + "00000000" + "00000000" + "05000000" + "05000000" + Le(name.Length / 2, 2) + "0000"
                + "0000" + "0000" + "0000" + "00000000" + "00000000" + name
                + "504B0506" + "0000" + "0000" + "0100" + "0100" + Le(46 + name.Length / 2, 4) + Le(30 + name.Length / 2 + 21, 4) + "0000";
            layout = JC_Convert.Cap_To_Analysis(zip);
            Assert.Contains("504B0708 ", layout);
            Assert.Contains("504B0506 ", layout);
        }

        [Fact]
        public void ComponentsAreOrderedAsAnIjcFile()
        {
            string[] lines = { "01 0002 0A0B", "02 0001 00", "03 0001 11", "04 0001 22", "05 0001 33", "06 0001 44",
                "07 0001 55", "08 0001 66", "0A 0001 77", "09 0001 88", "0B 0001 99", "504B0304 not a component" };
            StringBuilder ijc = new StringBuilder();
            Assert.Equal(0, JC_Convert.Binary_To_IjcFile(lines, ijc));
            // The output is in Java Card load order: header, directory, import, applet, class,
            // method, static field, export, constant pool, reference location, descriptor. So 04
            // comes before 03 and 05 after 0A. Spaces are removed and the 504B0304 line is left
            // out.
            Assert.Equal("0100020A0B" + "02000100" + "04000122" + "03000111" + "06000144" + "07000155" + "08000166"
                + "0A000177" + "05000133" + "09000188" + "0B000199", ijc.ToString());
            Assert.Equal(-1, JC_Convert.Binary_To_IjcFile(new[] { "0D 0001 00" }, new StringBuilder()));
        }

        private static Struct_Cap_Install_Param InstallParam(string secLevel)
        {
            Struct_Cap_Install_Param param = new Struct_Cap_Install_Param();
            param.Issuer_Sec_Domain = "A000000003000000";
            param.Sec_Level = secLevel;
            // PackageAid is set through the nested type, so it is a static value, and each call
            // here overwrites it for all parameters.
            Struct_Cap_Install_Param.Struct_Cap_Applet.PackageAid = "A0000001515350";
            Struct_Cap_Install_Param.Struct_Cap_Applet applet = new Struct_Cap_Install_Param.Struct_Cap_Applet();
            applet.AppletAid = "A000000151535041";
            applet.InstanceAid = "A000000151535041";
            param.Struct_Cap_Applets.Add(applet);
            return param;
        }

        [Theory]
        [InlineData("CMAC")]
        [InlineData("cmac")]
        public void GpScriptLeavesRoomForTheMacInEitherCase(string secLevel)
        {
            string script = JC_Convert.Cap_To_Scripts_GP(new StringBuilder(new string('A', 600)), InstallParam(secLevel));
            Assert.Contains("8482010010", script);
            // 600 hex digits are 300 bytes, and the C4 82 012C header makes 304. The first LOAD
            // carries 0xF7 = 247 bytes, 255 less 8 for the MAC. The last block, with P1 80 and
            // block number 01, carries the remaining 0x39 = 57.
            Assert.Contains("\r\n80E80000F7 C482012C", script);
            Assert.Contains("\r\n80E8800139 ", script);
            Assert.Contains("80E60200", script);
            Assert.Contains("80E60C00", script);
        }

        [Fact]
        public void GpScriptRunsAgainstTheAgent()
        {
            FormMain form = Harness.StartWithAgent();
            form.UI_Access(9, "m_apduHelper.IGNORE_ERROR", true);
            Harness.Command(form, ".SET-KEY 00 404142434445464748494A4B4C4D4E4F");
            string script = JC_Convert.Cap_To_Scripts_GP(new StringBuilder(new string('A', 600)), InstallParam("CMAC"));
            form.RunScriptsThread(new object[] { script.Replace("\r", "").Split('\n'), "gp_install" });
            Assert.Equal(0, form.Thread_Status);
            string output = Harness.Output(form);
            Assert.DoesNotContain("failure", output);
            // Once secured, the last LOAD's Lc grows from 0x39 to 0x41: 57 data bytes plus an
            // 8-byte MAC make 65 bytes, which is 130 hex digits. The agent must answer it with
            // 9000.
            Assert.Matches("<= 84E8800141[0-9A-F]{130}\r\n=> \\(9000\\)", output);
        }

        [Fact]
        public void IgnoreAppletsDirectiveDropsTheInstallLines()
        {
            FormMain form = Harness.Window();
            Harness.Command(form, ".SWITCHIGNOREAPPLET 1");
            Struct_Cap_Install_Param param = form.m_formCapInstall.m_Cap_Install_Param;
            Assert.True(param.m_isIgnoreApplets);
            param.Struct_Cap_Applets.AddRange(InstallParam("plain").Struct_Cap_Applets);
            string script = JC_Convert.Cap_To_Scripts_GP(new StringBuilder("0102"), param);
            Assert.Contains("80E88000", script);
            // Two bytes of data fit in one block, so the single LOAD has P1 80, and no INSTALL for
            // install line is written for the added applet.
            Assert.DoesNotContain("80E60C00", script);
        }

        [Fact]
        public void ComponentsBecomeAnInstallerScript()
        {
            string script = JC_Convert.Cap_To_Scripts_INSTALLER(new[] { "01 0002 0A0B", "0C 0001 00" });
            Assert.Contains("80B2010000", script);
            // Component 01 gets a begin line with P1 01 and an end line. Between them comes one
            // 80B4 holding all its bytes, tag and size included, so Lc is 05. Tag 0C, the Debug
            // component, gets no begin line.
            Assert.Contains("80B40100050100020A0B", script);
            Assert.Contains("80BC010000", script);
            Assert.DoesNotContain("80B20C", script);
        }

        [Fact]
        public void ExportFileIsSplitIntoItsFields()
        {
            // The header is magic 00FACADE, minor 01, major 02 and a constant pool count of 0002.
            // The pool's tag 01 and tag 0D entries, the latter ending in a 5-byte AID, print on
            // one line. Then come this_package 0001 and a class count of 00.
            string layout = JC_Convert.Export_To_Analysis("00FACADE01020002" + "010003616263" + "0D0000000100" + "05A000000001" + "0001" + "00");
            Assert.Equal("00FACADE 01 02\r\n0002\r\n01 0003 616263   0D 00 0000 01 00 05 A000000001\r\n0001 00\r\n", layout);
        }

        [Fact]
        public void BytecodeIsLaidOutOneInstructionALine()
        {
            // Operands stay with their opcode. 73 takes a default, low, high and one offset per
            // case. 75 takes a default, a pair count and two-byte match and offset pairs. 76 takes
            // the same with four-byte matches.
            string code = "18" + "8C0001" + "73 0010 0000 0001 0008 000C" + "A8 0020" + "75 0010 0001 0005 0020" + "76 0010 0001 00000005 0020" + "7A";
            Assert.Equal("18\r\n8C 0001\r\n73 0010000000010008000C\r\nA8 0020\r\n75 0010000100050020\r\n76 00100001000000050020\r\n7A\r\n",
                JC_Convert.ByteCode_Analysis(code).Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Assert.Equal("18\r\nB97A\r\n", JC_Convert.ByteCode_Analysis("18B97A").Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Assert.Null(JC_Convert.ByteCode_Analysis("181"));
            Assert.Null(JC_Convert.ByteCode_Analysis("18G1"));
        }

        [Fact]
        public void TlvFillerAtTheEndAndLineBreaksInHexText()
        {
            // 6F 03 holds 84 01 AA, and the 0000 left after it becomes one element tagged
            // TAG_SPECIAL.
            TLVElement[] tlvs = TLVHelper.getTLVs("6F038401AA0000", TLVHelper.MODE_TLV_ALL);
            Assert.Equal(new[] { "6F", "84", TLVHelper.TAG_SPECIAL }, System.Array.ConvertAll(tlvs, t => t.TagStr));
            Assert.Equal("AA", tlvs[1].ValueStr);
            Assert.Equal("0000", tlvs[2].ValueStr);

            byte[] bytes = new byte[4];
            // The line break is kept as byte 0A between 4F and 50, so three bytes are written and
            // the fourth stays 0.
            Assert.Equal(3, ProcCharacter.ToBytes("4F\n50", bytes, 0));
            Assert.Equal(new byte[] { 0x4F, 0x0A, 0x50, 0 }, bytes);
        }

        [Fact]
        public void Tlv4TextIsWrittenBackAsItWasRead()
        {
            // Tags are four bytes and lengths two. The first element's 0x10 = 16 bytes are exactly
            // two elements of 4 + 2 + 2 bytes each, and a third element follows at the top level.
            string text = "80000001" + "0010" + "00000002" + "0002" + "ABCD" + "00000003" + "0002" + "1234" + "00000004" + "0001" + "FF";
            StrustTlv root = new StrustTlv();
            Assert.Equal(0, Tlv4Analysis.StringToTlv4(new StringBuilder(text), 0, text.Length, root));
            StringBuilder written = new StringBuilder();
            Assert.Equal(0, Tlv4Analysis.Tlv4ToString(root, written));
            Assert.Equal(text, written.ToString());
            Assert.Equal(-1, Tlv4Analysis.Tlv4ToString(null, written));
        }
    }
}
