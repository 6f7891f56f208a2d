using System;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    public class VWTests
    {
        [Fact]
        public void FrequencyIndexAndTriggerTimeAreSetAndReadOnline()
        {
            // Each Reply maps one exact command to its answer, so any change in how a command is
            // built makes the module get something it has no reply for.
            using (var s = new Stand("VW-2K").Reply("$01VS3", "!01").Reply("$01VS", "!013").Reply("$01G05", "!01").Reply("$01G", "!0105"))
            {
                short index = 0, time = 0;
                // The argument 8 goes out as "$01VS3", and the "!013" reply reads back as index 3.
                Assert.Equal(0, VWProtocol.SetVW_FreqIndex(s.io, ref s.p, 8));
                Assert.Equal(0, VWProtocol.GetVW_FreqIndex(s.io, ref s.p, ref index));
                Assert.Equal(0, VWProtocol.SetVW_TriggerTime(s.io, ref s.p, 5));
                Assert.Equal(0, VWProtocol.GetVW_TriggerTime(s.io, ref s.p, ref time));
                Assert.Equal(new[] { "$01VS3", "$01VS", "$01G05", "$01G" }, s.Received);
                Assert.Equal(3, index);
                Assert.Equal(5, time);
            }
        }

        [Fact]
        public void BoardChannelReadings()
        {
            // The board and channel arguments 1 and 2 land in the "012" tail. T0 is the thermistor
            // reading and T1 the RTD reading.
            using (var s = new Stand("VW-2K").Reply("#01F012", "!011234.567").Reply("#01T012", "!01+025.125")
                .Reply("#01T112", "!01-010.500").Reply("#01O012", "!010012345.6"))
            {
                float freq = 0, therm = 0, rtd = 0, ohm = 0;
                Assert.Equal(0, VWProtocol.GetVW_Board_Ch_Freq(s.io, ref s.p, 1, 2, ref freq));
                Assert.Equal(0, VWProtocol.GetVW_Board_Ch_Thermistor(s.io, ref s.p, 1, 2, ref therm));
                Assert.Equal(0, VWProtocol.GetVW_Board_Ch_RTD(s.io, ref s.p, 1, 2, ref rtd));
                Assert.Equal(0, VWProtocol.GetVW_Board_Ch_Registor(s.io, ref s.p, 1, 2, ref ohm));
                // Each reply after "!01" parses as a signed float, for example "-010.500" gives
                // -10.5.
                Assert.Equal(1234.567f, freq);
                Assert.Equal(25.125f, therm);
                Assert.Equal(-10.5f, rtd);
                Assert.Equal(12345.6f, ohm);
            }
        }

        [Fact]
        public void OfflineSetThenGetReadsTheStoredValueAndSendsNothing()
        {
            using (var s = new Stand("VW-2K").Slot(2, "VW_FREQUENCY_INDEX=24VS021F", "VW_TRIGGER_TIME=24G0121F"))
            {
                s.io.isOffline = true;
                short index = 0, time = 0;
                Assert.Equal(0, VWProtocol.SetVW_FreqIndex(s.io, ref s.p, 4));
                // The stored entry's index digit changes in place, from 0 to 4.
                Assert.Equal("24VS421F", s.Stored(2, "VW_FREQUENCY_INDEX"));
                Assert.Equal(0, VWProtocol.GetVW_FreqIndex(s.io, ref s.p, ref index));
                Assert.Equal(4, index);
                Assert.Equal(0, VWProtocol.SetVW_TriggerTime(s.io, ref s.p, 12));
                Assert.Equal(0, VWProtocol.GetVW_TriggerTime(s.io, ref s.p, ref time));
                Assert.Equal(12, time);
                // Offline, sets and gets use only the slot's stored entries.
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void ASlotWithoutTheCommandIsCode15()
        {
            using (var s = new Stand("VW-2K").Slot(2, "VW_TRIGGER_TIME=24G0121F"))
            {
                s.io.isOffline = true;
                short index = 0;
                // A slot that lacks the VW_FREQUENCY_INDEX line makes both set and get return 15.
                Assert.Equal(15, VWProtocol.SetVW_FreqIndex(s.io, ref s.p, 4));
                Assert.Equal(15, VWProtocol.GetVW_FreqIndex(s.io, ref s.p, ref index));
            }
        }

        [Fact]
        public void OnlineWithASlotTheStoredEntryFollowsTheModule()
        {
            using (var s = new Stand("VW-2K").Slot(1, "VW_TRIGGER_TIME=24G0121F").Reply("$01G", "!0107"))
            {
                short time = 0;
                Assert.Equal(0, VWProtocol.GetVW_TriggerTime(s.io, ref s.p, ref time));
                Assert.Equal(7, time);
                // An online read with a located slot also writes the value into that slot's stored
                // entry, here turning 01 into 07.
                Assert.Equal("24G0721F", s.Stored(1, "VW_TRIGGER_TIME"));
            }
        }

        [Fact]
        public void BadReplyModbusAndSlotModulesAreRefused()
        {
            using (var s = new Stand("VW-2K").Reply("$01VS", "?01"))
            {
                short index = 0;
                // A reply starting with '?' gives 12.
                Assert.Equal(12, VWProtocol.GetVW_FreqIndex(s.io, ref s.p, ref index));
                s.io.module.moduleType = 0;
                // These checks run in order on one Stand, so each one changes only a single field
                // from the step before.
                Assert.Equal(17, VWProtocol.GetVW_FreqIndex(s.io, ref s.p, ref index));
                s.io.useProtocol = 1;
                Assert.Equal(13, VWProtocol.GetVW_FreqIndex(s.io, ref s.p, ref index));
            }
        }
    }
}
