/*
 * Exercises AIProtocol's analog-input calls against a scripted module and checks both the return
 * codes and the exact DCON commands or Modbus frames that go out. Each test builds a Stand for a
 * module ID, pairs commands with replies through Reply, may seed a slot entry list with Slot, then
 * calls AIProtocol with s.io and the shared s.p by reference. Assertions read s.Received, the
 * ordered list of sent commands, and Stored entries, so the order of calls inside a test matters.
 * Each call is covered online, offline, on slot modules and over Modbus, where
 * ModbusTool.ModbusCmdList lines can redirect addresses.
 */
using System;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    /// <summary>
    /// Return codes seen in these tests: 0 on success, 12 on a "?01" reply, 15 when nothing answers
    /// (an empty reply, or offline with no stored entry), 19 and 20 for under and over range, 4 for
    /// arguments refused before sending, 13 when a call has no branch for the protocol, and 16 on a
    /// Modbus exception reply.
    /// </summary>
    public class AIInputTests
    {
        // ---- ReadAI ----

        [Fact]
        public void ReadAIReadsAChannelAndScalesAHexReply()
        {
            // aiCh is 8, so channel 3 is valid and is appended to the address, giving "#013". With
            // engUnits the hex reply is scaled by the range code; on 08h, 4000h is half of full
            // scale and gives half of 10 V, 5.0 within three decimals.
            using (var s = new Stand("7017").Reply("#013", ">4000"))
            {
                s.io.module.aiCh = 8;
                float f = 0;
                short h = 0;
                Assert.Equal(0, AIProtocol.ReadAI(s.io, ref s.p, 3, (short)ReadFormat.engUnits, 0x08, ref f, ref h));
                Assert.Equal(0x4000, h);
                Assert.Equal(5.0f, f, 3);   // +/-10 V range: 4000h is half scale
                Assert.Equal("#013", s.p.cmd);
                // a 0-based thermocouple range (16h, type C 0..2320 °C) has +F.S. at 7FFF; 4..20 mA (07h) spans 0000..FFFF
                Assert.Equal(0, AIProtocol.ReadAI(s.io, ref s.p, 3, (short)ReadFormat.engUnits, 0x16, ref f, ref h));
                // The same ">4000" reply is reused here; half of the 0..2320 span gives 1160.
                Assert.Equal(1160.0f, f, 1);
                // C000h is three quarters of 0000..FFFF, and 4 + 0.75 × 16 mA = 16 mA, which shows
                // the span starts at 4 mA rather than 0.
                s.Reply("#013", ">C000");
                Assert.Equal(0, AIProtocol.ReadAI(s.io, ref s.p, 3, (short)ReadFormat.engUnits, 0x07, ref f, ref h));
                Assert.Equal(16.0f, f, 3);
                // a 7016 read with no channel: one command for the module
                s.io.module.ID = "7016";
                s.io.module.aiCh = 2;
                s.Reply("#01", ">+01.500");
                // With channel -1 only "#01" goes out; the reply carries a signed decimal, so f
                // becomes 1.5 even though hexadecimal was requested, and h is not checked.
                Assert.Equal(0, AIProtocol.ReadAI(s.io, ref s.p, -1, (short)ReadFormat.hexadecimal, 0x08, ref f, ref h));
                Assert.Equal(1.5f, f, 3);
                // Three "#013" sends, one per earlier read, then the single module-wide "#01".
                Assert.Equal(new[] { "#013", "#013", "#013", "#01" }, s.Received);
            }
        }

        [Fact]
        public void ReadAIReplyFormsOverRangeAndBadReply()
        {
            // Each channel gets its own scripted reply, so one Stand serves all four cases below.
            using (var s = new Stand("7018").Reply("#014", ">-0000").Reply("#015", ">+9999").Reply("#016", ">+05.123").Reply("#017", "?01"))
            {
                s.io.module.aiCh = 8;
                float f = 0;
                short h = 0;
                // thermocouple type J under and over range
                Assert.Equal(19, AIProtocol.ReadAI(s.io, ref s.p, 4, (short)ReadFormat.engUnits, 0x0E, ref f, ref h));
                Assert.Equal(20, AIProtocol.ReadAI(s.io, ref s.p, 5, (short)ReadFormat.engUnits, 0x0E, ref f, ref h));
                // any other format parses a reply in engineering units
                Assert.Equal(0, AIProtocol.ReadAI(s.io, ref s.p, 6, (short)ReadFormat.hexadecimal, 0x08, ref f, ref h));
                Assert.Equal(5.123f, f, 3);
                // A "?01" reply returns 12.
                Assert.Equal(12, AIProtocol.ReadAI(s.io, ref s.p, 7, (short)ReadFormat.engUnits, 0x08, ref f, ref h));
            }
        }

        [Fact]
        public void ReadAIOfASlotModuleNamesTheSlotAndOfflineSendsNothing()
        {
            // moduleType 0 with slotLocate 2 puts "S2" before the channel, giving "#01S2C3"; the
            // format argument here is a plain 0.
            using (var s = new Stand("87017").Reply("#01S2C3", ">4000"))
            {
                s.io.module.moduleType = 0;
                s.io.module.aiCh = 8;
                s.io.slotLocate = 2;
                float f = 0;
                short h = 0;
                Assert.Equal(0, AIProtocol.ReadAI(s.io, ref s.p, 3, 0, 0x08, ref f, ref h));
                Assert.Equal(0x4000, h);
                // Offline the call returns 0 and sets h to 0 without sending, yet it still builds
                // the command in s.p.cmd, so Received holds only the online read.
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.ReadAI(s.io, ref s.p, 3, 0, 0x08, ref f, ref h));
                Assert.Equal(0, h);
                Assert.Equal("#01S2C3", s.p.cmd);
                Assert.Single(s.Received);
            }
        }

        [Fact]
        public void ReadAIModbusUsesTheTableElseInputRegisterOfTheChannel()
        {
            // Modbus tests script registers and coils on s.Device and expect frames as
            // space-separated hex: station 01, function, then address and count or value.
            using (var s = Stand.Modbus("M-7018", 1))
            {
                s.Device.Registers[3] = 0x7FFF;
                float f = 0;
                short h = 0;
                // no table line: function 4 at the channel; the fallback reports the over range too
                Assert.Equal(20, AIProtocol.ReadAI(s.io, ref s.p, 3, (short)ReadFormat.hexadecimal, 0x0E, ref f, ref h));
                // Under hexadecimal format f is the raw register as a float, 32767, and the 7FFFh
                // value on type J still returns 20.
                Assert.Equal(0x7FFF, h);
                Assert.Equal(32767f, f);
                // A table line for this module and "AI" switches the read to function 03; the
                // frame shows channel 3 added to the base 0 from the line.
                ModbusTool.ModbusCmdList.Add("M-7018,AI,3,0");
                Assert.Equal(20, AIProtocol.ReadAI(s.io, ref s.p, 3, (short)ReadFormat.hexadecimal, 0x0E, ref f, ref h));
                // With 4000h and range 08h the engineering value is 5.0, as in the DCON case.
                s.Device.Registers[3] = 0x4000;
                Assert.Equal(0, AIProtocol.ReadAI(s.io, ref s.p, 3, (short)ReadFormat.engUnits, 0x08, ref f, ref h));
                Assert.Equal(5.0f, f, 3);
                // One function-04 frame before the table line, two function-03 frames after it.
                Assert.Equal(new[] { "01 04 00 03 00 01", "01 03 00 03 00 01", "01 03 00 03 00 01" }, s.Received);
            }
        }

        // ---- single-ended / differential (87017Z) ----

        [Fact]
        public void SingleEndedIsSetAndReadAndTheSlotEntryFollows()
        {
            // Slot(1, ...) seeds slot list 1 with a name=value entry; Stored reads that value
            // after a call. Setting 1 sends "@01S1" and turns the digit after "S" in the entry
            // from 0 to 1.
            using (var s = new Stand("87017ZW").Reply("@01S1", "!01").Reply("@01S", "!011"))
            {
                s.Slot(1, "SINGLEENDED_DIFFERENTIAL=40S021F");
                byte v = 0;
                Assert.Equal(0, AIProtocol.Set17ZSingleEnded(s.io, ref s.p, 1));
                Assert.Equal("40S121F", s.Stored(1, "SINGLEENDED_DIFFERENTIAL"));
                // The entry is reset to 0 so the read's "!011" reply can be seen writing 1 back
                // into it.
                s.Slot(1, "SINGLEENDED_DIFFERENTIAL=40S021F");
                Assert.Equal(0, AIProtocol.Get17ZSingleEnded(s.io, ref s.p, ref v));
                Assert.Equal(1, v);
                Assert.Equal("40S121F", s.Stored(1, "SINGLEENDED_DIFFERENTIAL"));
                Assert.Equal(new[] { "@01S1", "@01S" }, s.Received);
                // A "?01" reply to the set returns 12.
                s.Reply("@01S0", "?01");
                Assert.Equal(12, AIProtocol.Set17ZSingleEnded(s.io, ref s.p, 0));
            }
        }

        [Fact]
        public void SingleEndedOfflineWritesAndReadsTheSlotEntry()
        {
            // Offline, set rewrites the entry and get answers from it, composing "!010" in s.p.rec
            // as if the module had replied, with nothing sent.
            using (var s = new Stand("7017Z"))
            {
                s.Slot(2, "SINGLEENDED_DIFFERENTIAL=40S121F");
                s.io.isOffline = true;
                byte v = 9;
                Assert.Equal(0, AIProtocol.Set17ZSingleEnded(s.io, ref s.p, 0));
                Assert.Equal("40S021F", s.Stored(2, "SINGLEENDED_DIFFERENTIAL"));
                Assert.Equal(0, AIProtocol.Get17ZSingleEnded(s.io, ref s.p, ref v));
                Assert.Equal(0, v);
                Assert.Equal("!010", s.p.rec);
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void SingleEndedModbusUsesCoil114hElseTheTable()
        {
            // With no table line the setting lives on coil 114h: set writes it with function 05
            // (FF 00 for on) and get reads it with function 01.
            using (var s = Stand.Modbus("M-7017Z", 1))
            {
                byte v = 0;
                Assert.Equal(0, AIProtocol.Set17ZSingleEnded(s.io, ref s.p, 1));
                Assert.True(s.Device.Coils[0x114]);
                Assert.Equal(0, AIProtocol.Get17ZSingleEnded(s.io, ref s.p, ref v));
                Assert.Equal(1, v);
                // After the table line both read and write go to coil 120h; the write for 0 is
                // function 05 with 00 00.
                ModbusTool.ModbusCmdList.Add("M-7017Z,17Z_SINGLE_ENDED,1,0x120");
                s.Device.Coils[0x120] = true;
                Assert.Equal(0, AIProtocol.Get17ZSingleEnded(s.io, ref s.p, ref v));
                Assert.Equal(0, AIProtocol.Set17ZSingleEnded(s.io, ref s.p, 0));
                Assert.False(s.Device.Coils[0x120]);
                Assert.Equal(new[] { "01 05 01 14 FF 00", "01 01 01 14 00 01", "01 01 01 20 00 01", "01 05 01 20 00 00" }, s.Received);
            }
        }

        [Fact]
        public void SingleEndedOfASlotModuleIsSentAndOfflineWithNoEntryIsNoReply()
        {
            // On a slot module the slot goes in front of the setting: "@01S2S1".
            using (var s = new Stand("87017Z").Reply("@01S2S1", "!01"))
            {
                s.io.module.moduleType = 0;
                s.io.slotLocate = 2;
                Assert.Equal(0, AIProtocol.Set17ZSingleEnded(s.io, ref s.p, 1));
                Assert.Equal(new[] { "@01S2S1" }, s.Received);
                // offline with no slot, or with no stored entry: no reply
                s.io.module.moduleType = -1;
                s.io.slotLocate = -1;
                s.io.isOffline = true;
                byte v = 9;
                Assert.Equal(15, AIProtocol.Get17ZSingleEnded(s.io, ref s.p, ref v));
                s.io.module.ID = "7017Z";
                // An empty slot list 1 also returns 15 and leaves v at its earlier 9.
                s.Slot(1);
                Assert.Equal(15, AIProtocol.Get17ZSingleEnded(s.io, ref s.p, ref v));
                Assert.Equal(9, v);
            }
        }

        // ---- CJC ----

        [Fact]
        public void CJCStatusIsSetAndRead()
        {
            // Set 0 sends "~01C0"; get sends "~01C" and takes the digit after the address, here 1.
            using (var s = new Stand("7018Z").Reply("~01C0", "!01").Reply("~01C", "!011"))
            {
                short st = -1;
                Assert.Equal(0, AIProtocol.SetCJCStatus(s.io, ref s.p, 0));
                Assert.Equal(0, AIProtocol.GetCJCStatus(s.io, ref s.p, ref st));
                Assert.Equal(1, st);
                Assert.Equal(new[] { "~01C0", "~01C" }, s.Received);
            }
        }

        [Fact]
        public void CJCStatusSlotEntryOfflineAndOnline()
        {
            using (var s = new Stand("7018Z").Reply("~01C", "!010").Reply("~01C1", "!01"))
            {
                // The digit after "7EC" in the entry holds the status.
                s.Slot(0, "CJC_ENABLE_STATUS=7EC121F");
                short st = -1;
                // online with a slot: read updates the entry, set leaves it (it is stored only offline)
                Assert.Equal(0, AIProtocol.GetCJCStatus(s.io, ref s.p, ref st));
                Assert.Equal(0, st);
                Assert.Equal("7EC021F", s.Stored(0, "CJC_ENABLE_STATUS"));
                Assert.Equal(0, AIProtocol.SetCJCStatus(s.io, ref s.p, 1));
                Assert.Equal("7EC021F", s.Stored(0, "CJC_ENABLE_STATUS"));
                // Offline, set then get round-trips 1 through the entry; only the two online
                // commands were sent.
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.SetCJCStatus(s.io, ref s.p, 1));
                Assert.Equal(0, AIProtocol.GetCJCStatus(s.io, ref s.p, ref st));
                Assert.Equal(1, st);
                Assert.Equal(2, s.Received.Length);
            }
        }

        [Fact]
        public void CJCStatusSetOfflineWithNoSlotIsNoReply()
        {
            // No Slot call here, so the offline set has no entry to write and returns 15.
            using (var s = new Stand("7018Z"))
            {
                s.io.isOffline = true;
                Assert.Equal(15, AIProtocol.SetCJCStatus(s.io, ref s.p, 1));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void CJCOffsetIsSetAndReadInHundredthsOrTenths()
        {
            // Offsets travel as a sign and four hex digits with an optional "C" channel suffix: 16
            // becomes "+0010" and -5 on channel 2 "-0005C2".
            using (var s = new Stand("7019Z").Reply("$019+0010", "!01").Reply("$019-0005C2", "!01")
                                             .Reply("$019", "!01+0010").Reply("$019C2", "!01-0005"))
            {
                float off = 0;
                // Channel -1 leaves the suffix off.
                Assert.Equal(0, AIProtocol.SetCJCOffset(s.io, ref s.p, -1, 16));
                Assert.Equal(0, AIProtocol.SetCJCOffset(s.io, ref s.p, 2, -5));
                Assert.Equal(0, AIProtocol.GetCJCOffset(s.io, ref s.p, -1, ref off));
                // For 7019Z the reply "+0010" is 10h = 16 hundredths, 0.16; "-0005" on channel 2
                // gives -0.05.
                Assert.Equal(0.16f, off, 4);
                Assert.Equal(0, AIProtocol.GetCJCOffset(s.io, ref s.p, 2, ref off));
                Assert.Equal(-0.05f, off, 4);
                // As 7018Z the same "-0005" reply reads as tenths, -0.5, after a second "$019C2".
                s.io.module.ID = "7018Z";
                Assert.Equal(0, AIProtocol.GetCJCOffset(s.io, ref s.p, 2, ref off));
                Assert.Equal(-0.5f, off, 4);
                Assert.Equal(new[] { "$019+0010", "$019-0005C2", "$019", "$019C2", "$019C2" }, s.Received);
            }
        }

        [Fact]
        public void CJCOffsetSlotEntryOfflineAndBadReply()
        {
            using (var s = new Stand("7018Z").Reply("$019", "?01"))
            {
                s.Slot(3, "MODULE_CJC_OFFSET=249+000021F");
                float off = 0;
                // Online, a "?01" reply returns 12 and is the only send in this test.
                Assert.Equal(12, AIProtocol.GetCJCOffset(s.io, ref s.p, -1, ref off));
                s.io.isOffline = true;
                // Offline, -20 is written into the entry as "-0014" (20 = 14h) and read back as
                // -0.2.
                Assert.Equal(0, AIProtocol.SetCJCOffset(s.io, ref s.p, -1, -20));
                Assert.Equal("249-001421F", s.Stored(3, "MODULE_CJC_OFFSET"));
                Assert.Equal(0, AIProtocol.GetCJCOffset(s.io, ref s.p, -1, ref off));
                Assert.Equal(-0.2f, off, 4);
                // Channel 1 has no entry of its own in slot 3, so the offline read returns 15.
                Assert.Equal(15, AIProtocol.GetCJCOffset(s.io, ref s.p, 1, ref off));
                Assert.Single(s.Received);
            }
        }

        [Fact]
        public void CJCStatusAndOffsetModbusUseFunction70()
        {
            // the stand-in serves no function 70: it answers an exception (ASCII: its RTU reader frames 8-byte requests only)
            using (var s = Stand.Modbus("M-7019Z", 3))
            {
                short st = 0;
                float off = 0;
                // Function 70 (46h) sub-codes: set status 2Eh with the value, read status 2Dh, set
                // offset 2Ch, read offset 2Bh; each answer is an exception, so each call returns
                // 16.
                Assert.Equal(16, AIProtocol.SetCJCStatus(s.io, ref s.p, 1));
                Assert.Equal(16, AIProtocol.GetCJCStatus(s.io, ref s.p, ref st));
                // The set-offset frame puts the channel in one byte with bit 80h set, 80h | 2 =
                // 82h, then 300 as 01 2C.
                Assert.Equal(16, AIProtocol.SetCJCOffset(s.io, ref s.p, 2, 300));
                // Channel -1 goes out as 00 in the read-offset frame.
                Assert.Equal(16, AIProtocol.GetCJCOffset(s.io, ref s.p, -1, ref off));
                Assert.Equal(new[] { "01 46 2E 00 01", "01 46 2D 00", "01 46 2C 82 01 2C", "01 46 2B 00" }, s.Received);
            }
        }

        [Fact]
        public void CJCTemperatureIsReadByDCONAndModbus()
        {
            // DCON reads the CJC temperature with "$013" and parses the signed decimal reply
            // directly; "?01" gives 12.
            using (var s = new Stand("7018Z").Reply("$013", ">+0025.4"))
            {
                float t = 0;
                Assert.Equal(0, AIProtocol.GetCJCTemp(s.io, ref s.p, ref t));
                Assert.Equal(25.4f, t, 3);
                s.Reply("$013", "?01");
                Assert.Equal(12, AIProtocol.GetCJCTemp(s.io, ref s.p, ref t));
            }
            using (var s = Stand.Modbus("M-7018Z", 2))
            {
                float t = 0;
                // Modbus reads input register 80h as a signed value in hundredths, so -550 gives
                // -5.5.
                s.Device.Registers[0x80] = unchecked((ushort)-550);
                Assert.Equal(0, AIProtocol.GetCJCTemp(s.io, ref s.p, ref t));
                Assert.Equal(-5.5f, t, 3);
                Assert.Equal(new[] { "01 04 00 80 00 01" }, s.Received);
            }
        }

        // ---- temperature offset ----

        [Fact]
        public void TemperatureOffsetIsSetAndReadInTenths()
        {
            // The offset is one signed byte in hex: -5 is FBh, sent after "A2C1T", and the "A3C1"
            // reply "FB" reads back as -5 tenths, -0.5.
            using (var s = new Stand("7018Z").Reply("@01A2C1TFB", "!01").Reply("@01A3C1", "!01FB"))
            {
                float off = 0;
                Assert.Equal(0, AIProtocol.SetTemperatureOffset(s.io, ref s.p, 1, -5));
                Assert.Equal(0, AIProtocol.GetTemperatureOffset(s.io, ref s.p, 1, ref off));
                Assert.Equal(-0.5f, off, 4);
                Assert.Equal(new[] { "@01A2C1TFB", "@01A3C1" }, s.Received);
            }
        }

        [Fact]
        public void TemperatureOffsetSlotEntryOnlineAndOffline()
        {
            using (var s = new Stand("7018Z").Reply("@01A3C0", "!0107"))
            {
                // The read's "07" replaces "00" after "T" in the CH0 entry.
                s.Slot(4, "CH0_TEMPERATURE_OFFSET=40A2C0T0021F");
                float off = 0;
                Assert.Equal(0, AIProtocol.GetTemperatureOffset(s.io, ref s.p, 0, ref off));
                Assert.Equal("40A2C0T0721F", s.Stored(4, "CH0_TEMPERATURE_OFFSET"));
                s.io.isOffline = true;
                // Offline, 12 is stored as "0C" and read back as 1.2.
                Assert.Equal(0, AIProtocol.SetTemperatureOffset(s.io, ref s.p, 0, 12));
                Assert.Equal("40A2C0T0C21F", s.Stored(4, "CH0_TEMPERATURE_OFFSET"));
                Assert.Equal(0, AIProtocol.GetTemperatureOffset(s.io, ref s.p, 0, ref off));
                Assert.Equal(1.2f, off, 4);
                // CH1 has no entry, so the offline set returns 15; only the first online read was
                // sent.
                Assert.Equal(15, AIProtocol.SetTemperatureOffset(s.io, ref s.p, 1, 12));
                Assert.Single(s.Received);
            }
        }

        [Fact]
        public void TemperatureOffsetModbusFallbackRegisters()
        {
            // Without table lines M-7018Z uses holding register 120h plus the channel: -5 is
            // written as FFFBh at 121h with function 06 and read back with function 03.
            using (var s = Stand.Modbus("M-7018Z", 1))
            {
                float off = 0;
                Assert.Equal(0, AIProtocol.SetTemperatureOffset(s.io, ref s.p, 1, -5));
                Assert.Equal(0xFFFB, s.Device.Registers[0x121]);
                Assert.Equal(0, AIProtocol.GetTemperatureOffset(s.io, ref s.p, 1, ref off));
                Assert.Equal(-0.5f, off, 4);
                // For "tTH8" the base is 1C0h, so channel 2 is written at 1C2h.
                s.io.module.ID = "tTH8";
                Assert.Equal(0, AIProtocol.SetTemperatureOffset(s.io, ref s.p, 2, 7));
                Assert.Equal(7, s.Device.Registers[0x1C2]);
                // The table line moves the read base to 1D0h; FFF6h at 1D2h is -10 tenths, -1.0.
                ModbusTool.ModbusCmdList.Add("tTH8,TEMPERATURE_OFFSET,3,0x1D0");
                s.Device.Registers[0x1D2] = 0xFFF6;
                Assert.Equal(0, AIProtocol.GetTemperatureOffset(s.io, ref s.p, 2, ref off));
                Assert.Equal(-1.0f, off, 4);
                Assert.Equal(new[] { "01 06 01 21 FF FB", "01 03 01 21 00 01", "01 06 01 C2 00 07", "01 03 01 D2 00 01" }, s.Received);
            }
        }

        [Fact]
        public void OfflineCallsOfARemote8KModuleHaveNoStoredEntry()
        {
            using (var s = new Stand("7018Z"))
            {
                // With remote8K set and offline, each of these calls finds no stored entry and
                // returns 15 without sending.
                s.io.module.remote8K = true;
                s.io.isOffline = true;
                float off = 0;
                short sel = 0, b = 0;
                Assert.Equal(15, AIProtocol.SetTemperatureOffset(s.io, ref s.p, 0, 12));
                Assert.Equal(15, AIProtocol.GetTemperatureOffset(s.io, ref s.p, 0, ref off));
                Assert.Equal(15, AIProtocol.Set7016ChannelSelect(s.io, ref s.p, 1));
                Assert.Equal(15, AIProtocol.Get7016ChannelSelect(s.io, ref s.p, ref sel));
                Assert.Equal(15, AIProtocol.Set7016DualChannel(s.io, ref s.p));
                Assert.Equal(15, AIProtocol.GetAI_Bridge(s.io, ref s.p, ref b));
                Assert.Equal(15, AIProtocol.SetAI_Bridge(s.io, ref s.p, 1));
                Assert.Equal(15, AIProtocol.Set16_ExcitationAO(s.io, ref s.p, 2.5f));
                Assert.Empty(s.Received);
            }
        }

        // ---- MFDO output ----

        [Fact]
        public void AIDOOutputIsWrittenByDCONAndByCoil()
        {
            // Channel 0 and value 1 give "@01DO01"; offline the command for 3 is built but not
            // sent, and the call still returns 0.
            using (var s = new Stand("7017").Reply("@01DO01", "!01"))
            {
                Assert.Equal(0, AIProtocol.SetAI_DOOutput(s.io, ref s.p, 0, 1));
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.SetAI_DOOutput(s.io, ref s.p, 0, 3));
                Assert.Equal("@01DO03", s.p.cmd);
                Assert.Equal(new[] { "@01DO01" }, s.Received);
            }
            using (var s = Stand.Modbus("M-7017", 1))
            {
                // M-7017 maps channel 1 to coil 33 (21h), written with function 05.
                Assert.Equal(0, AIProtocol.SetAI_DOOutput(s.io, ref s.p, 1, 1));
                Assert.True(s.Device.Coils[33]);
                // As "7005" the same channel is coil 1.
                s.io.module.ID = "7005";
                Assert.Equal(0, AIProtocol.SetAI_DOOutput(s.io, ref s.p, 1, 1));
                Assert.True(s.Device.Coils[1]);
                Assert.Equal(new[] { "01 05 00 21 FF 00", "01 05 00 01 FF 00" }, s.Received);
            }
        }

        [Fact]
        public void AIDOOutputOfASlotModuleNamesTheSlotAndNoReplyIs15()
        {
            using (var s = new Stand("87017").Reply("@01DO01", "").Reply("@01S1DO01", "!01"))
            {
                // An empty reply to "@01DO01" returns 15.
                Assert.Equal(15, AIProtocol.SetAI_DOOutput(s.io, ref s.p, 0, 1));
                // moduleType 0 with remote8K and slotLocate 1 puts "S1" after the address.
                s.io.module.moduleType = 0;
                s.io.module.remote8K = true;
                s.io.slotLocate = 1;
                Assert.Equal(0, AIProtocol.SetAI_DOOutput(s.io, ref s.p, 0, 1));
                Assert.Equal(new[] { "@01DO01", "@01S1DO01" }, s.Received);
            }
        }

        // ---- 7016 channel select ----

        [Fact]
        public void ChannelSelect7016IsSetReadAndDual()
        {
            // Selecting 2 sends "$0132"; "$013" reads it back from "!012"; dual channel sends
            // "$01332".
            using (var s = new Stand("7016").Reply("$0132", "!01").Reply("$013", "!012").Reply("$01332", "!01"))
            {
                short sel = 0;
                Assert.Equal(0, AIProtocol.Set7016ChannelSelect(s.io, ref s.p, 2));
                Assert.Equal(0, AIProtocol.Get7016ChannelSelect(s.io, ref s.p, ref sel));
                Assert.Equal(2, sel);
                Assert.Equal(0, AIProtocol.Set7016DualChannel(s.io, ref s.p));
                Assert.Equal(new[] { "$0132", "$013", "$01332" }, s.Received);
            }
        }

        [Fact]
        public void ChannelSelect7016OfflineSlotEntryAndModbusRegister1E9()
        {
            using (var s = new Stand("7016"))
            {
                // Offline, the digit after "243" takes the selection: 6 gives "243621F", and get
                // reads it back.
                s.Slot(5, "CHANNEL_SELECTED=243021F");
                s.io.isOffline = true;
                short sel = 0;
                Assert.Equal(0, AIProtocol.Set7016ChannelSelect(s.io, ref s.p, 6));
                Assert.Equal("243621F", s.Stored(5, "CHANNEL_SELECTED"));
                Assert.Equal(0, AIProtocol.Get7016ChannelSelect(s.io, ref s.p, ref sel));
                Assert.Equal(6, sel);
                Assert.Empty(s.Received);
            }
            // Modbus keeps the selection in holding register 1E9h; dual channel writes 2 there.
            using (var s = Stand.Modbus("M-7016", 1))
            {
                short sel = 0;
                Assert.Equal(0, AIProtocol.Set7016ChannelSelect(s.io, ref s.p, 5));
                Assert.Equal(0, AIProtocol.Get7016ChannelSelect(s.io, ref s.p, ref sel));
                Assert.Equal(5, sel);
                Assert.Equal(0, AIProtocol.Set7016DualChannel(s.io, ref s.p));
                Assert.Equal(2, s.Device.Registers[0x1E9]);
                Assert.Equal(new[] { "01 06 01 E9 00 05", "01 03 01 E9 00 01", "01 06 01 E9 00 02" }, s.Received);
            }
        }

        // ---- squib bridge, excitation ----

        [Fact]
        public void BridgeIsSetAndReadAndTheSlotEntryFollows()
        {
            // The bridge value is two hex digits: 10 is "0A", which also replaces "00" in the
            // HALF_BRIGDE entry.
            using (var s = new Stand("4017").Reply("~01HB0A", "!01").Reply("~01HB", "!010A"))
            {
                s.Slot(6, "HALF_BRIGDE=7EHB0021F");
                short b = 0;
                Assert.Equal(0, AIProtocol.SetAI_Bridge(s.io, ref s.p, 10));
                Assert.Equal("7EHB0A21F", s.Stored(6, "HALF_BRIGDE"));
                Assert.Equal(0, AIProtocol.GetAI_Bridge(s.io, ref s.p, ref b));
                Assert.Equal(10, b);
                Assert.Equal(new[] { "~01HB0A", "~01HB" }, s.Received);
                // Offline, the read answers 10 from the entry the set wrote.
                s.io.isOffline = true;
                b = 0;
                Assert.Equal(0, AIProtocol.GetAI_Bridge(s.io, ref s.p, ref b));
                Assert.Equal(10, b);
            }
        }

        [Fact]
        public void BridgeOfASlotModuleIsSetWithTheSlotCommand()
        {
            // A remote slot module puts "S1" before "HB".
            using (var s = new Stand("4017").Reply("@01S1HB0A", "!01"))
            {
                s.io.module.moduleType = 0;
                s.io.module.remote8K = true;
                s.io.slotLocate = 1;
                Assert.Equal(0, AIProtocol.SetAI_Bridge(s.io, ref s.p, 10));
                Assert.Equal(new[] { "@01S1HB0A" }, s.Received);
            }
        }

        [Fact]
        public void ExcitationIsSentWithSignAndThreeDecimals()
        {
            // The excitation value goes with an explicit sign and three decimals, so 2.5 is
            // "+2.500" and -5 is "-5.000".
            using (var s = new Stand("7016").Reply("$01S+2.500", "!01").Reply("$01S-5.000", "!01").Reply("$01S3S+5.000", "!01"))
            {
                Assert.Equal(0, AIProtocol.Set16_ExcitationAO(s.io, ref s.p, 2.5f));
                Assert.Equal(0, AIProtocol.Set16_ExcitationAO(s.io, ref s.p, -5f));
                // A remote slot module puts "S3" after "$01".
                s.io.module.moduleType = 0;
                s.io.module.remote8K = true;
                s.io.slotLocate = 3;
                Assert.Equal(0, AIProtocol.Set16_ExcitationAO(s.io, ref s.p, 5f));
                Assert.Equal(new[] { "$01S+2.500", "$01S-5.000", "$01S3S+5.000" }, s.Received);
            }
        }

        // ---- linear mode ----

        [Fact]
        public void LinearModeIsSetAndReadWithTheOld7014Command()
        {
            // 7017 uses "@01A" for linear mode while 7014D uses "$01A"; the digit after the
            // address in each reply is the mode.
            using (var s = new Stand("7017").Reply("@01A1", "!01").Reply("@01A", "!011")
                                            .Reply("$01A0", "!01").Reply("$01A", "!010"))
            {
                short m = -1;
                Assert.Equal(0, AIProtocol.SetLinearModeStatus(s.io, ref s.p, 1));
                Assert.Equal(0, AIProtocol.GetLinearModeStatus(s.io, ref s.p, ref m));
                Assert.Equal(1, m);
                s.io.module.ID = "7014D";
                Assert.Equal(0, AIProtocol.SetLinearModeStatus(s.io, ref s.p, 0));
                Assert.Equal(0, AIProtocol.GetLinearModeStatus(s.io, ref s.p, ref m));
                Assert.Equal(0, m);
                Assert.Equal(new[] { "@01A1", "@01A", "$01A0", "$01A" }, s.Received);
            }
        }

        [Fact]
        public void LinearModeOfflineSlotEntryAndModbusCoil108h()
        {
            using (var s = new Stand("7017"))
            {
                // Offline, set stores 1 after "40A" and get reads it back without sending.
                s.Slot(7, "LINEAR_MAPPING_STATUS=40A021F");
                s.io.isOffline = true;
                short m = -1;
                Assert.Equal(0, AIProtocol.SetLinearModeStatus(s.io, ref s.p, 1));
                Assert.Equal("40A121F", s.Stored(7, "LINEAR_MAPPING_STATUS"));
                Assert.Equal(0, AIProtocol.GetLinearModeStatus(s.io, ref s.p, ref m));
                Assert.Equal(1, m);
                Assert.Empty(s.Received);
            }
            // Modbus keeps linear mode on coil 108h.
            using (var s = Stand.Modbus("M-7017", 1))
            {
                short m = -1;
                Assert.Equal(0, AIProtocol.SetLinearModeStatus(s.io, ref s.p, 1));
                Assert.True(s.Device.Coils[0x108]);
                Assert.Equal(0, AIProtocol.GetLinearModeStatus(s.io, ref s.p, ref m));
                Assert.Equal(1, m);
                Assert.Equal(new[] { "01 05 01 08 FF 00", "01 01 01 08 00 01" }, s.Received);
            }
        }

        // ---- LED display (7033) and temperature display format ----

        [Fact]
        public void LEDDataAndModeAreSentAndRead()
        {
            // 7033 sends LED text after "$019"; mode 1 is "$0181"; "$018" reads it, "!011" giving
            // 1.
            using (var s = new Stand("7033").Reply("$01912.34", "!01").Reply("$0181", "!01").Reply("$018", "!011"))
            {
                short mode = -1, format = -1;
                Assert.Equal(0, AIProtocol.SetLEDData(s.io, ref s.p, "12.34"));
                Assert.Equal(0, AIProtocol.SetLEDMode(s.io, ref s.p, 1, 0));
                Assert.Equal(0, AIProtocol.GetLEDMode(s.io, ref s.p, ref mode, ref format));
                Assert.Equal(1, mode);
                // As 7011 offline the LED text follows "Z" instead of "9" and is built but not
                // sent.
                s.io.module.ID = "7011";
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.SetLEDData(s.io, ref s.p, "12.34"));
                Assert.Equal("$01Z12.34", s.p.cmd);
                Assert.Equal(new[] { "$01912.34", "$0181", "$018" }, s.Received);
            }
        }

        [Fact]
        public void LEDModeSlotEntryAndModbusRegistersOrFunction70()
        {
            using (var s = new Stand("7033").Reply("$018", "!012"))
            {
                // The read's "2" replaces "0" after "248" in the entry.
                s.Slot(8, "SET_LED_MODE=248021F");
                short mode = -1, format = -1;
                Assert.Equal(0, AIProtocol.GetLEDMode(s.io, ref s.p, ref mode, ref format));
                Assert.Equal("248221F", s.Stored(8, "SET_LED_MODE"));
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.SetLEDMode(s.io, ref s.p, 1, 0));
                Assert.Equal(0, AIProtocol.GetLEDMode(s.io, ref s.p, ref mode, ref format));
                Assert.Equal(1, mode);
            }
            // M-7011 writes the LED text as a number with its point dropped, "12.34" to 1234
            // (04D2h) in register 1EEh+1, and keeps the mode in register 1EEh.
            using (var s = Stand.Modbus("M-7011", 3))
            {
                short mode = -1, format = -1;
                Assert.Equal(0, AIProtocol.SetLEDData(s.io, ref s.p, "12.34"));
                Assert.Equal(1234, s.Device.Registers[0x1EF]);
                Assert.Equal(0, AIProtocol.SetLEDMode(s.io, ref s.p, 2, 0));
                Assert.Equal(0, AIProtocol.GetLEDMode(s.io, ref s.p, ref mode, ref format));
                Assert.Equal(2, mode);
                // As M-7033 both mode calls use function 70: set 32h with mode and format, read
                // 31h; the exception reply returns 16.
                s.io.module.ID = "M-7033";
                Assert.Equal(16, AIProtocol.SetLEDMode(s.io, ref s.p, 1, 3));
                Assert.Equal(16, AIProtocol.GetLEDMode(s.io, ref s.p, ref mode, ref format));
                Assert.Equal(new[] { "01 06 01 EF 04 D2", "01 06 01 EE 00 02", "01 03 01 EE 00 01", "01 46 32 01 03", "01 46 31" }, s.Received);
            }
        }

        [Fact]
        public void DisplayFormatIsSetAndRead()
        {
            // "F" sends "~01DF"; the read's digit 1 matches the F set before it.
            using (var s = new Stand("7013").Reply("~01DF", "!01").Reply("~01D", "!011"))
            {
                short cf = -1;
                Assert.Equal(0, AIProtocol.SetDisplayFormat(s.io, ref s.p, "F"));
                Assert.Equal(0, AIProtocol.GetDisplayFormat(s.io, ref s.p, ref cf));
                Assert.Equal(1, cf);
                Assert.Equal(new[] { "~01DF", "~01D" }, s.Received);
            }
        }

        [Fact]
        public void DisplayFormatSlotEntryAndModbusCoil10Ah()
        {
            using (var s = new Stand("7013").Reply("~01D", "!010"))
            {
                // A read of 0 turns the entry's letter from F to C, so the entry holds a letter
                // while the call returns a digit.
                s.Slot(9, "TEMPERATURE_FORMAT=7EDF21F");
                short cf = -1;
                Assert.Equal(0, AIProtocol.GetDisplayFormat(s.io, ref s.p, ref cf));
                Assert.Equal(0, cf);
                Assert.Equal("7EDC21F", s.Stored(9, "TEMPERATURE_FORMAT"));
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.SetDisplayFormat(s.io, ref s.p, "F"));
                Assert.Equal(0, AIProtocol.GetDisplayFormat(s.io, ref s.p, ref cf));
                Assert.Equal(1, cf);
                Assert.Single(s.Received);
            }
            // Modbus keeps the display format on coil 10Ah, on for "F".
            using (var s = Stand.Modbus("M-7013", 1))
            {
                short cf = -1;
                Assert.Equal(0, AIProtocol.SetDisplayFormat(s.io, ref s.p, "F"));
                Assert.True(s.Device.Coils[0x10A]);
                Assert.Equal(0, AIProtocol.GetDisplayFormat(s.io, ref s.p, ref cf));
                Assert.Equal(1, cf);
                Assert.Equal(new[] { "01 05 01 0A FF 00", "01 01 01 0A 00 01" }, s.Received);
            }
        }

        // ---- sample rate (7018) ----

        [Fact]
        public void SampleRateIsSetAndReadAndTheSlotEntryFollows()
        {
            // Rate 1 goes out as "~01D10" and turns "00" after "7ED" into "10"; the read's "00"
            // puts the entry back and returns 0.
            using (var s = new Stand("7018").Reply("~01D10", "!01").Reply("~01D", "!0100"))
            {
                s.Slot(10, "MODULE_SAMPLERATE=7ED0021F");
                byte hz = 9;
                Assert.Equal(0, AIProtocol.SetSampleConfig_AI(s.io, ref s.p, 1));
                Assert.Equal("7ED1021F", s.Stored(10, "MODULE_SAMPLERATE"));
                Assert.Equal(0, AIProtocol.GetSampleConfig_AI(s.io, ref s.p, ref hz));
                Assert.Equal(0, hz);
                Assert.Equal("7ED0021F", s.Stored(10, "MODULE_SAMPLERATE"));
                Assert.Equal(new[] { "~01D10", "~01D" }, s.Received);
                // Offline, set and get round-trip 1 through the entry; back online a "?01" reply
                // gives 12.
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.SetSampleConfig_AI(s.io, ref s.p, 1));
                Assert.Equal(0, AIProtocol.GetSampleConfig_AI(s.io, ref s.p, ref hz));
                Assert.Equal(1, hz);
                s.Reply("~01D", "?01");
                s.io.isOffline = false;
                Assert.Equal(12, AIProtocol.GetSampleConfig_AI(s.io, ref s.p, ref hz));
            }
        }

        // ---- linear mapping ----

        [Fact]
        public void LinearMapIsSetAsSourceThenTargetAndReadBack()
        {
            // Source and target go as two commands, "@016" then "@017", each value seven
            // characters: a sign and five digits around a point.
            using (var s = new Stand("7017").Reply("@016-10.000+10.000", "!01").Reply("@017+0.0000+100.00", "!01")
                                            .Reply("@016", "!01-10.000+10.000").Reply("@017", "!01+0.0000+100.00"))
            {
                float sl = 0, sh = 0, tl = 0, th = 0;
                Assert.Equal(0, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, -10f, 10f, 0f, 100f));
                Assert.Equal(0, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
                Assert.Equal(new[] { -10f, 10f, 0f, 100f }, new[] { sl, sh, tl, th });
                Assert.Equal(new[] { "@016-10.000+10.000", "@017+0.0000+100.00", "@016", "@017" }, s.Received);
            }
        }

        [Fact]
        public void LinearMapIsSentWithAPointInAnyCulture()
        {
            // Under de-DE, whose decimal separator is a comma, the commands still carry points.
            Stand.InCulture("de-DE", () =>
            {
                using (var s = new Stand("7017").Reply("@016-10.000+10.000", "!01").Reply("@017+0.0000+100.00", "!01"))
                {
                    Assert.Equal(0, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, -10f, 10f, 0f, 100f));
                    Assert.Equal(new[] { "@016-10.000+10.000", "@017+0.0000+100.00" }, s.Received);
                }
            });
        }

        [Fact]
        public void LinearMapReturnsTheSourceStepsFailure()
        {
            // The source step's "?01" decides the 12 even though the target step succeeds.
            using (var s = new Stand("7017").Reply("@016-10.000+10.000", "?01").Reply("@017+0.0000+100.00", "!01")
                                            .Reply("@016", "?01").Reply("@017", "!01+0.0000+100.00"))
            {
                float sl = 0, sh = 0, tl = 0, th = 0;
                Assert.Equal(12, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, -10f, 10f, 0f, 100f));
                Assert.Equal(12, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
            }
        }

        [Fact]
        public void LinearMapAndModeOfflineWithNoStoredReplyAre15()
        {
            // Slot(0) with no entries: offline linear-map and linear-mode calls have nothing
            // stored and return 15, also as a remote 7016.
            using (var s = new Stand("7017").Slot(0))
            {
                s.io.isOffline = true;
                float sl = 0, sh = 0, tl = 0, th = 0;
                Assert.Equal(15, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, -10f, 10f, 0f, 100f));
                Assert.Equal(15, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
                s.io.module.ID = "7016";
                s.io.module.remote8K = true;
                Assert.Equal(15, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, -10f, 10f, 0f, 100f));
                Assert.Equal(15, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
                Assert.Equal(15, AIProtocol.SetLinearModeStatus(s.io, ref s.p, 1));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void LinearMapRefusesBadArgumentsBeforeSending()
        {
            using (var s = new Stand("7017"))
            {
                // Refused before sending: a source low above its high or range 30h give 4; a
                // target high of 20000 gives 20 and a target low of -20000 gives 19.
                Assert.Equal(4, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, 10f, -10f, 0f, 100f));
                Assert.Equal(4, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 0x30, 0, -10f, 10f, 0f, 100f));
                Assert.Equal(20, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, -10f, 10f, 0f, 20000f));
                Assert.Equal(19, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, -10f, 10f, -20000f, 0f));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void LinearMapOf87016IsKeptPerChannelInTheSlotList()
        {
            // 87016 keeps one entry per channel and end: reading channel 1 sends "@016C1" and
            // "@017C1" and writes each high value into its H entry.
            using (var s = new Stand("87016").Reply("@016C1", "!01+01.000+05.000").Reply("@017C1", "!01+0.0000+100.00"))
            {
                s.Slot(11, "CH1_LO_SOURCE_LINEAR_MAP=406C1L+00.00021F", "CH1_HI_SOURCE_LINEAR_MAP=406C1H+00.00021F",
                    "CH1_LO_TARGET_LINEAR_MAP=407C1L+0.000021F", "CH1_HI_TARGET_LINEAR_MAP=407C1H+0.000021F");
                float sl = 0, sh = 0, tl = 0, th = 0;
                Assert.Equal(0, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 1, ref sl, ref sh, ref tl, ref th));
                Assert.Equal("406C1H+05.00021F", s.Stored(11, "CH1_HI_SOURCE_LINEAR_MAP"));
                Assert.Equal("407C1H+100.0021F", s.Stored(11, "CH1_HI_TARGET_LINEAR_MAP"));
                s.io.isOffline = true;
                // Offline set of channel 1 fills the four entries and the get reads -2, 2, -50 and
                // 50 back.
                Assert.Equal(0, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 1, -2f, 2f, -50f, 50f));
                Assert.Equal(0, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 1, ref sl, ref sh, ref tl, ref th));
                Assert.Equal(new[] { -2f, 2f, -50f, 50f }, new[] { sl, sh, tl, th });
                Assert.Equal(new[] { "@016C1", "@017C1" }, s.Received);
            }
        }

        [Fact]
        public void LinearMapOf7016And7014IsOneEntryForSourceAndOneForTarget()
        {
            // 7016 keeps source and target each as one entry holding low and high; the read fills
            // both from the replies.
            using (var s = new Stand("7016").Reply("@016", "!01+01.000+05.000").Reply("@017", "!01+0.0000+100.00"))
            {
                s.Slot(12, "7016_SOURCE_LINEAR_MAP=406+00.000+00.00021F", "7016_TARGET_LINEAR_MAP=407+0.0000+0.000021F",
                    "7014_SOURCE_LINEAR_MAP=246+00.000+00.00021F", "7014_TARGET_LINEAR_MAP=247+0.0000+0.000021F");
                float sl = 0, sh = 0, tl = 0, th = 0;
                Assert.Equal(0, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
                Assert.Equal("406+01.000+05.00021F", s.Stored(12, "7016_SOURCE_LINEAR_MAP"));
                Assert.Equal("407+0.0000+100.0021F", s.Stored(12, "7016_TARGET_LINEAR_MAP"));
                s.io.isOffline = true;
                sl = sh = tl = th = 0;
                Assert.Equal(0, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
                Assert.Equal(new[] { 1f, 5f, 0f, 100f }, new[] { sl, sh, tl, th });
                // As 7014D offline, the set writes "-50.000+150.00" into the 7014 target entry.
                s.io.module.ID = "7014D";
                Assert.Equal(0, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, 4f, 20f, -50f, 150f));
                Assert.Equal("247-50.000+150.0021F", s.Stored(12, "7014_TARGET_LINEAR_MAP"));
                Assert.Equal(0, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
                Assert.Equal(new[] { 4f, 20f, -50f, 150f }, new[] { sl, sh, tl, th });
                // Online, 7014D reads with "$013" and "$015" and both 7014 entries take the
                // replies.
                s.io.isOffline = false;
                s.Reply("$013", "!01+00.000+10.000").Reply("$015", "!01+0.0000+10.000");
                Assert.Equal(0, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
                Assert.Equal("246+00.000+10.00021F", s.Stored(12, "7014_SOURCE_LINEAR_MAP"));
                Assert.Equal("247+0.0000+10.00021F", s.Stored(12, "7014_TARGET_LINEAR_MAP"));
                Assert.Equal(new[] { "@016", "@017", "$013", "$015" }, s.Received);
            }
        }

        [Fact]
        public void LinearMapModbusUsesFourRegistersFromA0h()
        {
            // Modbus writes the four values with function 10h from register A0h, four registers
            // and eight bytes; reading returns each register as a signed value, so FFF6h gives
            // -10.
            using (var s = Stand.Modbus("M-7017", 1))
            {
                float sl = 0, sh = 0, tl = 0, th = 0;
                Assert.Equal(0, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, 0f, 10f, 0f, 100f));
                Assert.StartsWith("01 10 00 A0 00 04 08", s.Received[0]);
                s.Device.Registers[0xA0] = 0xFFF6;
                s.Device.Registers[0xA1] = 10;
                s.Device.Registers[0xA2] = 0;
                s.Device.Registers[0xA3] = 1000;
                Assert.Equal(0, AIProtocol.GetLinearMapConfig(s.io, ref s.p, 0, ref sl, ref sh, ref tl, ref th));
                Assert.Equal(new[] { -10f, 10f, 0f, 1000f }, new[] { sl, sh, tl, th });
                Assert.Equal("01 03 00 A0 00 04", s.Received[1]);
            }
        }

        // ---- modules and protocols a call does not serve ----

        [Fact]
        public void SettersWithOnlyAStandaloneCommandSendNothingForARemoteSlotModule()
        {
            // On a remote slot module these setters return 0 and send nothing.
            using (var s = new Stand("87017"))
            {
                s.io.module.moduleType = 0;
                s.io.module.remote8K = true;
                s.io.slotLocate = 1;
                Assert.Equal(0, AIProtocol.Set7016ChannelSelect(s.io, ref s.p, 1));
                Assert.Equal(0, AIProtocol.SetLEDMode(s.io, ref s.p, 1, 0));
                Assert.Equal(0, AIProtocol.SetLinearModeStatus(s.io, ref s.p, 1));
                Assert.Equal(0, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, 0f, 10f, 0f, 100f));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void CallsWithoutABranchForTheProtocolSendNothing()
        {
            // Here the listed setters return 13 or ErrorCode.UnknowFormat without sending; with
            // useProtocol set to 1 the bridge and excitation calls also return 13.
            using (var s = Stand.Modbus("M-7018Z", 2))
            {
                short b = 0;
                Assert.Equal(13, AIProtocol.SetTemperatureOffset(s.io, ref s.p, 0, 1));
                Assert.Equal(13, AIProtocol.SetAI_DOOutput(s.io, ref s.p, 0, 1));
                Assert.Equal(13, AIProtocol.SetLinearMapConfig(s.io, ref s.p, 8, 0, 0f, 10f, 0f, 100f));
                Assert.Equal(13, AIProtocol.SetLEDMode(s.io, ref s.p, 1, 0));
                Assert.Equal((short)ErrorCode.UnknowFormat, AIProtocol.SetCJCStatus(s.io, ref s.p, 1));
                Assert.Equal((short)ErrorCode.UnknowFormat, AIProtocol.Set17ZSingleEnded(s.io, ref s.p, 1));
                s.io.useProtocol = 1;
                Assert.Equal(13, AIProtocol.GetAI_Bridge(s.io, ref s.p, ref b));
                Assert.Equal(13, AIProtocol.SetAI_Bridge(s.io, ref s.p, 1));
                Assert.Equal(13, AIProtocol.Set16_ExcitationAO(s.io, ref s.p, 2.5f));
                Assert.Empty(s.Received);
            }
        }
    }
}
