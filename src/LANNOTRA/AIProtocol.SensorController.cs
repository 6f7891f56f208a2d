/*
 * Builds and runs configuration commands for removed sensors, relay delay protection, temperature
 * alarm limits and range, thermocouple open detection and data-logger settings. Each method picks
 * a DCON ASCII path or a Modbus register/coil path from io.useProtocol. On the DCON path it
 * formats an address-prefixed command into p.cmd, sends it through IOAPI.doDCONCmd when the module
 * is online, and accepts the reply only when it starts with '!'. In most methods, a module that
 * has a slot location or is offline (and is not remote8K) also goes through OffLineIO: setters
 * store the command body, and getters rebuild a reply from the stored command and then write the
 * value just read back with OffLineIO.UpdateCmd. On the Modbus path, ModbusTool.GetModbusCmd
 * supplies the function code and address, and ModFun performs the read or write; every method
 * returns 0 on success or an ERROR code.
 */
using System;

namespace LANNOTRA
{
    public static partial class AIProtocol
    {
        /// <summary>
        /// 取得Removed Sensor Serial No
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="port"></param>
        /// <param name="sensorIndex"></param>
        public static short GetCH_RemovedSensorSerialNo(CIO io, ref CmdDebug p, int port, int sensorIndex, ref string serialNo)
        {
            // recLen and responseTime are only filled by doDCONCmd; only responseTime is copied
            // into p, and r starts at 0 so later steps can tell whether a stage failed.
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            // 指令類別
            p.cmdType = 10;

            // Any useProtocol value below 1 takes the DCON branch, so 0 and negative values both
            // land here; every other value is handled as Modbus.
            if (io.useProtocol < 1)      // DCON
            {
                string cmd = string.Empty, rec = string.Empty;
                // The command is only formatted for PC-type modules; otherwise cmd stays empty.
                // Example: netAddress 0x01, port 2, sensorIndex 5 gives "@01SNR205" (port as one
                // hex digit, index as two).
                if (io.module.moduleType == (int)MODULE.PC)
                    cmd = string.Format("@{0:X2}SNR{1:X1}{2:X2}", io.netAddress, port, sensorIndex);

                p.cmd = cmd;

                // online
                if (!io.isOffline)
                    r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                else
                    r = (short)ERROR.Cmd_address_offline;

                // 處理命令成功
                if (r == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    // rec[0] needs a non-empty reply; any reply whose first character is not '!'
                    // is turned into the DCON protocol error plus 2.
                    if (rec[0] == '!')
                    {
                        // Skips the '!' and the two address characters and takes the next 16
                        // characters as the serial. A reply shorter than 19 characters makes
                        // Substring throw ArgumentOutOfRangeException.
                        serialNo = rec.Substring(3, 16);
                        r = 0;
                    }
                    else
                        r = (short)(ERROR.Cmd_protocol_dcon + 2);
                }
            }
            else        // Modbus
            {
                ushort[] data = new ushort[4];

                ushort fnCode = 4;
                // Each port owns a block of 80 registers and each sensor 4 registers, starting at
                // 1072. Example: port 2, sensor 5 gives 2*80 + 5*4 + 1072 = 1252.
                ushort getAddress = (ushort)(port * 80 + sensorIndex * 4 + 1072);

                // Function code 4 reads the four registers at getAddress into data; r carries the
                // ModFun result.
                r = ModFun.modReadRegisters(io, ref p, fnCode, getAddress, 4, data);
                if (r == 0)
                {
                    // The last register becomes the most significant part. Example: data =
                    // {0x1111, 0x2222, 0x3333, 0x4444} gives "4444333322221111".
                    serialNo = string.Format("{0:X4}{1:X4}{2:X4}{3:X4}", data[3], data[2], data[1], data[0]);
                }
            }

            // On any failure serialNo is left as the caller passed it, so callers must check r
            // before using it.
            return r;
        }

        /// <summary>
        /// 删除指定Sensor
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="port"></param>
        /// <param name="sensorIndex"></param>
        public static short RemoveCH_SensorIndex(CIO io, ref CmdDebug p, int port, int sensorIndex)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            // 指令類別
            p.cmdType = 11;

            if (io.useProtocol < 1)      // DCON
            {
                string cmd = string.Empty, rec = string.Empty;
                if (io.module.moduleType == (int)MODULE.PC)
                    cmd = string.Format("@{0:X2}RM{1:X1}{2:X2}", io.netAddress, port, sensorIndex);

                p.cmd = cmd;

                // online
                if (!io.isOffline)
                    r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                else
                    r = (short)ERROR.Cmd_address_offline;

                // 處理命令成功
                if (r == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    // A removal reply carries no data, so only the leading '!' is checked.
                    if (rec[0] == '!')
                    {
                        r = 0;
                    }
                    else
                        r = (short)(ERROR.Cmd_protocol_dcon + 2);
                }
            }
            else        // Modbus
            {
                // Coils are numbered 20 per port starting at 32. Example: port 1, sensor 3 gives
                // 32 + 20 + 3 = 55. Index 20 on port 0 gives the same coil as index 0 on port 1.
                ushort getAddress = (ushort)(32 + port * 20 + sensorIndex);

                // Writing true to the coil is the whole removal request; no read-back follows.
                r = ModFun.modWriteSingleCoil(io, ref p, getAddress, true);
            }

