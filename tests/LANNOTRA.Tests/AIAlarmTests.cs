/*
 * Checks the alarm, alarm-limit, latch, watchdog and power-on/safe-value calls of AIProtocol. Each
 * test builds a Stand for one module ID, then either scripts the reply to each ASCII command it
 * expects or seeds coils and registers of a Modbus device. It then compares the returned code, the
 * outputs and the exact commands or frames that were sent. Most groups cover three paths: online,
 * where a reply is parsed and any matching slot entry is rewritten; offline, where values come
 * from or go into the stored slot entry and nothing is sent; and Modbus, where function codes and
 * addresses are pinned frame by frame. Lines added to ModbusTool.ModbusCmdList send a call to
 * another function and base address for one module.
 */
using System;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    /// <summary>
    /// Return codes are compared as plain numbers. In these tests 12 follows a '?' reply or a
    /// command with no scripted reply, 15 follows an offline call with no stored entry, 13 follows
    /// an unsupported useProtocol value, and 4 follows a value that cannot be formatted. Most tests
    /// end by comparing the sent list, so an extra or reordered command fails even when the values
    /// are right.
    /// </summary>
    public class AIAlarmTests
    {
        // ---- alarm DO on (high/low) ----

        [Fact]
        public void AlarmDOOnReadsHighAndLowBits()
        {
            // Channel -1 sends @01RAO with no channel suffix, and channel 1 sends @01RAO1. Only
            // those two commands get scripted replies.
            using (var s = new Stand("7012").Reply("@01RAO", "!010302").Reply("@01RAO1", "!010100"))
            {
                // aiCh is 4, so four bit slots of hb and lb are filled; the arrays are sized to
                // match.
                s.io.module.aiCh = 4;
                short hi = 0, lo = 0;
                byte[] hb = new byte[4], lb = new byte[4];
                // The reply !010302 splits after !01 into 03 for the high set and 02 for the low
                // set. The bits of 3 (binary 0011, bit 0 first) give hb {1,1,0,0}, and the bits of
                // 2 (0010) give lb {0,1,0,0}.
                Assert.Equal(0, AIProtocol.GetAIAlarmON_HiLo(s.io, ref s.p, -1, ref hi, ref lo, hb, lb));
                Assert.Equal(3, hi);
                Assert.Equal(2, lo);
                Assert.Equal(new byte[] { 1, 1, 0, 0 }, hb);
                Assert.Equal(new byte[] { 0, 1, 0, 0 }, lb);
                // The single-channel read reuses the same outputs: !010100 gives hi 1 and lo 0. hb
                // and lb are not asserted again after this call.
                Assert.Equal(0, AIProtocol.GetAIAlarmON_HiLo(s.io, ref s.p, 1, ref hi, ref lo, hb, lb));
                Assert.Equal(1, hi);
                Assert.Equal(0, lo);
                Assert.Equal(new[] { "@01RAO", "@01RAO1" }, s.Received);
            }
        }

        [Fact]
        public void AlarmDOOnBitsFollowDOChannelsOn7026AndOfflineIsZero()
        {
            // On 7026 the bit arrays follow doCh rather than aiCh. hi is 0x0F (binary 1111), yet
            // only two hb entries are set. lo is 0x0C (1100), whose set bits lie beyond doCh 2, so
            // lb stays all zero.
            using (var s = new Stand("7026").Reply("@01RAO", "!010F0C"))
            {
                s.io.module.aiCh = 4;
                s.io.module.doCh = 2;
                short hi = 0, lo = 0;
                byte[] hb = new byte[4], lb = new byte[4];
                Assert.Equal(0, AIProtocol.GetAIAlarmON_HiLo(s.io, ref s.p, -1, ref hi, ref lo, hb, lb));
                Assert.Equal(0x0F, hi);
                Assert.Equal(new byte[] { 1, 1, 0, 0 }, hb);
                Assert.Equal(new byte[] { 0, 0, 0, 0 }, lb);
                // No reply is scripted for @01RAO2, so the call sends it and returns 12, as the
                // final sent list shows.
                Assert.Equal(12, AIProtocol.GetAIAlarmON_HiLo(s.io, ref s.p, 2, ref hi, ref lo, hb, lb));
                // Offline the call returns 0 and zeroes hi and lo without sending anything and
                // without any stored entry.
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.GetAIAlarmON_HiLo(s.io, ref s.p, -1, ref hi, ref lo, hb, lb));
                Assert.Equal(0, hi);
                Assert.Equal(0, lo);
                Assert.Equal(new[] { "@01RAO", "@01RAO2" }, s.Received);
            }
        }

        [Fact]
        public void AlarmDOOnModbusReadsLowAndHighCoilsOrThe7005Register()
        {
            // Modbus 7017 reads the low set as coils from 0x2E0 and the high set as coils from
            // 0x2C0, both with function 1. The count 4 in each frame equals doCh.
            using (var s = Stand.Modbus("7017", 1))
            {
                s.io.module.doCh = 4;
                // Coil 0x2E0 is bit 0 of the low set, giving lo 1. Coil 0x2C1 is bit 1 of the high
                // set, giving hi 2 and hb {0,1,0,0}.
                s.Device.Coils[0x2E0] = true;
                s.Device.Coils[0x2C1] = true;
                short hi = 0, lo = 0;
                byte[] hb = new byte[4], lb = new byte[4];
                Assert.Equal(0, AIProtocol.GetAIAlarmON_HiLo(s.io, ref s.p, -1, ref hi, ref lo, hb, lb));
                Assert.Equal(1, lo);
                Assert.Equal(2, hi);
                Assert.Equal(new byte[] { 0, 1, 0, 0 }, hb);
                // On 7005 the channel read becomes one holding register at 0x2C0 plus the channel,
                // read with function 3. The value 0x0502 at 0x2C1 splits into high byte 5 for hi
                // and low byte 2 for lo.
                s.io.module.ID = "7005";
                s.io.module.aiCh = 8;
                s.Device.Registers[0x2C1] = 0x0502;
                Assert.Equal(0, AIProtocol.GetAIAlarmON_HiLo(s.io, ref s.p, 1, ref hi, ref lo, hb, lb));
                Assert.Equal(5, hi);
                Assert.Equal(2, lo);
                // Each frame is written as slave, function, two-byte start address and two-byte
                // count.
                Assert.Equal(new[] { "01 01 02 E0 00 04", "01 01 02 C0 00 04", "01 03 02 C1 00 01" }, s.Received);
            }
        }

        // ---- simple AI alarm status ----

        [Fact]
        public void SimpleAlarmStatusReadsStatusDOAndDIAndKeepsTheSlotEntry()
        {
            // The reply !0120301 is read as alarm status 2, DO value 03 and DI value 01.
            using (var s = new Stand("7012").Reply("@01DI", "!0120301"))
            {
                short st = -1, dov = -1, div = -1;
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
                Assert.Equal(2, st);
                Assert.Equal(3, dov);
                Assert.Equal(1, div);
                // With a slot entry present, the online read rewrites it. Status 2 turns the
                // stored EAM into EAL, so the entry matches the device afterwards.
                s.Slot(0, "SET_ALARM_STATUS=40EAM21F");
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
                Assert.Equal("40EAL21F", s.Stored(0, "SET_ALARM_STATUS"));
                Assert.Equal(new[] { "@01DI", "@01DI" }, s.Received);
                // With slotLocate at -1 and a ?01 reply, the call still sends @01DI and returns
                // 12.
                s.io.slotLocate = -1;
                s.Reply("@01DI", "?01");
                Assert.Equal(12, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
            }
        }

        [Fact]
        public void SimpleAlarmStatusOfflineComesFromTheStoredEntry()
        {
            using (var s = new Stand("7012"))
            {
                // Offline, EAM in the stored entry gives status 1.
                s.io.isOffline = true;
                short st = -1, dov = -1, div = -1;
                s.Slot(0, "SET_ALARM_STATUS=40EAM21F");
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
                Assert.Equal(1, st);
                // rec is rebuilt as a reply, !0110000: the status digit followed by 00 and 00 for
                // DO and DI.
                Assert.Equal("!0110000", s.p.rec);
                // A DA entry gives status 0.
                s.Slot(0, "SET_ALARM_STATUS=40DA21F");
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
                Assert.Equal(0, st);
                // With the slot emptied, the call returns 15 and still sends nothing.
                s.Slot(0);
                Assert.Equal(15, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void SimpleAlarmStatusModbusReadsDIDOAndTheTwoAlarmCoils()
        {
            // DI is read with function 2 from input 0 for one input (diCh 1), and DO with function
            // 1 from coil 0x20 for two coils (doCh 2). The two alarm coils 0x105 and 0x106 come
            // last; both set gives status 2.
            using (var s = Stand.Modbus("7012", 3))
            {
                s.io.module.diCh = 1;
                s.io.module.doCh = 2;
                s.Device.Coils[0x00] = true;
                s.Device.Coils[0x21] = true;
                s.Device.Coils[0x105] = true;
                s.Device.Coils[0x106] = true;
                short st = -1, dov = -1, div = -1;
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
                Assert.Equal(1, div);
                Assert.Equal(2, dov);
                Assert.Equal(2, st);
                Assert.Equal(new[] { "01 02 00 00 00 01", "01 01 00 20 00 02", "01 01 01 05 00 02" }, s.Received);
                // With 0x106 cleared, status drops to 1. On 7002 the start addresses swap: DI is
                // read from 0x20 and DO from 0x00, where the set coil 0 gives DO value 1.
                s.Device.Coils[0x106] = false;
                s.io.module.ID = "7002";
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
                Assert.Equal(1, st);
                Assert.Equal(1, dov);
                // The C# range [3..5] takes elements 3 and 4, the first two frames of the second
                // call.
                Assert.Equal(new[] { "01 02 00 20 00 01", "01 01 00 00 00 02" }, s.Received[3..5]);
            }
        }

        // ---- simple AI alarm limits ----

        [Fact]
        public void SimpleAlarmLimitIsReadForAllOrOneChannelAndKeptInTheSlot()
        {
            // Channel -1 with high flag 1 sends @01RH, and channel 1 with flag 0 sends @01RLC1.
            // The signed replies +05.000 and -02.500 are read as 5 and -2.5.
            using (var s = new Stand("7012").Reply("@01RH", "!01+05.000").Reply("@01RLC1", "!01-02.500"))
            {
                float limit = 0;
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 1, ref limit));
                Assert.Equal(5f, limit);
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 0, ref limit));
                Assert.Equal(-2.5f, limit);
                // Online reads rewrite only the number inside existing entries.
                // SET_HIGH_ALARM_LIMIT holds the all-channel high limit and CH1_LOW_ALARM_LIMIT
                // holds the channel 1 low limit; the text around the number is kept.
                s.Slot(0, "SET_HIGH_ALARM_LIMIT=40HI+00.00021F", "CH1_LOW_ALARM_LIMIT=40LO+00.000C121F");
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 1, ref limit));
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 0, ref limit));
                Assert.Equal("40HI+05.00021F", s.Stored(0, "SET_HIGH_ALARM_LIMIT"));
                Assert.Equal("40LO-02.500C121F", s.Stored(0, "CH1_LOW_ALARM_LIMIT"));
                Assert.Equal(new[] { "@01RH", "@01RLC1", "@01RH", "@01RLC1" }, s.Received);
            }
        }

        [Fact]
        public void SimpleAlarmLimitOfflineAndABadReply()
        {
            // The ?01 reply to @01RL gives 12 before anything is stored.
            using (var s = new Stand("7012").Reply("@01RL", "?01"))
            {
                float limit = 0;
                Assert.Equal(12, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 0, ref limit));
                s.io.isOffline = true;
                // Offline, the CH1 entry supplies -2.5 and a rebuilt reply !01-02.500 in rec.
                // Channel 0 has no entry and returns 15.
                s.Slot(0, "CH1_LOW_ALARM_LIMIT=40LO-02.500C121F");
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 0, ref limit));
                Assert.Equal(-2.5f, limit);
                Assert.Equal("!01-02.500", s.p.rec);
                Assert.Equal(15, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, 0, 0, ref limit));
                Assert.Equal(new[] { "@01RL" }, s.Received);
            }
        }

        [Fact]
        public void SimpleAlarmLimitModbusReadsTheRegisterOrTheTableLine()
        {
            // The high limit for channel -1 and for channel 1 both read holding register 0xE1, and
            // the channel 1 low limit reads 0xE9. 0xE9 holds 65286, the unchecked bit pattern of
            // -250, and it is read back as signed -250.
            using (var s = Stand.Modbus("7012", 2))
            {
                s.Device.Registers[0xE1] = 500;
                s.Device.Registers[0xE9] = unchecked((ushort)-250);
                float limit = 0;
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 1, ref limit));
                Assert.Equal(500f, limit);
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 0, ref limit));
                Assert.Equal(-250f, limit);
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 1, ref limit));
                Assert.Equal(500f, limit);
                // The table line gives module, setting name, function and base address. Channel
                // 2's high limit is then read with function 4 from 0x10 + 2 = 0x12.
                ModbusTool.ModbusCmdList.Add("7012,SIMPLE_AI_HIGH_ALARM_LIMIT,4,0x0010");
                s.Device.Registers[0x12] = 75;
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, 2, 1, ref limit));
                Assert.Equal(75f, limit);
                Assert.Equal(new[] { "01 03 00 E1 00 01", "01 03 00 E9 00 01", "01 03 00 E1 00 01", "01 04 00 12 00 01" }, s.Received);
            }
        }

        [Fact]
        public void SimpleAlarmLimitIsWrittenWithTheRangesDigits()
        {
            // Range 0x08 formats with two integer digits and three decimals (+05.000, -02.500),
            // and a channel adds C plus its number. Range 255 widens the integer part for 123.4,
            // giving +123.40, still five digits in all.
            using (var s = new Stand("7012").Reply("@01HI+05.000", "!01").Reply("@01LO-02.500C1", "!01").Reply("@01HI+123.40", "!01"))
            {
                Assert.Equal(0, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 0x08, 1, 5f));
                Assert.Equal(0, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 0x08, 0, -2.5f));
                Assert.Equal(0, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 255, 1, 123.4f));
                // rec keeps the last reply, !01.
                Assert.Equal("!01", s.p.rec);
                // no format for five integer digits: bad data, nothing sent
                Assert.Equal(4, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 255, 1, 25000f));
                // @01LO+05.000 has no scripted reply, so it is sent and the call returns 12.
                Assert.Equal(12, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 0x08, 0, 5f));
                Assert.Equal(new[] { "@01HI+05.000", "@01LO-02.500C1", "@01HI+123.40", "@01LO+05.000" }, s.Received);
            }
        }

        [Fact]
        public void SimpleAndLinearAlarmLimitsAreSentWithAPointInAnyCulture()
        {
            // InCulture runs the body under de-DE formatting, whose decimal separator is a comma.
            // Both commands must still carry a point.
            Stand.InCulture("de-DE", () =>
            {
                using (var s = new Stand("7012").Reply("@01HI+05.000", "!01").Reply("@01LO+2.5000", "!01"))
                {
                    Assert.Equal(0, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 0x08, 1, 5f));
                    Assert.Equal(0, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 0, 2.5f));
                    Assert.Equal(new[] { "@01HI+05.000", "@01LO+2.5000" }, s.Received);
                }
            });
        }

        [Fact]
        public void SimpleAlarmLimitOfflineRewritesTheSlotEntry()
        {
            // Offline, a write changes only the number inside the stored entry and sets rec to
            // !01. A high write with no SET_HIGH_ALARM_LIMIT entry returns 15.
            using (var s = new Stand("7012"))
            {
                s.io.isOffline = true;
                s.Slot(0, "CH1_LOW_ALARM_LIMIT=40LO+00.000C121F");
                Assert.Equal(0, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 0x08, 0, -2.5f));
                Assert.Equal("40LO-02.500C121F", s.Stored(0, "CH1_LOW_ALARM_LIMIT"));
                Assert.Equal("!01", s.p.rec);
                Assert.Equal(15, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 0x08, 1, 5f));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void SimpleAlarmLimitModbusWritesTheRegisterAndTcpIsNotSupported()
        {
            // Writes use function 6. Channel -1 low goes to 0xE0 and channel 2 high goes to 0xE2.
            // -250 is sent as FF06, that is 65536 - 250 = 65286.
            using (var s = Stand.Modbus("7012", 3))
            {
                Assert.Equal(0, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 0x08, 0, 5f));
                Assert.Equal(0, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, 2, 0x08, 1, -250f));
                Assert.Equal(5, s.Device.Registers[0xE0]);
                Assert.Equal(0xFF06, s.Device.Registers[0xE2]);
                // useProtocol 2 returns 13 without sending anything.
                s.io.useProtocol = 2;
                Assert.Equal(13, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, -1, 0x08, 0, 5f));
                Assert.Equal(new[] { "01 06 00 E0 00 05", "01 06 00 E2 FF 06" }, s.Received);
            }
        }

        // ---- linear AI alarm limits ----

        [Fact]
        public void LinearAlarmLimitIsWrittenByMagnitude()
        {
            // The linear call takes only the high flag and the value, and it fills five digits
            // with the point placed by magnitude: 2.5 becomes +2.5000, and -123.45 stays -123.45.
            using (var s = new Stand("7012").Reply("@01LO+2.5000", "!01").Reply("@01HI-123.45", "!01"))
            {
                Assert.Equal(0, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 0, 2.5f));
                Assert.Equal(0, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 1, -123.45f));
                // 15000 would need five integer digits, so the call returns 4 and sends nothing.
                // The low write of 1 is sent as @01LO+1.0000 but gets no reply, so it returns 12.
                Assert.Equal(4, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 1, 15000f));
                Assert.Equal(12, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 0, 1f));
                Assert.Equal(new[] { "@01LO+2.5000", "@01HI-123.45", "@01LO+1.0000" }, s.Received);
                // Offline, 50 is stored as +50.000 in the high entry. The low write has no entry
                // and returns 15, and the sent count stays at three.
                s.io.isOffline = true;
                s.Slot(0, "SET_HIGH_ALARM_LIMIT=40HI+00.00021F");
                Assert.Equal(0, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 1, 50f));
                Assert.Equal("40HI+50.00021F", s.Stored(0, "SET_HIGH_ALARM_LIMIT"));
                Assert.Equal(15, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 0, 50f));
                Assert.Equal(3, s.Received.Length);
            }
        }

        [Fact]
        public void LinearAlarmLimitModbusWritesTheHighRegisterAndAsciiIsNotSupported()
        {
            // In Modbus the high linear limit is written with function 6 to 0xE1, where 100 is 00
            // 64. useProtocol 3 returns 13 and sends nothing.
            using (var s = Stand.Modbus("7012", 1))
            {
                Assert.Equal(0, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 1, 100f));
                Assert.Equal(100, s.Device.Registers[0xE1]);
                s.io.useProtocol = 3;
                Assert.Equal(13, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 1, 100f));
                Assert.Equal(new[] { "01 06 00 E1 00 64" }, s.Received);
            }
        }

        // ---- channel alarm mode and DO channels ----

        [Fact]
        public void ChannelAlarmModeIsReadAndKeptInTheSlot()
        {
            // The reply !012 gives mode 2. A CH1_ALARM_MODE entry reading DA is then rewritten as
            // EAL, the stored form of mode 2.
            using (var s = new Stand("7005").Reply("@01RAC1", "!012"))
            {
                short mode = -1;
                Assert.Equal(0, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(2, mode);
                s.Slot(0, "CH1_ALARM_MODE=40DAC121F");
                Assert.Equal(0, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal("40EALC121F", s.Stored(0, "CH1_ALARM_MODE"));
                // With slotLocate at -1, channel 2 is still sent as @01RAC2, and the missing reply
                // gives 12.
                s.io.slotLocate = -1;
                Assert.Equal(12, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 2, ref mode));
                Assert.Equal(new[] { "@01RAC1", "@01RAC1", "@01RAC2" }, s.Received);
            }
        }

        [Fact]
        public void ChannelAlarmModeOfflineComesFromTheStoredEntry()
        {
            // Offline, EAM maps to mode 1 and DA to mode 0. Channel 2 has no entry and returns 15.
            using (var s = new Stand("7005"))
            {
                s.io.isOffline = true;
                short mode = -1;
                s.Slot(0, "CH1_ALARM_MODE=40EAMC121F");
                Assert.Equal(0, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(1, mode);
                s.Slot(0, "CH1_ALARM_MODE=40DAC121F");
                Assert.Equal(0, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(0, mode);
                Assert.Equal(15, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 2, ref mode));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void ChannelAlarmModeModbusReadsEnableThenModeCoil()
        {
            // The enable coil is 0x140 plus the channel and the mode coil is 0x150 plus the
            // channel. Both set gives mode 2. With enable cleared the mode is 0 and only the
            // enable coil is read, as the third frame shows.
            using (var s = Stand.Modbus("7005", 1))
            {
                s.Device.Coils[0x141] = true;
                s.Device.Coils[0x151] = true;
                short mode = -1;
                Assert.Equal(0, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(2, mode);
                s.Device.Coils[0x141] = false;
                Assert.Equal(0, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(0, mode);
                Assert.Equal(new[] { "01 01 01 41 00 01", "01 01 01 51 00 01", "01 01 01 41 00 01" }, s.Received);
            }
        }

        [Fact]
        public void ChannelAlarmModeModbusReportsAFailedModeRead()
        {
            // The table line moves the mode read to function 7, so that read fails after the
            // enable coil is found set. The call returns 16 and mode keeps its starting -1.
            using (var s = Stand.Modbus("7005", 1))
            {
                ModbusTool.ModbusCmdList.Add("7005,AI_ALARM_MODE,7,0x150");   // the stand-in answers function 7 with an exception
                s.Device.Coils[0x141] = true;
                short mode = -1;
                Assert.Equal(16, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(-1, mode);
            }
        }

        [Fact]
        public void AlarmDOChannelsAreReadOnlineOfflineAndInModbus()
        {
            // DO channel 0 is read with @01ROO0. The reply !010300 gives hi 3 and lo 0, and the
            // bits of 3 set both hb entries for aiCh 2.
            using (var s = new Stand("7005").Reply("@01ROO0", "!010300"))
            {
                s.io.module.aiCh = 2;
                s.io.module.doCh = 2;
                short hi = 0, lo = 0;
                byte[] hb = new byte[2], lb = new byte[2];
                Assert.Equal(0, AIProtocol.GetAIAlarmDOCh_HiLo(s.io, ref s.p, 0, ref hi, ref lo, hb, lb));
                Assert.Equal(3, hi);
                Assert.Equal(0, lo);
                Assert.Equal(new byte[] { 1, 1 }, hb);
                // offline: from each AI channel's stored alarm, for DO channel 0 then 1
                s.io.isOffline = true;
                // In these entries the digit after MO or LO names the DO channel. For DO 0, the
                // high entries of AI channels 0 and 1 both end in 0, so hi is binary 11 = 3, while
                // CH0_LOW points at DO 1. For DO 1 only CH0_LOW matches, so lo is 1. The DL entry
                // of CH1 counts toward no channel.
                s.Slot(0, "CH0_LOW_ALARM=40LO+02.500C0MO121F", "CH1_LOW_ALARM=40DLC121F",
                          "CH0_HIGH_ALARM=40HI+08.000C0LO021F", "CH1_HIGH_ALARM=40HI+09.000C1MO021F");
                Assert.Equal(0, AIProtocol.GetAIAlarmDOCh_HiLo(s.io, ref s.p, 0, ref hi, ref lo, hb, lb));
                Assert.Equal(3, hi);
                Assert.Equal(0, lo);
                Assert.Equal(0, AIProtocol.GetAIAlarmDOCh_HiLo(s.io, ref s.p, 1, ref hi, ref lo, hb, lb));
                Assert.Equal(0, hi);
                Assert.Equal(1, lo);
                Assert.Equal(new[] { "@01ROO0" }, s.Received);
            }
            // Modbus reads one holding register at 0x2E0 plus the DO channel. 0x0201 gives high
            // byte 2 for hi and low byte 1 for lo.
            using (var s = Stand.Modbus("7005", 1))
            {
                s.io.module.aiCh = 2;
                s.Device.Registers[0x2E1] = 0x0201;
                short hi = 0, lo = 0;
                Assert.Equal(0, AIProtocol.GetAIAlarmDOCh_HiLo(s.io, ref s.p, 1, ref hi, ref lo, new byte[2], new byte[2]));
                Assert.Equal(2, hi);
                Assert.Equal(1, lo);
                Assert.Equal(new[] { "01 03 02 E1 00 01" }, s.Received);
            }
        }

        [Fact]
        public void AlarmDOChannelsFromATableLineFillTheBits()
        {
            // A table line naming function 3 at 0x2E0 yields the same register read, and it also
            // fills the bit arrays: hi 2 (binary 10) sets hb {0,1}, and lo 1 sets lb {1,0}.
            using (var s = Stand.Modbus("7005", 1))
            {
                ModbusTool.ModbusCmdList.Add("7005,ALARM_DO_CHANNELS,3,0x2E0");
                s.io.module.aiCh = 2;
                s.Device.Registers[0x2E1] = 0x0201;
                short hi = 0, lo = 0;
                byte[] hb = new byte[2], lb = new byte[2];
                Assert.Equal(0, AIProtocol.GetAIAlarmDOCh_HiLo(s.io, ref s.p, 1, ref hi, ref lo, hb, lb));
                Assert.Equal(new byte[] { 0, 1 }, hb);
                Assert.Equal(new byte[] { 1, 0 }, lb);
                Assert.Equal(new[] { "01 03 02 E1 00 01" }, s.Received);
            }
        }

        // ---- multi-channel alarm settings ----

        [Fact]
        public void MultiChannelAlarmSettingIsReadAndKeptInTheSlot()
        {
            // The first argument picks high (1) or low (0) and the second picks the channel. The
            // reply !01+08.0001O1 is read as limit 8, mode 1 and DO channel 1.
            using (var s = new Stand("7005").Reply("@01RHC1", "!01+08.0001O1").Reply("@01RLC0", "!01-01.0002O0"))
            {
                float limit = 0;
                short mode = -1, doch = -1;
                Assert.Equal(0, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 1, 1, ref limit, ref mode, ref doch));
                Assert.Equal(8f, limit);
                Assert.Equal(1, mode);
                Assert.Equal(1, doch);
                // Reads rewrite disabled entries in full. DH becomes HI+08.000 with MO and DO 1,
                // and DL becomes LO-01.000 with LO and DO 0, so mode 1 is stored as MO and mode 2
                // as LO.
                s.Slot(0, "CH1_HIGH_ALARM=40DHC121F", "CH0_LOW_ALARM=40DLC021F");
                Assert.Equal(0, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 1, 1, ref limit, ref mode, ref doch));
                Assert.Equal(0, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 0, 0, ref limit, ref mode, ref doch));
                Assert.Equal(-1f, limit);
                Assert.Equal(2, mode);
                Assert.Equal(0, doch);
                Assert.Equal("40HI+08.000C1MO121F", s.Stored(0, "CH1_HIGH_ALARM"));
                Assert.Equal("40LO-01.000C0LO021F", s.Stored(0, "CH0_LOW_ALARM"));
                s.io.slotLocate = -1;
                Assert.Equal(12, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 1, 2, ref limit, ref mode, ref doch));
                Assert.Equal(new[] { "@01RHC1", "@01RHC1", "@01RLC0", "@01RHC2" }, s.Received);
            }
        }

        [Fact]
        public void MultiChannelAlarmSettingOfflineReadsADisabledAlarm()
        {
            // A disabled DH entry read offline yields limit 10, mode 0 and DO channel 0 without
            // any command.
            using (var s = new Stand("7005"))
            {
                s.io.isOffline = true;
                s.Slot(0, "CH1_HIGH_ALARM=40DHC121F");
                float limit = 0;
                short mode = -1, doch = -1;
                Assert.Equal(0, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 1, 1, ref limit, ref mode, ref doch));
                Assert.Equal(10f, limit);
                Assert.Equal(0, mode);
                Assert.Equal(0, doch);
                Assert.Equal(15, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 0, 0, ref limit, ref mode, ref doch));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void MultiChannelAlarmSettingModbusReadsEnableModeLimitAndDOChannel()
        {
            // High channel 1 first reads enable coil 0x141. Because it is set, the mode coil 0x151
            // is read next, then limit register 0xE1, then DO-channel register 0x141. A clear mode
            // coil gives mode 1, and register 0x141 supplies DO channel 2.
            using (var s = Stand.Modbus("7005", 1))
            {
                s.Device.Coils[0x141] = true;
                s.Device.Registers[0xE1] = 800;
                s.Device.Registers[0x141] = 2;
                s.Device.Registers[0xE8] = 100;
                float limit = 0;
                short mode = -1, doch = -1;
                Assert.Equal(0, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 1, 1, ref limit, ref mode, ref doch));
                Assert.Equal(800f, limit);
                Assert.Equal(1, mode);
                Assert.Equal(2, doch);
                // a disabled low alarm: mode 0, no mode coil read
                Assert.Equal(0, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 0, 0, ref limit, ref mode, ref doch));
                Assert.Equal(100f, limit);
                Assert.Equal(0, mode);
                // For low channel 0 the enable coil and the DO register sit at 0x148, eight above
                // the high ones, and the limit sits at 0xE8.
                Assert.Equal(new[] { "01 01 01 41 00 01", "01 01 01 51 00 01", "01 03 00 E1 00 01", "01 03 01 41 00 01",
                                     "01 01 01 48 00 01", "01 03 00 E8 00 01", "01 03 01 48 00 01" }, s.Received);
            }
        }

        // ---- enable and disable alarms ----

        [Fact]
        public void AlarmsAreEnabledAndDisabled()
        {
            using (var s = new Stand("7005"))
            {
                // Each call maps to one command. The simple alarm sends EA plus L or M, a channel
                // mode sends EAM plus C and the channel, and all-off sends DA. A single alarm
                // sends DL or DH plus C and the channel, and a whole channel sends DAC plus the
                // channel.
                foreach (string c in new[] { "@01EAL", "@01EAMC2", "@01DA", "@01DLC1", "@01DHC1", "@01DAC2" }) s.Reply(c, "!01");
                Assert.Equal(0, AIProtocol.EnableSimpleAI_Alarm(s.io, ref s.p, "L"));
                Assert.Equal(0, AIProtocol.EnableAI_ChAlarmMode(s.io, ref s.p, 2, "M"));
                Assert.Equal(0, AIProtocol.DisableAI_Alarm(s.io, ref s.p, -1, -1));
                Assert.Equal(0, AIProtocol.DisableAI_Alarm(s.io, ref s.p, 0, 1));
                Assert.Equal(0, AIProtocol.DisableAI_Alarm(s.io, ref s.p, 1, 1));
                Assert.Equal(0, AIProtocol.DisableAI_ChAlarm(s.io, ref s.p, 2));
                Assert.Equal("!01", s.p.rec);
                // Channel 3 and EAM have no scripted reply, so both are sent and each returns 12.
                Assert.Equal(12, AIProtocol.DisableAI_ChAlarm(s.io, ref s.p, 3));
                Assert.Equal(12, AIProtocol.EnableSimpleAI_Alarm(s.io, ref s.p, "M"));
                Assert.Equal(new[] { "@01EAL", "@01EAMC2", "@01DA", "@01DLC1", "@01DHC1", "@01DAC2", "@01DAC3", "@01EAM" }, s.Received);
            }
        }

        [Fact]
        public void AlarmsOfflineRewriteTheEntriesTheReadsTake()
        {
            using (var s = new Stand("7005"))
            {
                // Offline, each write rewrites the entry that the matching read uses, so the read
                // that follows returns the new state without sending anything.
                s.io.isOffline = true;
                s.Slot(0, "SET_ALARM_STATUS=40DA21F", "CH2_ALARM_MODE=40DAC221F", "CH1_LOW_ALARM=40LO+02.500C1MO021F");
                short st = -1, dov = -1, div = -1, mode = -1;
                Assert.Equal(0, AIProtocol.EnableSimpleAI_Alarm(s.io, ref s.p, "M"));
                Assert.Equal("40EAM21F", s.Stored(0, "SET_ALARM_STATUS"));
                Assert.Equal(0, AIProtocol.GetSimpleAI_AlarmStatus_DIO(s.io, ref s.p, ref st, ref dov, ref div));
                Assert.Equal(1, st);
                Assert.Equal(0, AIProtocol.EnableAI_ChAlarmMode(s.io, ref s.p, 2, "L"));
                Assert.Equal("40EALC221F", s.Stored(0, "CH2_ALARM_MODE"));
                Assert.Equal(0, AIProtocol.GetAI_ChAlarmMode(s.io, ref s.p, 2, ref mode));
                Assert.Equal(2, mode);
                Assert.Equal(0, AIProtocol.DisableAI_ChAlarm(s.io, ref s.p, 2));
                Assert.Equal("40DAC221F", s.Stored(0, "CH2_ALARM_MODE"));
                // Disabling the CH1 low alarm replaces the whole LO entry with DL, dropping the
                // limit. No CH1 high entry exists, so the high disable returns 15.
                Assert.Equal(0, AIProtocol.DisableAI_Alarm(s.io, ref s.p, 0, 1));
                Assert.Equal("40DLC121F", s.Stored(0, "CH1_LOW_ALARM"));
                Assert.Equal(15, AIProtocol.DisableAI_Alarm(s.io, ref s.p, 1, 1));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void AlarmCallsOfflineOnARemote8KModuleHaveNoStoredEntry()
        {
            using (var s = new Stand("7005"))
            {
                // With remote8K set and the module offline, each call here returns 15 and nothing
                // is sent. The ID switches to DL302 before the DL-30x call.
                s.io.module.remote8K = true;
                s.io.isOffline = true;
                float limit = 0;
                short mode = 0, doch = 0;
                ushort po = 0, sa = 0;
                Assert.Equal(15, AIProtocol.GetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 0, ref limit));
                Assert.Equal(15, AIProtocol.SetLinearAI_AlarmLimit(s.io, ref s.p, 1, 50f));
                Assert.Equal(15, AIProtocol.GetMultiAI_ChAlarmSetting_HiLo(s.io, ref s.p, 1, 1, ref limit, ref mode, ref doch));
                Assert.Equal(15, AIProtocol.DisableAI_Alarm(s.io, ref s.p, 0, 1));
                Assert.Equal(15, AIProtocol.SetPower_Safe_AI(s.io, ref s.p, 2, 1));
                Assert.Equal(15, AIProtocol.GetPower_Safe_AI(s.io, ref s.p, ref po, ref sa));
                Assert.Equal(15, AIProtocol.SetSimpleAI_AlarmLimit(s.io, ref s.p, 1, 0x08, 0, -2.5f));
                s.io.module.ID = "DL302";
                Assert.Equal(15, AIProtocol.SetDL30xAlarmLimit(s.io, ref s.p, 2, 1, 5f));
                Assert.Equal(15, AIProtocol.DisableAI_ChAlarm(s.io, ref s.p, 2));
                Assert.Equal(15, AIProtocol.EnableAI_ChAlarmMode(s.io, ref s.p, 2, "L"));
                Assert.Equal(15, AIProtocol.EnableSimpleAI_Alarm(s.io, ref s.p, "M"));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void AlarmsModbusEnableAndDisableCoils()
        {
            using (var s = Stand.Modbus("7005", 1))
            {
                // Enable L writes coils 0x105 and 0x106 together with function 15 and data 03.
                // Enabling channel 2 in mode M sends two function 5 writes: enable coil 0x142 on
                // (FF00) and mode coil 0x152 off (0000).
                Assert.Equal(0, AIProtocol.EnableSimpleAI_Alarm(s.io, ref s.p, "L"));
                Assert.True(s.Device.Coils[0x105] && s.Device.Coils[0x106]);
                Assert.Equal(0, AIProtocol.EnableAI_ChAlarmMode(s.io, ref s.p, 2, "M"));
                Assert.True(s.Device.Coils[0x142]);
                Assert.Equal(0, AIProtocol.DisableAI_ChAlarm(s.io, ref s.p, 2));
                Assert.False(s.Device.Coils[0x142]);
                // The CH1 low disable clears 0x149, since low enable coils sit at 0x148 plus the
                // channel. On 7017, disabling all clears only 0x105.
                Assert.Equal(0, AIProtocol.DisableAI_Alarm(s.io, ref s.p, 0, 1));
                s.io.module.ID = "7017";
                Assert.Equal(0, AIProtocol.DisableAI_Alarm(s.io, ref s.p, -1, -1));
                Assert.False(s.Device.Coils[0x105]);
                Assert.Equal(new[] { "01 0F 01 05 00 02 01 03", "01 05 01 42 FF 00", "01 05 01 52 00 00",
                                     "01 05 01 42 00 00", "01 05 01 49 00 00", "01 05 01 05 00 00" }, s.Received);
                // useProtocol 2 and 3 return 13, and the sent count stays at six.
                s.io.useProtocol = 2;
                Assert.Equal(13, AIProtocol.EnableSimpleAI_Alarm(s.io, ref s.p, "L"));
                Assert.Equal(13, AIProtocol.DisableAI_ChAlarm(s.io, ref s.p, 2));
                s.io.useProtocol = 3;
                Assert.Equal(13, AIProtocol.DisableAI_Alarm(s.io, ref s.p, -1, -1));
                Assert.Equal(6, s.Received.Length);
            }
        }

        [Fact]
        public void AllChannelAlarmsOf7005AndZ2026InModbusWithNoTableLineAreNotSupported()
        {
            // On 7005 and on Z2026, an all-channel disable in Modbus with no table line returns
            // 13. The preset coils stay true and nothing is sent.
            using (var s = Stand.Modbus("7005", 1))
            {
                s.Device.Coils[0x147] = s.Device.Coils[0x23F] = true;
                Assert.Equal(13, AIProtocol.DisableAI_Alarm(s.io, ref s.p, 0, -1));
                s.io.module.ID = "Z2026";
                Assert.Equal(13, AIProtocol.DisableAI_Alarm(s.io, ref s.p, 1, -1));
                Assert.True(s.Device.Coils[0x147] && s.Device.Coils[0x23F]);
                Assert.Empty(s.Received);
            }
        }

        // ---- clear alarm latch ----

        [Fact]
        public void AlarmLatchIsClearedForAllOrOneChannel()
        {
            // Latch clears send CA for all channels, and CL or CH plus C and the channel
            // otherwise. Channel 3 has no reply and returns 12.
            using (var s = new Stand("7005").Reply("@01CA", "!01").Reply("@01CLC1", "!01").Reply("@01CHC2", "!01").Reply("@01CHC0", "!01"))
            {
                Assert.Equal(0, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 0, -1));
                Assert.Equal(0, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 0, 1));
                Assert.Equal(0, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 1, 2));
                Assert.Equal(12, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 0, 3));
                s.io.module.ID = "PIR130";   // all channels is its channel 0
                Assert.Equal(0, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 1, -1));
                // Offline the clear returns 0 without sending anything and without any stored
                // entry.
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 0, -1));
                Assert.Equal(new[] { "@01CA", "@01CLC1", "@01CHC2", "@01CLC3", "@01CHC0" }, s.Received);
            }
        }

        [Fact]
        public void AlarmLatchModbusCoilByModuleOrTableAndTcpIsNotSupported()
        {
            // 7026 clears channel 1's low latch by setting coil 0x1A1. 7017 with channel -1 sets
            // coil 0x107. Once a table line gives function 5 at 0x0200, the same call sets coil
            // 0x200 instead.
            using (var s = Stand.Modbus("7026", 1))
            {
                Assert.Equal(0, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 0, 1));
                Assert.True(s.Device.Coils[0x1A1]);
                s.io.module.ID = "7017";
                Assert.Equal(0, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 0, -1));
                ModbusTool.ModbusCmdList.Add("7017,ALARM_LATCH,5,0x0200");
                Assert.Equal(0, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 0, -1));
                s.io.useProtocol = 2;
                Assert.Equal(13, AIProtocol.ClearAI_AlarmLatch(s.io, ref s.p, 0, -1));
                Assert.Equal(new[] { "01 05 01 A1 FF 00", "01 05 01 07 FF 00", "01 05 02 00 FF 00" }, s.Received);
            }
        }

        // ---- PIR high alarm ----

        [Fact]
        public void PIRHighAlarmIsRead()
        {
            // The reply !0101 gives 1. Offline the result is 0 and nothing is sent, and a ?01
            // reply gives 12.
            using (var s = new Stand("PIR130").Reply("@01RAO", "!0101"))
            {
                short on = -1;
                Assert.Equal(0, AIProtocol.GetPIR_High_AlarmON(s.io, ref s.p, ref on));
                Assert.Equal(1, on);
                s.io.isOffline = true;
                Assert.Equal(0, AIProtocol.GetPIR_High_AlarmON(s.io, ref s.p, ref on));
                Assert.Equal(0, on);
                s.io.isOffline = false;
                s.Reply("@01RAO", "?01");
                Assert.Equal(12, AIProtocol.GetPIR_High_AlarmON(s.io, ref s.p, ref on));
                Assert.Equal(new[] { "@01RAO", "@01RAO" }, s.Received);
            }
            // Modbus reads coil 0x130 with function 1; useProtocol 2 returns 13.
            using (var s = Stand.Modbus("PIR130", 1))
            {
                s.Device.Coils[0x130] = true;
                short on = -1;
                Assert.Equal(0, AIProtocol.GetPIR_High_AlarmON(s.io, ref s.p, ref on));
                Assert.Equal(1, on);
                s.io.useProtocol = 2;
                Assert.Equal(13, AIProtocol.GetPIR_High_AlarmON(s.io, ref s.p, ref on));
                Assert.Equal(new[] { "01 01 01 30 00 01" }, s.Received);
            }
        }

        // ---- DL-30x alarm limit ----

        [Fact]
        public void DL30xAlarmLimitIsWholeOnTheFirstChannelsAndTwoDecimalsOnTheRest()
        {
            // The arguments are channel, high flag and value. On DL303, channel 0 is sent whole
            // with five integer digits and a trailing point (+00800.), while channel 2 gets three
            // integer digits and two decimals (-005.50). On DL301, channel 1 already uses the
            // two-decimal form.
            using (var s = new Stand("DL303").Reply("@01HI+00800.C0", "!01").Reply("@01LO-005.50C2", "!01").Reply("@01HI+025.50C1", "!01"))
            {
                Assert.Equal(0, AIProtocol.SetDL30xAlarmLimit(s.io, ref s.p, 0, 1, 800f));
                Assert.Equal(0, AIProtocol.SetDL30xAlarmLimit(s.io, ref s.p, 2, 0, -5.5f));
                s.io.module.ID = "DL301";
                Assert.Equal(0, AIProtocol.SetDL30xAlarmLimit(s.io, ref s.p, 1, 1, 25.5f));
                // The DL301 channel 0 write of 100 is sent but has no reply, so it returns 12.
                Assert.Equal(12, AIProtocol.SetDL30xAlarmLimit(s.io, ref s.p, 0, 1, 100f));
                Assert.Equal(new[] { "@01HI+00800.C0", "@01LO-005.50C2", "@01HI+025.50C1", "@01HI+00100.C0" }, s.Received);
                // Offline, the whole-number layout also goes into the stored low entry: 10 becomes
                // +00010.
                s.io.isOffline = true;
                s.Slot(0, "CH0_LOW_ALARM_LIMIT=40LO+00000.C021F");
                Assert.Equal(0, AIProtocol.SetDL30xAlarmLimit(s.io, ref s.p, 0, 0, 10f));
                Assert.Equal("40LO+00010.C021F", s.Stored(0, "CH0_LOW_ALARM_LIMIT"));
                Assert.Equal(4, s.Received.Length);
            }
            // Modbus writes 300 to 0xE1 with function 6 as 01 2C; useProtocol 2 returns 13.
            using (var s = Stand.Modbus("DL303", 3))
            {
                Assert.Equal(0, AIProtocol.SetDL30xAlarmLimit(s.io, ref s.p, 1, 1, 300f));
                Assert.Equal(300, s.Device.Registers[0xE1]);
                s.io.useProtocol = 2;
                Assert.Equal(13, AIProtocol.SetDL30xAlarmLimit(s.io, ref s.p, 1, 1, 300f));
                Assert.Equal(new[] { "01 06 00 E1 01 2C" }, s.Received);
            }
        }

        // ---- soft watchdog ----

        [Fact]
        public void SoftWatchdogIsReadInDconAndSetAndReadInModbus()
        {
            // GetSoftWDT sends ~01RD. The reply !0101 gives 1, and ?01 gives 12.
            using (var s = new Stand("7017").Reply("~01RD", "!0101"))
            {
                short en = -1;
                Assert.Equal(0, AIProtocol.SetSoftWDT(s.io, ref s.p, 1));   // a DCON AI module: nothing to send
                Assert.Equal(0, AIProtocol.GetSoftWDT(s.io, ref s.p, ref en));
                Assert.Equal(1, en);
                s.Reply("~01RD", "?01");
                Assert.Equal(12, AIProtocol.GetSoftWDT(s.io, ref s.p, ref en));
                Assert.Equal(new[] { "~01RD", "~01RD" }, s.Received);
            }
            // In Modbus both calls use coil 0x115. It is written with function 5 (FF00 on, 0000
            // off) and read back with function 1. useProtocol 3 returns 13 for both calls.
            using (var s = Stand.Modbus("7017", 1))
            {
                short en = -1;
                Assert.Equal(0, AIProtocol.SetSoftWDT(s.io, ref s.p, 1));
                Assert.True(s.Device.Coils[0x115]);
                Assert.Equal(0, AIProtocol.GetSoftWDT(s.io, ref s.p, ref en));
                Assert.Equal(1, en);
                Assert.Equal(0, AIProtocol.SetSoftWDT(s.io, ref s.p, 0));
                Assert.Equal(0, AIProtocol.GetSoftWDT(s.io, ref s.p, ref en));
                Assert.Equal(0, en);
                s.io.useProtocol = 3;
                Assert.Equal(13, AIProtocol.SetSoftWDT(s.io, ref s.p, 1));
                Assert.Equal(13, AIProtocol.GetSoftWDT(s.io, ref s.p, ref en));
                Assert.Equal(new[] { "01 05 01 15 FF 00", "01 01 01 15 00 01", "01 05 01 15 00 00", "01 01 01 15 00 01" }, s.Received);
            }
        }

        // ---- power-on and safe values ----

        [Fact]
        public void PowerOnAndSafeValuesAreSetAndRead()
        {
            // SetPower_Safe_AI with 3 and 1 is sent as ~015 followed by 03 and 01. The read ~014
            // gets !010301, which is parsed back as 3 and 1.
            using (var s = new Stand("7012").Reply("~0150301", "!01").Reply("~014", "!010301"))
            {
                ushort po = 0, sa = 0;
                Assert.Equal(0, AIProtocol.SetPower_Safe_AI(s.io, ref s.p, 3, 1));
                Assert.Equal(0, AIProtocol.GetPower_Safe_AI(s.io, ref s.p, ref po, ref sa));
                Assert.Equal(3, po);
                Assert.Equal(1, sa);
                // An online read rewrites DO_POWER_ON_SAFE_VALUE from 7E5000021F to 7E5030121F,
                // with the two-digit values replacing the zeros.
                s.Slot(0, "DO_POWER_ON_SAFE_VALUE=7E5000021F");
                Assert.Equal(0, AIProtocol.GetPower_Safe_AI(s.io, ref s.p, ref po, ref sa));
                Assert.Equal("7E5030121F", s.Stored(0, "DO_POWER_ON_SAFE_VALUE"));
                s.io.slotLocate = -1;
                s.Reply("~014", "?01");
                Assert.Equal(12, AIProtocol.GetPower_Safe_AI(s.io, ref s.p, ref po, ref sa));
                Assert.Equal(new[] { "~0150301", "~014", "~014", "~014" }, s.Received);
            }
        }

        [Fact]
        public void PowerOnAndSafeValuesOfflineUseTheSlotEntry()
        {
            using (var s = new Stand("7012"))
            {
                // Offline, the set writes 02 and 01 into the stored entry and the get parses them
                // back. With the slot emptied, both calls return 15.
                s.io.isOffline = true;
                s.Slot(0, "DO_POWER_ON_SAFE_VALUE=7E5000021F");
                ushort po = 0, sa = 0;
                Assert.Equal(0, AIProtocol.SetPower_Safe_AI(s.io, ref s.p, 2, 1));
                Assert.Equal("7E5020121F", s.Stored(0, "DO_POWER_ON_SAFE_VALUE"));
                Assert.Equal(0, AIProtocol.GetPower_Safe_AI(s.io, ref s.p, ref po, ref sa));
                Assert.Equal(2, po);
                Assert.Equal(1, sa);
                s.Slot(0);
                Assert.Equal(15, AIProtocol.SetPower_Safe_AI(s.io, ref s.p, 2, 1));
                Assert.Equal(15, AIProtocol.GetPower_Safe_AI(s.io, ref s.p, ref po, ref sa));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void PowerOnAndSafeValuesModbusWriteAndReadTheCoilsByModule()
        {
            // With doCh 2, the set uses function 15 to write two coils at 0x60 with data 01 and
            // two at 0xC0 with data 03. The get reads both blocks and returns 3 and 1. On DL302
            // the blocks move to 0x80 and 0xA0, and useProtocol 2 returns 13.
            using (var s = Stand.Modbus("7012", 3))
            {
                s.io.module.doCh = 2;
                ushort po = 0, sa = 0;
                Assert.Equal(0, AIProtocol.SetPower_Safe_AI(s.io, ref s.p, 3, 1));
                Assert.True(s.Device.Coils[0x60] && !s.Device.Coils[0x61] && s.Device.Coils[0xC0] && s.Device.Coils[0xC1]);
                Assert.Equal(0, AIProtocol.GetPower_Safe_AI(s.io, ref s.p, ref po, ref sa));
                Assert.Equal(3, po);
                Assert.Equal(1, sa);
                s.io.module.ID = "DL302";
                Assert.Equal(0, AIProtocol.SetPower_Safe_AI(s.io, ref s.p, 3, 1));
                s.io.useProtocol = 2;
                Assert.Equal(13, AIProtocol.SetPower_Safe_AI(s.io, ref s.p, 3, 1));
                Assert.Equal(new[] { "01 0F 00 60 00 02 01 01", "01 0F 00 C0 00 02 01 03", "01 01 00 60 00 02", "01 01 00 C0 00 02",
                                     "01 0F 00 80 00 02 01 01", "01 0F 00 A0 00 02 01 03" }, s.Received);
            }
        }
    }
}
