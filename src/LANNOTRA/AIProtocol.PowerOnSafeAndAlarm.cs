/*
 * Sends configuration commands to analog-input modules and reads some settings back: the
 * digital-output power-on and safe values, high and low alarm limits, and enabling or disabling
 * alarms. Every method branches on io.useProtocol. The DCON branch (also taken for -1) handles
 * only A61 modules: it builds an ASCII command, records it through OffLineIO when the module has a
 * slot or is offline, sends it with IOAPI.doDCONCmd when online, and counts a reply starting with
 * '!' as success. The Modbus ASCII/DSC branch asks ModbusTool.GetModbusCmd for a function code and
 * address, falls back to fixed addresses, and writes through ModFun or a raw frame.
 */
using System;

namespace LANNOTRA
{
    public static partial class AIProtocol
    {
        /// <summary>
        /// Writes the power-on value PO and the safe value SA. On DCON one command carries both
        /// values. On Modbus there are two coil writes, the safe value first and the power-on value
        /// second, and the power-on write is skipped if the safe write fails. Returns a SET_ERROR
        /// code as Int16. The caller's p ends up describing the last command that was built.
        /// </summary>
        public static Int16 SetPower_Safe_AI(CIO io, ref CmdDebug p, UInt16 PO, UInt16 SA)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 cmdRet = 0;
            // These settings land on the caller's CmdDebug. The Modbus branch replaces p with a
            // new object, so there they survive only as values copied into the new instance.
            p.cmdType = (Int16)D2kCmdType.DO_POWERON_SAFE_SLOT;
            p.cmdName = "MF_DO_POWERON_SAFEVALUE";

            switch (io.useProtocol)
            {
                case (short)PROTOCOL.DCON:
                case -1:
                    // The DCON branch acts only on A61 modules. Any other module type reaches the
                    // break below and returns the initial cmdRet of 0 without sending anything.
                    if (io.module.moduleType == (Int16)D2kModuleType.A61)
                    {
                        String respStr = String.Empty;
                        if (io.module.moduleType == (Int16)D2kModuleType.A61)
                        {
                            // Layout is '~', the two-hex-digit address, '5', then PO and SA as two
                            // hex digits each when they are at most 0xFF. Example: netAddress 1,
                            // PO 0x0F, SA 0x03 gives "~0150F03".
                            p.cmd = String.Format("~{0:X2}5{1:X2}{2:X2}", io.netAddress, PO, SA);
                        }
                        // The command is recorded in the offline store when the module sits in a
                        // slot or the device is offline, unless it is a remote8K module. For an
                        // online slotted module this recording happens and the live command is
                        // sent as well.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            // Substring(3) drops '~' and the two address digits, so "~0150F03"
                            // leaves "50F03" to store.
                            string rest = p.cmd.Substring(3);
                            // Convert.ToByte on the first character gives its code, formatted as
                            // two hex digits. For '~' that is 126, stored as "7E". The entry is
                            // keyed "DO_POWER_ON_SAFE_VALUE".
                            respStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, String.Format("{0:X2}", Convert.ToByte(p.cmd[0])), "DO_POWER_ON_SAFE_VALUE", rest);
                            // A negative index after SetCmd means no matching offline entry was
                            // found.
                            if (index < 0)
                                cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                            else
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                        }
                        // When online, the live result replaces whatever the offline step set.
                        // When offline, a remote8K module always reports SET_OFFLINE_NO_CMD, and
                        // any other module keeps the SetCmd result and reply.
                        if (!io.isOffline)
                        {
                            cmdRet = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref respStr, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                        // The reply is checked only on success. A DCON reply must begin with '!';
                        // any other first character turns the result into CMD_DCON_SKIP_ERROR.
                        if (cmdRet == (Int16)SET_ERROR.NO_SET_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = respStr;
                            if (respStr[0] != '!')
                            {
                                cmdRet = (Int16)SET_ERROR.CMD_DCON_SKIP_ERROR;
                            }
                        }

                        return cmdRet;
                    }
                    break;
                case (short)PROTOCOL.ASCII:
                case (short)PROTOCOL.DSC:
                    {
                        // This is the default function code. GetModbusCmd may replace it through
                        // its ref parameter.
                        UInt16 fnCode = (UInt16)ModbF.FORCE_MULTIPLE_COILS;
                        UInt16 iAddr = 0;

                        // A fresh CmdDebug drops what the caller passed in. From here on p records
                        // only the Modbus exchange, and after the second step only the power-on
                        // write.
                        p = new CmdDebug("");
                        p.cmdType = (Int16)D2kCmdType.DO_POWERON_SAFE_SLOT;
                        p.cmdName = "MF_DO_SAFE_VALUE";
                        // A channel of -1 asks for the module-wide entry of this command type. A
                        // false result means the module has no mapping, so the code logs it and
                        // sends a hand-built frame.
                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, (Int16)D2kCmdType.DO_POWERON_SAFE_SLOT, ref fnCode, ref iAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = (UInt16)ModbF.FORCE_MULTIPLE_COILS;
                            // Fallback start address for the safe-value coils: 128 for the listed
                            // IDs and any ID containing "DL30", 96 for all other IDs.
                            if (io.module.ID == "Z2026" || io.module.ID == "2002" || io.module.ID == "7002" || io.module.ID.IndexOf("DL30") >= 0 || io.module.ID == "XV308" || io.module.ID == "XV310")
                                iAddr = 128;
                            else
                                iAddr = 96;
                            // Hex frame fields are: address, function code, start address high and
                            // low bytes, quantity as 00 and doCh, byte count 01, and SA as the one
                            // data byte. Example: netAddress 1, iAddr 128, doCh 8, SA 3 gives "01
                            // <fn> 00 80 00 08 01 03".
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 {4:X2} 01 {5:X2}", io.netAddress, fnCode, iAddr / 0x100, iAddr % 0x100, io.module.doCh, SA);
                            byte[] cmdByte = Protocol.ModbusStrToByte(p.cmd);
                            // The 1024-byte buffer receives the reply. recLen reports how much of
                            // it is used.
                            byte[] recByte = new byte[1024];

                            // A return of 0 from doModbusCmd counts as success and is mapped to
                            // NO_SET_ERROR. On failure the error code is kept, but the response
                            // time and the raw reply are still recorded for debugging.
                            cmdRet = IOAPI.doModbusCmd(io, p, (short)cmdByte.Length, cmdByte, ref recLen, recByte, ref responseTime);
                            if (cmdRet == 0)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                            }

                        }
                        else
                        {
                            // With a mapping, ModFun writes doCh coils starting at the mapped
                            // address, taking their states from the bits of the single byte SA.
                            Int16 chCount = io.module.doCh;
                            byte[] coils = new byte[1] { (byte)SA };
                            cmdRet = ModFun.modWriteCoils(io, ref p, iAddr, chCount, 1, coils);
                        }

