using System.IO;
using FileAnalysis;
using PCSCLib;
using Xunit;

namespace FileAnalysis.Tests
{
    public class LinkTests
    {
        [Fact]
        public void TypedApdusRunThroughTheAgentWithRepairAndChecks()
        {
            FormMain form = Harness.StartWithAgent();
            Assert.Equal("Virtual Reader 0", Harness.Status(form));

            string output = Harness.Command(form, "00A4040008A000000003000000 (9000)");
            Assert.Contains("<= 00C000000C", output);
            Assert.Contains("=> 6F0A8408A000000003000000(9000)", output);
            Assert.Equal("Command execution success", Harness.Status(form));

            output = Harness.Command(form, "80CA00CF00");
            Assert.Contains("=> (6C10)", output);
            Assert.Contains("<= 80CA00CF10", output);
            Assert.Contains("=> CFD0D1D2D3D4D5D6D7D8D9DADBDCDDDE(9000)", output);

            Harness.Command(form, "80CA00CF02 (6A82)");
            Assert.Equal(SmartCard_Externd.GetScardErrMsg(-32767), Harness.Status(form));

            Harness.Command(form, "80CA00CF02 [CFXX] (9000)");
            Assert.Equal("Command execution success", Harness.Status(form));
            Harness.Command(form, "80CA00CF02 [CE0X] (9000)");
            Assert.Equal(SmartCard_Externd.GetScardErrMsg(-32766), Harness.Status(form));
        }

        [Fact]
        public void ResetPowerDownAndAtrPatterns()
        {
            FormMain form = Harness.StartWithAgent();
            string atr = Harness.Helper(form).ATR;
            Assert.Contains("ATR: " + atr, Harness.Command(form, ".RESET"));

            Harness.Command(form, ".POWERDOWN");
            Harness.Command(form, "80CA00CF02");
            Assert.Equal("SCARD_W_UNPOWERED_CARD: the card is powered down", Harness.Status(form));

            Harness.Command(form, ".RESET " + atr.Substring(0, atr.Length - 2) + "XX");
            Assert.Equal("Command execution success", Harness.Status(form));
            Harness.Command(form, ".RESET 3B00");
            Assert.Equal(SmartCard_Externd.GetScardErrMsg(11), Harness.Status(form));
        }

        [Fact]
        public void MemoryMapWritesTheReadsAndVersionPrintsItsFields()
        {
            FormMain form = Harness.StartWithAgent();
            File.Delete("memory.map");
            string output = Harness.Command(form, ".MEMORYMAP 80B0000010 0 32");
            Assert.Contains("<= 80B0000010(9000)", output);
            Assert.Contains("<= 80B0001010(9000)", output);
            Assert.Equal("000102030405060708090A0B0C0D0E0F\n101112131415161718191A1B1C1D1E1F\n",
                File.ReadAllText("memory.map").Replace("\r\n", "\n"));

            output = Harness.Command(form, ".VERSION");
            Assert.Contains("Serial Number: ", output);
            Assert.Contains("Available Size: ", output);
        }

        [Fact]
        public void WithoutALinkCardCommandsEndWithTheLinkError()
        {
            FormMain form = Harness.Window();
            Harness.Command(form, "80CA00CF02");
            Assert.Equal("Not be Initialized", Harness.Status(form));
        }
    }
}
