using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace LANNOTRA
{
    /// <summary>
    /// The link to one module and what is known of the module.
    /// The link is a serial port name ("/dev/ttyUSB0", "COM3") with its baud rate, or "host:port" for TCP.
    /// It opens on the first command and stays open until Close.
    /// </summary>
    public class CIO
    {
        public IOModule module = new IOModule();
        public short netAddress = 1;
        public short slotLocate = -1;
        public bool isOffline = false;
        public short useProtocol = PROTOCOL_TYPE.D2K_ASCII;
        public bool wdtTimeout = false;
        public bool isRemote = false;
        public short useTimeout = 1000;
        public short delayTime = 0;
        public short retry = 0;
        public short FF = 0;

        public string port;
        public int baudRate;
        public bool checksum;
        SerialPort serial;
        TcpClient tcp;

        public CIO(string port, int baudRate = 115200, bool checksum = false)
        {
            this.port = port;
            this.baudRate = baudRate;
            this.checksum = checksum;
        }

        /// <summary>The open link's stream, or null when it can't be opened.</summary>
        internal Stream Link()
        {
            try
            {
                if (serial != null && serial.IsOpen) return serial.BaseStream;
                if (tcp != null && tcp.Connected) return tcp.GetStream();
                int colon = port.LastIndexOf(':');
                if (colon > 0 && int.TryParse(port.Substring(colon + 1), out int tcpPort))
                {
                    tcp = new TcpClient();
                    tcp.NoDelay = true;
                    tcp.Connect(port.Substring(0, colon), tcpPort);
                    return tcp.GetStream();
                }
                serial = new SerialPort(port, baudRate, Parity.None, 8, StopBits.One);
                serial.Open();
                return serial.BaseStream;
            }
            catch (Exception)
            {
                Close();
                return null;
            }
        }

        public void Close()
        {
            if (serial != null) serial.Close();
            if (tcp != null) tcp.Close();
            serial = null;
            tcp = null;
        }

        public static class RTN_CODE
        {
            public const short ERR_None = 0;
            public const short ERR_Response = 12;
            public const short ERR_ProtocolNotExist = 13;
            public const short ERR_OffLine_CommandNotFound = 15;
        }

        public static class PROTOCOL_TYPE
        {
            public const short AUTO = -1;
            public const short D2K_ASCII = 0;
            public const short COM_MODBUS = 1;
            public const short TCP_MODBUS = 2;
        }

        public static class FUNCTIONCODE
        {
            public const short GET_PARAMETERS = 10;
            public const short SET_PARAMETERS = 11;
        }

        public static class MODULE_TYPE
        {
            public const short D2K_ASCII = -1;
        }
    }

    /// <summary>What is known of the module behind a CIO.</summary>
    public class IOModule
    {
        public string ID = string.Empty;
        public short moduleType = -1;
        public bool remote8K = false;
        public short aiCh, aoCh, diCh, doCh, cfCh, pwmCh;
        public byte[] dioConfig = new byte[8];
        public short slotCount = 8;
        public string Firmware = string.Empty;
    }

    /// <summary>The command sent, the reply, its time and the command's name and type, for the caller to show.</summary>
    public class CmdDebug
    {
        public const short CMD_READ = 10;
        public const short CMD_WRITE = 11;
        public const short irDIR = 12;
        public const short iwIR = 13;
        public const short cmdLogin = 14;
        public const short Device = 15;

        public string cmd = string.Empty;
        public string rec = string.Empty;
        public string cmdName = string.Empty;
        public short responseTime;
        public short cmdType = -1;

        public CmdDebug() { }
        public CmdDebug(string name) { cmdName = name; }
    }

    /// <summary>Slot types and module IDs of a controller's slots.</summary>
    public class SlotIO
    {
        public short[] type = new short[16];
        public short[] id = new short[16];
    }

    /// <summary>A running clock in milliseconds.</summary>
    public class HiResTimer
    {
        readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        public long Value { get { return watch.ElapsedMilliseconds; } }
    }
}
