/*
 * Checks AICmd.ReadAI over DCON and Modbus, with ModbusTool.ModbusCmdList lines overriding the
 * default register addresses. It also checks the ModFun read and write calls under useProtocol 1,
 * 2 and 3. Stand.Modbus backs requests with a Device holding Registers and Coils, so a write is
 * later read from the same store. Received shows each request as spaced hex bytes of address,
 * function and data. The last two tests use raw TCP peers to feed an RTU reply of arbitrary length
 * and an ASCII reply carrying a non-hex character.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// Para lays out channel, format, range and a fourth slot that ReadAI fills with the raw
        /// reading in hex format, as 0x4000 below.
        /// </summary>
        static int[] Para(int ch, int format, int range) { return new[] { ch, format, range, 0 }; }

        [Fact]
        public void ReadAIInDconEngineeringAndHex()
        {
            // Format 0 takes the engineering text "+05.123" as 5.123. Format 2 sends "#013",
            // stores the hex reading 0x4000 in para[3] and scales it over range 0x08. That matches
            // 16384 / 32768 × 10 = 5.0. "+9999" on range 0x0F reports 20.
            using (var s = new Stand("7017").Reply("#012", ">+05.123").Reply("#013", ">4000").Reply("#014", ">+9999"))
            {
                s.io.module.aiCh = 8;
                float[] value = new float[1];
                int[] para = Para(2, 0, 0x08);
                Assert.Equal(0, AICmd.ReadAI(s.io, ref s.p, para, value));
                Assert.Equal(5.123f, value[0]);
                para = Para(3, 2, 0x08);
                Assert.Equal(0, AICmd.ReadAI(s.io, ref s.p, para, value));
                Assert.Equal(0x4000, para[3]);
                Assert.Equal(5.0f, value[0], 3);
                Assert.Equal(20, AICmd.ReadAI(s.io, ref s.p, Para(4, 0, 0x0F), value));
                Assert.Equal(new[] { "#012", "#013", "#014" }, s.Received);
            }
        }

        [Fact]
        public void ReadAIInModbusRawAndScaled()
        {
            using (var s = Stand.Modbus("M-7017"))
            {
                // With no table line, channel 2 is read with function 4 from input register 2.
                // Format 0 gives the raw signed value, so 0xC000 reads as -16384. Format 1 scales
                // it over range 0x08 to -16384 / 32768 × 10 = -5.0.
                s.Device.Registers[2] = 0xC000;
                float[] value = new float[1];
                int[] para = Para(2, 0, 0x08);
                Assert.Equal(0, AICmd.ReadAI(s.io, ref s.p, para, value));
                Assert.Equal(-16384f, value[0]);
                Assert.Equal("01 04 00 02 00 01", s.Received[0]);
                Assert.Equal(0, AICmd.ReadAI(s.io, ref s.p, Para(2, 1, 0x08), value));
                Assert.Equal(-5.0f, value[0], 3);
                // a thermocouple range's over and under range markers are reported
                s.Device.Registers[3] = 0x7FFF;
                // For range 0x0F, 0x7FFF on channel 3 in format 1 gives 20, and 0x8000 on channel
                // 4 in format 0 gives 19.
                s.Device.Registers[4] = 0x8000;
                Assert.Equal(20, AICmd.ReadAI(s.io, ref s.p, Para(3, 1, 0x0F), value));
                Assert.Equal(19, AICmd.ReadAI(s.io, ref s.p, Para(4, 0, 0x0F), value));
            }
        }

        [Fact]
        public void ModbusTableLineIsFoundPerChannelElseTheCallFallsBack()
        {
            using (var s = Stand.Modbus("M-7017"))
            {
                // The line holds module ID, item, function 3 and base 0x0100, so channel 2 is read
                // with function 3 at 0x0100 + 2 = 0x0102. The over-range check still applies on
                // that path, since 0x7FFF at 0x0103 gives 20. Once the module ID no longer
                // matches, the read returns to function 4 at register 2.
                ModbusTool.ModbusCmdList.Add("M-7017,AI,3,0x0100");
                s.Device.Registers[0x0102] = 1234;
                float[] value = new float[1];
                Assert.Equal(0, AICmd.ReadAI(s.io, ref s.p, Para(2, 0, 0x08), value));
                Assert.Equal("01 03 01 02 00 01", s.Received[0]);
                Assert.Equal(1234f, value[0]);
                s.Device.Registers[0x0103] = 0x7FFF;
                Assert.Equal(20, AICmd.ReadAI(s.io, ref s.p, Para(3, 1, 0x0F), value));
                s.io.module.ID = "M-7019";
                Assert.Equal(0, AICmd.ReadAI(s.io, ref s.p, Para(2, 0, 0x08), value));
                Assert.Equal("01 04 00 02 00 01", s.Received[2]);
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void EachWriteIsReadBack(short protocol)
        {
            // The same sequence runs under each protocol value and reads every write back from the
            // one Device store.
            using (var s = Stand.Modbus("M-7055", protocol))
            {
                var io = s.io;
                byte[] bits = new byte[2];
                ushort[] regs = new ushort[3];
                ushort one = 0;
                uint both = 0;
                // Coil 5 is set, then ten coils from 16 take 0xA5 and 0x02. Reading 16 coils from
                // 0 packs coil 5 as 0x20 in the first byte and leaves the second byte 0, as coils
                // 8 to 15 were never written. Reading ten from 16 returns the written bytes.
                Assert.Equal(0, ModFun.modWriteSingleCoil(io, ref s.p, 5, true));
                Assert.Equal(0, ModFun.modWriteCoils(io, ref s.p, 16, 10, 2, new byte[] { 0xA5, 0x02 }));
                Assert.Equal(0, ModFun.modReadCoils(io, ref s.p, 1, 0, 16, 2, bits));
                Assert.Equal(new byte[] { 0x20, 0x00 }, bits);
                Assert.Equal(0, ModFun.modReadCoils(io, ref s.p, 2, 16, 10, 2, bits));
                Assert.Equal(new byte[] { 0xA5, 0x02 }, bits);

                // -2 is stored as its 16-bit two's complement, 0xFFFE.
                Assert.Equal(0, ModFun.modWriteInt(io, ref s.p, 10, -2));
                Assert.Equal(0, ModFun.modReadInt(io, ref s.p, 3, 10, ref one));
                Assert.Equal(0xFFFE, one);
                Assert.Equal(0, ModFun.modWriteRegisters(io, ref s.p, 20, 3, new ushort[] { 0x1234, 2, 0xBEEF }));
                Assert.Equal(0, ModFun.modReadRegisters(io, ref s.p, 4, 20, 3, regs));
                Assert.Equal(new ushort[] { 0x1234, 2, 0xBEEF }, regs);
                // With false, the low word 0x5678 lands at the first register, 30. With true, the
                // high word 0x1234 comes first, at 32. Each read with the matching flag rebuilds
                // 0x12345678.
                Assert.Equal(0, ModFun.modWriteLong(io, ref s.p, 30, 0x12345678, false));
                Assert.Equal(0, ModFun.modReadLong(io, ref s.p, 3, 30, ref both, false));
                Assert.Equal(0x12345678u, both);
                Assert.Equal(0x5678, s.Device.Registers[30]);
                Assert.Equal(0, ModFun.modWriteLong(io, ref s.p, 32, 0x12345678, true));
                Assert.Equal(0x1234, s.Device.Registers[32]);
                Assert.Equal(0, ModFun.modReadLong(io, ref s.p, 3, 32, ref both, true));
                Assert.Equal(0x12345678u, both);
            }
        }

        [Fact]
        public void AnExceptionReplyIsAnError()
        {
            using (var s = Stand.Modbus("M-7055", 1))
            {
                // The Device answers this 200-register read with function 0x83, which is 0x03 with
                // its top bit set, and exception code 03. ModFun returns ERR_MODBUS_EXCEPTION and
                // keeps the reply bytes in p.rec.
                ushort[] regs = new ushort[200];
                Assert.Equal(IOAPI.ERR_MODBUS_EXCEPTION, ModFun.modReadRegisters(s.io, ref s.p, 3, 0, 200, regs));
                Assert.Equal("01 83 03", s.p.rec);
            }
        }

        [Fact]
        public void AnRtuReplyOfAnyLengthIsTakenUntilTheLineFallsSilentAndItsCrcChecked()
        {
            // The peer first takes the 5-byte name request and answers with seven bytes plus a
            // valid CRC16, low byte first. It then takes the 8-byte register read and answers with
            // two zero CRC bytes. GetModuleName has no fixed reply length, yet it returns all
            // seven bytes without the CRC. The register read fails its CRC check with
            // ERR_CHECKSUM.
            byte[] name = { 1, 0x46, 0, 0x70, 0x17, 0, 0 };
            ushort crc = IOAPI.Crc16(name, name.Length);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    stream.ReadExactly(new byte[5]);
                    stream.Write(name, 0, name.Length);
                    stream.Write(new[] { (byte)crc, (byte)(crc >> 8) }, 0, 2);
                    stream.ReadExactly(new byte[8]);
                    stream.Write(new byte[] { 1, 3, 2, 0, 7, 0x00, 0x00 }, 0, 7);
                    // This read blocks until the client closes, which keeps the connection open
                    // through both exchanges.
                    stream.Read(new byte[8], 0, 8); // until the client closes
                }
            }) { IsBackground = true }.Start();
            var io = new CIO("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            io.useProtocol = 1;
            var p = new CmdDebug();
            string text = "";
            ushort value = 0;
            Assert.Equal(0, Protocol.GetModuleName(io, ref text));
            Assert.Equal("01 46 00 70 17 00 00", text);
            Assert.Equal(IOAPI.ERR_CHECKSUM, ModFun.modReadInt(io, ref p, 3, 0, ref value));
            io.Close();
            listener.Stop();
        }

        [Fact]
        public void AnAsciiReplyWithANonHexCharacterIsAChecksumError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    stream.ReadExactly(new byte[17]);                                     // ":010300000001FB" CR LF
                    // "G" is not a hex digit, so the frame cannot be parsed and the read returns
                    // ERR_CHECKSUM.
                    stream.Write(System.Text.Encoding.ASCII.GetBytes(":01030200G7F3\r\n"));  // G: line noise
                    try { stream.Read(new byte[8], 0, 8); } catch (System.IO.IOException) { } // until the client closes
                }
            }) { IsBackground = true }.Start();
            var io = new CIO("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            io.useProtocol = 3;
            var p = new CmdDebug();
            ushort value = 0;
            Assert.Equal(IOAPI.ERR_CHECKSUM, ModFun.modReadInt(io, ref p, 3, 0, ref value));
            io.Close();
            listener.Stop();
        }
    }
}
