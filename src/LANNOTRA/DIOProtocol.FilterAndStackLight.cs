/*
 * Reads and writes DIO module settings (DI alarm mode, DO PWM mode, DI filter time) and
 * stack-light DI and combinatorial settings, choosing a transport from io.useProtocol. In the
 * ASCII branch a command string is built from io.netAddress. When the module sits in a slot or the
 * device is offline, the OffLineIO command table is consulted or updated. A live exchange through
 * IOAPI.doDCONCmd then replaces that result whenever io.isOffline is false. Modbus branches take
 * function code and address from ModbusTool.GetModbusCmd, mostly with fixed defaults, and call
 * ModFun read/write helpers; every method returns a short error code and fills the ref CmdDebug.
 */
using System;
using System.Reflection;

namespace LANNOTRA
{
    /// <summary>
    /// Module Command in ASCII for DIO extend module
    /// </summary>
    public static partial class DIOProtocol
    {
        public static short SetDIAlarmMode(CIO io, ref CmdDebug p, Byte mode)
        {
            short recLen = 0;
            short rt = 0;
            short err = 0;
            // cmdType is set here for the ASCII path; the Modbus branch replaces p entirely and
            // sets it again.
            p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
            switch (io.useProtocol)
            {
                case CIO.PROTOCOL_TYPE.D2K_ASCII:
                case CIO.PROTOCOL_TYPE.AUTO:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == CIO.MODULE_TYPE.D2K_ASCII)
                    {
                        if (mode == 0)
                            cmd = string.Format("@{0:X2}DA", io.netAddress);
                        else if (mode == 'M')
                            cmd = string.Format("@{0:X2}EAM", io.netAddress);
                        else
                            cmd = string.Format("@{0:X2}EAL", io.netAddress);
                        p.cmd = cmd;
                        // The offline table is used only for a module in a slot (slotLocate >= 0)
                        // or an offline device, and never for remote8K. Otherwise err starts as
                        // ERR_OffLine_CommandNotFound, which survives only when io.isOffline is
                        // true, because the live call below overwrites err.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            // The parameter is the command after the lead character and the two
                            // address digits, e.g. "EAM" from "@01EAM"; the head is the hex of the
                            // lead character, "40" for '@'.
                            string parameter = cmd.Substring(3);
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])),
                                                    "SET_ALARM_STATUS", parameter);
                            rt = 0;
                            if (index < 0) err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                            else err = 0;
                        }
                        else err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                        // When online, the live exchange decides err, rec and rt, replacing
                        // whatever the offline branch produced; SetCmd has still been called with
                        // the new parameter beforehand.
                        if (!io.isOffline)
                        {
                            err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref rt);
                        }
                        if (err == 0)
                        {
                            p.responseTime = rt;
                            p.rec = rec;
                            // A reply is accepted only if it starts with '!'; any other first
                            // character turns a transport success into ERR_Response.
                            if (rec[0] != '!')
                            {
                                err = CIO.RTN_CODE.ERR_Response;
                            }
                        }
                    }
                    break;
                case CIO.PROTOCOL_TYPE.TCP_MODBUS:
                case CIO.PROTOCOL_TYPE.COM_MODBUS:
                    // Default coil address for the enable flag, used when GetModbusCmd cannot
                    // supply one; it is restored after a failed lookup in case the lookup changed
                    // it.
                    ushort addr1 = 0x105;
                    ushort fnCode = 0;

                    // A fresh CmdDebug replaces the caller's object, so after return p describes
                    // the last Modbus write, not the object passed in.
                    p = new CmdDebug("");
                    p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
                    p.cmdName = "DI_ALARM_ENABLE_STATUS";
                    // The lookup may replace addr1 and fnCode; fnCode is not used by the coil
                    // writes.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr1))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        addr1 = 0x105;
                    }

                    // The enable coil is written false only for mode 0; every other mode writes
                    // true.
                    if (mode == 0)
                        err = ModFun.modWriteSingleCoil(io, ref p, addr1, false);
                    else
                        err = ModFun.modWriteSingleCoil(io, ref p, addr1, true);

                    // The mode coil is written only if the enable write succeeded; a failed first
                    // write is returned as is.
                    if (err == 0)
                    {
                        p = new CmdDebug("");
                        p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
                        p.cmdName = "DI_ALARM_MODE";
                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr1))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            // 0x106 is the default mode-coil address.
                            addr1 = 0x106;
                        }

                        Int16 err1;
                        // 'M' writes false and every other value writes true, including 0, since
                        // this second write still runs after disabling.
                        if (mode == (Byte)'M')
                            err1 = ModFun.modWriteSingleCoil(io, ref p, addr1, false);
                        else
                            err1 = ModFun.modWriteSingleCoil(io, ref p, addr1, true);
                        err = err1;
                    }
                    break;
                default:
                    err = CIO.RTN_CODE.ERR_ProtocolNotExist;
                    break;
            }
            return err;
        }
        /// <summary>
        /// Sets the DO PWM mode from two bytes. Both protocols place g1 ahead of g0: over ASCII
        /// with netAddress 1, g1 0x03 and g0 0x05, the command is "$01PM0305", and over Modbus the
        /// single register value is 0x0305.
        /// </summary>
        public static short SetDOPWMMode(CIO io, ref CmdDebug p, Byte g0, Byte g1)
        {
            short recLen = 0;
            short rt = 0;
            short err = 0;
            p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
            p.cmdName = "DO_PWM_MODE";
            switch (io.useProtocol)
            {
                case CIO.PROTOCOL_TYPE.D2K_ASCII:
                case CIO.PROTOCOL_TYPE.AUTO:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == CIO.MODULE_TYPE.D2K_ASCII)
                    {
                        // Each byte formatted as X2 always gives exactly two hex digits, so the
                        // parameter after "PM" is four characters, the width GetDOPWMMode reads
                        // back from its offline record.
                        cmd = string.Format("${0:X2}PM{1:X2}{2:X2}", io.netAddress, g1, g0);
                        p.cmd = cmd;
                        // Same offline-table and error rule as in SetDIAlarmMode, under the record
                        // name DOPWM_MODE.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string parameter = cmd.Substring(3);
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])),
                                                    "DOPWM_MODE", parameter);
                            rt = 0;
                            if (index < 0) err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                            else err = 0;
                        }
                        else err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                        if (!io.isOffline)
                        {
                            err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref rt);
                        }
                        if (err == 0)
                        {
                            p.responseTime = rt;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                err = CIO.RTN_CODE.ERR_Response;
                            }
                        }
                    }
                    break;
                case CIO.PROTOCOL_TYPE.TCP_MODBUS:
                case CIO.PROTOCOL_TYPE.COM_MODBUS:
                    ushort addr1 = 0x1ec;
                    // g1 is the high byte and g0 the low byte; a combined value such as 0x8001 is
                    // negative as Int16 but keeps the same 16 bits.
                    short value = (Int16)((g1 << 8) | g0);
                    ushort fnCode = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr1))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        addr1 = 0x1ec;
                    }
                    // Only the address from the lookup reaches the write; the looked-up fnCode is
                    // not passed.
                    err = ModFun.modWriteInt(io, ref p, addr1, value);
                    break;
                default:
                    err = CIO.RTN_CODE.ERR_ProtocolNotExist;
                    break;
            }
            return err;
        }
        /// <summary>
        /// Reads the DO PWM mode into g0 and g1 with the same g1-high, g0-low ordering that
        /// SetDOPWMMode writes. The outputs are assigned only on success.
        /// </summary>
        public static short GetDOPWMMode(CIO io, ref CmdDebug p, ref Byte g0, ref Byte g1)
        {
            short recLen = 0;
            short rt = 0;
            short err = 0;
            p.cmdType = CIO.FUNCTIONCODE.GET_PARAMETERS;
            p.cmdName = "DO_PWM_MODE";
            switch (io.useProtocol)
            {
                case CIO.PROTOCOL_TYPE.D2K_ASCII:
                case CIO.PROTOCOL_TYPE.AUTO:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == CIO.MODULE_TYPE.D2K_ASCII)
                    {
                        cmd = string.Format("${0:X2}PM", io.netAddress);
                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string cmdName = string.Empty;
                            cmdName = string.Format("DOPWM_MODE");
                            // Offline, a reply is synthesized from the stored DOPWM_MODE record.
                            // The two hex digits just before the record's last character give the
                            // reply's first character, and the four characters from index 4 give
                            // the parameter.
                            string matchCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                            if (matchCmd == string.Empty || index < 0) err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                            else
                            {
                                // Example: a record ending in "21F" yields "21", parsed as hex
                                // 0x21, the character '!'. With parameter "0305" and netAddress 1,
                                // the synthesized reply is "!010305".
                                string responseHead = Convert.ToChar(Convert.ToByte(matchCmd.Substring(matchCmd.Length - 3, 2), 16)).ToString();
                                string parameter = matchCmd.Substring(4, 4);
                                rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, parameter);
                                err = 0;
                            }
                        }
                        else err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                        if (!io.isOffline)
                        {
                            err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref rt);
                        }
                        if (err == 0)
                        {
                            p.responseTime = rt;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                err = CIO.RTN_CODE.ERR_Response;
                            }
                            else
                            {
                                // Reply layout is '!', two address digits, then g1 and g0 as two
                                // hex digits each: "!010305" gives g1 = 3 and g0 = 5.
                                g1 = Convert.ToByte(rec.Substring(3, 2), 16);
                                g0 = Convert.ToByte(rec.Substring(5, 2), 16);
                                // A successful reply from a slotted, non-remote8K module is passed
                                // to OffLineIO.UpdateCmd as a rebuilt DOPWM_MODE record. The
                                // record text from GetCmd is discarded; only its index is reused.
                                if (io.slotLocate >= 0 && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string cmdName = string.Empty;
                                    cmdName = string.Format("DOPWM_MODE");
                                    string matchCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                                    string parameter = rec.Substring(3);
                                    // The rebuilt record follows the layout parsed in the offline
                                    // branch above: "24PM" before the four parameter digits and
                                    // "21F" after them. The result of UpdateCmd is not used.
                                    matchCmd = "24PM" + parameter + "21F";
                                    string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, matchCmd);
                                }
                                err = 0;
                            }
                        }
                    }
                    break;
                case CIO.PROTOCOL_TYPE.TCP_MODBUS:
                case CIO.PROTOCOL_TYPE.COM_MODBUS:
                    // Modbus defaults are function code 4 at address 0x1ec, the address
                    // SetDOPWMMode writes; both are restored if the lookup fails.
                    ushort fnCode = 0x4;
                    ushort eaddr = 0x1ec;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref eaddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = 0x4;
                        eaddr = 0x1ec;
                    }

                    ushort receiving = 0;
                    err = ModFun.modReadInt(io, ref p, fnCode, eaddr, ref receiving);
                    if (err == 0)
                    {
                        // High byte goes to g1 and low byte to g0, e.g. 0x0305 gives g1 = 3 and g0
                        // = 5.
                        g1 = (Byte)(receiving >> 8);
                        g0 = (Byte)(receiving & 0xff);
                    }
                    break;
                default:
                    err = CIO.RTN_CODE.ERR_ProtocolNotExist;
                    break;
            }
            return err;
        }
        /// <summary>
        /// Offline support
        /// </summary>
        public static short SetDIFIlterTime(CIO io, ref CmdDebug p, Int16 filterTime)
        {
            // Writes the DI filter time. The ASCII path records it under SET_FILTER_WIDTH, and the
            // Modbus path writes register 0x1f2 by default; GetDIFIlterTime reads from both of
            // these.
            short recLen = 0;
            short rt = 0;
            short err = 0;
            p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
            p.cmdName = "FILTER_WIDTH";
            switch (io.useProtocol)
            {
                case CIO.PROTOCOL_TYPE.D2K_ASCII:
                case CIO.PROTOCOL_TYPE.AUTO:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == CIO.MODULE_TYPE.D2K_ASCII)
                    {
                        // Example: netAddress 1 and filterTime 10 give "~01SF0A". X2 is only a
                        // minimum width, so 300 gives three digits ("12C") and the command grows
                        // accordingly.
                        cmd = string.Format("~{0:X2}SF{1:X2}", io.netAddress, filterTime);
                    }
                    else
                    {
                        // Here a non-D2K_ASCII module under the ASCII protocol is reported as
                        // ERR_ProtocolNotExist; break leaves the switch and the code is returned.
                        err = CIO.RTN_CODE.ERR_ProtocolNotExist;
                        break;
                    }
                    p.cmd = cmd;
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        string parameter = cmd.Substring(3);
                        // For "~01SF0A" the parameter is "SF0A" and the head hex is "7E", the code
                        // of '~'.
                        string headHex = string.Format("{0:X2}", Convert.ToByte(cmd[0]));
                        string cmdName = "SET_FILTER_WIDTH";
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, headHex, cmdName, parameter);
                        if (index < 0) err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                        else err = 0;
                    }
                    else err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                    if (!io.isOffline)
                    {
                        // Online, err and rec come from the device; cmd is passed directly here
                        // and equals p.cmd.
                        err = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref rt);
                    }
                    if (err == 0)
                    {
                        p.responseTime = rt;
                        p.rec = rec;
                        if (rec[0] != '!')
                        {
                            err = CIO.RTN_CODE.ERR_Response;
                        }
                    }
                    break;
                case CIO.PROTOCOL_TYPE.TCP_MODBUS:
                case CIO.PROTOCOL_TYPE.COM_MODBUS:
                    ushort addr1 = 0x1f2;
                    ushort fnCode = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr1))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        addr1 = 0x1f2;
                    }
                    // filterTime is written unchanged as one 16-bit value.
                    err = ModFun.modWriteInt(io, ref p, addr1, filterTime);
                    break;
                default:
                    err = CIO.RTN_CODE.ERR_ProtocolNotExist;
                    break;
            }
            return err;
        }
        /// <summary>
        /// Offline support
        /// </summary>
        public static short GetDIFIlterTime(CIO io, ref CmdDebug p, ref Int16 filterTime)
        {
            // Reads the DI filter time into filterTime, which is left unchanged on any error.
            // Offline, the value comes from the SET_FILTER_WIDTH record; online, a successful read
            // is written back to that record.
            short recLen = 0;
            short rt = 0;
            short err = 0;
            p.cmdType = CIO.FUNCTIONCODE.GET_PARAMETERS;
            p.cmdName = "FILTER_WIDTH";
            switch (io.useProtocol)
            {
                case CIO.PROTOCOL_TYPE.D2K_ASCII:
                case CIO.PROTOCOL_TYPE.AUTO:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == CIO.MODULE_TYPE.D2K_ASCII)
                    {
                        cmd = string.Format("~{0:X2}SF", io.netAddress);
                    }
                    p.cmd = cmd;

                    // Offline, the reply is synthesized from the record. The two characters from
                    // index 4 are the filter digits: "7ESF0A21F" yields parameter "0A" and head
                    // '!', and with netAddress 1 the reply is "!010A".
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        string cmdName = "SET_FILTER_WIDTH";
                        string matchCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                        if (matchCmd == string.Empty || index < 0)
                            err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;
                        else
                        {
                            string responseHead = Convert.ToChar(Convert.ToByte(matchCmd.Substring(matchCmd.Length - 3, 2), 16)).ToString();
                            string parameter = matchCmd.Substring(4, 2);
                            rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, parameter);
                            err = 0;
                        }
                    }
                    else err = CIO.RTN_CODE.ERR_OffLine_CommandNotFound;

                    if (!io.isOffline)
                    {
                        err = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref rt);
                    }
                    // Success needs both a zero err and a leading '!'. A transport success with
                    // any other first character becomes ERR_Response, while a nonzero err is
                    // returned unchanged.
                    if (err == 0 && rec[0] == '!')
                    {
                        p.responseTime = rt;
                        p.rec = rec;
                        // Only two hex digits are read, so this path yields 0 to 255; "!010A"
                        // gives 10.
                        filterTime = Convert.ToInt16(rec.Substring(3, 2), 16);

                        // The value just read is stored back as "7ESF", then everything after the
                        // address, then "21F", matching the layout parsed above. Only the index
                        // from GetCmd is reused, and UpdateCmd's result is ignored.
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string cmdName = "SET_FILTER_WIDTH";
                            string matchCmd = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);
                            string parameter = rec.Substring(3);
                            matchCmd = "7ESF" + parameter + "21F";
                            string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, matchCmd);
                        }
                    }
                    else if (err == 0)
                    {
                        err = CIO.RTN_CODE.ERR_Response;
                    }
                    break;
                case CIO.PROTOCOL_TYPE.TCP_MODBUS:
                case CIO.PROTOCOL_TYPE.COM_MODBUS:
                    // Modbus defaults are function code 3 at 0x1f2, restored if the lookup fails.
                    ushort fnCode = 0x0003;
                    ushort eaddr = 0x01f2;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref eaddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = 0x0003;
                        eaddr = 0x01f2;
                    }

                    ushort value = 0;
                    err = ModFun.modReadInt(io, ref p, fnCode, eaddr, ref value);
                    if (err == 0)
                    {
                        // The cast keeps the 16 bits, so register value 0xFFFF becomes -1.
                        filterTime = (Int16)value;
                    }
                    break;
                default:
                    err = CIO.RTN_CODE.ERR_ProtocolNotExist;
                    break;
            }
            return err;
        }
    }

    /// <summary>
    /// Modbus-only accessors for stack-light settings. The DI filter, change interval and change
    /// count methods take function code and address only from ModbusTool.GetModbusCmd, with no
    /// fallback. When the lookup fails they log it, send nothing, leave the ref output untouched
    /// and return the initial ERR_None or 0. The combinatorial methods compute register addresses
    /// from an item index instead.
    /// </summary>
    public static class tSLProtocol
    {
        public static short GetStackLightDI_Filter(CIO io, ref CmdDebug p, ref short filter)
        {
            short err = CIO.RTN_CODE.ERR_None;
            p.cmdType = CIO.FUNCTIONCODE.GET_PARAMETERS;
            p.cmdName = "DI_FILTER";
            ushort fnCode = 0;
            ushort eaddr = 0;
            // fnCode and eaddr start at 0 and are used only if the lookup succeeds.
            if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref eaddr))
            {
                Document.TLog(io.module.ID, p.cmdName + " not supported");
            }
            else
            {
                ushort value = 0;
                err = ModFun.modReadInt(io, ref p, fnCode, eaddr, ref value);
                if (err == CIO.RTN_CODE.ERR_None)
                {
                    // The register is unsigned, so 0xFFFF arrives here as -1 after the cast.
                    filter = (Int16)value;
                }
            }
            return err;
        }
        public static short SetStackLightDI_Filter(CIO io, ref CmdDebug p, short filter)
        {
            short err = CIO.RTN_CODE.ERR_None;
            p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
            p.cmdName = "DI_FILTER";
            ushort fnCode = 0;
            ushort eaddr = 0;
            if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref eaddr))
            {
                Document.TLog(io.module.ID, p.cmdName + " not supported");
            }
            else
            {
                // Only the looked-up address reaches the write; the looked-up fnCode is not
                // passed.
                err = ModFun.modWriteInt(io, ref p, eaddr, filter);
            }
            return err;
        }
        public static short GetStackLightDI_ChangeInterval(CIO io, ref CmdDebug p, ref short interval)
        {
            short err = 0;
            p.cmdType = CIO.FUNCTIONCODE.GET_PARAMETERS;
            p.cmdName = "CHANGE_INTERVAL";
            ushort fnCode = 0;
            ushort eaddr = 0;
            if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref eaddr))
            {
                Document.TLog(io.module.ID, p.cmdName + " not supported");
            }
            else
            {
                ushort value = 0;
                err = ModFun.modReadInt(io, ref p, fnCode, eaddr, ref value);
                if (err == 0)
                {
                    interval = (Int16)value;
                }
            }
            return err;
        }
        public static short SetStackLightDI_ChangeInterval(CIO io, ref CmdDebug p, short interval)
        {
            short err = CIO.RTN_CODE.ERR_None;
            p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
            p.cmdName = "CHANGE_INTERVAL";
            ushort fnCode = 0;
            ushort eaddr = 0;
            if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref eaddr))
            {
                Document.TLog(io.module.ID, p.cmdName + " not supported");
            }
            else
            {
                err = ModFun.modWriteInt(io, ref p, eaddr, interval);
            }
            return err;
        }
        public static short GetStackLightDI_ChangeCount(CIO io, ref CmdDebug p, ref int cnt)
        {
            short err = CIO.RTN_CODE.ERR_None;
            p.cmdType = CIO.FUNCTIONCODE.GET_PARAMETERS;
            p.cmdName = "CHANGE_COUNT";
            ushort fnCode = 0;
            ushort eaddr = 0;
            if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref eaddr))
            {
                Document.TLog(io.module.ID, p.cmdName + " not supported");
            }
            else
            {
                ushort value = 0;
                // The count is one unsigned 16-bit register, so cnt ranges from 0 to 65535 with no
                // sign extension.
                err = ModFun.modReadInt(io, ref p, fnCode, eaddr, ref value);
                if (err == 0)
                {
                    cnt = value;
                }
            }
            return err;
        }
        public static short SetStackLightDI_ChangeCount(CIO io, ref CmdDebug p, int cnt)
        {
            short err = CIO.RTN_CODE.ERR_None;
            p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
            p.cmdName = "CHANGE_COUNT";
            ushort fnCode = 0;
            ushort eaddr = 0;
            if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref eaddr))
            {
                Document.TLog(io.module.ID, p.cmdName + " not supported");
            }
            else
            {
                // Only the low 16 bits of cnt are written: 40000 is sent as (short)-25536, bit
                // pattern 0x9C40, and 70000 becomes 4464.
                err = ModFun.modWriteInt(io, ref p, eaddr, (short)cnt);
            }
            return err;
        }
        public static short GetStackLight_CombinatorialCode(CIO io, ref CmdDebug p,
                                                            short itemIndex, ref ushort code)
        {
            short err = 0;
            p.cmdType = CIO.FUNCTIONCODE.GET_PARAMETERS;
            p.cmdName = "Combinatorial";
            ushort fnCode = 4;
            // Item n maps to register 291 + n read with function code 4, e.g. item 0 gives 291 and
            // item 2 gives 293; SetStackLight_CombinatorialCode writes the same address. No
            // GetModbusCmd lookup is made.
            ushort eaddr = (ushort)(itemIndex + 291);
            ushort code1 = 0;
            err = ModFun.modReadInt(io, ref p, fnCode, eaddr, ref code1);
            if (err == 0)
            {
                // code is assigned only on success; on failure the caller's value stays.
                code = code1;
            }
            return err;
        }
        public static short GetStackLight_CombinatorialTime(CIO io, ref CmdDebug p,
                                                            short itemIndex, ref uint time)
        {
            short err = 0;
            p.cmdType = -1;
            p.cmdName = "CombinatorialTime";
            ushort fnCode = 4;
            // Each time value spans two registers, so item n starts at 6 + 2n (item 0 gives 6,
            // item 3 gives 12). time is passed straight to modReadLong. cmdType is set to -1 here
            // rather than to a FUNCTIONCODE constant.
            ushort eaddr = (ushort)(itemIndex * 2 + 6);
            err = ModFun.modReadLong(io, ref p, fnCode, eaddr, ref time, false);
            return err;
        }
        public static short SetStackLight_CombinatorialCode(CIO io, ref CmdDebug p,
                                                            short itemIndex, ushort code)
        {
            short err = 0;
            p.cmdType = CIO.FUNCTIONCODE.SET_PARAMETERS;
            p.cmdName = "CHANGE_COUNT";
            // Writes the register that GetStackLight_CombinatorialCode reads; the cast keeps all
            // 16 bits, so code 0xFFFF is sent as (Int16)-1.
            ushort eaddr = (ushort)(itemIndex + 291);
            err = ModFun.modWriteInt(io, ref p, eaddr, (Int16)code);
            return err;
        }
    }
}
