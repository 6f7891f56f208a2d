/*
 * Reads and writes module settings that are named PIR_ON_DELAY_TIME, PIR_BUZZER_MODE and
 * PIR_SENSITIVITY, and also power-on status, UIO configuration, and DI alarm and short-circuit
 * state. Each method switches on io.useProtocol. The DCON branches send ASCII commands through
 * IOAPI.doDCONCmd, and the Modbus branches do coil or register access through ModFun. On DCON,
 * several setters first store their command in the OffLineIO cache, and several getters first
 * rebuild a reply from that cache, so an offline module still answers. When the module is online,
 * the device reply replaces the cached one, and a successful read writes the fresh value back into
 * the cache. Each Modbus branch asks ModbusTool.GetModbusCmd for a function code and address, and
 * falls back to hard-coded defaults after logging.
 */
using System;
using System.IO.Ports;

namespace LANNOTRA
{
    public static partial class DIOProtocol
    {
        #region PIR - digital input

        /// <summary>
        /// Reads one value into delayTime and leaves it unchanged on any failure. On DCON, the two
        /// hex digits after the address in the reply become the value; on Modbus, one register is
        /// read and cast to short.
        /// </summary>
        public static short GetPIR_ONDelayTime(CIO io, ref CmdDebug p, ref short delayTime)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;

            // p.cmdName is set before GetModbusCmd, which receives p, and it is also the name that
            // gets logged when that lookup fails.
            p.cmdType = TCommandType.TREAD;
            p.cmdName = "PIR_ON_DELAY_TIME";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        // With netAddress 1 this gives "$01LC8C0". X2 pads the address to two
                        // uppercase hex digits, so address 0x1F gives "1F".
                        cmd = string.Format("${0:X2}LC8C0", io.netAddress);   // static PIR command, don't show
                    }
                    else
                    {
                        // Only a trace is written here; cmd stays empty and execution continues
                        // below.
                        TRACE("Error moduleType");
                    }

                    p.cmd = cmd;
                    // The cache branch runs for a module in a slot or for any offline module. Its
                    // result only matters when offline, because the online device call below
                    // replaces both ret and rec.
                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        // Modules flagged remote8K are not read from the cache, so this branch
                        // yields READ_GROUP_FAIL, and that result stands only when the module is
                        // offline.
                        if ((io.module.remote8K == false))
                        {
                            //for remote io
                            int i = -1;
                            string cmdName = "SET_PIR_ON_DELAY";
                            // GetCmd looks up the entry by slot and name and puts its index in i.
                            // An empty string or a negative i means nothing is stored yet.
                            string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                            if (valueStr == string.Empty || i < 0)
                            {
                                ret = TErrorHandle.READ_GROUP_FAIL;
                            }
                            else
                            {
                                // For an entry in the layout written further down, "24LC7C0" plus
                                // the value plus "21F", the pair before the last character is
                                // "21", which parses to byte 0x21, the '!' reply marker. Index 7
                                // is the value just after the seven-character prefix. So
                                // "24LC7C00A21F" at address 1 rebuilds "!010A".
                                string responseHead = Convert.ToChar(Convert.ToByte(valueStr.Substring(valueStr.Length - 3, 2), 16)).ToString();
                                string responseTail = valueStr.Substring(7, 2);
                                rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, responseTail);
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.READ_GROUP_FAIL;
                    }

                    // An online module always queries the device here, overwriting the
                    // cache-derived rec and ret, including a READ_GROUP_FAIL from the cache
                    // branch.
                    if (io.isOffline == false)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    // A success code alone is not enough: the reply must also start with '!'. A
                    // success whose reply starts with anything else becomes FUNCTION_NOT_ACTIVED.
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        // Reply characters 3 and 4, after the marker and the two address digits,
                        // are parsed as hex, so "!010A" gives 10.
                        delayTime = Convert.ToInt16(rec.Substring(3, 2), 16);

