/*
 * Reads and writes a module's data-logging settings over either DCON ASCII commands or Modbus
 * registers, chosen by io.useProtocol: the overwrite flag, the sample period, the log start and
 * end times, and the logger clock. Each Get/Set pair follows the same path. It fills the CmdDebug
 * record, builds a DCON command or resolves a Modbus function code and register address, exchanges
 * it, then turns the reply into the ref outputs. On the DCON path, modules that have a slot or are
 * offline also keep a cached command entry in OffLineIO: gets rebuild their reply from that entry
 * when offline and rewrite it after a successful read, and sets write to it before contacting the
 * device. Every method returns an IOServer status code, and NotSupport for any protocol other than
 * the two DCON and two Modbus variants.
 */
using System;

namespace LANNOTRA
{
    public static partial class AIProtocol
    {
        /// <summary>
        /// 取得資料記錄覆寫設定
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="overwrite">覆寫設定</param>
        /// <returns>結果值</returns>
        public static short GetDLOverwrite(CIO io, ref CmdDebug p, ref short overwrite)
        {
            // recLen and responseTime are only filled by doDCONCmd on the online DCON path; code
            // starts at NoError and each later stage overwrites it.
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            // The type and name are stored in p before the protocol switch, so both branches
            // report under LOG_OVERWRITE, including the "not supported" log line on the Modbus
            // path.
            p.cmdType = CmdDebug.irDIR;
            p.cmdName = "LOG_OVERWRITE";

            // Only DCON_16bit, DCON_32bit, Modbus_RTU and Modbus_HA are handled; any other
            // protocol reaches default and returns NotSupport without touching the outputs.
            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    // Only FourBase modules get a DCON exchange here.
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // The request is '@', the network address as two upper-case hex
                            // digits, then DLO; address 1 gives "@01DLO" and address 26 gives
                            // "@1ADLO".
                            cmd = string.Format("@{0:X2}DLO", io.netAddress);
                        }

                        // p.cmd is both the text kept in the debug record and the text doDCONCmd
                        // sends below.
                        p.cmd = cmd;

                        // The cache is used only when the module has a slot (slotLocate >= 0) or
                        // is offline, and never for remote8K modules.
                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                string itemName = string.Empty;

