/*
 * Tests DALIProtocol's DALI lamp and bus-management calls against a scripted Stand, which answers
 * frames with canned replies and records, in order, the frames it receives. DCON cases script
 * replies per command string through Dali and DS. Modbus cases set registers on s.Device instead.
 * Each test checks the decoded outputs and return code, then compares s.Received with the exact
 * frame sequence. ReplyAfter swaps a reply from a background thread while a call is still polling,
 * and that thread must be joined before asserting.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    public class DALITests
    {
        /// <summary>
        /// Module name given to every Stand and used as the first field of the Modbus table line
        /// added in the last test.
        /// </summary>
        const string ID = "I-7402M";

        /// <summary>The @AADSn reply: "!AA" and the reply byte and status of the 8 command slots, slot 0 first.</summary>
        static string DS(string slot0) { return "!01" + slot0 + new string('0', 28); }

        /// <summary>A DCON DALI master that accepts the given @AADC commands and answers every @01DS0 poll with ds0.</summary>
        static Stand Dali(string ds0, params string[] sent)
        {
            // Every slot 0 poll gets the same ds0, so a test that needs the status to change
            // mid-call swaps it with ReplyAfter. Slot 0's four hex chars are the reply byte, then
            // the status: DS("C805") means reply C8h (200) with status 5.
            Stand s = new Stand(ID).Reply("@01DS0", ds0);
            // Each listed command is acknowledged with a bare "!01"; these are the only commands
            // this helper answers besides the slot 0 poll.
            foreach (string c in sent) s.Reply(c, "!01");
            return s;
        }

        /// <summary>Changes cmd's reply once `seen` has been received `count` times (the module working on).</summary>
        static Thread ReplyAfter(Stand s, string seen, int count, string cmd, string reply)
        {
            // Runs on its own thread because the call under test blocks while polling. The caller
            // joins it before asserting, so the swap cannot land after the checks.
            Thread t = new Thread(() =>
            {
                // The 5000 ms cap ends the wait even if `seen` never arrives `count` times; the
                // reply is then swapped anyway, so the thread does not wait forever.
                Stopwatch w = Stopwatch.StartNew();
                while (s.Received.Count(r => r == seen) < count && w.ElapsedMilliseconds < 5000) Thread.Sleep(1);
                s.Reply(cmd, reply);
            });
            t.Start();
            return t;
        }

        // ---- DALI lamp control (every call sends @AADC0 AA CC, then polls @AADS0 until the status is >= 3)

        [Fact]
        public void PowerControlSendsTheControlType()
        {
            // Status 03 is already at the finishing threshold, so exactly one poll follows the
            // command. Control type 2 becomes the CC byte 02, sent with address byte FFh.
            using (Stand s = Dali(DS("0003"), "@01DC0FF02"))
            {
                Assert.Equal(0, DALIProtocol.DALI_PowerControl(s.io, ref s.p, 0xFF, 2));
                Assert.Equal(new[] { "@01DC0FF02", "@01DS0" }, s.Received);
                // p.cmd keeps the command frame rather than the later poll, while p.rec holds the
                // poll reply.
                Assert.Equal("@01DC0FF02", s.p.cmd);
                Assert.Equal(DS("0003"), s.p.rec);
            }
        }

        [Fact]
        public void GoToSceneSendsTenHexPlusTheScene()
        {
            // Scene 3 becomes CC 13h, that is 10h plus the scene number, sent to slot 0 and
            // address 05.
            using (Stand s = Dali(DS("0003"), "@01DC00513"))
            {
                Assert.Equal(0, DALIProtocol.DALI_GoToSecene(s.io, ref s.p, 5, 3));
                Assert.Equal(new[] { "@01DC00513", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void ResetSendsTwentyHex()
        {
            // The last argument does not enter the frame: here 0 gives CC 20h, and 17 in the
            // fallback test gives the same frame.
            using (Stand s = Dali(DS("0003"), "@01DC00520"))
            {
                Assert.Equal(0, DALIProtocol.DALI_Reset(s.io, ref s.p, 5, 0));
                Assert.Equal(new[] { "@01DC00520", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void LampLevelIsSetThroughTheDTRReadAndSentDirect()
        {
            // Setting a level takes two commands: A3 C8 loads 200 (C8h) into the DTR, then 05 C8
            // follows. The get sends query A0h and reads C8h = 200 from the reply byte, and direct
            // output sends 128 as 80h. Each command is followed by one poll because status 5 is
            // finished.
            using (Stand s = Dali(DS("C805"), "@01DC0A3C8", "@01DC005C8", "@01DC005A0", "@01DC00580"))
            {
                short level = 0;
                Assert.Equal(0, DALIProtocol.DALI_SetLampLevel(s.io, ref s.p, 5, 200));
                Assert.Equal(0, DALIProtocol.DALI_GetLampLevel(s.io, ref s.p, 5, ref level));
                Assert.Equal(200, level);
                // After the get, p.cmd is the query frame, not either of the earlier set frames.
                Assert.Equal("@01DC005A0", s.p.cmd);
                Assert.Equal(0, DALIProtocol.DALI_DirectLampOutput(s.io, ref s.p, 5, 128));
                Assert.Equal(new[] { "@01DC0A3C8", "@01DS0", "@01DC005C8", "@01DS0", "@01DC005A0", "@01DS0", "@01DC00580", "@01DS0" },
                    s.Received);
            }
        }

        [Fact]
        public void MaxLevelIsStoredFromTheDTRAndRead()
        {
            // 254 is loaded into the DTR as FEh, stored with 2Ah and read back with query A1h.
            using (Stand s = Dali(DS("FE05"), "@01DC0A3FE", "@01DC0052A", "@01DC005A1"))
            {
                short level = 0;
                Assert.Equal(0, DALIProtocol.DALI_SetMaxLevel(s.io, ref s.p, 5, 254));
                Assert.Equal(0, DALIProtocol.DALI_GetMaxLevel(s.io, ref s.p, 5, ref level));
                Assert.Equal(254, level);
                Assert.Equal(new[] { "@01DC0A3FE", "@01DS0", "@01DC0052A", "@01DS0", "@01DC005A1", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void MinLevelIsStoredFromTheDTRAndRead()
        {
            // Same two-step store as max level, with store command 2Bh and query A2h; 10 goes out
            // as 0Ah.
            using (Stand s = Dali(DS("0A05"), "@01DC0A30A", "@01DC0052B", "@01DC005A2"))
            {
                short level = 0;
                Assert.Equal(0, DALIProtocol.DALI_SetMinLevel(s.io, ref s.p, 5, 10));
                Assert.Equal(0, DALIProtocol.DALI_GetMinLevel(s.io, ref s.p, 5, ref level));
                Assert.Equal(10, level);
                Assert.Equal(new[] { "@01DC0A30A", "@01DS0", "@01DC0052B", "@01DS0", "@01DC005A2", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void PowerOnAndSystemFailureLevelsAreStoredAndRead()
        {
            // Both stores load the DTR again with 80h (128) even though it already holds that
            // value. Power-on stores with 2Dh and reads with A3h; system failure stores with 2Ch
            // and reads with A4h.
            using (Stand s = Dali(DS("8005"), "@01DC0A380", "@01DC0052D", "@01DC005A3", "@01DC0052C", "@01DC005A4"))
            {
                short on = 0, failure = 0;
                Assert.Equal(0, DALIProtocol.DALI_SetPowerONLevel(s.io, ref s.p, 5, 128));
                Assert.Equal(0, DALIProtocol.DALI_GetPowerONLevel(s.io, ref s.p, 5, ref on));
                Assert.Equal(0, DALIProtocol.DALI_SetSystemFailureLevel(s.io, ref s.p, 5, 128));
                Assert.Equal(0, DALIProtocol.DALI_GetSystemFailureLevel(s.io, ref s.p, 5, ref failure));
                Assert.Equal(128, on);
                Assert.Equal(128, failure);
                Assert.Equal(new[] { "@01DC0A380", "@01DS0", "@01DC0052D", "@01DS0", "@01DC005A3", "@01DS0",
                                     "@01DC0A380", "@01DS0", "@01DC0052C", "@01DS0", "@01DC005A4", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void FadeTimeAndRateAreStoredAndReadAsNibbles()
        {
            // Time 7 and rate 13 are each loaded into the DTR, then stored with 2Eh and 2Fh. A
            // single query A5h returns 7Dh: its high nibble 7 is the time and its low nibble Dh =
            // 13 is the rate.
            using (Stand s = Dali(DS("7D05"), "@01DC0A307", "@01DC0052E", "@01DC0A30D", "@01DC0052F", "@01DC005A5"))
            {
                short time = 0, rate = 0;
                Assert.Equal(0, DALIProtocol.DALI_SetFadeTime(s.io, ref s.p, 5, 7));
                Assert.Equal(0, DALIProtocol.DALI_SetFadeRate(s.io, ref s.p, 5, 13));
                Assert.Equal(0, DALIProtocol.DALI_GetFadeParameter(s.io, ref s.p, 5, ref time, ref rate));
                Assert.Equal(7, time);
                Assert.Equal(13, rate);
                Assert.Equal(new[] { "@01DC0A307", "@01DS0", "@01DC0052E", "@01DS0", "@01DC0A30D", "@01DS0", "@01DC0052F", "@01DS0",
                                     "@01DC005A5", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void SceneLevelIsStoredReadAndCleared()
        {
            // Scene 2 maps to store 40h+2 = 42h, query B0h+2 = B2h and clear 50h+2 = 52h. Level
            // 100 goes into the DTR as 64h and comes back from 64h as 100.
            using (Stand s = Dali(DS("6405"), "@01DC0A364", "@01DC00542", "@01DC005B2", "@01DC00552"))
            {
                short level = 0;
                Assert.Equal(0, DALIProtocol.DALI_StoreSeceneLevel(s.io, ref s.p, 5, 2, 100));
                Assert.Equal(0, DALIProtocol.DALI_GetSceneLevel(s.io, ref s.p, 5, 2, ref level));
                Assert.Equal(100, level);
                Assert.Equal(0, DALIProtocol.DALI_ClearSecene(s.io, ref s.p, 5, 2));
                Assert.Equal(new[] { "@01DC0A364", "@01DS0", "@01DC00542", "@01DS0", "@01DC005B2", "@01DS0", "@01DC00552", "@01DS0" },
                    s.Received);
            }
        }

        [Fact]
        public void GearStatusBitsAreSplitBitZeroFirst()
        {
            // 24h: lamp arc power on (bit 2) and reset state (bit 5)
            using (Stand s = Dali(DS("2405"), "@01DC00590"))
            {
                // Each flag starts opposite to its expected value, so the assert shows that every
                // output was written rather than left as it was.
                bool gear = true, lamp = true, on = false, limit = true, fading = true, reset = false, missing = true, power = true;
                Assert.Equal(0, DALIProtocol.DALI_GetGearStatus(s.io, ref s.p, 5,
                    ref gear, ref lamp, ref on, ref limit, ref fading, ref reset, ref missing, ref power));
                // Order is bit 0 (gear) through bit 7 (power), matching the ref parameter order.
                Assert.Equal(new[] { false, false, true, false, false, true, false, false },
                             new[] { gear, lamp, on, limit, fading, reset, missing, power });
                Assert.Equal(new[] { "@01DC00590", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void DTRIsWrittenToA3AndRead()
        {
            // DALI_ToDTR takes no address and sends A3h with the value directly; the DTR is then
            // read back with query 98h.
            using (Stand s = Dali(DS("3305"), "@01DC0A333", "@01DC00598"))
            {
                short dtr = 0;
                Assert.Equal(0, DALIProtocol.DALI_ToDTR(s.io, ref s.p, 0x33));
                Assert.Equal(0, DALIProtocol.DALI_GetDTRValue(s.io, ref s.p, 5, ref dtr));
                Assert.Equal(0x33, dtr);
                Assert.Equal(new[] { "@01DC0A333", "@01DS0", "@01DC00598", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void GroupsAreAddedRemovedAndShownLowByteFirst()
        {
            // Group 3 is added with 60h+3 and removed with 70h+3. Showing groups takes two
            // queries, C0h for groups 0-7 and C1h for groups 8-15, and each bit of a reply byte
            // marks one group, bit 0 first.
            using (Stand s = Dali(DS("0505"), "@01DC00563", "@01DC00573", "@01DC005C0", "@01DC005C1"))
            {
                byte[] groups = new byte[16];
                Assert.Equal(0, DALIProtocol.DALI_AddToGroup(s.io, ref s.p, 5, 3));
                Assert.Equal(0, DALIProtocol.DALI_RemoveFromGroup(s.io, ref s.p, 5, 3));
                // groups 0-7 answer 05h, groups 8-15 answer 81h: the module's poll reply changes after C1 is sent
                s.io.delayTime = 30;
                // Swaps the poll reply once C1h has been sent, so the C0h query sees 05h and the
                // C1h query sees 81h.
                Thread swap = ReplyAfter(s, "@01DC005C1", 1, "@01DS0", DS("8105"));
                Assert.Equal(0, DALIProtocol.DALI_ShowAddressInGroups(s.io, ref s.p, 5, groups));
                swap.Join();
                // 05h sets bits 0 and 2, giving groups 0 and 2; 81h sets bits 0 and 7, giving
                // groups 8 and 15.
                Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1 }, groups);
                Assert.Equal(new[] { "@01DC00563", "@01DS0", "@01DC00573", "@01DS0", "@01DC005C0", "@01DS0", "@01DC005C1", "@01DS0" },
                    s.Received);
            }
        }

        [Fact]
        public void LampControlInModbusWritesRegister20hAndPollsRegister0()
        {
            // Stand.Modbus with mode 1 sends the calls down their Modbus path. Frames are recorded
            // as spaced hex: slave 01, function, register, then value or count.
            using (Stand s = Stand.Modbus(ID, 1))
            {
                s.Device.Registers[0] = 0xC805;   // reply byte C8h, status 5
                short level = 0;
                Assert.Equal(0, DALIProtocol.DALI_SetLampLevel(s.io, ref s.p, 5, 200));
                Assert.Equal(0, DALIProtocol.DALI_GetLampLevel(s.io, ref s.p, 5, ref level));
                Assert.Equal(200, level);
                // Each DCON command becomes function 06 writing register 20h, with the address
                // byte high and the command byte low. Each poll becomes function 03 reading one
                // register at 0.
                Assert.Equal(new[] { "01 06 00 20 A3 C8", "01 03 00 00 00 01", "01 06 00 20 05 C8", "01 03 00 00 00 01",
                                     "01 06 00 20 05 A0", "01 03 00 00 00 01" }, s.Received);
                Assert.Equal("01 06 00 20 05 A0", s.p.cmd);
                // p.rec is the read reply: byte count 02, then register value C805h, high byte
                // first.
                Assert.Equal("01 03 02 C8 05", s.p.rec);
            }
        }

        // ---- DALI bus management, DCON then Modbus RTU

        [Fact]
        public void CommandIsSentToItsSlotAndItsReplyStatusAndExecuteStatusRead()
        {
            // Slot 2 is used throughout: the send uses DC2 and the poll DS2, and slot 2 is the
            // reply's third four-char group 7F05 (resp 7Fh, status 5). @01DE answers 04h, one bit
            // per slot, so bit 2 marks slot 2.
            using (Stand s = new Stand(ID).Reply("@01DC205A0", "!01").Reply("@01DE", "!0104")
                                          .Reply("@01DS2", "!01" + "0000" + "0000" + "7F05" + new string('0', 20)))
            {
                short resp = 0, status = 0;
                byte[] bits = new byte[8];
                Assert.Equal(0, DALIProtocol.SendDaliCmd(s.io, ref s.p, 5, 0xA0, 2));
                Assert.Equal(0, DALIProtocol.GetDaliRespAndStatus(s.io, ref s.p, 2, ref resp, ref status));
                Assert.Equal(0x7F, resp);
                Assert.Equal(5, status);
                Assert.Equal(0, DALIProtocol.GetDaliExecuteStatus(s.io, ref s.p, ref status, bits));
                Assert.Equal(4, status);
                Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 0, 0, 0 }, bits);
                Assert.Equal(new[] { "@01DC205A0", "@01DS2", "@01DE" }, s.Received);
            }
            // On Modbus the slot selects the register. Command register 20h+2 = 22h takes 05A0h,
            // slot 2's reply is read from register 2 and the execute status from 100h.
            using (Stand s = Stand.Modbus(ID, 1))
            {
                s.Device.Registers[2] = 0x7F05;
                s.Device.Registers[0x100] = 0x0004;
                short resp = 0, status = 0;
                byte[] bits = new byte[8];
                Assert.Equal(0, DALIProtocol.SendDaliCmd(s.io, ref s.p, 5, 0xA0, 2));
                Assert.Equal(0x05A0, s.Device.Registers[0x22]);
                Assert.Equal(0, DALIProtocol.GetDaliRespAndStatus(s.io, ref s.p, 2, ref resp, ref status));
                Assert.Equal(0x7F, resp);
                Assert.Equal(5, status);
                Assert.Equal(0, DALIProtocol.GetDaliExecuteStatus(s.io, ref s.p, ref status, bits));
                Assert.Equal(4, status);
                Assert.Equal(1, bits[2]);
                Assert.Equal(new[] { "01 06 00 22 05 A0", "01 03 00 02 00 01", "01 03 01 00 00 01" }, s.Received);
            }
        }

        [Fact]
        public void SearchingIsStartedAndItsStatusRead()
        {
            // Starting uses DF1, and the status query is plain DF, whose reply digit 1 becomes the
            // status.
            using (Stand s = new Stand(ID).Reply("@01DF1", "!01").Reply("@01DF", "!011"))
            {
                short status = 0;
                Assert.Equal(0, DALIProtocol.StartDaliSearching(s.io, ref s.p));
                Assert.Equal(0, DALIProtocol.GetDaliSearchingStatus(s.io, ref s.p, ref status));
                Assert.Equal(1, status);
                Assert.Equal(new[] { "@01DF1", "@01DF" }, s.Received);
            }
            // On Modbus, searching is coil 102h: function 05 switches it on with FF00h, and
            // function 01 reads it back as status 1.
            using (Stand s = Stand.Modbus(ID, 1))
            {
                short status = 0;
                Assert.Equal(0, DALIProtocol.StartDaliSearching(s.io, ref s.p));
                Assert.Equal(0, DALIProtocol.GetDaliSearchingStatus(s.io, ref s.p, ref status));
                Assert.Equal(1, status);
                Assert.Equal(new[] { "01 05 01 02 FF 00", "01 01 01 02 00 01" }, s.Received);
            }
        }

        [Fact]
        public void AddressIsAllocatedAndTheAllocationStatusRead()
        {
            // DN carries address 05 and 01. The status reply 0C01 splits into count 0Ch = 12 and
            // status 01.
            using (Stand s = new Stand(ID).Reply("@01DN0501", "!01").Reply("@01DN", "!010C01"))
            {
                short count = 0, status = 0;
                Assert.Equal(0, DALIProtocol.AllocateDaliAddr(s.io, ref s.p, 5));
                Assert.Equal(0, DALIProtocol.GetAllocateAddrStatus(s.io, ref s.p, ref count, ref status));
                Assert.Equal(12, count);
                Assert.Equal(1, status);
                Assert.Equal(new[] { "@01DN0501", "@01DN" }, s.Received);
            }
            using (Stand s = Stand.Modbus(ID, 1))
            {
                short count = 0, status = 0;
                Assert.Equal(0, DALIProtocol.AllocateDaliAddr(s.io, ref s.p, 5));
                // Modbus writes the same two values into register 141h, but with the address in
                // the low byte (0105h), the reverse of SendDaliCmd's 05A0h layout.
                Assert.Equal(0x0105, s.Device.Registers[0x141]);
                // The read splits 141h into count in the high byte and status in the low byte, so
                // 0C01h gives 12 and 1.
                s.Device.Registers[0x141] = 0x0C01;
                Assert.Equal(0, DALIProtocol.GetAllocateAddrStatus(s.io, ref s.p, ref count, ref status));
                Assert.Equal(12, count);
                Assert.Equal(1, status);
                Assert.Equal(new[] { "01 06 01 41 01 05", "01 03 01 41 00 01" }, s.Received);
            }
        }

        [Fact]
        public void AddressMapHasOneBitPerShortAddress()
        {
            // Addresses 0-3, 31 and 32 put a bit in each of the first three 16-bit words, on both
            // sides of the 31/32 boundary.
            byte[] expected = new byte[64];
            foreach (int a in new[] { 0, 1, 2, 3, 31, 32 }) expected[a] = 1;
            // The DCON map is 16 hex chars, most significant word first. The last group, 000F,
            // covers addresses 0-3; 8000 sets bit 15 of the next word (address 31); 0001 sets
            // address 32; the leading 0000 covers 48-63.
            using (Stand s = new Stand(ID).Reply("@01DP", "!01000000018000000F"))
            {
                byte[] map = new byte[64];
                Assert.Equal(0, DALIProtocol.GetAllDaliMap(s.io, ref s.p, map));
                Assert.Equal(expected, map);
                Assert.Equal(new[] { "@01DP" }, s.Received);
            }
            using (Stand s = Stand.Modbus(ID, 1))
            {
                // Same map read as four registers from 120h, lowest addresses first: 120h = 000Fh,
                // 121h = 8000h, 122h = 0001h, with 123h left at 0.
                s.Device.Registers[0x120] = 0x000F;
                s.Device.Registers[0x121] = 0x8000;
                s.Device.Registers[0x122] = 0x0001;
                byte[] map = new byte[64];
                Assert.Equal(0, DALIProtocol.GetAllDaliMap(s.io, ref s.p, map));
                Assert.Equal(expected, map);
                Assert.Equal(new[] { "01 03 01 20 00 04" }, s.Received);
            }
        }

        [Fact]
        public void AddressIsChangedAndTheChangeStatusRead()
        {
            // DR carries the old address 05, then the new address 07; the reply digit of plain DR
            // is the status.
            using (Stand s = new Stand(ID).Reply("@01DR0507", "!01").Reply("@01DR", "!011"))
            {
                short status = 0;
                Assert.Equal(0, DALIProtocol.ChangedDaliAddr(s.io, ref s.p, 5, 7));
                Assert.Equal(0, DALIProtocol.GetChangedDaliStatus(s.io, ref s.p, ref status));
                Assert.Equal(1, status);
                Assert.Equal(new[] { "@01DR0507", "@01DR" }, s.Received);
            }
            using (Stand s = Stand.Modbus(ID, 1))
            {
                short status = 0;
                Assert.Equal(0, DALIProtocol.ChangedDaliAddr(s.io, ref s.p, 5, 7));
                // Register 140h takes the new address high and the old address low (0705h). On
                // reading, the low byte is the status, so 0701h gives 1.
                Assert.Equal(0x0705, s.Device.Registers[0x140]);
                s.Device.Registers[0x140] = 0x0701;
                Assert.Equal(0, DALIProtocol.GetChangedDaliStatus(s.io, ref s.p, ref status));
                Assert.Equal(1, status);
                Assert.Equal(new[] { "01 06 01 40 07 05", "01 03 01 40 00 01" }, s.Received);
            }
        }

        // ---- the branches the jobs rest on

        [Fact]
        public void OutOfRangeSceneControlTypeAndFadeFallBack()
        {
            // Each out-of-range input still sends a frame and returns 0; only the CC byte falls
            // back.
            using (Stand s = Dali(DS("0003"), "@01DC00510", "@01DC0FF00", "@01DC00520", "@01DC0A307", "@01DC0052E"))
            {
                Assert.Equal(0, DALIProtocol.DALI_GoToSecene(s.io, ref s.p, 5, 16));   // scene 0, not 20h (reset)
                Assert.Equal(0, DALIProtocol.DALI_GoToSecene(s.io, ref s.p, 5, -1));
                // Unknown control type 9 becomes CC 00.
                Assert.Equal(0, DALIProtocol.DALI_PowerControl(s.io, ref s.p, 0xFF, 9));
                Assert.Equal(0, DALIProtocol.DALI_Reset(s.io, ref s.p, 5, 17));         // still reset, not scene 0
                Assert.Equal(0, DALIProtocol.DALI_SetFadeTime(s.io, ref s.p, 5, 0x17)); // low nibble only
                Assert.Equal(new[] { "@01DC00510", "@01DS0", "@01DC00510", "@01DS0", "@01DC0FF00", "@01DS0", "@01DC00520", "@01DS0",
                                     "@01DC0A307", "@01DS0", "@01DC0052E", "@01DS0" }, s.Received);
            }
        }

        [Fact]
        public void ReplyLoopPollsWhileExecutingAndStopsAtAFinishedStatus()
        {
            // Status 02 means the command is still running, so the call keeps polling until
            // ReplyAfter swaps in FE05 after the third poll.
            using (Stand s = Dali(DS("0002"), "@01DC005A0"))
            {
                s.io.useTimeout = 2000;
                short resp = 0, status = 0;
                // wT and desc start with sentinel values so the asserts show the call wrote them.
                // wT is the elapsed wait and must lie within the 2000 ms useTimeout.
                long wT = -1;
                string desc = "";
                Thread swap = ReplyAfter(s, "@01DS0", 3, "@01DS0", DS("FE05"));
                Assert.Equal(0, DALIProtocol.DALI_SendRec(s.io, ref s.p, 5, 0xA0, ref resp, ref status, ref wT, ref desc));
                swap.Join();
                Assert.Equal(254, resp);
                Assert.Equal(5, status);
                Assert.Equal("command finished and answer got data", desc);
                Assert.InRange(wT, 0, 2000);
                // At least three, not exactly three, because more polls can go out before the swap
                // thread changes the reply.
                Assert.True(s.Received.Count(r => r == "@01DS0") >= 3);
                Assert.Equal("@01DC005A0", s.Received[0]);
            }
        }

        [Fact]
        public void ReplyLoopGivesUpAfterUseTimeout()
        {
            // Status 02 never changes here, so the polling runs until useTimeout.
            using (Stand s = Dali(DS("0102"), "@01DC005A0"))
            {
                s.io.useTimeout = 100;
                short level = -5;
                Stopwatch w = Stopwatch.StartNew();
                // the command still executing at the timeout: 15 (no reply), the level left as it was
                Assert.Equal(15, DALIProtocol.DALI_GetLampLevel(s.io, ref s.p, 5, ref level));
                // An elapsed time of at least useTimeout shows the call waited the full limit
                // before giving up.
                Assert.True(w.ElapsedMilliseconds >= 100);
                Assert.Equal(-5, level);
                // polls not answered: the last poll's 12
                s.Reply("@01DS0", "");
                level = -5;
                Assert.Equal(12, DALIProtocol.DALI_GetLampLevel(s.io, ref s.p, 5, ref level));
                Assert.Equal(-5, level);
            }
        }

        [Fact]
        public void LampOutputStillExecutingAtUseTimeoutIsNoReply()
        {
            // Direct output carries no answer data, yet a command still executing at the timeout
            // is reported as 15 here too.
            using (Stand s = Dali(DS("0002"), "@01DC00580"))
            {
                s.io.useTimeout = 100;
                Assert.Equal(15, DALIProtocol.DALI_DirectLampOutput(s.io, ref s.p, 5, 128));
            }
        }

        [Fact]
        public void BadReplyIsAnError()
        {
            // Every scripted reply starts with "?", so each call sees a refused answer.
            using (Stand s = new Stand(ID).Reply("@01DC005A0", "?01").Reply("@01DS0", "?01").Reply("@01DP", "?01"))
            {
                short level = -5, resp = 0, status = 0;
                // SendDaliCmd returns 12 from the refused send alone.
                Assert.Equal(12, DALIProtocol.SendDaliCmd(s.io, ref s.p, 5, 0xA0, 0));
                // the send refused: nothing is polled; (12 << 8) | the unset -1 is -1
                Assert.Equal(-1, DALIProtocol.DALI_GetLampLevel(s.io, ref s.p, 5, ref level));
                Assert.Equal(-5, level);
                // GetDaliRespAndStatus and GetAllDaliMap each send their single frame and return
                // 12.
                Assert.Equal(12, DALIProtocol.GetDaliRespAndStatus(s.io, ref s.p, 0, ref resp, ref status));
                Assert.Equal(12, DALIProtocol.GetAllDaliMap(s.io, ref s.p, new byte[64]));
                // The lamp get sent its command only once, and no DS0 poll follows it.
                Assert.Equal(new[] { "@01DC005A0", "@01DC005A0", "@01DS0", "@01DP" }, s.Received);
            }
        }

        [Fact]
        public void ExtendedDconAndModbusAsciiTakeTheirBranchesModbusTcpIsNotSupported()
        {
            // A Stand built with -1 gets the same frame as plain DCON.
            using (Stand s = new Stand(ID, -1).Reply("@01DF1", "!01"))
            {
                Assert.Equal(0, DALIProtocol.StartDaliSearching(s.io, ref s.p));
                Assert.Equal(new[] { "@01DF1" }, s.Received);
            }
            // Mode 3 sends the same function 05 frame as mode 1.
            using (Stand s = Stand.Modbus(ID, 3))
            {
                Assert.Equal(0, DALIProtocol.StartDaliSearching(s.io, ref s.p));
                Assert.Equal(new[] { "01 05 01 02 FF 00" }, s.Received);
            }
            // In mode 2 the bus calls return 13 without sending anything. The lamp get also sends
            // nothing and returns -1, since any code ORed with the unset -1 stays -1.
            using (Stand s = Stand.Modbus(ID, 2))
            {
                short level = -5;
                Assert.Equal(13, DALIProtocol.StartDaliSearching(s.io, ref s.p));
                Assert.Equal(13, DALIProtocol.GetAllDaliMap(s.io, ref s.p, new byte[64]));
                Assert.Equal(-1, DALIProtocol.DALI_GetLampLevel(s.io, ref s.p, 5, ref level));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void ModbusReadTakesTheTableLineElseTheWrittenAddress()
        {
            using (Stand s = Stand.Modbus(ID, 1))
            {
                // The table line gives the module, command name, function 4 and register 200h.
                // ModbusCmdList is static and this entry is not removed here, so it stays for the
                // rest of the run.
                ModbusTool.ModbusCmdList.Add(ID + ",DALI_EXECUTE_STATUS,4,0x0200");
                s.Device.Registers[0x200] = 0x0081;
                s.Device.Registers[0x100] = 0x0004;
                short status = 0;
                byte[] bits = new byte[8];
                // With cmdName matching the line, the read uses function 04 at 200h and gets 81h.
                s.p.cmdName = "DALI_EXECUTE_STATUS";
                Assert.Equal(0, DALIProtocol.GetDaliExecuteStatus(s.io, ref s.p, ref status, bits));
                Assert.Equal(0x81, status);
                // A name with no matching line falls back to function 03 at the default register
                // 100h.
                s.p.cmdName = "DALI_STATUS";
                Assert.Equal(0, DALIProtocol.GetDaliExecuteStatus(s.io, ref s.p, ref status, bits));
                Assert.Equal(4, status);
                Assert.Equal(new[] { "01 04 02 00 00 01", "01 03 01 00 00 01" }, s.Received);
            }
        }
    }
}
