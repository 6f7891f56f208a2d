/*
 * Exercises the CFProtocol counter/frequency calls against a Stand fixture set up as a 7080 module
 * with two counter channels and two digital outputs. In the DCON tests the Stand answers scripted
 * replies and records each command string it receives. In the Modbus tests it records each request
 * frame as hex bytes and holds a fake device whose Registers and Coils arrays the test fills in
 * beforehand or reads afterwards. In the offline and slot tests, calls read and edit named slot
 * entries that Stored returns. Each test checks the values returned, the exact traffic in
 * Received, and any changed entries.
 */
using System;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    /// <summary>
    /// Tests are grouped into reading live values, counter and signal settings, alarms and outputs,
    /// and the error and table-driven branches; the traffic checks also pin the order of the calls.
    /// </summary>
    public class CFTests
    {
        // an I-7080-style counter/frequency module: 2 counters, 2 alarm DOs
        static Stand Dcon(params string[] replies)
        {
            // Each Stand built here starts in DCON; the Modbus helper below is the separate route
            // into Modbus.
            var s = new Stand("7080");
            // The channel counts are set explicitly because the calls take channel numbers 0 and 1
            // and two-bit DO and alarm arrays.
            s.io.module.cfCh = 2;
            s.io.module.doCh = 2;
            // The arguments alternate command then reply, so an even count is required; with an
            // odd count, replies[i + 1] throws IndexOutOfRangeException.
            for (int i = 0; i < replies.Length; i += 2) s.Reply(replies[i], replies[i + 1]);
            return s;
        }

        /// <summary>
        /// The protocol number goes straight to Stand.Modbus. The counter reads pass with 2, but
        /// the settings calls return 13 under 2, so the settings tests use the default of 1.
        /// </summary>
        static Stand Modbus(short protocol = 1)
        {
            var s = Stand.Modbus("7080", protocol);
            s.io.module.cfCh = 2;
            s.io.module.doCh = 2;
            return s;
        }

        /// <summary>
        /// Every CFProtocol call returns a short status where 0 means success; the tests also
        /// expect 12, 13 and 15 on the error paths.
        /// </summary>
        static void Ok(short rc) { Assert.Equal(0, rc); }

        // ---- read counters and frequency ----

        [Fact]
        public void CountersAndFrequencyAreReadInDCON()
        {
            // The fourth argument of GetCounter_Freq_CF never shows up in the command: "#010" and
            // "#011" differ only in the channel digit. ">0000ABCD" is read as hex, and the
            // 11-digit ">00000012345" gives decimal 12345.
            using (var s = Dcon("#010", ">0000ABCD", "#011", ">00000012345", "#012", ">+1000.50",
                "$01Z0", ">0000FF00", "$01Z1", ">FFFFFFFE", "$0171", "!011", "@01DI", "!010305"))
            {
                int cf = 0, enc = 0, sync = 0;
                float freq = 0;
                short ovf = 0;
                uint xor = 0, lpf = 0;
                byte[] xorBits = new byte[2], lpfBits = new byte[2];
                // The counter read for channel 0 sends "#010", and the 8 hex digits after '>' give
                // 0xABCD.
                Ok(CFProtocol.GetCounter_Freq_CF(s.io, ref s.p, 0, 1, ref cf));
                Assert.Equal(0xABCD, cf);
                Ok(CFProtocol.GetCounter_Freq_CF(s.io, ref s.p, 1, 0, ref cf));
                Assert.Equal(12345, cf);                       // the 11-digit decimal form
                // FloatFreq_CF on channel 2 sends the same "#01" plus channel form as the counter
                // read, and ">+1000.50" is parsed as a signed decimal.
                Ok(CFProtocol.FloatFreq_CF(s.io, ref s.p, 2, ref freq));
                Assert.Equal(1000.5f, freq);
                Ok(CFProtocol.GetSynEncoderData_CF(s.io, ref s.p, 0, ref enc));
                Assert.Equal(0xFF00, enc);
                // ">FFFFFFFE" is taken as a 32-bit pattern, so the int result is -2 rather than a
                // large positive value.
                Ok(CFProtocol.GetSync_Encode(s.io, ref s.p, 1, ref sync));
                Assert.Equal(-2, sync);
                Ok(CFProtocol.Get_CF_Overflow(s.io, ref s.p, 1, 1, ref ovf));
                Assert.Equal(1, ovf);
                // The "@01DI" reply "!010305" gives xor 3 and lpf 5. Each bit array gets the low
                // bits of its value: 3 = 0b11 gives {1,1}, and 5 = 0b101 gives {1,0}.
                Ok(CFProtocol.ReadDI_XOR_LPF(s.io, ref s.p, ref xor, ref lpf, xorBits, lpfBits));
                Assert.Equal(new uint[] { 3, 5 }, new[] { xor, lpf });
                Assert.Equal(new byte[] { 1, 1 }, xorBits);
                Assert.Equal(new byte[] { 1, 0 }, lpfBits);
                // Seven commands go out for the seven calls, so each read makes exactly one
                // request.
                Assert.Equal(new[] { "#010", "#011", "#012", "$01Z0", "$01Z1", "$0171", "@01DI" }, s.Received);
            }
        }

        [Fact]
        public void SlotModuleCommandsCarryTheSlot()
        {
            // With moduleType 0 and slotLocate 3, "S3" is placed right after the "01" address in
            // every command, for example "#010" becomes "#01S3C0".
            using (var s = Dcon("#01S3C0", ">0000000A", "$01S3W", "!0100042", "$01S3C1Z", "!011",
                "~01S3F1", "!01", "~01S3F", "!011", "$01S3XR", "!01"))
            {
                s.io.module.moduleType = 0;
                s.io.slotLocate = 3;
                int cf = 0;
                ushort writes = 0;
                short index = 0, en = 0;
                Ok(CFProtocol.GetCounter_Freq_CF(s.io, ref s.p, 0, 1, ref cf));
                Assert.Equal(10, cf);
                // GetWriteCnt reads the "!0100042" reply as decimal, so the result is 42 and not
                // 0x42.
                Ok(CFProtocol.GetWriteCnt(s.io, ref s.p, ref writes));
                Assert.Equal(42, writes);
                Ok(CFProtocol.Get93ZIndex(s.io, ref s.p, 1, ref index));
                Assert.Equal(1, index);
                // Set_FloatFreq and Get_FloatFreq use the "~" prefix, so here a set and its get
                // are different command strings.
                Ok(CFProtocol.Set_FloatFreq(s.io, ref s.p, 1));
                Ok(CFProtocol.Get_FloatFreq(s.io, ref s.p, ref en));
                Assert.Equal(1, en);
                Ok(CFProtocol.RecoverDefault_CF(s.io, ref s.p));
                // RecoverDefault_CF waits for the plain "!01" acknowledgement and sends one
                // command.
                Assert.Equal(new[] { "#01S3C0", "$01S3W", "$01S3C1Z", "~01S3F1", "~01S3F", "$01S3XR" }, s.Received);
            }
        }

        [Fact]
        public void SlotModuleFreqTimeoutAndFreqModeCarryFTAndFH()
        {
            // The FT and FH commands keep their own "$" and "@" prefixes; the slot only inserts
            // "S3" after the address.
            using (var s = Dcon("$01S3FT05", "!01", "@01S3FH", "!0103"))
            {
                s.io.module.moduleType = 0;
                s.io.slotLocate = 3;
                short freqMode = 0;
                Ok(CFProtocol.SetFreqTimeout_CF(s.io, ref s.p, 5));
                Ok(CFProtocol.GetFreqMode_CF(s.io, ref s.p, ref freqMode));
                Assert.Equal(3, freqMode);
                Assert.Equal(new[] { "$01S3FT05", "@01S3FH" }, s.Received);
            }
        }

        [Fact]
        public void SyncEncoderOfAn87ModuleSendsNothingAndIsNoReply()
        {
            using (var s = Dcon())
            {
                // With an ID starting "87", GetSync_Encode returns 15 before sending anything and
                // leaves the ref argument unchanged, so sync keeps its starting value of 5.
                s.io.module.ID = "87084";
                int sync = 5;
                Assert.Equal(15, CFProtocol.GetSync_Encode(s.io, ref s.p, 1, ref sync));
                Assert.Equal(5, sync);
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void CountersAndFrequencyAreReadInModbusAtTheFallbackAddresses()
        {
            using (var s = Modbus(2))
            {
                // A float is stored across two registers with the low word first: registers 0 and
                // 1 hold 0x2000 and 0x447A, which form the IEEE-754 pattern 0x447A2000, equal to
                // 1000.5f.
                s.Device.Registers[0] = 0x2000; s.Device.Registers[1] = 0x447A;     // 1000.5f, low word first
                // Each channel uses two registers starting at twice its channel number. Channel 1
                // therefore reads registers 2 and 3 and builds 0x12345678 from low word 0x5678 and
                // high word 0x1234.
                s.Device.Registers[2] = 0x5678; s.Device.Registers[3] = 0x1234;
                // 0xFFFE and 0xFFFF combine to 0xFFFFFFFE, which the int result turns into -2.
                s.Device.Registers[4] = 0xFFFE; s.Device.Registers[5] = 0xFFFF;
                // The overflow flag of channel 1 is read from coil 0x41, XOR from coil 0x20 and
                // LPF from coil 0x28; setting all three makes each result 1.
                s.Device.Coils[0x41] = s.Device.Coils[0x20] = s.Device.Coils[0x28] = true;
                int cf = 0, enc = 0;
                float freq = 0;
                short ovf = 0;
                uint xor = 0, lpf = 0;
                Ok(CFProtocol.FloatFreq_CF(s.io, ref s.p, 0, ref freq));
                Assert.Equal(1000.5f, freq);
                Ok(CFProtocol.GetCounter_Freq_CF(s.io, ref s.p, 1, 1, ref cf));
                Assert.Equal(0x12345678, cf);
                Ok(CFProtocol.GetSynEncoderData_CF(s.io, ref s.p, 2, ref enc));
                Assert.Equal(-2, enc);
                Ok(CFProtocol.Get_CF_Overflow(s.io, ref s.p, 1, 1, ref ovf));
                Assert.Equal(1, ovf);
                Ok(CFProtocol.ReadDI_XOR_LPF(s.io, ref s.p, ref xor, ref lpf, new byte[2], new byte[2]));
                Assert.Equal(new uint[] { 1, 1 }, new[] { xor, lpf });
                // Value reads use function 03 with a count of 2 at address 2 × channel. The
                // overflow, XOR and LPF reads use function 01 for one coil each, so ReadDI_XOR_LPF
                // sends two frames.
                Assert.Equal(new[] { "01 03 00 00 00 02", "01 03 00 02 00 02", "01 03 00 04 00 02", "01 01 00 41 00 01",
                    "01 01 00 20 00 01", "01 01 00 28 00 01" }, s.Received);
            }
        }

        [Fact]
        public void ReadsOfflineSendNothing()
        {
            // Slot(1) with no entries is enough here, because offline reads send nothing and, as
            // checked below, do not need an entry to succeed.
            using (var s = Dcon().Slot(1))
            {
                s.io.isOffline = true;
                // The outputs start at 5 so the assertion shows that offline reads actively zero
                // them rather than leaving them untouched.
                int cf = 5;
                float freq = 5;
                short ovf = 5;
                uint xor = 5, lpf = 5;
                Ok(CFProtocol.GetCounter_Freq_CF(s.io, ref s.p, 0, 1, ref cf));
                Ok(CFProtocol.FloatFreq_CF(s.io, ref s.p, 0, ref freq));
                Ok(CFProtocol.Get_CF_Overflow(s.io, ref s.p, 0, 1, ref ovf));
                Ok(CFProtocol.ReadDI_XOR_LPF(s.io, ref s.p, ref xor, ref lpf, new byte[2], new byte[2]));
                Assert.Equal(new[] { 0, 0, 0, 0, 0 }, new[] { cf, (int)freq, ovf, (int)xor, (int)lpf });
                Assert.Empty(s.Received);
            }
        }

        // ---- counter settings ----

        [Fact]
        public void CountingSettingsAreWrittenAndReadInDCON()
        {
            // Counter values are sent as 8 hex digits: preset 0x1234 becomes "@01P000001234"
            // (channel 0 then 00001234), and max 1000 becomes "$0131000003E8" (channel 1 then
            // 000003E8).
            using (var s = Dcon("@01P000001234", "!01", "@01G0", "!0100001234", "$0131000003E8", "!01", "$0131", "!01000003E8",
                "~01A1", "!01", "~01A", "!011", "$01X03", "!01", "$01X", "!0103", "@01SC01", "!01", "@01SC", "!0101",
                "@01BB01", "!01", "@01BB", "!0101"))
            {
                uint preset = 0, max = 0;
                short mode = 0, xor = 0, ovf = 0;
                int battery = 0;
                // The preset is written with "@01P" but read back with "@01G", while max counter
                // uses "$013" for both the write and the read.
                Ok(CFProtocol.SetPresetCounterValue_CF(s.io, ref s.p, 0, 0x1234));
                Ok(CFProtocol.GetPresetCounterValue_CF(s.io, ref s.p, 0, ref preset));
                Assert.Equal(0x1234u, preset);
                Ok(CFProtocol.SetMaxCounter_CF(s.io, ref s.p, 1, 1000));
                Ok(CFProtocol.GetMaxCounter_CF(s.io, ref s.p, 1, ref max));
                Assert.Equal(1000u, max);
                Ok(CFProtocol.SetModuleMode_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetModuleMode_CF(s.io, ref s.p, ref mode));
                Assert.Equal(1, mode);
                // XOR, stop-on-overflow and battery backup are each sent as two hex digits, so 3
                // becomes "03" and 1 becomes "01".
                Ok(CFProtocol.SetXOR_CF(s.io, ref s.p, 3));
                Ok(CFProtocol.GetXOR_CF(s.io, ref s.p, ref xor));
                Assert.Equal(3, xor);
                Ok(CFProtocol.SetStopCntOnOvflow_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetStopCntOnOvflow_CF(s.io, ref s.p, ref ovf));
                Assert.Equal(1, ovf);
                Ok(CFProtocol.EnableBatteryBackup_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetBatteryBackup_CF(s.io, ref s.p, ref battery));
                Assert.Equal(1, battery);
                // #** (synchronized sampling) is a broadcast: written once, no reply waited for
                Ok(CFProtocol.SetSync(s.io, ref s.p));
                // SetSync and SetSyncData both send "#**", and no reply is scripted for it.
                Ok(CFProtocol.SetSyncData(s.io, ref s.p));
                Assert.Equal(new[] { "@01P000001234", "@01G0", "$0131000003E8", "$0131", "~01A1", "~01A", "$01X03", "$01X",
                    "@01SC01", "@01SC", "@01BB01", "@01BB", "#**", "#**" }, s.Received);
            }
        }

        [Fact]
        public void SignalSettingsAreWrittenAndReadInDCON()
        {
            // The channel digit sits in different places per command: input mode "$01B1" carries
            // only the value, while trigger level "$011H25" puts channel 1 before 'H'.
            using (var s = Dcon("$01B1", "!01", "$01B", "!011", "$01A2", "!01", "$01A", "!012", "@01FH03", "!01", "@01FH", "!0103",
                "$01D01", "!01", "$01S0", "!0110", "$011H25", "!01", "$011H", "!0125", "$010L00100", "!01", "$010L", "!0100100",
                "$0141", "!01", "$014", "!011", "@01FT05", "!01", "@01FT", "!0105", "$010100200", "!01", "$0101", "!0100200"))
            {
                short signal = 0, gate = 0, freqMode = 0, filter = 0, timeout = 0;
                float trigger = 0;
                uint width = 0;
                int lowPass = 0;
                byte[] encMode = new byte[4], encStatus = new byte[4];
                Ok(CFProtocol.SetInputSignalMode_CF(s.io, ref s.p, 0, 1));
                Ok(CFProtocol.GetInputSignalMode_CF(s.io, ref s.p, 0, ref signal));
                Ok(CFProtocol.SetGateMode_CF(s.io, ref s.p, 2));
                Ok(CFProtocol.GetGateMode_CF(s.io, ref s.p, ref gate));
                Ok(CFProtocol.SetFreqMode_CF(s.io, ref s.p, 3));
                Ok(CFProtocol.GetFreqMode_CF(s.io, ref s.p, ref freqMode));
                Assert.Equal(new short[] { 1, 2, 3 }, new[] { signal, gate, freqMode });
                // Encoder mode is written with "$01D" and read with "$01S0". The "!0110" reply
                // fills encMode so that only channel 0 holds 1.
                Ok(CFProtocol.SetEncoderMode_CF(s.io, ref s.p, 0, 1));
                Ok(CFProtocol.GetEncoderMode_CF(s.io, ref s.p, 0, encMode, encStatus));
                Assert.Equal(new byte[] { 1, 0, 0, 0 }, encMode);
                // Trigger volts go over the wire times ten in two digits: 2.5 is sent as "25", and
                // the reply "!0125" is divided back to 2.5.
                Ok(CFProtocol.SetTriggerLevelVolt_CF(s.io, ref s.p, 1, 2.5f));
                Ok(CFProtocol.GetTriggerLevelVolt_CF(s.io, ref s.p, 1, ref trigger));
                Assert.Equal(2.5f, trigger);
                // The minimum signal width is sent as five decimal digits, so 100 becomes "00100".
                // The low-pass time further down uses the same five-digit form, so 200 becomes
                // "00200".
                Ok(CFProtocol.SetMinSignalWidth_CF(s.io, ref s.p, 0, 100));
                Ok(CFProtocol.GetMinSignalWidth_CF(s.io, ref s.p, 0, ref width));
                Assert.Equal(100u, width);
                Ok(CFProtocol.SetFilterStatus_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetFilterStatus_CF(s.io, ref s.p, ref filter));
                Ok(CFProtocol.SetFreqTimeout_CF(s.io, ref s.p, 5));
                Ok(CFProtocol.GetFreqTimeout_CF(s.io, ref s.p, ref timeout));
                Assert.Equal(new short[] { 1, 5 }, new[] { filter, timeout });
                Ok(CFProtocol.SetLowPassFilter_CF(s.io, ref s.p, 1, 200));
                Ok(CFProtocol.GetLowPassFilter_CF(s.io, ref s.p, 1, ref lowPass));
                Assert.Equal(200, lowPass);
                Assert.Equal(new[] { "$01B1", "$01B", "$01A2", "$01A", "@01FH03", "@01FH", "$01D01", "$01S0", "$011H25", "$011H",
                    "$010L00100", "$010L", "$0141", "$014", "@01FT05", "@01FT", "$010100200", "$0101" }, s.Received);
            }
        }

        [Fact]
        public void CounterSettingsGoToTheFallbackAddressesInModbus()
        {
            using (var s = Modbus())
            {
                uint preset = 0, max = 0;
                short mode = 0, xor = 0, ovf = 0, signal = 0, gate = 0, freqMode = 0, filter = 0, gateTime = 0, timeout = 0;
                int battery = 0, lowPass = 0;
                float trigger = 0;
                uint width = 0;
                // Long values go to two registers with function 0x10, low word first: 0x00012345
                // is split into 0x2345 and 0x0001 at 0x62 and 0x63, which is the channel 1 preset
                // address.
                Ok(CFProtocol.SetPresetCounterValue_CF(s.io, ref s.p, 1, 0x00012345));   // a long over two registers
                // The fake device keeps what was written, so the next get reads the same pair back
                // through function 03.
                Assert.Equal(new ushort[] { 0x2345, 0x0001 }, new[] { s.Device.Registers[0x62], s.Device.Registers[0x63] });
                Ok(CFProtocol.GetPresetCounterValue_CF(s.io, ref s.p, 1, ref preset));
                // 100000 is 0x000186A0, so the channel 0 max frame carries the bytes 86 A0 00 01
                // at register 0x40.
                Ok(CFProtocol.SetMaxCounter_CF(s.io, ref s.p, 0, 100000));
                Ok(CFProtocol.GetMaxCounter_CF(s.io, ref s.p, 0, ref max));
                Assert.Equal(new uint[] { 0x12345, 100000 }, new[] { preset, max });
                // Single-bit settings such as module mode write one coil with function 05 (FF 00
                // means on) and read it back with function 01.
                Ok(CFProtocol.SetModuleMode_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetModuleMode_CF(s.io, ref s.p, ref mode));
                // Multi-bit settings write two coils with function 0F and one data byte: XOR 3
                // sends byte 03 to coils 0x3A0 and 0x3A1.
                Ok(CFProtocol.SetXOR_CF(s.io, ref s.p, 3));
                Ok(CFProtocol.GetXOR_CF(s.io, ref s.p, ref xor));
                Ok(CFProtocol.SetStopCntOnOvflow_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetStopCntOnOvflow_CF(s.io, ref s.p, ref ovf));
                Ok(CFProtocol.EnableBatteryBackup_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetBatteryBackup_CF(s.io, ref s.p, ref battery));
                // The input signal mode is read back with function 02 from 0x80, while the other
                // settings are read with function 01.
                Ok(CFProtocol.SetInputSignalMode_CF(s.io, ref s.p, 0, 1));
                Ok(CFProtocol.GetInputSignalMode_CF(s.io, ref s.p, 0, ref signal));
                Ok(CFProtocol.SetGateMode_CF(s.io, ref s.p, 2));
                Ok(CFProtocol.GetGateMode_CF(s.io, ref s.p, ref gate));
                Ok(CFProtocol.SetFreqMode_CF(s.io, ref s.p, 2));
                Ok(CFProtocol.GetFreqMode_CF(s.io, ref s.p, ref freqMode));
                Ok(CFProtocol.SetFilterStatus_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetFilterStatus_CF(s.io, ref s.p, ref filter));
                Ok(CFProtocol.SetFreqGateTime_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetFreqGateTime_CF(s.io, ref s.p, ref gateTime));
                // Each value matches what was written, including battery read into an int and cast
                // to short for the comparison.
                Assert.Equal(new short[] { 1, 3, 1, 1, 1, 2, 2, 1 }, new[] { mode, xor, ovf, (short)battery, signal, gate, freqMode, filter });
                Assert.Equal(1, gateTime);
                // Register settings use function 06 with one register each: trigger 1.5 V is
                // stored as 15 (0x000F), width 300 as 0x012C, timeout 30 as 0x001E and low-pass
                // 500 as 0x01F4.
                Ok(CFProtocol.SetTriggerLevelVolt_CF(s.io, ref s.p, 1, 1.5f));
                Ok(CFProtocol.GetTriggerLevelVolt_CF(s.io, ref s.p, 1, ref trigger));
                Assert.Equal(1.5f, trigger);
                Ok(CFProtocol.SetMinSignalWidth_CF(s.io, ref s.p, 1, 300));
                Ok(CFProtocol.GetMinSignalWidth_CF(s.io, ref s.p, 1, ref width));
                Ok(CFProtocol.SetFreqTimeout_CF(s.io, ref s.p, 30));
                Ok(CFProtocol.GetFreqTimeout_CF(s.io, ref s.p, ref timeout));
                Ok(CFProtocol.SetLowPassFilter_CF(s.io, ref s.p, 5, 500));
                Ok(CFProtocol.GetLowPassFilter_CF(s.io, ref s.p, 5, ref lowPass));
                Assert.Equal(new[] { 300, 30, 500 }, new[] { (int)width, timeout, lowPass });
                Assert.Equal(new[] {
                    "01 10 00 62 00 02 04 23 45 00 01", "01 03 00 62 00 02", "01 10 00 40 00 02 04 86 A0 00 01", "01 03 00 40 00 02",
                    "01 05 00 8B FF 00", "01 01 00 8B 00 01", "01 0F 03 A0 00 02 01 03", "01 01 03 A0 00 02",
                    "01 0F 03 60 00 02 01 01", "01 01 03 60 00 02", "01 0F 03 00 00 02 01 01", "01 01 03 00 00 02",
                    "01 0F 00 80 00 02 01 03", "01 02 00 80 00 02", "01 0F 00 82 00 02 01 02", "01 01 00 82 00 02",
                    "01 0F 03 40 00 02 01 02", "01 01 03 40 00 02", "01 05 00 8A FF 00", "01 01 00 8A 00 01",
                    "01 05 00 8D FF 00", "01 01 00 8D 00 01", "01 06 00 A3 00 0F", "01 03 00 A3 00 01",
                    "01 06 00 A1 01 2C", "01 03 00 A1 00 01", "01 06 00 A0 00 1E", "01 03 00 A0 00 01",
                    "01 06 00 A3 01 F4", "01 03 00 A3 00 01" }, s.Received);
            }
        }

        [Fact]
        public void CounterSettingsOfflineEditTheSlotEntries()
        {
            // Each slot entry is NAME=stored text. Offline writes replace the value digits in
            // place and keep the leading command text and the trailing "21F".
            using (var s = Dcon().Slot(1, "CH0_PRESET_COUNTER=40P00000000021F", "CH1_MAX_COUNTER=2431FFFFFFFF21F", "CF_ALARM_MODE=7EA021F",
                "INPUT_MODE=24B021F", "GATE_MODE=24A021F", "MODULE_FREQMODE=40FH0021F", "HIGH_TRIGGER_LEVEL=241H5021F",
                "LOW_LEVEL_MIN_WIDTH=240L0000121F", "FILTER_STATUS=244021F", "MODULE_FREQTIMEOUT=40FT0021F", "MODULE_XOR=24X0021F",
                "MODULE_STOPONOVERFLOW=40SC0021F", "CH1_LOWPASS_FILTERTIME=24010000121F", "BATTERY_BACKUP_STATUS=40BB0021F",
                "CH0_ENCODER_MODE=24D0021F"))
            {
                s.io.isOffline = true;
                uint preset = 0, max = 0, width = 0;
                short mode = 0, signal = 0, gate = 0, freqMode = 0, filter = 0, timeout = 0, xor = 0, ovf = 0;
                int lowPass = 0, battery = 0;
                float trigger = 0;
                byte[] encMode = new byte[4], encStatus = new byte[4];
                // The preset 0x1234 goes into the 8 hex digits after "40P", which turns
                // "40P00000000021F" into "40P00000123421F".
                Ok(CFProtocol.SetPresetCounterValue_CF(s.io, ref s.p, 0, 0x1234));
                Ok(CFProtocol.SetMaxCounter_CF(s.io, ref s.p, 1, 1000));
                Ok(CFProtocol.SetModuleMode_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.SetInputSignalMode_CF(s.io, ref s.p, 0, 2));
                Ok(CFProtocol.SetGateMode_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.SetFreqMode_CF(s.io, ref s.p, 3));
                Ok(CFProtocol.SetTriggerLevelVolt_CF(s.io, ref s.p, 1, 2.5f));
                // The width 250 is written in decimal, so the entry gets "00250" and not 0xFA.
                Ok(CFProtocol.SetMinSignalWidth_CF(s.io, ref s.p, 0, 250));
                Ok(CFProtocol.SetFilterStatus_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.SetFreqTimeout_CF(s.io, ref s.p, 5));
                Ok(CFProtocol.SetXOR_CF(s.io, ref s.p, 3));
                Ok(CFProtocol.SetStopCntOnOvflow_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.SetLowPassFilter_CF(s.io, ref s.p, 1, 200));
                Ok(CFProtocol.EnableBatteryBackup_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.SetEncoderMode_CF(s.io, ref s.p, 0, 1));
                // Only four entries are checked as text here; the rest are checked through the
                // reads that follow.
                Assert.Equal("40P00000123421F", s.Stored(1, "CH0_PRESET_COUNTER"));
                Assert.Equal("2431000003E821F", s.Stored(1, "CH1_MAX_COUNTER"));
                Assert.Equal("24010020021F", s.Stored(1, "CH1_LOWPASS_FILTERTIME"));
                Assert.Equal("240L0025021F", s.Stored(1, "LOW_LEVEL_MIN_WIDTH"));
                // Offline gets parse the same edited entries, so every value written above comes
                // back unchanged.
                Ok(CFProtocol.GetPresetCounterValue_CF(s.io, ref s.p, 0, ref preset));
                Ok(CFProtocol.GetMaxCounter_CF(s.io, ref s.p, 1, ref max));
                Ok(CFProtocol.GetMinSignalWidth_CF(s.io, ref s.p, 0, ref width));
                Assert.Equal(new uint[] { 0x1234, 1000, 250 }, new[] { preset, max, width });
                Ok(CFProtocol.GetModuleMode_CF(s.io, ref s.p, ref mode));
                Ok(CFProtocol.GetInputSignalMode_CF(s.io, ref s.p, 0, ref signal));
                Ok(CFProtocol.GetGateMode_CF(s.io, ref s.p, ref gate));
                Ok(CFProtocol.GetFreqMode_CF(s.io, ref s.p, ref freqMode));
                Ok(CFProtocol.GetFilterStatus_CF(s.io, ref s.p, ref filter));
                Ok(CFProtocol.GetFreqTimeout_CF(s.io, ref s.p, ref timeout));
                Ok(CFProtocol.GetXOR_CF(s.io, ref s.p, ref xor));
                Ok(CFProtocol.GetStopCntOnOvflow_CF(s.io, ref s.p, ref ovf));
                Assert.Equal(new short[] { 1, 2, 1, 3, 1, 5, 3, 1 }, new[] { mode, signal, gate, freqMode, filter, timeout, xor, ovf });
                Ok(CFProtocol.GetTriggerLevelVolt_CF(s.io, ref s.p, 1, ref trigger));
                Ok(CFProtocol.GetLowPassFilter_CF(s.io, ref s.p, 1, ref lowPass));
                Ok(CFProtocol.GetBatteryBackup_CF(s.io, ref s.p, ref battery));
                // The low-pass time and battery backup are ints, so they are compared as floats
                // alongside the trigger level.
                Assert.Equal(new[] { 2.5f, 200f, 1f }, new[] { trigger, lowPass, battery });
                Ok(CFProtocol.GetEncoderMode_CF(s.io, ref s.p, 0, encMode, encStatus));
                Assert.Equal(new byte[] { 1, 0, 0, 0 }, encMode);
                // No CH0_MAX_COUNTER entry was given, so both the get and the set for channel 0
                // return 15, and no command is sent in place of the missing entry.
                Assert.Equal(15, CFProtocol.GetMaxCounter_CF(s.io, ref s.p, 0, ref max));       // no CH0_MAX_COUNTER entry
                Assert.Equal(15, CFProtocol.SetMaxCounter_CF(s.io, ref s.p, 0, 1));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void SlotModuleOnlineUpdatesItsEntriesFromTheReply()
        {
            // When online, a slot module sends the command and also copies the reply into its
            // entry. The "!0100250" reply turns "240L0000121F" into "240L0025021F".
            using (var s = Dcon("$010L", "!0100250", "$0101", "!0100200", "$0131", "!01000003E8", "$011H30", "!01")
                .Slot(1, "LOW_LEVEL_MIN_WIDTH=240L0000121F", "CH1_LOWPASS_FILTERTIME=24010000121F",
                    "CH1_MAX_COUNTER=2431FFFFFFFF21F", "HIGH_TRIGGER_LEVEL=241H5021F"))
            {
                uint width = 0, max = 0;
                int lowPass = 0;
                Ok(CFProtocol.GetMinSignalWidth_CF(s.io, ref s.p, 0, ref width));
                Ok(CFProtocol.GetLowPassFilter_CF(s.io, ref s.p, 1, ref lowPass));
                Ok(CFProtocol.GetMaxCounter_CF(s.io, ref s.p, 1, ref max));
                // A set also updates the entry: 3.0 V is sent as "$011H30" and stored as
                // "241H3021F", using the same times-ten digits.
                Ok(CFProtocol.SetTriggerLevelVolt_CF(s.io, ref s.p, 1, 3.0f));
                Assert.Equal(new[] { "$010L", "$0101", "$0131", "$011H30" }, s.Received);
                Assert.Equal("240L0025021F", s.Stored(1, "LOW_LEVEL_MIN_WIDTH"));
                Assert.Equal("24010020021F", s.Stored(1, "CH1_LOWPASS_FILTERTIME"));
                Assert.Equal("2431000003E821F", s.Stored(1, "CH1_MAX_COUNTER"));
                Assert.Equal("241H3021F", s.Stored(1, "HIGH_TRIGGER_LEVEL"));
                // After switching to offline, the low-pass read must come from the entry that the
                // online reply refreshed, so 200 shows that the copy happened.
                s.io.isOffline = true;
                lowPass = 0;
                Ok(CFProtocol.GetLowPassFilter_CF(s.io, ref s.p, 1, ref lowPass));
                Assert.Equal(200, lowPass);
            }
        }

        // ---- counter alarms and outputs ----

        [Fact]
        public void AlarmsAndOutputsInDCON()
        {
            // The channel selects the command letters rather than adding a digit: channel 0 uses
            // PA to write and RP to read, and channel 1 uses SA to write and RA to read.
            using (var s = Dcon("@01PA000003E8", "!01", "@01SA000007D0", "!01", "@01RP", "!01000003E8", "@01RA", "!01000007D0",
                "@01DA0", "!01", "@01EA1", "!01", "@01EAM", "!01", "@01DI", "!01203", "@01DO02", "!01", "@01CA", "!01",
                "$0161", "!01", "$01501", "!01", "$0150", "!011", "$0181", "!01", "$018", "!011", "$0191A", "!01", "$019", "!011A"))
            {
                uint lo = 0, hi = 0;
                short status = 0, counting = 0, led = 0, ledData = 0;
                byte[] doBits = new byte[2];
                Ok(CFProtocol.SetAlarmHiLimit_CF(s.io, ref s.p, 0, 1000));
                Ok(CFProtocol.SetAlarmHiLimit_CF(s.io, ref s.p, 1, 2000));
                Ok(CFProtocol.GetAlarmHiLimit_CF(s.io, ref s.p, 0, ref lo));
                Ok(CFProtocol.GetAlarmHiLimit_CF(s.io, ref s.p, 1, ref hi));
                Assert.Equal(new uint[] { 1000, 2000 }, new[] { lo, hi });
                // In mode 0 the value is split into two bits: 2 = 0b10 sends "@01DA0" for alarm 0
                // and "@01EA1" for alarm 1.
                Ok(CFProtocol.SetAlarmStatus_CF(s.io, ref s.p, 0, 2));      // mode 0: alarm 0 off, alarm 1 on
                // Mode 1 ignores the value and sends the single command "@01EAM".
                Ok(CFProtocol.SetAlarmStatus_CF(s.io, ref s.p, 1, 77));     // mode 1: momentary
                // The "!01203" reply from "@01DI" gives a status of 2 and DO byte 03, which
                // becomes doBits {1,1}.
                Ok(CFProtocol.GetOutputAlarmState_CF(s.io, ref s.p, 0, ref status, doBits));
                Assert.Equal(2, status);
                Assert.Equal(new byte[] { 1, 1 }, doBits);
                Ok(CFProtocol.SetDOOutput_CF(s.io, ref s.p, 2));
                Ok(CFProtocol.ClearAlarmLatch_CF(s.io, ref s.p));
                Ok(CFProtocol.ClearCounter_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.SetCounterStatus_CF(s.io, ref s.p, 0, 1));
                Ok(CFProtocol.GetCounterStatus_CF(s.io, ref s.p, 0, ref counting));
                Ok(CFProtocol.SetLEDMode_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetLEDMode_CF(s.io, ref s.p, ref led));
                // The LED data is a hex string passed through unchanged in "$0191A", and the
                // "!011A" reply is read back as 0x1A.
                Ok(CFProtocol.SetLEDData_CF(s.io, ref s.p, "1A"));
                Ok(CFProtocol.GetLEDData_CF(s.io, ref s.p, ref ledData));
                Assert.Equal(new short[] { 1, 1, 0x1A }, new[] { counting, led, ledData });
                Assert.Equal(new[] { "@01PA000003E8", "@01SA000007D0", "@01RP", "@01RA", "@01DA0", "@01EA1", "@01EAM", "@01DI",
                    "@01DO02", "@01CA", "$0161", "$01501", "$0150", "$0181", "$018", "$0191A", "$019" }, s.Received);
            }
        }

        [Fact]
        public void AlarmsAndOutputsGoToTheFallbackAddressesInModbus()
        {
            using (var s = Modbus())
            {
                uint limit = 0;
                short status = 0, counting = 0, led = 0, ledData = 0;
                byte[] doBits = new byte[2];
                // The channel 1 alarm limit is written low word first to registers 0x82 and 0x83,
                // which is why the frame carries 00 03 and then 00 02.
                Ok(CFProtocol.SetAlarmHiLimit_CF(s.io, ref s.p, 1, 0x00020003));
                Ok(CFProtocol.GetAlarmHiLimit_CF(s.io, ref s.p, 1, ref limit));
                Assert.Equal(0x00020003u, limit);
                // DO value 2 is written to coils 0 and 1 as byte 02, and alarm status 3 is written
                // to coils 0x88 and 0x89 as byte 03.
                Ok(CFProtocol.SetDOOutput_CF(s.io, ref s.p, 2));
                Ok(CFProtocol.SetAlarmStatus_CF(s.io, ref s.p, 0, 3));
                // The state read uses the two coils at 0 for doBits, so 2 gives {0,1}, and the two
                // alarm coils at 0x88 for the status.
                Ok(CFProtocol.GetOutputAlarmState_CF(s.io, ref s.p, 1, ref status, doBits));
                Assert.Equal(2, status);                      // both alarm coils on: latched, in mode 1
                Assert.Equal(new byte[] { 0, 1 }, doBits);
                // The latch clear, counter clear and counter status set each write a single coil:
                // 0x8C, 0x85 and 0x87 for channel 1.
                Ok(CFProtocol.ClearAlarmLatch_CF(s.io, ref s.p));
                Ok(CFProtocol.ClearCounter_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.SetCounterStatus_CF(s.io, ref s.p, 1, 1));
                Ok(CFProtocol.GetCounterStatus_CF(s.io, ref s.p, 1, ref counting));
                Ok(CFProtocol.SetLEDMode_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.GetLEDMode_CF(s.io, ref s.p, ref led));
                Assert.Equal(new short[] { 1, 1 }, new[] { counting, led });
                // LED data has no Modbus form, so both calls return 13 and add no frame to
                // Received.
                Assert.Equal(13, CFProtocol.SetLEDData_CF(s.io, ref s.p, "1A"));
                Assert.Equal(13, CFProtocol.GetLEDData_CF(s.io, ref s.p, ref ledData));
                Assert.Equal(new[] { "01 10 00 82 00 02 04 00 03 00 02", "01 03 00 82 00 02", "01 0F 00 00 00 02 01 02",
                    "01 0F 00 88 00 02 01 03", "01 01 00 00 00 02", "01 01 00 88 00 02", "01 05 00 8C FF 00", "01 05 00 85 FF 00",
                    "01 05 00 87 FF 00", "01 01 00 87 00 01", "01 05 00 8E FF 00", "01 01 00 8E 00 01" }, s.Received);
            }
        }

        [Fact]
        public void AlarmEntriesOfASlotModule()
        {
            // The reply "!01301" has a status of 3 and DO byte 01, so doBits becomes {1,0}.
            using (var s = Dcon("@01DI", "!01301").Slot(1, "CH1_CF_ALARM_VALUE=40SA0000000021F", "CF_ALARM_MODE=7EA021F",
                "CH0_CF_ALARM_STATUS=40DA021F", "CH1_CF_ALARM_STATUS=40DA121F", "CF_DO_OUTPUT=40DO0021F",
                "CH0_COUNT_STATUS=2450021F", "CH1_COUNTER=246121F", "CF_ALARM_DO_STATUS=40DI0321F"))
            {
                short status = 0, counting = 0;
                uint limit = 0;
                byte[] doBits = new byte[2];
                // online: the reply (both alarms on) rewrites the two alarm entries
                Ok(CFProtocol.GetOutputAlarmState_CF(s.io, ref s.p, 0, ref status, doBits));
                Assert.Equal(3, status);
                Assert.Equal(new byte[] { 1, 0 }, doBits);
                // Both stored alarm entries switch from DA to EA because both alarms are on in the
                // reply, and each keeps its own channel digit.
                Assert.Equal(new[] { "40EA021F", "40EA121F" }, new[] { s.Stored(1, "CH0_CF_ALARM_STATUS"), s.Stored(1, "CH1_CF_ALARM_STATUS") });
                // offline: entries are edited and read back, nothing is sent
                s.io.isOffline = true;
                // 500 is 0x1F4, so the channel 1 alarm value entry becomes "40SA000001F421F".
                Ok(CFProtocol.SetAlarmHiLimit_CF(s.io, ref s.p, 1, 500));
                Ok(CFProtocol.GetAlarmHiLimit_CF(s.io, ref s.p, 1, ref limit));
                Assert.Equal(500u, limit);
                // Status 1 = 0b01 turns alarm 0 on and alarm 1 off, so the CH0 entry stays EA
                // while the CH1 entry changes to DA.
                Ok(CFProtocol.SetAlarmStatus_CF(s.io, ref s.p, 0, 1));
                Ok(CFProtocol.SetDOOutput_CF(s.io, ref s.p, 3));
                Ok(CFProtocol.SetCounterStatus_CF(s.io, ref s.p, 0, 1));
                Ok(CFProtocol.GetCounterStatus_CF(s.io, ref s.p, 0, ref counting));
                Assert.Equal(1, counting);
                // ClearCounter and ClearAlarmLatch return 0 offline, and the five entries checked
                // next hold what the set calls wrote.
                Ok(CFProtocol.ClearCounter_CF(s.io, ref s.p, 1));
                Ok(CFProtocol.ClearAlarmLatch_CF(s.io, ref s.p));
                Assert.Equal(new[] { "40SA000001F421F", "40EA021F", "40DA121F", "40DO0321F", "2450121F" },
                    new[] { s.Stored(1, "CH1_CF_ALARM_VALUE"), s.Stored(1, "CH0_CF_ALARM_STATUS"), s.Stored(1, "CH1_CF_ALARM_STATUS"),
                        s.Stored(1, "CF_DO_OUTPUT"), s.Stored(1, "CH0_COUNT_STATUS") });
                // This offline read gives a status of 0 and doBits {1,1}, and Received below still
                // holds only the one online "@01DI".
                Ok(CFProtocol.GetOutputAlarmState_CF(s.io, ref s.p, 0, ref status, doBits));
                Assert.Equal(0, status);
                Assert.Equal(new byte[] { 1, 1 }, doBits);
                Assert.Equal(new[] { "@01DI" }, s.Received);
            }
        }

        // ---- branches ----

        [Fact]
        public void ModbusTableLinesReplaceTheFallbackAddresses()
        {
            using (var s = Modbus())
            {
                // Each table line reads module,NAME,function,address. A matching line replaces
                // both the fallback address and the read function for that name.
                ModbusTool.ModbusCmdList.AddRange(new[] { "7080,COUNTER_FREQ,4,0x10", "7080,PRESET_COUNTER,3,0x200",
                    "7080,CF_ALARM_DO_STATUS,1,0x300", "7080,COUNTER_ENABLE_STATUS,5,0x400", "7080,CF_DI_XOR,2,0x500" });
                // COUNTER_FREQ at 0x10 with function 04 places channel 1 at 0x11. Registers 0x11 =
                // 2 and 0x12 = 1 combine low word first to 0x10002.
                s.Device.Registers[0x11] = 0x0002; s.Device.Registers[0x12] = 0x0001;
                // The fake device answers the function 02 read of CF_DI_XOR from the same Coils
                // array. Coil 0x501 alone gives xor 2 (0b10), and LPF has no table line, so it
                // still reads the fallback coil 0x28.
                s.Device.Coils[0x300] = s.Device.Coils[0x501] = true;
                int cf = 0;
                uint preset = 0, xor = 0, lpf = 0;
                short status = 0;
                byte[] doBits = new byte[2];
                Ok(CFProtocol.GetCounter_Freq_CF(s.io, ref s.p, 1, 1, ref cf));           // CH1_ takes COUNTER_FREQ + 1
                Assert.Equal(0x10002, cf);
                // PRESET_COUNTER at 0x200 places channel 1 at 0x201, and the write still uses
                // function 0x10, storing 0x00030004 as 00 04 then 00 03.
                Ok(CFProtocol.SetPresetCounterValue_CF(s.io, ref s.p, 1, 0x00030004));
                Ok(CFProtocol.GetPresetCounterValue_CF(s.io, ref s.p, 1, ref preset));
                Assert.Equal(0x00030004u, preset);
                // Only the DO part moves to 0x300; the alarm coils are still read at the fallback
                // 0x88.
                Ok(CFProtocol.GetOutputAlarmState_CF(s.io, ref s.p, 0, ref status, doBits));
                Assert.Equal(new byte[] { 1, 0 }, doBits);
                // COUNTER_ENABLE_STATUS at 0x400 places channel 1 at coil 0x401, written with
                // function 05.
                Ok(CFProtocol.SetCounterStatus_CF(s.io, ref s.p, 1, 1));
                Ok(CFProtocol.ReadDI_XOR_LPF(s.io, ref s.p, ref xor, ref lpf, new byte[2], new byte[2]));
                Assert.Equal(2u, xor);
                Assert.Equal(new[] { "01 04 00 11 00 02", "01 10 02 01 00 02 04 00 04 00 03", "01 03 02 01 00 02",
                    "01 01 03 00 00 02", "01 01 00 88 00 02", "01 05 04 01 FF 00", "01 02 05 00 00 02", "01 01 00 28 00 01" }, s.Received);
            }
        }

        [Fact]
        public void BadRepliesAndUnsupportedProtocolsAreErrors()
        {
            // A reply starting with "?" returns 12, and an empty reply returns 15. The four
            // scripted commands are the only ones that reach the Stand.
            using (var s = Dcon("#010", "?01", "@01G0", "?01", "$01300000000A", "?01", "#011", ""))
            {
                int cf = 0;
                uint preset = 0;
                ushort writes = 0;
                short mode = 0;
                Assert.Equal(12, CFProtocol.GetCounter_Freq_CF(s.io, ref s.p, 0, 1, ref cf));
                Assert.Equal(12, CFProtocol.GetPresetCounterValue_CF(s.io, ref s.p, 0, ref preset));
                Assert.Equal(12, CFProtocol.SetMaxCounter_CF(s.io, ref s.p, 0, 10));
                Assert.Equal(15, CFProtocol.GetCounter_Freq_CF(s.io, ref s.p, 1, 1, ref cf));      // no answer
                // These three calls return 13 before sending anything, so none of them adds to the
                // four commands checked below.
                Assert.Equal(13, CFProtocol.SetFreqGateTime_CF(s.io, ref s.p, 1));                  // Modbus only
                Assert.Equal(13, CFProtocol.GetWriteCnt(s.io, ref s.p, ref writes));               // slot modules only
                s.io.module.moduleType = 0;
                Assert.Equal(13, CFProtocol.SetLEDMode_CF(s.io, ref s.p, 1));                       // not for a slot module
                Assert.Equal(new[] { "#010", "@01G0", "$01300000000A", "#011" }, s.Received);
                // Under protocol 2 the settings calls return 13 at once; under protocol 1 encoder
                // mode and recover default also return 13.
                s.io.useProtocol = 2;                                                             // the settings speak RTU/ASCII only
                Assert.Equal(13, CFProtocol.SetPresetCounterValue_CF(s.io, ref s.p, 0, 1));
                Assert.Equal(13, CFProtocol.GetFreqMode_CF(s.io, ref s.p, ref mode));
                s.io.useProtocol = 1;
                Assert.Equal(13, CFProtocol.SetEncoderMode_CF(s.io, ref s.p, 0, 1));
                Assert.Equal(13, CFProtocol.RecoverDefault_CF(s.io, ref s.p));
                // The length stays at 4, which shows that none of the rejected calls sent
                // anything.
                Assert.Equal(4, s.Received.Length);
            }
        }
    }
}
