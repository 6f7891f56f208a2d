using System;
using System.Diagnostics;
using System.Linq;

namespace LANNOTRA
{
    /// <summary>Modbus text and bit helpers, the input-range table and module queries the protocol files share.</summary>
    public static class Protocol
    {
        /// <summary>"01 03 00 0A" to its bytes.</summary>
        public static byte[] ModbusStrToByte(string text)
        {
            // The text is split on spaces only and each token read as hex. Convert.ToByte throws
            // on non-hex text or values above FF.
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(h => Convert.ToByte(h, 16)).ToArray();
        }

        /// <summary>The first len bytes as "01 03 02 00 0A".</summary>
        public static string ModbusByteToStr(byte[] data, short len)
        {
            // A negative len gives an empty string; a len past the end takes every byte.
            return string.Join(" ", data.Take(Math.Max((short)0, len)).Select(b => b.ToString("X2")));
        }

        /// <summary>Puts the low bits of value into bitsOut, one byte (0 or 1) a bit, bit 0 first.</summary>
        public static void toBinary(uint value, short bits, byte[] bitsOut)
        {
            // The loop stops at bitsOut.Length, so a short array receives only the low bits.
            for (int i = 0; i < bits && i < bitsOut.Length; i++)
                bitsOut[i] = (byte)((value >> i) & 1);
        }

        // range code, high and low limit, decimals (the published DCON input-range table)
        static readonly float[,] ranges =
        {
            { 0x00, 15f, -15f, 3 }, { 0x01, 50f, -50f, 3 }, { 0x02, 100f, -100f, 2 }, { 0x03, 500f, -500f, 2 },
            { 0x04, 1f, -1f, 4 }, { 0x05, 2.5f, -2.5f, 4 }, { 0x06, 20f, -20f, 3 }, { 0x07, 20f, 4f, 3 },
            { 0x08, 10f, -10f, 3 }, { 0x09, 5f, -5f, 4 }, { 0x0A, 1f, -1f, 4 }, { 0x0B, 500f, -500f, 2 },
            { 0x0C, 150f, -150f, 2 }, { 0x0D, 20f, -20f, 3 },
            { 0x0E, 760f, -210f, 1 }, { 0x0F, 1372f, -270f, 1 }, { 0x10, 400f, -270f, 1 }, { 0x11, 1000f, -270f, 1 },
            { 0x12, 1768f, 0f, 1 }, { 0x13, 1768f, 0f, 1 }, { 0x14, 1820f, 0f, 1 }, { 0x15, 1300f, -270f, 1 },
            { 0x16, 2320f, 0f, 1 }, { 0x17, 800f, -200f, 1 }, { 0x18, 100f, -200f, 1 }, { 0x19, 900f, -200f, 1 },
            { 0x1A, 20f, 0f, 3 }, { 0x1B, 150f, -150f, 2 }, { 0x1C, 50f, -50f, 3 },
            { 0x20, 100f, -100f, 2 }, { 0x21, 100f, 0f, 2 }, { 0x22, 200f, 0f, 2 }, { 0x23, 600f, 0f, 1 },
            { 0x24, 100f, -100f, 2 }, { 0x25, 100f, 0f, 2 }, { 0x26, 200f, 0f, 2 }, { 0x27, 600f, 0f, 1 },
            { 0x28, 100f, -80f, 2 }, { 0x29, 100f, 0f, 2 }, { 0x2A, 600f, -200f, 1 }, { 0x2B, 150f, -20f, 2 },
            { 0x2C, 200f, 0f, 2 }, { 0x2D, 150f, -20f, 2 }, { 0x2E, 200f, -200f, 2 }, { 0x2F, 200f, -200f, 2 },
            { 0x60, 240f, -30f, 2 }, { 0x61, 150f, -50f, 2 }, { 0x62, 150f, 0f, 2 }, { 0x63, 100f, -80f, 2 },
            { 0x64, 100f, -80f, 2 }, { 0x65, 100f, -70f, 2 }, { 0x66, 150f, -50f, 2 }, { 0x67, 150f, -40f, 2 },
            { 0x68, 150f, -40f, 2 }, { 0x69, 150f, -30f, 2 }, { 0x6A, 150f, -30f, 2 }, { 0x6B, 150f, -30f, 2 },
            { 0x6C, 200f, -10f, 2 },
            { 0x80, 600f, -200f, 1 }, { 0x81, 600f, -200f, 1 }, { 0x82, 150f, -50f, 2 }, { 0x83, 180f, -60f, 2 }
        };

        /// <summary>The limits of an input range: high and low in engineering units, the decimals of its
        /// engineering format, whether it is signed, and its 2's complement hex limits (+F.S. at 7FFF, the low end
        /// scaled by the same full scale; 0000..FFFF for the current ranges 07h and 1Ah). Returns 4 for an unknown code.</summary>
        public static short GetRangeLimit(CIO io, short type, short rangeCode, ref float max, ref float min,
            ref short decimals, ref bool signed, ref int mode, ref short dp, ref int hexMax, ref int hexMin)
        {
            for (int i = 0; i < ranges.GetLength(0); i++)
            {
                // The first row with the code wins.
                if ((short)ranges[i, 0] != rangeCode) continue;
                max = ranges[i, 1];
                min = ranges[i, 2];
                decimals = dp = (short)ranges[i, 3];
                signed = min < 0;
                mode = type;
                bool current = rangeCode == 0x07 || rangeCode == 0x1A;   // only the current ranges span 0000..FFFF
                hexMax = current ? 0xFFFF : 0x7FFF;
                // The low end is scaled by 0x7FFF / high. Example: code 0Eh (760 to -210) gives
                // round(-210 * 32767 / 760) = -9054. A low end at least as large as the high in
                // size, as at 08h (10 to -10), gives -0x8000.
                hexMin = current || min == 0 ? 0 : -min >= max ? -0x8000 : (int)Math.Round(min * 32767 / max);
                return 0;
            }
            return 4;
        }

