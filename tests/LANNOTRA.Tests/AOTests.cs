/*
 * Exercises the analog-output protocol calls against a scripted test stand, checking the exact
 * DCON strings and Modbus frames each call sends and the values it decodes from replies. Each test
 * builds a `Stand` through `Ao`, scripts command/reply pairs, calls `AOProtocol` with the stand's
 * `io` and its by-ref packet `p`, then compares `Received`, `p` and the stand's registers or
 * coils. With protocol code 1 or 2 the calls look up `ModbusTool.ModbusCmdList` lines first and
 * otherwise use fixed fallback addresses. Offline stands read and rewrite slot entries in place of
 * sending anything.
 */
using System;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    public class AOTests
    {
        /// <summary>
        /// Builds a stand for module `id` with `aoCh` output channels. The channel count decides
        /// how commands are shaped, for example the coil quantity 4 in the wiring-status frame, and
        /// whether a channel digit appears at all.
        /// </summary>
        static Stand Ao(string id, short aoCh, short protocol = 0)
        {
            // A protocol of 0 gives a DCON stand. Any other value gives a Modbus stand with that
            // protocol code, which the tests call with 1 or 2.
            Stand s = protocol == 0 ? new Stand(id) : Stand.Modbus(id, protocol);
            s.io.module.aoCh = aoCh;
            return s;
        }

        // stored entries of channel 1 in a slot list: '#' or '~' command, then reply character and flag
        static readonly string[] Ch1Entries =
        {
            "CH1_AO_FOR_POWER=231+00.0003EF", "CH1_COMPARE_AO_POWER_VALUE=231+00.0003EF", "CH1_AO_POWER_ON_VALUE_EEP=7E6P1+00.00021P",
            "CH1_AO_FOR_SAFE=231+00.0003EF", "CH1_COMPARE_AO_SAFE_VALUE=231+00.0003EF", "CH1_AO_SAFE_VALUE_EEP=7E6S1+00.00021P",
            "CH1_SET_RANGE_SLEW=24913021F"
        };

        [Fact]
        public void WriteAOSendsEachFormat()
        {
            // Each `Reply` pair names the command the test expects to be sent and the answer the
            // stand gives to it. `>` is the answer a `#` write expects.
            using (var s = Ao("7024U", 4).Reply("#011+05.000", ">").Reply("#012+050.00", ">").Reply("#0138000", ">"))
            {
                // `Write_AO` takes the channel before the format. Format 0 sends a signed value
                // with three decimals, format 1 a signed value with two, and format 2 sends the
                // int argument as hex, so 0x8000 becomes `8000`.
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 1, 0, 5f, 0));
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 2, 1, 50f, 0));
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 3, 2, 0, 0x8000));
                Assert.Equal(new[] { "#011+05.000", "#012+050.00", "#0138000" }, s.Received);
                // `p` holds only the last exchange, so after three writes it names channel 3 and
                // keeps its `>` reply.
                Assert.Equal("CH3_AO", s.p.cmdName);
                Assert.Equal(">", s.p.rec);
            }
            using (var s = Ao("87022", 2).Reply("#010FFF", ">"))
            using (var one = Ao("7021", 1).Reply("#0105.000", ">"))
            {
                // With format 2, this 2-channel module's write of 0x1FFF goes out as the three hex
                // digits `FFF`.
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 0, 2, 0, 0x1FFF));
                // The 1-channel 7021 drops both the channel digit and the sign: 5 is sent as
                // `#0105.000`.
                Assert.Equal(0, AOProtocol.Write_AO(one.io, ref one.p, 0, 0, 5f, 0));
                Assert.Equal("#010FFF", s.Received[0]);
                Assert.Equal("#0105.000", one.Received[0]);
            }
        }

        [Fact]
        public void WriteAOSendsAPointInAnyCulture()
        {
            // In de-DE the comma is the decimal separator, so this checks that the value is
            // formatted independently of the current culture.
            Stand.InCulture("de-DE", () =>
            {
                using (var s = Ao("7024U", 4).Reply("#011+05.000", ">"))
                {
                    Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 1, 0, 5f, 0));
                    Assert.Equal("#011+05.000", s.Received[0]);
                }
            });
        }

        [Fact]
        public void ExcitationIsWrittenAndRead()
        {
            // Channel -1 selects the excitation output. It is written with `$AA7` and read back
            // with `$AA6`, with no channel digit.
            using (var s = Ao("7016", 0).Reply("$017+05.000", "!01").Reply("$016", "!01+04.998"))
            {
                float f = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, -1, 0, 5f, 0));
                Assert.Equal("EXCITATION_AO", s.p.cmdName);
                Assert.Equal(0, AOProtocol.Read_AO(s.io, ref s.p, -1, 0, ref f, ref l));
                Assert.Equal(4.998f, f);
                Assert.Equal(new[] { "$017+05.000", "$016" }, s.Received);
            }
        }

        [Fact]
        public void ReadAOAndLastAO()
        {
            // A current-value read sends `$AA8` plus the channel, and a last-value read sends
            // `$AA6` plus the channel. Each result comes from the text after `!01`.
            using (var s = Ao("87024", 4).Reply("$0182", "!01+05.000").Reply("$0162", "!01+04.000"))
            {
                float f = 0, last = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.Read_AO(s.io, ref s.p, 2, 0, ref f, ref l));
                Assert.Equal(5f, f);
                Assert.Equal(0, AOProtocol.Read_LastAO(s.io, ref s.p, 2, 0, ref last, ref l));
                Assert.Equal(4f, last);
                Assert.Equal("CH2_LAST_AO", s.p.cmdName);
                Assert.Equal(new[] { "$0182", "$0162" }, s.Received);
            }
        }

        [Fact]
        public void NegativeValuesKeepTheirSign()
        {
            using (var s = Ao("7024U", 4).Reply("#010-02.500", ">").Reply("#010-050.00", ">")
                                         .Reply("$0180", "!01C000"))
            {
                float f = 0;
                int l = 0;
                // The sign is kept in both decimal formats, and the digit count after the sign
                // stays as it is for positive values.
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 0, 0, -2.5f, 0));
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 0, 1, -50f, 0));
                Assert.Equal(0, AOProtocol.Read_AO(s.io, ref s.p, 0, 2, ref f, ref l));
                // With hex format 2, the reply `C000` is taken as a signed 16-bit word: 0xC000 is
                // 49152, which is -16384.
                Assert.Equal(-16384, l);
                Assert.Equal("#010-02.500", s.Received[0]);
                Assert.Equal("#010-050.00", s.Received[1]);
            }
            // Modbus, no table line: the hex value goes to 00C0+ch / 0060+ch as a 16-bit word
            using (var s = Ao("87024", 4, 2))
            {
                // On this Modbus stand, -32768 goes out as the word 0x8000 to 0x00C1 for channel
                // 1, and -2 as 0xFFFE to 0x0061. Both use function 6, which writes one register.
                Assert.Equal(0, AOProtocol.SetPowerOn_AO(s.io, ref s.p, 2, 1, -32768, 0));
                Assert.Equal(0, AOProtocol.SetSafeValue_AO(s.io, ref s.p, 2, 1, -2, 0));
                Assert.Equal(new[] { "01 06 00 C1 80 00", "01 06 00 61 FF FE" }, s.Received);
                // The device keeps the raw unsigned word, so the register reads 0x8000 and not
                // -32768.
                Assert.Equal(0x8000, s.Device.Registers[0xC1]);
            }
        }

        [Fact]
        public void HostWatchdogTimeoutReplyIsReported()
        {
            using (var s = Ao("87024", 4).Reply("#010+01.000", "!01").Reply("#011+01.000", ">"))
            {
                // With `wdtTimeout` set, a `!01` answer to a `#` write is logged as a host
                // watchdog timeout, yet the call still returns 0 and keeps the reply in `p.rec`.
                s.io.wdtTimeout = true;
                // `Traced` returns the log text written while the action runs.
                string log = Stand.Traced(() => Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 0, 0, 1f, 0)));
                Assert.Contains("Host WDT Timeout", log);
                Assert.Equal("!01", s.p.rec);
                // A normal `>` reply on the next write produces no timeout message.
                log = Stand.Traced(() => Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 1, 0, 1f, 0)));
                Assert.DoesNotContain("Host WDT Timeout", log);
            }
        }

        [Fact]
        public void RepliesOtherThanExpectedAreRejected()
        {
            // Each call gets an answer it cannot accept. `?01` refuses the command, `!01+5` has
            // the right prefix but too few characters, and the last reply is empty.
            using (var s = Ao("87024", 4).Reply("#010+30.000", "?01").Reply("$0180", "?01").Reply("$0140", "?01")
                                         .Reply("$0170", "!01+5").Reply("$019030", "?01").Reply("~0140", ""))
            {
                float f = 0;
                int l = 0;
                // A refused or malformed reply returns 12, as the next four calls show too.
                Assert.Equal(12, AOProtocol.Write_AO(s.io, ref s.p, 0, 0, 30f, 0));
                Assert.Equal(12, AOProtocol.Read_AO(s.io, ref s.p, 0, 0, ref f, ref l));
                Assert.Equal(12, AOProtocol.SetPowerOn_AO(s.io, ref s.p, 0, 0, 0, 0));
                Assert.Equal(12, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 0, ref f, ref l));
                Assert.Equal(12, AOProtocol.SetAOTypeSlew(s.io, ref s.p, 0, 3, 0));
                // An empty reply returns 15 rather than 12.
                Assert.Equal(15, AOProtocol.GetSafeValue_AO(s.io, ref s.p, 0, 0, ref f, ref l));
            }
        }

        [Fact]
        public void WiringStatusGivesABitPerChannel()
        {
            byte[] bits = new byte[4];
            uint status = 0;
            // `$01B` answers a hex mask. 0x05 is binary 0101, which sets channels 0 and 2, so
            // `bits` becomes 1,0,1,0.
            using (var s = Ao("87024", 4).Reply("$01B", "!0105"))
            {
                Assert.Equal(0, AOProtocol.GetChWiringStatus(s.io, ref s.p, ref status, bits));
                Assert.Equal(5u, status);
                Assert.Equal(new byte[] { 1, 0, 1, 0 }, bits);
                Assert.Equal("$01B", s.Received[0]);
            }
            using (var s = Ao("87024", 4, 1))
            {
                // no table line: logged, nothing sent, not supported; with one: the coils from its address
                string log = Stand.Traced(() => Assert.Equal(13, AOProtocol.GetChWiringStatus(s.io, ref s.p, ref status, bits)));
                Assert.Contains("WIRING_STATUS not supported", log);
                Assert.Empty(s.Received);
                // A table line reads module, command name, Modbus function and base address. Here
                // that is function 1, which reads coils, starting at 0x20.
                ModbusTool.ModbusCmdList.Add("87024,WIRING_STATUS,1,0x20");
                s.Device.Coils[0x21] = s.Device.Coils[0x23] = true;
                // One coil is read per channel from the base address. Coils 0x21 and 0x23 set bits
                // 1 and 3, so the status is 2 + 8 = 10.
                Assert.Equal(0, AOProtocol.GetChWiringStatus(s.io, ref s.p, ref status, bits));
                Assert.Equal(10u, status);
                Assert.Equal(new byte[] { 0, 1, 0, 1 }, bits);
                Assert.Equal(new[] { "01 01 00 20 00 04" }, s.Received);
            }
            using (var s = Ao("87024", 4, 2))
            {
                // Modbus TCP reads the same coils
                ModbusTool.ModbusCmdList.Add("87024,WIRING_STATUS,1,0x20");
                // Only coil 0x22, bit 2, is set, so the status is 4.
                s.Device.Coils[0x22] = true;
                Assert.Equal(0, AOProtocol.GetChWiringStatus(s.io, ref s.p, ref status, bits));
                Assert.Equal(4u, status);
            }
        }

        [Fact]
        public void LineStatusIsReadInDCONOnly()
        {
            byte[] bits = new byte[4];
            short status = 0;
            using (var s = Ao("87024", 4).Reply("$01B", "!0103"))
            {
                // `Read_AOLineStatus` also sends `$01B`. Mask 0x03 sets channels 0 and 1, and the
                // status comes back as a short.
                Assert.Equal(0, AOProtocol.Read_AOLineStatus(s.io, ref s.p, ref status, bits));
                Assert.Equal(3, status);
                Assert.Equal(new byte[] { 1, 1, 0, 0 }, bits);
                Assert.Equal("$01B", s.p.cmd);
                Assert.Equal("!0103", s.p.rec);
            }
            using (var s = Ao("87024", 4, 2))
            {
                // Modbus has no line-status request, so the call returns 13 and sends nothing.
                Assert.Equal(13, AOProtocol.Read_AOLineStatus(s.io, ref s.p, ref status, bits));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void PowerOnValueIsSetAndRead()
        {
            using (var s = Ao("87024", 4).Reply("$0141", "!01").Reply("$0171", "!01+05.000"))
            {
                float f = 0;
                int l = 0;
                // Power-on and safe-value calls take the format before the channel, which is the
                // reverse of `Write_AO`. The online set command carries only the channel digit
                // (`$0141`), not the value 5.
                Assert.Equal(0, AOProtocol.SetPowerOn_AO(s.io, ref s.p, 0, 1, 0, 5f));
                Assert.Equal(0, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 1, ref f, ref l));
                Assert.Equal(5f, f);
                Assert.Equal("CH1_AO_POWERON", s.p.cmdName);
                Assert.Equal(new[] { "$0141", "$0171" }, s.Received);
            }
            // The 87024C module asks with `~AA7` instead of `$AA7`. With format 2, the hex `FFFF`
            // is read as a signed 16-bit word, giving -1.
            using (var s = Ao("87024C", 4).Reply("~0170", "!01FFFF"))
            {
                float f = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 2, 0, ref f, ref l));
                Assert.Equal(-1, l);
                Assert.Equal("~0170", s.Received[0]);
            }
        }

        [Fact]
        public void SafeValueIsSetAndRead()
        {
            // Safe values use `~AA5` plus the channel to set and `~AA4` plus the channel to read.
            // Like the power-on set, the set command carries no value.
            using (var s = Ao("87024", 4).Reply("~0152", "!01").Reply("~0142", "!01+01.000"))
            {
                float f = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.SetSafeValue_AO(s.io, ref s.p, 0, 2, 0, 1f));
                Assert.Equal(0, AOProtocol.GetSafeValue_AO(s.io, ref s.p, 0, 2, ref f, ref l));
                Assert.Equal(1f, f);
                Assert.Equal("CH2_AO_SAFE_VALUE", s.p.cmdName);
                Assert.Equal(new[] { "~0152", "~0142" }, s.Received);
            }
        }

        [Fact]
        public void TypeAndSlewRateAreSetAndRead()
        {
            // `$AA9` plus the channel sets the type digit followed by the slew digit, so type 3
            // and slew 2 send `32`. The reply `!0132` is split the same way.
            using (var s = Ao("87024", 4).Reply("$019032", "!01").Reply("$0190", "!0132"))
            {
                byte tt = 0, slw = 0;
                Assert.Equal(0, AOProtocol.SetAOTypeSlew(s.io, ref s.p, 0, 3, 2));
                Assert.Equal(0, AOProtocol.GetAOTypeSlew(s.io, ref s.p, 0, ref tt, ref slw));
                Assert.Equal(3, tt);
                Assert.Equal(2, slw);
                Assert.Equal(new[] { "$019032", "$0190" }, s.Received);
            }
            // type codes from 0x30 take two hex digits
            using (var s = Ao("87026P", 2).Reply("$0191335", "!01").Reply("$0191", "!01335"))
            {
                byte tt = 0, slw = 0;
                Assert.Equal(0, AOProtocol.SetAOTypeSlew(s.io, ref s.p, 1, 0x33, 5));
                Assert.Equal(0, AOProtocol.GetAOTypeSlew(s.io, ref s.p, 1, ref tt, ref slw));
                Assert.Equal(0x33, tt);
                Assert.Equal(5, slw);
                Assert.Equal("$0191335", s.Received[0]);
            }
        }

        [Fact]
        public void PowerTrainOutputPacksFanDirectionSpeedAndLight()
        {
            // The `PTO` line names function 3 at base 0x10, so channel 1 goes to register 0x11.
            using (var s = Ao("PTIO", 0, 2))
            {
                ModbusTool.ModbusCmdList.Add("PTIO,PTO,3,0x10");
                short fan = 0, dir = 0, speed = 0, light = 0;
                // Fan 5, direction 1, speed 6 and light 1 are packed into the single word 0x1DA
                // (474) and written with function 6. The get reads that one register and splits it
                // back into the four values.
                Assert.Equal(0, AOProtocol.SetPowerTrainOutput(s.io, ref s.p, 1, 5, 1, 6, 1));
                Assert.Equal(0x1DA, s.Device.Registers[0x11]);
                Assert.Equal(0, AOProtocol.GetPowerTrainOutput(s.io, ref s.p, 1, ref fan, ref dir, ref speed, ref light));
                Assert.Equal(new short[] { 5, 1, 6, 1 }, new[] { fan, dir, speed, light });
                Assert.Equal(new[] { "01 06 00 11 01 DA", "01 03 00 11 00 01" }, s.Received);
            }
        }

        [Fact]
        public void ModbusUsesTheTableLineOrTheFallbackAddress()
        {
            // With no table lines, this Modbus stand uses fallback addresses: channel plus 0x00
            // for writes and last values, 0x40 for current values, and 0xC0 for power-on values.
            using (var s = Ao("7024", 4, 2))
            {
                float f = 0;
                int l = 0, last = 0;
                s.Device.Registers[66] = 0x8000;
                // The write logs that `CH2_AO` has no table line, yet it still returns 0 and
                // writes 0x7FFF to register 2.
                string log = Stand.Traced(() => Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, 2, 2, 0, 0x7FFF)));
                Assert.Contains("CH2_AO not supported", log);
                // The current value comes from register 0x42 (66). Its 0x8000 is read as signed,
                // giving -32768.
                Assert.Equal(0, AOProtocol.Read_AO(s.io, ref s.p, 2, 2, ref f, ref l));
                Assert.Equal(-32768, l);
                // The last value is read from register 2, which returns the 0x7FFF just written.
                Assert.Equal(0, AOProtocol.Read_LastAO(s.io, ref s.p, 2, 2, ref f, ref last));
                Assert.Equal(0x7FFF, last);
                // In format 0 the value 1000 is written unscaled as 0x03E8 to 0xC1 and read back
                // as 1000.
                Assert.Equal(0, AOProtocol.SetPowerOn_AO(s.io, ref s.p, 0, 1, 0, 1000f));
                Assert.Equal(0, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 1, ref f, ref l));
                Assert.Equal(1000f, f);
                // Once an `AO` line exists, the read uses its function 4 and its base 0x100 plus
                // channel 2, which is 0x102.
                ModbusTool.ModbusCmdList.Add("7024,AO,4,0x100");
                Assert.Equal(0, AOProtocol.Read_AO(s.io, ref s.p, 2, 2, ref f, ref l));
                Assert.Equal(new[] { "01 06 00 02 7F FF", "01 03 00 42 00 01", "01 03 00 02 00 01",
                                     "01 06 00 C1 03 E8", "01 03 00 C1 00 01", "01 04 01 02 00 01" }, s.Received);
            }
            using (var s = Ao("87024", 4, 2))
            {
                // a table line serves both the write and the read; the read is signed
                float f = 0;
                int l = 0;
                // The base 0x200 plus channel 3 gives 0x203. -100 is written as 0xFF9C and read
                // back as a signed -100.
                ModbusTool.ModbusCmdList.Add("87024,AO_SAFE_VALUE,3,0x200");
                Assert.Equal(0, AOProtocol.SetSafeValue_AO(s.io, ref s.p, 2, 3, -100, 0));
                Assert.Equal(0, AOProtocol.GetSafeValue_AO(s.io, ref s.p, 2, 3, ref f, ref l));
                Assert.Equal(-100, l);
                Assert.Equal(new[] { "01 06 02 03 FF 9C", "01 03 02 03 00 01" }, s.Received);
            }
            using (var s = Ao("7016", 0, 2))
            {
                // The Modbus excitation write scales 5 to 5000 (0x1388) and sends it to register
                // 0x20.
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, -1, 0, 5f, 0));
                Assert.Equal("01 06 00 20 13 88", s.Received[0]);
            }
        }

        [Fact]
        public void ModbusExcitationSafeValueGoesToTheSafeValueRegister()
        {
            using (var s = Ao("7016", 0, 2))
            {
                // The excitation safe value scales 2.5 to 2500 (0x09C4) at register 0x60, and the
                // power-on register 0xC0 stays 0.
                Assert.Equal(0, AOProtocol.SetSafeValue_AO(s.io, ref s.p, 0, -1, 0, 2.5f));
                Assert.Equal(new[] { "01 06 00 60 09 C4" }, s.Received);
                Assert.Equal(0, s.Device.Registers[0xC0]);
            }
        }

        [Fact]
        public void ModbusTypeAndSlewRateUseRegistersOrFunction70()
        {
            // For the 87026, the type goes to register 0x1A0 plus channel and the slew to 0x120
            // plus channel. Each is written and read as its own register.
            using (var s = Ao("87026", 2, 2))
            {
                byte tt = 0, slw = 0;
                Assert.Equal(0, AOProtocol.SetAOTypeSlew(s.io, ref s.p, 1, 0x33, 5));
                Assert.Equal(0, AOProtocol.GetAOTypeSlew(s.io, ref s.p, 1, ref tt, ref slw));
                Assert.Equal(0x33, tt);
                Assert.Equal(5, slw);
                Assert.Equal(new[] { "01 06 01 A1 00 33", "01 06 01 21 00 05", "01 03 01 A1 00 01", "01 03 01 21 00 01" }, s.Received);
            }
            // other modules ask through function 70; a module without it answers an exception, and the type's failure is returned
            using (var s = Ao("87024", 4, 2))
            {
                byte tt = 0, slw = 0;
                // Here the request goes out as function 0x46 (70). The device answers with an
                // exception, and both the set and the get return 16.
                Assert.Equal(16, AOProtocol.SetAOTypeSlew(s.io, ref s.p, 1, 3, 5));
                Assert.Equal(16, AOProtocol.GetAOTypeSlew(s.io, ref s.p, 1, ref tt, ref slw));
                Assert.Equal(new[] { "01 46 08 00 01 03", "01 46 07 00 01" }, s.Received);
            }
            // a failed type read is not hidden by the slew rate read after it
            using (var s = Ao("87024", 4, 2))
            {
                byte tt = 0, slw = 0;
                // The slew line points at a plain register read, so only the type request can
                // fail. The get must still return that failure, 16.
                ModbusTool.ModbusCmdList.Add("87024,AO_TYPE_CODE,0x46,0");
                ModbusTool.ModbusCmdList.Add("87024,AO_SLEW_RATE,3,0x120");
                Assert.Equal(16, AOProtocol.GetAOTypeSlew(s.io, ref s.p, 1, ref tt, ref slw));
            }
        }

        [Fact]
        public void OfflineSlotEntriesAreWrittenAndReadWithNothingSent()
        {
            // `Slot` loads slot 2 with channel 1's stored entries. With `isOffline` set, every
            // call below works only on those entries.
            using (var s = Ao("87028V", 8).Slot(2, Ch1Entries))
            {
                s.io.isOffline = true;
                float f = 0, last = 0, safe = 0;
                int l = 0;
                byte tt = 0, slw = 0;
                // Setting a power-on value replaces only the signed value field, `+00.000`
                // becoming `+05.000`, in all three power-on entries and leaves their other
                // characters as they were.
                Assert.Equal(0, AOProtocol.SetPowerOn_AO(s.io, ref s.p, 0, 1, 0, 5f));
                Assert.Equal("231+05.0003EF", s.Stored(2, "CH1_AO_FOR_POWER"));
                Assert.Equal("231+05.0003EF", s.Stored(2, "CH1_COMPARE_AO_POWER_VALUE"));
                Assert.Equal("7E6P1+05.00021P", s.Stored(2, "CH1_AO_POWER_ON_VALUE_EEP"));
                // Offline reads decode the value from the stored entry and leave a reply in
                // `p.rec` shaped like the device's own, here `!01+05.000`.
                Assert.Equal(0, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 1, ref f, ref l));
                Assert.Equal(5f, f);
                Assert.Equal("!01+05.000", s.p.rec);
                // The current-value and last-value reads for channel 1 are also answered from the
                // stored power-on entry, so both give 5.
                Assert.Equal(0, AOProtocol.Read_AO(s.io, ref s.p, 1, 0, ref f, ref l));
                Assert.Equal(0, AOProtocol.Read_LastAO(s.io, ref s.p, 1, 0, ref last, ref l));
                Assert.Equal(5f, last);

                // A negative value is stored with its sign, for example `-01.500`, in the
                // `#`-style entry and in the EEPROM entry.
                Assert.Equal(0, AOProtocol.SetSafeValue_AO(s.io, ref s.p, 0, 1, 0, -1.5f));
                Assert.Equal("231-01.5003EF", s.Stored(2, "CH1_AO_FOR_SAFE"));
                Assert.Equal("7E6S1-01.50021P", s.Stored(2, "CH1_AO_SAFE_VALUE_EEP"));
                Assert.Equal(0, AOProtocol.GetSafeValue_AO(s.io, ref s.p, 0, 1, ref safe, ref l));
                Assert.Equal(-1.5f, safe);

                // Setting type 3 with slew 2 changes the entry's `30` to `32`, and the offline get
                // reads those two digits back.
                Assert.Equal(0, AOProtocol.SetAOTypeSlew(s.io, ref s.p, 1, 3, 2));
                Assert.Equal("24913221F", s.Stored(2, "CH1_SET_RANGE_SLEW"));
                Assert.Equal(0, AOProtocol.GetAOTypeSlew(s.io, ref s.p, 1, ref tt, ref slw));
                Assert.Equal(new byte[] { 3, 2 }, new[] { tt, slw });

                // a channel with no stored entry
                Assert.Equal(15, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 4, ref f, ref l));
                Assert.Empty(s.Received);
            }
            // The excitation entry is kept under `EXCITATION_AO` with no channel prefix, and
            // offline writes and reads go through it.
            using (var s = Ao("87016", 0).Slot(3, "EXCITATION_AO=247+00.00021F"))
            {
                s.io.isOffline = true;
                float f = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.Write_AO(s.io, ref s.p, -1, 0, 2.5f, 0));
                Assert.Equal("247+02.50021F", s.Stored(3, "EXCITATION_AO"));
                Assert.Equal(0, AOProtocol.Read_AO(s.io, ref s.p, -1, 0, ref f, ref l));
                Assert.Equal(2.5f, f);
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void SlotModuleWithoutACommandStoresNothingForTypeAndSlew()
        {
            using (var s = Ao("87024", 4).Slot(2, Ch1Entries))
            {
                // A `moduleType` of 0 leaves the module with no stored type/slew command. The set
                // returns 15 and the entry stays unchanged.
                s.io.module.moduleType = 0;
                s.io.isOffline = true;
                Assert.Equal(15, AOProtocol.SetAOTypeSlew(s.io, ref s.p, 1, 3, 2));
                Assert.Equal("24913021F", s.Stored(2, "CH1_SET_RANGE_SLEW"));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void ModuleWithoutEEPROMKeepsItsEEPROMEntries()
        {
            // On an 87024 only the `#`-style entries take offline values, and the `_EEP` entries
            // keep `+00.000`.
            using (var s = Ao("87024", 4).Slot(2, Ch1Entries))
            {
                s.io.isOffline = true;
                Assert.Equal(0, AOProtocol.SetPowerOn_AO(s.io, ref s.p, 0, 1, 0, 5f));
                Assert.Equal(0, AOProtocol.SetSafeValue_AO(s.io, ref s.p, 0, 1, 0, 2f));
                Assert.Equal("231+05.0003EF", s.Stored(2, "CH1_AO_FOR_POWER"));
                Assert.Equal("231+02.0003EF", s.Stored(2, "CH1_AO_FOR_SAFE"));
                Assert.Equal("7E6P1+00.00021P", s.Stored(2, "CH1_AO_POWER_ON_VALUE_EEP"));
                Assert.Equal("7E6S1+00.00021P", s.Stored(2, "CH1_AO_SAFE_VALUE_EEP"));
                // its safe value is read from the #AA entry
                float f = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.GetSafeValue_AO(s.io, ref s.p, 0, 1, ref f, ref l));
                Assert.Equal(2f, f);
            }
        }

        [Fact]
        public void FirstSetupOfARemoteSlotStillReadsThePowerOnValue()
        {
            using (var s = Ao("87028V", 8).Slot(2, Ch1Entries).Reply("~0171", "!01+07.500"))
            {
                // Even with the stand remote and `FF` at 1, the power-on value is still requested
                // from the device with `~0171`. The test checks only the last frame sent.
                s.io.isRemote = true;
                s.io.FF = 1;
                float f = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 1, ref f, ref l));
                Assert.Equal(7.5f, f);
                Assert.Equal("~0171", s.Received[s.Received.Length - 1]);
                Assert.Equal("CH1_AO_POWERON", s.p.cmdName);
            }
        }

        [Fact]
        public void OnlineSlotEntriesAreUpdatedFromTheReply()
        {
            // Online reads write the values they receive into the stored entries: 7.5 into both
            // power-on entries, 2 into the safe EEPROM entry, and type/slew `35` into the range
            // entry.
            using (var s = Ao("87028V", 8).Slot(2, Ch1Entries).Reply("~0171", "!01+07.500").Reply("~0141", "!01+02.000").Reply("$0191", "!0135"))
            {
                float f = 0;
                int l = 0;
                byte tt = 0, slw = 0;
                Assert.Equal(0, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 1, ref f, ref l));
                Assert.Equal(7.5f, f);
                Assert.Equal("231+07.5003EF", s.Stored(2, "CH1_AO_FOR_POWER"));
                Assert.Equal("7E6P1+07.50021P", s.Stored(2, "CH1_AO_POWER_ON_VALUE_EEP"));
                Assert.Equal(0, AOProtocol.GetSafeValue_AO(s.io, ref s.p, 0, 1, ref f, ref l));
                Assert.Equal("7E6S1+02.00021P", s.Stored(2, "CH1_AO_SAFE_VALUE_EEP"));
                Assert.Equal(0, AOProtocol.GetAOTypeSlew(s.io, ref s.p, 1, ref tt, ref slw));
                Assert.Equal("24913521F", s.Stored(2, "CH1_SET_RANGE_SLEW"));
                Assert.Equal(new[] { "~0171", "~0141", "$0191" }, s.Received);
            }
            // On an 87024 the safe value read online goes into the `#`-style entry, and the EEPROM
            // entry keeps `+00.000`.
            using (var s = Ao("87024", 4).Slot(2, Ch1Entries).Reply("~0141", "!01+02.000"))
            {
                // without EEPROM the #AA entries take the value
                float f = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.GetSafeValue_AO(s.io, ref s.p, 0, 1, ref f, ref l));
                Assert.Equal("231+02.0003EF", s.Stored(2, "CH1_AO_FOR_SAFE"));
                Assert.Equal("7E6S1+00.00021P", s.Stored(2, "CH1_AO_SAFE_VALUE_EEP"));
            }
            // The 1-channel entry's value field starts right after `23`. The online read rewrites
            // it with the same 4.5, and the later offline read returns 4.5 without sending a
            // second frame.
            using (var s = Ao("7021A", 1).Slot(0, "CH0_AO_FOR_POWER=23+04.5003EF").Reply("$0170", "!01+04.500"))
            {
                // a 1-channel module's entry has no channel digit, as SetPowerOn_AO stores it and the offline read takes it
                float f = 0;
                int l = 0;
                Assert.Equal(0, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 0, ref f, ref l));
                Assert.Equal("23+04.5003EF", s.Stored(0, "CH0_AO_FOR_POWER"));
                s.io.isOffline = true;
                Assert.Equal(0, AOProtocol.GetPowerOn_AO(s.io, ref s.p, 0, 0, ref f, ref l));
                Assert.Equal(4.5f, f);
                Assert.Equal(new[] { "$0170" }, s.Received);
            }
        }
    }
}
