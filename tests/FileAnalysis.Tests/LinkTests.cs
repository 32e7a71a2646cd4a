/*
 * Drives the command window and its link to a card agent end to end. Each test types a line
 * through the harness, then checks the echoed traffic and the status line; in that traffic "<="
 * marks what was sent and "=>" what came back. One test swaps in a card with long replies. Another
 * talks to the receive routine directly through a queue of scripted reads. The last test opens a
 * window with no agent started at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CommNameSpace;
using FileAnalysis;
using NSCommunication;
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

            // The parenthesised status is the expected final status word. The GET RESPONSE with Le
            // 0C shows that the first answer asked for twelve more bytes. Those twelve bytes are
            // then printed together with 9000.
            string output = Harness.Command(form, "00A4040008A000000003000000 (9000)");
            Assert.Contains("<= 00C000000C", output);
            Assert.Contains("=> 6F0A8408A000000003000000(9000)", output);
            Assert.Equal("Command execution success", Harness.Status(form));

            // Le 00 draws a 6C10 reply, so the same command is sent again with Le 10, and sixteen
            // bytes from CF to DE come back.
            output = Harness.Command(form, "80CA00CF00");
            Assert.Contains("=> (6C10)", output);
            Assert.Contains("<= 80CA00CF10", output);
            Assert.Contains("=> CFD0D1D2D3D4D5D6D7D8D9DADBDCDDDE(9000)", output);

            // A final status word that differs from the expected 6A82 sets the status to the
            // message for -32767.
            Harness.Command(form, "80CA00CF02 (6A82)");
            Assert.Equal(SmartCard_Externd.GetScardErrMsg(-32767), Harness.Status(form));

            // Square brackets give an expected data pattern in which X matches any digit. CFXX
            // fits the reply, while CE0X does not and yields the message for -32766.
            Harness.Command(form, "80CA00CF02 [CFXX] (9000)");
            Assert.Equal("Command execution success", Harness.Status(form));
            Harness.Command(form, "80CA00CF02 [CE0X] (9000)");
            Assert.Equal(SmartCard_Externd.GetScardErrMsg(-32766), Harness.Status(form));
        }

        // A card with long replies: GET DATA CAFE gives 200 bytes and 61 64, GET RESPONSE the other
        // 100 bytes; GET STATUS for applications lists twenty of them.
        class LongReplyCard : CardAgent.Agent
        {
            /// <summary>
            /// Chooses a reply by the INS byte, apdu[1], together with P2, P1 or Le. Any other
            /// command falls through to the base agent.
            /// </summary>
            protected override byte[] Transmit(byte[] apdu)
            {
                if ((apdu[1] == 0xCA) && (apdu[3] == 0xFE))
                {
                    return Reply(0x11, 200, 0x61, 100);
                }
                if ((apdu[1] == 0xC0) && (apdu[4] == 100))
                {
                    return Reply(0x22, 100, 0x90, 0);
                }
                // Each of the 20 records is 12 bytes: a length byte of 9, nine AID bytes whose
                // last byte is the index, then 07 and 00. With 90 00 appended, the reply is 242
                // bytes.
                if ((apdu[1] == 0xF2) && (apdu[2] == 0x40))
                {
                    List<byte> reply = new List<byte>();
                    for (int i = 0; i < 20; i++)
                    {
                        reply.AddRange(new byte[] { 9, 0xA0, 0, 0, 1, 0x51, 0x53, 0x50, 0x41, (byte)i, 7, 0 });
                    }
                    reply.AddRange(new byte[] { 0x90, 0 });
                    return reply.ToArray();
                }
                return base.Transmit(apdu);
            }

            /// <summary>
            /// Fills count bytes with one value and appends the status word. For example,
            /// Reply(0x11, 200, 0x61, 100) gives 202 bytes ending 61 64, which announces 100 more
            /// bytes.
            /// </summary>
            static byte[] Reply(byte data, int count, byte sw1, byte sw2)
            {
                byte[] reply = new byte[count + 2];
                for (int i = 0; i < count; i++)
                {
                    reply[i] = data;
                }
                reply[count] = sw1;
                reply[count + 1] = sw2;
                return reply;
            }
        }

        [Fact]
        public void LongAndChainedRepliesAreKeptWhole()
        {
            FormMain form = Harness.StartWithAgent(new LongReplyCard());
            // The 400 hex digits of 1 are the 200 bytes of 0x11, and the 200 digits of 2 are the
            // 100 bytes of 0x22. The expected data is therefore the 300 bytes joined into one.
            string data = new string('1', 400) + new string('2', 200);
            string output = Harness.Command(form, "80CA00FE00 [" + data + "] (9000)");
            // 0x64 is the 100 named in the 61 64 reply.
            Assert.Contains("<= 00C0000064", output);
            Assert.Contains("=> " + data + "(9000)", output);
            Assert.Equal("Command execution success", Harness.Status(form));

            // GET STATUS is repeated to show that the 242-byte listing succeeds on every run, not
            // only the first.
            for (int i = 0; i < 5; i++)
            {
                Harness.Command(form, "80F24000024F00");
                Assert.Equal("Command execution success", Harness.Status(form));
            }
        }

        [Fact]
        public void ReceiveTellsATimeoutFromAClosedLinkAndStartsAfreshAfterIt()
        {
            Queue<byte[]> reads = new Queue<byte[]>();
            Communication comm = new Communication();
            // The callback serves only requests of type 1 and returns -1 when the queue is empty.
            // A null entry throws, acting as a closed link.
            comm.InitCommunication((type, buf, off, size) =>
            {
                if ((type != 1) || (reads.Count == 0))
                {
                    return -1;
                }
                byte[] part = reads.Dequeue();
                if (part == null)
                {
                    throw new IOException("the link is closed");
                }
                Array.Copy(part, 0, (byte[])buf, (int)off, part.Length);
                return part.Length;
            });
            StringBuilder sb = new StringBuilder();
            comm.SetTimeOut(200);
            // Nothing is queued, so the 200 ms wait runs out and the timeout code comes back.
            Assert.Equal(CommMacro.RET_ERR_TIME_OUT, comm.CommRecv(sb));

            // Half a packet, then the link fails.
            comm.SetTimeOut(5000);
            // Going by the last read's framing, 00 04 asks for four bytes. Only AA BB arrive
            // before the link fails, and this must be told apart from a timeout.
            reads.Enqueue(new byte[] { 0, 4, 0xAA, 0xBB });
            reads.Enqueue(null);
            Assert.Equal(CommMacro.RET_ERR_SOCKET_CLOSED, comm.CommRecv(sb));
            Assert.NotEqual(SmartCard_Externd.GetScardErrMsg(CommMacro.RET_ERR_TIME_OUT), SmartCard_Externd.GetScardErrMsg(CommMacro.RET_ERR_SOCKET_CLOSED));

            // The next packet is read from scratch: the AA BB left over from the broken read are
            // not kept, so sb holds only CCDD.
            reads.Enqueue(new byte[] { 0, 2, 0xCC, 0xDD });
            Assert.Equal(0, comm.CommRecv(sb));
            Assert.Equal("CCDD", sb.ToString());
        }

        [Fact]
        public void ResetPowerDownAndAtrPatterns()
        {
            FormMain form = Harness.StartWithAgent();
            // The agent's ATR is read first so that the reset output can be matched against it.
            string atr = Harness.Helper(form).ATR;
            Assert.Contains("ATR: " + atr, Harness.Command(form, ".RESET"));

            Harness.Command(form, ".POWERDOWN");
            Harness.Command(form, "80CA00CF02");
            Assert.Equal("SCARD_W_UNPOWERED_CARD: the card is powered down", Harness.Status(form));

            // Replacing the last ATR byte with XX still matches. 3B00 does not match and yields
            // the message for 11.
            Harness.Command(form, ".RESET " + atr.Substring(0, atr.Length - 2) + "XX");
            Assert.Equal("Command execution success", Harness.Status(form));
            Harness.Command(form, ".RESET 3B00");
            Assert.Equal(SmartCard_Externd.GetScardErrMsg(11), Harness.Status(form));
        }

        [Fact]
        public void MemoryMapWritesTheReadsAndVersionPrintsItsFields()
        {
            FormMain form = Harness.StartWithAgent();
            // Deleting the file first keeps the output of an earlier run from being checked.
            File.Delete("memory.map");
            // With 0 and 32, two reads of 0x10 bytes are made, with P1P2 0000 and then 0010. Each
            // read becomes one line of the file.
            string output = Harness.Command(form, ".MEMORYMAP 80B0000010 0 32");
            Assert.Contains("<= 80B0000010(9000)", output);
            Assert.Contains("<= 80B0001010(9000)", output);
            // Line endings are normalised so the comparison holds whichever newline the file was
            // written with.
            Assert.Equal("000102030405060708090A0B0C0D0E0F\n101112131415161718191A1B1C1D1E1F\n",
                File.ReadAllText("memory.map").Replace("\r\n", "\n"));

            output = Harness.Command(form, ".VERSION");
            Assert.Contains("Serial Number: ", output);
            Assert.Contains("Available Size: ", output);
        }

        [Fact]
        public void WithoutALinkCardCommandsEndWithTheLinkError()
        {
            // The window has no agent started.
            FormMain form = Harness.Window();
            Harness.Command(form, "80CA00CF02");
            Assert.Equal("Not be Initialized", Harness.Status(form));
        }
    }
}