                        // Refreshes the cache with the value just read, so that a later offline
                        // read returns it. Only slot modules that are not remote8K are refreshed.
                        if (io.slotLocate >= 0)
                        {
                            if (io.module.remote8K == false)
                            {
                                //for remote io only
                                int i = -1;
                                string cmdName = "SET_PIR_ON_DELAY";
                                // GetCmd is called only for the index it puts in i, which
                                // UpdateCmd uses to find the entry. The string it returns is
                                // overwritten on the next line.
                                string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                                string subStr = rec.Substring(3);
                                // The stored text is a fixed prefix, the reply from index 3 on,
                                // and the fixed suffix "21F". The cache branch above parses this
                                // same layout back into a reply.
                                valueStr = "24LC7C0" + subStr + "21F";
                                string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref i, cmdName, valueStr);
                            }
                        }
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    // These defaults are reassigned after a failed lookup, so the read uses them
                    // whatever the lookup left in its ref arguments.
                    UInt16 fnCode = 03, readAddr = 0x1F1;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        fnCode = 03;
                        readAddr = 0x1F1;
                    }

                    UInt16 value = 0;
                    // The register arrives as UInt16 and is cast to short, so 0x000A gives 10,
                    // while values above 32767 come out negative (0xFFFF gives -1).
                    ret = ModFun.modReadInt(io, ref p, fnCode, readAddr, ref value);

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        delayTime = (short)value;
                    }
                    break;

                default:
                    // Any other protocol returns CMD_NOT_SUPPORT_ERROR without touching delayTime.
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Writes mode. On DCON, slot or offline modules first get the command cached under
        /// SET_PIR_BUZZER_MODE, and an online module then gets it sent; success needs a '!' reply.
        /// On Modbus one coil is written.
        /// </summary>
        public static short SetPIR_BuzzerMode(CIO io, ref CmdDebug p, Int16 mode)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;


            p.cmdType = TCommandType.TWRITE;
            p.cmdName = "PIR_BUZZER_MODE";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        // mode follows the fixed text as at least two hex digits, so address 1 and
                        // mode 1 give "$01LC9C001". Values above 0xFF produce more digits.
                        cmd = string.Format("${0:X2}LC9C0{1:X2}", io.netAddress, mode);   // static PIR command, don't show
                    }
                    else
                    {
                        TRACE("Error moduleType");
                    }

                    p.cmd = cmd;
                    //save parameter to offline DO module
                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        // An offline module gets only this cached write, which is what a later
                        // cached read of the same entry returns.
                        if (io.module.remote8K == false)
                        {
                            int i = -1;
                            // Drops the first character and the address, so "$01LC9C001" becomes
                            // "LC9C001".
                            string valueStr = cmd.Substring(3);
                            // The first command character as two hex digits: '$' gives "24", the
                            // same prefix the getter writes when it refreshes this entry.
                            string headHex = string.Format("{0:X2}", Convert.ToByte(cmd[0]));
                            string cmdName = "SET_PIR_BUZZER_MODE";
                            // SetCmd stores the entry and sets i to its index; a negative i marks
                            // a failed store. Its return value becomes rec, which is what the '!'
                            // check below sees when the module is offline.
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref i, headHex, cmdName, valueStr);
                            if (i < 0)
                            {
                                ret = TErrorHandle.WRITE_GROUP_FAIL;
                            }
                            else
                            {
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.WRITE_GROUP_FAIL;
                    }

                    if (io.isOffline == false)
                    {
                        // When online, the device result replaces the cache result, so a failed
                        // cache store does not fail an online write.
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 writeAddr = 0x112;
                    // fnCode is only passed to the lookup; the single-coil write itself does not
                    // take a function code.
                    UInt16 fnCode = 5;

                    //find new modbus cmd
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref writeAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        // A failed lookup resets only the address.
                        writeAddr = 0x112;
                    }

                    // Zero maps to false; every other mode, negative ones included, maps to true.
                    if (mode == 0)
                        ret = ModFun.modWriteSingleCoil(io, ref p, writeAddr, false);
                    else
                        ret = ModFun.modWriteSingleCoil(io, ref p, writeAddr, true);

                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;

        }

        /// <summary>
        /// Reads the mode into mode using the same cache-then-device DCON flow as
        /// GetPIR_ONDelayTime, on the SET_PIR_BUZZER_MODE entry that SetPIR_BuzzerMode writes. On
        /// Modbus, mode takes the first byte of a one-coil read. mode is unchanged on failure.
        /// </summary>
        public static short GetPIR_BuzzerMode(CIO io, ref CmdDebug p, ref short mode)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;

            p.cmdType = TCommandType.TREAD;
            p.cmdName = "PIR_BUZZER_MODE";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        cmd = string.Format("${0:X2}LCAC0", io.netAddress);   // static PIR command, don't show
                    }
                    else
                    {
                        TRACE("Error moduleType");
                    }

                    p.cmd = cmd;
                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        if (io.module.remote8K == false)
                        {
                            //for remote io
                            int i = -1;
                            string cmdName = "SET_PIR_BUZZER_MODE";
                            // Reads back what SetPIR_BuzzerMode stored, or what an earlier
                            // successful read refreshed.
                            string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                            if (valueStr == string.Empty || i < 0)
                            {
                                ret = TErrorHandle.READ_GROUP_FAIL;
                            }
                            else
                            {
                                // For an entry refreshed below, "24LC9C00121F", the pair "21"
                                // before the last character gives the '!' marker and index 7 gives
                                // "01". At address 2 this rebuilds "!0201".
                                string responseHead = Convert.ToChar(Convert.ToByte(valueStr.Substring(valueStr.Length - 3, 2), 16)).ToString();
                                string responseTail = valueStr.Substring(7, 2);
                                rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, responseTail);
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.READ_GROUP_FAIL;
                    }

                    if (io.isOffline == false)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        // mode takes the two hex digits after the address, so "!0201" gives 1.
                        mode = Convert.ToInt16(rec.Substring(3, 2), 16);

                        if (io.slotLocate >= 0)
                        {
                            if (io.module.remote8K == false)
                            {
                                //for remote io
                                int i = -1;
                                string cmdName = "SET_PIR_BUZZER_MODE";
                                string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                                string subStr = rec.Substring(3);
                                // The stored text keeps the setter's layout: "24" for '$', the
                                // command text after the address, the value just read, and the
                                // suffix "21F".
                                valueStr = "24LC9C0" + subStr + "21F";
                                string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref i, cmdName, valueStr);
                            }
                        }
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 fnCode = 01, readAddr = 0x112;


                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        fnCode = 01;
                        readAddr = 0x112;
                    }

                    //read 1 coil
                    byte[] coilValue = new byte[4];
                    // One coil is read into a four-byte buffer, and mode takes only the first
                    // byte.
                    ret = ModFun.modReadCoils(io, ref p, fnCode, readAddr, 1, 1, coilValue);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        mode = coilValue[0];
                    }
                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;
        }


        /// <summary>
        /// Writes value by the same flow as SetPIR_BuzzerMode, caching under SET_PIR_SENSITIVITY.
        /// On Modbus the short is written to one register through modWriteInt.
        /// </summary>
        public static short Set_PIR_Sensitivity(CIO io, ref CmdDebug p, short value)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;


            p.cmdType = TCommandType.TWRITE;
            p.cmdName = "PIR_SENSITIVITY";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        // Address 1 and value 5 give "$01LCBC005", so the cached body from
                        // Substring(3) is "LCBC005".
                        cmd = string.Format("${0:X2}LCBC0{1:X2}", io.netAddress, value);   // static PIR command, don't show
                    }
                    else
                    {
                        TRACE("Error moduleType");
                    }

                    p.cmd = cmd;
                    //save parameter to offline DO module
                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        if (io.module.remote8K == false)
                        {
                            int i = -1;
                            string valueStr = cmd.Substring(3);
                            string headHex = string.Format("{0:X2}", Convert.ToByte(cmd[0]));
                            string cmdName = "SET_PIR_SENSITIVITY";
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref i, headHex, cmdName, valueStr);
                            if (i < 0)
                            {
                                ret = TErrorHandle.WRITE_GROUP_FAIL;
                            }
                            else
                            {
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.WRITE_GROUP_FAIL;
                    }

                    if (io.isOffline == false)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 writeAddr = 0x1F1;
                    // fnCode only feeds the lookup; modWriteInt takes just the address and the
                    // value.
                    UInt16 fnCode = 0;

                    //find new modbus cmd
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref writeAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        // After a failed lookup only the address is reset, to the same default the
                        // getter reads.
                        writeAddr = 0x1F1;
                    }

                    ret = ModFun.modWriteInt(io, ref p, writeAddr, value);

                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;

        }

        /// <summary>
        /// Reads into value using the cache-then-device DCON flow on the SET_PIR_SENSITIVITY entry
        /// that Set_PIR_Sensitivity writes. On Modbus, one register read is cast to short. value is
        /// unchanged on failure.
        /// </summary>
        public static short Get_PIR_Sensitivity(CIO io, ref CmdDebug p, ref short value)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;

            p.cmdType = TCommandType.TREAD;
            p.cmdName = "PIR_SENSITIVITY";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        cmd = string.Format("${0:X2}LCCC0", io.netAddress);   // static PIR command, don't show
                    }
                    else
                    {
                        TRACE("Error moduleType");
                    }

                    p.cmd = cmd;
                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        if (io.module.remote8K == false)
                        {
                            //for remote io
                            int i = -1;
                            string cmdName = "SET_PIR_SENSITIVITY";
                            string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                            if (valueStr == string.Empty || i < 0)
                            {
                                ret = TErrorHandle.READ_GROUP_FAIL;
                            }
                            else
                            {
                                // This is the same rebuild as in the other PIR getters: the hex
                                // pair before the last character gives the reply marker, and index
                                // 7 gives the stored value.
                                string responseHead = Convert.ToChar(Convert.ToByte(valueStr.Substring(valueStr.Length - 3, 2), 16)).ToString();
                                string responseTail = valueStr.Substring(7, 2);
                                rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, responseTail);
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.READ_GROUP_FAIL;
                    }

                    if (io.isOffline == false)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        value = Convert.ToInt16(rec.Substring(3, 2), 16);

                        if (io.slotLocate >= 0)
                        {
                            if (io.module.remote8K == false)
                            {
                                //for remote io
                                int i = -1;
                                string cmdName = "SET_PIR_SENSITIVITY";
                                string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                                string subStr = rec.Substring(3);
                                // "24LCBC0" is the setter's headHex followed by its command text
                                // without the value, so the refreshed entry has the same shape as
                                // a cached write, carrying the value just read.
                                valueStr = "24LCBC0" + subStr + "21F";
                                string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref i, cmdName, valueStr);
                            }
                        }
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 fnCode = 03, readAddr = 0x1F1;


                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        fnCode = 03;
                        readAddr = 0x1F1;
                    }

                    UInt16 valueInt = 0;
                    ret = ModFun.modReadInt(io, ref p, fnCode, readAddr, ref valueInt);

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        // As with the other register reads, values above 32767 come out negative
                        // after the cast.
                        value = (short)valueInt;
                    }

                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;

        }


        #endregion PIR - digital input

        #region 4-Channel Digital Input/2-Channel Latching Digital Output Module

        /// <summary>
        /// Sends one DCON command for the module's slot and reports success only for a '!' reply.
        /// Non-DCON protocols match no case and return FUNCTION_NOT_CALL. p.cmdType and p.cmdName
        /// are not set here.
        /// </summary>
        public static short DisablePowerOnValue(CIO io, ref CmdDebug p)
        {
            short ret = TErrorHandle.FUNCTION_NOT_CALL;
            short recLen = 0;
            short responseTime = 0;
            string cmd = string.Empty;
            string rec = string.Empty;

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    // Non-DCON module types return before p.cmd is set, so p keeps whatever the
                    // caller passed in.
                    if (io.module.moduleType != (int)TModuleType.TDCON) return TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    // slotLocate is written as a single hex digit, so address 1 and slot 3 give
                    // "~01S35PC", and slot 10 would appear as "A".
                    cmd = string.Format("~{0:X2}S{1:X1}5PC", io.netAddress, io.slotLocate);
                    p.cmd = cmd;
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        if (rec[0] == '!') ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                        else ret = TErrorHandle.FUNCTION_NOT_ACTIVED;
                    }
                    break;

            }

            return ret;

        }

        /// <summary>
        /// Same dispatch as DisablePowerOnValue. On a '!' reply, S gets one digit; any other reply
        /// gives FUNCTION_NOT_ACTIVED and leaves S unchanged.
        /// </summary>
        public static short GetPowerONStatus(CIO io, ref CmdDebug p, ref short S)
        {
            short ret = TErrorHandle.FUNCTION_NOT_CALL;
            short recLen = 0;
            short responseTime = 0;
            string cmd = string.Empty;
            string rec = string.Empty;
            p.cmdType = TCommandType.TREAD;

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    if (io.module.moduleType != (int)TModuleType.TDCON) return TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    cmd = string.Format("~{0:X2}S{1:X1}4PS", io.netAddress, io.slotLocate);
                    p.cmd = cmd;
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        if (rec[0] == '!')
                        {
                            // Index 3 holds a single character parsed as a decimal number, so
                            // "!013" gives 3.
                            S = Convert.ToInt16(rec.Substring(3, 1));
                            ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                        }
                        else ret = TErrorHandle.FUNCTION_NOT_ACTIVED;
                    }
                    break;
            }
            return ret;

        }


        /// <summary>
        /// There is no protocol switch here: only the module type is checked before the DCON
        /// command is sent. Success needs a '&gt;' reply, not the '!' the getters expect.
        /// </summary>
        public static short SetUIOConfig(CIO io, ref CmdDebug p, UInt16 UConfig)
        {
            short ret = TErrorHandle.FUNCTION_NOT_CALL;
            short recLen = 0;
            short responseTime = 0;
            string cmd = string.Empty;
            string rec = string.Empty;
            p.cmdType = TCommandType.TWRITE;
            if (io.module.moduleType != (int)TModuleType.TDCON) return TErrorHandle.CMD_NOT_SUPPORT_ERROR;
            // UConfig is written as four hex digits, so address 1, slot 2 and 0x00F0 give
            // "#01S2U00F0".
            cmd = string.Format("#{0:X2}S{1:X1}U{2:X4}", io.netAddress, io.slotLocate, UConfig);
            p.cmd = cmd;
            ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
            if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
            {
                if (rec[0] == '>') ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                else ret = TErrorHandle.FUNCTION_NOT_ACTIVED;
            }
            return ret;
        }
        /// <summary>
        /// Reads the slot's UIO word and expands it into UBitArr. UConfig and UBitArr change only
        /// on a '!' reply.
        /// </summary>
        public static short GetUIOConfig(CIO io, ref CmdDebug p, ref UInt16 UConfig, Byte[] UBitArr)
        {
            short ret = TErrorHandle.FUNCTION_NOT_CALL;
            short recLen = 0, responseTime = 0;
            string cmd1 = string.Empty;
            string rec = string.Empty;

            p.cmdType = TCommandType.TREAD;

            if (io.module.moduleType != (int)TModuleType.TDCON) return TErrorHandle.CMD_NOT_SUPPORT_ERROR;
            cmd1 = string.Format("${0:X2}S{1:X1}U2", io.netAddress, io.slotLocate);
            p.cmd = cmd1;
            ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd1, ref rec, ref responseTime);

            if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
            {
                // Everything after the address is parsed as hex, so "!0100F0" gives 0x00F0 = 240.
                // Text above FFFF makes Convert throw OverflowException.
                UConfig = Convert.ToUInt16(rec.Substring(3), 16);
                // Requests 16 bits, one for each bit position of the word.
                Protocol.toBinary(UConfig, 16, UBitArr);
                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            }
            else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;
            return ret;
        }

        #endregion

        #region for I-87018R/I-87018ZU modules

        #region alarm mode
        /// <summary>
        /// Reads the per-channel short-circuit alarm setting into val and bitArr, using
        /// io.module.diCh as the bit count. Unlike the getters above, this DCON path queries only
        /// the device and never the cache, even for offline modules.
        /// </summary>
        public static short GetDIChShortCircuitAlarmConig(CIO io, ref CmdDebug p, ref UInt32 val, byte[] bitArr)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;

            p.cmdType = TCommandType.TREAD;
            p.cmdName = "DI_SHORT_CIRCUIT_ALARM_CONFIG";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        cmd = string.Format("@{0:X2}AS", io.netAddress);
                    }
                    else
                    {
                        TRACE("Error moduleType");
                    }
                    p.cmd = cmd;
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        // Two hex digits after the address, so "!0105" gives val 5, which toBinary
                        // then spreads over diCh bits.
                        val = Convert.ToUInt32(rec.Substring(3, 2), 16);
                        Protocol.toBinary(val, io.module.diCh, bitArr);
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 fnCode = 02, readAddr = 0x228;
                    byte[] coilValue = new byte[1];

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                    }

                    // The read fills a one-byte buffer, so val carries at most eight channel bits.
                    ret = ModFun.modReadCoils(io, ref p, fnCode, readAddr, io.module.diCh, 1, coilValue);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        val = coilValue[0];
                        Protocol.toBinary(val, io.module.diCh, bitArr);
                        ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                    }
                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;
        }
        /// <summary>
        /// Writes status as a channel mask. On DCON, slot or offline modules first get the command
        /// cached under DI_CHSHORTALARM, and an online module then gets it sent. On Modbus, its low
        /// byte is written starting at the resolved address, default 0x228.
        /// </summary>
        public static short SetDIChShortCircuitAlarmConig(CIO io, ref CmdDebug p, Int16 status)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;


            p.cmdType = TCommandType.TWRITE;
            p.cmdName = "DI_SHORT_CIRCUIT_ALARM_CONFIG";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        // Address 1 and status 5 give "@01AS05"; SetCmd then receives "40" for '@'
                        // and the body "AS05".
                        cmd = string.Format("@{0:X2}AS{1:X2}", io.netAddress, status);
                    }

                    p.cmd = cmd;
                    //save parameter to offline DO module
                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        if (io.module.remote8K == false)
                        {
                            int i = -1;
                            string valueStr = cmd.Substring(3);
                            string headHex = string.Format("{0:X2}", Convert.ToByte(cmd[0]));
                            string cmdName = "DI_CHSHORTALARM";
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref i, headHex, cmdName, valueStr);
                            if (i < 0)
                            {
                                ret = TErrorHandle.WRITE_GROUP_FAIL;
                            }
                            else
                            {
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.WRITE_GROUP_FAIL;
                    }

                    if (io.isOffline == false)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 writeAddr = 0x228;
                    byte[] coilValue = new byte[1];
                    // The cast keeps only the low byte of status, so 0x105 becomes 0x05.
                    coilValue[0] = (byte)status ;
                    UInt16 fnCode = 0;


                    //find new modbus cmd
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref writeAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        writeAddr = 0x228;
                    }

                    ret = ModFun.modWriteCoils(io, ref p, writeAddr, 3, 1, coilValue);

                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;

        }

        /// <summary>
        /// Reads the per-channel alarm setting into val and bitArr. On DCON it uses the DI_CHALARM
        /// cache entry for slot or offline modules, then the device when online, and refreshes the
        /// cache on success. On Modbus the bits are read into one byte, default address 0x220.
        /// </summary>
        public static short GetDIChAlarmConig(CIO io, ref CmdDebug p, ref UInt32 val, byte[] bitArr)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;

            p.cmdType = TCommandType.TREAD;
            p.cmdName = "DI_CHANNELS_ALARM_CONFIG";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        cmd = string.Format("@{0:X2}AD", io.netAddress);
                    }
                    p.cmd = cmd;
                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        if (io.module.remote8K == false)
                        {
                            //for remote io
                            int i = -1;
                            string cmdName = "DI_CHALARM";
                            string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                            if (valueStr == string.Empty || i < 0)
                            {
                                ret = TErrorHandle.READ_GROUP_FAIL;
                            }
                            else
                            {
                                // Here the value sits at index 4, after the four-character prefix
                                // "40AD" written below. So "40AD0521F" at address 1 rebuilds
                                // "!0105", with the "21" pair again giving the '!' marker.
                                string responseHead = Convert.ToChar(Convert.ToByte(valueStr.Substring(valueStr.Length - 3, 2), 16)).ToString();
                                string responseTail = valueStr.Substring(4, 2);
                                rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, responseTail);
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.READ_GROUP_FAIL;
                    }

                    if (io.isOffline == false)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        val = Convert.ToUInt32(rec.Substring(3, 2), 16);
                        Protocol.toBinary(val, io.module.diCh, bitArr);
                        if (io.slotLocate >= 0)
                        {
                            if (io.module.remote8K == false)
                            {
                                //for remote io only
                                int i = -1;
                                string cmdName = "DI_CHALARM";
                                string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                                string subStr = rec.Substring(3);
                                // The stored text is "40" for '@', "AD", the reply from index 3
                                // on, and "21F". This matches the headHex and body that
                                // SetDIChAlarmConig caches.
                                valueStr = "40AD" + subStr + "21F";
                                string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref i, cmdName, valueStr);
                            }
                        }

                        ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 fnCode = 02, readAddr = 0x220;
                    byte[] coilValue = new byte[1];

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        fnCode = 02;
                        readAddr = 0x220;
                    }

                    ret = ModFun.modReadCoils(io, ref p, fnCode, readAddr, io.module.diCh, 1, coilValue);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        val = coilValue[0];
                        Protocol.toBinary(val, io.module.diCh, bitArr);
                        ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                    }
                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;
        }
        /// <summary>
        /// Works like SetDIChShortCircuitAlarmConig but for the DI_CHALARM entry and the AD
        /// command. The Modbus branch writes the low byte of status starting at the resolved
        /// address, default 0x220.
        /// </summary>
        public static short SetDIChAlarmConig(CIO io, ref CmdDebug p, Int16 status)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;


            p.cmdType = TCommandType.TWRITE;
            p.cmdName = "DI_CHANNELS_ALARM_CONFIG";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        // Address 1 and status 3 give "@01AD03", and SetCmd then receives "40" and
                        // "AD03".
                        cmd = string.Format("@{0:X2}AD{1:X2}", io.netAddress, status);
                    }

                    p.cmd = cmd;
                    //save parameter to offline DO module
                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        if (io.module.remote8K == false)
                        {
                            int i = -1;
                            string valueStr = cmd.Substring(3);
                            string headHex = string.Format("{0:X2}", Convert.ToByte(cmd[0]));
                            string cmdName = "DI_CHALARM";
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref i, headHex, cmdName, valueStr);
                            if (i < 0)
                            {
                                ret = TErrorHandle.WRITE_GROUP_FAIL;
                            }
                            else
                            {
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.WRITE_GROUP_FAIL;
                    }

                    if (io.isOffline == false)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 writeAddr = 0x220;
                    byte[] coilValue = new byte[1];
                    coilValue[0] = (byte)status;
                    UInt16 fnCode = 0;


                    //find new modbus cmd
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref writeAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        writeAddr = 0x220;
                    }

                    ret = ModFun.modWriteCoils(io, ref p, writeAddr, 3, 1, coilValue);

                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;

        }

        /// <summary>
        /// Returns the alarm mode in alarmStatus, plus the short-circuit and DI alarm masks as
        /// values and as bit arrays. On DCON a single reply carries all three. On Modbus up to four
        /// separate coil reads are made, each with a fresh CmdDebug, so the caller's p ends up
        /// holding the last one used.
        /// </summary>
        public static short ReadDIAlarmStatus(CIO io, ref CmdDebug p, ref short alarmStatus, ref UInt32 shortCircuitAlarm, ref UInt32 diAlarm, byte[] shortBitArr, byte[] diBitArr)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;

            p.cmdType = TCommandType.TWRITE;
            p.cmdName = "DI_ALARM_STATUS";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        cmd = string.Format("@{0:X2}DI", io.netAddress);
                    }

                    p.cmd = cmd;

                    if (io.slotLocate >= 0 || io.isOffline)
                    {
                        if (io.module.remote8K == false)
                        {
                            //for remote io
                            int i = -1;
                            // The cached entry holds a mode command rather than a reply, so a
                            // reply is built below from the letters it contains.
                            string cmdName = "SET_ALARM_STATUS";
                            string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                            if (valueStr == string.Empty || i < 0)
                            {
                                ret = TErrorHandle.READ_GROUP_FAIL;
                            }
                            else
                            {
                                string responseHead = Convert.ToChar(Convert.ToByte(valueStr.Substring(valueStr.Length - 3, 2), 16)).ToString();
                                // Index 2 of "40DA21F" is 'D', giving mode 0; "40EAM21F" contains
                                // 'M', giving 1; and "40EAL21F" contains 'L', giving 2. These are
                                // the strings written at the end of this DCON branch, and both
                                // masks in the built reply are zero.
                                if (valueStr.Substring(2, 1) == "D")
                                    rec = "!0100000";
                                else if (valueStr.IndexOf("M") >= 0)
                                    rec = "!0110000";
                                else if (valueStr.IndexOf("L") >= 0)
                                    rec = "!0120000";
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                        }
                        else ret = TErrorHandle.READ_GROUP_FAIL;
                    }

                    if (io.isOffline == false)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS && rec[0] == '!')
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        // Reply layout: index 3 is one decimal digit for the mode, and indexes 4-5
                        // and 6-7 are two hex digits each. So "!0110304" gives mode 1,
                        // short-circuit 0x03 and DI alarm 0x04.
                        alarmStatus = Convert.ToInt16(rec.Substring(3, 1));
                        shortCircuitAlarm = Convert.ToUInt32(rec.Substring(4, 2), 16);
                        diAlarm = Convert.ToUInt32(rec.Substring(6, 2), 16);
                        Protocol.toBinary(shortCircuitAlarm, io.module.diCh, shortBitArr);
                        Protocol.toBinary(diAlarm, io.module.diCh, diBitArr);

                        // Unlike the other getters, this refresh also runs for offline modules, so
                        // an offline read rewrites the entry it has just read from.
                        if (io.slotLocate >= 0 || io.isOffline)
                        {
                            if (io.module.remote8K == false)
                            {
                                //dcon only
                                int i = -1;
                                string cmdName = string.Empty;
                                cmdName = "SET_ALARM_STATUS";
                                string valueStr = OffLineIO.GetCmd(io.slotLocate, cmdName, ref i);
                                // Mode 0 stores the 'D' form, 1 the 'M' form, and any other value
                                // the 'L' form, which are the three shapes the cache branch above
                                // recognises.
                                if (alarmStatus == 0)
                                    valueStr = "40DA21F";
                                else if (alarmStatus == 1)
                                    valueStr = "40EAM21F";
                                else
                                    valueStr = "40EAL21F";
                                string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref i, cmdName, valueStr);
                                ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                            }
                            // Success is set after the cache step whatever UpdateCmd returned; its
                            // result string is not checked.
                            ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                        }
                    }
                    else if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 fnCode = 01, readAddr = 0x105;
                    byte[] coilValue = new byte[1];
                    Int16 data = 0;

                    // Each Modbus step starts a fresh CmdDebug named for that step, so
                    // GetModbusCmd receives the step's own cmdName. The p passed in is replaced.
                    p = new CmdDebug("");
                    p.cmdType = TCommandType.TREAD;
                    p.cmdName = "DI_ALARM_ENABLE_STATUS";
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        fnCode = 01;
                        readAddr = 0x105;
                    }

                    ret = ModFun.modReadCoils(io, ref p, fnCode, readAddr, 1, 1, coilValue);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        p = new CmdDebug("");
                        p.cmdType = TCommandType.TREAD;
                        p.cmdName = "DI_ALARM_MODE";
                        data = coilValue[0];
                        // Coil 0 gives mode 0 without reading the mode coil. Otherwise mode is the
                        // mode coil's byte plus one, so coil 1 gives 2, matching the DCON
                        // numbering.
                        if (data == 0)
                            alarmStatus = 0;
                        else
                        {
                            Int16 modeRet = -1;
                            // This lookup starts from the fnCode and readAddr left by the previous
                            // step, and falls back to address 0x106 when the lookup fails.
                            if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                            {
                                Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                                fnCode = 01;
                                readAddr = 0x106;
                            }
                            modeRet = ModFun.modReadCoils(io, ref p, fnCode, readAddr, 1, 1, coilValue);
                            // A failed mode read becomes the method's result, which also skips
                            // both mask reads below.
                            if (modeRet == TErrorHandle.CALL_FUNCTION_SUCCESS) alarmStatus = (short)(coilValue[0] + 1);
                            else ret = modeRet;
                        }
                    }

                    p = new CmdDebug("");
                    p.cmdType = TCommandType.TREAD;
                    p.cmdName = "DI_SHORT_CIRCUIT_ALARM";
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        fnCode = 01;
                        readAddr = 0x248;
                    }

                    // Each mask read runs only while every earlier read has succeeded, so the
                    // first failure is the one returned, and the later outputs keep their old
                    // values.
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = ModFun.modReadCoils(io, ref p, fnCode, readAddr, 3, 1, coilValue);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        // Only the first byte is kept, so at most eight channel bits reach
                        // shortBitArr.
                        shortCircuitAlarm = coilValue[0];
                        Protocol.toBinary(shortCircuitAlarm, io.module.diCh, shortBitArr);
                    }

                    p = new CmdDebug("");
                    p.cmdType = TCommandType.TREAD;
                    p.cmdName = "DI_ALARM";
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        readAddr = 0x240;
                        fnCode = 01;
                    }

                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS) ret = ModFun.modReadCoils(io, ref p, fnCode, readAddr, 3, 1, coilValue);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        diAlarm = coilValue[0];
                        Protocol.toBinary(diAlarm, io.module.diCh, diBitArr);
                    }
                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;

        }

        #endregion

        /// <summary>
        /// Reads the current short-circuit state into val and bitArr. The DCON path queries only
        /// the device; the Modbus path reads into a one-byte buffer at default address 0xE0.
        /// </summary>
        public static short ReadDIShortCircuit(CIO io, ref CmdDebug p, ref UInt32 val, byte[] bitArr)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;

            p.cmdType = TCommandType.TREAD;
            p.cmdName = "DI_SHORT_CIRCUIT";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        cmd = string.Format("${0:X2}B", io.netAddress);
                    }
                    else
                    {
                        TRACE("Error moduleType");
                    }
                    p.cmd = cmd;
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        if (rec[0] == '!')
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            // Only the single character at index 3 is parsed, as decimal, so
                            // "!015" gives 5, which toBinary spreads over diCh bits.
                            val = Convert.ToUInt32(rec.Substring(3, 1));
                            Protocol.toBinary(val, io.module.diCh, bitArr);
                        }
                        else ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                    }
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 fnCode = 02, readAddr = 0xE0;
                    byte[] coilValue = new byte[1];

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref readAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        fnCode = 02;
                        readAddr = 0xE0;
                    }

                    ret = ModFun.modReadCoils(io, ref p, fnCode, readAddr, 3, 1, coilValue);
                    if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                    {
                        val = coilValue[0];
                        Protocol.toBinary(val, io.module.diCh, bitArr);
                        ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                    }
                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;

        }
        /// <summary>
        /// On DCON the command is sent only when online; an offline module reports success with a
        /// fixed reply. On Modbus a single coil is written true. p.rec and p.responseTime are
        /// filled only after a successful device call.
        /// </summary>
        public static short ClearDIAlarmLatch(CIO io, ref CmdDebug p)
        {
            short ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
            short recLen = 0;

            short responseTime = 0;

            p.cmdType = TCommandType.TCHANGE;
            p.cmdName = "DI_ALARM_LATCH";

            switch (io.useProtocol)
            {
                case TProtocolStatus.TDCON_PROTOCOL:
                case TProtocolStatus.TDCON_MODBUS_PROTOCOL:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == (int)TModuleType.TDCON)
                    {
                        cmd = string.Format("@{0:X2}CA", io.netAddress);
                    }
                    p.cmd = cmd;
                    if (io.isOffline)
                    {
                        ret = TErrorHandle.CALL_FUNCTION_SUCCESS;
                        // When offline, no command is sent and nothing is cached; the method just
                        // returns success.
                        rec = "!01";
                    }
                    else
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                        if (ret == TErrorHandle.CALL_FUNCTION_SUCCESS)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!') ret = TErrorHandle.FUNCTION_NOT_ACTIVED;   // no response
                        }
                    }
                    break;

                case TProtocolStatus.TMODBUS_PROTOCOL:
                case TProtocolStatus.TTCP_MODBUS_PROTOCOL:
                    UInt16 writeAddr = 0x119;
                    UInt16 fnCode = 0;


                    //find new modbus cmd
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref writeAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");   // default setting
                        writeAddr = 0x119;
                    }

                    // The coil is always written true; no path in this method writes false.
                    ret = ModFun.modWriteSingleCoil(io, ref p, writeAddr, true);

                    break;

                default:
                    ret = TErrorHandle.CMD_NOT_SUPPORT_ERROR;
                    break;
            }

            return ret;
        }

        #endregion for I-87018R/I-87018ZU modules
    }
}