                        // The power-on write runs only after the safe-value write succeeds, so a
                        // failure leaves the power-on value untouched.
                        if (cmdRet != (Int16)SET_ERROR.NO_SET_ERROR)
                            return cmdRet;

                        /// MF_DO_POWER_ON
                        p = new CmdDebug("");
                        // fnCode and iAddr still hold the values from the safe-value step when
                        // they are passed by ref into this second lookup.
                        p.cmdType = (Int16)D2kCmdType.DO_POWERON_SAFE_SLOT;
                        p.cmdName = "MF_DO_POWER_ON";
                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, (Int16)D2kCmdType.DO_POWERON_SAFE_SLOT, ref fnCode, ref iAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = (UInt16)ModbF.FORCE_MULTIPLE_COILS;
                            // Fallback start address for the power-on coils: 160 for Z2026 and any
                            // ID containing "DL30", 192 for all other IDs.
                            if (io.module.ID == "Z2026" || io.module.ID.IndexOf("DL30") >= 0)
                                iAddr = 160;
                            else
                                iAddr = 192;
                            // This is the same frame layout as the safe-value write, with PO as
                            // the data byte.
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 {4:X2} 01 {5:X2}", io.netAddress, fnCode, iAddr / 0x100, iAddr % 0x100, io.module.doCh, PO);
                            byte[] cmdByte = Protocol.ModbusStrToByte(p.cmd);
                            byte[] recByte = new byte[1024];

