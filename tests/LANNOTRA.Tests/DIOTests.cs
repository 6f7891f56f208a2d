/*
 * Exercises the digital I/O calls of DIOProtocol against a scripted module: digital outputs,
 * digital inputs with counters and latches, watchdog settings, dimming and PWM, offline slot lists
 * and refused replies. Each test builds a Stand through Dcon or Mod. It then queues
 * request-to-reply pairs with Reply, or fills the Stand's Device coils and registers. Next it
 * calls the API with the Stand's io and p fields. Last, it checks return codes, parsed values and
 * the exact requests recorded in Received. DCON requests are recorded as plain text such as
 * "@01A5", and Modbus requests as hex byte strings with no CRC. One group of tests instead talks
 * to Peer, a loopback TCP server that answers raw Modbus RTU frames.
 */
using System;
using LANNOTRA;
using Xunit;
using static LANNOTRA.DIOProtocol;

namespace LANNOTRA.Tests
{
    /// <summary>
    /// Besides each Stand, the tests touch two static collections, ModbusTool.ModbusCmdList and
    /// OffLineIO.AutoConfigCmd, which the calls consult for Modbus addresses and offline slot
    /// lines.
    /// </summary>
    public class DIOTests
    {
        /// <summary>
        /// Every call returns a short code, and 0 counts as success; any other code fails here with
        /// both values shown.
        /// </summary>
        static void Ok(short rc) { Assert.Equal(0, rc); }

        /// <summary>
        /// Builds a DCON stand. Protocol defaults to 0, and -1 gives the second DCON label checked
        /// at the end. The DO and DI channel counts set here decide how many hex digits the
        /// requests and replies carry.
        /// </summary>
        static Stand Dcon(string id, short doCh, short diCh, short protocol = 0)
        {
            var s = new Stand(id, protocol);
            s.io.module.doCh = doCh;
            s.io.module.diCh = diCh;
            return s;
        }

        /// <summary>
        /// Builds a Modbus stand with the given protocol number (1, 2 and 3 are all used below).
        /// Each optional table line, in the form "module ID,command name,number,address", moves a
        /// call to other coils or registers.
        /// </summary>
        static Stand Mod(string id, short protocol, short doCh, short diCh, params string[] lines)
        {
            var s = Stand.Modbus(id, protocol);
            s.io.module.doCh = doCh;
            s.io.module.diCh = diCh;
            // The list is static, so a line added here is seen by every later lookup, not only by
            // this stand.
            ModbusTool.ModbusCmdList.AddRange(lines);
            return s;
        }

        /// <summary>
        /// Packs count coils starting at from into a byte, lowest coil in bit 0. For example, coils
        /// 0..7 holding 1,0,1,0,0,1,0,1 give 0xA5. Every caller passes a count of eight or less, so
        /// the byte never truncates.
        /// </summary>
        static byte Coils(Stand s, int from, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) if (s.Device.Coils[from + i]) v |= 1 << i;
            return (byte)v;
        }

        /// <summary>
        /// Reverse of Coils: bit i of value sets coil from+i. For example, SetCoils(s, 0x60, 16,
        /// 0x8001) turns on coils 0x60 and 0x6F and clears the fourteen between.
        /// </summary>
        static void SetCoils(Stand s, int from, int count, int value)
        {
            for (int i = 0; i < count; i++) s.Device.Coils[from + i] = (value >> i & 1) == 1;
        }

        // ---- digital output ----

        [Fact]
        public void WriteDOSendsTheValueAsWideAsTheDOCount()
        {
            // The DO value goes out as one hex digit per four channels. So 8 channels send "A5", 4
            // send "5", 16 send "1234" and 32 send "12345678". Replies are keyed by the request
            // text, so each width needs its own Reply line.
            using (var s = Dcon("7055", 8, 8).Reply("@01A5", ">").Reply("@015", ">").Reply("@011234", ">")
                .Reply("@0112345678", ">").Reply("#01S200A5", ">"))
            {
                Ok(WriteDO(s.io, ref s.p, 0xA5));
                // Changing doCh on the live module is enough; the next WriteDO picks up the new
                // width.
                s.io.module.doCh = 4;
                Ok(WriteDO(s.io, ref s.p, 5));
                s.io.module.doCh = 16;
                Ok(WriteDO(s.io, ref s.p, 0x1234));
                s.io.module.doCh = 32;
                Ok(WriteDO(s.io, ref s.p, 0x12345678));
                // moduleType 0 with slotLocate 2 switches to the slot form, so the same value 0xA5
                // goes out as "#01S200A5" instead of "@01A5".
                s.io.module.doCh = 8;
                s.io.module.moduleType = 0;
                s.io.slotLocate = 2;
                Ok(WriteDO(s.io, ref s.p, 0xA5));
                // Received keeps the requests in send order, so this checks both their text and
                // their sequence.
                Assert.Equal(new[] { "@01A5", "@015", "@011234", "@0112345678", "#01S200A5" }, s.Received);
            }
        }

        [Fact]
        public void WriteDOBitAddressesTheChannelGroup()
        {
            // With 16 DO channels, bit 3 lands in group A as "#01A301". Bit 10 lands in group B as
            // bit 10 - 8 = 2, giving "#01B200". The last two digits carry the bit state.
            using (var s = Dcon("7055", 16, 8).Reply("#01A301", ">").Reply("#01B200", ">").Reply("#01S11301", ">"))
            {
                Ok(WriteDOBit(s.io, ref s.p, 3, 1));
                // WriteDOBit names the command after the channel, so channel 3 gives "CH3_DO_BIT".
                Assert.Equal("CH3_DO_BIT", s.p.cmdName);
                Ok(WriteDOBit(s.io, ref s.p, 10, 0));
                s.io.module.doCh = 8;
                s.io.module.moduleType = 0;
                s.io.slotLocate = 1;
                // In the slot form, slot 1 and bit 3 follow "S", giving "#01S11301".
                Ok(WriteDOBit(s.io, ref s.p, 3, 1));
                Assert.Equal(new[] { "#01A301", "#01B200", "#01S11301" }, s.Received);
            }
        }

        [Fact]
        public void DOWritesInModbusFallBackOrUseTheTable()
        {
            // With no table lines, WriteDO falls back to function 0F from coil 0, and WriteDOBit
            // to function 05 on coil 6, where FF 00 turns the coil on.
            using (var s = Mod("7055", 1, 8, 8))
            {
                Ok(WriteDO(s.io, ref s.p, 0xA5));
                Assert.Equal(0xA5, Coils(s, 0, 8));
                Ok(WriteDOBit(s.io, ref s.p, 6, 1));
                Assert.True(s.Device.Coils[6]);
                // Once DO and DO_BIT lines exist, WriteDO writes from 0x10. WriteDOBit adds the
                // bit to its base, so bit 3 with base 0x20 writes coil 0x23.
                ModbusTool.ModbusCmdList.AddRange(new[] { "7055,DO,1,0x10", "7055,DO_BIT,5,0x20" });
                Ok(WriteDO(s.io, ref s.p, 0x5A));
                Assert.Equal(0x5A, Coils(s, 0x10, 8));
                Ok(WriteDOBit(s.io, ref s.p, 3, 1));
                Assert.True(s.Device.Coils[0x23]);
                // The first frame reads as address 01, function 0F, start 0000, quantity 0008, one
                // data byte, value A5.
                Assert.Equal(new[] { "01 0F 00 00 00 08 01 A5", "01 05 00 06 FF 00", "01 0F 00 10 00 08 01 5A", "01 05 00 23 FF 00" }, s.Received);
            }
        }

