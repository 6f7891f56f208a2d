/*
 * Reads and writes display and sampling settings of analog-input modules: linear mapping status,
 * LED data and mode, temperature unit and AI sample rate. Each method fills the CmdDebug record
 * with the command type, name, sent frame, reply text and response time, and returns a short
 * status. That status is 0 on success, 12 when a DCON reply does not start with '!', 13 for a
 * protocol value a switch-based setter does not handle, and 15 when the offline store has no
 * entry. On the DCON path, modules in a slot or offline (but not remote8K) are mirrored in
 * OffLineIO: setters record the command there, and getters rebuild a reply from the stored command
 * when offline and write the live reply back when online. On Modbus, ModbusTool.GetModbusCmd may
 * supply the function code and register, and when it fails a hand-built frame with defaults is
 * sent instead.
 */
using System;

namespace LANNOTRA
{
    public static partial class AIProtocol
    {
        #region Linear Mode

        /// <summary>
        /// Returns the linear mapping flag in LinearMode. On DCON it is the single hex digit after
        /// '!' and the two address digits; on Modbus it is the first data byte of a coil read.
        /// </summary>
        public static short GetLinearModeStatus(CIO io, ref CmdDebug p, ref short LinearMode)
        {
            short recLen = 0;
            short responseTime = 0;
            short ret = 0;
            // Type 10 marks a read; the setters below use 11.
            p.cmdType = 10;
            p.cmdName = "LINEAR_MODE_ENABLE_STATUS";

            // A useProtocol value below 1 (-1 or 0) selects DCON; every other value, including 2,
            // takes the Modbus branch.
            if (io.useProtocol < 1)
            {
                string cmdString = string.Empty;
                string recString = string.Empty;

                if (io.module.moduleType == MT.DCON)
                {
                    // Only an ID whose first four characters are 7014 gets the '$' form of the
                    // query, and all others get the '@' form; Substring(0, 4) needs an ID of at
                    // least four characters.
                    if (io.module.ID.Substring(0, 4) == "7014") // old 7014 and 7018
                        cmdString = string.Format("${0:X2}A", io.netAddress);
                    else
                        cmdString = string.Format("@{0:X2}A", io.netAddress);
                }
                p.cmd = cmdString;

                // Slot-mounted or offline modules, other than remote8K ones, are mirrored in the
                // OffLineIO store. Here the stored command is turned back into a reply so an
                // offline module can still answer; for an online module the real reply replaces it
                // below.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string cmdb = string.Empty;

                    // This check looks for 7014 anywhere in the ID, not only at its start as the
                    // check above does.
                    if (io.module.ID.IndexOf("7014") >= 0) // old 7014 and 7018
                        cmdb = OffLineIO.GetCmd(io.slotLocate, "7014_LINEAR_MAPPING_STATUS", ref index);
                    else
                        cmdb = OffLineIO.GetCmd(io.slotLocate, "LINEAR_MAPPING_STATUS", ref index);

                    // When the store has no such entry recString stays empty, and for an offline
                    // module no command is sent, so the method returns 15.
                    if (cmdb == string.Empty || index < 0)
                        ret = 15;
                    else
                    {
                        // The stored command carries the hex code of the reply's first character
                        // three places from its end. Example: stored "40A121F" gives the pair
                        // "21", which is '!', and the value digit "1" at position 3, so with
                        // address 1 the rebuilt reply is "!011".
                        string chr = Convert.ToChar(Convert.ToByte(cmdb.Substring(cmdb.Length - 3, 2), 16)).ToString();
                        string storedValue = cmdb.Substring(3, 1);

                        recString = string.Format("{0}{1:X2}{2}", chr, io.netAddress, storedValue);

                        ret = 0;
                    }
                }

                // Online modules are always queried, and this overwrites both the status and the
                // rebuilt reply, so the store only supplies the answer when the module is offline.
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime);
                }

                // Status 0 here means either a successful send or an offline module whose store
                // entry was found; p receives the reply text in both cases.
                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = recString;

