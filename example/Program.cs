// The short example: link to one module, run a few of the library's calls, print what each did.
//   dotnet run --project example -- LINK ADDRESS MODULE-ID [dcon|rtu|tcp|ascii] [BAUD]
// LINK is a serial port name (/dev/ttyUSB0, COM3) or host:port.
using System;
using System.Collections.Generic;
using LANNOTRA;

/// <summary>
/// Prints one aligned row: the call's label padded to 22 columns, its return code, and the command
/// and reply the call left in p.
/// </summary>
static class Example
{
    static void Show(string call, short code, CmdDebug p, string value)
    {
        Console.WriteLine("{0,-22} rc={1,-3} cmd={2,-20} rec={3,-22} value={4}", call, code, p.cmd, p.rec, value);
    }

    static void Main(string[] args)
    {
        // Without a link, an address and a module ID there is nothing to run, so it prints the
        // usage and exits with code 2.
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: example LINK ADDRESS MODULE-ID [dcon|rtu|tcp|ascii] [BAUD]");
            Environment.Exit(2);
        }
        string mode = args.Length > 3 ? args[3] : "dcon";
        // The baud rate defaults to 115200 and is used only when LINK opens as a serial port; a
        // host:port link ignores it.
        CIO io = new CIO(args[0], args.Length > 4 ? int.Parse(args[4]) : 115200);
        // ADDRESS is read as hex, so 0A gives 10 and 1F gives 31.
        io.netAddress = Convert.ToInt16(args[1], 16);
        io.module.ID = args[2];
        io.module.aiCh = 8;
        // The mode's index in this list is the protocol number: dcon 0, rtu 1, tcp 2, ascii 3; an
        // unknown mode gives -1 and runs the Modbus branch.
        io.useProtocol = (short)Array.IndexOf(new[] { "dcon", "rtu", "tcp", "ascii" }, mode);
        CmdDebug p = new CmdDebug();
        short rc;
        if (io.useProtocol == 0)
        {
            string text = "";
            byte dip = 0;
            short index = 0;
            rc = RU87Protocol.GetETConfig(io, ref p, 1, ref text); Show("RU87.GetETConfig", rc, p, text);
            rc = RU87Protocol.GetRUDipSwitch(io, ref p, ref dip, new byte[8]); Show("RU87.GetRUDipSwitch", rc, p, dip.ToString("X2"));
            rc = i8KProtocol.GetBuidDate(io, ref p, ref text); Show("i8K.GetBuidDate", rc, p, text);
            rc = VWProtocol.SetVW_FreqIndex(io, ref p, 3); Show("VW.SetVW_FreqIndex", rc, p, "3");
            rc = VWProtocol.GetVW_FreqIndex(io, ref p, ref index); Show("VW.GetVW_FreqIndex", rc, p, index.ToString());
            // offline: slot 0's stored command list answers, nothing is sent
            OffLineIO.AutoConfigCmd[0] = new List<string> { "VW_FREQUENCY_INDEX=24VS021F" };
            io.slotLocate = 0;
            io.isOffline = true;
            // A fresh record, so the offline rows show only what the offline calls record.
            p = new CmdDebug();
            rc = VWProtocol.SetVW_FreqIndex(io, ref p, 4); Show("VW.SetVW_FreqIndex off", rc, p, "4");
            rc = VWProtocol.GetVW_FreqIndex(io, ref p, ref index); Show("VW.GetVW_FreqIndex off", rc, p, index.ToString());
        }
        else
        {
            ushort[] regs = new ushort[2];
            byte[] coils = new byte[1];
            int[] ai = { 1, 0, 0x08, 0 };
            float[] value = new float[1];
            // Writes 1234 and 255 to the two registers from address 0; the next line reads them
            // back, so the two rows' values should match.
            rc = ModFun.modWriteRegisters(io, ref p, 0, 2, new ushort[] { 1234, 0x00FF }); Show("ModFun.modWriteRegisters", rc, p, "1234 255");
            rc = ModFun.modReadRegisters(io, ref p, 3, 0, 2, regs); Show("ModFun.modReadRegisters", rc, p, regs[0] + " " + regs[1]);
            // The byte 0x05 sets bits 0 and 2, so coils 0 to 3 get 1, 0, 1, 0; the label writes
            // them from coil 3 down.
            rc = ModFun.modWriteCoils(io, ref p, 0, 4, 1, new byte[] { 0x05 }); Show("ModFun.modWriteCoils", rc, p, "0101");
            rc = ModFun.modReadCoils(io, ref p, 1, 0, 4, 1, coils); Show("ModFun.modReadCoils", rc, p, coils[0].ToString("X2"));
            rc = AICmd.ReadAI(io, ref p, ai, value); Show("AICmd.ReadAI ch1", rc, p, ai[3] + " raw");
        }
        io.Close();
    }
}
