using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOTRA;
using Stubs;
using Xunit;

// OffLineIO's slot lists are one static store: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANNOTRA.Tests
{
    /// <summary>The stand-in module on a free port and a CIO linked to it over TCP.</summary>
    public sealed class Stand : IDisposable
    {
        public readonly Device Device;
        public readonly CIO io;
        public CmdDebug p = new CmdDebug();

        public Stand(string id = "", short protocol = 0, string mode = "dcon", short address = 1)
        {
            // Protocol 0 or -1 always gets a dcon module, whatever mode says.
            Device = new Device(0, protocol == 0 || protocol == -1 ? "dcon" : mode);
            io = new CIO("127.0.0.1:" + Device.Port);
            io.useProtocol = protocol;
            io.netAddress = address;
            io.useTimeout = 300;
            io.module.ID = id;
        }

        public static Stand Modbus(string id, short protocol = 2)
        {
            // Protocol 1 maps to "rtu", 3 to "ascii", and anything else to "tcp", so Modbus("x")
            // serves TCP.
            return new Stand(id, protocol, protocol == 1 ? "rtu" : protocol == 3 ? "ascii" : "tcp");
        }

        /// <summary>Runs the action and returns what the library reported through Trace meanwhile.</summary>
        public static string Traced(Action action)
        {
            StringWriter text = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(text);
            Trace.Listeners.Add(listener);
            try { action(); }
            finally { listener.Flush(); Trace.Listeners.Remove(listener); }
            return text.ToString();
        }

        /// <summary>Runs the action with the current culture set to `name` (de-DE: a decimal comma).</summary>
        public static void InCulture(string name, Action action)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(name);
            try { action(); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        public Stand Reply(string cmd, string reply)
        {
            // A second reply for the same command replaces the first.
            Device.Replies[cmd] = reply;
            return this;
        }

        /// <summary>What the module received, in order.</summary>
        public string[] Received { get { return Device.Received.ToArray(); } }

        /// <summary>Puts the module in controller slot `slot` with these stored lines (NAME=ENTRY).</summary>
        public Stand Slot(short slot, params string[] lines)
        {
            io.slotLocate = slot;
            OffLineIO.AutoConfigCmd[slot] = new List<string>(lines);
            return this;
        }

        public string Stored(short slot, string name)
        {
            int index = -1;
            return OffLineIO.GetCmd(slot, name, ref index);
        }

        public void Dispose()
        {
            io.Close();
            Device.Stop();
            // The slot lists and the Modbus command list are static, so they are emptied here or
            // the next test would find this test's lines.
            for (int i = 0; i < OffLineIO.AutoConfigCmd.Length; i++) OffLineIO.AutoConfigCmd[i] = null;
            ModbusTool.ModbusCmdList.Clear();
        }
    }
}