                    // A reply not starting with '!' gives status 12 and leaves LinearMode
                    // unchanged.
                    if (recString[0] == '!')
                    {
                        LinearMode = Convert.ToInt16(recString.Substring(3, 1), 16);

                        // Writes the value just read back into the store, so a later offline read
                        // returns it.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string cmdb = string.Empty;
                            string cmdName = string.Empty;

                            if (io.module.ID.IndexOf("7014") >= 0) // old 7014 and 7018
                                cmdName = "7014_LINEAR_MAPPING_STATUS";
                            else
                                cmdName = "LINEAR_MAPPING_STATUS";

                            cmdb = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

                            string replyValue = recString.Substring(3);
                            // Only position 3 and the hex pair three from the end are read back by
                            // the offline rebuild above, so the value must stay at position 3 and
                            // "21" must end up three from the end. Example: reply "!011" stores
                            // "40A121F".
                            cmdb = "40A" + replyValue + "21F";

                            string updateReply = OffLineIO.UpdateCmd(io, io.netAddress,
                                io.slotLocate, ref index, cmdName, cmdb);
                        }

                        ret = 0;
                    }
                    else
                        ret = 12;
                }
            }
            else   // Use Modbus protocol
            {
                // read
                ushort fnCode = 1;
                // The default coil address 264 is 0x0108, which the fallback frame encodes as "01
                // 08"; GetModbusCmd may replace both function code and address.
                ushort devAddr = 264;

                string tmp = string.Empty;
                // When no mapping is found the request is still sent with the defaults, after a
                // log entry.
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref devAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");

                    // The frame holds the slave address, function code, start address 0x0108 and a
                    // count of 1.
                    p.cmd = string.Format("{0:X2} {1:X2} 01 08 00 01", io.netAddress, fnCode);
                    byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

                    byte[] rec = new byte[1024];

                    ret = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                    if (ret == 0)
                    {
                        // In a coil-read response byte 3 follows address, function code and byte
                        // count, so it holds the coil bits; LinearMode receives the whole byte.
                        LinearMode = rec[3];

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        ret = 0;
                    }
                    else
                    {
                        // On failure the raw reply is still recorded for debugging, and the status
                        // from doModbusCmd is returned.
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                    }
                }
                else
                {
                    byte[] dt = new byte[1];
                    // Reads one coil into dt; LinearMode is set only on success.
                    ret = ModFun.modReadCoils(io, ref p, fnCode, devAddr, 1, 1, dt);
                    if (ret == 0)
                    {
                        LinearMode = dt[0];
                    }
                }
            }

            return ret;
        }

        #endregion

        #region LED

        /// <summary>
        /// Writes ledStr to the module's LED display. DCON passes the string unchanged after the
        /// command letter; Modbus turns it into a 16-bit integer with the decimal point removed.
        /// </summary>
        public static short SetLEDData(CIO io, ref CmdDebug p, string ledStr)
        {
            short recLen = 0;
            short responseTime = 0;
            short ret = 0;
            p.cmdType = 11;
            p.cmdName = "LED_DATA";

            // Values -1 and 0 select DCON and values 1 and 3 select Modbus; any other value
            // returns 13 without sending.
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    // For a non-DCON module on this path nothing is sent and the method returns 0.
                    if (io.module.moduleType == MT.DCON)
                    {
                        string cmdString = string.Empty;
                        string recString = string.Empty;

                        if (io.module.moduleType == MT.DCON)
                        {
                            // Only an ID equal to 7011 uses the Z letter, and every other module
                            // uses 9. Example: address 2 and ledStr "12.5" give "$02912.5".
                            if (io.module.ID == "7011")
                                cmdString = string.Format("${0:X2}Z{1}", io.netAddress, ledStr);
                            else
                                cmdString = string.Format("${0:X2}9{1}", io.netAddress, ledStr);
                        }
                        p.cmd = cmdString;

                        // Offline modules get a fixed success reply; unlike the other setters,
                        // this one records nothing in OffLineIO and does not look at slotLocate.
                        if (io.isOffline)
                        {
                            recString = "!01";
                            ret = 0;
                        }
                        else
                            ret = IOAPI.doDCONCmd(io, p, ref recLen, cmdString, ref recString, ref responseTime);

                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = recString;

                            if (recString[0] == '!')
                            {
                                ret = 0;
                            }
                            else
                                ret = 12;
                        }
                    }

                    break;
                case 1:
                case 3:
                {
                    ushort fnCode = 6;
                    ushort devAddr = 495;
                    string tmp = string.Empty;
                    // Only the first two parts are joined, so "12.34" becomes "1234" and "1.2.3"
                    // becomes "12".
                    string[] parts = ledStr.Split('.');
                    if (parts.Length > 1)
                        ledStr = parts[0] + parts[1];
                    // The text is parsed as a float with Var.provider and then truncated to
                    // ushort, so "1234" gives 1234.
                    ushort val = (ushort)Convert.ToSingle(ledStr, Var.provider);

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref devAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");

                        // The fallback writes register 0x01EF (495) with the value split into high
                        // and low bytes; 1234 gives 04 and D2.
                        p.cmd = string.Format("{0:X2} {1:X2} 01 EF {2:X2} {3:X2}", io.netAddress, fnCode, val / 256, val % 256);
                        byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

                        byte[] rec = new byte[1024];
                       
                        ret = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(rec, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        }
                    }
                    else
                    {
                        // With a mapping found, the value is written as one register at the mapped
                        // address; the cast to short keeps the same 16 bits.
                        ret = ModFun.modWriteInt(io, ref p, devAddr, (short)val);
                    }
                }
                    break;
                default:
                    ret = 13;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sets the LED display mode. DCON sends ledMode after "$AA8" and ignores ledFormat; Modbus
        /// uses ledFormat only in the 0x46 frame.
        /// </summary>
        public static short SetLEDMode(CIO io, ref CmdDebug p, short ledMode, short ledFormat)
        {
            short recLen = 0;
            short responseTime = 0;
            short ret = 0;
            string cmdString = string.Empty;
            string recString = string.Empty;
            p.cmdType = 11;
            p.cmdName = "LED_MODE";

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    if (io.module.moduleType == MT.DCON)
                    {
                        if (io.module.moduleType == MT.DCON)
                        {
                            // {1:X1} prints the mode in hex with at least one digit, so mode 3 at
                            // address 1 gives "$0183".
                            cmdString = string.Format("${0:X2}8{1:X1}", io.netAddress, ledMode);
                        }
                        p.cmd = cmdString;

                        // Records the setting in the offline store under SET_LED_MODE, passing the
                        // hex of the lead character ('$' gives "24") and everything after the
                        // address ("83" in the example). For an offline module the store's answer
                        // becomes the reply; an index below 0 gives 15.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string cmdParam = cmdString.Substring(3);
                            recString = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                                string.Format("{0:X2}", Convert.ToByte(cmdString[0])), "SET_LED_MODE", cmdParam);

                            if (index < 0)
                                ret = 15;
                            else
                                ret = 0;
                        }

                        // An online module is still sent the command after the store update, and
                        // its status replaces the store's.
                        if (!io.isOffline)
                        {
                            ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime);
                        }

                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = recString;

                            if (recString[0] == '!')
                            {
                                ret = 0;
                            }
                            else
                                ret = 12;
                        }
                    }

                    break;
                case 1:
                case 3:
                {
                    ushort fnCode = 6;
                    ushort devAddr = 494;
                    string tmp = string.Empty;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref devAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        // 7033 modules get the custom function 0x46 with the byte 32 and both the
                        // mode and format bytes. Other modules get function 6 writing register
                        // 0x01EE (494), with the mode as the low byte.
                        if (io.module.ID.IndexOf("7033") >= 0)
                        {
                            fnCode = 0x46;
                            p.cmd = string.Format("{0:X2} {1:X2} 32 {2:X2} {3:X2}", io.netAddress, fnCode, ledMode, ledFormat);
                        }
                        else
                        {
                            fnCode = 6;
                            p.cmd = string.Format("{0:X2} {1:X2} 01 EE 00 {2:X2}", io.netAddress, fnCode, ledMode);
                        }
                        
                        byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

                        byte[] rec = new byte[1024];

                        ret = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(rec, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        }
                    }
                    else
                    {
                        // A mapping that returns function 0x46 gets the same 7033-style frame as
                        // the fallback; any other mapping writes ledMode to the mapped register.
                        if (fnCode == 0x46)
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 32 {2:X2} {3:X2}", io.netAddress, fnCode, ledMode, ledFormat);

                            byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

                            byte[] rec = new byte[1024];

                            ret = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                            if (ret == 0)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(rec, recLen);
                                ret = 0;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(rec, recLen);
                            }
                        }
                        else
                            ret = ModFun.modWriteInt(io, ref p, devAddr, ledMode);
                    }
                }
                    break;
                default:
                    ret = 13;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Reads the LED mode, and for 7033-style Modbus replies also the format. ledFormat is left
        /// unchanged on the DCON path and for other Modbus modules.
        /// </summary>
        public static short GetLEDMode(CIO io, ref CmdDebug p, ref short ledMode, ref short ledFormat)
        {
            short recLen = 0;
            short responseTime = 0;
            short ret = 0;
            p.cmdType = 10;     // get value
            p.cmdName = "LED_MODE";

            if (io.useProtocol < 1)
            {
                string cmdString = string.Empty;
                string recString = string.Empty;

                if (io.module.moduleType == MT.DCON)
                {
                    cmdString = string.Format("${0:X2}8", io.netAddress);
                }
                p.cmd = cmdString;

                 // Same offline rebuild as the linear-mode read, using the SET_LED_MODE entry and
                 // its one value digit at position 3.
                 if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string cmdb = OffLineIO.GetCmd(io.slotLocate, "SET_LED_MODE", ref index);

                    if (cmdb == string.Empty || index < 0)
                        ret = 15;
                    else
                    {
                        string chr = Convert.ToChar(Convert.ToByte(cmdb.Substring(cmdb.Length - 3, 2), 16)).ToString();
                        string storedValue = string.Empty;

                        storedValue = cmdb.Substring(3, 1);
                        recString = string.Format("{0}{1:X2}{2}", chr, io.netAddress, storedValue);

                        ret = 0;    // not query from modules, but from offline models
                    }
                }

                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime);
                }

                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = recString;

                    if (recString[0] == '!')
                    {
                        // Only one hex digit is read, so the mode comes back in the range 0 to 15.
                        ledMode = Convert.ToInt16(recString.Substring(3, 1), 16);

                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string cmdb = OffLineIO.GetCmd(io.slotLocate, "SET_LED_MODE", ref index);

                            string replyValue = recString.Substring(3);
                            // update cmd
                            cmdb = "248" + replyValue + "21F";

                            string updateReply = OffLineIO.UpdateCmd(io, io.netAddress,
                                io.slotLocate, ref index, "SET_LED_MODE", cmdb);
                        }

                        ret = 0;
                    }
                    else
                        ret = 12;
                }

            }
            else   // Use Modbus protocol
            {
                ushort fnCode = 3;
                ushort devAddr = 494;

                string tmp = string.Empty;
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref devAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // 7033 modules are asked with function 0x46 and the byte 31, and answer mode
                    // and format in bytes 3 and 4. Other modules read holding register 0x01EE with
                    // function 3.
                    if (io.module.ID.IndexOf("7033") >= 0)
                    {
                        fnCode = 0x46;
                        p.cmd = string.Format("{0:X2} {1:X2} 31", io.netAddress, fnCode);
                    }
                    else
                    {
                        fnCode = 0x03;
                        p.cmd = string.Format("{0:X2} {1:X2} 01 EE 00 01", io.netAddress, fnCode);
                    }

                    byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

                    byte[] rec = new byte[1024];
                    
                    ret = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                    if (ret == 0)
                    {
                        // In a function 3 response bytes 0 to 2 are address, function and byte
                        // count, so index 4 is the register's low byte; the high byte at index 3
                        // is not used.
                        if (io.module.ID.IndexOf("7033") >= 0)
                        {
                            ledMode = rec[3];
                            ledFormat = rec[4];
                        }
                        else
                            ledMode = rec[4];

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        ret = 0;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                    }
                }
                else
                {
                    if (fnCode == 0x46)
                    {
                        p.cmd = string.Format("{0:X2} {1:X2} 31", io.netAddress, fnCode);

                        byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

                        byte[] rec = new byte[1024];

                        ret = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                        if (ret == 0)
                        {
                            ledMode = rec[3];
                            ledFormat = rec[4];

                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(rec, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        }
                    }
                    else
                    {
                        // With a mapping, the whole 16-bit register value is cast to the mode.
                        ushort tmpData = 0;
                        ret = ModFun.modReadInt(io, ref p, fnCode, devAddr, ref tmpData);
                        if (ret == 0)
                        {
                            ledMode = (short)tmpData;
                            ret = 0;
                        }
                    }
                }
            }

            return ret;
        }

        #endregion

        #region Temperature Format

        /// <summary>
        /// Sets the temperature unit from CF. DCON appends CF unchanged to "~AAD". Modbus turns a
        /// coil on only when CF is exactly "F", so any other string, lowercase "f" included, turns
        /// it off.
        /// </summary>
        public static short SetDisplayFormat(CIO io, ref CmdDebug p, string CF)
        {
            short recLen = 0;
            short responseTime = 0;
            short ret = 0;
            p.cmdType = 11;
            p.cmdName = "TEMPERATURE_DISPLAY_FORMAT";

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    if (io.module.moduleType == MT.DCON)
                    {
                        string cmdString = string.Empty;
                        string recString = string.Empty;

                        if (io.module.moduleType == MT.DCON)
                        {
                            cmdString = string.Format("~{0:X2}D{1}", io.netAddress, CF);
                        }
                        p.cmd = cmdString;

                        // Mirrors the setting under TEMPERATURE_FORMAT, with "7E", the hex of '~',
                        // as the lead characters.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string cmdParam = cmdString.Substring(3);
                            recString = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                                string.Format("{0:X2}", Convert.ToByte(cmdString[0])), "TEMPERATURE_FORMAT", cmdParam);

                            if (index < 0)
                                ret = 15;
                            else
                                ret = 0;
                        }

                        if (!io.isOffline)
                        {
                            ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime);
                        }

                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = recString;

                            if (recString[0] == '!')
                            {
                                ret = 0;
                            }
                            else
                                ret = 12;
                        }
                    }

                    break;
                case 1:
                case 3:
                {
                    ushort fnCode = 5;
                    byte[] dt = new byte[1];
                    ushort devAddr = 266;
                    string tmp = string.Empty;
                    // There is no hand-built fallback here: after the log entry, the coil write
                    // still goes to devAddr, which is 266 (0x010A) unless GetModbusCmd changed it.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref devAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    }

                    if (CF == "F")
                        ret = ModFun.modWriteSingleCoil(io, ref p, devAddr, true);
                    else
                        ret = ModFun.modWriteSingleCoil(io, ref p, devAddr, false);

                    if (ret == 0)
                    {
                        ret = 0;
                    }
                    break;
                }
                default:
                    ret = 13;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Returns the unit as a number: the reply digit on DCON and the coil byte on Modbus. The
        /// offline store maps C to 0 and every other letter to 1, and the setter turns the coil on
        /// for F.
        /// </summary>
        public static short GetDisplayFormat(CIO io, ref CmdDebug p, ref short CF)
        {
            short recLen = 0;
            short responseTime = 0;
            short ret = 0;
            p.cmdType = 10;     // get value
            p.cmdName = "TEMPERATURE_DISPLAY_FORMAT";

            if (io.useProtocol < 1)
            {
                string cmdString = string.Empty;
                string recString = string.Empty;

                if (io.module.moduleType == MT.DCON)
                {
                    cmdString = string.Format("~{0:X2}D", io.netAddress);
                }
                p.cmd = cmdString;

                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string cmdb = OffLineIO.GetCmd(io.slotLocate, "TEMPERATURE_FORMAT", ref index);

                    if (cmdb == string.Empty || index < 0)
                        ret = 15;
                    else
                    {
                        string chr = Convert.ToChar(Convert.ToByte(cmdb.Substring(cmdb.Length - 3, 2), 16)).ToString();
                        string storedValue = string.Empty;

                        // The store holds a letter while a module reply holds a digit, so C maps
                        // to 0 and any other letter to 1.
                        if (cmdb.Substring(3, 1) == "C")
                            storedValue = "0";
                        else
                            storedValue = "1";
                        recString = string.Format("{0}{1:X2}{2}", chr, io.netAddress, storedValue);

                        ret = 0;    // not query from modules, but from offline models
                    }
                }

                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime);
                }

                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = recString;

                    if (recString[0] == '!')
                    {
                        CF = Convert.ToInt16(recString.Substring(3, 1), 16);

                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string cmdb = OffLineIO.GetCmd(io.slotLocate, "TEMPERATURE_FORMAT", ref index);

                            // Converted back to a letter: exactly "0" stores C, and anything else,
                            // longer replies included, stores F.
                            string replyValue = recString.Substring(3);
                            if (replyValue == "0")
                                cmdb = "7EDC21F";
                            else
                                cmdb = "7EDF21F";

                            string updateReply = OffLineIO.UpdateCmd(io, io.netAddress,
                                io.slotLocate, ref index, "TEMPERATURE_FORMAT", cmdb);
                        }

                        ret = 0;
                    }
                    else
                        ret = 12;
                }
            }
            else   // Use Modbus protocol
            {
                ushort fnCode = 1;
                byte[] dt = new byte[1];
                ushort devAddr = 266;
                string tmp = string.Empty;
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref devAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");

                    // The fallback reads one coil at 0x010A (266), the same default address the
                    // setter writes.
                    p.cmd = string.Format("{0:X2} {1:X2} 01 0A 00 01", io.netAddress, fnCode);
                    byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

                    byte[] rec = new byte[1024];

                    ret = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                    if (ret == 0)
                    {
                        // Byte 3 is the coil byte after address, function and byte count.
                        CF = rec[3];

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        ret = 0;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                    }
                }
                else
                {
                    ret = ModFun.modReadCoils(io, ref p, fnCode, devAddr, 1, 1, dt);
                    if (ret == 0)
                        CF = dt[0];
                }
            }

            return ret;
        }

        #endregion

        #region Sampling Rate (7018 only)

        // hz == 0 : 10Hz
        // hz == 1 : 60 Hz
        public static short GetSampleConfig_AI(CIO io, ref CmdDebug p, ref byte hz)
        {
            // Unlike the methods above, this one checks neither useProtocol nor moduleType and
            // always sends the DCON query.
            short recLen = 0;
            short responseTime = 0;
            short ret = 0;
            string cmdString = string.Empty;
            string recString = string.Empty;
            p.cmdType = 10;
            p.cmdName = "AI_SAMPLE_RATE";

            cmdString = string.Format("~{0:X2}D", io.netAddress);
            p.cmd = cmdString;

            if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
            {
                int index = -1;
                string cmdb = OffLineIO.GetCmd(io.slotLocate, "MODULE_SAMPLERATE", ref index);

                if (cmdb == string.Empty || index < 0)
                    ret = 15;
                else
                {
                    string chr = Convert.ToChar(Convert.ToByte(cmdb.Substring(cmdb.Length - 3, 2), 16)).ToString();
                    // The sample-rate value is two hex digits, so two characters are taken from
                    // position 3 instead of one.
                    string storedValue = cmdb.Substring(3, 2);

                    recString = string.Format("{0}{1:X2}{2}", chr, io.netAddress, storedValue);

                    ret = 0;    // not query from modules, but from offline models
                }
            }

            if (!io.isOffline)
            {
                ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime);
            }

            if (ret == 0)
            {
                p.responseTime = responseTime;
                p.rec = recString;

                if (recString.Substring(0, 1) == "!")
                {
                    // Only the value 0x10 maps to hz 1, and any other value gives 0. Example:
                    // reply "!0110" gives hz 1.
                    if (Convert.ToByte(recString.Substring(3, 2), 16) == 0x10)
                        hz = 0x01;
                    else
                        hz = 0x00;

                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        string cmdb = OffLineIO.GetCmd(io.slotLocate, "MODULE_SAMPLERATE", ref index);

                        string replyValue = recString.Substring(3);
                        // update cmd
                        cmdb = "7ED" + replyValue + "21F";

                        string updateReply = OffLineIO.UpdateCmd(io, io.netAddress,
                            io.slotLocate, ref index, "MODULE_SAMPLERATE", cmdb);
                    }

                    // Returns here directly, so the result of UpdateCmd plays no part in the
                    // status.
                    return 0;
                }
                else
                    return 12;

            }
            else
                return ret;
        }

        /// <summary>
        /// Any hz other than 1 is sent as 00. Example: address 1 and hz 1 give "~01D10".
        /// </summary>
        public static short SetSampleConfig_AI(CIO io, ref CmdDebug p, byte hz)
        {
            short recLen = 0;
            short responseTime = 0;
            short ret = 0;
            string cmdString = string.Empty;
            string recString = string.Empty;
            p.cmdType = 11;
            p.cmdName = "AI_SAMPLE_RATE";

            if (io.module.moduleType == MT.DCON)
            {
                if (hz == 0x01)     // 60 Hz
                    cmdString = string.Format("~{0:X2}D{1:X2}", io.netAddress, 0x10);
                else
                    cmdString = string.Format("~{0:X2}D{1:X2}", io.netAddress, 0x00);
            }
            p.cmd = cmdString;

            if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
            {
                int index = -1;
                // Mirrors the new value under MODULE_SAMPLERATE ("D10" in the example), the same
                // key GetSampleConfig_AI reads.
                string cmdParam = cmdString.Substring(3);
                recString = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                    string.Format("{0:X2}", Convert.ToByte(cmdString[0])), "MODULE_SAMPLERATE", cmdParam);

                if (index < 0)
                    ret = 15;
                else
                    ret = 0;
            }

            // Online modules are sent the command even when the store step gave 15, and only the
            // send's status is then checked.
            if (!io.isOffline)
            {
                ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime);
            }

            if (ret == 0)
            {
                p.responseTime = responseTime;
                p.rec = recString;

                if (recString.Substring(0, 1) == "!")
                {
                    return 0;
                }
                else
                    return 12;
            }
            else
                return ret;
        }

        #endregion
    }
}