        /// <summary>A 2's complement reading to engineering units by its input range: hex * F.S. / 7FFF, where
        /// F.S. is the range's larger limit; low..high over 0000..FFFF for 07h and 1Ah. Unknown codes return the reading.</summary>
        public static float ScaleHexToFloat(CIO io, short type, short rangeCode, short hex)
        {
            float max = 0, min = 0;
            short decimals = 0, dp = 0;
            bool signed = false;
            int mode = 0, hexMax = 0, hexMin = 0;
            if (GetRangeLimit(io, type, rangeCode, ref max, ref min, ref decimals, ref signed, ref mode, ref dp, ref hexMax, ref hexMin) != 0)
                return hex;
            // Example: at 08h, hex 0x4000 gives 16384 * 10 / 32767 = 5.00015, rounded to 3
            // decimals as 5.000. At 07h (20 to 4) the reading is taken unsigned, so 0x8000 gives 4
            // + 32768 * 16 / 65535 = 12.000.
            float value = hexMax == 0x7FFF ? hex * Math.Max(max, -min) / 32767f : min + (ushort)hex * (max - min) / 65535f;
            return (float)Math.Round(value, decimals);
        }

        /// <summary>The module's firmware version ($AAF), as it replies it after "!AA".</summary>
        public static short GetFirmware(CIO io, ref string firmware)
        {
            short len = 0, ms = 0;
            string rec = string.Empty;
            // With moduleType -1 the module itself is asked; otherwise "S" and the slot digit go
            // before "F". Example: address 1 gives "$01F", and slot 3 gives "$01S3F".
            string cmd = io.module.moduleType == -1 ? string.Format("${0:X2}F", io.netAddress)
                                                   : string.Format("${0:X2}S{1:X1}F", io.netAddress, io.slotLocate);
            short err = IOAPI.doDCONCmd(io, null, ref len, cmd, ref rec, ref ms);
            if (err != 0) return err;
            // The first three characters are '!' and the two address digits. The rest is the
            // version, which is also kept in io.module.Firmware.
            if (rec.Length < 3 || rec[0] != '!') return IOAPI.ERR_RESPONSE;
            firmware = rec.Substring(3);
            io.module.Firmware = firmware;
            return 0;
        }

        /// <summary>The module's name through Modbus function 70, sub-function 0.</summary>
        public static short GetModuleName(CIO io, ref string name)
        {
            short len = 0, ms = 0;
            // 0x46 is function 70, with sub-function 0 in the third byte.
            byte[] req = { (byte)io.netAddress, 0x46, 0x00 };
            byte[] resp = new byte[Var.commandSzieMax];
            short err = IOAPI.doModbusCmd(io, null, (short)req.Length, req, ref len, resp, ref ms);
            if (err != 0) return err;
            // The name is the whole reply as spaced hex bytes, address and function included. It
            // is not decoded as text.
            name = ModbusByteToStr(resp, len);
            return 0;
        }
    }

    /// <summary>Number conversions the protocol files share.</summary>
    public static class Utility
    {
        public static void toBinary(uint value, short bits, byte[] bitsOut)
        {
            Protocol.toBinary(value, bits, bitsOut);
        }

        /// <summary>The IEEE-754 single whose bits are value.</summary>
        public static float Hex2Float(uint value)
        {
            // The bits are reinterpreted, not converted: 0x3F800000 is 1.0.
            return BitConverter.Int32BitsToSingle((int)value);
        }

        /// <summary>A firmware string such as "B3.05" or "3.05" to a number such as 305 (its digits).</summary>
        public static int ToFirmware(string firmware)
        {
            // Every digit is kept and everything else dropped. "B3.05" gives 305 and no digits
            // gives 0; more digits than an int holds make int.Parse throw.
            string digits = new string((firmware ?? string.Empty).Where(char.IsDigit).ToArray());
            return digits.Length == 0 ? 0 : int.Parse(digits);
        }
    }

    /// <summary>Reports for the caller, through System.Diagnostics.Trace.</summary>
    public static class Document
    {
        public static void TLog(string id, string text)
        {
            Trace.WriteLine(text, id);
        }
    }

    public static class EventCenter
    {
        public enum ConfigEventCode { Information = 1, Warning = 2, Error = 3 }
        public const int SVariant = 2;

        public static void ConfigEvent(int level, string title, string text)
        {
            Trace.WriteLine(string.Format("[{0}] {1}: {2}", level, title, text), "LANNOTRA");
        }
    }

    public static partial class DIOProtocol
    {
        public static void TRACE(string text)
        {
            Document.TLog("DIOProtocol", text);
        }
    }
}