            return r;
        }
        #region Smart Relay
        /// <summary>
        /// 设置Relay Delay Protect Time
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="time"></param>
        public static short Set_SC_Relay_DelayProtect(CIO io, ref CmdDebug p, short time)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;

            string cmd = string.Empty, rec = string.Empty;

            // 指令類別
            p.cmdType = 11;

            // The name is set before GetModbusCmd, which receives p, and is reused in the "not
            // supported" log message.
            p.cmdName = "SC_RELAY_PROTECT_TIME";
            switch (io.useProtocol)
            {
                case (int)DATACOMPRESS.DCON:
                // An unknown protocol is handled exactly like DCON.
                case (int)DATACOMPRESS.UNKNOW_PROTOCOL:
                    if (io.module.moduleType == (int)MODULE.PC)
                    {
                        // time is written as two hex digits, for example 10 gives "@01PT0A".
                        cmd = string.Format("@{0:X2}PT{1:X2}", io.netAddress, time);
                    }

                    p.cmd = cmd;
                    // Mirrors the command into the offline store when the module has a slot
                    // position or is offline, unless it is remote8K. This runs before the online
                    // send, so for online modules the store is updated even when the device later
                    // fails.
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        // cmdBody drops the leading '@' and the two address characters, e.g.
                        // "PT0A". The leading character is passed separately as two hex digits
                        // ('@' becomes "40").
                        string cmdBody = cmd.Substring(3);
                        string modeName = string.Empty;

                        modeName = "SET_RELAY_DELAY_PROTECT";
                        // SetCmd returns a reply string in rec and sets index; a negative index
                        // means no store entry was found.
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                            string.Format("{0:X2}", Convert.ToByte(cmd[0])), modeName, cmdBody);
                        // A negative index gives the offline error; for an online module the next
                        // send overwrites both r and rec anyway.
                        if (index < 0)
                            r = (short)ERROR.Cmd_address_offline;
                        else
                            r = 0;
                    }

                    // online
                    if (!io.isOffline)
                        r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                    // 處理命令成功
                    if (r == 0)
                    {
                        // At this point r and rec come from the device when online, or from SetCmd
                        // when offline; offline, responseTime stays 0.
                        p.responseTime = responseTime;
                        p.rec = rec;

                        // A setter only needs the leading '!'; any other first character becomes
                        // the DCON protocol error plus 2.
                        if (rec[0] != '!')
                        {
                            r = (short)(ERROR.Cmd_protocol_dcon + 2);
                        }
                    }
                    break;
                case (int)DATACOMPRESS.MODBUS_RTU:
                case (int)DATACOMPRESS.MODBUS_TCP:
                    // Function code 6 and address 0 are defaults passed by ref; GetModbusCmd may
                    // replace both.
                    ushort fnCode = 6;
                    ushort setAddress = 0;

                    // When no Modbus mapping is found, the name is logged and nothing is written.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref setAddress))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        r = (short)ERROR.Cmd_protocol_not_supported;
                    }
                    else
                    {
                        // modWriteInt writes time unscaled to the register found above.
                        r = ModFun.modWriteInt(io, ref p, setAddress, time);
                    }
                    break;

                default:
                    // Protocol values outside the four listed cases are rejected without sending.
                    r = (short)ERROR.Cmd_protocol_not_supported;
                    break;

            }
            return r;
        }

        /// <summary>
        /// 取得Relay Delay Protect Time
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="time"></param>
        public static short Get_SC_Relay_DelayProtect(CIO io, ref CmdDebug p, ref short time)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            // 指令類別
            p.cmdType = 10;

            p.cmdName = "SC_RELAY_PROTECT_TIME";
            if (io.useProtocol < 1)      // DCON
            {
                string cmd = string.Empty, rec = string.Empty;
                if (io.module.moduleType == (int)MODULE.PC)
                {
                    // The read form is the set command without a value, e.g. "@01PT".
                    cmd = string.Format("@{0:X2}PT", io.netAddress);
                }

                p.cmd = cmd;
                // For slot-located or offline modules, a reply is first rebuilt from the stored
                // set command. Online modules then replace it with the device reply.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string tranCode = string.Empty;
                    string modeName = string.Empty;

                    modeName = "SET_RELAY_DELAY_PROTECT";
                    // Looks up the stored command; an empty result or negative index means nothing
                    // was stored and gives the offline error.
                    tranCode = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                    if (tranCode == string.Empty || index < 0)
                        r = (short)ERROR.Cmd_address_offline;
                    else
                    {
                        string replyHead = string.Empty;
                        // The two characters before the last one are read as a hex byte and become
                        // the reply head. Example: a stored "40PT0A21F" gives "21", which is '!'.
                        replyHead = Convert.ToChar(Convert.ToByte(tranCode.Substring(tranCode.Length - 3, 2), 16)).ToString();
                        string setpoint = string.Empty;

                        // Characters 4 and 5 are the two hex digits after "40PT", e.g. "0A".
                        setpoint = tranCode.Substring(4, 2);
                        // Rebuilds a reply shaped like the device's, e.g. "!010A" for address
                        // 0x01.
                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, setpoint);

                        r = 0;
                    }
                }

                // online
                if (!io.isOffline)
                    r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                // 處理命令成功
                if (r == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    if (rec[0] == '!')
                    {
                        // Everything after '!' and the address is parsed as hex, e.g. "!010A"
                        // gives 10.
                        time = Convert.ToInt16(rec.Substring(3), 16);
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            // 轉換
                            int index = -1;
                            string modeName = string.Empty, template = string.Empty, tranCode = string.Empty;

                            modeName = "SET_RELAY_DELAY_PROTECT";
                            // Only the index set by this lookup is used; the returned text is
                            // replaced on the next line.
                            template = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                            string setpoint = rec.Substring(3);
                            // Rebuilt in the same layout that the offline branch above parses: the
                            // "40" prefix, PT, the two digits, then "21F" whose first two
                            // characters decode to '!'.
                            template = "40PT" + setpoint + "21F";
                            // Stores the value just read, so a later offline read returns it.
                            tranCode = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, modeName, template);
                        }
                        r = 0;
                    }
                    else
                        r = (short)(ERROR.Cmd_protocol_dcon + 2);
                }
            }
            else        // Modbus
            {
                p.cmdType = 10;
                p.cmdName = "SC_RELAY_PROTECT_TIME";
                ushort getAddress = 0;
                // Function code 3 and address 0 are defaults that GetModbusCmd may replace.
                ushort fnCode = 3;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref getAddress))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // Unlike the setter, the getter returns at once when no mapping is found.
                    return (short)ERROR.Cmd_protocol_not_supported;
                }
                ushort regValue = 0;
                r = ModFun.modReadInt(io, ref p, fnCode, getAddress, ref regValue);

                if (r == 0)
                {
                    // The cast keeps the raw bits, so register value 0xFFFF gives -1.
                    time = (short)regValue;
                    r = 0;
                }
            }
            return r;
        }
        #endregion
        #region E-rtd SC-triac
        /// <summary>
        /// 设置Temperature Limit for Warning
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="HiLo"></param>
        /// <param name="limit"></param>
        public static short Set_SC_TemperatureAlarmLimit(CIO io, ref CmdDebug p, short HiLo, float limit)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            string tranCode = string.Empty;
            float scaled;

            string cmd = string.Empty, rec = string.Empty;

            // 指令類別
            p.cmdType = 11;

            // HiLo indexes Var.HiLoStr directly, so it must be a valid index into that array or
            // the lookup throws before any command is built.
            p.cmdName = "SC_TEMPERATURE_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
            switch (io.useProtocol)
            {
                case (int)DATACOMPRESS.DCON:
                case (int)DATACOMPRESS.UNKNOW_PROTOCOL:
                    if (io.module.moduleType == (int)MODULE.PC)
                    {
                        // A '+' is added for zero and positive values, while negative values get
                        // '-' from the format itself. Example: 25.5 gives "+0025.5", -12.3 gives
                        // "-0012.3"; Var.provider fixes the decimal separator.
                        if (limit >= 0)
                            tranCode = string.Format(Var.provider, "+{0:0000.0}", limit);
                        else
                            tranCode = string.Format(Var.provider, "{0:0000.0}", limit);

                        // HiLo 0 selects the low limit (LO); any other value selects the high
                        // limit (HI).
                        if (HiLo == 0)
                            cmd = string.Format("@{0:X2}LO{1}", io.netAddress, tranCode);
                        else
                            cmd = string.Format("@{0:X2}HI{1}", io.netAddress, tranCode);

                    }

                    p.cmd = cmd;
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        string cmdBody = cmd.Substring(3);
                        string modeName = string.Empty;

                        // The store key follows the same HiLo split as the command, and the getter
                        // reads the same keys.
                        if (HiLo == 0)
                            modeName = "SET_LOW_ALARM_LIMIT";
                        else
                            modeName = "SET_HIGH_ALARM_LIMIT";

                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                            string.Format("{0:X2}", Convert.ToByte(cmd[0])), modeName, cmdBody);
                        if (index < 0)
                            r = (short)ERROR.Cmd_address_offline;
                        else
                            r = 0;
                    }

                    // online
                    if (!io.isOffline)
                        r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                    // 處理命令成功
                    if (r == 0)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;

                        if (rec[0] != '!')
                        {
                            r = (short)(ERROR.Cmd_protocol_dcon + 2);
                        }
                    }
                    break;
                case (int)DATACOMPRESS.MODBUS_RTU:
                case (int)DATACOMPRESS.MODBUS_TCP:
                    ushort fnCode = 6;
                    ushort setAddress = 0;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref setAddress))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        // When no mapping exists, a raw write-single-register frame is built for
                        // register 0x00E0 (low) or 0x00E1 (high). It uses the integer part of
                        // limit without the ×10 scaling used below. Example: 300.0 gives bytes "01
                        // 2C".
                        if (HiLo == 0)
                            p.cmd = string.Format("{0:X2} {1:X2} 00 E0 {2:X2} {3:X2}", io.netAddress, fnCode, (ushort)limit / 256, (ushort)limit % 256);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 00 E1 {2:X2} {3:X2}", io.netAddress, fnCode, (ushort)limit / 256, (ushort)limit % 256);

                        // The space-separated hex string is converted to bytes before sending.
                        byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] byteRsp = new byte[1024];
                        // The raw frame is sent directly, and the reply goes into a 1024-byte
                        // buffer. p.rec and p.responseTime are filled on success and failure
                        // alike, and r from this call is returned.
                        r = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
                        if (r == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                            r = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                        }
                    }
                    else
                    {
                        // The register holds tenths: 25.5 becomes 255. The short cast truncates
                        // toward zero, so 25.57 becomes 255.
                        scaled = limit * 10;
                        r = ModFun.modWriteInt(io, ref p, setAddress, (short)scaled);
                    }

                    break;

                default:
                    r = (short)ERROR.Cmd_protocol_not_supported;
                    break;

            }
            return r;
        }
        /// <summary>
        /// 取得Temperature alarm warning
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="HiLo"></param>
        /// <param name="limit"></param>
        public static short Get_SC_TemperatureAlarmLimit(CIO io, ref CmdDebug p, short HiLo, ref float limit)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            // 指令類別
            p.cmdType = 10;

            p.cmdName = "SC_TEMPERATURE_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
            if (io.useProtocol < 1)      // DCON
            {
                string cmd = string.Empty, rec = string.Empty;
                if (io.module.moduleType == (int)MODULE.PC)
                {
                    // HiLo 0 reads the low limit with RL; any other value reads the high limit
                    // with RH.
                    if (HiLo == 0)
                        cmd = string.Format("@{0:X2}RL", io.netAddress);
                    else
                        cmd = string.Format("@{0:X2}RH", io.netAddress);
                }

                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string tranCode = string.Empty;
                    string modeName = string.Empty;

                    if (HiLo == 0)
                        modeName = "SET_LOW_ALARM_LIMIT";
                    else
                        modeName = "SET_HIGH_ALARM_LIMIT";

                    tranCode = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                    if (tranCode == string.Empty || index < 0)
                        r = (short)ERROR.Cmd_address_offline;
                    else
                    {
                        string replyHead = string.Empty;
                        replyHead = Convert.ToChar(Convert.ToByte(tranCode.Substring(tranCode.Length - 3, 2), 16)).ToString();
                        string setpoint = string.Empty;

                        // Seven characters after "40LO" or "40HI" hold the signed value, e.g.
                        // "+0025.5".
                        setpoint = tranCode.Substring(4, 7);
                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, setpoint);

                        r = 0;
                    }
                }

                // online
                if (!io.isOffline)
                    r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                // 處理命令成功
                if (r == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    if (rec[0] == '!')
                    {
                        // The signed decimal text after the address is parsed with Var.provider,
                        // e.g. "!01+0025.5" gives 25.5.
                        limit = Convert.ToSingle(rec.Substring(3), Var.provider);
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            // 轉換
                            int index = -1;
                            string modeName = string.Empty, template = string.Empty, tranCode = string.Empty;

                            if (HiLo == 0)
                            {
                                modeName = "SET_LOW_ALARM_LIMIT";
                                template = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                                string setpoint = rec.Substring(3);
                                // Stored in the same "40LO…21F" layout that the offline branch
                                // above parses.
                                template = "40LO" + setpoint + "21F";
                                tranCode = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, modeName, template);
                            }
                            else
                            {
                                modeName = "SET_HIGH_ALARM_LIMIT";
                                template = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                                string setpoint = rec.Substring(3);
                                template = "40HI" + setpoint + "21F";
                                tranCode = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, modeName, template);
                            }
                        }
                        r = 0;
                    }
                    else
                        r = (short)(ERROR.Cmd_protocol_dcon + 2);
                }
            }
            else        // Modbus
            {
                p.cmdType = 10;
                p.cmdName = "SC_TEMPERATURE_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
                ushort getAddress = 0;
                ushort fnCode = 3;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref getAddress))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    return (short)ERROR.Cmd_protocol_not_supported;
                }
                ushort regValue = 0;
                r = ModFun.modReadInt(io, ref p, fnCode, getAddress, ref regValue);

                if (r == 0)
                {
                    // The register is reinterpreted as signed tenths: 0xFF01 gives -255 and then
                    // -25.5.
                    limit = (float)(short)regValue / 10;
                    r = 0;
                }
            }
            return r;
        }
        /// <summary>
        /// 设置Temperature alarm range
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="range"></param>
        public static short Set_SC_TemperatureAlarmRange(CIO io, ref CmdDebug p, float range)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            string tranCode = string.Empty;
            float scaled;

            string cmd = string.Empty, rec = string.Empty;

            // 指令類別
            p.cmdType = 11;

            p.cmdName = "SC_TEMPERATURE_ALARM_RANGE";
            switch (io.useProtocol)
            {
                case (int)DATACOMPRESS.DCON:
                case (int)DATACOMPRESS.UNKNOW_PROTOCOL:
                    if (io.module.moduleType == (int)MODULE.PC)
                    {
                        // The range is always given a '+' prefix, e.g. 5 gives "+0005.0" and the
                        // command "@01DT+0005.0".
                        tranCode = string.Format(Var.provider, "+{0:0000.0}", range);

                        cmd = string.Format("@{0:X2}DT{1}", io.netAddress, tranCode);

                    }

                    p.cmd = cmd;
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        string cmdBody = cmd.Substring(3);
                        string modeName = string.Empty;

                        // SET_ALARM_RANGE is the same store key that Get_SC_TemperatureAlarmRange
                        // reads.
                        modeName = "SET_ALARM_RANGE";
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                            string.Format("{0:X2}", Convert.ToByte(cmd[0])), modeName, cmdBody);
                        if (index < 0)
                            r = (short)ERROR.Cmd_address_offline;
                        else
                            r = 0;
                    }

                    // online
                    if (!io.isOffline)
                        r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                    // 處理命令成功
                    if (r == 0)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;

                        if (rec[0] != '!')
                        {
                            r = (short)(ERROR.Cmd_protocol_dcon + 2);
                        }
                    }
                    break;
                case (int)DATACOMPRESS.MODBUS_RTU:
                case (int)DATACOMPRESS.MODBUS_TCP:
                    ushort fnCode = 6;
                    ushort setAddress = 0;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref setAddress))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        r = (short)ERROR.Cmd_protocol_not_supported;
                    }
                    else
                    {
                        // The range is stored in tenths: 5.0 is written as 50, and the short cast
                        // truncates any further decimals.
                        scaled = range * 10;
                        r = ModFun.modWriteInt(io, ref p, setAddress, (short)(scaled));
                    }

                    break;

                default:
                    r = (short)ERROR.Cmd_protocol_not_supported;
                    break;

            }
            return r;
        }

        /// <summary>
        /// 取得Temperature alarm range
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="range"></param>
        public static short Get_SC_TemperatureAlarmRange(CIO io, ref CmdDebug p, ref float range)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            // 指令類別
            p.cmdType = 10;

            p.cmdName = "SC_TEMPERATURE_ALARM_RANGE";
            if (io.useProtocol < 1)      // DCON
            {
                string cmd = string.Empty, rec = string.Empty;
                if (io.module.moduleType == (int)MODULE.PC)
                    cmd = string.Format("@{0:X2}DT", io.netAddress);


                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string tranCode = string.Empty;
                    string modeName = string.Empty;

                    modeName = "SET_ALARM_RANGE";

                    tranCode = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                    if (tranCode == string.Empty || index < 0)
                        r = (short)ERROR.Cmd_address_offline;
                    else
                    {
                        string replyHead = string.Empty;
                        replyHead = Convert.ToChar(Convert.ToByte(tranCode.Substring(tranCode.Length - 3, 2), 16)).ToString();
                        string setpoint = string.Empty;

                        // Seven characters after "40DT" hold the signed value, e.g. "+0005.0".
                        setpoint = tranCode.Substring(4, 7);
                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, setpoint);

                        r = 0;
                    }
                }

                // online
                if (!io.isOffline)
                    r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                // 處理命令成功
                if (r == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    if (rec[0] == '!')
                    {
                        // Parses the decimal text after '!' and the address, e.g. "!01+0005.0"
                        // gives 5.0.
                        range = Convert.ToSingle(rec.Substring(3), Var.provider);
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            //轉換
                            int index = -1;
                            string modeName = string.Empty, template = string.Empty, tranCode = string.Empty;

                            modeName = "SET_ALARM_RANGE";
                            template = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                            string setpoint = rec.Substring(3);
                            // Stored in the same layout the offline branch reads back.
                            template = "40DT" + setpoint + "21F";
                            tranCode = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, modeName, template);
                        }
                        r = 0;
                    }
                    else
                        r = (short)(ERROR.Cmd_protocol_dcon + 2);
                }
            }
            else        // Modbus
            {
                p.cmdType = 10;
                p.cmdName = "SC_TEMPERATURE_ALARM_RANGE";

                ushort getAddress = 0;
                ushort fnCode = 3;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref getAddress))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    return (short)ERROR.Cmd_protocol_not_supported;
                }
                ushort regValue = 0;
                r = ModFun.modReadInt(io, ref p, fnCode, getAddress, ref regValue);

                if (r == 0)
                {
                    // Same signed-tenths reading as the alarm limit, e.g. 50 gives 5.0.
                    range = (float)(short)regValue / 10;
                    r = 0;
                }
            }
            return r;
        }
        #endregion
        #region E-tc
        /// <summary>
        /// 取得Thermocouple EN/DISABLE
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="enStatus"></param>
        public static short Get_Thermocouple_EnDetection(CIO io, ref CmdDebug p, ref short enStatus)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            // 指令類別
            p.cmdType = 10;

            switch (io.useProtocol)
            {
                case (int)DATACOMPRESS.DCON:
                case (int)DATACOMPRESS.UNKNOW_PROTOCOL:
                    string cmd = string.Empty, rec = string.Empty;
                    if (io.module.moduleType == (int)MODULE.PC)
                    {
                        // This command starts with '~' rather than '@', so the stored prefix
                        // becomes "7E" instead of "40".
                        cmd = string.Format("~{0:X2}EO", io.netAddress);
                    }

                    p.cmd = cmd;
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        // The store key here is the same text used as cmdName in the Modbus branch
                        // and in the setter.
                        string tranCode = OffLineIO.GetCmd(io.slotLocate, "ENABLE_THERMOCOUPLE_OPEN_DETECTION", ref index);
                        if (tranCode == string.Empty || index < 0)
                            r = (short)ERROR.Cmd_address_offline;
                        else
                        {
                            string replyHead = string.Empty;
                            replyHead = Convert.ToChar(Convert.ToByte(tranCode.Substring(tranCode.Length - 3, 2), 16)).ToString();
                            // One character after "7EEO" holds the state. Example: a stored
                            // "7EEO121F" gives "1", and its "21" gives the '!' head.
                            string enCode = tranCode.Substring(4, 1);

                            rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, enCode);
                            r = 0;
                        }
                    }

                    // online
                    if (!io.isOffline)
                        r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                    // 處理命令成功
                    if (r == 0)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;

                        if (rec[0] == '!')
                        {
                            // The state is a single hex digit at index 3, e.g. "!011" gives 1.
                            enStatus = Convert.ToInt16(rec.Substring(3, 1), 16);
                            if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                            {
                                // 轉換
                                int index = -1;
                                string template = OffLineIO.GetCmd(io.slotLocate, "ENABLE_THERMOCOUPLE_OPEN_DETECTION", ref index);
                                string setpoint = rec.Substring(3);
                                // Rebuilt as "7EEO", the digit, then "21F", matching the positions
                                // read above.
                                template = "7EEO" + setpoint + "21F";
                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "ENABLE_THERMOCOUPLE_OPEN_DETECTION", template);
                            }
                            r = 0;
                        }
                        else
                            r = (short)(ERROR.Cmd_protocol_dcon + 2);
                    }
                    break;
                case (int)DATACOMPRESS.MODBUS_RTU:
                case (int)DATACOMPRESS.MODBUS_TCP:
                    p.cmdType = 10;
                    p.cmdName = "ENABLE_THERMOCOUPLE_OPEN_DETECTION";

                    // The defaults are function code 1 (read coils) at address 275; GetModbusCmd
                    // may replace both.
                    ushort fnCode = 1;
                    ushort getAddress = 275;
                    // Unlike the other getters, a missing mapping is only logged. The read still
                    // runs with fnCode and getAddress as they stand after the call.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref getAddress))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    }

                    byte[] coils = new byte[1];

                    // Reads one coil into a one-byte buffer; enStatus takes that raw byte.
                    r = ModFun.modReadCoils(io, ref p, fnCode, getAddress, 1, 1, coils);

                    if (r == 0)
                    {
                        enStatus = coils[0];
                        r = 0;
                    }
                    break;

                default:
                    r = (short)ERROR.Cmd_protocol_not_supported;
                    break;
            }
            return r;
        }

        /// <summary>
        /// 设置Thermocouple EN/DISABLE
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="enStatus"></param>
        public static short Set_Thermocouple_EnDetection(CIO io, ref CmdDebug p, short enStatus)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            // 指令類別
            p.cmdType = 11;

            p.cmdName = "ENABLE_THERMOCOUPLE_OPEN_DETECTION";
            switch (io.useProtocol)
            {
                case (int)DATACOMPRESS.DCON:
                case (int)DATACOMPRESS.UNKNOW_PROTOCOL:
                    string cmd = string.Empty, rec = string.Empty;
                    if (io.module.moduleType == (int)MODULE.PC)
                    {
                        // The DCON work sits inside the outer PC-type test. For other module types
                        // nothing is sent, and r stays 0 through the break below.
                        if (io.module.moduleType == (int)MODULE.PC)
                        {
                            // The state is one hex digit, e.g. enStatus 1 gives "~01EO1".
                            cmd = string.Format("~{0:X2}EO{1:X1}", io.netAddress, enStatus);
                        }
                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string cmdBody = cmd.Substring(3);
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                                string.Format("{0:X2}", Convert.ToByte(cmd[0])), "ENABLE_THERMOCOUPLE_OPEN_DETECTION", cmdBody);
                            if (index < 0)
                                r = (short)ERROR.Cmd_address_offline;
                            else
                                r = 0;
                        }

                        // online
                        if (!io.isOffline)
                            r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                        // 處理命令成功
                        if (r == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;

                            if (rec[0] != '!')
                            {
                                r = (short)(ERROR.Cmd_protocol_dcon + 2);
                            }
                        }
                        // PC-type modules return here with the DCON result; only non-PC types
                        // reach the break.
                        return r;
                    }
                    break;
                case (int)DATACOMPRESS.MODBUS_RTU:
                case (int)DATACOMPRESS.MODBUS_TCP:
                    // The defaults are function code 5 (write single coil) at address 275, the
                    // same coil the getter reads.
                    ushort fnCode = 5;
                    ushort setAddress = 275;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref setAddress))
                    {
                        // A missing mapping is only logged, and the write still runs with whatever
                        // fnCode and setAddress hold.
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    }

                    // Only 1 turns detection on; any other value, including 2, writes false.
                    if (enStatus == 1)
                        r = ModFun.modWriteSingleCoil(io, ref p, setAddress, true);
                    else
                        r = ModFun.modWriteSingleCoil(io, ref p, setAddress, false);
                    if (r == 0)
                    {
                        r = 0;
                    }

                    break;

                default:
                    r = (short)ERROR.Cmd_protocol_not_supported;
                    break;

            }
            return r;
        }
        #endregion

        #region DL

        /// <summary>
        /// Reads the data-logger logging status. DCON uses the DLS command, and Modbus reads one
        /// input register, falling back to 874 when no mapping is found.
        /// </summary>
        public static short GetDLLogStatus(CIO io, ref CmdDebug p, ref short status)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;

            // This getter sets cmdType -1, not the 10 used by the other getters.
            p.cmdType = -1;
            p.cmdName = "LOG_STATUS";

            switch (io.useProtocol)
            {
                // Literal case values are used here: 0 and -1 take the DCON path, and 1 and 3 take
                // the Modbus path.
                case 0:         // DCON
                case -1:
                    if (io.module.moduleType == (int)MODULE.PC)
                    {
                        #region
                        string cmd = string.Empty, rec = string.Empty;
                        if (io.module.moduleType == (int)MODULE.PC)
                        {
                            cmd = string.Format("@{0:X2}DLS", io.netAddress);
                        }

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            // With no store lookup, slot-located or offline modules get a fixed
                            // "!000" reply, which gives status 0; online modules overwrite it with
                            // the device reply.
                            rec = "!000";
                            r = 0;
                        }

                        // online
                        if (!io.isOffline)
                            r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                        // 處理命令成功
                        if (r == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;

                            if (rec[0] != '!')
                            {
                                r = (short)(ERROR.Cmd_protocol_dcon + 2);
                            }
                            else
                            {
                                // A single character at index 3 is parsed as decimal, so "!011"
                                // gives 1, while a hex letter there would make Convert.ToInt16
                                // throw.
                                status = Convert.ToInt16(rec.Substring(3, 1));
                            }
                        }
                        #endregion
                    }
                    break;
                case 1:
                case 3:             // MODBUS
                    ushort getAddress = 0;
                    ushort fnCode = 4;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref getAddress))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        #region
                        // Used only when GetModbusCmd reports no mapping; fnCode keeps whatever
                        // value it holds after the call.
                        getAddress = 874;     // logging start or stop
                        #endregion
                    }

                    // The buffer has room for six registers, but only one is read and only element
                    // 0 is used.
                    ushort[] recStatus = new ushort[6];

                    r = ModFun.modReadRegisters(io, ref p, fnCode, getAddress, 1, recStatus);
                    if (r == 0)
                    {
                        status = (short)recStatus[0];
                        r = 0;
                    }
                    break;

                default:
                    r = (short)ERROR.Cmd_protocol_not_supported;
                    break;
            }

            return r;
        }


        /// <summary>
        /// 取得Datalogger的取樣模式
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="mode"></param>
        public static short GetDLSampleMode(CIO io, ref CmdDebug p, ref short mode)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;
            // 指令類別
            p.cmdType = 10;
            p.cmdName = "LOG_SAMPLE_MODE";
            switch (io.useProtocol)
            {
                case (int)DATACOMPRESS.DCON:
                case (int)DATACOMPRESS.UNKNOW_PROTOCOL:
                    if (io.module.moduleType == (int)MODULE.PC)
                    {
                        #region
                        string cmd = string.Empty, rec = string.Empty;
                        if (io.module.moduleType == (int)MODULE.PC)
                        {
                            // The read form is "@01DLC"; the setter appends the mode digit to the
                            // same text.
                            cmd = string.Format("@{0:X2}DLC", io.netAddress);
                        }

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string modeName = string.Empty;
                            string tranCode = string.Empty;

                            modeName = "LOG_SAMPLE_MODE";
                            tranCode = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                            if (tranCode == string.Empty || index < 0)
                                r = (short)ERROR.Cmd_address_offline;
                            else
                            {
                                string replyHead = string.Empty;
                                replyHead = Convert.ToChar(Convert.ToByte(tranCode.Substring(tranCode.Length - 3, 2), 16)).ToString();
                                // Index 5 is the first character after the five-character "40DLC"
                                // prefix in the stored command.
                                string Code = tranCode.Substring(5, 1);

                                rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, Code);
                                r = 0;
                            }
                        }

                        // online
                        if (!io.isOffline)
                            r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                        // 處理命令成功
                        if (r == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;

                            // The reply must be exactly four characters: '!', two address digits
                            // and one mode digit. Longer or shorter replies get the protocol
                            // error.
                            if (rec[0] != '!' || rec.Length != "!000".Length)
                            {
                                r = (short)(ERROR.Cmd_protocol_dcon + 2);
                            }
                            else
                            {
                                // The mode digit is parsed as decimal, e.g. "!012" gives 2.
                                mode = Convert.ToInt16(rec.Substring(3, 1));
                                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                                {
                                    // 轉換
                                    int index = -1;
                                    string modeName = string.Empty, template = string.Empty, tranCode = string.Empty;

                                    modeName = "LOG_SAMPLE_MODE";
                                    template = OffLineIO.GetCmd(io.slotLocate, modeName, ref index);
                                    string setpoint = rec.Substring(3);
                                    // Stored in the "40DLC" plus digit plus "21F" layout that the
                                    // offline branch reads at index 5.
                                    template = "40DLC" + setpoint + "21F";
                                    tranCode = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, modeName, template);
                                }
                                r = 0;
                            }
                        }
                        #endregion
                    }
                    break;
                case (int)DATACOMPRESS.MODBUS_RTU:
                case (int)DATACOMPRESS.MODBUS_TCP:
                    #region
                    ushort getAddress = 0;
                    ushort fnCode = 4;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref getAddress))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        // This fallback address 875 is the same register the setter falls back to.
                        getAddress = 875;
                    }
                    ushort[] recStatus = new ushort[6];

                    r = ModFun.modReadRegisters(io, ref p, fnCode, getAddress, 1, recStatus);

                    if (r == 0)
                    {
                        // On failure mode is left unchanged, and the ModFun result is returned.
                        mode = (short)recStatus[0];
                    }
                    #endregion
                    break;

                default:
                    r = (short)ERROR.Cmd_protocol_not_supported;
                    break;
            }
            return r;
        }
        // 设置数据记录器的取样模式
        public static short SetDLSampleMode(CIO io, ref CmdDebug p, short mode)
        {
            short recLen = 0;
            short responseTime = 0;
            short r = 0;

            p.cmdType = 11;
            p.cmdName = "LOG_SAMPLE_MODE";

            switch (io.useProtocol)
            {
                case 0:         // DCON
                case -1:
                    if (io.module.moduleType == (int)MODULE.PC)
                    {
                        #region
                        string cmd = string.Empty, rec = string.Empty;
                        if (io.module.moduleType == (int)MODULE.PC)
                        {
                            // The mode is written in decimal without padding, e.g. 2 gives
                            // "@01DLC2".
                            cmd = string.Format("@{0:X2}DLC{1}", io.netAddress, mode);
                        }
                        p.cmd = cmd;

                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            // The body "DLC2" is stored with the '@' prefix passed as "40", giving
                            // the layout that GetDLSampleMode reads.
                            string cmdBody = cmd.Substring(3);
                            string modeName = string.Empty;

                            modeName = "LOG_SAMPLE_MODE";
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                                string.Format("{0:X2}", Convert.ToByte(cmd[0])), modeName, cmdBody);
                            if (index < 0)
                                r = (short)ERROR.Cmd_address_offline;
                            else
                                r = 0;
                        }

                        // online
                        if (!io.isOffline)
                            r = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);

                        // 處理命令成功
                        if (r == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;

                            // Only the leading '!' is checked; the reply carries no data.
                            if (rec[0] != '!')
                            {
                                r = (short)(ERROR.Cmd_protocol_dcon + 2);
                            }
                            else
                            {
                                r = 0;
                            }
                        }
                        #endregion
                    }
                    break;
                case 1:
                case 3:             // MODBUS
                    ushort setAddress = 0;
                    // Function code 16 writes multiple registers; here it writes a single one.
                    ushort fnCode = 16;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref setAddress))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        #region
                        // Used only when GetModbusCmd reports no mapping, giving the same address
                        // as the getter's fallback.
                        setAddress = 875;
                        #endregion
                    }

                    ushort[] setValue = new ushort[6];
                    // The mode is cast to ushort, so -1 would be sent as 0xFFFF; only element 0 of
                    // the buffer is written.
                    setValue[0] = (ushort)mode;

                    // Writes one register starting at setAddress; r from this call is returned
                    // unchanged.
                    r = ModFun.modWriteRegisters(io, ref p, setAddress, 1, setValue);
                    if (r == 0)
                    {
                        r = 0;
                    }
                    break;

                default:
                    r = (short)ERROR.Cmd_protocol_not_supported;
                    break;
            }

            return r;
        }

        #endregion
    }
}
