/*
 * Builds, sends and checks analog-output commands for I/O modules over two transports chosen by
 * io.useProtocol. Below 1, ASCII command strings go through IOAPI.doDCONCmd and the reply is
 * judged by its first character. Otherwise values go through Modbus registers:
 * ModbusTool.GetModbusCmd supplies the function and address, and fixed fallback addresses or
 * hand-built frame text are used when it returns false. Each method names and fills the CmdDebug
 * record p and returns a short status in which 0 means success. When the module has a slot or
 * io.isOffline is set, and it is not remote8K, several setters also record their command in the
 * OffLineIO table, and several getters build a reply from that table and write read values back
 * into it. That stored reply stands in for the device offline, because the device call runs only
 * when io.isOffline is false.
 */
using System;
using System.Threading;

namespace LANNOTRA
{
    /// <summary>
    /// Stateless helpers: all state lives in the CIO object (module description, address, slot,
    /// protocol and offline flags) and in the OffLineIO table the methods read and update, so calls
    /// on the same io interleave only through that table.
    /// </summary>
    public static class AOProtocol
    {
        /// <summary>
        /// Writes one output value to channel chIndex. fmt 0 sends fValue as a signed 00.000
        /// decimal, fmt 1 as a signed 000.00 decimal, and fmt 2 sends lValue as hex digits. Which
        /// of these a module gets, and whether a channel digit, slot or fixed prefix appears,
        /// depends on the module ID and channel count. Returns 0 when the reply starts with "&gt;"
        /// or "!", ERROR.ReturnWrongCheckSum for any other reply, or the transport status.
        /// </summary>
        public static short Write_AO(CIO io, ref CmdDebug p, short chIndex, short fmt, float fValue, int lValue)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            string fStr = string.Empty;
            // p is replaced with a fresh record, so a caller's existing CmdDebug is not reused and
            // the caller sees only this write's command, reply and timing.
            p = new CmdDebug("");
            p.cmdType = 2;
            // A chIndex of -1 marks the excitation output, which gets a fixed name instead of the
            // per-channel prefix from Var.CHStr.
            if (chIndex == -1) p.cmdName = "EXCITATION_AO"; else p.cmdName = Var.CHStr((int)chIndex) + "AO";
            // useProtocol values below 1 take the ASCII path; 1 and above take the Modbus path in
            // the else branch.
            if (io.useProtocol < 1)
            {
                string outputCmd = string.Empty;
                string returnStr = string.Empty;
                // COMMON modules are addressed by address and channel only; every other module
                // type falls to the slot-addressed form further down.
                if (io.module.moduleType == ModuleType.COMMON)
                {
                    // IDs starting with "X" get an explicit plus sign for non-negative values,
                    // while negatives keep the minus produced by the format. Example: address
                    // 0x02, channel 1, fValue 5.5 gives "#021+05.500". Substring(0, 1) requires a
                    // non-empty ID.
                    if (io.module.ID.Substring(0, 1) == "X") //XV series Excitation
                    {
                        if (fValue >= 0)
                        {
                            fStr = string.Format(Var.provider, "+{0:00.000}", fValue);
                        }
                        else
                        {
                            fStr = string.Format(Var.provider, "{0:00.000}", fValue);
                        }
                        outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                    }
                    else
                    {
                        // IDs containing "7016" use a "$" command with a literal 7 and no channel
                        // digit. Example: address 0x01, fValue -1.5 gives "$017-01.500". These IDs
                        // are also the only ones stored in the offline table by this method.
                        if (io.module.ID.IndexOf("7016") >= 0)
                        {
                            if (fValue >= 0)
                            {
                                fStr = string.Format(Var.provider, "+{0:00.000}", fValue);
                            }
                            else
                            {
                                fStr = string.Format(Var.provider, "{0:00.000}", fValue);
                            }
                            outputCmd = string.Format("${0:X2}7{1}", io.netAddress, fStr);
                        }
                        else
                        {
                            // Dispatches on the number of AO channels. Counts 4, 2 and 8, and 1
                            // build commands; 3 and any other count leave outputCmd empty, and the
                            // empty string is still recorded and sent.
                            switch (io.module.aoCh)
                            {
                                case 4:
                                    // For the exact ID "Z2024" the switch only fills fStr and the
                                    // command is assembled after it. A fmt outside 0–2 leaves fStr
                                    // empty, so the command ends right after the channel digit.
                                    if (io.module.ID == "Z2024")
                                    {
                                        switch (fmt)
                                        {
                                            case 0:
                                                if (fValue >= 0)
                                                {
                                                    fStr = string.Format(Var.provider, "+{0:00.000}", fValue);
                                                }
                                                else
                                                {
                                                    // Negative values are written as an explicit minus
                                                    // plus the magnitude, so -0.5 becomes "-00.500" with
                                                    // the same width as positive values.
                                                    fStr = string.Format(Var.provider, "-{0:00.000}", Math.Abs(fValue));
                                                }
                                                break;
                                            case 1:
                                                // The 000.00 layout carries three integer digits and
                                                // two decimals: 12.5 becomes "+012.50" and -7.25
                                                // becomes "-007.25".
                                                if (fValue >= 0) fStr = string.Format(Var.provider, "+{0:000.00}", fValue); else fStr = string.Format("-{0:000.00}", Math.Abs(fValue));
                                                break;
                                            case 2:
                                                // The hex form is taken from lValue as given,
                                                // without masking: 4660 becomes "1234".
                                                fStr = string.Format("{0:X4}", lValue);
                                                break;
                                        }
                                        outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                                    }
                                    else if (io.module.ID.IndexOf("7024C") >= 0 || io.module.ID.IndexOf("7024U") >= 0 || io.module.ID == "97024") //new 0-10V type
                                    {
                                        switch (fmt)
                                        {
                                            case 0:
                                                if (fValue >= 0) fStr = string.Format(Var.provider, "+{0:00.000}", fValue); else fStr = string.Format("-{0:00.000}", Math.Abs(fValue));
                                                outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                                                break;
                                            case 1:
                                                if (fValue >= 0) fStr = string.Format(Var.provider, "+{0:000.00}", fValue); else fStr = string.Format("-{0:000.00}", Math.Abs(fValue));
                                                outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                                                break;
                                            case 2:
                                                // Masking with 0xffff keeps four hex digits: lValue
                                                // 0x12345 is sent as "2345".
                                                outputCmd = string.Format("#{0:X2}{1:X1}{2:X4}", io.netAddress, chIndex, lValue & 0xffff);
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // Any other four-channel ID ignores fmt and always sends
                                        // fValue in the signed 00.000 layout.
                                        if (fValue >= 0)
                                        {
                                            fStr = string.Format(Var.provider, "+{0:00.000}", fValue);
                                        }
                                        else
                                        {
                                            fStr = string.Format(Var.provider, "-{0:00.000}", Math.Abs(fValue));
                                        }
                                        outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                                    }
                                    break;
                                case 2:
                                case 8:
                                    // Two- and eight-channel modules share this branch; IDs
                                    // containing "7028C" are tested before the "22" test, so such
                                    // an ID that also contains "22" takes the 7028C layout.
                                    switch (fmt)
                                    {
                                        case 0:
                                            if (io.module.ID.IndexOf("7028C") >= 0)
                                            {
                                                fStr = string.Format(Var.provider, "+{0:00.000}", fValue);
                                                outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                                            }
                                            else
                                            {
                                                // IDs containing "22", or exactly "87026", get no
                                                // forced plus sign: 3.2 is sent as "03.200" and -3.2
                                                // as "-03.200".
                                                if (io.module.ID.IndexOf("22") >= 0 || io.module.ID == "87026") //22bit AO, now support 87026
                                                {
                                                    fStr = string.Format(Var.provider, "{0:00.000}", fValue);
                                                    outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                                                }
                                                else
                                                {
                                                    if (fValue >= 0) fStr = string.Format(Var.provider, "+{0:00.000}", fValue); else fStr = string.Format("-{0:00.000}", Math.Abs(fValue));
                                                    outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                                                }
                                            }
                                            break;
                                        case 1:
                                            if (fValue >= 0) fStr = string.Format(Var.provider, "+{0:000.00}", fValue); else fStr = string.Format("-{0:000.00}", Math.Abs(fValue));
                                            outputCmd = string.Format("#{0:X2}{1:X1}{2}", io.netAddress, chIndex, fStr);
                                            break;
                                        case 2:
                                            // These IDs take three hex digits masked to 0xfff
                                            // (4095 gives "FFF", 4096 gives "000"); all other IDs
                                            // take four digits masked to 0xffff.
                                            if (io.module.ID.IndexOf("22") >= 0 || io.module.ID == "87028C") //22bit AO
                                                outputCmd = string.Format("#{0:X2}{1:X1}{2:X3}", io.netAddress, chIndex, lValue & 0xfff);
                                            else
                                                outputCmd = string.Format("#{0:X2}{1:X1}{2:X4}", io.netAddress, chIndex, lValue & 0xffff);
                                            break;
                                    }
                                    break;
                                case 1:
                                    // Single-channel IDs containing "7021" have no channel digit
                                    // at all; fmt 0 is unsigned-by-format, so 4.5 becomes
                                    // "#0104.500" for address 0x01.
                                    if (io.module.ID.IndexOf("7021") >= 0)
                                    {
                                        switch (fmt)
                                        {
                                            case 0:
                                                fStr = string.Format(Var.provider, "{0:00.000}", fValue);
                                                outputCmd = string.Format("#{0:X2}{1}", io.netAddress, fStr);
                                                break;
                                            case 1:
                                                if (fValue >= 0) fStr = string.Format(Var.provider, "+{0:000.00}", fValue); else fStr = string.Format("-{0:000.00}", Math.Abs(fValue));
                                                outputCmd = string.Format("#{0:X2}{1}", io.netAddress, fStr);
                                                break;
                                            case 2:
                                                // Twelve-bit mask: lValue 0x1ABC is sent as "ABC".
                                                outputCmd = string.Format("#{0:X2}{1:X3}", io.netAddress, lValue & 0xfff);
                                                break;
                                        }
                                    }
                                    else if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                    {
                                        switch (fmt)
                                        {
                                            case 0:
                                                if (fValue >= 0) fStr = string.Format(Var.provider, "+{0:00.000}", fValue); else fStr = string.Format("-{0:00.000}", Math.Abs(fValue));
                                                // Example: address 0x01 and fValue 5 give
                                                // "#010+05.000".
                                                outputCmd = string.Format("#{0:X2}0{1}", io.netAddress, fStr);
                                                break;
                                            case 1:
                                                if (fValue >= 0) fStr = string.Format(Var.provider, "+{0:000.00}", fValue); else fStr = string.Format("-{0:000.00}", Math.Abs(fValue));
                                                outputCmd = string.Format("#{0:X2}0{1}", io.netAddress, fStr);
                                                break;
                                            case 2:
                                                outputCmd = string.Format("#{0:X2}0{1:X4}", io.netAddress, lValue & 0xffff);
                                                break;
                                        }
                                    }
                                    break;
                                case 3:
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // Slot-addressed modules always use the signed 00.000 layout, with slot and
                    // channel as single hex digits: address 0x01, slot 3, channel 2, value 4 give
                    // "#01S3C2+04.000".
                    if (fValue >= 0)
                    {
                        fStr = string.Format(Var.provider, "+{0:00.000}", fValue);
                    }
                    else
                    {
                        fStr = string.Format(Var.provider, "-{0:00.000}", Math.Abs(fValue));
                    }
                    outputCmd = string.Format("#{0:X2}S{1:X1}C{2:X1}{3}", io.netAddress, io.slotLocate, chIndex, fStr);
                }
                // The command is recorded before sending, so p.cmd holds it even if the send
                // fails.
                p.cmd = outputCmd;
                // Offline-table handling applies when the module sits in a slot or the I/O is
                // offline, and never for remote8K modules.
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    string cmdStr = string.Empty, cmdName = string.Empty;
                    if (io.module.ID.IndexOf("7016") >= 0)
                    {
                        // Drops the first three characters (the "$" prefix and two address
                        // digits), so "$017-01.500" is stored as "7-01.500". The first character
                        // goes in as its two-digit hex character code, which GetCmd readers later
                        // turn back into a reply header.
                        cmdStr = outputCmd.Substring(3);
                        cmdName = "EXCITATION_AO";
                        returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(outputCmd[0])), cmdName, cmdStr);
                        // SetCmd reports through index; a negative index yields status 15, which
                        // stands as the result only when offline, because the online call below
                        // replaces ret.
                        if (index < 0) ret = 15; else ret = 0;
                    }
                    else
                    {
                        // Other modules store nothing here and assume a ">" reply, so an offline
                        // write passes the reply check below.
                        returnStr = ">";
                        ret = 0;
                    }
                }
                // Online, the device call overwrites both ret and returnStr, so the table step
                // above only affects the result offline.
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                // Both ">" and "!" replies count as accepted; the reply and timing are stored in p
                // only when the transport reported 0.
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    if (returnStr.Substring(0, 1) == ">" || returnStr.Substring(0, 1) == "!")
                    {
                        // An accepted "!" reply while io.wdtTimeout is set logs a host watchdog
                        // event, but the write still returns 0.
                        if (returnStr.Substring(0, 1) == "!" && io.wdtTimeout)
                        {
                            EventCenter.ConfigEvent((short)EVENTTYPE.APLLOG, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        }
                        return 0;
                    }
                    else return (short)ERROR.ReturnWrongCheckSum;
                }
                else return ret;
            }
            else
            {
                //for ModBus commcunicate
                //step 1, Get Cmd, Function Code, and Address 
                ushort Funct = 6, Addr = 0;
                ushort[] cmd_val = new ushort[14];
                string result = string.Empty;

                // When GetModbusCmd cannot describe the command, the fallback addresses below are
                // used and the lookup failure is logged; a true result supplies Addr directly.
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    //do by old Method
                    if (io.module.ID.IndexOf("7016") >= 0)
                    {
                        // The 7016 fallback writes register 32 with fValue scaled by 1000: 2.5 is
                        // written as 2500. Values must stay within the short range after scaling,
                        // about ±32.767.
                        Addr = 32;
                        ret = ModFun.modWriteInt(io, ref p, Addr, (short)(fValue*1000));
                    }
                    else
                    {
                        // Modules that also have AI channels place AO registers at 32 plus the
                        // channel (channel 2 at 34); pure AO modules use the channel index as the
                        // register.
                        if (io.module.aiCh > 0)
                            Addr = (ushort)(32 + chIndex);
                        else
                            Addr = (ushort)chIndex;
                        // fmt 0 writes fValue truncated to a short (12.7 is written as 12); any
                        // other fmt writes the low 16 bits of lValue.
                        if (fmt == 0)
                        {
                            ret = ModFun.modWriteInt(io, ref p, Addr, (short)fValue);
                        }
                        else
                        {
                            ret = ModFun.modWriteInt(io, ref p, Addr, (short)lValue);
                        }                        
                    }
                }
                else
                {
                    if (fmt == 0)
                    {
                        ret = ModFun.modWriteInt(io, ref p, Addr, (short)fValue);
                    }
                    else
                    {
                        ret = ModFun.modWriteInt(io, ref p, Addr, (short)lValue);
                    }
                }
                // A successful Modbus write also logs the watchdog event when io.wdtTimeout is
                // set; failures return the write status unchanged.
                if (ret == 0)
                {
                    if(io.wdtTimeout) EventCenter.ConfigEvent((short)EVENTTYPE.APLLOG, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                    ret = 0;
                }
                return ret;
            }
        }
        /// <summary>
        /// Reads the current output of channel chIndex into fValue (fmt 0 or 1) or lValue (fmt 2).
        /// On the ASCII path the data after the reply's first three characters is parsed; offline,
        /// a reply is rebuilt from the stored power-on EEPROM entry or excitation entry. Returns 0,
        /// a reply-format error, or the transport status.
        /// </summary>
        public static short Read_AO(CIO io, ref CmdDebug p, short chIndex, short fmt, ref float fValue, ref int lValue)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            p = new CmdDebug("");
            p.cmdType = -1;
            // Any negative chIndex, not only -1, is named as the excitation output.
            if (chIndex < 0) p.cmdName = "EXCITATION_AO"; else p.cmdName = Var.CHStr((int)chIndex) + "AO";
            if (io.useProtocol < 1)
            {
                string inputCmd = string.Empty;
                string returnStr = string.Empty;
                // This test is on a negative moduleType; any other type uses the slot-addressed
                // "$AAS{slot}C{ch}6" form.
                if (io.module.moduleType < 0)
                {
                    // IDs containing "7016" read with "$AA6", except the four listed IDs and IDs
                    // starting with "X", which fall through to the channel-count forms.
                    if (io.module.ID.IndexOf("7016") >= 0 && io.module.ID != "87026P" && io.module.ID != "Z2026" && io.module.ID != "ZT-2026" && io.module.ID.Substring(0, 1) != "X")
                    {
                        inputCmd = string.Format("${0:X2}6", io.netAddress);
                    }
                    else
                    {
                        // One-channel modules read with "$AA8" or, for the three listed IDs,
                        // "$AA80"; multi-channel modules add a hex channel digit, so address 0x05
                        // and channel 3 give "$0583".
                        if (io.module.aoCh == 1)
                        {
                            if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1" || io.module.ID == "LC223")
                                inputCmd = string.Format("${0:X2}80", io.netAddress);
                            else
                                inputCmd = string.Format("${0:X2}8", io.netAddress);
                        }
                        else
                        {
                            inputCmd = string.Format("${0:X2}8{1:X1}", io.netAddress, chIndex);
                        }
                    }
                }
                else
                {
                    inputCmd = string.Format("${0:X2}S{1:X1}C{2:X1}6", io.netAddress, io.slotLocate, chIndex);
                }
                p.cmd = inputCmd;
                // Offline, a device-like reply is rebuilt from the table entry: the header
                // character comes from the two hex digits starting three characters from the end
                // of the stored string, and the address is formatted back in after it.
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    string outputCmd = string.Empty;
                    if (io.module.ID.IndexOf("7016") >= 0)
                    {
                        outputCmd = OffLineIO.GetCmd(io.slotLocate, "EXCITATION_AO", ref index);
                    }
                    else
                    {
                        outputCmd = OffLineIO.GetCmd(io.slotLocate, "CH" + chIndex.ToString() + "_AO_POWER_ON_VALUE_EEP", ref index);
                    }
                    // A missing entry or negative index gives status 15 and leaves returnStr
                    // empty; offline that status is returned without parsing.
                    if (outputCmd == string.Empty || index < 0) ret = 15; else
                    {
                        string header = Convert.ToChar(Convert.ToByte(outputCmd.Substring(outputCmd.Length - 3, 2), 16)).ToString();
                        string dataValue = string.Empty;
                        // 7016 entries yield the seven characters after the first three; other
                        // entries drop five leading and three trailing characters, so a
                        // 15-character entry yields characters 5 to 11.
                        if (io.module.ID.IndexOf("7016") >= 0)
                            dataValue = outputCmd.Substring(3, 7);
                        else
                            dataValue = outputCmd.Substring(5, outputCmd.Length - 8);
                        returnStr = string.Format("{0}{1:X2}{2}", header, io.netAddress, dataValue);
                        ret = 0;
                    }
                }
                // Online, the device reply replaces the rebuilt one.
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    // Data starts after the "!" and two address digits. fmt 2 needs at least five
                    // characters and parses the rest as a 16-bit hex value in two's complement, so
                    // "!01FFFF" gives -1. Other fmts need at least seven characters and parse a
                    // decimal, so "!01+05.000" gives 5.0.
                    if (returnStr[0] == '!')
                    {
                        if (fmt == 2)
                        {
                            if (returnStr.Length < 5) return (short)ERROR.ReturnWrongNumber;
                            lValue = Convert.ToInt16(returnStr.Substring(3), 16);
                        }
                        else
                        {
                            if (returnStr.Length < 7) return (short)ERROR.ReturnWrongNumber;
                            fValue = Convert.ToSingle(returnStr.Substring(3), Var.provider);
                        }
                        ret = 0;
                    }
                    else ret = (short)ERROR.ReturnWrongCheckSum;

                }
            }
            else
            {
                //for ModBus Communicate
                ushort Funct = 3, Addr = 64;
                string result = string.Empty;
                // Funct 3 and Addr 64 are the defaults GetModbusCmd may overwrite. On failure,
                // 7016 IDs read register 32 and others read 64 plus the channel, so channel 2 is
                // register 66.
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    //do by old methd
                    if (io.module.ID.IndexOf("7016") >= 0) Addr = 32; else Addr = (ushort)(64 + chIndex);
                }
                ushort regVal = 0;
                ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
                if (ret == 0)
                {
                    // fmt 2 reinterprets the register as signed, so 0xFFFF becomes -1; other fmts
                    // store the unsigned value, so the same register becomes 65535.0.
                    if (fmt == 2)
                    {
                        lValue = (Int16)regVal;
                    }
                    else
                    {
                        fValue = regVal;
                    }
                }

            }
            return ret;
        }
        /// <summary>
        /// Reads channel chIndex with "$AA6"-style commands, or with "$AA80" for the listed
        /// one-channel IDs. Offline it uses the same stored power-on EEPROM entry and slicing as
        /// Read_AO, and on Modbus it uses the channel address scheme of Write_AO. p is not
        /// recreated here, so the caller must pass an existing CmdDebug.
        /// </summary>
        public static short Read_LastAO(CIO io, ref CmdDebug p, short chIndex, short fmt, ref float fValue, ref int lValue)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            p.cmdType = -1;
            p.cmdName = Var.CHStr((int)chIndex) + "LAST_AO";
            if (io.useProtocol < 1)
            {
                string inputCmd = string.Empty;
                string returnStr = string.Empty;
                // Only negative module types build a command; for any other type inputCmd stays
                // empty and that empty string is what gets recorded and sent online.
                if (io.module.moduleType < 0)
                {
                    if (io.module.aoCh == 1)
                    {
                        if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1" || io.module.ID == "LC223")
                            inputCmd = string.Format("${0:X2}80", io.netAddress);
                        else
                            inputCmd = string.Format("${0:X2}6", io.netAddress);
                    }
                    else
                    {
                        // Multi-channel form: address 0x01 and channel 2 give "$0162".
                        inputCmd = string.Format("${0:X2}6{1:X1}", io.netAddress, chIndex);
                    }
                }
                p.cmd = inputCmd;
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    // The stored entry is sliced as in Read_AO: header from the hex pair three
                    // characters from the end, data between the first five and last three
                    // characters.
                    string outputCmd = OffLineIO.GetCmd(io.slotLocate, "CH" + chIndex.ToString() + "_AO_POWER_ON_VALUE_EEP", ref index);
                    if (outputCmd == string.Empty || index < 0) ret = 15; else
                    {
                        string header = Convert.ToChar(Convert.ToByte(outputCmd.Substring(outputCmd.Length - 3, 2), 16)).ToString();
                        string dataValue = outputCmd.Substring(5, outputCmd.Length - 8);
                        returnStr = string.Format("{0}{1:X2}{2}", header, io.netAddress, dataValue);
                        ret = 0;
                    }
                }
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    if (returnStr[0] == '!')
                    {
                        // Parsing matches Read_AO: at least five characters for hex (fmt 2), seven
                        // for decimal, with data taken from position 3 onward.
                        if (fmt == 2)
                        {
                            if (returnStr.Length < 5) return (short)ERROR.ReturnWrongNumber;
                            lValue = Convert.ToInt16(returnStr.Substring(3), 16);
                        }
                        else
                        {
                            if (returnStr.Length < 7) return (short)ERROR.ReturnWrongNumber;
                            fValue = Convert.ToSingle(returnStr.Substring(3), Var.provider);
                        }
                        ret = 0;
                    }
                    else ret = (short)ERROR.ReturnWrongCheckSum;

                }
            }
            else
            {
                //for ModBus Communicate
                ushort Funct = 3, Addr = 0;
                string result = string.Empty;
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    //do by old methd
                    if (io.module.aiCh > 0) Addr = (ushort)(32 + chIndex); else Addr = (ushort)chIndex;
                }
                ushort regVal = 0;
                ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
                if (ret == 0)
                {
                    if (fmt == 2)
                    {
                        // The signed/unsigned split is the same as in Read_AO.
                        lValue = (Int16)regVal;
                    }
                    else
                    {
                        fValue = regVal;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the per-channel wiring status bits into ChStatus and expands the low aoCh bits
        /// into ChBitArr through Protocol.toBinary. useProtocol -1 and 0 use the ASCII "B" command;
        /// 1 to 3 read aoCh coils over Modbus. Any other useProtocol value returns 0 without
        /// touching the outputs.
        /// </summary>
        public static short GetChWiringStatus(CIO io, ref CmdDebug p, ref UInt32 ChStatus, byte[] ChBitArr)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            p.cmdType = -1;
            p.cmdName = "WIRING_STATUS";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    string outputCmd = string.Empty;
                    string returnStr = string.Empty;
                    if (io.module.moduleType == ModuleType.COMMON)
                    {
                        // COMMON modules use "$AAB"; others add the slot, so address 0x01 and slot
                        // 2 give "$01S2B".
                        outputCmd = string.Format("${0:X2}B", io.netAddress);
                    }
                    else
                    {
                        outputCmd = string.Format("${0:X2}S{1:X1}B", io.netAddress, io.slotLocate);
                    }
                    p.cmd = outputCmd;
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, outputCmd, ref returnStr, ref responseTime);
                    if (ret == 0)
                    {
                        p.responseTime = responseTime;
                        p.rec = returnStr;
                        // The status is the two hex digits after "!" and the address: "!0105"
                        // gives 5, meaning channels 0 and 2 are flagged if toBinary maps bit 0 to
                        // the first entry. The reply must be at least five characters.
                        if (returnStr[0] == '!')
                        {
                            ChStatus = Convert.ToUInt32(returnStr.Substring(3, 2), 16);
                            Protocol.toBinary(ChStatus, io.module.aoCh, ChBitArr);
                            ret = 0;
                        }
                        else ret = (short)ERROR.ReturnWrongCheckSum;

                    }
                    break;
                case 1:
                case 2:
                case 3:
                    ushort Funct = 0, Addr = 0;
                    string result = string.Empty;
                    // The lookup uses channel -1 for the whole-module command; without a
                    // description the method returns 13 and sends nothing.
                    if (ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref Funct, ref Addr) == false)
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        ret = 13;
                    }
                    else
                    {
                        byte[] byteArr = new byte[4];
                        // Reads aoCh coils starting at Addr into a four-byte buffer, but only the
                        // first byte becomes ChStatus, so at most eight channels are reported.
                        ret = ModFun.modReadCoils(io, ref p, Funct, Addr, io.module.aoCh, 1, byteArr);
                        if (ret == 0)
                        {
                            ChStatus = byteArr[0];
                            Protocol.toBinary(ChStatus, io.module.aoCh, ChBitArr);
                            ret = 0;
                        }
                    }
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Reads the AO line status word as hex into status and expands it into bitArr for aoCh
        /// channels. Only the ASCII path is implemented; any Modbus protocol returns
        /// ERROR.NotSupportProtocol.
        /// </summary>
        public static short Read_AOLineStatus(CIO io, ref CmdDebug p, ref short status, byte[] bitArr)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            p.cmdType = -1;
            p.cmdName = "AO_LINESTATUS";
            if (io.useProtocol < 1)
            {
                string outputCmd = string.Empty;
                string returnStr = string.Empty;
                // Only COMMON modules get the "$AAB" command; for other types outputCmd stays
                // empty and is still passed to the device call.
                if (io.module.moduleType == ModuleType.COMMON)
                {
                    outputCmd = string.Format("${0:X2}B", io.netAddress);
                }
                p.cmd = outputCmd;
                ret = IOAPI.doDCONCmd(io, p, ref recLen, outputCmd, ref returnStr, ref responseTime);
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    if (returnStr[0] == '!')
                    {
                        // Everything after the first three reply characters is parsed as a 16-bit
                        // hex value: "!010003" gives 3, and four digits starting with 8–F give a
                        // negative short.
                        status = Convert.ToInt16(returnStr.Substring(3), 16);
                        Protocol.toBinary((uint)status, io.module.aoCh, bitArr);
                        ret = 0;
                    }
                    else ret = (short)ERROR.ReturnWrongCheckSum;
                }
            }
            else
            {
                ret = (short)ERROR.NotSupportProtocol;
            }
            return ret;
        }

        /// <summary>
        /// Sets the value a channel takes at power-on. The ASCII command sent ("$AA4", "$AA40",
        /// "$AA4N", "$AAS" or the slot form) carries no value; fValue or hValue only reach the
        /// offline table entries built below and the Modbus path. fmt selects decimal (0, 1) or hex
        /// (2) layouts as in Write_AO.
        /// </summary>
        public static short SetPowerOn_AO(CIO io, ref CmdDebug p, short fmt, short chIndex, short hValue, float fValue)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            p.cmdType = 11;
            p.cmdName = Var.CHStr((int)chIndex) + "AO_POWERON";
            if (io.useProtocol < 1)
            {
                string outputCmd = string.Empty;
                string returnStr = string.Empty;
                if (io.module.moduleType == ModuleType.COMMON)
                {
                    // IDs containing "7016" send "$AAS" with no channel; one-channel modules send
                    // "$AA4" or, for the two listed IDs, "$AA40"; 2-, 4- and 8-channel modules add
                    // a hex channel digit; 3 channels leave the command empty.
                    if (io.module.ID.IndexOf("7016") >= 0)
                    {
                        outputCmd = string.Format("${0:X2}S", io.netAddress);
                    }
                    else
                    {
                        switch (io.module.aoCh)
                        {
                            case 1:
                                if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                    outputCmd = string.Format("${0:X2}40", io.netAddress);
                                else
                                    outputCmd = string.Format("${0:X2}4", io.netAddress);
                                break;
                            case 2:
                            case 4:
                            case 8:
                                outputCmd = string.Format("${0:X2}4{1:X1}", io.netAddress, chIndex);
                                break;
                            case 3:
                                break;
                        }
                    }
                }
                else
                {
                    outputCmd = string.Format("${0:X2}S{1:X1}C{2:X1}4", io.netAddress, io.slotLocate, chIndex);
                }
                p.cmd = outputCmd;
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    string cmdStr = string.Empty;
                    // cmdStr is the table payload: a hex channel digit followed by the formatted
                    // value, e.g. channel 2, fValue 5, fmt 0 on an ID without "22" gives
                    // "2+05.000". For 7016 IDs negatives rely on the format's own minus sign.
                    if (io.module.ID.IndexOf("7016") >= 0)
                    {
                        if (fValue >= 0) cmdStr = string.Format(Var.provider, "{0:X1}+{1:00.000}", chIndex, fValue); else cmdStr = string.Format("{0:X1}{1:00.000}", chIndex, fValue);
                    }
                    else
                    {
                        switch (io.module.aoCh)
                        {
                            case 2:
                            case 4:
                            case 8:
                                switch (fmt)
                                {
                                    case 0:
                                        // IDs containing "22" or exactly "87026" store the value
                                        // without a forced sign, matching the layout Write_AO
                                        // sends them.
                                        if (io.module.ID.IndexOf("22") >= 0 || io.module.ID == "87026")//22bit AO
                                        {
                                            cmdStr = string.Format(Var.provider, "{0:X1}{1:00.000}", chIndex, fValue);
                                        }
                                        else
                                        {
                                            if (fValue >= 0) cmdStr = string.Format(Var.provider, "{0:X1}+{1:00.000}", chIndex, fValue); else cmdStr = string.Format("{0:X1}{1:00.000}", chIndex, fValue);
                                        }
                                        break;
                                    case 1:
                                        cmdStr = string.Format(Var.provider, "{0:X1}+{1:000.00}", chIndex, fValue);
                                        break;
                                    case 2:
                                        // "87028C" stores three hex digits and "87024C" four, both
                                        // masked to 0xfff, so hValue 0x1ABC gives "ABC" and "0ABC"
                                        // respectively.
                                        if (io.module.ID == "87028C" || io.module.ID == "87024C")//22bit AO & 4mA-20mA
                                        {

                                            if (io.module.ID == "87028C")
                                                cmdStr = string.Format("{0:X1}{1:X3}", chIndex, hValue & 0xfff);
                                            else
                                                cmdStr = string.Format("{0:X1}{1:X4}", chIndex, hValue & 0xfff);
                                        }
                                        else
                                        {
                                            // Other IDs containing "22" store three digits masked
                                            // to 0xfff; the rest store four digits masked to
                                            // 0xffff.
                                            if (io.module.ID.IndexOf("22") >= 0)//22bit AO
                                                cmdStr = string.Format("{0:X1}{1:X3}", chIndex, hValue & 0xfff);
                                            else
                                                cmdStr = string.Format("{0:X1}{1:X4}", chIndex, hValue & 0xffff);
                                        }
                                        break;
                                }
                                break;
                            case 1:
                                switch (fmt)
                                {
                                    case 0:
                                        // One-channel fmt 0 handles only the exact IDs "7021" (no
                                        // sign), "7021A" (explicit plus for non-negative) and the
                                        // two listed IDs (channel digit first); any other ID
                                        // leaves cmdStr empty.
                                        if (io.module.ID == "7021")
                                        {
                                            cmdStr = string.Format(Var.provider, "{0:00.000}", fValue);
                                        }
                                        else if (io.module.ID == "7021A")
                                        {
                                            if (fValue >= 0) cmdStr = string.Format(Var.provider, "+{0:00.000}", fValue); else cmdStr = string.Format("{0:00.000}", fValue);
                                        }
                                        else if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                        {
                                            cmdStr = string.Format(Var.provider, "{0:X1}{1:00.000}", chIndex, fValue);
                                        }
                                        break;
                                    case 1:
                                        if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                            cmdStr = string.Format(Var.provider, "{0:X1}+{1:000.00}", chIndex, fValue);
                                        else
                                            cmdStr = string.Format(Var.provider, "+{0:000.00}", fValue);
                                        break;
                                    case 2:
                                        if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                            cmdStr = string.Format("{0:X1}{1:X4}", chIndex, hValue & 0xffff);
                                        else
                                        {
                                            // Plain one-channel hex form: three digits, no channel
                                            // digit, masked to 0xfff.
                                            cmdStr = string.Format("{0:X3}", hValue & 0xfff);
                                        }
                                        break;
                                }
                                break;
                            case 3:
                                break;
                        }
                    }
                    string cmdName = string.Empty;

                    // For the exact ID "87016" nothing is written to the table and index stays -1,
                    // so offline this call ends with status 15.
                    if (io.module.ID == "87016") //original type
                    {
                        cmdName = "AO_POWER_ON_VALUE";
                        returnStr = "!01";
                    }
                    else
                    {
                        // One-channel modules keep a single AO_FOR_POWER entry per channel, headed
                        // by the character code of '#'.
                        if (io.module.aoCh == 1)
                        {
                            cmdName = string.Format("CH{0}_AO_FOR_POWER", chIndex);
                            returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('#')), cmdName, cmdStr);
                        }
                        else
                        {
                            // Multi-channel modules store a compare entry (except the three listed
                            // IDs), always the AO_FOR_POWER entry, and an EEPROM entry headed by
                            // '~' with "6P" before the payload (except the no-EEPROM list). index
                            // reflects only the last SetCmd call.
                            if (io.module.ID != "7022" && io.module.ID != "87022" && io.module.ID != "87026")
                            {
                                cmdName = string.Format("CH{0}_COMPARE_AO_POWER_VALUE", chIndex);
                                returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('#')), cmdName, cmdStr);
                            }

                            cmdName = string.Format("CH{0}_AO_FOR_POWER", chIndex);
                            returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('#')), cmdName, cmdStr);

                            if (io.module.ID != "7022" && io.module.ID != "87022" && io.module.ID != "87026" && io.module.ID != "7024" && io.module.ID != "7024R" && io.module.ID != "87024" && io.module.ID != "87024R" && io.module.ID != "FR2024") // no EEPROM
                            {
                                cmdName = string.Format("CH{0}_AO_POWER_ON_VALUE_EEP", chIndex);
                                returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('~')), cmdName, "6P" + cmdStr);
                            }
                        }
                    }
                    // The reply is fixed to "!01" whatever SetCmd returned, so the offline reply
                    // check passes and only index decides the status.
                    returnStr = "!01";
                    if (index < 0) ret = 15; else ret = 0;
                }
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    // Only "!" counts as accepted here; a ">" reply is reported as
                    // ERROR.ReturnWrongCheckSum.
                    if (returnStr.Substring(0, 1) == "!")
                    {
                        return 0;
                    }
                    else return (short)ERROR.ReturnWrongCheckSum;
                }
                else return ret;
            }
            else
            {
                //for ModBus commcunicate
                //step 1, Get Cmd, Function Code, and Address 
                ushort Funct = 6, Addr = 0;
                string cmd = string.Empty;

                // Without a Modbus description the frame is built as hex text: address, function,
                // register high byte 00, register low byte 0xC0 plus channel, then value high and
                // low bytes. Address 0x01, function 6, channel 2, fValue 1000 give "01 06 00 C2 03
                // E8".
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    //do by old Method
                    if (io.module.ID.IndexOf("7016") >= 0)
                        p.cmd = string.Format("{0:X2} {1:X2} 00 C0 {2:X2} {3:X2}", io.netAddress, Funct, (short)(fValue*1000)/0x100, (short)(fValue*1000)%0x100);
                    else
                    {
                        if (fmt == 0)
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} {3:X2} {4:X2}", io.netAddress, Funct, 0xC0 + chIndex, (ushort)fValue / 0x100, (ushort)fValue % 0x100);
                        }
                        else
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} {3:X2} {4:X2}", io.netAddress, Funct, 0xC0 + chIndex, (ushort)hValue / 0x100, (ushort)hValue % 0x100);
                        }
                    }

                    //step 2, Send by Function Code, and Convert hex to string for Log
                    byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                    // The 1024-byte buffer receives the raw reply; p.rec gets its text form
                    // whether or not the call succeeded, which helps diagnose failed frames.
                    byte[] byteArr = new byte[1024];
                    ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                    if (ret == 0)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        ret = 0;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                    }
                }
                else
                {
                    // With a description, fmt 0 writes fValue truncated to a short and other fmts
                    // write hValue unchanged.
                    if (fmt == 0) ret = ModFun.modWriteInt(io, ref p, Addr, (short)fValue); else ret = ModFun.modWriteInt(io, ref p, Addr, hValue);
                }
                return ret;

            }
        }

        /// <summary>
        /// Reads the stored power-on value of channel chIndex into fValue (fmt 0, 1) or lValue (fmt
        /// 2). When the module uses the table, it then writes the value read back into every
        /// related table entry so later offline reads match the device. Modbus reads register 0xC0
        /// plus the channel when no description exists.
        /// </summary>
        public static short GetPowerOn_AO(CIO io, ref CmdDebug p, short fmt, short chIndex, ref float fValue, ref int lValue)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            p.cmdType = -1;
            p.cmdName = Var.CHStr((int)chIndex) + "AO_POWERON";
            if (io.useProtocol < 1)
            {
                string inputCmd = string.Empty;
                string returnStr = string.Empty;
                if (io.module.moduleType == ModuleType.COMMON)
                {
                    // The listed IDs query with a "~" prefix and the rest with "$"; non-COMMON
                    // modules leave inputCmd empty.
                    if (io.module.ID.IndexOf("87028C") >= 0 || io.module.ID == "87024C" || io.module.ID == "87028V" || io.module.ID == "87028V2" || io.module.ID == "87026" || io.module.ID.IndexOf("7022") >= 0)
                    {
                        inputCmd = string.Format("~{0:X2}7{1:X1}", io.netAddress, chIndex);
                    }
                    else
                    {
                        inputCmd = string.Format("${0:X2}7{1:X}", io.netAddress, chIndex);
                    }
                }
                else
                {
                }
                p.cmd = inputCmd;
                string outputCmd = string.Empty;
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    string header = string.Empty, cmdName = string.Empty, dataValue = string.Empty;
                    // One-channel modules read entry CH0_AO_FOR_POWER whatever chIndex is.
                    if (io.module.aoCh == 1)
                    {
                        cmdName = string.Format("CH0_AO_FOR_POWER");
                        outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

                        if (io.isRemote)
                        {
                            // The stored string is read before this initialisation, so the reply
                            // built below still comes from the earlier entry even though the three
                            // calls rewrite the entries with zero. Their results go to a separate
                            // CmdDebug and are ignored.
                            if (io.FF == (short)FishForkType.FIRST_SETUP && outputCmd.IndexOf(".") >= 0)//Regist value is Float, do initialization for it
                            {
                                CmdDebug init = new CmdDebug();
                                Write_AO(io, ref init, chIndex, 2, 0, 0);
                                SetPowerOn_AO(io, ref init, 2, chIndex, 0, 0);
                                SetSafeValue_AO(io, ref init, 2, chIndex, 0, 0);
                            }
                        }

                        if (outputCmd == string.Empty || index < 0) ret = 15; else
                        {
                            header = "!";
                            // One-channel entries are laid out as "23" + data + "3EF", the same
                            // layout the sync step below writes, so dropping two leading and three
                            // trailing characters leaves the data.
                            dataValue = outputCmd.Substring(2, outputCmd.Length - 5);
                            returnStr = string.Format("{0}{1:X2}{2}", header, io.netAddress, dataValue);
                            ret = 0;
                        }
                    }
                    else
                    {
                        //To sync with FF, 87028C data register is Float type
                        cmdName = string.Format("CH{0}_AO_FOR_POWER", chIndex);
                        // Multi-channel entries are per channel and laid out as "23" + channel
                        // digit + data + "3EF".
                        outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

                        if (io.isRemote)
                        {
                            if (io.FF == (short)FishForkType.FIRST_SETUP && outputCmd.IndexOf(".") >= 0)//Regist value is Float, do initialization for it
                            {
                                CmdDebug init = new CmdDebug();
                                Write_AO(io, ref init, chIndex, 2, 0, 0);
                                SetPowerOn_AO(io, ref init, 2, chIndex, 0, 0);
                                SetSafeValue_AO(io, ref init, 2, chIndex, 0, 0);
                            }
                        }

                        if (outputCmd == string.Empty || index < 0) ret = 15; else
                        {
                            header = "!";
                            // Example: channel 2 with data "+05.000" is stored as "232+05.0003EF"
                            // (13 characters), and Substring(3, 7) returns "+05.000".
                            dataValue = outputCmd.Substring(3, outputCmd.Length - 6);
                            returnStr = string.Format("{0}{1:X2}{2}", header, io.netAddress, dataValue);
                            ret = 0;
                        }
                    }
                }
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    if (returnStr[0] == '!')
                    {
                        // fmt 0 and 1 require exactly ten characters ("!", two address digits,
                        // seven data characters). fmt 2 allows at most eight and parses three hex
                        // digits for IDs containing "7022", otherwise four. Any other fmt parses
                        // nothing but still syncs and returns 0.
                        switch (fmt)
                        {
                            case 0:
                            case 1:
                                if (returnStr.Length != 10) return (short)ERROR.ReturnWrongNumber;
                                fValue = Convert.ToSingle(returnStr.Substring(3), Var.provider);
                                break;
                            case 2:
                                if (returnStr.Length > 8) return (short)ERROR.ReturnWrongNumber;
                                if (io.module.ID.IndexOf("7022") >= 0)
                                    lValue = Convert.ToInt16(returnStr.Substring(3, 3), 16);
                                else
                                    lValue = Convert.ToInt16(returnStr.Substring(3, 4), 16);
                                break;
                        }

                        // Write-back runs after every successful read for slotted, non-remote8K
                        // modules, including offline reads, where it rewrites the values just
                        // taken from the table.
                        if (io.slotLocate >= 0 && io.module.remote8K == false) // Data Sync. to fish fork register
                        {
                            int index = -1;
                            string outputCmdTmp = string.Empty, dataValue = returnStr.Substring(3), cmdName = string.Empty, updateResult = string.Empty;
                            outputCmd = string.Empty;
                            if (io.module.aoCh == 1)
                            {

                                index = -1;
                                outputCmdTmp = string.Empty;
                                dataValue = returnStr.Substring(3);
                                updateResult = string.Empty;
                                cmdName = string.Empty;

                                cmdName = "CH0_AO_FOR_POWER";
                                // GetCmd is called only to locate the entry: it sets index, which
                                // UpdateCmd uses to replace the stored string.
                                outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                                outputCmdTmp = "23" + dataValue + "3EF";
                                updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmdTmp);
                            }
                            else
                            {
                                string tmp = io.module.ID;
                                index = -1;
                                outputCmdTmp = string.Empty;
                                dataValue = returnStr.Substring(3);
                                updateResult = string.Empty;
                                cmdName = string.Empty;

                                // Multi-channel sync mirrors SetPowerOn_AO: compare entry unless
                                // one of the three listed IDs, EEPROM entry unless in the
                                // no-EEPROM list, and always the AO_FOR_POWER entry.
                                if (io.module.ID != "7022" && io.module.ID != "87022" && io.module.ID != "87026")
                                {
                                    cmdName = string.Format("CH{0}_COMPARE_AO_POWER_VALUE", chIndex);
                                    outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                                    outputCmdTmp = "23" + dataValue + "3EF";
                                    updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmdTmp);
                                }

                                // index is reset before each lookup so that a failed GetCmd cannot
                                // leave UpdateCmd pointing at the previous entry.
                                index = -1;
                                if (io.module.ID != "7022" && io.module.ID != "87022" && io.module.ID != "87026" && io.module.ID != "7024" && io.module.ID != "7024R" && io.module.ID != "87024" && io.module.ID != "87024R" && io.module.ID != "FR2024") // no EEPROM
                                {
                                    cmdName = string.Format("CH{0}_AO_POWER_ON_VALUE_EEP", chIndex);
                                    outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

                                    // The EEPROM entry has the channel digit after its "7E6P"
                                    // prefix and a "21P" suffix; for channel 1 and data "+05.000"
                                    // it becomes "7E6P1+05.00021P".
                                    outputCmdTmp = "7E6P" + chIndex.ToString() + dataValue + "21P";
                                    updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmdTmp);
                                }

                                index = -1;
                                cmdName = string.Format("CH{0}_AO_FOR_POWER", chIndex);
                                outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

                                outputCmdTmp = "23" + chIndex.ToString() + dataValue + "3EF";
                                updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmdTmp);

                            }
                        }
                        ret = 0;
                    }
                    else ret = (short)ERROR.ReturnWrongCheckSum;

                }
            }
            else
            {
                ushort Funct = 3, Addr = 0;
                string result = string.Empty;
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // Without a Modbus description, the three listed one-channel IDs always read
                    // channel 0, and one register at 0xC0 plus the channel is requested with count
                    // 00 01.
                    if (io.module.ID == "7021A" || io.module.ID == "LC221" || io.module.ID == "tDA1P1R1") chIndex = 0;
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 01", io.netAddress, Funct, 0xc0 + chIndex);
                    byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                    byte[] byteArr = new byte[1024];
                    ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                    if (ret == 0)
                    {
                        // The value is rebuilt from reply bytes 3 and 4, high byte first and
                        // unsigned: 0x03 and 0xE8 give 1000.
                        if (fmt == 2) lValue = byteArr[3] * 256 + byteArr[4]; else fValue = byteArr[3] * 256 + byteArr[4];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        ret = 0;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                    }
                }
                else
                {
                    ushort regVal = 0;
                    ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
                    if (ret == 0)
                    {
                        // The descriptor path casts to a signed short first, so register 0xFFFF
                        // gives -1 here, unlike Read_AO, which stores 65535 for fValue.
                        if (fmt == 2) lValue = (Int16)regVal; else fValue = (Int16)regVal;
                        ret = 0;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Sets the value a channel falls back to on a host watchdog timeout. As with
        /// SetPowerOn_AO, the ASCII command ("~AA5", "~AA50" or "~AA5N") carries no value; the
        /// value goes only into offline table entries and the Modbus path. p is recreated.
        /// </summary>
        public static short SetSafeValue_AO(CIO io, ref CmdDebug p, short fmt, short chIndex, short hValue, float fValue)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            p = new CmdDebug("");
            p.cmdType = 11;
            p.cmdName = Var.CHStr((int)chIndex) + "AO_SAFE_VALUE";
            if (io.useProtocol < 1)
            {
                string outputCmd = string.Empty;
                string returnStr = string.Empty;
                if (io.module.moduleType == ModuleType.COMMON)
                {
                    // Only COMMON modules get a command; three channels or a non-COMMON type leave
                    // outputCmd empty.
                    switch (io.module.aoCh)
                    {
                        case 1:
                            if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                outputCmd = string.Format("~{0:X2}50", io.netAddress);
                            else
                                outputCmd = string.Format("~{0:X2}5", io.netAddress);
                            break;
                        case 2:
                        case 4:
                        case 8:
                            outputCmd = string.Format("~{0:X2}5{1:X1}", io.netAddress, chIndex);
                            break;
                        case 3:
                            break;
                    }
                }
                else
                {
                }
                p.cmd = outputCmd;
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    string cmdStr = string.Empty;
                    switch (io.module.aoCh)
                    {
                        case 2:
                        case 4:
                        case 8:
                            // Payload layouts match SetPowerOn_AO: channel digit plus value,
                            // unsigned-by-format for "22" IDs and "87026", and hex masked to 0xfff
                            // or 0xffff for fmt 2.
                            switch (fmt)
                            {
                                case 0:
                                    if (io.module.ID.IndexOf("22") >= 0 || io.module.ID == "87026")//22bit AO
                                    {
                                        cmdStr = string.Format(Var.provider, "{0:X1}{1:00.000}", chIndex, fValue);
                                    }
                                    else
                                    {
                                        if (fValue >= 0) cmdStr = string.Format(Var.provider, "{0:X1}+{1:00.000}", chIndex, fValue); else cmdStr = string.Format("{0:X1}{1:00.000}", chIndex, fValue);
                                    }
                                    break;
                                case 1:
                                    cmdStr = string.Format(Var.provider, "{0:X1}+{1:000.00}", chIndex, fValue);
                                    break;
                                case 2:
                                    // Only the exact ID "87028C" and IDs containing "22" use three
                                    // hex digits here; for example "87024C" stores four digits
                                    // masked to 0xffff.
                                    if (io.module.ID == "87028C")//22bit AO
                                        cmdStr = string.Format("{0:X1}{1:X3}", chIndex, hValue & 0xfff);
                                    else
                                    {
                                        if (io.module.ID.IndexOf("22") >= 0)//22bit AO
                                            cmdStr = string.Format("{0:X1}{1:X3}", chIndex, hValue & 0xfff);
                                        else
                                            cmdStr = string.Format("{0:X1}{1:X4}", chIndex, hValue & 0xffff);
                                    }
                                        
                                    break;
                            }
                            break;
                        case 1:
                            switch (fmt)
                            {
                                case 0:
                                    // As in SetPowerOn_AO, fmt 0 on one-channel modules handles
                                    // only the exact listed IDs and leaves cmdStr empty for
                                    // others.
                                    if (io.module.ID == "7021")
                                    {
                                        cmdStr = string.Format(Var.provider, "{0:00.000}", fValue);
                                    }
                                    else if (io.module.ID == "7021A")
                                    {
                                        if (fValue >= 0) cmdStr = string.Format(Var.provider, "+{0:00.000}", fValue); else cmdStr = string.Format("{0:00.000}", fValue);
                                    }
                                    else if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                    {
                                        cmdStr = string.Format(Var.provider, "{0:X1}{1:00.000}", chIndex, fValue);
                                    }
                                    break;
                                case 1:
                                    if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                        cmdStr = string.Format(Var.provider, "{0:X1}+{1:000.00}", chIndex, fValue);
                                    else
                                        cmdStr = string.Format(Var.provider, "+{0:000.00}", fValue);
                                    break;
                                case 2:
                                    if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                        cmdStr = string.Format("{0:X1}{1:X4}", chIndex, hValue & 0xffff);
                                    else
                                    {
                                        cmdStr = string.Format("{0:X3}", hValue & 0xfff);
                                    }
                                    break;
                            }
                            break;
                        case 3:
                            break;
                    }
                    string cmdName = string.Empty;
                    // Modules outside the 4–20 mA list store compare and AO_FOR_SAFE entries
                    // headed by '#'. Modules outside the no-EEPROM list also store an EEPROM entry
                    // headed by '~' with "6S" before the payload, so both sets can be written for
                    // one call.
                    if (io.module.aoCh > 1) //mutl ao
                    {
                        if (io.module.ID != "87028C" && io.module.ID != "87028U" && io.module.ID != "87026P" && io.module.ID != "87024C" && io.module.ID != "87024U" && io.module.ID != "97024" && io.module.ID != "7026" && io.module.ID != "97024")//4-20mA type
                        {
                            cmdName = string.Format("CH{0}_COMPARE_AO_SAFE_VALUE", chIndex);
                            returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('#')), cmdName, cmdStr);
                            cmdName = string.Format("CH{0}_AO_FOR_SAFE", chIndex);
                            returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('#')), cmdName, cmdStr);
                        }

                        if (io.module.ID != "7022" && io.module.ID != "87022" && io.module.ID != "87026" && io.module.ID != "7024" && io.module.ID != "7024R" && io.module.ID != "87024" && io.module.ID != "87024R" && io.module.ID != "FR2024")// no EEPROM
                        {
                            cmdName = string.Format("CH{0}_AO_SAFE_VALUE_EEP", chIndex);
                            returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('~')), cmdName, "6S" + cmdStr);
                        }
                    }
                    else// single ao modules
                    {
                        // The two listed one-channel IDs keep only an EEPROM entry; other
                        // one-channel modules keep compare and AO_FOR_SAFE entries under channel
                        // 0.
                        if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                        {
                            cmdName = string.Format("CH{0}_AO_SAFE_VALUE_EEP", chIndex);
                            returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('~')), cmdName, "6S" + cmdStr);
                        }
                        else
                        {
                            cmdName = string.Format("CH0_COMPARE_AO_SAFE_VALUE");
                            returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('#')), cmdName, cmdStr);
                            cmdName = string.Format("CH0_AO_FOR_SAFE");
                            returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('#')), cmdName, cmdStr);
                        }
                    }
                    // Forcing "!01" lets the offline reply check pass; only the index from the
                    // last SetCmd decides whether 15 or 0 is returned.
                    returnStr = "!01";
                    if (index < 0) ret = 15; else ret = 0;
                }
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    if (returnStr.Substring(0, 1) == "!")
                    {
                        return 0;
                    }
                    else return (short)ERROR.ReturnWrongCheckSum;

                }
                else return ret;
            }
            else
            {
                ushort Funct = 6, Addr = 0;
                string cmd = string.Empty;

                // Without a description the raw frame targets register 0x60 plus the channel:
                // address 0x01, function 6, channel 1, value 500 give "01 06 00 61 01 F4". 7016
                // IDs use register 0x60 with fValue times 1000.
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    if (io.module.ID.IndexOf("7016") >= 0)
                        p.cmd = string.Format("{0:X2} {1:X2} 00 60 {2:X2} {3:X2}", io.netAddress, Funct, (short)(fValue*1000)/0x100, (short)(fValue*1000)%0x100);
                        
                    else
                    {
                        if (fmt == 0)
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} {3:X2} {4:X2}", io.netAddress, Funct, 0x60 + chIndex, (ushort)fValue / 0x100, (ushort)fValue % 0x100);
                        }
                        else
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} {3:X2} {4:X2}", io.netAddress, Funct, 0x60 + chIndex, (ushort)hValue / 0x100, (ushort)hValue % 0x100);
                        }
                    }

                    byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                    byte[] byteArr = new byte[1024];
                    ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                    if (ret == 0)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        ret = 0;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                    }
                }
                else
                {
                    // Descriptor path: fmt 0 writes fValue truncated to a short, other fmts write
                    // hValue.
                    if (fmt == 0) ret = ModFun.modWriteInt(io, ref p, Addr, (short)fValue); else ret = ModFun.modWriteInt(io, ref p, Addr, hValue);
                }
                return ret;
            }
        }
        /// <summary>
        /// Reads the watchdog safe value of channel chIndex into fValue or lValue, using
        /// "~AA4"-style commands on ASCII and register 0x60 plus the channel on the Modbus
        /// fallback. Offline it rebuilds a reply from the AO_FOR_SAFE or EEPROM entries, and after
        /// a good read it writes the value back to the matching entries.
        /// </summary>
        public static short GetSafeValue_AO(CIO io, ref CmdDebug p, short fmt, short chIndex, ref float fValue, ref int lValue)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            string outputCmd = string.Empty;
            string header = string.Empty;
            string dataValue = string.Empty;
            string cmdName = string.Empty;
            p = new CmdDebug("");
            p.cmdType = -1;
            p.cmdName = Var.CHStr((int)chIndex) + "AO_SAFE_VALUE";
            if (io.useProtocol < 1)
            {
                string inputCmd = string.Empty;
                string returnStr = string.Empty;
                if (io.module.moduleType == ModuleType.COMMON)
                {
                    // Command choice mirrors SetSafeValue_AO: channel digit for 2, 4 and 8
                    // channels, fixed "0" for the two listed one-channel IDs, and nothing for 3
                    // channels or non-COMMON modules.
                    switch (io.module.aoCh)
                    {
                        case 1:
                            if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1")
                                inputCmd = string.Format("~{0:X2}40", io.netAddress);
                            else
                                inputCmd = string.Format("~{0:X2}4", io.netAddress);
                            break;
                        case 2:
                        case 4:
                        case 8:
                            inputCmd = string.Format("~{0:X2}4{1:X1}", io.netAddress, chIndex);
                            break;
                        case 3:
                            break;
                    }
                }
                else
                {
                }
                p.cmd = inputCmd;
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    if (io.module.aoCh == 1)
                    {
                        cmdName = string.Format("CH0_AO_FOR_SAFE");
                        outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                        if (outputCmd == string.Empty || index < 0) ret = 15; else
                        {
                            header = "!";
                            // One-channel entries use the "23" + data + "3EF" layout, so two
                            // leading and three trailing characters are dropped.
                            dataValue = outputCmd.Substring(2, outputCmd.Length - 5);
                            returnStr = string.Format("{0}{1:X2}{2}", header, io.netAddress, dataValue);
                            ret = 0;
                        }
                    }
                    else
                    {
                        // For multi-channel modules the AO_FOR_SAFE entry is read first, then the
                        // EEPROM entry; when both apply, the EEPROM result overwrites returnStr
                        // and ret, so it wins.
                        if (io.module.ID != "87028C" && io.module.ID != "87028U" && io.module.ID != "87026P" && io.module.ID != "87024C" && io.module.ID != "87024U" && io.module.ID != "97024" && io.module.ID != "7026")//4-20mA type
                        {
                            cmdName = string.Format("CH{0}_AO_FOR_SAFE", chIndex);
                            outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                            if (outputCmd == string.Empty || index < 0) ret = 15; else
                            {
                                header = "!";
                                dataValue = outputCmd.Substring(3, outputCmd.Length - 6);
                                returnStr = string.Format("{0}{1:X2}{2}", header, io.netAddress, dataValue);
                                ret = 0;
                            }
                        }
                        if (io.module.ID != "7022" && io.module.ID != "87022" && io.module.ID != "87026" && io.module.ID != "7024" && io.module.ID != "7024R" && io.module.ID != "87024" && io.module.ID != "87024R" && io.module.ID != "FR2024")//no EEPROM
                        {
                            cmdName = string.Format("CH{0}_AO_SAFE_VALUE_EEP", chIndex);
                            outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                            if (outputCmd == string.Empty || index < 0) ret = 15; else
                            {
                                // The EEPROM entry is sliced as in Read_AO: header from the hex
                                // pair three characters from the end, data between the first five
                                // and last three characters.
                                header = Convert.ToChar(Convert.ToByte(outputCmd.Substring(outputCmd.Length - 3, 2), 16)).ToString();
                                dataValue = outputCmd.Substring(5, outputCmd.Length - 8);
                                returnStr = string.Format("{0}{1:X2}{2}", header, io.netAddress, dataValue);
                                ret = 0;
                            }
                        }
                    }
                }
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    if (returnStr[0] == '!')
                    {
                        // fmt 2 parses everything after position 3 as a 16-bit hex value in two's
                        // complement; other fmts need seven characters and parse a decimal.
                        if (fmt == 2)
                        {
                            if (returnStr.Length < 3) return (short)ERROR.ReturnWrongNumber;
                            lValue = Convert.ToInt16(returnStr.Substring(3), 16);
                        }
                        else
                        {
                            if (returnStr.Length < 7) return (short)ERROR.ReturnWrongNumber;
                            fValue = Convert.ToSingle(returnStr.Substring(3), Var.provider);
                        }

                        if (io.slotLocate >= 0 && io.module.remote8K == false)
                        {
                            int index = -1;
                            string updateResult = string.Empty;
                            // One-channel write-back goes to CH0_AO_FOR_SAFE in the "23" + data +
                            // "3EF" layout the offline read above expects.
                            if (io.module.aoCh == 1)
                            {
                                cmdName = string.Format("CH0_AO_FOR_SAFE");
                                outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                                dataValue = returnStr.Substring(3);
                                outputCmd = "23" + dataValue + "3EF";
                                updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmd);
                            }
                            else
                            {
                                // Multi-channel modules with EEPROM update only the EEPROM entry,
                                // as "7E6S" + channel + data + "21P"; those without EEPROM update
                                // the compare and AO_FOR_SAFE entries instead.
                                if (io.module.ID != "7022" && io.module.ID != "87022" && io.module.ID != "87026" &&
                                    io.module.ID != "7024" && io.module.ID != "7024R" && io.module.ID != "87024" && io.module.ID != "87024R" && io.module.ID != "FR2024") // no EEPROM
                                {
                                    cmdName = string.Format("CH{0}_AO_SAFE_VALUE_EEP", chIndex);
                                    outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

                                    dataValue = returnStr.Substring(3);
                                    outputCmd = "7E6S" + chIndex.ToString() + dataValue + "21P";
                                    updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmd);
                                }
                                else// For AO value
                                {
                                    string tmp = io.module.ID;
                                    index = -1;
                                    cmdName = string.Empty;
                                    dataValue = returnStr.Substring(3);
                                    updateResult = string.Empty;
                                    outputCmd = string.Empty;
                                    cmdName = string.Format("CH{0}_COMPARE_AO_SAFE_VALUE", chIndex);
                                    outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                                    outputCmd = "23" + dataValue + "3EF";
                                    updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmd);
                                    index = -1;
                                    cmdName = string.Format("CH{0}_AO_FOR_SAFE", chIndex);
                                    outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                                    // The AO_FOR_SAFE entry carries the channel digit, matching
                                    // the Substring(3, Length - 6) slice used when reading it
                                    // offline.
                                    outputCmd = "23" + chIndex.ToString() + dataValue + "3EF";
                                    updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmd);

                                }
                            }
                        }
                        ret = 0;
                    }
                    else ret = (short)ERROR.ReturnWrongCheckSum;

                }
            }
            else//for ModBus commcunicate
            {
                ushort Funct = 3, Addr = 0;
                string result = string.Empty;
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // The fallback mirrors GetPowerOn_AO: the listed one-channel IDs read channel
                    // 0, one register at 0x60 plus the channel is requested, and the value is
                    // taken unsigned from reply bytes 3 and 4.
                    if (io.module.ID == "7021A" || io.module.ID == "LC221" || io.module.ID == "tDA1P1R1") chIndex = 0;
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 01", io.netAddress, Funct, 0x60 + chIndex);
                    byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                    byte[] byteArr = new byte[1024];
                    ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                    if (ret == 0)
                    {
                        if (fmt == 2) lValue = byteArr[3] * 256 + byteArr[4]; else fValue = byteArr[3] * 256 + byteArr[4];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        ret = 0;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                    }
                }
                else
                {
                    ushort regVal = 0;
                    ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
                    if (ret == 0)
                    {
                        // The descriptor path casts to a signed short, so 0xFFFF gives -1 for both
                        // fmts.
                        if (fmt == 2) lValue = (Int16)regVal; else fValue = (Int16)regVal;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Sets the output type code tt and slew rate slw of channel chIndex. ASCII sends both in
        /// one "$AA9" command. Modbus writes them in two separate steps (type, then slew), each
        /// with a fresh CmdDebug and its own lookup, and stops after a failed first step. On return
        /// p holds the last step's record.
        /// </summary>
        public static short SetAOTypeSlew(CIO io, ref CmdDebug p, short chIndex, byte tt, byte slw)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            p.cmdName = Var.CHStr((int)chIndex) + "AO_RANGE_SLEW";
            p.cmdType = 11;
            if (io.useProtocol < 1)
            {
                string outputCmd = string.Empty;
                string returnStr = string.Empty;
                if (io.module.moduleType == ModuleType.COMMON)
                {
                    // The channel is written in decimal, the type as at least two hex digits when
                    // tt is 48 or more, and the slew as one hex digit: address 0x01, channel 0, tt
                    // 0x30, slw 2 give "$0190302", while tt 5 gives "$019052". Non-COMMON modules
                    // leave the command empty.
                    if (tt >= 48)
                        outputCmd = string.Format("${0:X2}9{1}{2:X2}{3:X1}", io.netAddress, chIndex, tt & 0xff, slw & 0xff);
                    else
                        outputCmd = string.Format("${0:X2}9{1}{2:X1}{3:X1}", io.netAddress, chIndex, tt & 0xff, slw & 0xff);
                }
                else
                {
                }
                p.cmd = outputCmd;
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    string cmdStr = string.Empty, cmdName = string.Empty;
                    // An empty command cannot be stored, so it gives status 15; otherwise
                    // everything after the "$" and address is stored under CHn_SET_RANGE_SLEW,
                    // headed by the first character's code.
                    if (outputCmd == string.Empty) ret = 15; else
                    {
                        cmdStr = outputCmd.Substring(3);
                        cmdName = string.Format("CH{0}_SET_RANGE_SLEW", chIndex);
                        returnStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(outputCmd[0])), cmdName, cmdStr);
                        if (index < 0) ret = 15; else ret = 0;
                    }
                }
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    if (returnStr.Substring(0, 1) == "!")
                    {
                        return 0;
                    }
                    else return (short)ERROR.ReturnWrongCheckSum;
                }
                else return ret;
            }
            else
            {
                ushort Funct = 3, Addr = 0;
                string result = string.Empty;
                p = new CmdDebug("");
                p.cmdType = 11;
                // A negative chIndex names the module-wide command and is reset to 0 so it can be
                // used as an address offset and frame byte.
                if (chIndex < 0)
                {
                    p.cmdName = "AO_TYPE_CODE";
                    chIndex = 0;
                }
                else
                {
                    p.cmdName = Var.CHStr((int)chIndex) + "AO_TYPE_CODE";
                }
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // The listed IDs fall back to plain register writes: the type code goes to
                    // 0x1A0 plus the channel, or 0x100 plus the channel for "7024U".
                    if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1" || (io.module.ID.IndexOf("026") >= 0 && io.module.ID != "Z2026") || io.module.ID == "ZT-2024" || io.module.ID == "7024U" || io.module.ID=="XV310")
                    {
                        Funct = 3;
                        if (io.module.ID == "7024U")
                        {
                            Addr = (ushort)(0x100 + chIndex);
                        }
                        else
                        {
                            Addr = (ushort)(0x01a0 + chIndex);
                        }
                        ret = ModFun.modWriteInt(io, ref p, Addr, tt);
                    }
                    else
                    {
                        // Other modules get a hand-built frame with function 0x46 and sub-code 08
                        // 00: address 0x01, channel 0, tt 5 give "01 46 08 00 00 05".
                        Funct = 0x46;
                        p.cmd = string.Format("{0:X2} {1:X2} 08 00 {2:X2} {3:X2}", io.netAddress, Funct, chIndex, tt & 0xff);

                        byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteArr = new byte[1024];
                        ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        }
                    }
                }
                else
                {
                    // A description that itself names function 0x46 also uses the hand-built
                    // frame, with the looked-up function code; any other function writes tt to the
                    // looked-up register.
                    if (Funct == 0x46)  //P11
                    {
                        p.cmd = string.Format("{0:X2} {1:X2} 08 00 {2:X2} {3:X2}", io.netAddress, Funct, chIndex, tt & 0xff);

                        byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteArr = new byte[1024];
                        ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        }
                    }
                    else
                    {
                        ret = ModFun.modWriteInt(io, ref p, Addr, tt);
                    }
                }
                // The slew step runs only after the type code was accepted; Funct and Addr from
                // the first lookup remain as inputs to the second lookup.
                if (ret != 0) return ret;

                p = new CmdDebug("");
                p.cmdType = 11;
                if (chIndex < 0)
                {
                    p.cmdName = "AO_SLEW_RATE";
                    chIndex = 0;
                }
                else
                {
                    p.cmdName = Var.CHStr((int)chIndex) + "AO_SLEW_RATE";
                }
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1" || (io.module.ID.IndexOf("026") >= 0 && io.module.ID != "Z2026") || io.module.ID == "ZT-2024" || io.module.ID == "7024U" || io.module.ID=="XV310")
                    {
                        Funct = 3;
                        // The listed IDs take the slew rate at register 0x120 plus the channel.
                        Addr = (ushort)(0x0120 + chIndex);
                        ushort[] cmd_val = new ushort[1];
                        ret = ModFun.modWriteInt(io, ref p, Addr, slw);
                    }
                    else
                    {
                        Funct = 0x46;
                        // The 0x46 slew frame uses sub-code 34 and includes the channel only for
                        // two-channel modules: "01 46 34 00 03" versus "01 46 34 03" for slw 3.
                        if(io.module.aoCh == 2)
                            p.cmd = string.Format("{0:X2} {1:X2} 34 {2:X2} {3:X2}", io.netAddress, Funct, chIndex, slw & 0xff);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 34 {2:X2}", io.netAddress, Funct, slw & 0xff);
                        
                        byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteArr = new byte[1024];
                        ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        }
                    }
                }
                else
                {
                    if (Funct == 0x46)  //P11
                    {
                        if (io.module.aoCh == 2)
                            p.cmd = string.Format("{0:X2} {1:X2} 34 {2:X2} {3:X2}", io.netAddress, Funct, chIndex, slw & 0xff);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 34 {2:X2}", io.netAddress, Funct, slw & 0xff);

                        byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteArr = new byte[1024];
                        ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        }
                    }
                    else
                    {
                        ret = ModFun.modWriteInt(io, ref p, Addr, slw);
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// Reads the type code into tt and slew rate into slw for channel chIndex. ASCII parses
        /// both from one "$AA9N" reply, and offline rebuilds that reply from the CHn_SET_RANGE_SLEW
        /// entry. Modbus reads them in two steps like SetAOTypeSlew, stopping after a failed first
        /// step.
        /// </summary>
        public static short GetAOTypeSlew(CIO io, ref CmdDebug p, short chIndex, ref byte tt, ref byte slw)
        {
            short recLen = 0, responseTime = 0, ret = 0;
            string outputCmd = string.Empty;
            string cmdName = string.Empty;
            p.cmdType = 10;
            p.cmdName = Var.CHStr((int)chIndex) + "AO_RANGE_SLEW";
            if (io.useProtocol < 1)
            {
                string inputCmd = string.Empty;
                string returnStr = string.Empty;
                if (io.module.moduleType == ModuleType.COMMON)
                {
                    // COMMON modules query "$AA9N" with a hex channel digit; other types use the
                    // slot form ending in "B".
                    inputCmd = string.Format("${0:X2}9{1:X1}", io.netAddress, chIndex);
                }
                else
                {
                    inputCmd = string.Format("${0:X2}S{1:X1}C{2:X1}B", io.netAddress, io.slotLocate, chIndex);
                }
                p.cmd = inputCmd;
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;
                    cmdName = string.Empty;
                    cmdName = string.Format("CH{0}_SET_RANGE_SLEW", chIndex);
                    outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                    if (outputCmd == string.Empty || index < 0) ret = 15; else
                    {
                        // The stored entry is laid out as "249" + channel + data + "21F" by the
                        // write-back below. Data starts at position 4 and is two characters, or
                        // three for "87026P": "249053" + "21F" yields "53".
                        string header = Convert.ToChar(Convert.ToByte(outputCmd.Substring(outputCmd.Length - 3, 2), 16)).ToString();
                        string dataValue = string.Empty;
                        if (io.module.ID == "87026P")
                            dataValue = outputCmd.Substring(4, 3); //for 87026P
                        else
                            dataValue = outputCmd.Substring(4, 2);

                        returnStr = string.Format("{0}{1:X2}{2}", header, io.netAddress, dataValue);
                        ret = 0;
                    }
                }
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref returnStr, ref responseTime);
                }
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = returnStr;
                    if (returnStr[0] == '!')
                    {
                        // "87026P" replies carry a two-digit type and a one-digit slew; other
                        // replies carry one digit each, so "!0153" gives tt 5 and slw 3.
                        if (io.module.ID == "87026P")
                        {
                            tt = Convert.ToByte(returnStr.Substring(3, 2), 16);//for 87026P
                            slw = Convert.ToByte(returnStr.Substring(5, 1), 16);//for 87026P
                        }
                        else
                        {
                            tt = Convert.ToByte(returnStr.Substring(3, 1), 16);
                            slw = Convert.ToByte(returnStr.Substring(4, 1), 16);
                        }


                        // The reply data after the address is written back in the same layout the
                        // offline branch reads, keeping the table in step with the device.
                        if (io.slotLocate >= 0 && io.module.remote8K == false)
                        {
                            int index = -1;
                            cmdName = string.Empty;
                            cmdName = string.Format("CH{0}_SET_RANGE_SLEW", chIndex);
                            outputCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                            string dataValue = returnStr.Substring(3);
                            outputCmd = "249" + chIndex.ToString() + dataValue + "21F";
                            string updateResult = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, outputCmd);
                        }

                        ret = 0;
                    }
                    else ret = (short)ERROR.ReturnWrongCheckSum;

                }
            }
            else
            {
                ushort Funct = 3, Addr = 0;
                string result = string.Empty;
                p = new CmdDebug("");
                p.cmdType = 10;
                if (chIndex < 0)
                {
                    p.cmdName = "AO_TYPE_CODE";
                    chIndex = 0;
                }
                else
                {
                    p.cmdName = Var.CHStr((int)chIndex) + "AO_TYPE_CODE";
                }
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // The listed IDs read the type code from register 0x1A0 plus the channel
                    // (0x100 plus the channel for "7024U"); the cast to byte keeps the low eight
                    // bits, so 0x0105 gives 5.
                    if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1" || (io.module.ID.IndexOf("026") >= 0 && io.module.ID != "Z2026") || io.module.ID == "ZT-2024" || io.module.ID == "7024U" || io.module.ID=="XV310")
                    {
                        Funct = 3;
                        if (io.module.ID == "7024U")
                        {
                            Addr = (ushort)(0x100 + chIndex);
                        }
                        else
                        {
                            Addr = (ushort)(0x01a0 + chIndex);
                        }
                        ushort regVal = 0;
                        ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
                        if (ret == 0)
                        {
                            tt = (byte)regVal;
                        }
                    }
                    else
                    {
                        if (chIndex < 0) chIndex = 0;
                        Funct = 0x46;
                        // The 0x46 read frame uses sub-code 07 00 and the channel, and the type
                        // code is taken from reply byte 3.
                        p.cmd = string.Format("{0:X2} {1:X2} 07 00 {2:X2}", io.netAddress, Funct, chIndex);

                        byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteArr = new byte[1024];
                        ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                        if (ret == 0)
                        {
                            tt = byteArr[3];
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        }
                    }
                }
                else
                {
                    if (Funct == 0x46)  //P11
                    {
                        if (chIndex < 0) chIndex = 0;
                        Funct = 0x46;
                        p.cmd = string.Format("{0:X2} {1:X2} 07 00 {2:X2}", io.netAddress, Funct, chIndex);

                        byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteArr = new byte[1024];
                        ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                        if (ret == 0)
                        {
                            tt = byteArr[3];
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                        }
                    }
                    else
                    {
                        ushort regVal = 0;
                        ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
                        if (ret == 0)
                        {
                            tt = (byte)regVal;
                        }
                    }
                }
                // The slew step runs only if the type code was read; a failed 0x46 slew frame
                // reports 13 in place of the transport status.
                if (ret != 0) return ret;

                p = new CmdDebug("");
                p.cmdType = 10;
                if (chIndex < 0)
                {
                    p.cmdName = "AO_SLEW_RATE";
                    chIndex = 0;
                }
                else
                {
                    p.cmdName = Var.CHStr((int)chIndex) + "AO_SLEW_RATE";
                }
                if (ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref Funct, ref Addr) == false)
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    if (io.module.ID == "LC221" || io.module.ID == "tDA1P1R1" || (io.module.ID.IndexOf("026") >= 0 && io.module.ID != "Z2026") || io.module.ID == "ZT-2024" || io.module.ID == "7024U" || io.module.ID=="XV310")
                    {
                        Funct = 3;
                        // The listed IDs read the slew rate from register 0x120 plus the channel,
                        // keeping the low byte.
                        Addr = (ushort)(0x0120 + chIndex);
                        ushort regVal = 0;
                        ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
                        if (ret == 0)
                        {
                            slw = (byte)regVal;
                        }
                    }
                    else
                    {
                        if (chIndex < 0) chIndex = 0;
                        Funct = 0x46;
                        // The slew read frame uses sub-code 33, with the channel only for
                        // two-channel modules; the rate comes from reply byte 3.
                        if (io.module.aoCh == 2)
                            p.cmd = string.Format("{0:X2} {1:X2} 33 {2:X2}", io.netAddress, Funct, chIndex);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 33", io.netAddress, Funct);

                        byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteArr = new byte[1024];
                        ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                        if (ret == 0)
                        {
                            slw = byteArr[3];
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 13;
                        }
                    }
                }
                else
                {
                    if (Funct == 0x46)  //P11
                    {
                        if (chIndex < 0) chIndex = 0;
                        Funct = 0x46;
                        if (io.module.aoCh == 2)
                            p.cmd = string.Format("{0:X2} {1:X2} 33 {2:X2}", io.netAddress, Funct, chIndex);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 33", io.netAddress, Funct);

                        byte[] Cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteArr = new byte[1024];
                        ret = IOAPI.doModbusCmd(io, p, (short)Cmd.Length, Cmd, ref recLen, byteArr, ref responseTime);
                        if (ret == 0)
                        {
                            slw = byteArr[3];
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteArr, recLen);
                            ret = 13;
                        }
                    }
                    else
                    {
                        ushort regVal = 0;
                        ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
                        if (ret == 0)
                        {
                            slw = (byte)regVal;
                        }
                    }
                }

            }
            return ret;
        }

        /// <summary>
        /// Used in PTIO device
        /// </summary>
        public static short GetPowerTrainOutput(CIO io, ref CmdDebug p, int chIndex, ref short fanID, ref short direct, ref short speed, ref short light)
        {
            // Reads the packed power-train output register of channel chIndex and splits it into
            // fan ID (0–15), direction (0 or 1), speed (0–7) and light (0 or 1). The GetModbusCmd
            // result is not checked, so Funct 3 and Addr 0 are used unless the lookup changes
            // them.
            short ret = 0;
            p.cmdType = 10;
            p.cmdName = Var.CHStr(chIndex) + "PTO";
            ushort Funct = 0x03, Addr = 0;

            string cmd = string.Empty;
            ModbusTool.GetModbusCmd(io, ref p, (short)chIndex, 1, ref Funct, ref Addr);
            ushort regVal = 0;
            byte[] bits = new byte[16];
            ret = ModFun.modReadInt(io, ref p, Funct, Addr, ref regVal);
            if (ret == 0)
            {
                // After expansion, bits[0]..bits[3] form the fan ID with bits[0] weighted 8, so
                // bits 1,0,1,1 give 8 + 0 + 2 + 1 = 11. Speed weights run the other way, with
                // bits[5] as the lowest bit: bits 1,1,0 give 3.
                Utility.toBinary((uint)regVal, 16, bits);
                fanID = (short)(bits[3] + bits[2] * 2 + bits[1] * 4 + bits[0] * 8);
                direct = bits[4];
                speed = (short)(bits[5] + bits[6] * 2 + bits[7] * 4);
                light = bits[8];
            }
            return ret;
        }

        /// <summary>
        /// Used in PTIO device
        /// </summary>
        public static short SetPowerTrainOutput(CIO io, ref CmdDebug p, int chIndex, short fanID, short direct, short speed, short light)
        {
            // Packs fan ID, direction, speed and light into one 16-bit register and writes it to
            // the address from GetModbusCmd, whose result is not checked, so Addr 0 is used unless
            // the lookup sets it. Only bits 0–8 can be set, so the register never exceeds 511 and
            // fits the short cast.
            short ret = 0;
            p.cmdType = 11;
            p.cmdName = Var.CHStr(chIndex) + "PTO";
            ushort Funct = 0, Addr = 0;
            string cmd = string.Empty;
            ModbusTool.GetModbusCmd(io, ref p, (short)chIndex, 1, ref Funct, ref Addr);
            byte[] bits = new byte[16];
            byte[] fieldBits = new byte[16];
            // The fan ID digits are stored in reverse into bits 0–3, the order GetPowerTrainOutput
            // reads them back in.
            Utility.toBinary((uint)(ushort)fanID, 4, fieldBits);
            bits[0] = fieldBits[3];
            bits[1] = fieldBits[2];
            bits[2] = fieldBits[1];
            bits[3] = fieldBits[0];
            // Masking with 1 keeps only the lowest bit, so direct = 3 is stored as 1; light below
            // is handled the same way.
            bits[4] = (byte)(direct & 1);
            // Speed goes into bits 5–7 without reversal, matching the read side, where bits[5] has
            // weight 1.
            Utility.toBinary((uint)(ushort)speed, 3, fieldBits);
            bits[5] = fieldBits[0];
            bits[6] = fieldBits[1];
            bits[7] = fieldBits[2];
            bits[8] = (byte)(light & 1);

            ushort regVal = 0;
            // Each bits[i] becomes register bit i: with only direct and light set, the register is
            // (1 << 4) + (1 << 8) = 272.
            for (int i = 0; i < 9; i++) regVal += (ushort)(bits[i] << i);
            
            ret = ModFun.modWriteInt(io, ref p, Addr, (short)regVal);
            return ret;
        }
    }
}