                                itemName = "LOG_OVERWRITE";
                                // GetCmd finds the cached entry for this slot and item name and
                                // reports its position through index; an empty string or a
                                // negative index counts as not found.
                                string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                if (offlineCmd == string.Empty || index < IOServer.NoError)
                                    code = IOServer.ItemNotFound;
                                else
                                {
                                    // Rebuilds a device-style reply from the cache. The two
                                    // characters just before the last one are parsed as hex into
                                    // the head character, and the value is read from position 5,
                                    // right after the five-character "40DLO" prefix that the
                                    // refresh step below writes. For the entry "40DLO121F" at
                                    // address 1 this gives '!' (0x21), value "1" and result
                                    // "!011".
                                    char headChar = Convert.ToChar(Convert.ToByte(offlineCmd.Substring(offlineCmd.Length - 3, 2), 16));
                                    string paramChar = offlineCmd.Substring(5, 1);

                                    result = string.Format("{0}{1:X2}{2}", headChar, io.netAddress, paramChar);
                                    code = IOServer.NoError;
                                }
                            }
                        }

                        // When online, the device exchange replaces both result and code, so any
                        // reply rebuilt from the cache is discarded. When offline, a remote8K
                        // module has no cache and reports ItemNotFound, and any other module keeps
                        // the code from the cache lookup.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        // A reply is accepted only if its first character is '!', whether it came
                        // from the device or from the cache.
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            if (result[0] != '!')
                                code = IOServer.BadResponse;
                            else
                            {
                                // The setting is the single character after '!' and the two
                                // address digits, so "!011" yields 1; Convert.ToInt16 throws a
                                // FormatException if that character is not a digit.
                                overwrite = Convert.ToInt16(result.Substring(3, 1));

                                // After a successful read the cached entry is rewritten from the
                                // reply, so a later offline read returns the value last read from
                                // the device.
                                if (io.slotLocate >= 0 || io.isOffline)
                                {
                                    //DB更新 2011/12/01
                                    if (!io.module.remote8K)
                                    {
                                        int index = -1;
                                        string itemName = string.Empty;

                                        itemName = "LOG_OVERWRITE";
                                        // GetCmd is called here only to obtain index for
                                        // UpdateCmd; the text it returns is replaced on the next
                                        // lines.
                                        string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                        // Everything after the address digits is kept and wrapped
                                        // as "40DLO" + value + "21F". The "40" is the hex form of
                                        // '@' that SetDLOverwrite passes to SetCmd, and the "21"
                                        // is what the offline path above parses back into '!'.
                                        string valueChar = result.Substring(3);
                                        offlineCmd = "40DLO" + valueChar + "21F";

                                        OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, itemName, offlineCmd);
                                    }
                                }

                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                // On the Modbus path, GetModbusCmd is asked for this item's function code and
                // register address. If it fails, the item is logged as unsupported and the read
                // still goes ahead with function code 4 (Read Input Registers) at ModbusCmdHead4 +
                // 12.
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        ushort modbusAddr = 0;
                        ushort fnCode = 4;
                        // The buffer has room for six registers; this read fills only the first.
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 12;
                        }

                        // One register is read starting at modbusAddr, using whatever function
                        // code is in fnCode at this point.
                        code = ModFun.modReadRegisters(io, ref p, fnCode, modbusAddr, 1, values);

                        if (code == IOServer.NoError)
                        {
                            // The unsigned register value is cast to short, so a raw value above
                            // 32767 comes out negative.
                            overwrite = (short)values[0];

                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 設定資料記錄覆寫設定
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="overwrite">覆寫設定</param>
        /// <returns>結果值</returns>
        public static short SetDLOverwrite(CIO io, ref CmdDebug p, short overwrite)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            // Writes are tagged iwIR, while the overwrite read above is tagged irDIR.
            p.cmdType = CmdDebug.iwIR;
            p.cmdName = "LOG_OVERWRITE";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    // As in the read, only FourBase modules build and send a DCON command.
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // The value is appended in decimal with no padding: overwrite 1 at
                            // address 1 gives "@01DLO1", and a multi-digit or negative value is
                            // appended just as it formats.
                            cmd = string.Format("@{0:X2}DLO{1}", io.netAddress, overwrite);
                        }

                        p.cmd = cmd;

                        // For modules with a slot, or offline modules, the new setting goes into
                        // the offline store before any device exchange happens.
                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                // cmdBody drops the '@' and the two address digits, so "@01DLO1"
                                // becomes "DLO1".
                                string cmdBody = cmd.Substring(3);
                                string itemName = string.Empty;

                                itemName = "LOG_OVERWRITE";
                                // cmd[0] is '@', so the prefix passed is its hex code "40".
                                // SetCmd's return value becomes result, which is the reply the '!'
                                // check below inspects when the module is offline.
                                result = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), itemName, cmdBody);

                                // A negative index from SetCmd means the item is not in the store
                                // and is reported as ItemNotFound.
                                if (index < IOServer.NoError) code = IOServer.ItemNotFound;
                                else code = IOServer.NoError;
                            }
                        }

                        // SetCmd has already run, so the cached entry holds the new value before
                        // the online exchange; online, the device reply and status then replace
                        // result and code.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // A write succeeds when the reply starts with '!'; nothing after it is
                            // parsed.
                            if (result[0] != '!')
                                code = IOServer.BadResponse;
                            else
                            {
                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                // The Modbus write starts from function code 16 (Write Multiple Registers), and
                // GetModbusCmd may change it. The fallback address is the same register,
                // ModbusCmdHead4 + 12, that GetDLOverwrite reads.
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        ushort modbusAddr = 0;
                        ushort fnCode = 16;
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 12;
                        }

                        // The short is cast to ushort, so a negative setting is written as its
                        // two's-complement register value; -1 becomes 65535.
                        values[0] = (ushort)overwrite;

                        // One register is written; modWriteRegisters is not given fnCode.
                        code = ModFun.modWriteRegisters(io, ref p, modbusAddr, 1, values);

                        if (code == IOServer.NoError)
                        {
                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 取得資料取樣週期
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="hour">小時</param>
        /// <param name="minute">分鐘</param>
        /// <param name="second">秒</param>
        /// <returns>結果值</returns>
        public static short GetDLSamplePeriod(CIO io, ref CmdDebug p, ref short hour, ref short minute, ref short second)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            // Both DCON and Modbus paths report under LOG_SAMPLE_PERIOD.
            p.cmdType = CmdDebug.irDIR;
            p.cmdName = "LOG_SAMPLE_PERIOD";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // Address 1 gives the request "@01DLP".
                            cmd = string.Format("@{0:X2}DLP", io.netAddress);
                        }

                        p.cmd = cmd;

                        // The cache rules are the same as for the overwrite flag: a slot or
                        // offline module, and not remote8K.
                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                string itemName = string.Empty;

                                itemName = "LOG_SAMPLE_PERIOD";
                                // An empty entry or a negative index leaves code at ItemNotFound
                                // and result empty.
                                string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                if (offlineCmd == string.Empty || index < IOServer.NoError)
                                    code = IOServer.ItemNotFound;
                                else
                                {
                                    char headChar = Convert.ToChar(Convert.ToByte(offlineCmd.Substring(offlineCmd.Length - 3, 2), 16));
                                    // Six digits follow the prefix: hours, minutes and seconds,
                                    // two digits each. The entry "40DLP01300021F" at address 1
                                    // gives the head '!', the digits "013000" and the result
                                    // "!01013000".
                                    string paramChar = offlineCmd.Substring(5, 6);

                                    result = string.Format("{0}{1:X2}{2}", headChar, io.netAddress, paramChar);
                                    code = IOServer.NoError;
                                }
                            }
                        }

                        // The online exchange replaces any cached reply; offline remote8K modules
                        // get ItemNotFound.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // Only a leading '!' is checked here; the reply length is not compared
                            // with an expected value.
                            if (result[0] != '!')
                                code = IOServer.BadResponse;
                            else
                            {
                                // Fixed-width parse of "!01013000": hour from positions 3–4 (1),
                                // minute from 5–6 (30), second from 7–8 (0). Substring throws if
                                // the reply is shorter than nine characters.
                                hour = Convert.ToInt16(result.Substring(3, 2));
                                minute = Convert.ToInt16(result.Substring(5, 2));
                                second = Convert.ToInt16(result.Substring(7, 2));

                                if (io.slotLocate >= 0 || io.isOffline)
                                {
                                    //DB更新 2011/12/01
                                    if (!io.module.remote8K)
                                    {
                                        int index = -1;
                                        string itemName = string.Empty;

                                        itemName = "LOG_SAMPLE_PERIOD"; 
                                        string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                        // valueChar takes every character after the address
                                        // digits, so a reply longer than nine characters is cached
                                        // in full.
                                        string valueChar = result.Substring(3);
                                        // The cache uses the layout "40DLP" + digits + "21F",
                                        // which the offline path above reads from position 5.
                                        offlineCmd = "40DLP" + valueChar + "21F";

                                        OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, itemName, offlineCmd);
                                    }
                                }

                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                // The Modbus read uses function code 4 unless GetModbusCmd supplies another.
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        ushort modbusAddr = 0;
                        ushort fnCode = 4;
                        ushort[] values = new ushort[6];

                        // If the item has no mapping, it is logged as unsupported and the read
                        // falls back to a fixed address.
                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The fallback block is three registers starting at ModbusCmdHead4 +
                            // 13 (hour at 13, minute at 14, second at 15). It lies between the
                            // overwrite register at 12 and the start-time block at 16.
                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 13;
                        }

                        // Three registers are read in one request, in the order hour, minute,
                        // second.
                        code = ModFun.modReadRegisters(io, ref p, fnCode, modbusAddr, 3, values);

                        if (code == IOServer.NoError)
                        {
                            // Each register is cast to short with no range check, so values above
                            // 32767 come out negative.
                            hour = (short)values[0];
                            minute = (short)values[1];
                            second = (short)values[2];

                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 設定資料取樣週期
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="hour">小時</param>
        /// <param name="minute">分鐘</param>
        /// <param name="second">秒</param>
        /// <returns>結果值</returns>
        public static short SetDLSamplePeriod(CIO io, ref CmdDebug p, short hour, short minute, short second)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            p.cmdType = CmdDebug.iwIR;
            p.cmdName = "LOG_SAMPLE_PERIOD";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // Each field is formatted {n:00}: hour 1, minute 30, second 0 at
                            // address 1 gives "@01DLP013000". A value of 100 or more widens its
                            // field and shifts every later field, because the format pads but
                            // never truncates.
                            cmd = string.Format("@{0:X2}DLP{1:00}{2:00}{3:00}", io.netAddress, hour, minute, second);
                        }

                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                // For "@01DLP013000" cmdBody is "DLP013000", the body stored under
                                // LOG_SAMPLE_PERIOD.
                                string cmdBody = cmd.Substring(3);
                                string itemName = string.Empty;

                                itemName = "LOG_SAMPLE_PERIOD";
                                // SetCmd records the new period and returns the reply text that
                                // the offline '!' check uses.
                                result = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), itemName, cmdBody);

                                if (index < IOServer.NoError) code = IOServer.ItemNotFound;
                                else code = IOServer.NoError;
                            }
                        }

                        // Online, the device reply replaces the SetCmd result; offline remote8K
                        // modules get ItemNotFound.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // The write is confirmed by a leading '!' only.
                            if (result[0] != '!')
                                code = IOServer.BadResponse;
                            else
                            {
                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        // The fallback write uses function code 16 and the block at ModbusCmdHead4
                        // + 13 that GetDLSamplePeriod reads.
                        ushort modbusAddr = 0;
                        ushort fnCode = 16;
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The fallback address is the same three-register block used by
                            // GetDLSamplePeriod.
                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 13;
                        }

                        // The fields are cast to ushort in the register order hour, minute,
                        // second; a negative field becomes a large unsigned value.
                        values[0] = (ushort)hour;
                        values[1] = (ushort)minute;
                        values[2] = (ushort)second;

                        // Only the first three slots of values are written; the remaining three
                        // stay zero and are not sent.
                        code = ModFun.modWriteRegisters(io, ref p, modbusAddr, 3, values);

                        if (code == IOServer.NoError)
                        {
                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 取得記錄開始時間
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="year">年</param>
        /// <param name="month">月</param>
        /// <param name="day">日</param>
        /// <param name="hour">時</param>
        /// <param name="minute">分</param>
        /// <param name="second">秒</param>
        /// <returns>結果値</returns>
        public static short GetDLStartLog(CIO io, ref CmdDebug p, ref short year, ref short month,
            ref short day, ref short hour, ref short minute, ref short second)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            // Both branches report under LOG_START_TIME.
            p.cmdType = CmdDebug.irDIR;
            p.cmdName = "LOG_START_TIME";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // Address 1 gives the request "@01DLB".
                            cmd = string.Format("@{0:X2}DLB", io.netAddress);
                        }

                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                string itemName = string.Empty;

                                itemName = "LOG_START_TIME";
                                string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                // A missing cache entry leaves code at ItemNotFound for an offline
                                // module.
                                if (offlineCmd == string.Empty || index < IOServer.NoError)
                                    code = IOServer.ItemNotFound;
                                else
                                {
                                    char headChar = Convert.ToChar(Convert.ToByte(offlineCmd.Substring(offlineCmd.Length - 3, 2), 16));
                                    // Fourteen digits follow the "40DLB" prefix: a four-digit
                                    // year, then month, day, hour, minute and second as two digits
                                    // each.
                                    string paramChar = offlineCmd.Substring(5, 14);

                                    result = string.Format("{0}{1:X2}{2}", headChar, io.netAddress, paramChar);
                                    code = IOServer.NoError;
                                }
                            }
                        }

                        // Online, the device reply replaces any cached reply; offline remote8K
                        // modules get ItemNotFound.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // A valid reply is exactly 17 characters: '!', two address digits and
                            // the 14 digits. Anything else is rejected as BadResponse before
                            // parsing, so the Substring calls below stay within the string.
                            if (result[0] != '!' || result.Length != 17)
                                code = IOServer.BadResponse;
                            else
                            {
                                // The year is positions 3–6, the month 7–8 and the day 9–10.
                                year = Convert.ToInt16(result.Substring(3, 4));
                                month = Convert.ToInt16(result.Substring(7, 2));
                                day = Convert.ToInt16(result.Substring(9, 2));

                                // The time of day is positions 11–12, 13–14 and 15–16.
                                hour = Convert.ToInt16(result.Substring(11, 2));
                                minute = Convert.ToInt16(result.Substring(13, 2));
                                second = Convert.ToInt16(result.Substring(15, 2));


                                if (io.slotLocate >= 0 || io.isOffline)
                                {
                                    //DB更新 2011/12/01
                                    if (!io.module.remote8K)
                                    {
                                        int index = -1;
                                        string itemName = string.Empty;

                                        itemName = "LOG_START_TIME";
                                        string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                        // valueChar is the 14 digits, cached as "40DLB" + digits +
                                        // "21F" so the offline path can read them back from
                                        // position 5.
                                        string valueChar = result.Substring(3);
                                        // This is the same layout that SetDLStartLog's SetCmd call
                                        // produces from its own command body.
                                        offlineCmd = "40DLB" + valueChar + "21F";

                                        OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, itemName, offlineCmd);
                                    }
                                }

                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        // The Modbus read defaults to function code 4 unless GetModbusCmd supplies
                        // another.
                        ushort modbusAddr = 0;
                        ushort fnCode = 4;
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The fallback is six registers starting at ModbusCmdHead4 + 16, in
                            // the order year, month, day, hour, minute, second. The year here is
                            // stored in full, with no 2000 offset as used for the clock.
                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 16;
                        }

                        // All six registers are read in one request.
                        code = ModFun.modReadRegisters(io, ref p, fnCode, modbusAddr, 6, values);

                        if (code == IOServer.NoError)
                        {
                            // Each register is copied to its output in order, with a plain cast to
                            // short.
                            year = (short)values[0];
                            month = (short)values[1];
                            day = (short)values[2];
                            hour = (short)values[3];
                            minute = (short)values[4];
                            second = (short)values[5];

                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 設定記錄開始時間
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="year">年</param>
        /// <param name="month">月</param>
        /// <param name="day">日</param>
        /// <param name="hour">時</param>
        /// <param name="minute">分</param>
        /// <param name="second">秒</param>
        /// <returns>結果值</returns>
        public static short SetDLStartLog(CIO io, ref CmdDebug p, short year, short month,
            short day, short hour, short minute, short second)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            p.cmdType = CmdDebug.iwIR;
            p.cmdName = "LOG_START_TIME";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // The year is padded to four digits and every other field to two,
                            // giving the 14 digits after "DLB" that GetDLStartLog parses. At
                            // address 1, year 7, month 1, day 2 and a zero time would be sent as
                            // "@01DLB00070102000000".
                            cmd = string.Format("@{0:X2}DLB{1:0000}{2:00}{3:00}{4:00}{5:00}{6:00}", io.netAddress, year, month, day, hour, minute, second);
                        }

                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                // cmdBody drops "@" and the address digits, leaving "DLB" followed
                                // by the 14 digits.
                                string cmdBody = cmd.Substring(3);
                                string itemName = string.Empty;

                                itemName = "LOG_START_TIME";
                                // The cache is updated before the device is contacted, and the
                                // return value of SetCmd becomes the offline reply.
                                result = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), itemName, cmdBody);

                                if (index < IOServer.NoError) code = IOServer.ItemNotFound;
                                else code = IOServer.NoError;
                            }
                        }

                        // Online, doDCONCmd replaces both result and code; offline remote8K
                        // modules get ItemNotFound.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // Only a leading '!' is required for a write; no length check is made.
                            if (result[0] != '!')
                                code = IOServer.BadResponse;
                            else
                            {
                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        ushort modbusAddr = 0;
                        ushort fnCode = 16;
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The fallback is the same six-register block at ModbusCmdHead4 + 16
                            // that GetDLStartLog reads.
                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 16;
                        }

                        // The year is written as given, with no 2000 offset, matching the read
                        // side of this block.
                        values[0] = (ushort)year;
                        values[1] = (ushort)month;
                        values[2] = (ushort)day;
                        values[3] = (ushort)hour;
                        values[4] = (ushort)minute;
                        values[5] = (ushort)second;

                        // All six registers are written in one request, starting at modbusAddr.
                        code = ModFun.modWriteRegisters(io, ref p, modbusAddr, 6, values);

                        if (code == IOServer.NoError)
                        {
                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 取得記錄結束時間
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="year">年</param>
        /// <param name="month">月</param>
        /// <param name="day">日</param>
        /// <param name="hour">時</param>
        /// <param name="minute">分</param>
        /// <param name="second">秒</param>
        /// <returns>結果值</returns>
        public static short GetDLEndLog(CIO io, ref CmdDebug p, ref short year, ref short month,
            ref short day, ref short hour, ref short minute, ref short second)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            // This read is tagged cmdLogin, whereas the overwrite, period and start-time reads use
            // irDIR.
            p.cmdType = CmdDebug.cmdLogin;
            p.cmdName = "LOG_END_TIME";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // Address 1 gives the request "@01DLE".
                            cmd = string.Format("@{0:X2}DLE", io.netAddress);
                        }

                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                string itemName = string.Empty;

                                itemName = "LOG_END_TIME";
                                string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                if (offlineCmd == string.Empty || index < IOServer.NoError)
                                    code = IOServer.ItemNotFound;
                                else
                                {
                                    char headChar = Convert.ToChar(Convert.ToByte(offlineCmd.Substring(offlineCmd.Length - 3, 2), 16));
                                    // The cached entry has the same 14-digit layout as the start
                                    // time, after the "40DLE" prefix.
                                    string paramChar = offlineCmd.Substring(5, 14);

                                    result = string.Format("{0}{1:X2}{2}", headChar, io.netAddress, paramChar);
                                    code = IOServer.NoError;
                                }
                            }
                        }


                        // Online, the device reply replaces any cached reply; offline remote8K
                        // modules get ItemNotFound.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // The same 17-character rule as the start time applies: '!', two
                            // address digits and 14 digits.
                            if (result[0] != '!' || result.Length != 17)
                                code = IOServer.BadResponse;
                            else
                            {
                                // The year is positions 3–6, then month and day at 7–8 and 9–10.
                                year = Convert.ToInt16(result.Substring(3, 4));
                                month = Convert.ToInt16(result.Substring(7, 2));
                                day = Convert.ToInt16(result.Substring(9, 2));

                                hour = Convert.ToInt16(result.Substring(11, 2));
                                minute = Convert.ToInt16(result.Substring(13, 2));
                                second = Convert.ToInt16(result.Substring(15, 2));

                                if (io.slotLocate >= 0 || io.isOffline)
                                {
                                    //DB更新 2011/12/01
                                    if (!io.module.remote8K)
                                    {
                                        int index = -1;
                                        string itemName = string.Empty;

                                        itemName = "LOG_END_TIME";
                                        string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                        // The 14 digits are cached behind "40DLE" and in front of
                                        // "21F", the form the offline path reads.
                                        string valueChar = result.Substring(3);
                                        offlineCmd = "40DLE" + valueChar + "21F";

                                        OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, itemName, offlineCmd);
                                    }
                                }

                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        ushort modbusAddr = 0;
                        ushort fnCode = 4;
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The fallback is six registers starting at ModbusCmdHead4 + 22
                            // (22–27), directly after the start-time block at 16–21.
                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 22;
                        }

                        // All six registers are read in one request, in the order year, month,
                        // day, hour, minute, second.
                        code = ModFun.modReadRegisters(io, ref p, fnCode, modbusAddr, 6, values);

                        if (code == IOServer.NoError)
                        {
                            // The registers are copied in order with plain casts; the year has no
                            // offset.
                            year = (short)values[0];
                            month = (short)values[1];
                            day = (short)values[2];
                            hour = (short)values[3];
                            minute = (short)values[4];
                            second = (short)values[5];

                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 設定記錄結束時間
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="year">年</param>
        /// <param name="month">月</param>
        /// <param name="day">日</param>
        /// <param name="hour">時</param>
        /// <param name="minute">分</param>
        /// <param name="second">秒</param>
        /// <returns>結果值</returns>
        public static short SetDLEndLog(CIO io, ref CmdDebug p, short year, short month,
            short day, short hour, short minute, short second)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            p.cmdType = CmdDebug.iwIR;
            p.cmdName = "LOG_END_TIME";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // The format is the same as for the start time: a four-digit year and
                            // two-digit fields, padded but never truncated.
                            cmd = string.Format("@{0:X2}DLE{1:0000}{2:00}{3:00}{4:00}{5:00}{6:00}", io.netAddress, year, month, day, hour, minute, second);
                        }

                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                // cmdBody is "DLE" followed by the 14 digits.
                                string cmdBody = cmd.Substring(3);
                                string itemName = string.Empty;

                                itemName = "LOG_END_TIME";
                                // The item name must match the one GetDLEndLog uses, or the read
                                // and write sides refer to different cache entries.
                                result = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), itemName, cmdBody);

                                if (index < IOServer.NoError) code = IOServer.ItemNotFound;
                                else code = IOServer.NoError;
                            }
                        }

                        // Online, the device reply decides the result; the cache was already
                        // written above.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // Only a leading '!' is required for the write to succeed.
                            if (result[0] != '!')
                                code = IOServer.BadResponse;
                            else
                            {
                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        ushort modbusAddr = 0;
                        ushort fnCode = 16;
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The fallback is the same block at ModbusCmdHead4 + 22 that
                            // GetDLEndLog reads.
                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 22;
                        }

                        // The fields are cast to ushort in the register order year, month, day,
                        // hour, minute, second.
                        values[0] = (ushort)year;
                        values[1] = (ushort)month;
                        values[2] = (ushort)day;
                        values[3] = (ushort)hour;
                        values[4] = (ushort)minute;
                        values[5] = (ushort)second;

                        // All six registers are written in one request.
                        code = ModFun.modWriteRegisters(io, ref p, modbusAddr, 6, values);

                        if (code == IOServer.NoError)
                        {
                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 取得資料記錄器RTC
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="year">年</param>
        /// <param name="month">月</param>
        /// <param name="day">日</param>
        /// <param name="hour">時</param>
        /// <param name="minute">分</param>
        /// <param name="second">秒</param>
        /// <returns>結果値</returns>
        public static short GetDL30xRTC(CIO io, ref CmdDebug p, ref short year, ref short month,
            ref short day, ref short hour, ref short minute, ref short second)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            // The clock read is tagged cmdLogin and reports under LOG_RTC.
            p.cmdType = CmdDebug.cmdLogin;
            p.cmdName = "LOG_RTC";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // RT is a two-letter command ("@01RT" at address 1), so the cached
                            // prefix "40RT" is four characters and the value starts at position 4,
                            // not 5.
                            cmd = string.Format("@{0:X2}RT", io.netAddress);
                        }

                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                string itemName = string.Empty;

                                itemName = "LOG_RTC";
                                // A missing entry or a negative index leaves code at ItemNotFound.
                                string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                if (offlineCmd == string.Empty || index < IOServer.NoError)
                                    code = IOServer.ItemNotFound;
                                else
                                {
                                    // The head character comes from the two characters before the
                                    // last one, as in the other reads.
                                    char headChar = Convert.ToChar(Convert.ToByte(offlineCmd.Substring(offlineCmd.Length - 3, 2), 16));
                                    string paramChar = string.Empty;

                                    // If the module ID contains "DL3", 12 digits are kept (a
                                    // two-digit year); otherwise 14 are kept (a four-digit year).
                                    // An entry "40RT" + 12 digits + "21F" at address 1 gives a
                                    // 15-character result.
                                    if (io.module.ID.IndexOf("DL3") >= 0)
                                    {
                                        paramChar = offlineCmd.Substring(4, 12);
                                    }
                                    else
                                    {
                                        paramChar = offlineCmd.Substring(4, 14);
                                    }

                                    result = string.Format("{0}{1:X2}{2}", headChar, io.netAddress, paramChar);
                                    code = IOServer.NoError;
                                }
                            }
                        }


                        // Online, the device reply replaces any cached reply; offline remote8K
                        // modules get ItemNotFound.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // The expected length follows the same ID test: 15 characters ('!',
                            // two address digits, 12 digits) for "DL3" IDs and 17 otherwise. A
                            // mismatch is BadResponse before any Substring runs.
                            if (result[0] != '!' || result.Length != (io.module.ID.IndexOf("DL3") >= 0 ? 15 : 17))
                                code = IOServer.BadResponse;
                            else
                            {
                                // With a two-digit year every field sits two positions earlier
                                // than in the four-digit layout: year 3–4, month 5–6, day 7–8,
                                // then hour, minute and second at 9–14.
                                if (io.module.ID.IndexOf("DL3") >= 0)
                                {
                                    year = Convert.ToInt16(result.Substring(3, 2));
                                    month = Convert.ToInt16(result.Substring(5, 2));
                                    day = Convert.ToInt16(result.Substring(7, 2));

                                    hour = Convert.ToInt16(result.Substring(9, 2));
                                    minute = Convert.ToInt16(result.Substring(11, 2));
                                    second = Convert.ToInt16(result.Substring(13, 2));
                                }
                                else
                                {
                                    // With a four-digit year the layout matches the log start and
                                    // end times: year 3–6, then two-digit fields through position
                                    // 16.
                                    year = Convert.ToInt16(result.Substring(3, 4));
                                    month = Convert.ToInt16(result.Substring(7, 2));
                                    day = Convert.ToInt16(result.Substring(9, 2));

                                    hour = Convert.ToInt16(result.Substring(11, 2));
                                    minute = Convert.ToInt16(result.Substring(13, 2));
                                    second = Convert.ToInt16(result.Substring(15, 2));
                                }

                                if (io.slotLocate >= 0 || io.isOffline)
                                {
                                    //DB更新 2011/12/01
                                    if (!io.module.remote8K)
                                    {
                                        int index = -1;
                                        string itemName = string.Empty;

                                        itemName = "LOG_RTC";
                                        string offlineCmd = OffLineIO.GetCmd(io.slotLocate, itemName, ref index);

                                        // The whole digit string is cached, whichever year width
                                        // the module uses.
                                        string valueChar = result.Substring(3);
                                        // The prefix is "40RT", four characters, which matches the
                                        // position-4 read in the offline path above.
                                        offlineCmd = "40RT" + valueChar + "21F";

                                        OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, itemName, offlineCmd);
                                    }
                                }

                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        ushort modbusAddr = 0;
                        ushort fnCode = 4;
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The fallback is six registers starting at ModbusCmdHead4 + 0, in the
                            // order year, month, day, hour, minute, second.
                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 0;
                        }

                        // All six registers are read in one request.
                        code = ModFun.modReadRegisters(io, ref p, fnCode, modbusAddr, 6, values);

                        if (code == IOServer.NoError)
                        {
                            // The register holds the full year, and 2000 is subtracted so the
                            // output matches the two-digit DCON year: a register value of 2000 + 9
                            // gives 9. Because the subtraction is done in int, a register below
                            // 2000 gives a negative year.
                            year = (short)(values[0] - 2000);
                            month = (short)values[1];
                            day = (short)values[2];
                            hour = (short)values[3];
                            minute = (short)values[4];
                            second = (short)values[5];

                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }

        /// <summary>
        /// 設定資料記錄器RTC
        /// </summary>
        /// <param name="io">IO物件</param>
        /// <param name="p">命令參數物件</param>
        /// <param name="year">年</param>
        /// <param name="month">月</param>
        /// <param name="day">日</param>
        /// <param name="hour">時</param>
        /// <param name="minute">分</param>
        /// <param name="second">秒</param>
        /// <returns>結果値</returns>
        public static short SetDL30xRTC(CIO io, ref CmdDebug p, short year, short month,
            short day, short hour, short minute, short second)
        {
            short recLen = IOServer.NoError;
            short responseTime = 0;
            short code = IOServer.NoError;

            p.cmdType = CmdDebug.iwIR;
            p.cmdName = "LOG_RTC";

            switch (io.useProtocol)
            {
                case (short)IOServer.Protocol.DCON_16bit:
                case (short)IOServer.Protocol.DCON_32bit:
                    if (io.module.moduleType == DCON.FourBase)
                    {
                        string cmd = string.Empty;
                        string result = string.Empty;

                        if (io.module.moduleType == DCON.FourBase)
                        {
                            // The year width depends on whether the ID contains "DL30": two digits
                            // ({1:00}) if it does, four ({1:0000}) if not. Padding never
                            // truncates, so a four-digit year passed for a DL30 module still
                            // produces 14 digits.
                            if (io.module.ID.IndexOf("DL30") >= 0)
                                cmd = string.Format("@{0:X2}RT{1:00}{2:00}{3:00}{4:00}{5:00}{6:00}", io.netAddress, year, month, day, hour, minute, second);
                            else
                                cmd = string.Format("@{0:X2}RT{1:0000}{2:00}{3:00}{4:00}{5:00}{6:00}", io.netAddress, year, month, day, hour, minute, second);
                        }

                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (!io.module.remote8K)
                            {
                                int index = -1;
                                // cmdBody is "RT" followed by the digits, and it is stored under
                                // LOG_RTC.
                                string cmdBody = cmd.Substring(3);
                                string itemName = string.Empty;

                                itemName = "LOG_RTC";
                                // The cache entry is written first, and its returned reply is used
                                // when the module is offline.
                                result = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), itemName, cmdBody);

                                if (index < IOServer.NoError) code = IOServer.ItemNotFound;
                                else code = IOServer.NoError;
                            }
                        }

                        // Online, the device exchange decides code and result; offline remote8K
                        // modules get ItemNotFound.
                        if (!io.isOffline)
                            code = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref result, ref responseTime);
                        else if (io.module.remote8K)
                            code = IOServer.ItemNotFound;
                        
                        if (code == IOServer.NoError)
                        {
                            p.responseTime = responseTime;
                            p.rec = result;

                            // Only a leading '!' is required for the write to succeed.
                            if (result[0] != '!')
                                code = IOServer.BadResponse;
                            else
                            {
                                code = IOServer.NoError;
                            }
                        }
                    }
                    break;
                case (short)IOServer.Protocol.Modbus_RTU:
                case (short)IOServer.Protocol.Modbus_HA:
                    {
                        ushort modbusAddr = 0;
                        ushort fnCode = 16;
                        ushort[] values = new ushort[6];

                        if (!ModbusTool.GetModbusCmd(io, ref p, DCON.FourSeries, 1, ref fnCode, ref modbusAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The fallback is the same block at ModbusCmdHead4 + 0 that
                            // GetDL30xRTC reads.
                            modbusAddr = (ushort)CmdAddress.ModbusCmdHead4 + 0;
                        }

                        // 2000 is added back, the inverse of the Modbus read, so a year of n is
                        // written as 2000 + n; a caller passing a four-digit year would have 2000
                        // added to it as well.
                        values[0] = (ushort)(year + 2000);
                        values[1] = (ushort)month;
                        values[2] = (ushort)day;
                        values[3] = (ushort)hour;
                        values[4] = (ushort)minute;
                        values[5] = (ushort)second;

                        // All six registers are written in one request, starting at modbusAddr.
                        code = ModFun.modWriteRegisters(io, ref p, modbusAddr, 6, values);

                        if (code == IOServer.NoError)
                        {
                            code = IOServer.NoError;
                        }
                    }
                    break;
                default:
                    code = IOServer.NotSupport;
                    break;
            }
            return code;
        }
    }
}
