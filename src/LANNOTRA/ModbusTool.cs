using System;
using System.Collections.Generic;

namespace LANNOTRA
{
    public static partial class ModbusTool
    {

        /// <summary>
        /// Each line reads "ID,NAME,FUNCTION,ADDRESS". ModTable.GetModbus searches the lines in
        /// order and stops at the first match.
        /// </summary>
        public static List<string> ModbusCmdList = new List<string>();

        /// <summary>Function codes of the Modbus requests.</summary>
        public enum ModbusFunctionCode
        {
            ReadCoils = 1, ReadDiscreteInputs = 2, ReadHoldingRegister = 3, ReadInputRegister = 4,
            WriteSignleCoil = 5, WriteSingleRegister = 6, WriteMultipleCoils = 15, WriteMultipleRegisters = 16
        }

        /// <summary>The function code and address of p.cmdName for io.module.ID, from ModbusCmdList, whose
        /// lines read "ID,NAME,FUNCTION,ADDRESS" (numbers in decimal or 0x hex). A name "CHn_X" with no line of
        /// its own takes the line of "X" with the channel added to the address. False where there is no line.</summary>
        public static bool GetModbusCmd(CIO io, ref CmdDebug p, short chIndex, int type, ref ushort fnCode, ref ushort address)
        {
            string line = string.Empty;
            return ModTable.GetModbus(io, p, ref fnCode, ref address, ref line, chIndex);
        }
    }

    public static class ModTable
    {
        public static bool GetModbus(CIO io, CmdDebug p, ref ushort fnCode, ref ushort address, ref string line, short chIndex = -1)
        {
            string name = p.cmdName;
            string prefix = Var.CHStr(chIndex);
            // The first pass looks for the full name. The second pass runs only when chIndex is 0
            // or more and the name starts with Var.CHStr(chIndex). It looks for the rest of the
            // name and adds chIndex to the address: a line at 0x10 with chIndex 3 gives 0x13.
            foreach (bool byChannel in new[] { false, true })
            {
                if (byChannel && (chIndex < 0 || !name.StartsWith(prefix))) break;
                string wanted = byChannel ? name.Substring(prefix.Length) : name;
                foreach (string entry in ModbusTool.ModbusCmdList)
                {
                    string[] f = entry.Split(',');
                    // Lines without exactly four fields are skipped. ID and name are compared
                    // after trimming, case-sensitive.
                    if (f.Length != 4 || f[0].Trim() != io.module.ID || f[1].Trim() != wanted) continue;
                    fnCode = Number(f[2]);
                    address = (ushort)(Number(f[3]) + (byChannel ? chIndex : 0));
                    line = entry;
                    return true;
                }
            }
            return false;
        }

        static ushort Number(string text)
        {
            text = text.Trim();
            // Only a lowercase "0x" prefix means hex. Non-numeric text, or a value above 65535,
            // makes Convert throw.
            return text.StartsWith("0x") ? Convert.ToUInt16(text.Substring(2), 16) : Convert.ToUInt16(text);
        }
    }
}
