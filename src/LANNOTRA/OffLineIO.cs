using System;
using System.Collections.Generic;

namespace LANNOTRA
{
    /// <summary>
    /// The stored command lists of a controller's slots, one list per slot, filled by the caller.
    /// A line reads NAME=ENTRY, e.g. VW_FREQUENCY_INDEX=24VS321F: the entry is the hex of the command's
    /// first character, the command after its address, the hex of the reply's first character, a flag.
    /// </summary>
    public static class OffLineIO
    {
        public static List<string>[] AutoConfigCmd = new List<string>[16];

        /// <summary>The stored entry for name in the slot's list, with its index; "" and -1 when there is none.</summary>
        public static string GetCmd(short slot, string name, ref int index)
        {
            index = Find(slot, name);
            if (index < 0) return string.Empty;
            string line = AutoConfigCmd[slot][index];
            return line.Substring(name.Length + 1);
        }

        /// <summary>Rewrites the entry for name with the command headHex + param, keeping its reply and flag;
        /// returns the reply a module would give: its reply character, then the address.</summary>
        public static string SetCmd(CIO io, short addr, short slot, ref int index, string headHex, string name, string param)
        {
            string old = GetCmd(slot, name, ref index);
            if (index < 0 || old.Length < 3) { index = -1; return string.Empty; }
            string tail = old.Substring(old.Length - 3);
            AutoConfigCmd[slot][index] = name + "=" + headHex + param + tail;
            return Reply(tail, addr);
        }

        /// <summary>Replaces the entry for name with entry, as it stands; returns the reply a module would give.</summary>
        public static string UpdateCmd(CIO io, short addr, short slot, ref int index, string name, string entry)
        {
            index = Find(slot, name);
            if (index < 0 || entry.Length < 3) { index = -1; return string.Empty; }
            AutoConfigCmd[slot][index] = name + "=" + entry;
            return Reply(entry, addr);
        }

        /// <summary>The reply a module would give for an entry: its stored reply character, then the address.</summary>
        static string Reply(string entry, short addr)
        {
            return string.Format("{0}{1:X2}", (char)Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16), addr);
        }

        static int Find(short slot, string name)
        {
            if (slot < 0 || slot >= AutoConfigCmd.Length || AutoConfigCmd[slot] == null) return -1;
            return AutoConfigCmd[slot].FindIndex(line => line.StartsWith(name + "="));
        }
    }
}
