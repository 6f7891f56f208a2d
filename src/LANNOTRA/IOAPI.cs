/*
 * Frames a request for the module's protocol, writes it on the CIO's link and reads back exactly
 * one reply, then checks and unwraps it. doDCONCmd adds the optional checksum and CR, and
 * doDCONBinary reads up to CR; doModbusCmd wraps the PDU in an RTU, MBAP or ASCII frame and picks
 * a reader that knows where that reply ends. Every path goes through Exchange, which opens the
 * link lazily, applies io.useTimeout, io.delayTime and io.retry, and closes and reopens the link
 * after a failed attempt. A nonzero result is one of the error constants below, or an error passed
 * up from Exchange.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace LANNOTRA
{
    /// <summary>
    /// Sends a command on the CIO's link and reads the module's reply.
    /// DCON: ASCII line ending in CR, with a 2-digit byte-sum checksum when the link has checksum on.
    /// Modbus: RTU (CRC-16), TCP (MBAP header) or ASCII (':', hex, LRC, CR LF), as io.useProtocol says.
    /// Returns 0 or a DCON error code.
    /// </summary>
    public static class IOAPI
    {
        public const short ERR_CHECKSUM = 7;
        public const short ERR_PORT_NOT_OPEN = 8;
        public const short ERR_RESPONSE = 12;
        public const short ERR_TIMEOUT = 15;
        public const short ERR_MODBUS_EXCEPTION = 16;

        public static short doDCONCmd(CIO io, CmdDebug p, ref short len, string cmd, ref string rec, ref short ms)
        {
            // The checksum is the low byte of the ASCII byte sum, in two hex digits. For example,
            // "$01M" sums 0x24+0x30+0x31+0x4D = 0xD2, so the line sent is "$01MD2\r".
            string line = cmd + (io.checksum ? CheckSum(Encoding.ASCII.GetBytes(cmd)) : "") + "\r";
            if (cmd.Length >= 3 && cmd.Substring(1, 2) == "**")
            {
                // a broadcast (~**, #**): no module answers it, so it is written, io.delayTime waited, and nothing read
                rec = string.Empty;
                len = 0;
                return Exchange(io, Encoding.ASCII.GetBytes(line), s => new byte[0], out byte[] none, ref ms);
            }
            string text = string.Empty;
            short raw = 0;
            short err = doDCONBinary(io, p, ref raw, Encoding.ASCII.GetBytes(line), ref text, ref ms);
            if (err != 0) return err;
            if (io.checksum)
            {
                if (text.Length < 3) return ERR_CHECKSUM;
                string body = text.Substring(0, text.Length - 2);
                // The reply's last two characters are its checksum. They are uppercased, because
                // CheckSum always formats with "X2".
                if (CheckSum(Encoding.ASCII.GetBytes(body)) != text.Substring(text.Length - 2).ToUpperInvariant()) return ERR_CHECKSUM;
                text = body;
            }
            rec = text;
            len = (short)text.Length;
            if (p != null) { p.rec = text; p.responseTime = ms; }
            return 0;
        }

        /// <summary>Sends the bytes as they are, then reads a DCON reply line.</summary>
        public static short doDCONBinary(CIO io, CmdDebug p, ref short len, byte[] cmd, ref string rec, ref short ms)
        {
            short err = Exchange(io, cmd, ReadToCR, out byte[] reply, ref ms);
            if (err != 0) return err;
            // ReadToCR keeps the terminating CR, so the string drops the last byte.
            rec = Encoding.ASCII.GetString(reply, 0, reply.Length - 1);
            len = (short)rec.Length;
            return 0;
        }

        public static byte[] Str2AscArr(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        public static short doModbusCmd(CIO io, CmdDebug p, short n, byte[] req, ref short len, byte[] resp, ref short ms)
        {
            byte[] pdu = new byte[n];
            Array.Copy(req, pdu, n);
            byte[] frame;
            Func<Stream, byte[]> reader;
            switch (io.useProtocol)
            {
                case CIO.PROTOCOL_TYPE.TCP_MODBUS:
                    frame = new byte[n + 6];
                    // MBAP header: the transaction id comes from the shared counter, incremented
                    // before use. Bytes 2 and 3 (protocol id) stay zero. The length field is n,
                    // because the caller's request already starts with the unit address.
                    frame[0] = (byte)(++transaction >> 8); frame[1] = (byte)transaction;
                    frame[4] = (byte)(n >> 8); frame[5] = (byte)n;
                    Array.Copy(pdu, 0, frame, 6, n);
                    reader = ReadMBAP;
                    break;
                case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
                    // The ASCII case hex-encodes the whole request, address included, then adds
                    // its LRC and CR LF.
                    frame = Encoding.ASCII.GetBytes(":" + Convert.ToHexString(pdu) + Lrc(pdu, pdu.Length).ToString("X2") + "\r\n");
                    reader = ReadToLF;
                    break;
                default:
                    ushort crc = Crc16(pdu, n);
                    frame = new byte[n + 2];
                    Array.Copy(pdu, frame, n);
                    // The RTU CRC goes out low byte first.
                    frame[n] = (byte)crc; frame[n + 1] = (byte)(crc >> 8);
                    // ReadRTU needs the request's function code to know how long the reply will
                    // be.
                    reader = s => ReadRTU(s, pdu[1]);
                    break;
            }
            short err = Exchange(io, frame, reader, out byte[] reply, ref ms);
            if (err != 0) return err;
            byte[] data;
            switch (io.useProtocol)
            {
                case CIO.PROTOCOL_TYPE.TCP_MODBUS:
                    // Dropping the 6-byte MBAP header leaves the unit address and the PDU.
                    data = new byte[reply.Length - 6];
                    Array.Copy(reply, 6, data, 0, data.Length);
                    break;
                case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
                    string hex = Encoding.ASCII.GetString(reply).Trim();
                    // A valid line is ':' followed by an even number of hex digits, so its total
                    // length is odd. At least 5 characters (address, function and LRC as hex) are
                    // needed.
                    if (hex.Length < 5 || hex[0] != ':' || hex.Length % 2 == 0 || hex.AsSpan(1).ContainsAnyExcept("0123456789ABCDEFabcdef")) return ERR_CHECKSUM;
                    byte[] all = Convert.FromHexString(hex.Substring(1));
                    if (Lrc(all, all.Length - 1) != all[all.Length - 1]) return ERR_CHECKSUM;
                    data = new byte[all.Length - 1];
                    Array.Copy(all, data, data.Length);
                    break;
                default:
                    if (reply.Length < 4 || Crc16(reply, reply.Length - 2) != (reply[reply.Length - 2] | reply[reply.Length - 1] << 8)) return ERR_CHECKSUM;
                    data = new byte[reply.Length - 2];
                    Array.Copy(reply, data, data.Length);
                    break;
            }
            // Masking 0x80 lets an exception reply to the same function through, so the caller
            // still gets its exception code in resp. For example, request 03 and reply 83 pass
            // here, and the method returns ERR_MODBUS_EXCEPTION.
            if (data.Length < 2 || (data[1] & 0x7F) != pdu[1]) return ERR_RESPONSE;
            // resp receives at most its own length, but len reports the full unwrapped length.
            Array.Copy(data, resp, Math.Min(data.Length, resp.Length));
            len = (short)data.Length;
            if (p != null) p.responseTime = ms;
            return (data[1] & 0x80) != 0 ? ERR_MODBUS_EXCEPTION : (short)0;
        }

        /// <summary>
        /// One counter is shared by every CIO. It wraps from 65535 to 0.
        /// </summary>
        static ushort transaction;

        /// <summary>Writes the frame and reads one reply within io.useTimeout, trying again io.retry times.</summary>
        static short Exchange(CIO io, byte[] frame, Func<Stream, byte[]> read, out byte[] reply, ref short ms)
        {
            reply = null;
            Stream link = io.Link();
            if (link == null) return ERR_PORT_NOT_OPEN;
            // With io.retry = 0 there is exactly one attempt; with 2 there are three.
            for (int attempt = 0; attempt <= io.retry; attempt++)
            {
                Stopwatch watch = Stopwatch.StartNew();
                try
                {
                    // This is set on every attempt, because after a reconnect the stream is a new
                    // object. The Max keeps a zero or negative useTimeout from becoming an
                    // unusable timeout.
                    link.ReadTimeout = Math.Max(1, (int)io.useTimeout);
                    link.Write(frame, 0, frame.Length);
                    link.Flush();
                    if (io.delayTime > 0) Thread.Sleep(io.delayTime);
                    reply = read(link);
                }
                catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is InvalidOperationException)
                {
                    reply = null;
                }
                // ms is the time of the last attempt only, capped at 32767 so the cast to short
                // cannot go negative.
                ms = (short)Math.Min(short.MaxValue, watch.ElapsedMilliseconds);
                if (reply != null) return 0;
                // A failed attempt may leave unread bytes or a broken connection, so the link is
                // reopened before the next try.
                io.Close();
                link = io.Link();
                if (link == null) return ERR_TIMEOUT;
            }
            return ERR_TIMEOUT;
        }

        static int ReadByte(Stream s)
        {
            int b = s.ReadByte();
            // A stream that has ended returns -1. Throwing turns that into a failed attempt in
            // Exchange instead of an endless read.
            if (b < 0) throw new IOException("link closed");
            return b;
        }

        static byte[] ReadUntil(Stream s, byte end)
        {
            MemoryStream line = new MemoryStream();
            int b;
            // The end byte itself is kept in the returned array.
            do { b = ReadByte(s); line.WriteByte((byte)b); } while (b != end);
            return line.ToArray();
        }

        static byte[] ReadToCR(Stream s) { return ReadUntil(s, 13); }
        static byte[] ReadToLF(Stream s) { return ReadUntil(s, 10); }

        static byte[] ReadExactly(Stream s, byte[] head, int more)
        {
            byte[] all = new byte[head.Length + more];
            Array.Copy(head, all, head.Length);
            for (int i = head.Length; i < all.Length; i++) all[i] = (byte)ReadByte(s);
            return all;
        }

        static byte[] ReadMBAP(Stream s)
        {
            byte[] head = ReadExactly(s, new byte[0], 6);
            // Bytes 4 and 5 of the MBAP header give how many bytes follow it.
            return ReadExactly(s, head, head[4] << 8 | head[5]);
        }

        /// <summary>An RTU reply's length follows from its function code: exception, byte count, or echo;
        /// the reply to any other function (70) ends where the line falls silent.</summary>
        static byte[] ReadRTU(Stream s, byte function)
        {
            // The three bytes read first are the address, the function and either a byte count or
            // the first echoed byte.
            byte[] head = ReadExactly(s, new byte[0], 3);
            // An exception reply is address, function|0x80, code and CRC, so 2 more bytes follow.
            if ((head[1] & 0x80) != 0) return ReadExactly(s, head, 2);
            // Read replies carry a byte count. For example, head[2] = 4 means 4 data bytes plus 2
            // CRC bytes, 9 bytes in all.
            if (function <= 4 || function == 0x17) return ReadExactly(s, head, head[2] + 2);
            // Write replies echo the address and the value or quantity: 4 bytes plus CRC, 8 in
            // all, so 5 more follow the head.
            if (function <= 6 || function == 15 || function == 16) return ReadExactly(s, head, 5);
            MemoryStream frame = new MemoryStream();
            frame.Write(head, 0, head.Length);
            int timeout = s.ReadTimeout;
            // A 50 ms gap with no data marks the end of the frame. The caller's timeout is
            // restored in finally, even when reading ends by exception.
            s.ReadTimeout = 50;
            try { while (true) frame.WriteByte((byte)ReadByte(s)); }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException) { }
            finally { s.ReadTimeout = timeout; }
            return frame.ToArray();
        }

        public static string CheckSum(byte[] data)
        {
            int sum = 0;
            foreach (byte b in data) sum += b;
            return (sum & 0xFF).ToString("X2");
        }

        public static ushort Crc16(byte[] data, int n)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < n; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        static byte Lrc(byte[] data, int n)
        {
            int sum = 0;
            for (int i = 0; i < n; i++) sum += data[i];
            // The LRC is the two's complement of the byte sum. For example, 01 03 00 0A 00 01 sums
            // to 0x0F, so the LRC is 0xF1.
            return (byte)(-sum);
        }
    }
}
