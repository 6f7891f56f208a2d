// A stand-in for one I/O module at the far end of a link: not a rebuilt device.
// It listens on 127.0.0.1 at the given port and answers in one framing:
//   dcon   each line up to CR from a reply table (the command as received, a tab, the reply);
//          "?AA" for a command it has no line for; no answer for a line whose reply is empty or for a
//          broadcast (address **); a PIR binary frame (13 bytes from A5, no CR) is looked up by its
//          bytes in hex ("A5 49 43 50 ...") and answered with the table's reply as a DCON line;
//   rtu, tcp, ascii   Modbus function codes 1, 2, 3, 4, 5, 6, 15 and 16 from an in-memory coil and
//          register store that writes change; a request with any other function is looked up in the
//          reply table by its bytes in hex (address, function, data: "01 46 00") and answered with the
//          reply's bytes in the link's framing; an exception reply where there is no line, or for a bad address.
// A serial link reaches it through a socat pty pair:
//   socat pty,raw,echo=0,link=/tmp/ttyV0 tcp:127.0.0.1:PORT
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Device
    {
        public readonly ConcurrentDictionary<string, string> Replies = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
        public readonly bool[] Coils = new bool[65536];
        public readonly ushort[] Registers = new ushort[65536];
        public readonly string Mode;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        readonly TcpListener listener;

        /// <summary>Port 0 takes a free port.</summary>
        public Device(int port, string mode = "dcon")
        {
            Mode = mode;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Reads reply-table lines: command, a tab, reply; a line without a tab is a comment.</summary>
        public void Load(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0) Replies[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
        }

        public void Stop() { listener.Stop(); }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                Stream s = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte[] answer;
                        switch (Mode)
                        {
                            case "rtu": answer = Rtu(s); break;
                            case "tcp": answer = Mbap(s); break;
                            case "ascii": answer = Ascii(s); break;
                            default: answer = Dcon(s); break;
                        }
                        if (answer != null && answer.Length > 0) s.Write(answer, 0, answer.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        static int Next(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return b;
        }

        static byte[] Read(Stream s, int n)
        {
            byte[] data = new byte[n];
            for (int i = 0; i < n; i++) data[i] = (byte)Next(s);
            return data;
        }

        byte[] Dcon(Stream s)
        {
            int first = Next(s);
            string cmd, address;
            if (first == 0xA5)
            {
                byte[] frame = new[] { (byte)first }.Concat(Read(s, 12)).ToArray();
                cmd = Hex(frame);
                address = Encoding.ASCII.GetString(frame, 4, 2);
            }
            else
            {
                StringBuilder line = new StringBuilder();
                for (int b = first; b != '\r'; b = Next(s)) line.Append((char)b);
                cmd = line.ToString();
                address = cmd.Length >= 3 ? cmd.Substring(1, 2) : "";
            }
            Received.Enqueue(cmd);
            if (address == "**") return null;
            string reply;
            if (!Replies.TryGetValue(cmd, out reply))
                reply = "?" + address;
            return reply.Length == 0 ? null : Encoding.ASCII.GetBytes(reply + "\r");
        }

        byte[] Rtu(Stream s)
        {
            byte[] head = Read(s, 2);
            byte[] body, crc;
            if (head[1] > 6 && head[1] != 15 && head[1] != 16)
            {
                // a function it does not serve: its length is unknown, so the request is what came before the line fell silent
                Thread.Sleep(50);
                List<byte> frame = new List<byte>(head);
                while (((NetworkStream)s).DataAvailable) frame.Add((byte)s.ReadByte());
                if (frame.Count < 4) return null;
                body = frame.Take(frame.Count - 2).ToArray();
                crc = frame.Skip(frame.Count - 2).ToArray();
            }
            else
            {
                byte[] rest = head[1] == 15 || head[1] == 16 ? Read(s, 5) : Read(s, 4);
                body = head.Concat(rest).ToArray();
                if (head[1] == 15 || head[1] == 16) body = body.Concat(Read(s, body[6])).ToArray();
                crc = Read(s, 2);
            }
            if (Crc16(body) != (crc[0] | crc[1] << 8)) return null;
            byte[] answer = Execute(body);
            ushort c = Crc16(answer);
            return answer.Concat(new[] { (byte)c, (byte)(c >> 8) }).ToArray();
        }

        byte[] Mbap(Stream s)
        {
            byte[] head = Read(s, 6);
            byte[] pdu = Read(s, head[4] << 8 | head[5]);
            byte[] answer = Execute(pdu);
            byte[] top = { head[0], head[1], 0, 0, (byte)(answer.Length >> 8), (byte)answer.Length };
            return top.Concat(answer).ToArray();
        }

        byte[] Ascii(Stream s)
        {
            StringBuilder line = new StringBuilder();
            for (int b = Next(s); b != '\n'; b = Next(s)) line.Append((char)b);
            string text = line.ToString().Trim();
            if (!text.StartsWith(":")) return null;
            byte[] all = Convert.FromHexString(text.Substring(1));
            byte[] body = all.Take(all.Length - 1).ToArray();
            if (Lrc(body) != all[all.Length - 1]) return null;
            byte[] answer = Execute(body);
            return Encoding.ASCII.GetBytes(":" + Convert.ToHexString(answer) + Lrc(answer).ToString("X2") + "\r\n");
        }

        /// <summary>Runs one request (address, function, data) on the store and returns the reply.</summary>
        byte[] Execute(byte[] req)
        {
            Received.Enqueue(Hex(req));
            byte fn = req[1];
            int addr = req.Length >= 4 ? req[2] << 8 | req[3] : 0;
            int count = req.Length >= 6 ? req[4] << 8 | req[5] : 0;
            List<byte> reply = new List<byte> { req[0], fn };
            switch (fn)
            {
                case 1:
                case 2:
                    if (count < 1 || count > 2000 || addr + count > 65536) return Exception(req, 3);
                    byte[] bits = new byte[(count + 7) / 8];
                    for (int i = 0; i < count; i++)
                        if (Coils[addr + i]) bits[i / 8] |= (byte)(1 << (i % 8));
                    reply.Add((byte)bits.Length);
                    reply.AddRange(bits);
                    break;
                case 3:
                case 4:
                    if (count < 1 || count > 125 || addr + count > 65536) return Exception(req, 3);
                    reply.Add((byte)(count * 2));
                    for (int i = 0; i < count; i++)
                    {
                        reply.Add((byte)(Registers[addr + i] >> 8));
                        reply.Add((byte)Registers[addr + i]);
                    }
                    break;
                case 5:
                    if (count != 0xFF00 && count != 0) return Exception(req, 3);
                    Coils[addr] = count == 0xFF00;
                    reply.AddRange(req.Skip(2).Take(4));
                    break;
                case 6:
                    Registers[addr] = (ushort)count;
                    reply.AddRange(req.Skip(2).Take(4));
                    break;
                case 15:
                    if (addr + count > 65536 || req.Length < 7 + (count + 7) / 8) return Exception(req, 3);
                    for (int i = 0; i < count; i++)
                        Coils[addr + i] = (req[7 + i / 8] >> (i % 8) & 1) == 1;
                    reply.AddRange(req.Skip(2).Take(4));
                    break;
                case 16:
                    if (addr + count > 65536 || req.Length < 7 + count * 2) return Exception(req, 3);
                    for (int i = 0; i < count; i++)
                        Registers[addr + i] = (ushort)(req[7 + 2 * i] << 8 | req[8 + 2 * i]);
                    reply.AddRange(req.Skip(2).Take(4));
                    break;
                default:
                    string table;
                    if (!Replies.TryGetValue(Hex(req), out table)) return Exception(req, 1);
                    return table.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
            }
            return reply.ToArray();
        }

        static string Hex(byte[] data)
        {
            return string.Join(" ", data.Select(b => b.ToString("X2")));
        }

        static byte[] Exception(byte[] req, byte code)
        {
            return new byte[] { req[0], (byte)(req[1] | 0x80), code };
        }

        public static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        static byte Lrc(byte[] data)
        {
            int sum = 0;
            foreach (byte b in data) sum += b;
            return (byte)(-sum);
        }

        /// <summary>Device PORT [REPLY-FILE] [dcon|rtu|tcp|ascii]</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Device PORT [REPLY-FILE] [dcon|rtu|tcp|ascii]");
                Environment.Exit(2);
            }
            string mode = args.Length > 2 ? args[2] : "dcon";
            Device device = new Device(int.Parse(args[0]), mode);
            if (args.Length > 1 && args[1] != "-") device.Load(args[1]);
            Console.WriteLine("stand-in module ({0}) on 127.0.0.1:{1}", mode, device.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
