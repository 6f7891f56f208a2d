/*
 * Drives i8KProtocol calls through a Stand scripted with DCON command and reply pairs. Each test
 * checks the exact text every call sends and how the characters after a "!01" reply header land in
 * its ref and array outputs. Tests chain Reply pairs, make their calls in the scripted order, then
 * compare return codes and s.Received, which lists the sent commands in order. A code of 0 means
 * success, 12 follows a "?01" reply and 15 an empty one. Slot3 prepares a slot-placed module, so
 * slot commands carry "S3" after the address.
 */
using System;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    public class I8KTests
    {
        /// <summary>
        /// Setting moduleType to 0 together with slotLocate 3 is what makes the commands below
        /// insert "S3" after "$01". The id parameter only changes the module ID handed to Stand.
        /// </summary>
        static Stand Slot3(string id = "8017H")
        {
            var s = new Stand(id);
            s.io.slotLocate = 3;
            s.io.module.moduleType = 0;
            return s;
        }

        [Fact]
        public void SlotConfigIsWrittenForAChannelAndReadForTheSlot()
        {
            // Channel 1 with type 0x101 and format 2 goes out as "$01S3C1A0102". The read passes
            // channel -1 and sends "$01S3B" with no channel field. Its reply "!010102" splits into
            // type 1 and format 2.
            using (var s = Slot3("8080").Reply("$01S3C1A0102", "!01").Reply("$01S3B", "!010102"))
            {
                short tt = 0, ff = 0;
                Assert.Equal(0, i8KProtocol.Set8KConfig(s.io, ref s.p, 1, 0x101, 2));
                Assert.Equal(0, i8KProtocol.Get8KConfig(s.io, ref s.p, -1, ref tt, ref ff));
                Assert.Equal(new[] { "$01S3C1A0102", "$01S3B" }, s.Received);
                Assert.Equal(1, tt);
                Assert.Equal(2, ff);
            }
        }

        [Fact]
        public void SystemKeyIsFourDigits()
        {
            using (var s = new Stand("8431").Reply("~01K", "!011010").Reply("~01KC1", "!01"))
            {
                // The reply "!011010" is parsed one digit per element of the four-element array,
                // giving {1, 0, 1, 0}. Setting key 1 sends "~01KC1".
                short[] key = new short[4];
                Assert.Equal(0, i8KProtocol.Get8KSystemKey(s.io, ref s.p, key));
                Assert.Equal(new short[] { 1, 0, 1, 0 }, key);
                Assert.Equal(0, i8KProtocol.Set8KSystemKey(s.io, ref s.p, 1));
            }
        }

        [Fact]
        public void LedsAndTheFiveDigitDisplay()
        {
            using (var s = new Stand("8431").Reply("~01LR", "!01101").Reply("~01L21", "!01").Reply("~01DR", "!011.2345").Reply("~01DV12.345", "!01"))
            {
                // "!01101" gives one flag per LED, and Set8KLED(2, 1) sends "~01L21". The display
                // reply "!011.2345" splits into five digits, and the decimal point stays on the
                // digit before it, as "1.". Set8K5LED passes its text through unchanged, as
                // "~01DV12.345".
                short[] led = new short[3];
                string[] digits = new string[5];
                Assert.Equal(0, i8KProtocol.Get8KLED(s.io, ref s.p, led));
                Assert.Equal(new short[] { 1, 0, 1 }, led);
                Assert.Equal(0, i8KProtocol.Set8KLED(s.io, ref s.p, 2, 1));
                Assert.Equal(0, i8KProtocol.Get8K5LED(s.io, ref s.p, digits));
                Assert.Equal(new[] { "1.", "2", "3", "4", "5" }, digits);
                Assert.Equal(0, i8KProtocol.Set8K5LED(s.io, ref s.p, "12.345"));
            }
        }

        [Fact]
        public void WdtEepromIsWrittenAndReadBackInHex()
        {
            using (var s = new Stand("8431").Reply("~01E1101A", "!01").Reply("~01E010", "!011A").Reply("~01E2", "!01"))
            {
                short data = 0;
                // WriteWDTEEP(0x10, 0x1A) sends the address and the data as two hex digits each,
                // "~01E1101A". The read of 0x10 sends "~01E010" and parses the reply "1A" as hex,
                // 26. SetWDTEEP_Enstatus(1) sends "~01E2".
                Assert.Equal(0, i8KProtocol.WriteWDTEEP(s.io, ref s.p, 0x10, 0x1A));
                Assert.Equal(0, i8KProtocol.ReadWDTEEP(s.io, ref s.p, 0x10, ref data));
                Assert.Equal(0x1A, data);
                Assert.Equal(0, i8KProtocol.SetWDTEEP_Enstatus(s.io, ref s.p, 1));
            }
        }

        [Fact]
        public void BuildAndOsDates()
        {
            using (var s = new Stand("8431").Reply("$01B", "!0120240318").Reply("$01O", "!0120231101"))
            {
                string date = "";
                // Each date comes back as the raw eight characters after the "!01" header,
                // unconverted.
                Assert.Equal(0, i8KProtocol.GetBuidDate(s.io, ref s.p, ref date));
                Assert.Equal("20240318", date);
                Assert.Equal(0, i8KProtocol.GetOSDate(s.io, ref s.p, ref date));
                Assert.Equal("20231101", date);
            }
        }

        [Fact]
        public void VxCommStatusIsSetAndRead()
        {
            using (var s = new Stand("8431").Reply("$01V21", "!01").Reply("$01V2", "!011").Reply("$01EV", "!01"))
            {
                short status = 0;
                // SetVxCommStatus(2, 1) sends "$01V21" and GetVxCommStatus(2) sends "$01V2",
                // taking the single digit after the header as the status. EnableVxCommom takes no
                // value and sends "$01EV".
                Assert.Equal(0, i8KProtocol.SetVxCommStatus(s.io, ref s.p, 2, 1));
                Assert.Equal(0, i8KProtocol.GetVxCommStatus(s.io, ref s.p, 2, ref status));
                Assert.Equal(1, status);
                Assert.Equal(0, i8KProtocol.EnableVxCommom(s.io, ref s.p));
            }
        }

        [Fact]
        public void SlotTypesThenSlotIdsSkipEmptySlots()
        {
            using (var s = new Stand("8431").Reply("$01T2", ">21F2").Reply("$01T", "!017H0537FF"))
            {
                // With slotCount 4, the type reply ">21F2" is read one hex digit per slot, so F
                // becomes 15; this reply opens with ">" rather than "!". GetSlotIO runs after
                // GetSlotType has filled slots.type. It fills slots.id from "!017H0537FF" and
                // leaves the last two ids at 0.
                s.io.module.slotCount = 4;
                var slots = new SlotIO();
                Assert.Equal(0, i8KProtocol.GetSlotType(s.io, ref s.p, slots));
                Assert.Equal(new short[] { 2, 1, 15, 2 }, slots.type[..4]);
                Assert.Equal(0, i8KProtocol.GetSlotIO(s.io, ref s.p, slots, 0));
                Assert.Equal(new short[] { 127, 5, 0, 0 }, slots.id[..4]);
            }
        }

        [Fact]
        public void AlarmModeEnableConnectionAndStatus()
        {
            using (var s = Slot3())
            {
                // Mode 1 on the high limit sends "AHM", and the reply letter L reads back as mode
                // 2. Enable 1 on the low limit sends "ALEE", and "LE" reads back as 1. Slot and
                // channel -1 send "AHCS*C*", and the reply "S4C7" gives slot 4, channel 7. The
                // status reply "!0110" gives high 1 and low 0.
                s.Reply("$01S3C2AHM", "!01").Reply("$01S3C2AH", "!01L")
                 .Reply("$01S3C2ALEE", "!01").Reply("$01S3C2ALE", "!01LE")
                 .Reply("$01S3C2AHCS*C*", "!01").Reply("$01S3C2RHC", "!01S4C7")
                 .Reply("$01S3C2S", "!0110");
                short mode = -1, en = -1, slot = 0, ch = 0, hi = 0, lo = 0;
                Assert.Equal(0, i8KProtocol.Set_8K_AlarmMode(s.io, ref s.p, 2, 1, 1));
                Assert.Equal(0, i8KProtocol.Get_8K_AlarmMode(s.io, ref s.p, 2, 1, ref mode));
                Assert.Equal(2, mode);
                Assert.Equal(0, i8KProtocol.Set_8K_AlarmEnStatus(s.io, ref s.p, 2, 0, 1));
                Assert.Equal(0, i8KProtocol.Get_8K_AlarmEnStatus(s.io, ref s.p, 2, 0, ref en));
                Assert.Equal(1, en);
                Assert.Equal(0, i8KProtocol.Set_8K_AlarmConnection(s.io, ref s.p, 2, 1, -1, -1));
                Assert.Equal(0, i8KProtocol.Get_8K_AlarmConnection(s.io, ref s.p, 2, 1, ref slot, ref ch));
                Assert.Equal(4, slot);
                Assert.Equal(7, ch);
                Assert.Equal(0, i8KProtocol.Get_8K_AlarmStatus(s.io, ref s.p, 2, ref hi, ref lo));
                Assert.Equal(1, hi);
                Assert.Equal(0, lo);
            }
        }

        [Fact]
        public void AlarmLatchIsClearedForItsHighOrLowAndEnableIsReadAfterThatLetter()
        {
            // The last argument picks the latch: 1 sends "CH" and 0 sends "CL" after the channel's
            // C digit. The high-limit enable read sends "AHE". In its reply "!01HD" the letter
            // after H is used, and D gives 0.
            using (var s = Slot3().Reply("$01S3C2CH", "!01").Reply("$01S3C5CL", "!01").Reply("$01S3C2AHE", "!01HD"))
            {
                short en = -1;
                Assert.Equal(0, i8KProtocol.Clear_8K_AlarmLatch(s.io, ref s.p, 2, 1));
                Assert.Equal(0, i8KProtocol.Clear_8K_AlarmLatch(s.io, ref s.p, 5, 0));
                Assert.Equal(0, i8KProtocol.Get_8K_AlarmEnStatus(s.io, ref s.p, 2, 1, ref en));
                Assert.Equal(0, en);
                Assert.Equal(new[] { "$01S3C2CH", "$01S3C5CL", "$01S3C2AHE" }, s.Received);
            }
        }

        [Fact]
        public void AlarmLimitIsClampedToTheRangeAndFormattedByItsDecimals()
        {
            // range 0x0F (K type, -270..1372 degC, one decimal); 0x08 (+-10 V, three decimals)
            using (var s = Slot3().Reply("$01S3C0AHU+1372.0", "!01").Reply("$01S3C1ALU-10.000", "!01").Reply("$01S3C0RHU", "!01+1372.0"))
            {
                float limit = 0;
                // 2000 lies above range 0x0F, so 1372 is sent, signed and with one decimal, as
                // "+1372.0". -12.5 lies below range 0x08, so -10 goes out with three decimals as
                // "-10.000". The read parses "+1372.0" back to 1372.
                Assert.Equal(0, i8KProtocol.Set_8K_AlarmLimit(s.io, ref s.p, 0, 0x0F, 1, 2000f));
                Assert.Equal(0, i8KProtocol.Set_8K_AlarmLimit(s.io, ref s.p, 1, 0x08, 0, -12.5f));
                Assert.Equal(new[] { "$01S3C0AHU+1372.0", "$01S3C1ALU-10.000" }, s.Received);
                Assert.Equal(0, i8KProtocol.Get_8K_AlarmLimit(s.io, ref s.p, 0, 1, ref limit));
                Assert.Equal(1372.0f, limit);
            }
        }

        [Fact]
        public void AlarmLimitIsSentWithAPointInAnyCulture()
        {
            // de-DE writes decimals with a comma, so this checks that the limit text still carries
            // a point.
            Stand.InCulture("de-DE", () =>
            {
                using (var s = Slot3().Reply("$01S3C1ALU-10.000", "!01"))
                {
                    Assert.Equal(0, i8KProtocol.Set_8K_AlarmLimit(s.io, ref s.p, 1, 0x08, 0, -12.5f));
                    Assert.Equal("$01S3C1ALU-10.000", s.Received[0]);
                }
            });
        }

        [Fact]
        public void ABadReplyIsCode12AndNoReplyIsCode15()
        {
            using (var s = Slot3().Reply("$01S3J", "?01").Reply("$01S3N", ""))
            {
                short jump = 0;
                string id = "";
                // "?01" to the jump read gives 12, and the empty reply to the slot ID read gives
                // 15.
                Assert.Equal(12, i8KProtocol.Get_8017H_Jump(s.io, ref s.p, ref jump));
                Assert.Equal(15, i8KProtocol.GetMCURealSlotID(s.io, ref s.p, ref id));
            }
        }
    }
}