        [Fact]
        public void HostWatchdogTimeoutReplyIsAnErrorAndAWarning()
        {
            // Both replies are "!", which neither call accepts, so both return 12.
            using (var s = Dcon("7055", 8, 8).Reply("@01A5", "!").Reply("#01A301", "!"))
            {
                // With wdtTimeout set, each refused reply also writes "Host WDT Timeout" to the
                // trace. Splitting on it gives three pieces, which means two occurrences.
                s.io.wdtTimeout = true;
                string log = Stand.Traced(() =>
                {
                    Assert.Equal(12, WriteDO(s.io, ref s.p, 0xA5));
                    Assert.Equal(12, WriteDOBit(s.io, ref s.p, 3, 1));
                });
                Assert.Equal(2, log.Split("Host WDT Timeout").Length - 1);
                s.io.wdtTimeout = false;
                // Replying again to "@01A5" replaces the answer. With wdtTimeout cleared, a
                // refused reply still returns 12 but logs no warning.
                s.Reply("@01A5", "?01");
                log = Stand.Traced(() => Assert.Equal(12, WriteDO(s.io, ref s.p, 0xA5)));
                Assert.Equal(0, log.Split("Host WDT Timeout").Length - 1);
            }
        }

        [Fact]
        public void ReadDOParsesTheValueAndItsBits()
        {
            // Reply ">A50F" carries the DO byte first, so ReadDO takes A5. It fills bits lowest
            // first: 0xA5 = 10100101b gives 1,0,1,0,0,1,0,1.
            using (var s = Dcon("7055", 8, 8).Reply("@01", ">A50F").Reply("$01S16", "!01C3"))
            {
                uint value = 0;
                byte[] bits = new byte[8];
                Ok(ReadDO(s.io, ref s.p, ref value, bits));
                Assert.Equal(0xA5u, value);
                Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 1, 0, 1 }, bits);
                // Slot 1 is read through "$01S16", and the reply "!01C3" yields 0xC3.
                s.io.module.moduleType = 0;
                s.io.slotLocate = 1;
                Ok(ReadDO(s.io, ref s.p, ref value, bits));
                Assert.Equal(0xC3u, value);
                Assert.Equal(new[] { "@01", "$01S16" }, s.Received);
            }
            // In Modbus, ReadDO reads eight coils from 0 with function 01.
            using (var s = Mod("7055", 1, 8, 8))
            {
                uint value = 0;
                SetCoils(s, 0, 8, 0x5A);
                Ok(ReadDO(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(0x5Au, value);
                Assert.Equal("01 01 00 00 00 08", s.Received[0]);
            }
        }

        [Fact]
        public void DOPowerOnValueIsSetAndReadAsWideAsTheDOCount()
        {
            // The power-on value is set with a "~015P" request and read with "~014P". For an
            // 8-channel module the reply "!01A500" gives 0xA5, whose bit 7 is set.
            using (var s = Dcon("7055", 8, 8).Reply("~015P", "!01").Reply("~014P", "!01A500"))
            {
                uint value = 0;
                byte[] bits = new byte[16];
                Ok(SetDOPowerON(s.io, ref s.p, 0xA5));
                Ok(GetDOPowerON(s.io, ref s.p, ref value, bits));
                Assert.Equal(0xA5u, value);
                Assert.Equal(1, bits[7]);
                // Module 7045 with 16 channels reads four digits, so "!011234" gives 0x1234.
                s.io.module.ID = "7045";
                s.io.module.doCh = 16;
                s.Reply("~014P", "!011234");
                Ok(GetDOPowerON(s.io, ref s.p, ref value, bits));
                Assert.Equal(0x1234u, value);
                Assert.Equal(new[] { "~015P", "~014P", "~014P" }, s.Received);
            }
            // Under protocol 2 the power-on value lives in coils from 0xA0, three of them for
            // LC131's three DO channels. They are written with 0F and read with 01.
            using (var s = Mod("LC131", 2, 3, 1))
            {
                uint value = 0;
                Ok(SetDOPowerON(s.io, ref s.p, 5));
                Assert.Equal(5, Coils(s, 0xA0, 3));
                Ok(GetDOPowerON(s.io, ref s.p, ref value, new byte[3]));
                Assert.Equal(5u, value);
                Assert.Equal(new[] { "01 0F 00 A0 00 03 01 05", "01 01 00 A0 00 03" }, s.Received);
            }
        }


        /// <summary>
        /// Shared signature of GetDOPowerON and GetDOSafeValue, so one theory can run either.
        /// </summary>
        delegate short DOValueGetter(CIO io, ref CmdDebug p, ref uint value, byte[] bits);

        // power-on value (Net4) and safe value (Voice500): firmware A2.00 and up sends the bytes high first
        [Theory]
        [InlineData("P")]
        [InlineData("S")]
        public void DOPowerOnAndSafeValueOfA16ChannelModuleTakeTheirByteOrderFromTheFirmware(string kind)
        {
            // "P" picks the power-on getter and "S" the safe-value getter; both get the reply
            // "!011234".
            DOValueGetter get = kind == "P" ? GetDOPowerON : GetDOSafeValue;
            using (var s = Dcon("87057", 16, 0).Reply("~014" + kind, "!011234").Reply("~01D", "!0100"))
            {
                uint value = 0;
                // Each pair sets the reply to the "$01F" firmware request and the value expected.
                // Versions "A2.03" and "A203" give 0x1234, while "A1.05" gives the bytes swapped,
                // 0x3412. An error reply "?01" also gives 0x3412.
                foreach (var (firmware, expected) in new[] { ("!01A2.03", 0x1234u), ("!01A203", 0x1234u), ("!01A1.05", 0x3412u), ("?01", 0x3412u) })
                {
                    s.Reply("$01F", firmware);
                    Ok(get(s.io, ref s.p, ref value, new byte[16]));
                    Assert.Equal(expected, value);
                }
            }
        }

        [Fact]
        public void DOSafeValueIsSetAndRead()
        {
            // DCON safe values use "~015S" to set and "~014S" to read, the same shape as the
            // power-on pair.
            using (var s = Dcon("7055", 8, 8).Reply("~015S", "!01").Reply("~014S", "!015A00"))
            {
                uint value = 0;
                Ok(SetSafeValue(s.io, ref s.p, 0x5A));
                Ok(GetDOSafeValue(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(0x5Au, value);
                Assert.Equal(new[] { "~015S", "~014S" }, s.Received);
            }
            // Modbus keeps the safe value in coils from 0x80.
            using (var s = Mod("7055", 1, 8, 8))
            {
                uint value = 0;
                Ok(SetSafeValue(s.io, ref s.p, 0xA5));
                Assert.Equal(0xA5, Coils(s, 0x80, 8));
                Ok(GetDOSafeValue(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(0xA5u, value);
                Assert.Equal(new[] { "01 0F 00 80 00 08 01 A5", "01 01 00 80 00 08" }, s.Received);
            }
        }

        [Fact]
        public void DOReverseFlagIsAModbusCoil()
        {
            // With no DO_REVERSE table line, SetDOReverseFlag returns 0 and sends nothing.
            using (var s = Mod("7055", 1, 8, 8))
            {
                short flag = 0;
                Ok(SetDOReverseFlag(s.io, ref s.p, 1));
                Assert.Empty(s.Received);
                // The table line puts the flag at coil 0x10B, written with function 05 and read
                // with function 01.
                ModbusTool.ModbusCmdList.Add("7055,DO_REVERSE,1,0x10B");
                Ok(SetDOReverseFlag(s.io, ref s.p, 1));
                Assert.True(s.Device.Coils[0x10B]);
                Ok(GetDOReverseFlag(s.io, ref s.p, ref flag));
                Assert.Equal(1, flag);
                Assert.Equal(new[] { "01 05 01 0B FF 00", "01 01 01 0B 00 01" }, s.Received);
                // Protocol 3 and protocol 0 both return 13 without a request, as the unchanged
                // count of two frames shows.
                s.io.useProtocol = 3;
                Assert.Equal(13, SetDOReverseFlag(s.io, ref s.p, 0));
                s.io.useProtocol = 0;
                Assert.Equal(13, SetDOReverseFlag(s.io, ref s.p, 0));
                Assert.Equal(13, GetDOReverseFlag(s.io, ref s.p, ref flag));
                Assert.Equal(2, s.Received.Length);
            }
        }

        // ---- digital input ----

        [Fact]
        public void ReadDIParsesTheInputsAfterTheOutputs()
        {
            // ReadDI sends the same "@01" as ReadDO and takes the byte after the outputs, so
            // ">A50F" gives 0x0F and bits 1,1,1,1,0,0,0,0.
            using (var s = Dcon("7055", 8, 8).Reply("@01", ">A50F").Reply("$01S26", "!01A5F0"))
            {
                uint value = 0;
                byte[] bits = new byte[8];
                Ok(ReadDI(s.io, ref s.p, ref value, bits));
                Assert.Equal(0x0Fu, value);
                Assert.Equal(new byte[] { 1, 1, 1, 1, 0, 0, 0, 0 }, bits);
                // Slot 2 is read with "$01S26". Its reply "!01A5F0" holds the DO byte A5, then the
                // DI byte F0.
                s.io.module.moduleType = 0;
                s.io.slotLocate = 2;
                Ok(ReadDI(s.io, ref s.p, ref value, bits));
                Assert.Equal(0xF0u, value);
                Assert.Equal(new[] { "@01", "$01S26" }, s.Received);
            }
        }

        [Fact]
        public void ReadDIInModbusReadsTheInputsWhereTheModuleKeepsThem()
        {
            // The Device's coil array also answers function 02, so SetCoils prepares the inputs
            // ReadDI reads.
            using (var s = Mod("7055", 1, 8, 8))
            {
                uint value = 0;
                SetCoils(s, 0, 8, 0x3C);
                SetCoils(s, 0x20, 4, 0x9);
                Ok(ReadDI(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(0x3Cu, value);
                // Module "tM-P4C4" keeps its inputs at 0x20, so four are read from there and 0x9
                // comes back.
                s.io.module.ID = "tM-P4C4";
                s.io.module.diCh = 4;
                Ok(ReadDI(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(9u, value);
                Assert.Equal(new[] { "01 02 00 00 00 08", "01 02 00 20 00 04" }, s.Received);
            }
        }

        [Fact]
        public void DICounterIsReadAndCleared()
        {
            // Channel 2 of the 16-input 7053 is read with "#012", and the reply "!0100123" gives
            // 123. "$01C2" clears it.
            using (var s = Dcon("7053", 0, 16).Reply("#012", "!0100123").Reply("$01C2", "!01"))
            {
                uint count = 0;
                Ok(ReadDICnt(s.io, ref s.p, 2, ref count));
                Assert.Equal(123u, count);
                // cmdName carries the channel number, like CH3_DO_BIT for outputs.
                Assert.Equal("CH2_DI_COUNTER", s.p.cmdName);
                Ok(ClearDICnt(s.io, ref s.p, 2));
                Assert.Equal(new[] { "#012", "$01C2" }, s.Received);
            }
        }

        [Fact]
        public void DICounterCommandFollowsChannelsAndReplyLength()
        {
            // With 32 channels, the channel goes out as two hex digits, 18 as "12". The
            // eight-digit reply "000186A0" is read as hex, 0x186A0 = 100000. The five-digit
            // "00123" above was read as decimal 123.
            using (var s = Dcon("87040", 0, 32).Reply("#0112", "!01000186A0").Reply("$01C12", "!01")
                .Reply("@01REC2", "!0100007").Reply("#01S3C5", "!0165535"))
            {
                uint count = 0;
                Ok(ReadDICnt(s.io, ref s.p, 18, ref count));
                Assert.Equal(100000u, count);
                Ok(ClearDICnt(s.io, ref s.p, 18));
                // Module 7002, given analog channels here too, reads its counter with "@01REC2",
                // and "!0100007" gives 7.
                s.io.module.ID = "7002";
                s.io.module.aiCh = 3;
                s.io.module.diCh = 6;
                Ok(ReadDICnt(s.io, ref s.p, 2, ref count));
                Assert.Equal(7u, count);
                // Slot 3 puts the slot and channel after "S", as "#01S3C5", and "!0165535" gives
                // 65535.
                s.io.module.ID = "87053";
                s.io.module.aiCh = 0;
                s.io.module.moduleType = 0;
                s.io.slotLocate = 3;
                Ok(ReadDICnt(s.io, ref s.p, 5, ref count));
                Assert.Equal(65535u, count);
                Assert.Equal(new[] { "#0112", "$01C12", "@01REC2", "#01S3C5" }, s.Received);
            }
        }

        [Fact]
        public void DICounterInModbusIs16Or32BitsByTheConfig()
        {
            // With no table line, channel 2 is input register 2, read with function 04, and
            // clearing writes coil 0x202.
            using (var s = Mod("7053", 1, 0, 16))
            {
                uint count = 0;
                s.Device.Registers[2] = 123;
                Ok(ReadDICnt(s.io, ref s.p, 2, ref count));
                Assert.Equal(123u, count);
                Ok(ClearDICnt(s.io, ref s.p, 2));
                Assert.True(s.Device.Coils[0x202]);
                // The DI_COUNTER line sets base 0x10, so channel 2 reads register 0x12. With
                // dioConfig[2] at 0, one register is read and the 0x0001 in 0x13 is left out.
                ModbusTool.ModbusCmdList.Add("7053,DI_COUNTER,4,0x10");
                s.Device.Registers[0x12] = 0x86A0;
                s.Device.Registers[0x13] = 0x0001;
                Ok(ReadDICnt(s.io, ref s.p, 2, ref count));
                Assert.Equal(0x86A0u, count);
                // dioConfig[2] = 1 selects 32 bits: two registers from 0x12, low word first, so
                // 0x0001 << 16 | 0x86A0 = 100000.
                s.io.module.dioConfig[2] = 1;
                Ok(ReadDICnt(s.io, ref s.p, 2, ref count));
                Assert.Equal(100000u, count);
                Assert.Equal(new[] { "01 04 00 02 00 01", "01 05 02 02 FF 00", "01 04 00 12 00 01", "01 04 00 12 00 02" }, s.Received);
            }
        }

        [Fact]
        public void DILatchIsReadAndCleared()
        {
            // Latch type 1 sends "$01L1" and names the command DI_HIGH_LATCH; "!00FF00" yields
            // 0xFF. "$01C" clears the latches.
            using (var s = Dcon("7053", 0, 16).Reply("$01L1", "!00FF00").Reply("$01C", "!01"))
            {
                uint value = 0;
                byte[] bits = new byte[16];
                Ok(ReadDILatch(s.io, ref s.p, 1, ref value, bits));
                Assert.Equal(0xFFu, value);
                Assert.Equal("DI_HIGH_LATCH", s.p.cmdName);
                Ok(ClearDILatch(s.io, ref s.p));
                Assert.Equal(new[] { "$01L1", "$01C" }, s.Received);
            }
            // Latch type 0 in Modbus reads 16 coils from 0x60, and the clear writes coil 0x100.
            using (var s = Mod("7053", 1, 0, 16))
            {
                uint value = 0;
                SetCoils(s, 0x60, 16, 0x8001);
                Ok(ReadDILatch(s.io, ref s.p, 0, ref value, new byte[16]));
                Assert.Equal(0x8001u, value);
                Ok(ClearDILatch(s.io, ref s.p));
                Assert.True(s.Device.Coils[0x100]);
                Assert.Equal(new[] { "01 01 00 60 00 10", "01 05 01 00 FF 00" }, s.Received);
            }
        }

        [Fact]
        public void DIReverseFlagIsBit0OfTheDIOConfig()
        {
            // SetDIReverseFlag keeps the other config bits: with dioConfig[1] already 1, setting
            // bit 0 sends "~01D03".
            using (var s = Dcon("7055", 8, 8).Reply("~01D03", "!01").Reply("~01D", "!0103"))
            {
                short flag = 0;
                s.io.module.dioConfig[1] = 1;
                Ok(SetDIReverseFlag(s.io, ref s.p, 1));
                s.io.module.dioConfig[0] = 0;
                // GetDIReverseFlag sends "~01D", takes bit 0 of the reply 03, and writes it back
                // into dioConfig[0].
                Ok(GetDIReverseFlag(s.io, ref s.p, ref flag));
                Assert.Equal(1, flag);
                Assert.Equal(1, s.io.module.dioConfig[0]);
                // After the "?01" reply the call returns 12, and dioConfig[0] is not updated from
                // the requested 1.
                s.Reply("~01D03", "?01");
                s.io.module.dioConfig[0] = 0;
                Assert.Equal(12, SetDIReverseFlag(s.io, ref s.p, 1));
                Assert.Equal(0, s.io.module.dioConfig[0]);
                Assert.Equal(new[] { "~01D03", "~01D", "~01D03" }, s.Received);
            }
        }

        [Fact]
        public void DIReverseFlagInModbusUsesACoilOrFunction70()
        {
            // Module 7088 with no table line uses coil 0x115 for the flag.
            using (var s = Mod("7088", 1, 8, 8))
            {
                short flag = 0;
                Ok(SetDIReverseFlag(s.io, ref s.p, 1));
                Ok(GetDIReverseFlag(s.io, ref s.p, ref flag));
                Assert.Equal(1, flag);
                Assert.Equal(new[] { "01 05 01 15 FF 00", "01 01 01 15 00 01" }, s.Received);
            }
            // Function 70 is not served by the stand-in: an exception reply (16), and the flag is kept.
            using (var s = Mod("7055", 3, 8, 8, "7055,DI_REVERSE,70,0"))
            {
                short flag = 0;
                Assert.Equal(16, SetDIReverseFlag(s.io, ref s.p, 1));
                Assert.Equal(0, s.io.module.dioConfig[0]);
                Assert.Equal(16, GetDIReverseFlag(s.io, ref s.p, ref flag));
                Assert.Equal(new[] { "01 46 29 01", "01 46 2A" }, s.Received);
            }
        }

        [Fact]
        public void DIOConfigIsReadIntoBitsAndKeptInTheSlotList()
        {
            // "!0105" gives config 5, spread into dioConfig lowest bit first as 1,0,1 and five
            // zeros. The stored slot-1 DIO_CONFIG line also takes the new value.
            using (var s = Dcon("7055", 8, 8).Reply("~01D", "!0105").Slot(1, "DIO_CONFIG=7ED0021F"))
            {
                short flag = 0;
                Ok(GetDIOConfig(s.io, ref s.p, ref flag));
                Assert.Equal(5, flag);
                Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 0, 0, 0 }, s.io.module.dioConfig);
                Assert.Equal("7ED0521F", s.Stored(1, "DIO_CONFIG"));
                Assert.Equal(new[] { "~01D" }, s.Received);
            }
        }

        [Fact]
        public void DI32BitCounterIsBit2OfTheDIOConfig()
        {
            // From an all-zero config, enabling sets only bit 2, "~01D04", and the getter takes
            // bit 2 of "!0104".
            using (var s = Dcon("7055", 8, 8).Reply("~01D04", "!01").Reply("~01D", "!0104"))
            {
                short en = 0;
                Ok(EnableDI32BitCnt(s.io, ref s.p, 1));
                s.io.module.dioConfig[2] = 0;
                Ok(Get32BitEnVal(s.io, ref s.p, ref en));
                Assert.Equal(1, en);
                Assert.Equal(new[] { "~01D04", "~01D" }, s.Received);
            }
            // The 32BIT_DICNT line maps the enable to coil 0x10C, set with FF 00 and cleared with
            // 00 00.
            using (var s = Mod("7055", 1, 8, 8, "7055,32BIT_DICNT,1,0x10C"))
            {
                short en = 0;
                Ok(EnableDI32BitCnt(s.io, ref s.p, 1));
                Assert.True(s.Device.Coils[0x10C]);
                Ok(Get32BitEnVal(s.io, ref s.p, ref en));
                Assert.Equal(1, en);
                Ok(EnableDI32BitCnt(s.io, ref s.p, 0));
                Assert.False(s.Device.Coils[0x10C]);
                // DI16~31 (bit 1) has no coil: refused, the config is kept
                Assert.Equal(4, EnableDI32BitCnt(s.io, ref s.p, 2));
                Assert.Equal(0, s.io.module.dioConfig[2]);
                Assert.Equal(new[] { "01 05 01 0C FF 00", "01 01 01 0C 00 01", "01 05 01 0C 00 00" }, s.Received);
            }
        }

        // ---- watchdog ----

        [Fact]
        public void WDTTimerIsSetAndReadAsWideAsTheModuleTakes()
        {
            // The timer goes out as the enable digit, then the time in hex, at a width set by the
            // module. For 100 = 0x64 with enable 1 that is "~013164" for 7055, "~0131064" for 8431
            // and "~01310064" for WDT03.
            using (var s = Dcon("7055", 8, 8).Reply("~013164", "!01").Reply("~012", "!01164")
                .Reply("~0131064", "!01").Reply("~01310064", "!01").Reply("~012", "!01164"))
            {
                short time = 0, enable = 0;
                Ok(SetWDTTimer(s.io, ref s.p, 100, 1));
                // The reply "!01164" is read as enable 1 and time 0x64 = 100.
                Ok(GetWDTTimer(s.io, ref s.p, ref time, ref enable));
                Assert.Equal(100, time);
                Assert.Equal(1, enable);
                s.io.module.ID = "8431";
                Ok(SetWDTTimer(s.io, ref s.p, 100, 1));
                s.io.module.ID = "WDT03";
                // For WDT03 the reply carries four time digits, "!0110064".
                s.Reply("~012", "!0110064");
                Ok(SetWDTTimer(s.io, ref s.p, 100, 1));
                Ok(GetWDTTimer(s.io, ref s.p, ref time, ref enable));
                Assert.Equal(100, time);
                Assert.Equal(new[] { "~013164", "~012", "~0131064", "~01310064", "~012" }, s.Received);
            }
        }


        [Fact]
        public void WDTTimerOfAModuleThatTakesThreeDigitsIsReadAsThree()
        {
            // 8431 reads three time digits, so "!011064" gives enable 1 and time 100.
            using (var s = Dcon("8431", 8, 8).Reply("~012", "!011064"))
            {
                short time = 0, enable = 0;
                Ok(GetWDTTimer(s.io, ref s.p, ref time, ref enable));
                Assert.Equal(100, time);
                Assert.Equal(1, enable);
            }
        }

        [Fact]
        public void WDTTimerInModbusFallsBackToTheHostWatchdogAddresses()
        {
            // With no table lines, the time goes to register 0x1E8 by function 06. The enable goes
            // to two coils from 0x103 with data 02, which sets 0x104 and clears 0x103.
            using (var s = Mod("7055", 1, 8, 8))
            {
                short time = 0, enable = 0;
                Ok(SetWDTTimer(s.io, ref s.p, 100, 1));
                Assert.Equal(100, s.Device.Registers[0x1E8]);
                Assert.True(s.Device.Coils[0x104]);
                // The read goes back to register 0x1E8 for the time and coil 0x104 for the enable.
                Ok(GetWDTTimer(s.io, ref s.p, ref time, ref enable));
                Assert.Equal(100, time);
                Assert.Equal(1, enable);
                Assert.Equal(new[] { "01 06 01 E8 00 64", "01 0F 01 03 00 02 01 02", "01 03 01 E8 00 01", "01 01 01 04 00 01" }, s.Received);
            }
        }


        /// <summary>A Modbus RTU peer on a free port that answers the requests it gets with these replies, in turn.</summary>
        internal static CIO Peer(string id, params string[] replies)
        {
            // Port 0 lets the system pick a free port, read back below from LocalEndpoint.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            // A background thread, so it cannot keep the test process alive.
            new System.Threading.Thread(() =>
            {
                try
                {
                    // One client is accepted, and each reply answers one request, in order.
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        foreach (string reply in replies)
                        {
                            byte[] head = new byte[7]; // address, function, four bytes, then the CRC or (15, 16) the byte count
                            stream.ReadExactly(head);
                            // A fixed-length request ends with the CRC, whose second byte is still
                            // unread, so one byte remains. For functions 15 and 16, head[6] data
                            // bytes and two CRC bytes remain.
                            stream.ReadExactly(new byte[head[1] == 15 || head[1] == 16 ? head[6] + 2 : 1]);
                            // Two zero bytes are appended, then overwritten with the CRC of
                            // everything before them, low byte first as Modbus RTU sends it.
                            byte[] r = Protocol.ModbusStrToByte(reply + " 00 00");
                            ushort crc = IOAPI.Crc16(r, r.Length - 2);
                            r[r.Length - 2] = (byte)crc;
                            r[r.Length - 1] = (byte)(crc >> 8);
                            stream.Write(r, 0, r.Length);
                        }
                    }
                }
                catch (System.IO.IOException) { }
                finally { listener.Stop(); }
            }) { IsBackground = true }.Start();
            // CIO takes host:port. Protocol 1 selects Modbus, as in the Mod stands, and address 1
            // matches the 01 that every reply starts with.
            var io = new CIO("127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
            io.useProtocol = 1;
            io.useTimeout = 300;
            io.netAddress = 1;
            io.module.ID = id;
            return io;
        }

        [Fact]
        public void WDTTimerInModbusGivesTheTimeRegistersFailure()
        {
            var p = new CmdDebug();
            short time = 7, enable = 0;
            // The register write gets the exception reply 86 04 (function 06 with the error bit
            // set), so SetWDTTimer returns 16.
            CIO io = Peer("7055", "01 86 04", "01 0F 01 03 00 02");
            Assert.Equal(16, SetWDTTimer(io, ref p, 100, 1));
            io.Close();
            // The register read gets exception 83 04, so GetWDTTimer returns 16 and time keeps its
            // preset 7.
            io = Peer("7055", "01 83 04", "01 01 01 01");
            Assert.Equal(16, GetWDTTimer(io, ref p, ref time, ref enable));
            Assert.Equal(7, time);
            io.Close();
        }

        [Fact]
        public void WDTOverwriteIsAModbusCoil()
        {
            // WDT_OVERWRITE at coil 0x10F is written with function 0F for one coil, data 01,
            // rather than with function 05.
            using (var s = Mod("7055", 1, 8, 8, "7055,WDT_OVERWRITE,1,0x10F"))
            {
                short value = 0;
                Ok(SetWDTOverWrite(s.io, ref s.p, 1));
                Assert.True(s.Device.Coils[0x10F]);
                Ok(GetWDTOverwrite(s.io, ref s.p, ref value));
                Assert.Equal(1, value);
                Assert.Equal(new[] { "01 0F 01 0F 00 01 01 01", "01 01 01 0F 00 01" }, s.Received);
                // Under protocol 0 both calls return 13.
                s.io.useProtocol = 0;
                Assert.Equal(13, SetWDTOverWrite(s.io, ref s.p, 1));
                Assert.Equal(13, GetWDTOverwrite(s.io, ref s.p, ref value));
            }
        }


        [Fact]
        public void WDTOverwriteWithoutATableLineIsNotSupported()
        {
            using (var s = Mod("7055", 1, 8, 8))
            {
                // The preset coil 0 and value 5 show that without a table line neither call uses a
                // default address: nothing is written, read or changed.
                short value = 5;
                s.Device.Coils[0] = true;
                Assert.Equal(13, SetWDTOverWrite(s.io, ref s.p, 0));
                Assert.Equal(13, GetWDTOverwrite(s.io, ref s.p, ref value));
                Assert.True(s.Device.Coils[0]);
                Assert.Equal(5, value);
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void WDTStatusIsBit2AndResetClearsIt()
        {
            // The status is bit 2 of the "~010" reply, so "!0104" reads as set and "!0100" as
            // clear; "~011" resets it.
            using (var s = Dcon("7055", 8, 8).Reply("~010", "!0104").Reply("~011", "!01"))
            {
                bool status = false;
                Ok(GetWDTStatus(s.io, ref s.p, ref status));
                Assert.True(status);
                Ok(ResetWDT(s.io, ref s.p));
                s.Reply("~010", "!0100");
                Ok(GetWDTStatus(s.io, ref s.p, ref status));
                Assert.False(status);
                Assert.Equal(new[] { "~010", "~011", "~010" }, s.Received);
            }
            using (var s = Mod("7055", 1, 8, 8))
            {
                bool status = false;
                // Modbus reads the status from coil 0x10D and resets by writing FF 00 to the same
                // coil.
                s.Device.Coils[0x10D] = true;
                Ok(GetWDTStatus(s.io, ref s.p, ref status));
                Assert.True(status);
                Ok(ResetWDT(s.io, ref s.p));
                Assert.Equal(new[] { "01 01 01 0D 00 01", "01 05 01 0D FF 00" }, s.Received);
            }
        }

        [Fact]
        public void HostOKIsABroadcastWithNoReply()
        {
            // "~**" is a broadcast with no reply awaited, so the call returns 0 with nothing
            // queued.
            using (var s = Dcon("7055", 8, 8))
            {
                Assert.Equal(0, HostOK(s.io, ref s.p));
                Assert.Equal("~**", s.p.cmd);
                Assert.Equal(new[] { "~**" }, s.Received);
            }
            // Modbus: the module name by function 70, sub-function 00h
            using (var s = Mod("7055", 2, 8, 8).Reply("01 46 00", "01 46 00 00 70 55 00"))
            {
                // The whole reply is kept in p.rec.
                Assert.Equal(0, HostOK(s.io, ref s.p));
                Assert.Equal("01 46 00 00 70 55 00", s.p.rec);
                Assert.Equal(new[] { "01 46 00" }, s.Received);
            }
        }

        [Fact]
        public void WDT03ReadingsAreScaled()
        {
            // After "!01" come fourteen comma-separated hex fields, each filling one float. Fields
            // 5 and 13, "01" and "02", come back unscaled as 1 and 2.
            using (var s = Dcon("WDT03", 8, 8).Reply("~018", "!0164,64,64,64,64,01,00,01,FF,87,FF,00,01,02"))
            {
                float[] f = new float[14];
                Ok(GetWDT03Data(s.io, ref s.p, ref f));
                Assert.Equal(1.61f, f[0], 3);
                Assert.Equal(2.68f, f[1], 3);
                Assert.Equal(7.2f, f[2], 3);
                Assert.Equal(-11.276f, f[3], 3);
                Assert.Equal(-2.193f, f[4], 3);
                Assert.Equal(1f, f[5]);
                Assert.Equal(0f, f[8]);
                Assert.Equal(500.37f, f[9], 2);
                Assert.Equal(2f, f[13]);
                Assert.Equal(new[] { "~018" }, s.Received);
            }
        }

        [Fact]
        public void WDT03PWMCycleAndEEPROM()
        {
            // The EEPROM read reply "!5A" yields 0x5A. Disabling gets "?01" and returns 12.
            using (var s = Dcon("WDT03", 8, 8).Reply("~01P132", "!01").Reply("~01E1015A", "!01").Reply("~01E2", "!01")
                .Reply("~01E001", "!5A").Reply("~01E3", "?01"))
            {
                short data = 0;
                Ok(SetWDT03PWMCycle(s.io, ref s.p, 0, 0x32));
                Ok(SetWDT03EEP(s.io, ref s.p, 33, 0x5A));
                Ok(EnableWDT03EEP(s.io, ref s.p, true));
                Ok(GetWDT03EEP(s.io, ref s.p, 1, ref data));
                Assert.Equal(0x5A, data);
                Assert.Equal(12, EnableWDT03EEP(s.io, ref s.p, false));
                Assert.Equal(new[] { "~01P132", "~01E1015A", "~01E2", "~01E001", "~01E3" }, s.Received);
            }
        }

        // ---- dimming and PWM ----

        [Fact]
        public void DIDimmingAndItsTypeAreModbusCoils()
        {
            // LC221's two lines put DI dimming at coil 0x110 and its type at 0x111, each set with
            // 05 and read with 01.
            using (var s = Mod("LC221", 1, 1, 2, "LC221,DI_DIMMING,1,0x110", "LC221,DI_DIMMING_TYPE,1,0x111"))
            {
                short v = 0;
                Ok(Set_DI_Dimming(s.io, ref s.p, 1));
                Ok(Get_DI_Dimming(s.io, ref s.p, ref v));
                Assert.Equal(1, v);
                Ok(Set_DI_Dimming_Type(s.io, ref s.p, 1));
                Ok(Get_DI_Dimming_type(s.io, ref s.p, ref v));
                Assert.Equal(1, v);
                Assert.True(s.Device.Coils[0x110] && s.Device.Coils[0x111]);
                Assert.Equal(new[] { "01 05 01 10 FF 00", "01 01 01 10 00 01", "01 05 01 11 FF 00", "01 01 01 11 00 01" }, s.Received);
            }
        }

        [Fact]
        public void DimmingRangeIsARegisterByChannelAndEdge()
        {
            // Range lines are named per DI channel and edge. Edge 0 pairs with FALLING and edge 1
            // with RISING, so channel 1 edge 0 maps to 0x30 and channel 2 edge 1 to 0x33.
            using (var s = Mod("LC221", 1, 1, 2, "LC221,DI1_FALLING_DIMMING_RANGE,3,0x30", "LC221,DI2_RISING_DIMMING_RANGE,3,0x33"))
            {
                short range = 0;
                Ok(Set_DI_Dimming_Range(s.io, ref s.p, 1, 0, 50));
                // 0x1F0 goes out as 00 F0, so only the low byte reaches the register and 0xF0
                // reads back.
                Ok(Set_DI_Dimming_Range(s.io, ref s.p, 2, 1, 0x1F0));
                Ok(Get_DI_Dimming_Range(s.io, ref s.p, 1, 0, ref range));
                Assert.Equal(50, range);
                Ok(Get_DI_Dimming_Range(s.io, ref s.p, 2, 1, ref range));
                Assert.Equal(0xF0, range);
                Assert.Equal(new[] { "01 06 00 30 00 32", "01 06 00 33 00 F0", "01 03 00 30 00 01", "01 03 00 33 00 01" }, s.Received);
            }
        }

        [Fact]
        public void ToggleOffTimeAndMinimumDimmingVoltageAreRegisters()
        {
            // Under protocol 2 the toggle off-time is register 0x40 and the minimum voltage 0x41,
            // written with 06 and read with 03.
            using (var s = Mod("LC221", 2, 1, 2, "LC221,DI_TOGGLE_OFFTIME_TURNOFF,3,0x40", "LC221,MINI_VOLTAGE,3,0x41"))
            {
                short t = 0, v = 0;
                Ok(Set_DI_Toggle_offtime_turnoff(s.io, ref s.p, 30));
                Ok(Get_DI_Toggle_offtime_turnoff(s.io, ref s.p, ref t));
                Assert.Equal(30, t);
                Ok(Set_Dimming_MiniVoltage(s.io, ref s.p, 10));
                Ok(Get_Dimming_MiniVoltage(s.io, ref s.p, ref v));
                Assert.Equal(10, v);
                Assert.Equal(new[] { "01 06 00 40 00 1E", "01 03 00 40 00 01", "01 06 00 41 00 0A", "01 03 00 41 00 01" }, s.Received);
            }
        }

        [Fact]
        public void DimmingHasNoDCONCommandAndNeedsATableLine()
        {
            // Under DCON every dimming call returns 13 without a request.
            using (var s = Dcon("LC221", 1, 2))
            {
                short v = 0;
                Assert.Equal(13, Set_DI_Dimming(s.io, ref s.p, 1));
                Assert.Equal(13, Get_DI_Dimming_type(s.io, ref s.p, ref v));
                Assert.Equal(13, Set_DI_Dimming_Range(s.io, ref s.p, 1, 0, 5));
                Assert.Equal(13, Get_DI_Dimming_Range(s.io, ref s.p, 1, 0, ref v));
                Assert.Equal(13, Set_DI_Toggle_offtime_turnoff(s.io, ref s.p, 5));
                Assert.Equal(13, Get_Dimming_MiniVoltage(s.io, ref s.p, ref v));
                // After switching to protocol 1 with no table lines, both setters return 0 and
                // Received stays empty.
                s.io.useProtocol = 1;
                Ok(Set_DI_Dimming(s.io, ref s.p, 1));
                Ok(Set_Dimming_MiniVoltage(s.io, ref s.p, 5));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void PWMDutyIsSetAndRead()
        {
            // Duty goes out with one decimal, "$01C1D50.0" for 50 on channel 1, and "!0125.5"
            // reads back 25.5.
            using (var s = Dcon("87088", 8, 8).Reply("$01C1D50.0", "!01").Reply("$01C1D", "!0125.5"))
            {
                float duty = 0;
                Ok(SetPWMDuty(s.io, ref s.p, 1, 50f));
                Assert.Equal("CH1_PWM_DUTY", s.p.cmdName);
                Ok(GetPWMDuty(s.io, ref s.p, 1, ref duty));
                Assert.Equal(25.5f, duty);
                Assert.Equal(new[] { "$01C1D50.0", "$01C1D" }, s.Received);
            }
            // Modbus stores duty times ten: 50 on channel 1 is 500 = 0x1F4 in register 0x2C1.
            using (var s = Mod("87088", 1, 8, 8))
            {
                float duty = 0;
                Ok(SetPWMDuty(s.io, ref s.p, 1, 50f));
                Assert.Equal(500, s.Device.Registers[0x2C1]);
                Ok(GetPWMDuty(s.io, ref s.p, 1, ref duty));
                Assert.Equal(50f, duty);
                Assert.Equal(new[] { "01 06 02 C1 01 F4", "01 03 02 C1 00 01" }, s.Received);
            }
        }

        [Fact]
        public void PWMDutyIsSentWithAPointInAnyCulture()
        {
            // de-DE writes 50.5 as "50,5", so this checks the request keeps a point whatever the
            // current culture.
            Stand.InCulture("de-DE", () =>
            {
                using (var s = Dcon("87088", 8, 8).Reply("$01C1D50.5", "!01"))
                {
                    Ok(SetPWMDuty(s.io, ref s.p, 1, 50.5f));
                    Assert.Equal(new[] { "$01C1D50.5" }, s.Received);
                }
            });
        }

        [Fact]
        public void ToByteRoundsTheBitCountUpToWholeBytes()
        {
            // toByte turns a bit count into whole bytes, rounded up: 7 and 8 give 1, 9 gives 2, 17
            // gives 3.
            Assert.Equal(new short[] { 1, 1, 2, 2, 2, 3, 4 }, new[] { toByte(7), toByte(8), toByte(9), toByte(11), toByte(16), toByte(17), toByte(32) });
        }

        [Fact]
        public void PWMFrequencyIsSetAndRead()
        {
            // Frequency goes out as six decimal digits, "001000" for 1000 on channel 0, and
            // "!01002500" reads as 2500.
            using (var s = Dcon("87088", 8, 8).Reply("$01C0F001000", "!01").Reply("$01C0F", "!01002500"))
            {
                uint f = 0;
                Ok(SetPWMFrequency(s.io, ref s.p, 0, 1000));
                Ok(GetPWMFrequency(s.io, ref s.p, 0, ref f));
                Assert.Equal(2500u, f);
                Assert.Equal(new[] { "$01C0F001000", "$01C0F" }, s.Received);
            }
            // Protocol 2 writes two registers from 0x2E2 for channel 1 with function 10, low word
            // first: 100000 = 0x186A0 goes out as 86 A0, then 00 01.
            using (var s = Mod("87088", 2, 8, 8))
            {
                uint f = 0;
                Ok(SetPWMFrequency(s.io, ref s.p, 1, 100000));
                Ok(GetPWMFrequency(s.io, ref s.p, 1, ref f));
                Assert.Equal(100000u, f);
                Assert.Equal(new[] { "01 10 02 E2 00 02 04 86 A0 00 01", "01 03 02 E2 00 02" }, s.Received);
            }
        }

        [Fact]
        public void PWMContinueModeIsSet()
        {
            // Channel 2, mode 1 gives "$01C2M1".
            using (var s = Dcon("87088", 8, 8).Reply("$01C2M1", "!01"))
            {
                Ok(SetPWMContinueMode(s.io, ref s.p, 2, 1));
                Assert.Equal(new[] { "$01C2M1" }, s.Received);
            }
            // Modbus sets coil 0x362 for channel 2 with function 05.
            using (var s = Mod("87088", 1, 8, 8))
            {
                Ok(SetPWMContinueMode(s.io, ref s.p, 2, 1));
                Assert.True(s.Device.Coils[0x362]);
                Assert.Equal(new[] { "01 05 03 62 FF 00" }, s.Received);
            }
        }

        // ---- slot lists, offline ----

        [Fact]
        public void OfflineDOValuesAreKeptInTheSlotList()
        {
            // Offline, each call reads or rewrites these slot-1 lines instead of sending.
            using (var s = Dcon("87055", 8, 8).Slot(1,
                "COMPARE_DO_POWER=40000021F", "DO_POWER_ON_VALUE=400021F", "SET_DO_POWER_ON_VALUE_EEP=7E6P0021F",
                "COMPARE_DO_SAFE_VALUE=40000021F", "SET_DO_SAFE_VALUE_EEP=7E6S0021F", "DO_SAFE_VALUE=400021F"))
            {
                s.io.isOffline = true;
                s.io.module.moduleType = 0;
                uint value = 0;
                Ok(SetDOPowerON(s.io, ref s.p, 0xA5));
                // Both stored lines take the new value, and GetDOPowerON below reads it back from
                // them.
                Assert.Equal("40A50021F", s.Stored(1, "COMPARE_DO_POWER"));
                Assert.Equal("7E6PA521F", s.Stored(1, "SET_DO_POWER_ON_VALUE_EEP"));
                Ok(GetDOPowerON(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(0xA5u, value);
                // ReadDO offline returns the stored DO value and still sets p.cmd to the slot
                // request "$01S16".
                Ok(ReadDO(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(0xA5u, value);
                Assert.Equal("$01S16", s.p.cmd);
                Ok(SetSafeValue(s.io, ref s.p, 0x3C));
                Assert.Equal("7E6S3C21F", s.Stored(1, "SET_DO_SAFE_VALUE_EEP"));
                Assert.Equal("403C21F", s.Stored(1, "DO_SAFE_VALUE"));
                Ok(GetDOSafeValue(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(0x3Cu, value);
                // The offline DI calls return 0, and the counter read leaves 0.
                Ok(ReadDI(s.io, ref s.p, ref value, new byte[8]));
                Ok(ReadDILatch(s.io, ref s.p, 0, ref value, new byte[8]));
                Ok(ReadDICnt(s.io, ref s.p, 0, ref value));
                Assert.Equal(0u, value);
                Ok(ClearDICnt(s.io, ref s.p, 0));
                Ok(ClearDILatch(s.io, ref s.p));
                Assert.Empty(s.Received);
                // With slot 1's lines removed, the getters and the setter find no stored line and
                // return 15.
                OffLineIO.AutoConfigCmd[1].Clear();
                Assert.Equal(15, GetDOPowerON(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(15, GetDOSafeValue(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(15, SetSafeValue(s.io, ref s.p, 1));
            }
        }

        [Fact]
        public void OfflineWatchdogAndDIOConfigComeFromTheSlotList()
        {
            // Slot 2 holds the watchdog line and DIO_CONFIG "7ED0621F", which GetDIOConfig reads
            // as 6.
            using (var s = Dcon("87055", 8, 8).Slot(2, "SET_WDT_STATUS_TIMER=7E300021F", "DIO_CONFIG=7ED0621F"))
            {
                s.io.isOffline = true;
                short time = 0, enable = 0, flag = 0;
                bool status = true;
                // SetWDTTimer rewrites "7E300021F" to "7E316421F", which the getter reads back as
                // 100 and enable 1.
                Ok(SetWDTTimer(s.io, ref s.p, 100, 1));
                Assert.Equal("7E316421F", s.Stored(2, "SET_WDT_STATUS_TIMER"));
                Ok(GetWDTTimer(s.io, ref s.p, ref time, ref enable));
                Assert.Equal(100, time);
                Assert.Equal(1, enable);
                Ok(GetDIOConfig(s.io, ref s.p, ref flag));
                Assert.Equal(6, flag);
                // Config 6 has bit 0 clear, so the reverse flag is 0. Clearing the 32-bit enable,
                // bit 2, turns 6 into 2 in the stored line.
                Ok(GetDIReverseFlag(s.io, ref s.p, ref flag));
                Assert.Equal(0, flag);
                Ok(EnableDI32BitCnt(s.io, ref s.p, 0));
                Assert.Equal("7ED0221F", s.Stored(2, "DIO_CONFIG"));
                // The offline status reads false, although status started true.
                Ok(GetWDTStatus(s.io, ref s.p, ref status));
                Assert.False(status);
                Ok(ResetWDT(s.io, ref s.p));
                Assert.Empty(s.Received);
                // Clearing slot 2 makes the watchdog and config getters return 15.
                OffLineIO.AutoConfigCmd[2].Clear();
                Assert.Equal(15, GetWDTTimer(s.io, ref s.p, ref time, ref enable));
                Assert.Equal(15, GetDIOConfig(s.io, ref s.p, ref flag));
            }
        }


        [Fact]
        public void OfflineRemote8KModuleHasNoStoredCommand()
        {
            // With remote8K set and no slot list, each call returns 15 and nothing is sent.
            using (var s = Dcon("87057", 8, 8))
            {
                s.io.isOffline = true;
                s.io.module.remote8K = true;
                uint value = 0;
                short flag = 0;
                Assert.Equal(15, SetWDTTimer(s.io, ref s.p, 100, 1));
                Assert.Equal(15, GetDIOConfig(s.io, ref s.p, ref flag));
                Assert.Equal(15, SetDIReverseFlag(s.io, ref s.p, 1));
                Assert.Equal(15, SetSafeValue(s.io, ref s.p, 1));
                Assert.Equal(15, GetDOSafeValue(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(15, ReadDO(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(15, SetDOPowerON(s.io, ref s.p, 1));
                Assert.Equal(15, GetDOPowerON(s.io, ref s.p, ref value, new byte[8]));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void WDTTimerOfASlotModuleHasNoDCONCommand()
        {
            using (var s = Dcon("87057", 8, 8).Slot(2, "SET_WDT_STATUS_TIMER=7E31FF21F"))
            {
                // moduleType 0 marks a slot module. Here SetWDTTimer returns 13 online, sends
                // nothing and leaves the stored line as it was.
                s.io.module.moduleType = 0;
                Assert.Equal(13, SetWDTTimer(s.io, ref s.p, 100, 1));
                Assert.Equal("7E31FF21F", s.Stored(2, "SET_WDT_STATUS_TIMER"));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void OfflinePWMSettingsComeFromTheSlotListAndOnlineReadsUpdateIt()
        {
            // Channel 0 has one stored line each for duty, frequency and pulse mode.
            using (var s = Dcon("87088", 8, 8).Slot(1, "CH0_PWM_DUTY=24C0D00.021F", "CH0_PWM_FREQUENCY=24C0F00000021F", "CH0_PWM_PULSEMODE=24C0M021F"))
            {
                s.io.isOffline = true;
                float duty = 0;
                uint f = 0;
                Ok(SetPWMDuty(s.io, ref s.p, 0, 25.5f));
                Ok(GetPWMDuty(s.io, ref s.p, 0, ref duty));
                Assert.Equal(25.5f, duty);
                Ok(SetPWMFrequency(s.io, ref s.p, 0, 1000));
                Ok(GetPWMFrequency(s.io, ref s.p, 0, ref f));
                Assert.Equal(1000u, f);
                Ok(SetPWMContinueMode(s.io, ref s.p, 0, 1));
                Assert.Equal("24C0M121F", s.Stored(1, "CH0_PWM_PULSEMODE"));
                // Channel 1 has no stored line, so its read returns 15.
                Assert.Equal(15, GetPWMDuty(s.io, ref s.p, 1, ref duty));
                Assert.Empty(s.Received);
                // Back online, good reads also rewrite the stored lines: duty 75.0 and frequency
                // 002000 replace 00.0 and 000000.
                s.io.isOffline = false;
                s.Reply("$01C0D", "!0175.0").Reply("$01C0F", "!01002000");
                Ok(GetPWMDuty(s.io, ref s.p, 0, ref duty));
                Ok(GetPWMFrequency(s.io, ref s.p, 0, ref f));
                Assert.Equal("24C0D75.021F", s.Stored(1, "CH0_PWM_DUTY"));
                Assert.Equal("24C0F00200021F", s.Stored(1, "CH0_PWM_FREQUENCY"));
            }
        }

        // ---- bad replies and protocol labels ----

        [Fact]
        public void PWMCallsOfflineOnARemote8KModuleHaveNoStoredCommand()
        {
            // Each remote8K offline PWM call returns 15, sends nothing and leaves duty and f at
            // their preset 7.
            using (var s = Dcon("87088", 8, 8))
            {
                s.io.isOffline = true;
                s.io.module.remote8K = true;
                float duty = 7;
                uint f = 7;
                Assert.Equal(new short[] { 15, 15, 15, 15, 15 }, new[] { SetPWMDuty(s.io, ref s.p, 0, 50f), GetPWMDuty(s.io, ref s.p, 0, ref duty),
                    SetPWMFrequency(s.io, ref s.p, 0, 1000), GetPWMFrequency(s.io, ref s.p, 0, ref f), SetPWMContinueMode(s.io, ref s.p, 0, 1) });
                Assert.Equal(new object[] { 7f, 7u }, new object[] { duty, f });
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void AReplyNotAsExpectedIsError12()
        {
            // Each request gets "?01", which every getter refuses with 12.
            using (var s = Dcon("7055", 8, 8).Reply("@01", "?01").Reply("~014P", "?01")
                .Reply("~012", "?01").Reply("~01D", "?01").Reply("$01C0D", "?01").Reply("#010", "?01"))
            {
                uint value = 0;
                short a = 0, b = 0;
                float duty = 0;
                Assert.Equal(12, ReadDO(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(12, GetDOPowerON(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(12, ReadDICnt(s.io, ref s.p, 0, ref value));
                Assert.Equal(12, GetWDTTimer(s.io, ref s.p, ref a, ref b));
                Assert.Equal(12, GetDIOConfig(s.io, ref s.p, ref a));
                Assert.Equal(12, GetPWMDuty(s.io, ref s.p, 0, ref duty));
                // value is still 0 after the refused reads.
                Assert.Equal(0u, value);
            }
        }

        [Fact]
        public void TheSecondDCONLabelTakesTheDCONBranch()
        {
            // Protocol -1 sends the same DCON requests as protocol 0. With dioConfig[2] = 1,
            // setting the reverse flag sends bits 0 and 2 as "~01D05".
            using (var s = Dcon("7055", 8, 8, -1).Reply("@01A5", ">").Reply("@01", ">A50F").Reply("~01D05", "!01").Reply("$01C0D50.0", "!01"))
            {
                uint value = 0;
                Ok(WriteDO(s.io, ref s.p, 0xA5));
                Ok(ReadDO(s.io, ref s.p, ref value, new byte[8]));
                Assert.Equal(0xA5u, value);
                s.io.module.dioConfig[2] = 1;
                Ok(SetDIReverseFlag(s.io, ref s.p, 1));
                Ok(SetPWMDuty(s.io, ref s.p, 0, 50f));
                Assert.Equal(new[] { "@01A5", "@01", "~01D05", "$01C0D50.0" }, s.Received);
            }
        }
    }
}
