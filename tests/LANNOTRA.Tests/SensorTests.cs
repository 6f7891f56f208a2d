/*
 * Drives AIProtocol calls for environment sensors, the sensor bus, data logging, and controller
 * alarms and open-wire detection against Stand. Stand either answers canned DCON replies or
 * simulates a Modbus device whose Registers and Coils the tests set and inspect. Every request is
 * recorded in Received, with Modbus frames as hex byte strings. Each group is checked in DCON, in
 * Modbus through fixed fallback registers or through lines added to ModbusTool.ModbusCmdList, and
 * offline, where calls answer from and rewrite the text entries a slot holds. The codes pinned
 * throughout are 0 for success, 12 for a rejected reply, 13 when the protocol or register is not
 * available, and 15 when offline with nothing stored.
 */
using System;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    public class SensorTests
    {
        // ---- environment sensors (AIProtocol: DL-30x, PM2.5, CO2, CO) ----

        [Fact]
        public void EnvironmentOffsetsAreReadAndWrittenInDCON()
        {
            // Humidity and temperature offsets are sent as a sign, three integer digits and two
            // decimals, so -1.5 becomes "-001.50". PM2.5, CO2 and CO offsets are sent as a sign,
            // five digits and a trailing dot, so -5 becomes "-00005.".
            using (var s = new Stand("DL302"))
            {
                s.Reply("@01BL", "!0105").Reply("@01HO", "!01+002.50").Reply("@01HO-001.50", "!01")
                 .Reply("@01TO", "!01-000.75").Reply("@01TO+001.25", "!01")
                 .Reply("@01PO", "!01+00012").Reply("@01PO-00005.", "!01")
                 .Reply("@01C2", "!01+00040").Reply("@01C2+00035.", "!01")
                 .Reply("@01CO", "!01-00003").Reply("@01CO+00002.", "!01");
                short light = 0;
                double hum = 0, temp = 0, pm = 0, co2 = 0, co = 0;
                // Each getter sends the bare command and each setter appends the formatted value;
                // every one is answered in the order recorded below.
                Assert.Equal(0, AIProtocol.GetDL30xBackLight(s.io, ref s.p, ref light));
                Assert.Equal(0, AIProtocol.GetDL30xHumidityOffset(s.io, ref s.p, ref hum));
                Assert.Equal(0, AIProtocol.SetDL30xHumidityOffset(s.io, ref s.p, -1.5));
                Assert.Equal(0, AIProtocol.GetDL30xTemperatureOffset(s.io, ref s.p, ref temp));
                Assert.Equal(0, AIProtocol.SetDL30xTemperatureOffset(s.io, ref s.p, 1.25));
                Assert.Equal(0, AIProtocol.GetPM25Offset(s.io, ref s.p, ref pm));
                Assert.Equal(0, AIProtocol.SetPM25Offset(s.io, ref s.p, -5));
                Assert.Equal(0, AIProtocol.GetCO2Offset(s.io, ref s.p, ref co2));
                Assert.Equal(0, AIProtocol.SetCO2Offset(s.io, ref s.p, 35));
                Assert.Equal(0, AIProtocol.GetCOOffset(s.io, ref s.p, ref co));
                Assert.Equal(0, AIProtocol.SetCOOffset(s.io, ref s.p, 2));
                Assert.Equal(new[] { "@01BL", "@01HO", "@01HO-001.50", "@01TO", "@01TO+001.25", "@01PO", "@01PO-00005.",
                                     "@01C2", "@01C2+00035.", "@01CO", "@01CO+00002." }, s.Received);
                // The backlight reply "05" reads as 5, and each offset reply is parsed with its
                // sign, so "+002.50" is 2.5 and "-00003" is -3.
                Assert.Equal(5, light);
                Assert.Equal(new[] { 2.5, -0.75, 12, 40, -3 }, new[] { hum, temp, pm, co2, co });
            }
        }

        [Fact]
        public void EnvironmentOffsetsUseTheFallbackRegistersInModbus()
        {
            using (var s = Stand.Modbus("DL302"))
            {
                // Backlight is in register 494 (0x1EE), the humidity offset in 449 (0x1C1) and the
                // CO2 offset in 448 (0x1C0). The frames below show humidity read with function 03
                // and the other two with 04.
                s.Device.Registers[494] = 3;
                s.Device.Registers[449] = 250;
                // Offsets are signed hundredths, so -120 stored as the unsigned word 0xFF88 reads
                // back as -1.2.
                s.Device.Registers[448] = unchecked((ushort)-120);
                short light = 0;
                double hum = 0, co2 = 0;
                Assert.Equal(0, AIProtocol.GetDL30xBackLight(s.io, ref s.p, ref light));
                Assert.Equal(0, AIProtocol.GetDL30xHumidityOffset(s.io, ref s.p, ref hum));
                Assert.Equal(0, AIProtocol.GetCO2Offset(s.io, ref s.p, ref co2));
                // Writes use function 06: temperature -1.5 goes to 0x1C2 (register 450) as -150 =
                // 0xFF6A, and CO 2 goes to 0x1C0 as 200 = 0xC8.
                Assert.Equal(0, AIProtocol.SetDL30xTemperatureOffset(s.io, ref s.p, -1.5));
                Assert.Equal(0, AIProtocol.SetCOOffset(s.io, ref s.p, 2));
                Assert.Equal(new[] { "01 04 01 EE 00 01", "01 03 01 C1 00 01", "01 04 01 C0 00 01",
                                     "01 06 01 C2 FF 6A", "01 06 01 C0 00 C8" }, s.Received);
                Assert.Equal(3, light);
                Assert.Equal(2.5, hum);
                Assert.Equal(-1.2, co2);
                Assert.Equal(unchecked((ushort)-150), s.Device.Registers[450]);
                Assert.Equal(200, s.Device.Registers[448]);

                // With the ID CL212 the humidity offset is written to 0x1C2 instead, so 1 goes
                // there as 100 = 0x64; s.p.cmd holds the last frame built.
                s.io.module.ID = "CL212";
                Assert.Equal(0, AIProtocol.SetDL30xHumidityOffset(s.io, ref s.p, 1));
                Assert.Equal("01 06 01 C2 00 64", s.p.cmd);
            }
        }

        [Fact]
        public void PM25OffsetTakesItsOwnTableLineNotTheTemperatureOne()
        {
            using (var s = Stand.Modbus("DL201"))
            {
                // A table line gives the model, the setting name, the function code and the
                // register address. With these lines, the temperature offset is read with function
                // 03 from 0x100 and PM2.5 with function 04 from 0x120.
                ModbusTool.ModbusCmdList.Add("DL201,DL30X_TEMPERATURE_OFFSET,3,0x100");
                ModbusTool.ModbusCmdList.Add("DL201,PM25_OFFSET,4,0x120");
                // Both values are hundredths, so 75 is 0.75 and 1200 is 12.
                s.Device.Registers[0x100] = 75;
                s.Device.Registers[0x120] = 1200;
                double temp = 0, pm = 0;
                Assert.Equal(0, AIProtocol.GetDL30xTemperatureOffset(s.io, ref s.p, ref temp));
                Assert.Equal(0, AIProtocol.GetPM25Offset(s.io, ref s.p, ref pm));
                // The write goes to the PM2.5 line's own 0x120 with function 06, and 3 becomes 300
                // = 0x012C.
                Assert.Equal(0, AIProtocol.SetPM25Offset(s.io, ref s.p, 3));
                Assert.Equal(new[] { "01 03 01 00 00 01", "01 04 01 20 00 01", "01 06 01 20 01 2C" }, s.Received);
                Assert.Equal(0.75, temp);
                Assert.Equal(12, pm);
            }
        }

        [Fact]
        public void EnvironmentCallsRejectABadReplyModbusAsciiAndASlotModule()
        {
            // A "?01" reply returns 12 and leaves hum at its prior value of 9.
            using (var s = new Stand("DL302").Reply("@01HO", "?01"))
            {
                double hum = 9;
                Assert.Equal(12, AIProtocol.GetDL30xHumidityOffset(s.io, ref s.p, ref hum));
                Assert.Equal(9, hum);
                Assert.Equal(12, AIProtocol.SetCO2Offset(s.io, ref s.p, 1));   // no line: the stand-in answers ?01
                // useProtocol 3 returns 13 before anything is sent.
                s.io.useProtocol = 3;
                Assert.Equal(13, AIProtocol.GetDL30xHumidityOffset(s.io, ref s.p, ref hum));
                s.io.useProtocol = 0;
                // With moduleType 0 the getter returns 0 without sending anything, which the last
                // Received check confirms.
                s.io.module.moduleType = 0;
                Assert.Equal(0, AIProtocol.GetDL30xHumidityOffset(s.io, ref s.p, ref hum));
                Assert.Equal(new[] { "@01HO", "@01C2+00001." }, s.Received);
            }
        }

        [Fact]
        public void EnvironmentOffsetsOfflineAreNoReplyAndAnyCultureUsesADot()
        {
            // de-DE uses a comma as its decimal separator, yet the reply is still parsed and the
            // setter still formats its value with a dot.
            using (var s = new Stand("DL302").Reply("@01HO", "!01+002.50").Reply("@01TO-001.50", "!01"))
            {
                double hum = 9;
                Stand.InCulture("de-DE", () =>
                {
                    Assert.Equal(0, AIProtocol.GetDL30xHumidityOffset(s.io, ref s.p, ref hum));
                    Assert.Equal(2.5, hum);
                    Assert.Equal(0, AIProtocol.SetDL30xTemperatureOffset(s.io, ref s.p, -1.5));
                });
                // Offline with no slot entries, the getter and setter return 15 and send nothing;
                // setting remote8K does not change that.
                s.io.isOffline = true;
                Assert.Equal(15, AIProtocol.GetDL30xHumidityOffset(s.io, ref s.p, ref hum));
                Assert.Equal(15, AIProtocol.SetCOOffset(s.io, ref s.p, 2));
                s.io.module.remote8K = true;
                Assert.Equal(15, AIProtocol.GetDL30xHumidityOffset(s.io, ref s.p, ref hum));
                Assert.Equal(new[] { "@01HO", "@01TO-001.50" }, s.Received);
            }
        }

        // ---- sensor bus ----

        [Fact]
        public void SensorBusIsScannedReadAndAssignedInDCON()
        {
            using (var s = new Stand("DL100"))
            {
                // The channel is one digit and the sensor index two. "@01SN102" asks channel 1,
                // sensor 2 for its 16-hex-digit serial, "#01102" reads that sensor's value, and
                // "@01AS10005" assigns new-sensor index 00 to index 05.
                s.Reply("@01NS1", "!0103").Reply("@01RS1", "!01").Reply("@01SN102", "!0128FF4C1A9316035E")
                 .Reply("#01102", ">+025.31").Reply("@01NSN1", "!0101").Reply("@01SNN100", "!0128AA0B7C05000012")
                 .Reply("@01AS10005", "!01").Reply("@01NSR1", "!0102").Reply("@01SNR101", "!01280011223344556F")
                 .Reply("@01RM103", "!01");
                ushort count = 0, fresh = 0, removed = 0;
                string serial = "", freshSerial = "", removedSerial = "";
                float ai = 0;
                Assert.Equal(0, AIProtocol.GetCH_SensorCnt(s.io, ref s.p, 1, ref count));
                Assert.Equal(0, AIProtocol.ReScanCH_Sensor(s.io, ref s.p, 1));
                Assert.Equal(0, AIProtocol.GetCH_SensorSerialNo(s.io, ref s.p, 1, 2, ref serial));
                Assert.Equal(0, AIProtocol.GetCH_SensorAI(s.io, ref s.p, 1, 2, ref ai));
                Assert.Equal(0, AIProtocol.GetCH_NewSensorCount(s.io, ref s.p, 1, ref fresh));
                Assert.Equal(0, AIProtocol.GetCH_NewSensorSerialNo(s.io, ref s.p, 1, 0, ref freshSerial));
                Assert.Equal(0, AIProtocol.AssignedCH_SensorIndex(s.io, ref s.p, 1, 0, 5));
                Assert.Equal(0, AIProtocol.GetCH_RemoveSensorCount(s.io, ref s.p, 1, ref removed));
                Assert.Equal(0, AIProtocol.GetCH_RemovedSensorSerialNo(s.io, ref s.p, 1, 1, ref removedSerial));
                Assert.Equal(0, AIProtocol.RemoveCH_SensorIndex(s.io, ref s.p, 1, 3));
                Assert.Equal(new[] { "@01NS1", "@01RS1", "@01SN102", "#01102", "@01NSN1", "@01SNN100", "@01AS10005",
                                     "@01NSR1", "@01SNR101", "@01RM103" }, s.Received);
                // The three counts come from the two-digit replies "03", "01" and "02".
                Assert.Equal(new[] { 3, 1, 2 }, new[] { (int)count, fresh, removed });
                Assert.Equal("28FF4C1A9316035E", serial);
                Assert.Equal("28AA0B7C05000012", freshSerial);
                Assert.Equal("280011223344556F", removedSerial);
                Assert.Equal(25.31f, ai);
            }
        }

        [Fact]
        public void SensorBusUsesItsRegisterBlocksInModbus()
        {
            using (var s = Stand.Modbus("DL100", 1))
            {
                ushort[] r = s.Device.Registers;
                // Installed, new and removed counts for channel 1 are in input registers 81, 97
                // and 113. Register 22 holds the value in hundredths, so 2531 gives 25.31.
                r[81] = 4; r[97] = 1; r[113] = 2; r[22] = 2531;
                // Each serial spans four registers, lowest word first, so 035E, 9316, 4C1A and
                // 28FF in 248..251 read as "28FF4C1A9316035E".
                r[248] = 0x035E; r[249] = 0x9316; r[250] = 0x4C1A; r[251] = 0x28FF;   // low word first
                // Only the lowest and highest words of the new and removed serials are set, so the
                // middle words come out as zeros, for example "28AA000000000012".
                r[832] = 0x0012; r[835] = 0x28AA;
                r[1156] = 0x556F; r[1159] = 0x2800;
                ushort count = 0, fresh = 0, removed = 0;
                string serial = "", freshSerial = "", removedSerial = "";
                float ai = 0;
                // All reads use function 04, and each serial read asks for four words in one
                // request.
                Assert.Equal(0, AIProtocol.GetCH_SensorCnt(s.io, ref s.p, 1, ref count));
                Assert.Equal(0, AIProtocol.GetCH_SensorSerialNo(s.io, ref s.p, 1, 2, ref serial));
                Assert.Equal(0, AIProtocol.GetCH_SensorAI(s.io, ref s.p, 1, 2, ref ai));
                Assert.Equal(0, AIProtocol.GetCH_NewSensorCount(s.io, ref s.p, 1, ref fresh));
                Assert.Equal(0, AIProtocol.GetCH_NewSensorSerialNo(s.io, ref s.p, 1, 0, ref freshSerial));
                Assert.Equal(0, AIProtocol.GetCH_RemoveSensorCount(s.io, ref s.p, 1, ref removed));
                Assert.Equal(0, AIProtocol.GetCH_RemovedSensorSerialNo(s.io, ref s.p, 1, 1, ref removedSerial));
                // Rescan writes FF00 to coil 0 and removing index 3 writes FF00 to coil 55 (0x37),
                // both with function 05. Assigning index 0 to 5 writes 5 to register 532 (0x214)
                // with function 06.
                Assert.Equal(0, AIProtocol.ReScanCH_Sensor(s.io, ref s.p, 1));
                Assert.Equal(0, AIProtocol.AssignedCH_SensorIndex(s.io, ref s.p, 1, 0, 5));
                Assert.Equal(0, AIProtocol.RemoveCH_SensorIndex(s.io, ref s.p, 1, 3));
                Assert.Equal(new[] { "01 04 00 51 00 01", "01 04 00 F8 00 04", "01 04 00 16 00 01", "01 04 00 61 00 01",
                                     "01 04 03 40 00 04", "01 04 00 71 00 01", "01 04 04 84 00 04",
                                     "01 05 00 00 FF 00", "01 06 02 14 00 05", "01 05 00 37 FF 00" }, s.Received);
                Assert.Equal(new[] { 4, 1, 2 }, new[] { (int)count, fresh, removed });
                Assert.Equal("28FF4C1A9316035E", serial);
                Assert.Equal("28AA000000000012", freshSerial);
                Assert.Equal("280000000000556F", removedSerial);
                Assert.Equal(25.31f, ai);
                Assert.True(s.Device.Coils[0] && s.Device.Coils[55]);
                Assert.Equal(5, r[532]);
            }
        }

        [Fact]
        public void SensorBusRejectsABadReply()
        {
            // Only the value read has a registered reply. The count and remove commands still get
            // "?01", and every call returns 12 without changing its output.
            using (var s = new Stand("DL100").Reply("#01102", "?01"))
            {
                float ai = 7;
                ushort count = 9;
                Assert.Equal(12, AIProtocol.GetCH_SensorAI(s.io, ref s.p, 1, 2, ref ai));
                Assert.Equal(12, AIProtocol.GetCH_SensorCnt(s.io, ref s.p, 1, ref count));
                Assert.Equal(12, AIProtocol.RemoveCH_SensorIndex(s.io, ref s.p, 1, 3));
                Assert.Equal(7, ai);
                Assert.Equal(9, count);
            }
        }

        [Fact]
        public void SensorBusOfflineIsNoReplyAndAReadingParsesInAnyCulture()
        {
            // Once offline, the calls return 15 without sending, so only the one value read
            // reaches Received.
            using (var s = new Stand("DL100").Reply("#01102", ">+025.31"))
            {
                float ai = 0;
                Stand.InCulture("de-DE", () => Assert.Equal(0, AIProtocol.GetCH_SensorAI(s.io, ref s.p, 1, 2, ref ai)));
                Assert.Equal(25.31f, ai);
                s.io.isOffline = true;
                ushort count = 0;
                string serial = "";
                Assert.Equal(15, AIProtocol.GetCH_SensorCnt(s.io, ref s.p, 1, ref count));
                Assert.Equal(15, AIProtocol.GetCH_RemovedSensorSerialNo(s.io, ref s.p, 1, 1, ref serial));
                Assert.Equal(15, AIProtocol.RemoveCH_SensorIndex(s.io, ref s.p, 1, 3));
                Assert.Single(s.Received);
            }
        }

        // ---- data logging (DLCommand.cs and Protocol.dll.cs) ----

        [Fact]
        public void LogSettingsAreReadAndWrittenInDCONAtAHexAddress()
        {
            // Module address 10 appears as hex "0A" in each command and reply.
            using (var s = new Stand("DL100", 0, "dcon", 10))
            {
                s.Reply("@0ADLO", "!0A1").Reply("@0ADLO0", "!0A").Reply("@0ADLP", "!0A000130").Reply("@0ADLP001000", "!0A")
                 .Reply("@0ADLS", "!0A1").Reply("@0ADLC", "!0A0").Reply("@0ADLC1", "!0A");
                short overwrite = 0, h = 0, m = 0, sec = 0, status = 0, mode = 9;
                Assert.Equal(0, AIProtocol.GetDLOverwrite(s.io, ref s.p, ref overwrite));
                Assert.Equal(0, AIProtocol.SetDLOverwrite(s.io, ref s.p, 0));
                // The sample period is hhmmss: "000130" is 0 h, 1 min and 30 s, and 0,10,0 is sent
                // as "001000".
                Assert.Equal(0, AIProtocol.GetDLSamplePeriod(s.io, ref s.p, ref h, ref m, ref sec));
                Assert.Equal(0, AIProtocol.SetDLSamplePeriod(s.io, ref s.p, 0, 10, 0));
                Assert.Equal(0, AIProtocol.GetDLLogStatus(s.io, ref s.p, ref status));
                Assert.Equal(0, AIProtocol.GetDLSampleMode(s.io, ref s.p, ref mode));
                Assert.Equal(0, AIProtocol.SetDLSampleMode(s.io, ref s.p, 1));
                Assert.Equal(new[] { "@0ADLO", "@0ADLO0", "@0ADLP", "@0ADLP001000", "@0ADLS", "@0ADLC", "@0ADLC1" }, s.Received);
                Assert.Equal(new short[] { 1, 0, 1, 30, 1, 0 }, new[] { overwrite, h, m, sec, status, mode });
            }
        }

        [Fact]
        public void LogTimesAndTheDL30xClockAreReadAndWrittenInDCON()
        {
            using (var s = new Stand("DL302"))
            {
                // Log start and end times are 14 digits, yyyyMMddHHmmss. The clock uses a
                // two-digit year, so "240315083005" gives 24, and the setter sends 24 back as
                // "24".
                s.Reply("@01DLB", "!0120240315083000").Reply("@01DLB20240401000000", "!01")
                 .Reply("@01DLE", "!0120241231235959").Reply("@01DLE20241231180000", "!01")
                 .Reply("@01RT", "!01240315083005").Reply("@01RT240315090000", "!01");
                short[] b = new short[6], e = new short[6], c = new short[6];
                Assert.Equal(0, AIProtocol.GetDLStartLog(s.io, ref s.p, ref b[0], ref b[1], ref b[2], ref b[3], ref b[4], ref b[5]));
                Assert.Equal(0, AIProtocol.SetDLStartLog(s.io, ref s.p, 2024, 4, 1, 0, 0, 0));
                Assert.Equal(0, AIProtocol.GetDLEndLog(s.io, ref s.p, ref e[0], ref e[1], ref e[2], ref e[3], ref e[4], ref e[5]));
                Assert.Equal(0, AIProtocol.SetDLEndLog(s.io, ref s.p, 2024, 12, 31, 18, 0, 0));
                Assert.Equal(0, AIProtocol.GetDL30xRTC(s.io, ref s.p, ref c[0], ref c[1], ref c[2], ref c[3], ref c[4], ref c[5]));
                Assert.Equal(0, AIProtocol.SetDL30xRTC(s.io, ref s.p, 24, 3, 15, 9, 0, 0));
                Assert.Equal(new[] { "@01DLB", "@01DLB20240401000000", "@01DLE", "@01DLE20241231180000", "@01RT", "@01RT240315090000" },
                             s.Received);
                Assert.Equal(new short[] { 2024, 3, 15, 8, 30, 0 }, b);
                Assert.Equal(new short[] { 2024, 12, 31, 23, 59, 59 }, e);
                Assert.Equal(new short[] { 24, 3, 15, 8, 30, 5 }, c);
            }
        }

        [Fact]
        public void LogCallsUseTheFallbackRegistersInModbus()
        {
            using (var s = Stand.Modbus("DL302"))
            {
                ushort[] r = s.Device.Registers;
                // The fallback input registers are overwrite at 12, sample period at 13..15, clock
                // at 0..5, log status at 874 and sample mode at 875.
                r[12] = 1; r[13] = 0; r[14] = 1; r[15] = 30; r[874] = 1; r[875] = 2;
                // The clock register holds the full year 2024, which the getter reduces to 24.
                new ushort[] { 2024, 3, 15, 8, 30, 5 }.CopyTo(r, 0);
                short overwrite = 0, h = 0, m = 0, sec = 0, status = 0, mode = 0;
                short[] c = new short[6];
                Assert.Equal(0, AIProtocol.GetDLOverwrite(s.io, ref s.p, ref overwrite));
                Assert.Equal(0, AIProtocol.GetDLSamplePeriod(s.io, ref s.p, ref h, ref m, ref sec));
                Assert.Equal(0, AIProtocol.GetDL30xRTC(s.io, ref s.p, ref c[0], ref c[1], ref c[2], ref c[3], ref c[4], ref c[5]));
                Assert.Equal(0, AIProtocol.GetDLSampleMode(s.io, ref s.p, ref mode));
                // Setters use function 0x10. The period writes 0,10,0 to 13..15, and the end time
                // writes 2024,12,31,18,0,0 to 22..27, with the year as 07E8.
                Assert.Equal(0, AIProtocol.SetDLSamplePeriod(s.io, ref s.p, 0, 10, 0));
                Assert.Equal(0, AIProtocol.SetDLEndLog(s.io, ref s.p, 2024, 12, 31, 18, 0, 0));
                Assert.Equal(new[] { "01 04 00 0C 00 01", "01 04 00 0D 00 03", "01 04 00 00 00 06", "01 04 03 6B 00 01",
                                     "01 10 00 0D 00 03 06 00 00 00 0A 00 00",
                                     "01 10 00 16 00 06 0C 07 E8 00 0C 00 1F 00 12 00 00 00 00" }, s.Received);
                Assert.Equal(new short[] { 1, 0, 1, 30, 2 }, new[] { overwrite, h, m, sec, mode });
                Assert.Equal(new short[] { 24, 3, 15, 8, 30, 5 }, c);
                Assert.Equal(10, r[14]);
                Assert.Equal(2024, r[22]);

                // the log status and the sample-mode setter serve Modbus RTU and ASCII, the sample-mode getter RTU and TCP
                Assert.Equal(13, AIProtocol.GetDLLogStatus(s.io, ref s.p, ref status));
                Assert.Equal(13, AIProtocol.SetDLSampleMode(s.io, ref s.p, 1));
            }
            // With protocol 3 the roles flip: log status reads 874 and the sample-mode setter
            // writes 1 to 875, while the sample-mode getter and the overwrite read return 13.
            using (var s = Stand.Modbus("DL302", 3))
            {
                s.Device.Registers[874] = 1;
                short status = 0, mode = 0;
                Assert.Equal(0, AIProtocol.GetDLLogStatus(s.io, ref s.p, ref status));
                Assert.Equal(0, AIProtocol.SetDLSampleMode(s.io, ref s.p, 1));
                Assert.Equal(13, AIProtocol.GetDLSampleMode(s.io, ref s.p, ref mode));
                Assert.Equal(13, AIProtocol.GetDLOverwrite(s.io, ref s.p, ref status));
                Assert.Equal(new[] { "01 04 03 6A 00 01", "01 10 03 6B 00 01 02 00 01" }, s.Received);
                Assert.Equal(1, status);
                Assert.Equal(1, s.Device.Registers[875]);
            }
        }

        [Fact]
        public void DL30xClockIsSetInModbusWithTheYearAsTheGetterGivesIt()
        {
            using (var s = Stand.Modbus("DL302"))
            {
                short[] c = new short[6];
                // The setter takes a two-digit year and stores 24 as 2024, and the getter turns it
                // back into 24, so a round trip keeps the value the caller gave.
                Assert.Equal(0, AIProtocol.SetDL30xRTC(s.io, ref s.p, 24, 3, 15, 9, 0, 0));
                Assert.Equal(2024, s.Device.Registers[0]);
                Assert.Equal(0, AIProtocol.GetDL30xRTC(s.io, ref s.p, ref c[0], ref c[1], ref c[2], ref c[3], ref c[4], ref c[5]));
                Assert.Equal(new short[] { 24, 3, 15, 9, 0, 0 }, c);
            }
        }

        [Fact]
        public void LogCallsTakeATableLine()
        {
            using (var s = Stand.Modbus("DL100", 1))
            {
                // The table line moves overwrite to holding register 0x30. It is read with
                // function 03 and written with function 0x10 for one register, not with 06.
                ModbusTool.ModbusCmdList.Add("DL100,LOG_OVERWRITE,3,0x30");
                s.Device.Registers[0x30] = 1;
                short overwrite = 0;
                Assert.Equal(0, AIProtocol.GetDLOverwrite(s.io, ref s.p, ref overwrite));
                Assert.Equal(0, AIProtocol.SetDLOverwrite(s.io, ref s.p, 0));
                Assert.Equal(new[] { "01 03 00 30 00 01", "01 10 00 30 00 01 02 00 00" }, s.Received);
                Assert.Equal(1, overwrite);
                Assert.Equal(0, s.Device.Registers[0x30]);
            }
        }

        [Fact]
        public void LogCallsOfflineAnswerFromAndRewriteTheSlotEntries()
        {
            using (var s = new Stand("DL302"))
            {
                // Each entry is NAME=text. The text starts with the command's first character as
                // two hex digits ("40" for "@", "7E" for "~"), followed by the command body with
                // its value and the "21F" tail that every shown entry shares.
                s.Slot(2, "LOG_OVERWRITE=40DLO121F", "LOG_SAMPLE_PERIOD=40DLP00013021F", "LOG_START_TIME=40DLB2024031508300021F",
                       "LOG_END_TIME=40DLE2024123123595921F", "LOG_RTC=40RT24031508300521F", "LOG_SAMPLE_MODE=40DLC021F");
                // Offline getters parse the value out of the stored entry instead of sending, so
                // "DLP000130" yields 0, 1 and 30.
                s.io.isOffline = true;
                short overwrite = 0, h = 0, m = 0, sec = 0, status = 9, mode = 9;
                short[] b = new short[6], e = new short[6], c = new short[6];
                Assert.Equal(0, AIProtocol.GetDLOverwrite(s.io, ref s.p, ref overwrite));
                Assert.Equal(0, AIProtocol.GetDLSamplePeriod(s.io, ref s.p, ref h, ref m, ref sec));
                Assert.Equal(0, AIProtocol.GetDLStartLog(s.io, ref s.p, ref b[0], ref b[1], ref b[2], ref b[3], ref b[4], ref b[5]));
                Assert.Equal(0, AIProtocol.GetDLEndLog(s.io, ref s.p, ref e[0], ref e[1], ref e[2], ref e[3], ref e[4], ref e[5]));
                Assert.Equal(0, AIProtocol.GetDL30xRTC(s.io, ref s.p, ref c[0], ref c[1], ref c[2], ref c[3], ref c[4], ref c[5]));
                Assert.Equal(0, AIProtocol.GetDLSampleMode(s.io, ref s.p, ref mode));
                // The slot has no log status entry, yet the call still returns 0 and sets status
                // to 0.
                Assert.Equal(0, AIProtocol.GetDLLogStatus(s.io, ref s.p, ref status));
                Assert.Equal(new short[] { 1, 0, 1, 30, 0, 0 }, new[] { overwrite, h, m, sec, mode, status });
                Assert.Equal(new short[] { 2024, 3, 15, 8, 30, 0 }, b);
                Assert.Equal(new short[] { 2024, 12, 31, 23, 59, 59 }, e);
                Assert.Equal(new short[] { 24, 3, 15, 8, 30, 5 }, c);

                // Offline setters rebuild the stored text with the new value and send nothing, so
                // a period of 0,10,0 becomes "40DLP00100021F".
                Assert.Equal(0, AIProtocol.SetDLSamplePeriod(s.io, ref s.p, 0, 10, 0));
                Assert.Equal(0, AIProtocol.SetDL30xRTC(s.io, ref s.p, 24, 3, 15, 9, 0, 0));
                Assert.Equal(0, AIProtocol.SetDLSampleMode(s.io, ref s.p, 1));
                Assert.Equal("40DLP00100021F", s.Stored(2, "LOG_SAMPLE_PERIOD"));
                Assert.Equal("40RT24031509000021F", s.Stored(2, "LOG_RTC"));
                Assert.Equal("40DLC121F", s.Stored(2, "LOG_SAMPLE_MODE"));
                Assert.Empty(s.Received);

                // With the slot emptied there is nothing to answer from, and the getter returns
                // 15.
                s.Slot(2);
                Assert.Equal(15, AIProtocol.GetDLOverwrite(s.io, ref s.p, ref overwrite));
            }
        }

        [Fact]
        public void LogCallsOfflineOnARemote8KModuleHaveNoStoredEntry()
        {
            using (var s = new Stand("DL302"))
            {
                // On a remote8K module that is offline, every log getter and setter returns 15 and
                // sends nothing, even with no slot set up.
                s.io.module.remote8K = true;
                s.io.isOffline = true;
                short[] t = new short[6];
                Assert.Equal(15, AIProtocol.GetDLOverwrite(s.io, ref s.p, ref t[0]));
                Assert.Equal(15, AIProtocol.SetDLOverwrite(s.io, ref s.p, 1));
                Assert.Equal(15, AIProtocol.GetDLSamplePeriod(s.io, ref s.p, ref t[0], ref t[1], ref t[2]));
                Assert.Equal(15, AIProtocol.SetDLSamplePeriod(s.io, ref s.p, 0, 10, 0));
                Assert.Equal(15, AIProtocol.GetDLStartLog(s.io, ref s.p, ref t[0], ref t[1], ref t[2], ref t[3], ref t[4], ref t[5]));
                Assert.Equal(15, AIProtocol.SetDLStartLog(s.io, ref s.p, 2024, 4, 1, 0, 0, 0));
                Assert.Equal(15, AIProtocol.GetDLEndLog(s.io, ref s.p, ref t[0], ref t[1], ref t[2], ref t[3], ref t[4], ref t[5]));
                Assert.Equal(15, AIProtocol.SetDLEndLog(s.io, ref s.p, 2024, 12, 31, 18, 0, 0));
                Assert.Equal(15, AIProtocol.GetDL30xRTC(s.io, ref s.p, ref t[0], ref t[1], ref t[2], ref t[3], ref t[4], ref t[5]));
                Assert.Equal(15, AIProtocol.SetDL30xRTC(s.io, ref s.p, 24, 3, 15, 9, 0, 0));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void LogCallsOnlineInASlotUpdateTheEntryAndRejectABadReply()
        {
            using (var s = new Stand("DL302"))
            {
                s.Slot(1, "LOG_SAMPLE_PERIOD=40DLP00013021F", "LOG_SAMPLE_MODE=40DLC021F");
                s.Reply("@01DLP", "!01000500").Reply("@01DLC", "!0110").Reply("@01DLB", "!01202403150830");
                short h = 0, m = 0, sec = 0, mode = 9;
                short[] b = new short[6];
                // Online, a good reply rewrites the slot entry, so "000500" turns the stored
                // period into "40DLP00050021F".
                Assert.Equal(0, AIProtocol.GetDLSamplePeriod(s.io, ref s.p, ref h, ref m, ref sec));
                Assert.Equal("40DLP00050021F", s.Stored(1, "LOG_SAMPLE_PERIOD"));
                // The two-digit mode reply "10" and the twelve-digit start time are rejected with
                // 12. The mode stays 9 and the stored mode entry is left unchanged.
                Assert.Equal(12, AIProtocol.GetDLSampleMode(s.io, ref s.p, ref mode));
                Assert.Equal(12, AIProtocol.GetDLStartLog(s.io, ref s.p, ref b[0], ref b[1], ref b[2], ref b[3], ref b[4], ref b[5]));
                // SetDLOverwrite has no registered reply, so "?01" makes it return 12.
                Assert.Equal(12, AIProtocol.SetDLOverwrite(s.io, ref s.p, 1));
                Assert.Equal(new[] { "@01DLP", "@01DLC", "@01DLB", "@01DLO1" }, s.Received);
                Assert.Equal(9, mode);
                Assert.Equal("40DLC021F", s.Stored(1, "LOG_SAMPLE_MODE"));

                s.io.module.moduleType = 0;   // not a DCON data logger: nothing is sent
                Assert.Equal(0, AIProtocol.GetDLSamplePeriod(s.io, ref s.p, ref h, ref m, ref sec));
                Assert.Equal(4, s.Received.Length);
            }
        }

        // ---- controller relay and temperature alarms, thermocouple open-wire detection ----

        [Fact]
        public void RelayAlarmsAndOpenWireDetectionInDCON()
        {
            using (var s = new Stand("SC4103"))
            {
                // The relay delay is two hex digits ("1E" is 30, and 10 goes out as "0A"). Limits
                // and range are a sign, four digits and one decimal. Limits are read with RL and
                // RH but written with LO and HI, and open-wire detection uses the "~" prefix.
                s.Reply("@01PT", "!011E").Reply("@01PT0A", "!01")
                 .Reply("@01RL", "!01-0010.5").Reply("@01RH", "!01+0080.0").Reply("@01LO-0005.0", "!01").Reply("@01HI+0090.5", "!01")
                 .Reply("@01DT", "!01+0002.0").Reply("@01DT+0001.5", "!01")
                 .Reply("~01EO", "!011").Reply("~01EO0", "!01");
                short time = 0, en = 0;
                float lo = 0, hi = 0, range = 0;
                Assert.Equal(0, AIProtocol.Get_SC_Relay_DelayProtect(s.io, ref s.p, ref time));
                Assert.Equal(0, AIProtocol.Set_SC_Relay_DelayProtect(s.io, ref s.p, 10));
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmLimit(s.io, ref s.p, 0, ref lo));
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, ref hi));
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmLimit(s.io, ref s.p, 0, -5));
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, 90.5f));
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmRange(s.io, ref s.p, ref range));
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmRange(s.io, ref s.p, 1.5f));
                Assert.Equal(0, AIProtocol.Get_Thermocouple_EnDetection(s.io, ref s.p, ref en));
                Assert.Equal(0, AIProtocol.Set_Thermocouple_EnDetection(s.io, ref s.p, 0));
                Assert.Equal(new[] { "@01PT", "@01PT0A", "@01RL", "@01RH", "@01LO-0005.0", "@01HI+0090.5", "@01DT", "@01DT+0001.5",
                                     "~01EO", "~01EO0" }, s.Received);
                Assert.Equal(30, time);
                Assert.Equal(new[] { -10.5f, 80f, 2f }, new[] { lo, hi, range });
                Assert.Equal(1, en);

                // Replacing the PT reply with "?01" gives 12 and leaves time at 30.
                s.Reply("@01PT", "?01");
                Assert.Equal(12, AIProtocol.Get_SC_Relay_DelayProtect(s.io, ref s.p, ref time));
                Assert.Equal(30, time);
            }
        }

        [Fact]
        public void TemperatureAlarmLimitAndRangeAreSentWithADotInAnyCulture()
        {
            using (var s = new Stand("SC4103").Reply("@01HI+0090.5", "!01").Reply("@01DT+0001.5", "!01"))
            {
                // Under de-DE the setters still send "+0090.5" and "+0001.5" with a dot.
                Stand.InCulture("de-DE", () =>
                {
                    Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, 90.5f));
                    Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmRange(s.io, ref s.p, 1.5f));
                });
                Assert.Equal(new[] { "@01HI+0090.5", "@01DT+0001.5" }, s.Received);
            }
        }

        [Fact]
        public void RelayAlarmsAndOpenWireDetectionInModbus()
        {
            using (var s = Stand.Modbus("SC4103"))
            {
                // The table lines put relay time, high limit and range in holding registers 0x10,
                // 0x11 and 0x13. Open-wire detection uses coil 275 (0x113), read with function 01
                // and written with 05, though no added line covers it.
                ModbusTool.ModbusCmdList.Add("SC4103,SC_RELAY_PROTECT_TIME,3,0x10");
                ModbusTool.ModbusCmdList.Add("SC4103,SC_TEMPERATURE_HIGH_ALARM_LIMIT,3,0x11");
                ModbusTool.ModbusCmdList.Add("SC4103,SC_TEMPERATURE_ALARM_RANGE,3,0x13");
                ushort[] r = s.Device.Registers;
                // Limits and range are tenths, so 805 is 80.5 and 20 is 2.0. Going the other way,
                // -12.5 is written as -125 = 0xFF83 and 1.5 as 15 = 0x0F.
                r[0x10] = 30; r[0x11] = 805; r[0x13] = 20;
                s.Device.Coils[275] = true;
                short time = 0, en = 0;
                float hi = 0, range = 0;
                Assert.Equal(0, AIProtocol.Get_SC_Relay_DelayProtect(s.io, ref s.p, ref time));
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, ref hi));
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmRange(s.io, ref s.p, ref range));
                Assert.Equal(0, AIProtocol.Get_Thermocouple_EnDetection(s.io, ref s.p, ref en));
                Assert.Equal(0, AIProtocol.Set_SC_Relay_DelayProtect(s.io, ref s.p, 10));
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, -12.5f));
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmRange(s.io, ref s.p, 1.5f));
                Assert.Equal(0, AIProtocol.Set_Thermocouple_EnDetection(s.io, ref s.p, 0));
                Assert.Equal(new[] { "01 03 00 10 00 01", "01 03 00 11 00 01", "01 03 00 13 00 01", "01 01 01 13 00 01",
                                     "01 06 00 10 00 0A", "01 06 00 11 FF 83", "01 06 00 13 00 0F", "01 05 01 13 00 00" }, s.Received);
                Assert.Equal(30, time);
                Assert.Equal(80.5f, hi);
                Assert.Equal(2f, range);
                Assert.Equal(1, en);
                Assert.False(s.Device.Coils[275]);
            }
        }

        [Fact]
        public void ControllerCallsWithNoTableLineInModbus()
        {
            using (var s = Stand.Modbus("SC4103", 1))
            {
                // Register 0 is set so the test shows the low-limit getter does not fall back to
                // it.
                s.Device.Registers[0] = 250;
                float lo = 0;
                Assert.Equal(13, AIProtocol.Set_SC_Relay_DelayProtect(s.io, ref s.p, 10));      // logged, nothing sent
                Assert.Equal(13, AIProtocol.Set_SC_TemperatureAlarmRange(s.io, ref s.p, 1.5f));
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmLimit(s.io, ref s.p, 0, 80));   // whole degrees to 0xE0/0xE1
                // 300 does not fit in a byte and is written as the word 0x012C.
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, 300));
                Assert.Equal(13, AIProtocol.Get_SC_TemperatureAlarmLimit(s.io, ref s.p, 0, ref lo));   // logged, register 0 not read
                Assert.Equal(new[] { "01 06 00 E0 00 50", "01 06 00 E1 01 2C" }, s.Received);
                Assert.Equal(80, s.Device.Registers[0xE0]);
                Assert.Equal(0f, lo);
            }
            // With protocol 3 every controller call here returns 13 and nothing is sent.
            using (var s = Stand.Modbus("SC4103", 3))
            {
                short time = 0, en = 0;
                Assert.Equal(13, AIProtocol.Set_SC_Relay_DelayProtect(s.io, ref s.p, 10));
                Assert.Equal(13, AIProtocol.Set_SC_TemperatureAlarmLimit(s.io, ref s.p, 0, 80));
                Assert.Equal(13, AIProtocol.Get_SC_Relay_DelayProtect(s.io, ref s.p, ref time));
                Assert.Equal(13, AIProtocol.Get_Thermocouple_EnDetection(s.io, ref s.p, ref en));
                Assert.Equal(13, AIProtocol.Set_Thermocouple_EnDetection(s.io, ref s.p, 1));
                Assert.Empty(s.Received);
            }
        }

        [Fact]
        public void ControllerCallsOfflineAnswerFromAndRewriteTheSlotEntries()
        {
            using (var s = new Stand("SC4103"))
            {
                // The relay delay entry holds hex ("1E" is 30) and the limit entries hold one
                // decimal. The open-wire entry starts with "7E" to match its "~" command.
                s.Slot(3, "SET_RELAY_DELAY_PROTECT=40PT1E21F", "SET_LOW_ALARM_LIMIT=40LO-0010.521F",
                       "SET_HIGH_ALARM_LIMIT=40HI+0080.021F", "SET_ALARM_RANGE=40DT+0002.021F",
                       "ENABLE_THERMOCOUPLE_OPEN_DETECTION=7EEO121F");
                s.io.isOffline = true;
                short time = 0, en = 0;
                float lo = 0, hi = 0, range = 0;
                Assert.Equal(0, AIProtocol.Get_SC_Relay_DelayProtect(s.io, ref s.p, ref time));
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmLimit(s.io, ref s.p, 0, ref lo));
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, ref hi));
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmRange(s.io, ref s.p, ref range));
                Assert.Equal(0, AIProtocol.Get_Thermocouple_EnDetection(s.io, ref s.p, ref en));
                Assert.Equal(30, time);
                Assert.Equal(new[] { -10.5f, 80f, 2f }, new[] { lo, hi, range });
                Assert.Equal(1, en);

                // Each setter rewrites its entry, and a later getter reads the new value back from
                // it, so "0A" gives 10.
                Assert.Equal(0, AIProtocol.Set_SC_Relay_DelayProtect(s.io, ref s.p, 10));
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, 90.5f));
                Assert.Equal(0, AIProtocol.Set_SC_TemperatureAlarmRange(s.io, ref s.p, 1.5f));
                Assert.Equal(0, AIProtocol.Set_Thermocouple_EnDetection(s.io, ref s.p, 0));
                Assert.Equal("40PT0A21F", s.Stored(3, "SET_RELAY_DELAY_PROTECT"));
                Assert.Equal("40HI+0090.521F", s.Stored(3, "SET_HIGH_ALARM_LIMIT"));
                Assert.Equal("40DT+0001.521F", s.Stored(3, "SET_ALARM_RANGE"));
                Assert.Equal("7EEO021F", s.Stored(3, "ENABLE_THERMOCOUPLE_OPEN_DETECTION"));
                Assert.Equal(0, AIProtocol.Get_SC_Relay_DelayProtect(s.io, ref s.p, ref time));
                Assert.Equal(10, time);
                Assert.Empty(s.Received);

                // An empty slot leaves getters and setters nothing to answer from, so both return
                // 15.
                s.Slot(3);
                Assert.Equal(15, AIProtocol.Get_SC_Relay_DelayProtect(s.io, ref s.p, ref time));
                Assert.Equal(15, AIProtocol.Set_SC_TemperatureAlarmRange(s.io, ref s.p, 1.5f));
            }
        }

        [Fact]
        public void ControllerCallsOnlineInASlotUpdateTheEntry()
        {
            using (var s = new Stand("SC4103").Reply("@01RH", "!01+0075.0").Reply("~01EO", "!010").Reply("@01PT", "!0114"))
            {
                // Online reads with a slot set up copy each reply into its entry. The RH reply
                // "+0075.0" is stored in the HI-prefixed SET_HIGH_ALARM_LIMIT entry, and the relay
                // delay "14" is hex for 20.
                s.Slot(0, "SET_HIGH_ALARM_LIMIT=40HI+0080.021F", "ENABLE_THERMOCOUPLE_OPEN_DETECTION=7EEO121F",
                       "SET_RELAY_DELAY_PROTECT=40PT1E21F");
                float hi = 0;
                short en = 9, time = 0;
                Assert.Equal(0, AIProtocol.Get_SC_TemperatureAlarmLimit(s.io, ref s.p, 1, ref hi));
                Assert.Equal(0, AIProtocol.Get_Thermocouple_EnDetection(s.io, ref s.p, ref en));
                Assert.Equal(0, AIProtocol.Get_SC_Relay_DelayProtect(s.io, ref s.p, ref time));
                Assert.Equal(new[] { "@01RH", "~01EO", "@01PT" }, s.Received);
                Assert.Equal(75f, hi);
                Assert.Equal(0, en);
                Assert.Equal(20, time);
                Assert.Equal("40HI+0075.021F", s.Stored(0, "SET_HIGH_ALARM_LIMIT"));
                Assert.Equal("7EEO021F", s.Stored(0, "ENABLE_THERMOCOUPLE_OPEN_DETECTION"));
                Assert.Equal("40PT1421F", s.Stored(0, "SET_RELAY_DELAY_PROTECT"));
            }
        }
    }
}