                            cmdRet = IOAPI.doModbusCmd(io, p, (short)cmdByte.Length, cmdByte, ref recLen, recByte, ref responseTime);
                            if (cmdRet == 0)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                            }
                        }
                        else
                        {
                            Int16 chCount = io.module.doCh;
                            byte[] coils = new byte[1] { (byte)PO };
                            cmdRet = ModFun.modWriteCoils(io, ref p, iAddr, chCount, 1, coils);
                        }
                    }
                    break;
                /// Error protocol
                default:
                    // Any protocol not listed here is rejected without any I/O.
                    cmdRet = (Int16)SET_ERROR.SET_BAD_PROTOCOL;
                    break;
            }
            return cmdRet;
        }

        /// <summary>
        /// Reads the power-on and safe values back into PO and SA. The DCON path parses both from a
        /// single reply, or rebuilds that reply from the offline store. The Modbus path does two
        /// coil reads, safe value first, and stops if the first one fails. PO and SA are written
        /// only on success paths, so a failure leaves the caller's values unchanged.
        /// </summary>
        public static Int16 GetPower_Safe_AI(CIO io, ref CmdDebug p, ref UInt16 PO, ref UInt16 SA)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 cmdRet = 0;
            // A read is tagged NOCMD rather than with the set command type.
            p.cmdType = (Int16)D2kCmdType.NOCMD;
            // Protocol values below PROTOCOL.DSC take the DCON route. All other values use Modbus.
            if (io.useProtocol < (Int16)PROTOCOL.DSC)
            {
                String respStr = String.Empty;
                String dconCmd = String.Empty;
                if (io.module.moduleType == (Int16)D2kModuleType.A61)
                {
                    // Builds "~AA4", for example "~014" for address 1. For non-A61 modules dconCmd
                    // stays empty.
                    dconCmd = String.Format("~{0:X2}4", io.netAddress);

                }
                p.cmd = dconCmd;

                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    // Offline or slotted modules first look up the stored "DO_POWER_ON_SAFE_VALUE"
                    // entry. An empty result or a negative index reports SET_OFFLINE_NO_CMD.
                    string cmd = OffLineIO.GetCmd(io.slotLocate, "DO_POWER_ON_SAFE_VALUE", ref index);
                    if (cmd == String.Empty || index < 0)
                        cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                    else
                    {
                        // The two characters just before the last one are parsed as hex and turned
                        // into the reply head character. For an entry saved by this method (for
                        // example "7E50F0321F"), that slice is "21", which is 0x21, so the head is
                        // '!'.
                        string replyHead = Convert.ToChar(Convert.ToByte(cmd.Substring(cmd.Length - 3, 2), 16)).ToString();
                        // Four characters from position 3 are the PO and SA hex pairs. In
                        // "7E50F0321F" they are "0F03", so the rebuilt reply for address 1 is
                        // "!010F03".
                        string rest = cmd.Substring(3, 4);
                        respStr = String.Format("{0}{1:X2}{2}", replyHead, io.netAddress, rest);
                        cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                    }
                }
                // When online the live reply replaces any reply rebuilt from the offline store.
                // When offline, remote8K modules are always refused.
                if (!io.isOffline)
                {
                    cmdRet = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref respStr, ref responseTime);
                }
                else if (io.module.remote8K)
                    cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                if (cmdRet == (Int16)SET_ERROR.NO_SET_ERROR)
                {
                    p.responseTime = responseTime;
                    p.rec = respStr;
                    if (respStr[0] == '!')
                    {
                        // The reply is '!' followed by the two-digit address, then PO and SA. For
                        // "!010F03", PO = 0x0F = 15 and SA = 0x03 = 3.
                        PO = Convert.ToUInt16(respStr.Substring(3, 2), 16);
                        SA = Convert.ToUInt16(respStr.Substring(5, 2), 16);
                        // A good reply refreshes the stored entry for slotted, non-remote8K
                        // modules, so later offline reads return these values. The store is not
                        // refreshed for an offline module without a slot.
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            // This call is made to obtain the entry's index. The string it returns
                            // is replaced on the next line.
                            string cmd = OffLineIO.GetCmd(io.slotLocate, "DO_POWER_ON_SAFE_VALUE", ref index);
                            string rest = respStr.Substring(3);
                            // The stored form wraps the reply after the address: "7E5" + "0F03" +
                            // "21F" gives "7E50F0321F". This is the layout the offline branch
                            // above takes apart.
                            cmd = "7E5" + rest + "21F";

                            OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "DO_POWER_ON_SAFE_VALUE", cmd);
                        }
                        cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                    }
                    else
                        cmdRet = (Int16)SET_ERROR.CMD_DCON_SKIP_ERROR;
                }
            }
            else
            {
                // Modbus read path. It starts a new CmdDebug, so the caller's p ends up describing
                // the last read performed.
                p = new CmdDebug("");
                p.cmdType = (Int16)D2kCmdType.NOCMD;
                p.cmdName = "MF_DO_SAFE_VALUE";
                UInt16 fnCode = (UInt16)ModbF.READ_COIL_STATUS;
                UInt16 iAddr = 0;
                // For IDs containing "XV" the safe-value read is skipped entirely. SA keeps the
                // caller's value, and cmdRet keeps its initial 0 when it reaches the check below.
                if (io.module.ID.IndexOf("XV") < 0)
                {
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, (Int16)D2kCmdType.DO_POWERON_SAFE_SLOT, ref fnCode, ref iAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = (UInt16)ModbF.READ_COIL_STATUS;
                        if (io.module.ID == "Z2026" || io.module.ID == "2002" || io.module.ID == "7002" || io.module.ID.IndexOf("DL30") >= 0 || io.module.ID == "XV308" || io.module.ID == "XV310")
                            iAddr = 128;
                        else
                            iAddr = 96;
                        // A read request carries the address, function code, start address high
                        // and low bytes, and quantity as 00 and doCh. With netAddress 1, iAddr 96
                        // and doCh 4 it is "01 <fn> 00 60 00 04".
                        p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 {4:X2}", io.netAddress, fnCode, iAddr / 0x100, iAddr % 0x100, io.module.doCh);
                        byte[] cmdByte = Protocol.ModbusStrToByte(p.cmd);
                        byte[] recByte = new byte[1024];

                        cmdRet = IOAPI.doModbusCmd(io, p, (short)cmdByte.Length, cmdByte, ref recLen, recByte, ref responseTime);
                        if (cmdRet == 0)
                        {
                            // In a Modbus read-coils reply laid out from the slave address
                            // (address, function code, byte count, data), index 3 is the first
                            // data byte, which holds the coil states as bits.
                            SA = recByte[3];
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                            cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                        }

                    }
                    else
                    {
                        byte[] coils = new byte[1];
                        Int16 chCount = io.module.doCh;
                        // With a mapping, the looked-up function code is passed on, and up to
                        // eight coil states come back packed into coils[0].
                        cmdRet = ModFun.modReadCoils(io, ref p, fnCode, iAddr, chCount, 1, coils);
                        if (cmdRet == 0)
                        {
                            SA = coils[0];
                            cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                        }
                    }
                }

                // If the safe-value read fails, the power-on read is not attempted and PO is left
                // unchanged.
                if (cmdRet != (Int16)SET_ERROR.NO_SET_ERROR)
                    return cmdRet;

                /// MF_DO_POWER_ON
                p = new CmdDebug("");
                p.cmdType = (Int16)D2kCmdType.NOCMD;
                p.cmdName = "MF_DO_POWER_ON";
                // The lookup receives the fnCode and iAddr left over from the safe-value step. On
                // failure they are replaced by the fallback values.
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, (Int16)D2kCmdType.DO_POWERON_SAFE_SLOT, ref fnCode, ref iAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = (UInt16)ModbF.READ_COIL_STATUS;
                    // The fallback address is 160 for Z2026 and any "DL30" ID, and 192 for all
                    // other IDs. This matches the addresses SetPower_Safe_AI writes to.
                    if (io.module.ID == "Z2026" || io.module.ID.IndexOf("DL30") >= 0)
                        iAddr = 160;
                    else
                        iAddr = 192;
                    p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 {4:X2}", io.netAddress, fnCode, iAddr / 0x100, iAddr % 0x100, io.module.doCh);
                    byte[] cmdByte = Protocol.ModbusStrToByte(p.cmd);
                    byte[] recByte = new byte[1024];

                    cmdRet = IOAPI.doModbusCmd(io, p, (short)cmdByte.Length, cmdByte, ref recLen, recByte, ref responseTime);
                    if (cmdRet == 0)
                    {
                        // The first data byte of the reply becomes the power-on value.
                        PO = recByte[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                        cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                    }
                }
                else
                {
                    byte[] coils = new byte[1];
                    Int16 chCount = io.module.doCh;
                    cmdRet = ModFun.modReadCoils(io, ref p, fnCode, iAddr, chCount, 1, coils);
                    if (cmdRet == 0)
                    {
                        PO = coils[0];
                        cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                    }
                }
            }
            return cmdRet;
        }

        /// <summary>
        /// Sets a high or low alarm limit, either module-wide (chIndex -1) or for one channel. On
        /// DCON the limit is sent as a signed fixed-point string whose number of decimals depends
        /// on rangeCode. On Modbus it is written to a register as a whole number. HiLo is used as
        /// an index into Var.HiLoStr, so it must be a valid index there.
        /// </summary>
        public static Int16 SetSimpleAI_AlarmLimit(CIO io, ref CmdDebug p, Int16 chIndex, Int16 rangeCode, Int16 HiLo, float limit)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 cmdRet = 0;
            Int16 decimals = 0;
            String limitStr = String.Empty;

            // The caller's CmdDebug is always replaced, so p reflects only this command.
            p = new CmdDebug("");
            p.cmdType = (Int16)D2kCmdType.CH_SIMPLE_AI_HI_LOW_ALARM_LIMIT;
            if (chIndex == -1)
                p.cmdName = "SIMPLE_AI_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
            else
                p.cmdName = Var.CHStr(chIndex) + "SIMPLE_AI_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";

            // Range code 255 picks the number of decimals from the size of the limit, so the value
            // fits the DCON field of a sign plus six characters.
            if (rangeCode == 255)
            {
                float val;
                if (limit >= 0.0f)
                    val = limit;
                else
                    val = -1.0f * limit;
                // Examples: |limit| = 7.5 gives 4 decimals, 12.5 gives 3, 250 gives 2, 1234.5
                // gives 1, and 15000 gives 0. A magnitude of 20000 or more, or NaN, also leaves
                // decimals at 0, and the DCON branch then rejects it as SET_WRONG_DATA.
                if (val >= 0.0f && val < 10.0)
                    decimals = 4;
                else if (val >= 10.0 && val < 100.0)
                    decimals = 3;
                else if (val >= 100.0 && val < 1000.0)
                    decimals = 2;
                else if (val >= 1000.0 && val < 10000.0)
                    decimals = 1;
                else if (val >= 10000.0 && val < 20000.0)
                    decimals = 0;
            }
            else
            {
                // Fixed ranges use a set number of decimals. Any range code not listed leaves
                // decimals at 0, which the DCON branch rejects. The Modbus branch ignores decimals
                // altogether.
                switch (rangeCode)
                {
                    case (Int16)rIndex._0_10V_:
                        decimals = 3;
                        break;
                    case (Int16)rIndex._0_20mA_: // 0～20mA
                        decimals = 3;
                        break;
                    case (Int16)rIndex._4_20mA_: // 4～20mA
                        decimals = 2;
                        break;
                    case (Int16)rIndex._Pt100α385: // Pt100 α=0.00385
                        decimals = 2;
                        break;
                    case (Int16)rIndex._Pt100α392: // Pt100 α=0.00392
                        decimals = 4;
                        break;
                    case (Int16)rIndex._Pt1000α385: // Pt1000 α=0.00385
                        decimals = 4;
                        break;
                    case (Int16)rIndex._BaloniNi1000: // BALONI NI 1000 
                        decimals = 3;
                        break;
                    case (Int16)rIndex._YSI_400:
                        decimals = 3;
                        break;
                    case (Int16)rIndex._Cu100α385: // Cu100 α=0.00385
                        decimals = 3;
                        break;
                    case (Int16)rIndex._Cu100α392: // Cu100 α=0.00392
                        decimals = 4;
                        break;
                    case (Int16)rIndex._Cu1000a385: // Cu1000 α=0.00385
                        decimals = 4;
                        break;
                    case (Int16)rIndex._test_1mv_:
                        decimals = 2;
                        break;
                    case (Int16)rIndex._test_2_5_v_:
                        decimals = 2;
                        break;
                    case (Int16)rIndex._test_13_3_v_:
                        decimals = 3;
                        break;
                    case (Int16)rIndex._J_Type_:
                        decimals = 2;
                        break;
                    case (Int16)rIndex._K_Type_:
                        decimals = 1;
                        break;
                    case (Int16)rIndex._T_Type_:
                        decimals = 2;
                        break;
                    case (Int16)rIndex._E_Type_:
                        decimals = 1;
                        break;
                    case (Int16)rIndex._R_Type_:
                        decimals = 1;
                        break;
                    case (Int16)rIndex._S_Type_:
                        decimals = 1;
                        break;
                    case (Int16)rIndex._B_Type_:
                        decimals = 1;
                        break;
                    case (Int16)rIndex._N_Type_:
                        decimals = 1;
                        break;
                    case (Int16)rIndex._C_Type_:
                        decimals = 1;
                        break;
                    case (Int16)rIndex._L_Type_:
                        decimals = 1;
                        break;
                    case 24:
                        decimals = 1;
                        break;
                    case 26:
                        decimals = 3;
                        break;
                    // All of these numeric range codes use two decimals.
                    case 32:
                    case 33:
                    case 34:
                    case 35:
                    case 36:
                    case 37:
                    case 38:
                    case 39:
                    case 40:
                    case 41:
                    case 42:
                    case 43:
                    case 44:
                    case 45:
                    case 96:
                    case 97:
                    case 98:
                    case 99:
                    case 100:
                    case 101:
                    case 102:
                    case 103:
                    case 104:
                    case 105:
                    case 106:
                    case 107:
                    case 108:
                    case 112:
                    case 113:
                    case 114:
                    case 115:
                    case 116:
                    case 117:
                    case 118:
                    case 119:
                        decimals = 2;
                        break;
                }
            }
            switch (io.useProtocol)
            {
                case (short)PROTOCOL.DCON:
                case -1:
                    if (io.module.moduleType == (Int16)D2kModuleType.A61)
                    {
                        String cmd = String.Empty;
                        String rec = String.Empty;
                        if (io.module.moduleType == (Int16)D2kModuleType.A61)
                        {
                            // Each format gives a sign plus six characters. For example, 3
                            // decimals and a limit of -12.5 give "-12.500", and 1 decimal and
                            // 1234.56 give "+1234.6". Formatting goes through Var.provider, so the
                            // decimal separator comes from that provider rather than the thread
                            // culture.
                            switch (decimals)
                            {
                                case 1:
                                    if (limit >= 0.0f)
                                        limitStr = String.Format(Var.provider, "+{0:0000.0}", limit);
                                    else
                                        limitStr = String.Format(Var.provider, "-{0:0000.0}", Math.Abs(limit));
                                    break;
                                case 2:
                                    if (limit >= 0.0f)
                                        limitStr = String.Format(Var.provider, "+{0:000.00}", limit);
                                    else
                                        limitStr = String.Format(Var.provider, "-{0:000.00}", Math.Abs(limit));
                                    break;
                                case 3:
                                    if (limit >= 0.0f)
                                        limitStr = String.Format(Var.provider, "+{0:00.000}", limit);
                                    else
                                        limitStr = String.Format(Var.provider, "-{0:00.000}", Math.Abs(limit));
                                    break;
                                case 4:
                                    if (limit >= 0.0f)
                                        limitStr = String.Format(Var.provider, "+{0:0.0000}", limit);
                                    else
                                        limitStr = String.Format(Var.provider, "-{0:0.0000}", Math.Abs(limit));
                                    break;
                                default:
                                    // Returns before p.cmd is set, so p holds only the type and
                                    // name.
                                    return (Int16)SET_ERROR.SET_WRONG_DATA;
                            }
                            // Module-wide commands are "@AALO<limit>" or "@AAHI<limit>".
                            // Per-channel commands add "C<channel>", for example "@01LO-12.500C2"
                            // for address 1 and channel 2.
                            if (chIndex == -1)
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                {
                                    cmd = String.Format("@{0:X2}LO{1}", io.netAddress, limitStr);
                                }
                                else // HiAlarm
                                {
                                    cmd = String.Format("@{0:X2}HI{1}", io.netAddress, limitStr);
                                }
                            }
                            else
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                {
                                    // Masking with 0x0f keeps the low four bits, so channels 0 to
                                    // 15 pass unchanged and channel 17 would be sent as 1. The
                                    // channel number is written in decimal.
                                    cmd = String.Format("@{0:X2}LO{1}C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                }
                                else // HiAlarm
                                {
                                    cmd = String.Format("@{0:X2}HI{1}C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                }
                            }
                        }

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string rest = cmd.Substring(3);
                            string strID = String.Empty;
                            // The offline key names the setting, for example
                            // "SET_HIGH_ALARM_LIMIT" module-wide, or "CH2_LOW_ALARM_LIMIT" for
                            // channel 2. Each limit is stored as its own entry.
                            if (chIndex == -1)
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                    strID = "SET_LOW_ALARM_LIMIT";
                                else
                                    strID = "SET_HIGH_ALARM_LIMIT";
                            }
                            else
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                    strID = string.Format("CH{0}_LOW_ALARM_LIMIT", chIndex);
                                else
                                    strID = string.Format("CH{0}_HIGH_ALARM_LIMIT", chIndex);

                            }
                            // The head is the first character's code in hex. For '@' (0x40) that
                            // is "40". Everything after '@' and the address is stored.
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, String.Format("{0:X2}", Convert.ToByte(cmd[0])), strID, rest);
                            if (index < 0)
                                cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                            else
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                        }
                        // The live send overrides the offline result when online. When offline,
                        // remote8K modules are refused. A reply not starting with '!' becomes
                        // CMD_DCON_SKIP_ERROR.
                        if (!io.isOffline)
                        {
                            cmdRet = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                        if (cmdRet == (Int16)SET_ERROR.NO_SET_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                cmdRet = (Int16)SET_ERROR.CMD_DCON_SKIP_ERROR;
                            }
                        }
                    }
                    break;
                case (short)PROTOCOL.ASCII:
                case (short)PROTOCOL.DSC:
                    {
                        UInt16 iAddr = 0, fnCode = 0;
                        // On a failed lookup, fallback registers are 224 (low) and 225 (high)
                        // module-wide. Per channel they are 232 + channel (low) and 224 + channel
                        // (high), so channel 3 uses 235 for low and 227 for high.
                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, (Int16)D2kCmdType.CH_SIMPLE_AI_HI_LOW_ALARM_LIMIT, ref fnCode, ref iAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            if (chIndex == -1) //單一 channel 
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                {
                                    iAddr = 224;
                                }
                                else
                                {
                                    iAddr = 225;
                                }
                            }
                            else //多 channel
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                {
                                    iAddr = (UInt16)(232 + chIndex);
                                }
                                else
                                {
                                    iAddr = (UInt16)(224 + chIndex);
                                }
                            }
                        }
                        // Casting to short drops the fractional part toward zero, so 12.7 is
                        // written as 12 and -12.7 as -12.
                        cmdRet = ModFun.modWriteInt(io, ref p, iAddr, (short)limit);
                    }
                    break;
                /// Error protocol
                default:
                    cmdRet = (Int16)SET_ERROR.SET_BAD_PROTOCOL;
                    break;
            }
            return cmdRet;
        }

        /// <summary>
        /// Sets an alarm limit on DL301, DL302, DL303 or CL212 modules. Its DCON formatting depends
        /// on the model and the channel rather than on a range code. The Modbus path is the same as
        /// in SetSimpleAI_AlarmLimit. Unlike that method, it writes into the caller's p instead of
        /// replacing it.
        /// </summary>
        public static Int16 SetDL30xAlarmLimit(CIO io, ref CmdDebug p, Int16 chIndex, Int16 HiLo, float limit)
        {
            Int16 recLen = 0, responseTime = 0, cmdRet = 0;
            String limitStr = String.Empty;

            p.cmdType = (Int16)D2kCmdType.CH_SIMPLE_AI_HI_LOW_ALARM_LIMIT;
            p.cmdName = "DL30X_AI_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
            switch (io.useProtocol)
            {
                case (short)PROTOCOL.DCON:
                case -1:
                    if (io.module.moduleType == (Int16)D2kModuleType.A61)
                    {
                        String cmd = String.Empty;
                        String rec = String.Empty;
                        if (io.module.moduleType == (Int16)D2kModuleType.A61)
                        {
                            // On DL303 and CL212, channels 0 and 1 take whole-number limits. On
                            // DL301 and DL302 only channel 0 does. All other channels take two
                            // decimals. A module ID matching none of these leaves cmd empty.
                            if (io.module.ID.IndexOf("DL303") >= 0 || io.module.ID == "CL212")
                            {
                                if (chIndex == 0 || chIndex == 1)
                                {
                                    // The format has no digit placeholder after its point, so the
                                    // limit is rounded to a whole number padded to five digits
                                    // after a literal '+'. The command then adds its own '.'
                                    // before the C field. For example, 150 on channel 0 gives
                                    // "@01HI+00150.C0".
                                    limitStr = String.Format(Var.provider, "+{0:00000.}", limit);
                                    if (HiLo == (Int16)AI_HiLo.HiAlarm)
                                        cmd = string.Format("@{0:X2}HI{1}.C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                    else
                                        cmd = string.Format("@{0:X2}LO{1}.C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                }
                                else
                                {
                                    // Positive values get an explicit '+'. Negative values get the
                                    // '-' that the format supplies itself. So 12.5 gives "+012.50"
                                    // and -12.5 gives "-012.50".
                                    if (limit >= 0)
                                        limitStr = String.Format(Var.provider, "+{0:000.00}", limit);
                                    else
                                        limitStr = String.Format(Var.provider, "{0:000.00}", limit);
                                    if (HiLo == (Int16)AI_HiLo.HiAlarm)
                                        cmd = string.Format("@{0:X2}HI{1}C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                    else
                                        cmd = string.Format("@{0:X2}LO{1}C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                }
                            }
                            else if (io.module.ID.IndexOf("DL301") >= 0 || io.module.ID.IndexOf("DL302") >= 0)
                            {
                                if (chIndex == 0)
                                {
                                    // This is the same whole-number form as on DL303 channels 0
                                    // and 1, applied to DL301 and DL302 channel 0.
                                    limitStr = String.Format(Var.provider, "+{0:00000.}", limit);
                                    if (HiLo == (Int16)AI_HiLo.HiAlarm)
                                        cmd = string.Format("@{0:X2}HI{1}.C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                    else
                                        cmd = string.Format("@{0:X2}LO{1}.C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                }
                                else
                                {
                                    if (limit >= 0)
                                        limitStr = String.Format(Var.provider, "+{0:000.00}", limit);
                                    else
                                        limitStr = String.Format(Var.provider, "{0:000.00}", limit);
                                    if (HiLo == (Int16)AI_HiLo.HiAlarm)
                                        cmd = string.Format("@{0:X2}HI{1}C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                    else
                                        cmd = string.Format("@{0:X2}LO{1}C{2}", io.netAddress, limitStr, chIndex & 0x0f);
                                }
                            }
                        }
                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string rest = cmd.Substring(3);
                            string strID = String.Empty;
                            // The offline keys follow the same scheme as SetSimpleAI_AlarmLimit,
                            // so both methods read and write the same stored entries.
                            if (chIndex == -1)
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                    strID = "SET_LOW_ALARM_LIMIT";
                                else
                                    strID = "SET_HIGH_ALARM_LIMIT";
                            }
                            else
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                    strID = string.Format("CH{0}_LOW_ALARM_LIMIT", chIndex);
                                else
                                    strID = string.Format("CH{0}_HIGH_ALARM_LIMIT", chIndex);

                            }
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, String.Format("{0:X2}", Convert.ToByte(cmd[0])), strID, rest);
                            if (index < 0)
                                cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                            else
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                        }
                        if (!io.isOffline)
                        {
                            cmdRet = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                        if (cmdRet == (Int16)SET_ERROR.NO_SET_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                cmdRet = (Int16)SET_ERROR.CMD_DCON_SKIP_ERROR;
                            }
                        }
                    }
                    break;
                case (short)PROTOCOL.ASCII:
                case (short)PROTOCOL.DSC:
                    {
                        UInt16 iAddr = 0, fnCode = 0;
                        // Fallback registers and the truncation to a whole number match
                        // SetSimpleAI_AlarmLimit.
                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, (Int16)D2kCmdType.CH_SIMPLE_AI_HI_LOW_ALARM_LIMIT, ref fnCode, ref iAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            if (chIndex == -1) //單一 channel 
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                {
                                    iAddr = 224;
                                }
                                else
                                {
                                    iAddr = 225;
                                }
                            }
                            else //多 channel
                            {
                                if (HiLo == (Int16)AI_HiLo.LowAlarm)
                                {
                                    iAddr = (UInt16)(232 + chIndex);
                                }
                                else
                                {
                                    iAddr = (UInt16)(224 + chIndex);
                                }
                            }
                        }
                        cmdRet = ModFun.modWriteInt(io, ref p, iAddr, (short)limit);
                    }
                    break;
                /// Error protocol
                default:
                    cmdRet = (Int16)SET_ERROR.SET_BAD_PROTOCOL;
                    break;
            }
            return cmdRet;
        }

        /// <summary>
        /// Turns off the alarm of one channel: a "DAC" command on DCON, or writing false to the
        /// channel's alarm-enable coil on Modbus.
        /// </summary>
        public static Int16 DisableAI_ChAlarm(CIO io, ref CmdDebug p, Int16 chIndex)
        {
            Int16 recLen = 0, cmdRet = 0, responseTime = 0;

            p.cmdType = (Int16)D2kCmdType.CH_ENABLE_AI_ALARM_MODE;
            p.cmdName = Var.CHStr(chIndex) + "DISABLE_AI_ALARM";

            switch (io.useProtocol)
            {
                case (short)PROTOCOL.DCON:
                case -1:
                    if (io.module.moduleType == (Int16)D2kModuleType.A61)
                    {
                        String cmd = String.Empty;
                        String rec = String.Empty;
                        if (io.module.moduleType == (Int16)D2kModuleType.A61)
                        {
                            // With address 1 and channel 3 this builds "@01DAC3". The channel is
                            // written in decimal without masking.
                            cmd = String.Format("@{0:X2}DAC{1}", io.netAddress, chIndex);
                        }

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string rest = cmd.Substring(3);
                            // The offline key "CH<n>_ALARM_MODE" is the same one
                            // EnableAI_ChAlarmMode writes, so the last enable or disable call is
                            // what the store holds.
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, String.Format("{0:X2}", Convert.ToByte(cmd[0])), "CH" + chIndex.ToString() + "_ALARM_MODE", rest);
                            if (index < 0)
                                cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                            else
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                        }
                        if (!io.isOffline)
                        {
                            cmdRet = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                        if (cmdRet == (Int16)SET_ERROR.NO_SET_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                cmdRet = (Int16)SET_ERROR.CMD_DCON_SKIP_ERROR;
                            }
                        }
                    }
                    break;
                case (short)PROTOCOL.ASCII:
                case (short)PROTOCOL.DSC:
                    {
                        // iAddr is set to 320 + channel before the lookup. After a failed lookup
                        // it is not set again here, so the write uses whatever value the lookup
                        // left in it.
                        UInt16 iAddr = (UInt16)(320 + chIndex);
                        UInt16 fnCode = 0;

                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, (Int16)D2kCmdType.CH_ENABLE_AI_ALARM_MODE, ref fnCode, ref iAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                        }
                        // The lookup's function code is not used. The coil is cleared with a
                        // single-coil write.
                        cmdRet = ModFun.modWriteSingleCoil(io, ref p, iAddr, false);
                    }
                    break;

                /// Error protocol
                default:
                    cmdRet = (Int16)SET_ERROR.SET_BAD_PROTOCOL;
                    break;
            }
            return cmdRet;
        }

        /// <summary>
        /// Enables the alarm of one channel with a mode string. DCON sends
        /// "EA&lt;mode&gt;C&lt;ch&gt;". Modbus first sets the enable coil, then sets or clears a
        /// mode coil depending on whether the mode is "L". There is no default case, so an unlisted
        /// protocol returns 0 without any I/O.
        /// </summary>
        public static Int16 EnableAI_ChAlarmMode(CIO io, ref CmdDebug p, Int16 chIndex, string alarmType)
        {
            Int16 recLen = 0, responseTime = 0, cmdRet = 0;

            p = new CmdDebug("");
            p.cmdType = (Int16)D2kCmdType.CH_ENABLE_AI_ALARM_MODE;
            p.cmdName = Var.CHStr(chIndex) + "ENABLE_AI_ALARM_MODE";

            switch (io.useProtocol)
            {
                case (short)PROTOCOL.DCON:
                case -1:
                    if (io.module.moduleType == (Int16)D2kModuleType.A61)
                    {
                        String cmd = String.Empty;
                        String rec = String.Empty;
                        if (io.module.moduleType == (Int16)D2kModuleType.A61)
                        {
                            // With address 1, mode "L" and channel 2 this builds "@01EALC2".
                            // alarmType is inserted as given.
                            cmd = String.Format("@{0:X2}EA{1}C{2}", io.netAddress, alarmType, chIndex);
                        }

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string rest = cmd.Substring(3);
                            // This uses the same per-channel offline key as DisableAI_ChAlarm.
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, String.Format("{0:X2}", Convert.ToByte(cmd[0])), "CH" + chIndex.ToString() + "_ALARM_MODE", rest);
                            if (index < 0)
                                cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                            else
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                        }
                        if (!io.isOffline)
                        {
                            cmdRet = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                        if (cmdRet == (Int16)SET_ERROR.NO_SET_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                cmdRet = (Int16)SET_ERROR.CMD_DCON_SKIP_ERROR;
                            }
                        }
                    }
                    break;
                case (short)PROTOCOL.ASCII:
                case (short)PROTOCOL.DSC:
                    {
                        UInt16 iAddr = (UInt16)(320 + chIndex);
                        UInt16 fnCode = 0;

                        // p is replaced again, so after this method p describes only the last
                        // Modbus write.
                        p = new CmdDebug("");
                        p.cmdType = (Int16)D2kCmdType.CH_ENABLE_AI_ALARM_MODE;
                        p.cmdName = Var.CHStr(chIndex) + "ENABLE_AI_ALARM";
                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, (Int16)D2kCmdType.CH_ENABLE_AI_ALARM_MODE, ref fnCode, ref iAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            // After a failed lookup the enable coil falls back to 320 + channel.
                            // This is the same coil DisableAI_ChAlarm clears.
                            iAddr = (UInt16)(320 + chIndex);

                        }
                        cmdRet = ModFun.modWriteSingleCoil(io, ref p, iAddr, true);

                        // The mode coil is written only after the enable write succeeds.
                        if (cmdRet != (Int16)SET_ERROR.NO_SET_ERROR)
                            return cmdRet;

                        p = new CmdDebug("");
                        p.cmdType = (Int16)D2kCmdType.CH_ENABLE_AI_ALARM_MODE;
                        p.cmdName = Var.CHStr(chIndex) + "AI_ALARM_MODE";
                        // Both lookups pass the same command type and channel. Only the fresh
                        // CmdDebug's cmdName differs between them.
                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, (Int16)D2kCmdType.CH_ENABLE_AI_ALARM_MODE, ref fnCode, ref iAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            // The fallback mode coil is 336 + channel. For channel 2 that is 338.
                            iAddr = (UInt16)(336 + chIndex);
                        }

                        // Mode "L" sets the mode coil. Every other string, including a different
                        // letter case, clears it.
                        if (alarmType == "L")
                            cmdRet = ModFun.modWriteSingleCoil(io, ref p, iAddr, true);
                        else
                            cmdRet = ModFun.modWriteSingleCoil(io, ref p, iAddr, false);
                    }
                    break;
            }
            return cmdRet;
        }

        public static Int16 EnableSimpleAI_Alarm(CIO io, ref CmdDebug p, String alarmType)
        {
            Int16 recLen = 0, responseTime = 0, cmdRet = 0;

            p.cmdType = (Int16)D2kCmdType.SIMPLE_AI_ENABLE_ALARM_MODE;
            p.cmdName = "ENABLE_AI_ALARM_MODE";

            switch (io.useProtocol)
            {
                case (short)PROTOCOL.DCON:
                case -1:
                    if (io.module.moduleType == (Int16)D2kModuleType.A61)
                    {
                        String cmd = String.Empty;
                        String rec = String.Empty;
                        if (io.module.moduleType == (Int16)D2kModuleType.A61)
                        {
                            // For address 1 and mode "H" this builds "@01EAH".
                            cmd = String.Format("@{0:X2}EA{1}", io.netAddress, alarmType);
                        }

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string rest = cmd.Substring(3);
                            // The module-wide alarm state is stored offline under
                            // "SET_ALARM_STATUS", separate from the per-channel alarm-mode
                            // entries.
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, String.Format("{0:X2}", Convert.ToByte(cmd[0])), "SET_ALARM_STATUS", rest);
                            if (index < 0)
                                cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                            else
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                        }
                        if (!io.isOffline)
                        {
                            cmdRet = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            cmdRet = (Int16)SET_ERROR.SET_OFFLINE_NO_CMD;
                        if (cmdRet == (Int16)SET_ERROR.NO_SET_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                cmdRet = (Int16)SET_ERROR.CMD_DCON_SKIP_ERROR;
                            }
                        }
                    }
                    break;


                case (short)PROTOCOL.ASCII:
                case (short)PROTOCOL.DSC:
                    {
                        UInt16 fnCode = (UInt16)ModbF.FORCE_MULTIPLE_COILS;
                        // 261 is the fallback start coil. GetModbusCmd may replace it, and fnCode,
                        // through its ref parameters.
                        UInt16 iAddr = 261;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, (Int16)D2kCmdType.SIMPLE_AI_ENABLE_ALARM_MODE, ref fnCode, ref iAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The frame's start address 01 05 is 0x0105 = 261, the same as the
                            // preset iAddr. The quantity is 2 coils and the byte count is 1. Data
                            // 0x03 sets both coils; 0x01 sets coil 261 and clears coil 262. The
                            // function code is whatever fnCode holds after the failed lookup.
                            if (alarmType == "L")
                                p.cmd = string.Format("{0:X2} {1:X2} 01 05 00 02 01 03", io.netAddress, fnCode);
                            else
                                p.cmd = string.Format("{0:X2} {1:X2} 01 05 00 02 01 01", io.netAddress, fnCode);

                            byte[] cmdByte = Protocol.ModbusStrToByte(p.cmd);
                            byte[] recByte = new byte[1024];
                            // As in the other raw writes, a return of 0 maps to NO_SET_ERROR, and
                            // the reply is logged into p whether the write succeeded or failed.
                            cmdRet = IOAPI.doModbusCmd(io, p, (short)cmdByte.Length, cmdByte, ref recLen, recByte, ref responseTime);
                            if (cmdRet == 0)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(recByte, recLen);
                            }
                        }
                        else
                        {
                            byte[] coils = new byte[1];
                            // Bit 0 is the first coil and bit 1 the second. "L" turns both on, and
                            // any other mode turns on only the first.
                            if (alarmType == "L")
                                coils[0] = 0x03;
                            else
                                coils[0] = 0x01;

                            // Two coils are written starting at the mapped address, using one data
                            // byte.
                            cmdRet = ModFun.modWriteCoils(io, ref p, iAddr, 0x02, 1, coils);
                            if (cmdRet == 0)
                            {
                                cmdRet = (Int16)SET_ERROR.NO_SET_ERROR;
                            }
                        }
                    }
                    break;
                /// Error protocol
                default:
                    cmdRet = (Int16)SET_ERROR.SET_BAD_PROTOCOL;
                    break;
            }
            return cmdRet;
        }
    }
}
