/*
 * Exercises the DIOProtocol PWM, DI-alarm, PIR, power-on and filter calls, plus the tSLProtocol
 * register calls, along three paths chosen by io state. DCON command strings go to a Stand with
 * scripted replies. Modbus requests run against the Device store of Stand.Modbus, where
 * ModbusTool.ModbusCmdList lines replace built-in addresses. With isOffline set, calls read and
 * rewrite the entries placed by Stand.Slot and inspected through Stand.Stored, sending nothing.
 * Shown codes: 0 success, 12 after a "?01" reply, 15 for no reply or no usable entry, 13 for an
 * unhandled protocol or slot module, 16 for a Modbus exception.
 */
using System;
using System.Linq;
using LANNOTRA;
using Xunit;
using static LANNOTRA.DIOProtocol;

namespace LANNOTRA.Tests
{
    public class PWMTests
    {
        [Fact]
        public void SyncPWMStartSendsYAndTheSlotForASlotModule()
        {
            // With default placement the sync start sends "$01Y1". Once moduleType is 0 and
            // slotLocate is 2, "S2" goes after the address, as in "$01S2Y0".
            using (var s = new Stand("7088").Reply("$01Y1", "!01").Reply("$01S2Y0", "!01"))
            {
                Assert.Equal(0, SyncPWMStart(s.io, ref s.p, 1));
                s.io.module.moduleType = 0;
                s.io.slotLocate = 2;
                Assert.Equal(0, SyncPWMStart(s.io, ref s.p, 0));
                Assert.Equal(new[] { "$01Y1", "$01S2Y0" }, s.Received);
            }
        }

        [Fact]
        public void SavePWMConfigSendsWAndGivesTheTimeoutBack()
        {
            // Besides sending "$01W", the call leaves io.useTimeout at 300 afterwards. The same
            // holds when it returns 13 under an unhandled protocol further down.
            using (var s = new Stand("7088").Reply("$01W", "!01"))
            {
                Assert.Equal(0, SavePWMConfig(s.io, ref s.p));
                Assert.Equal(new[] { "$01W" }, s.Received);
                Assert.Equal(300, s.io.useTimeout);
            }
        }

        [Fact]
        public void PWMAndDIStatusAreSplitIntoBits()
        {
            // In "!010305" the first hex pair after "!01" is the PWM mask and the second the DI
            // mask. Each is split low bit first over pwmCh and diCh entries. 0x03 sets outputs 0
            // and 1, and 0x05 sets inputs 0 and 2.
            using (var s = new Stand("7088").Reply("@01DI", "!010305"))
            {
                s.io.module.pwmCh = 4;
                s.io.module.diCh = 4;
                byte[] pwm = new byte[4], di = new byte[4];
                Assert.Equal(0, GetPWMDIOStatus(s.io, ref s.p, pwm, di));
                Assert.Equal(new byte[] { 1, 1, 0, 0 }, pwm);
                Assert.Equal(new byte[] { 1, 0, 1, 0 }, di);
                Assert.Equal(new[] { "@01DI" }, s.Received);
            }
        }

        [Fact]
        public void PWMDIOStatusOverModbusReturnsAFailedPWMRead()
        {
            // the stand-in serves no function 70: an exception reply (16)
            using (var s = Stand.Modbus("7088", 2))
            {
                // With PWM_ON_STATUS mapped to function 70 at 0x0000, the first request fails with
                // 16. Received shows that the DI read is never sent after it.
                s.io.module.pwmCh = s.io.module.diCh = 8;
                ModbusTool.ModbusCmdList.Add("7088,PWM_ON_STATUS,70,0x0000");
                Assert.Equal(16, GetPWMDIOStatus(s.io, ref s.p, new byte[8], new byte[8]));
                Assert.Equal(new[] { "01 46 00 00 00 08" }, s.Received);
            }
        }

        [Fact]
        public void DIEnableMaskIsHexAndDIConnectionIsOneDigit()
        {
            // The mask goes out as two hex digits, "$01D1A", and is read back from "1A". 0x1A is
            // binary 00011010, so bits 1, 3 and 4 are set across diCh 8. The connection is one
            // digit after "LC0" and is read back with "LC1".
            using (var s = new Stand("7088").Reply("$01D1A", "!01").Reply("$01D", "!011A")
                                             .Reply("$01LC01", "!01").Reply("$01LC1", "!011"))
            {
                s.io.module.diCh = 8;
                uint mask = 0;
                short conn = 0;
                byte[] bits = new byte[8];
                Assert.Equal(0, EnableDICh(s.io, ref s.p, 0x1A));
                Assert.Equal(0, GetEnableDICh(s.io, ref s.p, ref mask, bits));
                Assert.Equal(0x1Au, mask);
                Assert.Equal(new byte[] { 0, 1, 0, 1, 1, 0, 0, 0 }, bits);
                Assert.Equal(0, SetDIConnection(s.io, ref s.p, 1));
                Assert.Equal(0, GetDIConnection(s.io, ref s.p, ref conn));
                Assert.Equal(1, conn);
                Assert.Equal(new[] { "$01D1A", "$01D", "$01LC01", "$01LC1" }, s.Received);
            }
        }

