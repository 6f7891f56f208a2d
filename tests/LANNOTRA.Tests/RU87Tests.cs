/*
 * Tests RU87Protocol calls against a Stand that gives a canned reply to each exact command string
 * registered with Reply and records every command sent in Received. Each call takes the stand's io
 * and p by reference and returns 0 on success. The tests pin the command text each call builds and
 * how replies are parsed. They also pin the error codes: 12 for a "?" reply, 13 when useProtocol
 * is 1, and 7 for a sum that does not match.
 */
using System;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    public class RU87Tests
    {
        [Fact]
        public void GetETConfigReadsTheConfigAfterTheAddress()
        {
            // Address 1 goes out as the two digits "01", and the config is everything after the
            // "!01" that echoes the address.
            using (var s = new Stand("RU-87P8").Reply("$01XTM", "!01255.255.0.0"))
            {
                string config = "";
                Assert.Equal(0, RU87Protocol.GetETConfig(s.io, ref s.p, 1, ref config));
                Assert.Equal("255.255.0.0", config);
                Assert.Equal(new[] { "$01XTM" }, s.Received);
            }
        }

        [Fact]
        public void HotSwapSlotIDIsWrittenAndRead()
        {
            // The write sends the slot digit and the space-padded ID as given, while the read
            // reply has no padding, so the ID comes back without the trailing spaces.
            using (var s = new Stand("RU-87P8").Reply("~01HO287017ZW-G/S2       ", "!01").Reply("~01HN2", "!0187017ZW-G/S2"))
            {
                string id = "";
                Assert.Equal(0, RU87Protocol.WriteSlotEEPID(s.io, ref s.p, 2, "87017ZW-G/S2       "));
                Assert.Equal(0, RU87Protocol.GetHotSwapSlotID(s.io, ref s.p, 2, ref id));
                Assert.Equal("87017ZW-G/S2", id);
            }
        }

        [Fact]
        public void SlotFirmwareReadsShortAndLongVersions()
        {
            // The letter and major digit form the high byte and the minor number forms the low
            // byte, so "A2.3" gives 0xA203 and "A2.05" gives 0xA205; one- and two-digit minors
            // land on the same scale.
            using (var s = new Stand("RU-87P8").Reply("~01CF1", "!01A2.3").Reply("~01CF2", "!01A2.05"))
            {
                uint ver = 0;
                Assert.Equal(0, RU87Protocol.GetEEPSlotFirm(s.io, ref s.p, 1, ref ver));
                Assert.Equal(0xA203u, ver);
                Assert.Equal(0, RU87Protocol.GetEEPSlotFirm(s.io, ref s.p, 2, ref ver));
                Assert.Equal(0xA205u, ver);
            }
        }

        [Fact]
        public void HotSwapSlotCmdSendsLengthAndSum()
        {
            string cmdStr = "0103000A000199F";
            using (var s = new Stand("RU-87P8"))
            {
                // The reply is registered for the whole expected frame, so the call succeeds only
                // if it builds that exact text, with the slot, the length field, the command and
                // the trailing two-digit sum.
                s.Reply("~01HC30D" + cmdStr + "D5", "!01");
                Assert.Equal(0, RU87Protocol.SetHotSwapSlotCmd(s.io, ref s.p, 3, 0, cmdStr));
                Assert.Equal("~01HC30D" + cmdStr + "D5", s.Received[0]);
            }
        }

        [Fact]
        public void HotSwapSlotCmdReadBackChecksTheSum()
        {
            // length 05, the text ABCDE, its byte sum 4F, a spare digit, the status
            using (var s = new Stand("RU-87P8").Reply("~01HG100", "!0105ABCDE4F01").Reply("~01HG101", "!0105ABCDE5001"))
            {
                // Status starts at -1, so the later check proves it was set from the reply.
                short status = -1, len = 0;
                string cmd = "";
                byte sum = 0;
                // A+B+C+D+E is 65+66+67+68+69 = 335 = 0x14F, and its low byte 0x4F matches the
                // reply, so the read succeeds.
                Assert.Equal(0, RU87Protocol.GetHotSwapSlotCMD(s.io, ref s.p, 1, 0, ref status, ref cmd, ref sum, ref len));
                Assert.Equal("41BC44E", cmd);
                Assert.Equal(1, status);
                // The same text arrives with sum 50 instead of 4F, so the check fails and the call
                // returns 7.
                Assert.Equal(7, RU87Protocol.GetHotSwapSlotCMD(s.io, ref s.p, 1, 1, ref status, ref cmd, ref sum, ref len));
            }
        }

        [Fact]
        public void HotSwapSlotCmdFlagRetriesTheSameCommandAndChecksItsReply()
        {
            // flag 1 stops the slot: the retry after "?" sends the stop again, and a second "?" is an error
            using (var s = new Stand("RU-87P8").Reply("~01HS2", "?01"))
            {
                // The single registered reply answers both sends with "?01", so the call gives up
                // with 12 after one retry.
                Assert.Equal(12, RU87Protocol.SetHotSwapSlotCmdFlag(s.io, ref s.p, 2, 1));
                Assert.Equal(new[] { "~01HS2", "~01HS2" }, s.Received);
            }
        }

        [Fact]
        public void ResetTimeAndSlotStatusAreHex()
        {
            // Both values are hex: "1A" is 26 and "01" is 1.
            using (var s = new Stand("RU-87P8").Reply("~01RC", "!011A").Reply("~01HZ4", "!0101").Reply("~01RS05", "!01"))
            {
                short count = 0, status = -1;
                Assert.Equal(0, RU87Protocol.GetHotSwapIOResetTime(s.io, ref s.p, ref count));
                Assert.Equal(0x1A, count);
                Assert.Equal(0, RU87Protocol.GetHotSwapSlotStatus(s.io, ref s.p, 4, ref status));
                Assert.Equal(1, status);
            }
        }

        [Fact]
        public void DipSwitchIsInvertedIntoBits()
        {
            // "FA" is 11111010, which is inverted to 00000101 = 0x05 and then spread into bits
            // lowest first, giving 1,0,1,0,0,0,0,0.
            using (var s = new Stand("RU-87P8").Reply("$01L", "!01FA"))
            {
                byte value = 0;
                byte[] bits = new byte[8];
                Assert.Equal(0, RU87Protocol.GetRUDipSwitch(s.io, ref s.p, ref value, bits));
                Assert.Equal(0x05, value);
                Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 0, 0, 0 }, bits);
            }
        }

        [Fact]
        public void ModbusIsNotSupportedAndABadReplyIsAnError()
        {
            using (var s = new Stand("RU-87P8").Reply("$01L", "?01"))
            {
                byte value = 0;
                Assert.Equal(12, RU87Protocol.GetRUDipSwitch(s.io, ref s.p, ref value, new byte[8]));
                // Switching useProtocol to 1 turns the same call into 13.
                s.io.useProtocol = 1;
                Assert.Equal(13, RU87Protocol.GetRUDipSwitch(s.io, ref s.p, ref value, new byte[8]));
            }
        }
    }
}