        [Fact]
        public void ONDelayIsCappedAtThreeSecondsAndReadBack()
        {
            // The delay is written as four hex digits after "LC2", so 200 becomes 00C8. 5000 is
            // held to 3000, sent as 0BB8. The read sends "LC3" and parses "00C8" back to 200.
            using (var s = new Stand("LC101").Reply("$01LC200C8", "!01").Reply("$01LC20BB8", "!01").Reply("$01LC3", "!0100C8"))
            {
                short delay = 0;
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 200));
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 5000));
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(200, delay);
                Assert.Equal(new[] { "$01LC200C8", "$01LC20BB8", "$01LC3" }, s.Received);
            }
        }

        [Fact]
        public void ONDelayOfAPIR230EFromFirmware306IsTextAndBeforeItBinary()
        {
            using (var s = new Stand("PIR230E").Reply("$01LC2C00C8", "!01"))
            {
                s.io.useTimeout = 100;
                s.io.module.Firmware = "B3.06";
                // At firmware B3.06 the text command carries a C after LC2, as "$01LC2C00C8".
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 200));
                Assert.Equal("$01LC2C00C8", s.p.cmd);
                // up to firmware 3.05, and on a PIR130, a 13-byte binary frame from A5 with no CR
                const string frame = "A5 49 43 50 30 31 57 30 45 43 38 30 30";   // "ICP01W0E", then 200 ms (00C8h) as C, 8, 0, 0
                s.Reply(frame, "!01");
                // At B3.05 the call sends the binary frame instead, sets p.cmdType to 100 and
                // keeps the reply "!01" in p.rec. After the module ID changes, the frame goes out
                // even at B4.00, so the firmware check alone does not decide the form.
                s.io.module.Firmware = "B3.05";
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 200));
                Assert.Equal(100, s.p.cmdType);
                Assert.Equal("!01", s.p.rec);
                s.io.module.ID = "PIR130";
                s.io.module.Firmware = "B4.00";
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 200));
                Assert.Equal(new[] { "$01LC2C00C8", frame, frame }, s.Received);

                // a PIR's stored entry keeps the C after LC2, also where an online read rewrites it
                s.io.module.ID = "PIR230E";
                s.io.module.Firmware = "B3.06";
                // This online read's reply "!010457" rewrites the stored entry's digits from 0000
                // to 0457 and keeps its C. Offline, the read parses the stored 0457 as hex, 1111.
                // The set of 300 then writes 012C, which is 300 in hex, into the entry. Neither
                // offline call sends anything, so only "$01LC3" joins Received.
                s.Slot(1, "SET_POWERON_DELAY=24LC2C000021F").Reply("$01LC3", "!010457");
                short delay = 0;
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal("24LC2C045721F", s.Stored(1, "SET_POWERON_DELAY"));
                s.io.isOffline = true;
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(1111, delay);
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 300));
                Assert.Equal("24LC2C012C21F", s.Stored(1, "SET_POWERON_DELAY"));
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(300, delay);
                Assert.Equal(new[] { "$01LC2C00C8", frame, frame, "$01LC3" }, s.Received);
            }
        }

        [Fact]
        public void ONDelayOfABinaryPIRIsKeptInTheSlotList()
        {
            const string frame = "A5 49 43 50 30 31 57 30 45 43 38 30 30";   // 200 ms
            // For this module ID the online set sends the frame and also writes 00C8 into the
            // stored entry. Offline, the set of 300 only changes the entry, and the read returns
            // that value, so the frame is the single command sent.
            using (var s = new Stand("PIR130").Slot(1, "SET_POWERON_DELAY=24LC2C000021F").Reply(frame, "!01"))
            {
                short delay = 0;
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 200));
                Assert.Equal("24LC2C00C821F", s.Stored(1, "SET_POWERON_DELAY"));
                s.io.isOffline = true;
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 300));
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(300, delay);
                Assert.Equal(new[] { frame }, s.Received);
            }
        }

        [Fact]
        public void ContinueModeIsReadPerChannel()
        {
            using (var s = new Stand("7088").Reply("$01C1M", "!011"))
            {
                short mode = 0;
                // Channel 1's mode is read with "C1M", and the single digit after the header is
                // the mode.
                Assert.Equal(0, GetPWMContinueMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(1, mode);
                Assert.Equal(new[] { "$01C1M" }, s.Received);
            }
        }

        [Fact]
        public void PulseCountIsFourHexDigits()
        {
            using (var s = new Stand("7088").Reply("$01C2P0064", "!01").Reply("$01C2P", "!0100C8"))
            {
                int cnt = 0;
                // 100 goes out as four hex digits, 0064, and the reply 00C8 reads back as 200.
                Assert.Equal(0, SetPWMPulseCount(s.io, ref s.p, 2, 100));
                Assert.Equal(0, GetPWMPulseCount(s.io, ref s.p, 2, ref cnt));
                Assert.Equal(200, cnt);
                Assert.Equal(new[] { "$01C2P0064", "$01C2P" }, s.Received);
            }
        }


        [Fact]
        public void PulseCountInModbusIsUnsigned()
        {
            using (var s = Stand.Modbus("7088", 3))
            {
                // The line places channel 2 at 0x0300 + 2 = 0x302, read with function 3. 40000 is
                // above 32767, yet it comes back as 40000, not as a negative 16-bit value.
                ModbusTool.ModbusCmdList.Add("7088,PULSE_COUNT,3,0x0300");
                s.Device.Registers[0x302] = 40000;
                int cnt = 0;
                Assert.Equal(0, GetPWMPulseCount(s.io, ref s.p, 2, ref cnt));
                Assert.Equal(40000, cnt);
            }
        }

        [Fact]
        public void DITriggerConfigIsWrittenAndRead()
        {
            using (var s = new Stand("7088").Reply("$01C0T2", "!01").Reply("$01C0T", "!012"))
            {
                short config = 0;
                // Config 2 for channel 0 is one digit after "C0T", and the read takes the digit
                // after the header.
                Assert.Equal(0, SetPWMDITriggerConfig(s.io, ref s.p, 0, 2));
                Assert.Equal(0, GetPWMDITriggerConfig(s.io, ref s.p, 0, ref config));
                Assert.Equal(2, config);
                Assert.Equal(new[] { "$01C0T2", "$01C0T" }, s.Received);
            }
        }


        [Fact]
        public void DITriggerConfigInModbusKeepsAFailedEnableAndReadsState2Back()
        {
            var p = new CmdDebug();
            // The first byte string given to DIOTests.Peer, "01 85 04", is function 5 with its top
            // bit set: an exception to the enable-coil write. That failure's 16 is what
            // SetPWMDITriggerConfig returns. On the Device, config 2 for channel 1 turns coil
            // 0x381 on and coil 0x3A1 off. The read takes eight coils from 0x380 and one from
            // 0x3A1 and returns 2.
            CIO io = DIOTests.Peer("7088", "01 85 04", "01 05 03 A1 FF 00");
            Assert.Equal(16, SetPWMDITriggerConfig(io, ref p, 1, 1));
            io.Close();
            using (var s = Stand.Modbus("7088", 1))
            {
                short trig = 0;
                Assert.Equal(0, SetPWMDITriggerConfig(s.io, ref s.p, 1, 2));
                Assert.Equal(0, GetPWMDITriggerConfig(s.io, ref s.p, 1, ref trig));
                Assert.Equal(2, trig);
                Assert.Equal(new[] { "01 05 03 81 FF 00", "01 05 03 A1 00 00", "01 01 03 80 00 08", "01 01 03 A1 00 01" }, s.Received);
            }
        }

        [Fact]
        public void PWMStartSendsTheOutputsAsDO()
        {
            using (var s = new Stand("7088").Reply("@01DO05", "!01"))
            {
                // The output mask goes as two hex digits after "@01DO".
                Assert.Equal(0, SetPWMStart(s.io, ref s.p, 0x05));
                Assert.Equal(new[] { "@01DO05" }, s.Received);
            }
        }

        [Fact]
        public void SyncChannelIsWrittenAndRead()
        {
            using (var s = new Stand("7088").Reply("$01C3N1", "!01").Reply("$01C3N", "!011"))
            {
                short sync = 0;
                // Sync 1 for channel 3 is one digit after "C3N", and the read takes the single
                // reply digit.
                Assert.Equal(0, SetPWMSynChannel(s.io, ref s.p, 3, 1));
                Assert.Equal(0, GetPWMSynChannel(s.io, ref s.p, 3, ref sync));
                Assert.Equal(1, sync);
                Assert.Equal(new[] { "$01C3N1", "$01C3N" }, s.Received);
            }
        }

        [Fact]
        public void PIRONDelayIsWrittenAndRead()
        {
            using (var s = new Stand("PIR230E").Reply("$01LC7C00A", "!01").Reply("$01LC8C0", "!010A"))
            {
                short delay = 0;
                // The PIR delay uses "LC7" followed by C and three hex digits, so 10 becomes 00A.
                // The read sends "LC8C0" and takes "0A" as hex.
                Assert.Equal(0, SetPIR_ONDelayTime(s.io, ref s.p, 10));
                Assert.Equal(0, GetPIR_ONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(10, delay);
                Assert.Equal(new[] { "$01LC7C00A", "$01LC8C0" }, s.Received);
            }
        }

        [Fact]
        public void PIRBuzzerIsWrittenAndRead()
        {
            using (var s = new Stand("PIR230E").Reply("$01LC9C001", "!01").Reply("$01LCAC0", "!0101"))
            {
                short mode = 0;
                // The buzzer mode is three hex digits after "LC9C", and it is read with "LCAC0".
                Assert.Equal(0, SetPIR_BuzzerMode(s.io, ref s.p, 1));
                Assert.Equal(0, GetPIR_BuzzerMode(s.io, ref s.p, ref mode));
                Assert.Equal(1, mode);
                Assert.Equal(new[] { "$01LC9C001", "$01LCAC0" }, s.Received);
            }
        }

        [Fact]
        public void PIRSensitivityIsWrittenAndRead()
        {
            using (var s = new Stand("PIR230E").Reply("$01LCBC005", "!01").Reply("$01LCCC0", "!0105"))
            {
                short value = 0;
                // Sensitivity is written after "LCBC" and read with "LCCC0", both as hex.
                Assert.Equal(0, Set_PIR_Sensitivity(s.io, ref s.p, 5));
                Assert.Equal(0, Get_PIR_Sensitivity(s.io, ref s.p, ref value));
                Assert.Equal(5, value);
                Assert.Equal(new[] { "$01LCBC005", "$01LCCC0" }, s.Received);
            }
        }

        [Fact]
        public void PIRLuminanceIsHex()
        {
            using (var s = new Stand("PIR230E").Reply("$01LC5C032", "!01").Reply("$01LC6C0", "!0132"))
            {
                short value = 0;
                // 50 goes out as 032, and the reply "32" reads as hex, 50 rather than decimal 32.
                Assert.Equal(0, SetPIR_Luminance(s.io, ref s.p, 50));
                Assert.Equal(0, GetPIR_Luminance(s.io, ref s.p, ref value));
                Assert.Equal(50, value);
                Assert.Equal(new[] { "$01LC5C032", "$01LC6C0" }, s.Received);
            }
        }

        [Fact]
        public void PWMAndPIRCallsTakeAnErrorReplyAsError12()
        {
            // the stand-in answers ?01 to a command it has no line for, and nothing to $01Y0
            using (var s = new Stand("LC101").Reply("$01Y0", ""))
            {
                // v starts at 7, so the later assert shows that no failing getter wrote it. The
                // single 15 belongs to the sync start with 0, whose scripted reply is empty.
                short v = 7;
                Assert.Equal(new short[] { 12, 15, 12, 12, 12, 12, 12, 12, 12 }, new[] {
                    SyncPWMStart(s.io, ref s.p, 1), SyncPWMStart(s.io, ref s.p, 0), SetDIConnection(s.io, ref s.p, 1),
                    GetDIConnection(s.io, ref s.p, ref v), SetONDelayTime(s.io, ref s.p, 200), GetONDelayTime(s.io, ref s.p, ref v),
                    SetPIR_Luminance(s.io, ref s.p, 50), GetPIR_Luminance(s.io, ref s.p, ref v), SetPIR_ONDelayTime(s.io, ref s.p, 10) });
                Assert.Equal(7, v);
            }
        }

        [Fact]
        public void PowerOnValueIsDisabledAndItsStatusRead()
        {
            using (var s = new Stand("87041").Reply("~01S25PC", "!01").Reply("~01S24PS", "!011"))
            {
                // With only slotLocate set to 2, both commands still carry a slot field. The
                // disable sends "~01S25PC" and the status read sends "~01S24PS", whose one-digit
                // reply 1 is the status.
                s.io.slotLocate = 2;
                short status = 0;
                Assert.Equal(0, DisablePowerOnValue(s.io, ref s.p));
                Assert.Equal(0, GetPowerONStatus(s.io, ref s.p, ref status));
                Assert.Equal(1, status);
                Assert.Equal(new[] { "~01S25PC", "~01S24PS" }, s.Received);
            }
        }

        [Fact]
        public void UIOConfigIsWrittenWithHashAndReadAsBits()
        {
            using (var s = new Stand("87041").Reply("#01S2U00F0", ">").Reply("$01S2U2", "!0100F0"))
            {
                s.io.slotLocate = 2;
                ushort config = 0;
                byte[] bits = new byte[16];
                // The config write uses '#' and accepts the bare ">" reply. The read uses '$' with
                // "U2" and parses "00F0" as hex, setting entries 4 to 7, low bit first, in the
                // 16-entry array.
                Assert.Equal(0, SetUIOConfig(s.io, ref s.p, 0x00F0));
                Assert.Equal(0, GetUIOConfig(s.io, ref s.p, ref config, bits));
                Assert.Equal(0x00F0, config);
                Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, bits);
                Assert.Equal(new[] { "#01S2U00F0", "$01S2U2" }, s.Received);
            }
        }


        [Fact]
        public void UIOConfigErrorReplyIsError12()
        {
            using (var s = new Stand("87041").Reply("$01S2U2", "?01"))
            {
                s.io.slotLocate = 2;
                ushort config = 7;
                // config starts at 7 and still holds 7 after the 12.
                Assert.Equal(12, GetUIOConfig(s.io, ref s.p, ref config, new byte[16]));
                Assert.Equal(7, config);
            }
        }

        [Fact]
        public void DIShortCircuitAndAlarmConfigAreMasks()
        {
            using (var s = new Stand("87018R").Reply("@01AS03", "!01").Reply("@01AS", "!0103")
                                               .Reply("@01AD05", "!01").Reply("@01AD", "!0105").Reply("$01B", "!012"))
            {
                s.io.module.diCh = 3;
                uint val = 0;
                byte[] bits = new byte[3];
                // Both alarm configs are two hex digits after "AS" or "AD". The reads split "03"
                // into {1, 1, 0} and "05" into {1, 0, 1} across diCh 3. ReadDIShortCircuit uses
                // "$01B" and returns the reply digit 2 as its value.
                Assert.Equal(0, SetDIChShortCircuitAlarmConig(s.io, ref s.p, 3));
                Assert.Equal(0, GetDIChShortCircuitAlarmConig(s.io, ref s.p, ref val, bits));
                Assert.Equal(3u, val);
                Assert.Equal(new byte[] { 1, 1, 0 }, bits);
                Assert.Equal(0, SetDIChAlarmConig(s.io, ref s.p, 5));
                Assert.Equal(0, GetDIChAlarmConig(s.io, ref s.p, ref val, bits));
                Assert.Equal(new byte[] { 1, 0, 1 }, bits);
                Assert.Equal(0, ReadDIShortCircuit(s.io, ref s.p, ref val, bits));
                Assert.Equal(2u, val);
                Assert.Equal(new[] { "@01AS03", "@01AS", "@01AD05", "@01AD", "$01B" }, s.Received);
            }
        }

        [Fact]
        public void DIAlarmStatusIsReadAndItsLatchCleared()
        {
            using (var s = new Stand("87018R").Reply("@01DI", "!0120302").Reply("@01CA", "!01"))
            {
                s.io.module.diCh = 3;
                short status = 0;
                uint shortAlarm = 0, diAlarm = 0;
                byte[] shortBits = new byte[3], diBits = new byte[3];
                // "!0120302" splits into status 2, short-circuit mask 03 and DI mask 02, and the
                // DI mask gives diBits {0, 1, 0}.
                Assert.Equal(0, ReadDIAlarmStatus(s.io, ref s.p, ref status, ref shortAlarm, ref diAlarm, shortBits, diBits));
                Assert.Equal(2, status);
                Assert.Equal(3u, shortAlarm);
                Assert.Equal(new byte[] { 0, 1, 0 }, diBits);
                Assert.Equal(0, ClearDIAlarmLatch(s.io, ref s.p));
                Assert.Equal(new[] { "@01DI", "@01CA" }, s.Received);
            }
        }


        [Fact]
        public void PIRAndDIAlarmErrorRepliesAreError12AndLeaveTheValue()
        {
            // the stand-in answers ?01 to a command it has no line for, and nothing to @01AD05
            using (var s = new Stand("87018R").Reply("@01AD05", ""))
            {
                short v = 7;
                uint u = 7;
                byte[] bits = new byte[3];
                // v and u starting at 7 show that no failed getter wrote them. The empty reply to
                // "@01AD05" gives the lone 15 at the end.
                Assert.Equal(new short[] { 12, 12, 12, 12, 12, 12, 12, 12, 15 }, new[] {
                    GetPIR_ONDelayTime(s.io, ref s.p, ref v), SetPIR_BuzzerMode(s.io, ref s.p, 1), GetPIR_BuzzerMode(s.io, ref s.p, ref v),
                    Set_PIR_Sensitivity(s.io, ref s.p, 5), Get_PIR_Sensitivity(s.io, ref s.p, ref v),
                    GetDIChShortCircuitAlarmConig(s.io, ref s.p, ref u, bits), SetDIChShortCircuitAlarmConig(s.io, ref s.p, 3),
                    ReadDIShortCircuit(s.io, ref s.p, ref u, bits), SetDIChAlarmConig(s.io, ref s.p, 5) });
                Assert.Equal(7, v);
                Assert.Equal(7u, u);
            }
        }

        [Fact]
        public void DIAlarmStatusMasksAreHex()
        {
            using (var s = new Stand("87018R").Reply("@01DI", "!011050A"))
            {
                s.io.module.diCh = 4;
                short status = 0;
                uint shortAlarm = 0, diAlarm = 0;
                byte[] shortBits = new byte[4], diBits = new byte[4];
                // In "!011050A" both masks are hex: status 1, short mask 05 and DI mask 0A, that
                // is 10. DI bits 1 and 3 are therefore set.
                Assert.Equal(0, ReadDIAlarmStatus(s.io, ref s.p, ref status, ref shortAlarm, ref diAlarm, shortBits, diBits));
                Assert.Equal(new uint[] { 1, 5, 10 }, new[] { (uint)status, shortAlarm, diAlarm });
                Assert.Equal(new byte[] { 0, 1, 0, 1 }, diBits);
            }
        }

        [Fact]
        public void DIAlarmModeIsDisabledMomentaryOrLatched()
        {
            using (var s = new Stand("87018R").Reply("@01DA", "!01").Reply("@01EAM", "!01").Reply("@01EAL", "!01"))
            {
                // Mode 0 disables with "@01DA", while the byte 'M' or 'L' is appended after
                // "@01EA".
                Assert.Equal(0, SetDIAlarmMode(s.io, ref s.p, 0));
                Assert.Equal(0, SetDIAlarmMode(s.io, ref s.p, (byte)'M'));
                Assert.Equal(0, SetDIAlarmMode(s.io, ref s.p, (byte)'L'));
                Assert.Equal(new[] { "@01DA", "@01EAM", "@01EAL" }, s.Received);
            }
        }

        [Fact]
        public void DOPWMModeSendsGroup1ThenGroup0()
        {
            using (var s = new Stand("7088").Reply("$01PM0102", "!01").Reply("$01PM", "!010304"))
            {
                byte g0 = 0, g1 = 0;
                // The first value is group 0 and the second group 1, yet group 1 is sent first, so
                // (2, 1) becomes "0102". The read splits "0304" the same way, g1 3 and then g0 4.
                Assert.Equal(0, SetDOPWMMode(s.io, ref s.p, 2, 1));
                Assert.Equal(0, GetDOPWMMode(s.io, ref s.p, ref g0, ref g1));
                Assert.Equal(3, g1);
                Assert.Equal(4, g0);
                Assert.Equal(new[] { "$01PM0102", "$01PM" }, s.Received);
            }
        }

        [Fact]
        public void DIFilterTimeIsWrittenAndRead()
        {
            using (var s = new Stand("7088").Reply("~01SF0A", "!01").Reply("~01SF", "!0114"))
            {
                short time = 0;
                // 10 goes out as hex 0A after "~01SF", and the reply 14 is hex, 20.
                Assert.Equal(0, SetDIFIlterTime(s.io, ref s.p, 10));
                Assert.Equal(0, GetDIFIlterTime(s.io, ref s.p, ref time));
                Assert.Equal(20, time);
                Assert.Equal(new[] { "~01SF0A", "~01SF" }, s.Received);
            }
        }

        [Fact]
        public void DIFilterTimeOfASlotModuleHasNoDCONCommand()
        {
            using (var s = new Stand("87018R").Slot(3, "SET_FILTER_WIDTH=7ESF0021F"))
            {
                s.io.module.moduleType = 0;
                // A slot module with moduleType 0 gets 13 here. The stored entry keeps its old
                // text, and nothing is sent.
                Assert.Equal(13, SetDIFIlterTime(s.io, ref s.p, 10));
                Assert.Equal("7ESF0021F", s.Stored(3, "SET_FILTER_WIDTH"));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void StackLightDIFilterUsesItsTableLineOnly()
        {
            using (var s = Stand.Modbus("SL1", 2))
            {
                short filter = -1;
                // Without a DI_FILTER line the getter returns 0, leaves filter at -1 and sends
                // nothing. Once the line gives function 3 at 0x0100, the set writes 5 there with
                // function 6 and the get reads it with function 3.
                Assert.Equal(0, tSLProtocol.GetStackLightDI_Filter(s.io, ref s.p, ref filter));
                Assert.Equal(-1, filter);
                Assert.Empty(s.Received);
                ModbusTool.ModbusCmdList.Add("SL1,DI_FILTER,3,0x0100");
                Assert.Equal(0, tSLProtocol.SetStackLightDI_Filter(s.io, ref s.p, 5));
                Assert.Equal(5, s.Device.Registers[0x100]);
                Assert.Equal(0, tSLProtocol.GetStackLightDI_Filter(s.io, ref s.p, ref filter));
                Assert.Equal(5, filter);
                Assert.Equal(new[] { "01 06 01 00 00 05", "01 03 01 00 00 01" }, s.Received);
            }
        }

        [Fact]
        public void StackLightChangeIntervalAndCountAreRegisters()
        {
            using (var s = Stand.Modbus("SL1", 2))
            {
                ModbusTool.ModbusCmdList.Add("SL1,CHANGE_INTERVAL,3,0x0101");
                ModbusTool.ModbusCmdList.Add("SL1,CHANGE_COUNT,4,0x0102");
                short interval = 0;
                int count = 0;
                // Both sets write with function 6, while each read uses its own line's function: 3
                // for the interval at 0x0101 and 4 for the count at 0x0102. 30 goes out as 0x1E.
                Assert.Equal(0, tSLProtocol.SetStackLightDI_ChangeInterval(s.io, ref s.p, 30));
                Assert.Equal(0, tSLProtocol.SetStackLightDI_ChangeCount(s.io, ref s.p, 7));
                Assert.Equal(0, tSLProtocol.GetStackLightDI_ChangeInterval(s.io, ref s.p, ref interval));
                Assert.Equal(0, tSLProtocol.GetStackLightDI_ChangeCount(s.io, ref s.p, ref count));
                Assert.Equal(30, interval);
                Assert.Equal(7, count);
                Assert.Equal(new[] { "01 06 01 01 00 1E", "01 06 01 02 00 07", "01 03 01 01 00 01", "01 04 01 02 00 01" }, s.Received);
            }
        }

        [Fact]
        public void StackLightCombinatorialCodeAndTimeAreAtTheirItemsRegisters()
        {
            using (var s = Stand.Modbus("SL1", 2))
            {
                s.Device.Registers[8] = 0x5678;
                s.Device.Registers[9] = 0x1234;
                ushort code = 0;
                uint time = 0;
                // Item 2's code sits at register 0x125; it is written with function 6 and read
                // with function 4. Item 1's time is two registers from 8, read with function 4,
                // low word first. 0x5678 at 8 and 0x1234 at 9 give 0x12345678.
                Assert.Equal(0, tSLProtocol.SetStackLight_CombinatorialCode(s.io, ref s.p, 2, 0x0123));
                Assert.Equal(0, tSLProtocol.GetStackLight_CombinatorialCode(s.io, ref s.p, 2, ref code));
                Assert.Equal(0x0123, code);
                Assert.Equal(0, tSLProtocol.GetStackLight_CombinatorialTime(s.io, ref s.p, 1, ref time));
                Assert.Equal(0x12345678u, time);
                Assert.Equal(new[] { "01 06 01 25 01 23", "01 04 01 25 00 01", "01 04 00 08 00 02" }, s.Received);
            }
        }

        [Fact]
        public void PWMModbusFallbackAddressesMeetInTheStore()
        {
            using (var s = Stand.Modbus("7088", 1))
            {
                s.io.module.pwmCh = 8;
                s.io.module.diCh = 8;
                // With no table lines each call uses its built-in address, and since the getters
                // read the same Device store, they return what the setters wrote. Coil 0x22 is DI
                // input 2 in the read of eight coils from 0x20. Coil 0x361 is channel 1's continue
                // mode.
                s.Device.Coils[0x22] = true;
                s.Device.Coils[0x361] = true;
                // Sync start turns coil 0x121 on and save turns coil 0x120 on. SetPWMStart writes
                // eight coils from 0 with function 15 and byte 0x05, read back later as outputs 0
                // and 2.
                Assert.Equal(0, SyncPWMStart(s.io, ref s.p, 1));
                Assert.Equal(0, SavePWMConfig(s.io, ref s.p));
                Assert.Equal(0, SetPWMStart(s.io, ref s.p, 0x05));
                // Channel 2's pulse count goes to register 0x322, and channel 3's sync goes to
                // coil 0x3C3. Trigger config 1 for channel 1 turns both 0x381 and 0x3A1 on. The DI
                // connection is coil 0x111, and the on delay is register 0x1F1, with 200 written
                // as 0xC8.
                Assert.Equal(0, SetPWMPulseCount(s.io, ref s.p, 2, 100));
                Assert.Equal(0, SetPWMSynChannel(s.io, ref s.p, 3, 1));
                Assert.Equal(0, SetPWMDITriggerConfig(s.io, ref s.p, 1, 1));
                Assert.Equal(0, SetDIConnection(s.io, ref s.p, 1));
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 200));

                byte[] pwm = new byte[8], di = new byte[8];
                int cnt = 0;
                short sync = 0, trig = 0, mode = 0, conn = 0, delay = 0;
                // The sync read takes eight coils from 0x3C0 and picks channel 3. The trigger read
                // takes eight coils from 0x380 and then the single state coil 0x3A1.
                Assert.Equal(0, GetPWMDIOStatus(s.io, ref s.p, pwm, di));
                Assert.Equal(0, GetPWMPulseCount(s.io, ref s.p, 2, ref cnt));
                Assert.Equal(0, GetPWMSynChannel(s.io, ref s.p, 3, ref sync));
                Assert.Equal(0, GetPWMDITriggerConfig(s.io, ref s.p, 1, ref trig));
                Assert.Equal(0, GetPWMContinueMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(0, GetDIConnection(s.io, ref s.p, ref conn));
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 0, 0, 0 }, pwm);
                Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 0, 0, 0 }, di);
                Assert.Equal(new object[] { 100, (short)1, (short)1, (short)1, (short)1, (short)200 },
                             new object[] { cnt, sync, trig, mode, conn, delay });
                Assert.True(s.Device.Coils[0x121] && s.Device.Coils[0x120] && s.Device.Coils[0x3A1]);
                Assert.Equal(new[] {
                    "01 05 01 21 FF 00", "01 05 01 20 FF 00", "01 0F 00 00 00 08 01 05", "01 06 03 22 00 64",
                    "01 05 03 C3 FF 00", "01 05 03 81 FF 00", "01 05 03 A1 FF 00", "01 05 01 11 FF 00",
                    "01 06 01 F1 00 C8", "01 01 00 00 00 08", "01 01 00 20 00 08", "01 03 03 22 00 01",
                    "01 01 03 C0 00 08", "01 01 03 80 00 08", "01 01 03 A1 00 01", "01 01 03 61 00 01",
                    "01 01 01 11 00 01", "01 03 01 F1 00 01" }, s.Received);
            }
        }

        [Fact]
        public void PWMModbusTableLinesGiveTheAddresses()
        {
            using (var s = Stand.Modbus("7088", 3))
            {
                // Each line moves one item. Sync start and channel 3's sync both count from
                // 0x0200, so they hit coils 0x200 and 0x203. Channel 2's pulse count lands at
                // 0x302. The on delay has no channel, so it uses 0x0310 itself. Channel 1's
                // trigger enable and state are coils 0x401 and 0x411, and config 2 writes the
                // state off.
                ModbusTool.ModbusCmdList.AddRange(new[] {
                    "7088,SYNC_PWM,1,0x0200", "7088,PULSE_COUNT,3,0x0300", "7088,ON_DELAY_TIME,3,0x0310",
                    "7088,ENABLE_DI_TRIGGER,1,0x0400", "7088,DI_TRIGGER_STATE,1,0x0410" });
                int cnt = 0;
                short sync = 0, trig = 0, delay = 0;
                Assert.Equal(0, SyncPWMStart(s.io, ref s.p, 1));
                Assert.Equal(0, SetPWMSynChannel(s.io, ref s.p, 3, 1));
                Assert.Equal(0, GetPWMSynChannel(s.io, ref s.p, 3, ref sync));
                Assert.Equal(0, SetPWMPulseCount(s.io, ref s.p, 2, 100));
                Assert.Equal(0, GetPWMPulseCount(s.io, ref s.p, 2, ref cnt));
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 200));
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(0, SetPWMDITriggerConfig(s.io, ref s.p, 1, 2));
                Assert.Equal(0, GetPWMDITriggerConfig(s.io, ref s.p, 1, ref trig));
                Assert.Equal(new object[] { (short)1, 100, (short)200, (short)2 }, new object[] { sync, cnt, delay, trig });
                Assert.Equal(new[] {
                    "01 05 02 00 FF 00", "01 05 02 03 FF 00", "01 01 02 03 00 01", "01 06 03 02 00 64",
                    "01 03 03 02 00 01", "01 06 03 10 00 C8", "01 03 03 10 00 01", "01 05 04 01 FF 00",
                    "01 05 04 11 00 00", "01 01 04 01 00 01", "01 01 04 11 00 01" }, s.Received);
            }
        }

        [Fact]
        public void PIRModbusFallbacksAndTableLines()
        {
            using (var s = Stand.Modbus("PIR230E", 1))
            {
                short delay = 0, buzzer = 0, sens = 0, lum = 0;
                // Without lines, the PIR delay is register 0x1F1, the same register the on delay
                // uses in the test before. The buzzer is coil 0x112. Sensitivity and luminance run
                // after their lines are added, at 0x120 and 0x121 with function 3 reads.
                Assert.Equal(0, SetPIR_ONDelayTime(s.io, ref s.p, 10));
                Assert.Equal(0, GetPIR_ONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(0, SetPIR_BuzzerMode(s.io, ref s.p, 1));
                Assert.Equal(0, GetPIR_BuzzerMode(s.io, ref s.p, ref buzzer));
                ModbusTool.ModbusCmdList.Add("PIR230E,PIR_SENSITIVITY,3,0x0120");
                ModbusTool.ModbusCmdList.Add("PIR230E,PIR_LUMINANCE,3,0x0121");
                Assert.Equal(0, Set_PIR_Sensitivity(s.io, ref s.p, 5));
                Assert.Equal(0, Get_PIR_Sensitivity(s.io, ref s.p, ref sens));
                Assert.Equal(0, SetPIR_Luminance(s.io, ref s.p, 50));
                Assert.Equal(0, GetPIR_Luminance(s.io, ref s.p, ref lum));
                Assert.Equal(new short[] { 10, 1, 5, 50 }, new[] { delay, buzzer, sens, lum });
                Assert.Equal(new[] {
                    "01 06 01 F1 00 0A", "01 03 01 F1 00 01", "01 05 01 12 FF 00", "01 01 01 12 00 01",
                    "01 06 01 20 00 05", "01 03 01 20 00 01", "01 06 01 21 00 32", "01 03 01 21 00 01" }, s.Received);
            }
        }

        [Fact]
        public void DIAlarmModbusFallbacks()
        {
            using (var s = Stand.Modbus("87018R", 1))
            {
                s.io.module.diCh = 3;
                // Short-circuit and alarm configs are written with function 15 over three coils
                // from 0x228 and 0x220, then read with function 2. ReadDIShortCircuit reads three
                // from 0xE0, so coil 0xE1 gives 2. ReadDIAlarmStatus reads coils 0x105 and 0x106,
                // both set giving status 2. It then reads three from 0x248 and from 0x240, giving
                // short mask 1 and DI mask 2. Clearing the latch sets coil 0x119.
                s.Device.Coils[0xE1] = true;
                s.Device.Coils[0x105] = s.Device.Coils[0x106] = true;
                s.Device.Coils[0x248] = s.Device.Coils[0x241] = true;
                uint val = 0, shortAlarm = 0, diAlarm = 0;
                short status = 0;
                byte[] bits = new byte[3], shortBits = new byte[3], diBits = new byte[3];
                Assert.Equal(0, SetDIChShortCircuitAlarmConig(s.io, ref s.p, 3));
                Assert.Equal(0, GetDIChShortCircuitAlarmConig(s.io, ref s.p, ref val, bits));
                Assert.Equal(3u, val);
                Assert.Equal(0, SetDIChAlarmConig(s.io, ref s.p, 5));
                Assert.Equal(0, GetDIChAlarmConig(s.io, ref s.p, ref val, bits));
                Assert.Equal(5u, val);
                Assert.Equal(0, ReadDIShortCircuit(s.io, ref s.p, ref val, bits));
                Assert.Equal(2u, val);
                Assert.Equal(0, ReadDIAlarmStatus(s.io, ref s.p, ref status, ref shortAlarm, ref diAlarm, shortBits, diBits));
                Assert.Equal(new uint[] { 2, 1, 2 }, new[] { (uint)status, shortAlarm, diAlarm });
                Assert.Equal(0, ClearDIAlarmLatch(s.io, ref s.p));
                Assert.True(s.Device.Coils[0x119]);
                Assert.Equal(new[] {
                    "01 0F 02 28 00 03 01 03", "01 02 02 28 00 03", "01 0F 02 20 00 03 01 05", "01 02 02 20 00 03",
                    "01 02 00 E0 00 03", "01 01 01 05 00 01", "01 01 01 06 00 01", "01 01 02 48 00 03",
                    "01 01 02 40 00 03", "01 05 01 19 FF 00" }, s.Received);
            }
        }


        [Fact]
        public void DIAlarmStatusOverModbusReturnsTheFirstFailedRead()
        {
            // the stand-in serves no function 70: an exception reply (16)
            using (var s = Stand.Modbus("87018R", 2))
            {
                s.io.module.diCh = 3;
                short status = 7;
                uint a = 7, b = 7;
                // With the enable status mapped to function 70, the first request fails with 16,
                // and the call stops there. The line is then replaced by one for the mode, and
                // coil 0x105 is set. Now the enable is read from coil 0x105 with function 1, and
                // the mode request fails instead. Both failures leave status and masks at 7.
                ModbusTool.ModbusCmdList.Add("87018R,DI_ALARM_ENABLE_STATUS,70,0x0105");
                Assert.Equal(16, ReadDIAlarmStatus(s.io, ref s.p, ref status, ref a, ref b, new byte[3], new byte[3]));
                ModbusTool.ModbusCmdList[0] = "87018R,DI_ALARM_MODE,70,0x0106";
                s.Device.Coils[0x105] = true;
                Assert.Equal(16, ReadDIAlarmStatus(s.io, ref s.p, ref status, ref a, ref b, new byte[3], new byte[3]));
                Assert.Equal(new uint[] { 7, 7, 7 }, new[] { (uint)status, a, b });
                Assert.Equal(new[] { "01 46 01 05 00 01", "01 01 01 05 00 01", "01 46 01 06 00 01" }, s.Received);
            }
        }

        [Fact]
        public void DIAlarmModeDOPWMModeAndFilterOverModbusTCP()
        {
            using (var s = Stand.Modbus("7088", 2))
            {
                byte g0 = 0, g1 = 0;
                short time = 0;
                // 'M' turns coil 0x105 on and 0x106 off. The modes (2, 1) are packed into register
                // 0x1EC as 0x0102, with group 1 in the high byte. They are written with function 6
                // and read with function 4. The filter time is register 0x1F2.
                Assert.Equal(0, SetDIAlarmMode(s.io, ref s.p, (byte)'M'));
                Assert.True(s.Device.Coils[0x105]);
                Assert.False(s.Device.Coils[0x106]);
                Assert.Equal(0, SetDOPWMMode(s.io, ref s.p, 2, 1));
                Assert.Equal(0, GetDOPWMMode(s.io, ref s.p, ref g0, ref g1));
                Assert.Equal(new byte[] { 1, 2 }, new[] { g1, g0 });
                Assert.Equal(0, SetDIFIlterTime(s.io, ref s.p, 10));
                Assert.Equal(0, GetDIFIlterTime(s.io, ref s.p, ref time));
                Assert.Equal(10, time);
                Assert.Equal(new[] {
                    "01 05 01 05 FF 00", "01 05 01 06 00 00", "01 06 01 EC 01 02", "01 04 01 EC 00 01",
                    "01 06 01 F2 00 0A", "01 03 01 F2 00 01" }, s.Received);
            }
        }

        [Fact]
        public void PWMOfflineEntriesAreWrittenAndReadWithNothingSent()
        {
            using (var s = new Stand("7088").Slot(1, "SAVE_PWM=24W21F", "CH2_PWM_PULSECNT=24C2P000021F",
                "CH0_PWM_TRIGSTATE=24C0T021F", "CH3_PWM_SYNCSTATE=24C3N021F", "CH1_PWM_PULSEMODE=24C1M121F",
                "ENABLE_DI_CONNECTION=24LC0021F", "SET_POWERON_DELAY=24LC2000021F"))
            {
                // Offline, each setter rewrites the value digits of its stored entry and each
                // getter parses them, with nothing sent. SavePWMConfig leaves "24W21F" as it was.
                s.io.isOffline = true;
                s.io.module.pwmCh = s.io.module.diCh = 2;
                int cnt = 0;
                short trig = 0, sync = 0, mode = 0, conn = 0, delay = 0;
                byte[] pwm = { 1, 1 }, di = { 1, 1 };
                Assert.Equal(0, SavePWMConfig(s.io, ref s.p));
                Assert.Equal("24W21F", s.Stored(1, "SAVE_PWM"));
                Assert.Equal(0, SetPWMPulseCount(s.io, ref s.p, 2, 100));
                Assert.Equal("24C2P006421F", s.Stored(1, "CH2_PWM_PULSECNT"));
                Assert.Equal(0, GetPWMPulseCount(s.io, ref s.p, 2, ref cnt));
                Assert.Equal(0, SetPWMDITriggerConfig(s.io, ref s.p, 0, 2));
                Assert.Equal(0, GetPWMDITriggerConfig(s.io, ref s.p, 0, ref trig));
                Assert.Equal(0, SetPWMSynChannel(s.io, ref s.p, 3, 1));
                Assert.Equal(0, GetPWMSynChannel(s.io, ref s.p, 3, ref sync));
                // The continue-mode entry already holds 1 after "C1M", so this read returns 1 with
                // no setter before it.
                Assert.Equal(0, GetPWMContinueMode(s.io, ref s.p, 1, ref mode));
                Assert.Equal(0, SetDIConnection(s.io, ref s.p, 1));
                Assert.Equal(0, GetDIConnection(s.io, ref s.p, ref conn));
                Assert.Equal(0, SetONDelayTime(s.io, ref s.p, 200));
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(new object[] { 100, (short)2, (short)1, (short)1, (short)1, (short)200 },
                             new object[] { cnt, trig, sync, mode, conn, delay });
                // Sync start and PWM start return 0 offline. GetPWMDIOStatus overwrites the preset
                // ones with 0. Channel 5 has no sync entry, so that read gives 15.
                Assert.Equal(0, SyncPWMStart(s.io, ref s.p, 1));
                Assert.Equal(0, SetPWMStart(s.io, ref s.p, 3));
                Assert.Equal(0, GetPWMDIOStatus(s.io, ref s.p, pwm, di));
                Assert.Equal(new byte[] { 0, 0 }, pwm);
                Assert.Equal(15, GetPWMSynChannel(s.io, ref s.p, 5, ref sync));
                Assert.Empty(s.Received);
            }
        }


        [Fact]
        public void PWMOfflineCallsOfARemote8KModuleHaveNoStoredCommand()
        {
            using (var s = new Stand("7088"))
            {
                s.io.isOffline = true;
                // With remote8K also set, each listed call returns 15, and none sends anything.
                s.io.module.remote8K = true;
                int cnt = 0;
                short value = 0;
                Assert.Equal(15, GetPWMContinueMode(s.io, ref s.p, 1, ref value));
                Assert.Equal(15, SetPWMPulseCount(s.io, ref s.p, 2, 100));
                Assert.Equal(15, GetPWMPulseCount(s.io, ref s.p, 2, ref cnt));
                Assert.Equal(15, SetPWMDITriggerConfig(s.io, ref s.p, 0, 2));
                Assert.Equal(15, GetPWMDITriggerConfig(s.io, ref s.p, 0, ref value));
                Assert.Equal(15, SetPWMSynChannel(s.io, ref s.p, 3, 1));
                Assert.Equal(15, GetPWMSynChannel(s.io, ref s.p, 3, ref value));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void PIROfflineEntriesAreWrittenAndReadWithNothingSent()
        {
            using (var s = new Stand("PIR230E").Slot(2, "SET_PIR_ON_DELAY=24LC7C00021F", "SET_PIR_BUZZER_MODE=24LC9C00021F",
                "SET_PIR_SENSITIVITY=24LCBC00021F", "SET_PIR_LUMINANCE=24LC5C00021F", "DI_CHALARM=40AD0021F",
                "DI_CHSHORTALARM=40AS0021F"))
            {
                s.io.isOffline = true;
                s.io.module.diCh = 3;
                short delay = 0, buzzer = 0, sens = 0, lum = 0;
                uint val = 0;
                byte[] bits = new byte[3];
                // Each PIR setter writes its entry, and the matching getter returns that value.
                // Short-circuit config 3 becomes 03 in its entry, and the DI alarm config 5 reads
                // back as 5. ClearDIAlarmLatch returns 0 with no entry of its own.
                Assert.Equal(0, SetPIR_ONDelayTime(s.io, ref s.p, 10));
                Assert.Equal(0, GetPIR_ONDelayTime(s.io, ref s.p, ref delay));
                Assert.Equal(0, SetPIR_BuzzerMode(s.io, ref s.p, 1));
                Assert.Equal(0, GetPIR_BuzzerMode(s.io, ref s.p, ref buzzer));
                Assert.Equal(0, Set_PIR_Sensitivity(s.io, ref s.p, 5));
                Assert.Equal(0, Get_PIR_Sensitivity(s.io, ref s.p, ref sens));
                Assert.Equal(0, SetPIR_Luminance(s.io, ref s.p, 50));
                Assert.Equal(0, GetPIR_Luminance(s.io, ref s.p, ref lum));
                Assert.Equal(new short[] { 10, 1, 5, 50 }, new[] { delay, buzzer, sens, lum });
                Assert.Equal(0, SetDIChShortCircuitAlarmConig(s.io, ref s.p, 3));
                Assert.Equal("40AS0321F", s.Stored(2, "DI_CHSHORTALARM"));
                Assert.Equal(0, SetDIChAlarmConig(s.io, ref s.p, 5));
                Assert.Equal(0, GetDIChAlarmConig(s.io, ref s.p, ref val, bits));
                Assert.Equal(5u, val);
                Assert.Equal(0, ClearDIAlarmLatch(s.io, ref s.p));
                // with no stored entry each getter reports 15 and parses nothing
                s.Slot(2);
                short status = 0;
                uint shortAlarm = 0, diAlarm = 0;
                Assert.Equal(new short[] { 15, 15, 15, 15, 15, 15, 15, 15 }, new[] { GetPIR_ONDelayTime(s.io, ref s.p, ref delay),
                    GetPIR_BuzzerMode(s.io, ref s.p, ref buzzer), Get_PIR_Sensitivity(s.io, ref s.p, ref sens),
                    GetPIR_Luminance(s.io, ref s.p, ref lum), GetDIChAlarmConig(s.io, ref s.p, ref val, bits),
                    ReadDIAlarmStatus(s.io, ref s.p, ref status, ref shortAlarm, ref diAlarm, bits, bits),
                    GetDIConnection(s.io, ref s.p, ref delay), GetONDelayTime(s.io, ref s.p, ref delay) });
                Assert.Empty(s.Received);
            }
        }


        [Fact]
        public void PIRAndDIAlarmCallsOfflineOnARemote8KModuleHaveNoStoredCommand()
        {
            using (var s = new Stand("87018R"))
            {
                // No slot entries are set up and remote8K is on, so every call in both lists
                // returns 15 and leaves every output at 7.
                s.io.isOffline = true;
                s.io.module.remote8K = true;
                short v = 7;
                uint u = 7, a = 7, b = 7;
                byte[] bits = new byte[3];
                Assert.Equal(new short[] { 15, 15, 15, 15, 15, 15, 15, 15, 15 }, new[] {
                    GetPIR_ONDelayTime(s.io, ref s.p, ref v), SetPIR_BuzzerMode(s.io, ref s.p, 1), GetPIR_BuzzerMode(s.io, ref s.p, ref v),
                    Set_PIR_Sensitivity(s.io, ref s.p, 5), Get_PIR_Sensitivity(s.io, ref s.p, ref v),
                    SetDIChShortCircuitAlarmConig(s.io, ref s.p, 3), GetDIChAlarmConig(s.io, ref s.p, ref u, bits),
                    SetDIChAlarmConig(s.io, ref s.p, 5), ReadDIAlarmStatus(s.io, ref s.p, ref v, ref a, ref b, bits, bits) });
                Assert.Equal(new uint[] { 7, 7, 7, 7 }, new[] { (uint)v, u, a, b });
                // and the PWM, PIR, DI-alarm-mode and filter calls of the other files alike
                byte g0 = 7, g1 = 7;
                Assert.Equal(new short[] { 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15 }, new[] {
                    SavePWMConfig(s.io, ref s.p), SetDIConnection(s.io, ref s.p, 1), GetDIConnection(s.io, ref s.p, ref v),
                    SetONDelayTime(s.io, ref s.p, 200), GetONDelayTime(s.io, ref s.p, ref v), SetPIR_Luminance(s.io, ref s.p, 50),
                    GetPIR_Luminance(s.io, ref s.p, ref v), SetPIR_ONDelayTime(s.io, ref s.p, 10), SetDIAlarmMode(s.io, ref s.p, (byte)'M'),
                    SetDOPWMMode(s.io, ref s.p, 2, 1), GetDOPWMMode(s.io, ref s.p, ref g0, ref g1), SetDIFIlterTime(s.io, ref s.p, 10),
                    GetDIFIlterTime(s.io, ref s.p, ref v) });
                Assert.Equal(new[] { 7, 7, 7 }, new int[] { v, g0, g1 });
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void StackOfflineEntriesAreWrittenAndReadWithNothingSent()
        {
            using (var s = new Stand("87018R").Slot(3, "SET_ALARM_STATUS=40DA21F", "DOPWM_MODE=24PM000021F", "SET_FILTER_WIDTH=7ESF0021F"))
            {
                s.io.isOffline = true;
                short status = 0, time = 0;
                uint shortAlarm = 9, diAlarm = 9;
                byte g0 = 0, g1 = 0;
                // 'L' rewrites the alarm entry from DA to EAL, and the status read reports that as
                // status 2, with both masks cleared from 9 to 0. Modes (2, 1) become 0102 and read
                // back as g1 1 and g0 2. Filter 10 becomes 0A. After s.Slot(4) leaves no entries,
                // both the get and the set give 15.
                Assert.Equal(0, SetDIAlarmMode(s.io, ref s.p, (byte)'L'));
                Assert.Equal("40EAL21F", s.Stored(3, "SET_ALARM_STATUS"));
                Assert.Equal(0, ReadDIAlarmStatus(s.io, ref s.p, ref status, ref shortAlarm, ref diAlarm, new byte[3], new byte[3]));
                Assert.Equal(new uint[] { 2, 0, 0 }, new[] { (uint)status, shortAlarm, diAlarm });
                Assert.Equal(0, SetDOPWMMode(s.io, ref s.p, 2, 1));
                Assert.Equal("24PM010221F", s.Stored(3, "DOPWM_MODE"));
                Assert.Equal(0, GetDOPWMMode(s.io, ref s.p, ref g0, ref g1));
                Assert.Equal(new byte[] { 1, 2 }, new[] { g1, g0 });
                Assert.Equal(0, SetDIFIlterTime(s.io, ref s.p, 10));
                Assert.Equal("7ESF0A21F", s.Stored(3, "SET_FILTER_WIDTH"));
                Assert.Equal(0, GetDIFIlterTime(s.io, ref s.p, ref time));
                Assert.Equal(10, time);
                s.Slot(4);
                Assert.Equal(15, GetDOPWMMode(s.io, ref s.p, ref g0, ref g1));
                Assert.Equal(15, SetDIFIlterTime(s.io, ref s.p, 10));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void SlotEntriesAreRewrittenFromTheModulesReply()
        {
            using (var s = new Stand("7088").Slot(1, "CH2_PWM_PULSECNT=24C2P000021F", "SET_POWERON_DELAY=24LC2000021F",
                "CH3_PWM_SYNCSTATE=24C3N021F", "SET_PIR_LUMINANCE=24LC5C00021F", "DI_CHALARM=40AD0021F",
                "SET_ALARM_STATUS=40DA21F", "SET_FILTER_WIDTH=7ESF0021F", "DOPWM_MODE=24PM000021F"))
            {
                // Online calls also rewrite their stored entries. Pulse count, on delay and
                // luminance take the reply digits, the sync set stores its 1, and the DI alarm
                // config takes 05. The status reply with status 1 is stored as EAM, while filter
                // 14 and modes 0304 are copied. Here the on-delay entry has no C after LC2.
                s.Reply("$01C2P", "!0100C8").Reply("$01LC3", "!0100C8").Reply("$01C3N1", "!01").Reply("$01LC6C0", "!0132")
                 .Reply("@01AD", "!0105").Reply("@01DI", "!0110000").Reply("~01SF", "!0114").Reply("$01PM", "!010304");
                int cnt = 0;
                short v = 0, status = 0, time = 0;
                uint u = 0, a = 0, b = 0;
                byte g0 = 0, g1 = 0;
                Assert.Equal(0, GetPWMPulseCount(s.io, ref s.p, 2, ref cnt));
                Assert.Equal(0, GetONDelayTime(s.io, ref s.p, ref v));
                Assert.Equal(0, SetPWMSynChannel(s.io, ref s.p, 3, 1));
                Assert.Equal(0, GetPIR_Luminance(s.io, ref s.p, ref v));
                Assert.Equal(0, GetDIChAlarmConig(s.io, ref s.p, ref u, new byte[8]));
                Assert.Equal(0, ReadDIAlarmStatus(s.io, ref s.p, ref status, ref a, ref b, new byte[8], new byte[8]));
                Assert.Equal(0, GetDIFIlterTime(s.io, ref s.p, ref time));
                Assert.Equal(0, GetDOPWMMode(s.io, ref s.p, ref g0, ref g1));
                Assert.Equal(new[] { "24C2P00C821F", "24LC200C821F", "24C3N121F", "24LC5C03221F", "40AD0521F",
                                     "40EAM21F", "7ESF1421F", "24PM030421F" },
                    new[] { "CH2_PWM_PULSECNT", "SET_POWERON_DELAY", "CH3_PWM_SYNCSTATE", "SET_PIR_LUMINANCE", "DI_CHALARM",
                            "SET_ALARM_STATUS", "SET_FILTER_WIDTH", "DOPWM_MODE" }.Select(n => s.Stored(1, n)));
                // Each of the eight calls sent exactly one command.
                Assert.Equal(8, s.Received.Length);
            }
        }

        [Fact]
        public void ARejectedCommandIsAnErrorAndLeavesTheValue()
        {
            using (var s = new Stand("7088").Reply("$01LC3", ""))
            {
                s.io.slotLocate = 2;
                int cnt = 7;
                short v = 7;
                uint u = 7, a = 0, b = 0;
                byte g0 = 7, g1 = 7;
                ushort uio = 0;
                // Every command except "$01LC3" has no scripted reply and ends in 12. Each output
                // starts at 7 and keeps that value; the empty reply to "$01LC3" gives 15.
                Assert.Equal(12, SavePWMConfig(s.io, ref s.p));
                Assert.Equal(12, GetPWMDIOStatus(s.io, ref s.p, new byte[8], new byte[8]));
                Assert.Equal(12, EnableDICh(s.io, ref s.p, 3));
                Assert.Equal(12, GetEnableDICh(s.io, ref s.p, ref u, new byte[8]));
                Assert.Equal(12, GetPWMPulseCount(s.io, ref s.p, 2, ref cnt));
                Assert.Equal(12, GetPowerONStatus(s.io, ref s.p, ref v));
                Assert.Equal(12, SetUIOConfig(s.io, ref s.p, uio));
                Assert.Equal(12, GetDIChAlarmConig(s.io, ref s.p, ref u, new byte[8]));
                Assert.Equal(12, ReadDIAlarmStatus(s.io, ref s.p, ref v, ref a, ref b, new byte[8], new byte[8]));
                Assert.Equal(12, ClearDIAlarmLatch(s.io, ref s.p));
                Assert.Equal(12, SetDIAlarmMode(s.io, ref s.p, (byte)'M'));
                Assert.Equal(12, GetDOPWMMode(s.io, ref s.p, ref g0, ref g1));
                Assert.Equal(12, GetDIFIlterTime(s.io, ref s.p, ref v));
                Assert.Equal(new object[] { 7, (short)7, 7u, (byte)7 }, new object[] { cnt, v, u, g0 });
                Assert.Equal(15, GetONDelayTime(s.io, ref s.p, ref v));
                Assert.Equal(7, v);
            }
        }

        [Fact]
        public void ProtocolsACallHasNoBranchForAreNotSupported()
        {
            using (var s = Stand.Modbus("7088", 2))
            {
                uint u = 0;
                short v = 0;
                byte g0 = 0, g1 = 0;
                // Under useProtocol 2 the first seven calls, and under 3 the last four, return 13
                // without sending. SavePWMConfig still leaves useTimeout at 300.
                Assert.Equal(13, SyncPWMStart(s.io, ref s.p, 1));
                Assert.Equal(13, SavePWMConfig(s.io, ref s.p));
                Assert.Equal(300, s.io.useTimeout);
                Assert.Equal(13, SetPWMStart(s.io, ref s.p, 1));
                Assert.Equal(13, SetPWMPulseCount(s.io, ref s.p, 0, 1));
                Assert.Equal(13, SetPIR_Luminance(s.io, ref s.p, 1));
                Assert.Equal(13, EnableDICh(s.io, ref s.p, 1));
                Assert.Equal(13, GetEnableDICh(s.io, ref s.p, ref u, new byte[8]));
                s.io.useProtocol = 3;
                Assert.Equal(13, GetPIR_BuzzerMode(s.io, ref s.p, ref v));
                Assert.Equal(13, ClearDIAlarmLatch(s.io, ref s.p));
                Assert.Equal(13, SetDIAlarmMode(s.io, ref s.p, 0));
                Assert.Equal(13, GetDOPWMMode(s.io, ref s.p, ref g0, ref g1));
                Assert.Empty(s.Received);
            }
        }
    }
}
