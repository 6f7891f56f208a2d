/*
 * Reads and writes digital-I/O and PWM settings for a module over either a DCON text protocol or
 * Modbus RTU/TCP, and io.useProtocol picks the path. Each method first sets p.cmdName and
 * p.cmdType, because p is then passed to ModbusTool.GetModbusCmd, which looks up a function code
 * and register, and to the transport calls that fill p.cmd, p.rec and p.responseTime. When that
 * lookup fails, some methods only log, while others build a raw Modbus frame with fixed register
 * addresses. On the DCON side the PWM methods keep OffLineIO's per-slot command cache in step so
 * an offline module can still answer, and several methods copy results into io.module.dioConfig.
 */
using System;
namespace LANNOTRA {
    public static partial class DIOProtocol {
        /// <summary>
        /// Reads one dimming-range register for DI channel 1 or 2 on the falling (edge 0) or rising
        /// (any other edge) side. On DCON nothing is sent: the result is Err.UN_EXIST_CMD when
        /// moduleType is -1 and Err.OK otherwise. Protocol values outside the two switch pairs also
        /// return Err.OK untouched.
        /// </summary>
        public static short Get_DI_Dimming_Range(CIO io, ref CmdDebug p, short dimCh, short edge, ref short range) {
            short err = Err.OK;
            // The name chosen here is the key the Modbus lookup uses. A dimCh other than 1 or 2
            // leaves p.cmdName as the caller last set it, so the lookup runs with that older name.
            if (dimCh == 1) {
                if (edge == 0) {
                    p.cmdName = "DI1_FALLING_DIMMING_RANGE";
                } else {
                    p.cmdName = "DI1_RISING_DIMMING_RANGE";
                }
            } else if (dimCh == 2) {
                if (edge == 0) {
                    p.cmdName = "DI2_FALLING_DIMMING_RANGE";
                } else {
                    p.cmdName = "DI2_RISING_DIMMING_RANGE";
                }
            }
            p.cmdType = 10;
            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    if (io.module.moduleType == -1)
                        err = Err.UN_EXIST_CMD;
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    // Channel -1 asks for the module-wide entry. If the command has no entry, only
                    // the log records it, err stays Err.OK and range is left unchanged.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    } else {
                        ushort  rangeVal = 0;
                        // Function code 3 is passed directly here rather than the fnCode from the
                        // lookup.
                        err = ModFun.modReadInt(io, ref p, 3, regAddr, ref rangeVal);
                        // range is assigned whatever err is. The ushort is cast to short, so under
                        // the default unchecked conversion a register value of 0xFFFF comes back
                        // as -1.
                        range = (short)rangeVal;
                    }
                    break;
            }//switch

            return err;
        }

        /// <summary>
        /// Writes the toggle off-time as one register through modWriteInt. Its protocol handling is
        /// the same as Get_DI_Dimming_Range: DCON sends nothing, and an unsupported Modbus command
        /// is only logged while Err.OK is returned.
        /// </summary>
        public static short Set_DI_Toggle_offtime_turnoff(CIO io, ref CmdDebug p, short offtime) {
            short err = Err.OK;
            p.cmdName = "DI_TOGGLE_OFFTIME_TURNOFF";
            p.cmdType = 11;
            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    if (io.module.moduleType == -1)
                        err = Err.UN_EXIST_CMD;
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    } else {
                        err = ModFun.modWriteInt(io, ref p, regAddr, offtime);
                    }
                    break;
            }//switch

            return err;
        }
        /// <summary>
        /// Reads the same toggle off-time register that the setter writes, with function code 3.
        /// The value is cast from ushort to short and stored in offtime even when the read fails.
        /// </summary>
        public static short Get_DI_Toggle_offtime_turnoff(CIO io, ref CmdDebug p, ref short offtime) {
            short err = Err.OK;
            p.cmdName = "DI_TOGGLE_OFFTIME_TURNOFF";
            p.cmdType = 10;
            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    if (io.module.moduleType == -1)
                        err = Err.UN_EXIST_CMD;
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    } else {
                        ushort offtimeVal = 0;
                        err = ModFun.modReadInt(io, ref p, 3, regAddr, ref offtimeVal);
                        offtime = (short)offtimeVal;
                    }
                    break;
            }//switch

            return err;
        }
        /// <summary>
        /// Writes the minimum dimming voltage as one register. No conversion is done, so voltage
        /// goes to the device in whatever units the caller uses.
        /// </summary>
        public static short Set_Dimming_MiniVoltage(CIO io, ref CmdDebug p, short voltage) {
            short err = Err.OK;
            p.cmdName = "MINI_VOLTAGE";
            p.cmdType = 11;
            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    if (io.module.moduleType == -1)
                        err = Err.UN_EXIST_CMD;
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    } else {
                        err = ModFun.modWriteInt(io, ref p, regAddr, voltage);
                    }
                    break;
            }//switch

            return err;
        }

        /// <summary>
        /// Reads the minimum-voltage register with function code 3. As in the other getters here, a
        /// DCON module sends nothing and voltage keeps its incoming value.
        /// </summary>
        public static short Get_Dimming_MiniVoltage(CIO io, ref CmdDebug p, ref short voltage) {
            short err = Err.OK;
            p.cmdName = "MINI_VOLTAGE";
            p.cmdType = 10;
            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    if (io.module.moduleType == -1)
                        err = Err.UN_EXIST_CMD;
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    } else {
                        ushort voltageVal = 0;
                        err = ModFun.modReadInt(io, ref p, 3, regAddr, ref voltageVal);
                        voltage = (short)voltageVal;
                    }
                    break;
            }//switch
            
            return err;
        }


        /// <summary>
        /// Get DI Reverse(DIFlag is a bit-wised value for DI CH.0~5)
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="DIFlag"></param>
        /// <returns></returns>
        public static short GetDIReverseFlag(CIO io, ref CmdDebug p, ref short DIFlag) {
            short err = Err.OK;//Get DCON/MODBUS error code
            short responseTime = 0;//Get responseTime
            short recLen = 0;

            p.cmdType = 10;
            p.cmdName = "DI_REVERSE";

            // This test depends on the enum order: every DCON-style protocol value sorts below
            // MODBUS_RTU, and every other value is handled as Modbus.
            if (io.useProtocol < Protocol_Idx.MODBUS_RTU) {
                // GetDIOConfig reads the whole DIO configuration into io.module.dioConfig, and the
                // flag byte is then taken from that cache. The cache is read even when err is not
                // OK, so callers must check err before trusting DIFlag.
                err = GetDIOConfig(io, ref p, ref recLen);
                DIFlag = io.module.dioConfig[Var.dioChIndex_DI_Reverse];
            } else {
                ushort fnCode = 0;
                ushort regAddr = 0;
                // When the lookup has no entry, the command is logged but still sent, as a frame
                // built by hand for this module.
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 1;
                    // For a few specific module IDs, the reverse flags are read as one coil
                    // (function 1) at fixed start address 0x0115 or 0x0108.
                    if (io.module.ID == "7088" || io.module.ID.IndexOf("2026") >= 0) {
                        fnCode = 1;
                        p.cmd = string.Format("{0:X2} {1:X2} 01 15 00 01", io.netAddress, fnCode);
                    } else if (io.module.ID == "7024U" || io.module.ID == "LC103" || io.module.ID == "7026" || io.module.ID == "7002") {
                        fnCode = 1;
                        p.cmd = string.Format("{0:X2} {1:X2} 01 08 00 01", io.netAddress, fnCode);
                    }else{
                        // Other modules get a two-byte custom request whose second byte depends on
                        // whether the module has analog input channels.
                        if (io.module.aiCh > 0) {
                            p.cmd = string.Format("{0:X2} 46 29", io.netAddress);
                        } else {
                            p.cmd = string.Format("{0:X2} 46 2A", io.netAddress);
                        }
                    }
                    // Both the hand-built and the lookup paths return the error code from
                    // doModbusCmd, and on failure they still record the raw reply and response
                    // time in p for diagnostics.
                    byte[] sendData = Protocol.ModbusStrToByte(p.cmd);
                    byte[] recData = new byte[Var.commandSzieMax];
                    err = IOAPI.doModbusCmd(io, p, (short)sendData.Length, sendData, ref recLen, recData, ref responseTime);
                    if (err == Err.OK) {
                        // In the reply, bytes 0 to 2 are address, function code and byte count, so
                        // byte 3 is the first data byte and holds the flag bits.
                        DIFlag = recData[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recData, recLen);
                        err = Err.OK;
                    } else {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recData, recLen);
                    }
                } else {
                    // The lookup can return function code 70. That code does not go through
                    // ModFun; the same custom frame as the fallback is sent instead.
                    if (fnCode == 70) {
                        if (io.module.aiCh > 0) {
                            p.cmd = string.Format("{0:X2} 46 29", io.netAddress);
                        } else {
                            p.cmd = string.Format("{0:X2} 46 2A", io.netAddress);
                        }
                        byte[] sendData = Protocol.ModbusStrToByte(p.cmd);
                        byte[] recData = new byte[Var.commandSzieMax];
                        err = IOAPI.doModbusCmd(io, p, (short)sendData.Length, sendData, ref recLen, recData, ref responseTime);
                        if (err == Err.OK) {
                            DIFlag = recData[3];
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recData, recLen);
                            err = Err.OK;
                        } else {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recData, recLen);
                        }
                    } else {
                        // In the plain case one coil is read. The bits come back packed into one
                        // byte, and that byte becomes DIFlag.
                        byte[] diReverseFlag = new byte[1];
                        short num = 1;
                        err = ModFun.modReadCoils(io, ref p, fnCode, regAddr, num, 1, diReverseFlag);
                        if (err == Err.OK) {
                            DIFlag = diReverseFlag[0];
                        }
                    }
                    
                }
                // The cache in dioConfig is updated only after a successful Modbus read, so a
                // later DCON-style read of the cache sees the same value.
                if (err == Err.OK)
                    io.module.dioConfig[Var.dioChIndex_DI_Reverse] = (byte)DIFlag;
            }
            return err;
        }

        /// <summary>
        /// Set DO Reverse
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="Flag">0:normal, 1: invert</param>
        /// <returns></returns>
        public static short SetDOReverseFlag(CIO io, ref CmdDebug p, short Flag) {
            short err = Err.OK;//Get DCON/MODBUS error code
            p.cmdName = "DO_REVERSE";

            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    // On DCON nothing is written. Only moduleType -1 is rejected, and any other
                    // DCON module returns Err.OK.
                    if (io.module.moduleType == -1)
                        return Err.UN_EXIST_CMD;
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    // cmdType is set only on the Modbus path, so on DCON p keeps the cmdType it
                    // arrived with.
                    p.cmdType = 11;
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    // Unlike the other setters here, an unsupported command is not logged. It
                    // returns Err.OK at once.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                        return err;
                    }
                    // Flag 1 turns the coil on. Any other value, including 2 or -1, turns it off.
                    if(Flag == 1)
                        err = ModFun.modWriteSingleCoil(io, ref p, regAddr, true);
                    else
                        err = ModFun.modWriteSingleCoil(io, ref p, regAddr, false);
                    break;
                default:
                    err = Err.UN_EXIST_CMD;
                    break;
            }//switch

            return err;
        }
        /// <summary>
        /// Reads the DO reverse coil from Modbus modules only; DCON protocols return
        /// Err.UN_EXIST_CMD. Unlike GetDIReverseFlag, the result is not copied into dioConfig, and
        /// an unsupported command only logs and leaves DOFlag unchanged.
        /// </summary>
        public static short GetDOReverseFlag(CIO io, ref CmdDebug p, ref short DOFlag) {
            short err = Err.OK;//Get DCON/MODBUS error code

            p.cmdType = 10;
            p.cmdName = "DO_REVERSE";

            if (io.useProtocol < Protocol_Idx.MODBUS_RTU) {
                return Err.UN_EXIST_CMD;
            } else {
                ushort fnCode = 0;
                ushort regAddr = 0;
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                } else {
                    byte[] doReverseFlag = new byte[1];
                    short num = 1;
                    err = ModFun.modReadCoils(io, ref p, fnCode, regAddr, num, 1, doReverseFlag);
                    if (err == Err.OK) {
                        DOFlag = doReverseFlag[0];
                    }
                }
            }
            return err;
        }

        /// <summary>
        /// Enable DI 32 Bit Count
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="enVal">bit0:DI0~15; bit1:DI16~31</param>
        /// <returns></returns>
        public static short EnableDI32BitCnt(CIO io, ref CmdDebug p, short enVal) {
            short err = Err.OK;//Get DCON/MODBUS error code
            byte saveDIOCfg = 0;

            p.cmdName = "32BIT_DICNT";
            // The cache byte is overwritten before any I/O. SetDIOConfig receives only io and p,
            // so the new value must already be in dioConfig when it runs. The saved byte is
            // restored below whenever the result is not Err.OK.
            saveDIOCfg = io.module.dioConfig[Var.dioIndex_DIScarpQuadCntEn];//Save original
            io.module.dioConfig[Var.dioIndex_DIScarpQuadCntEn] = (byte)enVal;

            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    // A DCON write is sent only when moduleType is -1. For any other DCON module
                    // the cache keeps enVal and Err.OK is returned without any I/O.
                    if (io.module.moduleType == -1) {
                        p.cmdType = 1;
                        err = SetDIOConfig(io, ref p);
                    }
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    p.cmdType = 11;
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    } else {
                        // On Modbus, a single coil stands for the enable. An enVal exactly equal
                        // to the first-range flag sets it. Any value without the second-range
                        // bits, zero included, clears it. A value that has the second-range bits,
                        // alone or combined, returns the overflow error and rolls back the cache.
                        if (enVal == Var.dioCfg_DI_ScarpQuadCntEn0)
                            err = ModFun.modWriteSingleCoil(io, ref p, regAddr, true);
                        else if ((enVal & Var.dioCfg_DI_ScarpQuadCntEn1) == 0)
                            err = ModFun.modWriteSingleCoil(io, ref p, regAddr, false);
                        else
                            err = Err.DIO_ENABLE_DI_16BIT_OVERFLOW;
                    }
                    break;
                default:
                    err = Err.UN_EXIST_CMD;
                    break;
            }//switch
            // The cache is not rolled back on an unsupported Modbus command, because err stays
            // Err.OK there, so dioConfig keeps enVal even though nothing was written.
            if (err != Err.OK)
                io.module.dioConfig[Var.dioIndex_DIScarpQuadCntEn] = saveDIOCfg;
            
            return err;
        }
        /// <summary>
        /// Returns the 32-bit counter enable. ret starts at 0 rather than at Err.OK, and that 0 is
        /// returned when the Modbus lookup has no entry.
        /// </summary>
        public static short Get32BitEnVal(CIO io, ref CmdDebug p, ref short enVal) {
            short dioFlag = 0;
            short ret = 0;

            p.cmdType = 10;
            p.cmdName = "32BIT_DICNT";

            if (io.useProtocol < Protocol_Idx.MODBUS_RTU) {
                // dioFlag only receives the length output of GetDIOConfig. The enable value comes
                // from the refreshed cache, and enVal is set to 0 if the read fails.
                ret = GetDIOConfig(io, ref p, ref dioFlag);
                if (ret == Err.OK)
                    enVal = io.module.dioConfig[Var.dioIndex_DIScarpQuadCntEn];
                else enVal = 0;
            } else {
                ushort fnCode = 0;
                ushort regAddr = 0;
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr)) {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                } else {
                    byte[] coilValue = new byte[1];
                    short num = 1;
                    // One coil is read, and the packed byte becomes enVal and also replaces the
                    // cached byte.
                    ret = ModFun.modReadCoils(io, ref p, fnCode, regAddr, num, 1, coilValue);
                    if (ret == Err.OK) {
                        enVal = coilValue[0];
                        io.module.dioConfig[Var.dioIndex_DIScarpQuadCntEn] = (byte)enVal;
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Checks that the host link works. DCON sends a fixed broadcast-style command and ignores
        /// its reply text. Modbus reads the module name into p.rec instead. The result is the
        /// transport's error code.
        /// </summary>
        public static short HostOK(CIO io, ref CmdDebug p){
            short recLen = 0;
            short ret = 0;
            short responseTime = 0;
            p.cmdType = 0xFF;
            p.cmdName = "HOST_OK";
            if (io.useProtocol < Protocol_Idx.MODBUS_RTU) {
                string cmd = string.Empty;
                string rec = string.Empty;
                cmd= "~**";
                p.cmd = cmd;
                // The delay is stored on io itself, so it stays in force for later DCON calls on
                // the same object.
                io.delayTime = 20;
                ret = IOAPI.doDCONCmd(io, p
                , ref recLen, cmd
                , ref rec, ref responseTime);

            } else {
                ret = Protocol.GetModuleName(io, ref p.rec);
                
            }
            
            return ret;
        }

        // Transfere one uint16 to byte
        public static short toByte(short bitCnt) {
            // Converts a bit count to the number of bytes that hold it, rounding up. For example 1
            // to 6 bits give 1, 7 gives (7+7)/8 = 1, 8 gives 1, 9 gives 2, 16 gives 2 and 0 gives
            // 0.
            if (bitCnt < 7 && bitCnt > 0)
                return 1;

            if (bitCnt % 8 != 0) {
                return (short)((bitCnt + 7) / 8);
            } else {
                return (short)((bitCnt / 8));
            }
        }
         
        
        /// <summary>
        /// Sets a PWM channel's duty cycle in percent. DCON sends the value as text with one
        /// decimal place. Modbus sends it as a register holding duty times ten. On DCON the offline
        /// command cache is updated first, and the device is then contacted if the module is
        /// online.
        /// </summary>
        public static short SetPWMDuty(CIO io, ref CmdDebug p, short chIndex, float duty) {
            short err = Err.OK;//Get DCON/MODBUS error code
            short recLen = 0;
            short responseTime = 0;
            p.cmdType = 11;
            p.cmdName = Var.CHStr(chIndex) + "PWM_DUTY";
            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == -1) {
                        // Var.provider fixes the decimal separator. For address 1, channel 2 and
                        // duty 5.5 this gives $01C2D05.5, or $01S3C2D05.5 in slot 3.
                        cmd = string.Format(Var.provider, "${0:X2}C{1:X1}D{2:00.0}", io.netAddress, chIndex, duty);
                    } else {
                        cmd = string.Format(Var.provider, "${0:X2}S{1:X1}C{2:X1}D{3:00.0}", io.netAddress, io.slotLocate, chIndex, duty);
                    }
                    p.cmd = cmd;
                    // The cache is kept for slot modules and offline modules, but not for remote8K
                    // ones. Outside that case the result starts as OFFLINE_CMD_NOT_READY, and for
                    // an online module the doDCONCmd result below replaces either value.
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K) {
                        int index = -1;
                        string cmd_new = string.Empty;
                        string key = string.Empty;
                        cmd_new = cmd;
                        // Dropping the first three characters removes the leading dollar sign and
                        // the two address digits, so the cache stores C2D05.5. The dollar sign
                        // goes in separately as hex digits (24) from its character code.
                        cmd_new = cmd_new.Substring(3);
                        key = string.Format("CH{0}_PWM_DUTY", chIndex);
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), key, cmd_new);
                        if (index < 0)
                            err = Err.OFFLINE_CMD_NOT_READY;
                        else
                            err = Err.OK;

                    }
                    else err = Err.OFFLINE_CMD_NOT_READY;
   
                    // The real command is sent only when the module is online. When offline, rec
                    // is the reply that OffLineIO.SetCmd produced.
                    if (!io.isOffline) {
                        err = IOAPI.doDCONCmd(io, p
                        , ref recLen, p.cmd
                        , ref rec, ref responseTime);
                    }                   
                    if (err == Err.OK) {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        // A reply whose first character is not the expected head is reported as
                        // DIO_DUTY_RET_ERROR. The frequency and pulse-mode setters below use the
                        // same code for this check.
                        if (rec[0] != Var.D_CorrectHead) {
                            err = Err.DIO_DUTY_RET_ERROR;
                        }// end if                    
                    }// end if
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    // The channel index is passed to the lookup, so each channel can map to its
                    // own register.
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = 6;
                        // The fallback is a function-6 single-register write at 0x02C0 plus the
                        // channel. Duty 55.5 becomes 555, which is sent as high byte 555/256 = 2
                        // and low byte 555 % 256 = 43 (0x02 0x2B).
                        p.cmd = string.Format("{0:X2} {1:X2} 02 {2:X2} {3:X2} {4:X2}", io.netAddress, fnCode, 0xC0 + chIndex, (int)(duty * 10 / 256), (int)(duty * 10) % 256);
                        byte[] sendData = Protocol.ModbusStrToByte(p.cmd);
                        byte[] recData = new byte[Var.commandSzieMax];
                        err = IOAPI.doModbusCmd(io, p, (short)sendData.Length, sendData, ref recLen, recData, ref responseTime);
                        if (err == Err.OK) {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recData, recLen);
                            err = Err.OK;
                        } else {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recData, recLen);
                        }

                    } else {
                        // The float is scaled by ten and cast to short, which truncates: 12.34 is
                        // sent as 123.
                        err = ModFun.modWriteInt(io, ref p, regAddr, (short)(duty * 10));
                    }
                    break;
                default:
                    err = Err.UN_EXIST_CMD;
                    break;
            }//switch

            return err;
        }// end SetPWMDuty
        
        /// <summary>
        /// Reads a PWM channel's duty cycle. On DCON an offline module gets an answer rebuilt from
        /// the cached command, and an online module is asked directly; after a good online read the
        /// cache is refreshed with the value. On Modbus the register holds duty times ten.
        /// </summary>
        public static short GetPWMDuty(CIO io, ref CmdDebug p, short chIndex, ref float duty) {
            short err = Err.OK;//Get DCON/MODBUS error code
            short recLen = 0;
            short responseTime = 0;
            p.cmdType = 10;
            p.cmdName = Var.CHStr(chIndex) + "PWM_DUTY";
            if (io.useProtocol < Protocol_Idx.MODBUS_RTU) {
                string cmd = string.Empty;
                string rec = string.Empty;
                if (io.module.moduleType == -1) {
                    cmd = string.Format("${0:X2}C{1:X1}D", io.netAddress, chIndex);
                } else {
                    cmd = string.Format("${0:X2}S{1:X1}C{2:X1}D", io.netAddress, io.slotLocate, chIndex);
                }
                p.cmd = cmd;
                // The offline cache is looked up with the same key that SetPWMDuty writes under.
                // An empty entry or a negative index gives OFFLINE_CMD_NOT_READY.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K) {
                    int index = -1;
                    string cmd_new = string.Empty;
                    string replyHead = string.Empty;
                    string key = string.Empty;
                    key = string.Format("CH{0}_PWM_DUTY", chIndex);
                    cmd_new = OffLineIO.GetCmd(io.slotLocate, key, ref index);
                    if (cmd_new == string.Empty || index < 0)
                        err = Err.OFFLINE_CMD_NOT_READY;
                    else {
                        // The offsets match the layout that UpdateCmd is given below. For channel
                        // 2 and duty 05.5 the entry reads 24C2D05.521F: Substring(5,4) yields
                        // 05.5, and the two hex digits 21 before the final character become the
                        // reply head. The result looks like a live reply: head, address, value.
                        replyHead = Convert.ToChar(Convert.ToByte(cmd_new.Substring(cmd_new.Length - 3, 2), 16)).ToString();
                        cmd_new = cmd_new.Substring(5, 4);
                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, cmd_new);
                        err = Err.OK;
                    }// end if
                }
                else err = Err.OFFLINE_CMD_NOT_READY;

                // For an online module this replaces the cached reply and its error code with the
                // device's own answer.
                if (!io.isOffline) {
                    err = IOAPI.doDCONCmd(io, p
                    , ref recLen, p.cmd
                    , ref rec, ref responseTime);
                }                   
                if (err == Err.OK) {
                    p.responseTime = responseTime;
                    p.rec = rec;
                    if (rec[0] == Var.D_CorrectHead) {
                        // The value is four characters starting after the head and the two address
                        // characters, for example 05.5, parsed with Var.provider to give 5.5.
                        duty = Convert.ToSingle(rec.Substring(3, 4), Var.provider);
                        // A good online read also refreshes the cache for slot modules. The entry
                        // returned by GetCmd is discarded, and only its index is used to tell
                        // UpdateCmd which entry to overwrite.
                        if (io.slotLocate >= 0 && !io.module.remote8K) {
                            
                            int index = -1;
                            string cmd_new = string.Empty;
                            string rec_new = string.Empty;
                            string replyHead = string.Empty;
                            string key = string.Empty;
                            key = string.Format("CH{0}_PWM_DUTY", chIndex);
                            cmd_new=OffLineIO.GetCmd(io.slotLocate,key,ref index);
                            rec_new = rec.Substring(3);
                            cmd_new = "24C" + chIndex.ToString() + "D" + rec_new + "21F";
                            rec_new=OffLineIO.UpdateCmd(io,io.netAddress,io.slotLocate,ref index,key,cmd_new);

                        }
                        err = Err.OK;
                    } else
                        err = Err.DIO_DUTY_RET_ERROR;
                    
                }// end if                    
            } else {
                ushort fnCode = 0;
                ushort regAddr = 0;
                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref regAddr)) {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 3;
                    // The fallback reads one holding register (function 3) at 0x02C0 plus the
                    // channel, the same address the duty setter's fallback writes.
                    p.cmd = string.Format("{0:X2} {1:X2} 02 {2:X2} 00 01", io.netAddress, fnCode, 0xC0 + chIndex);
                    byte[] sendData = Protocol.ModbusStrToByte(p.cmd);
                    byte[] recData = new byte[Var.commandSzieMax];
                    err = IOAPI.doModbusCmd(io, p, (short)sendData.Length, sendData, ref recLen, recData, ref responseTime);
                    if (err == Err.OK) {
                        // The two data bytes come big-endian, so bytes 0x02 0x2B give 555 and a
                        // duty of 55.5.
                        duty = (recData[3] * 256 + recData[4]) / 10.0f;
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recData, recLen);
                        err = Err.OK;
                    } else {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recData, recLen);
                    }

                } else {
                    ushort dutyVal = 0;
                    err = ModFun.modReadInt(io, ref p, fnCode, regAddr, ref dutyVal);
                    if (err == Err.OK) {
                        // The raw register is read as signed before scaling, so 0xFFFF would give
                        // -0.1.
                        duty = (short)dutyVal / 10.0f;
                    }
                }
            }

            return err;
        }// end GetPWMDuty

        /// <summary>
        /// Sets a PWM channel's frequency. DCON sends it as a six-digit decimal field. Modbus sends
        /// it as a 32-bit value over two registers. Offline caching and reply checks work as in
        /// SetPWMDuty, under the key CH{n}_PWM_FREQUENCY.
        /// </summary>
        public static short SetPWMFrequency(CIO io, ref CmdDebug p, short chIndex, uint freq) {
            short err = Err.OK;//Get DCON/MODBUS error code
            short recLen = 0;
            short responseTime = 0;
            p.cmdType = 11;
            p.cmdName = Var.CHStr(chIndex) + "PWM_FREQ";
            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == -1) {
                        // The frequency is zero-padded to six digits, so 1000 on channel 0 at
                        // address 1 gives $01C0F001000. A value over 999999 takes more digits.
                        cmd = string.Format("${0:X2}C{1:X1}F{2:000000}", io.netAddress, chIndex, freq);
                    } else {
                        cmd = string.Format("${0:X2}S{1:X1}C{2:X1}F{3:000000}", io.netAddress, io.slotLocate, chIndex, freq);
                    }
                    p.cmd = cmd;
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K) {
                        int index = -1;
                        string cmd_new = string.Empty;
                        string key = string.Empty;
                        cmd_new = cmd;
                        cmd_new = cmd_new.Substring(3);
                        key = string.Format("CH{0}_PWM_FREQUENCY", chIndex);
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), key, cmd_new);
                        if (index < 0)
                            err = Err.OFFLINE_CMD_NOT_READY;
                        else
                            err = Err.OK;
                        
                    }
                    else err = Err.OFFLINE_CMD_NOT_READY;
                    
                    if (!io.isOffline) {
                        err = IOAPI.doDCONCmd(io, p
                        , ref recLen, p.cmd
                        , ref rec, ref responseTime);
                    }
                    if (err == Err.OK) {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        if (rec[0] != Var.D_CorrectHead) {
                            err = Err.DIO_DUTY_RET_ERROR;
                        }
                    }
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = 16;

                        // The 32-bit frequency is split into two 16-bit words: 100000 gives HiWord
                        // 1 and LoWord 34464 (0x86A0).
                        ushort HiWord = (ushort)(freq / 65536);
                        ushort LoWord = (ushort)(freq % 65536);

                        // The fallback is a function-16 write of two registers (byte count 4)
                        // starting at 0x02E0 plus twice the channel, so each channel takes two
                        // registers. The low word goes first, so 100000 is sent as 86 A0 00 01.
                        p.cmd = string.Format("{0:X2} {1:X2} 02 {2:X2} 00 02 04 {3:X2} {4:X2} {5:X2} {6:X2}"
                        , io.netAddress, fnCode
                        , 0xe0 + chIndex * 2
                        , LoWord / 256, LoWord % 256
                        , HiWord / 256, HiWord % 256
                        );
                        byte[] sendData = Protocol.ModbusStrToByte(p.cmd);
                        byte[] recData = new byte[Var.commandSzieMax];
                        err = IOAPI.doModbusCmd(io, p, (short)sendData.Length, sendData, ref recLen, recData, ref responseTime);
                        if (err == Err.OK) {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recData, recLen);
                            err = Err.OK;
                        } else {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recData, recLen);
                        }

                    } else {
                        // The lookup path uses modWriteLong, with false as its last argument,
                        // instead of the fixed word order of the fallback.
                        err = ModFun.modWriteLong(io, ref p, regAddr, freq, false);
                    }
                    break;
                default:
                    err = Err.UN_EXIST_CMD;
                    break;
            }//switch

            return err;
        }
        /// <summary>
        /// Reads a PWM channel's frequency. The DCON and offline-cache handling mirror GetPWMDuty,
        /// but with a six-character value field. The Modbus fallback reads the register pair that
        /// the setter's fallback writes.
        /// </summary>
        public static short GetPWMFrequency(CIO io, ref CmdDebug p, short chIndex, ref uint freq) {
            short err = Err.OK;//Get DCON/MODBUS error code
            short recLen = 0;
            short responseTime = 0;
            p.cmdType = 10;
            p.cmdName = Var.CHStr(chIndex) + "PWM_FREQ";
            if (io.useProtocol < Protocol_Idx.MODBUS_RTU) {
                string cmd = string.Empty;
                string rec = string.Empty;
                if (io.module.moduleType == -1) {
                    cmd = string.Format("${0:X2}C{1:X1}F", io.netAddress, chIndex);
                } else {
                    cmd = string.Format("${0:X2}S{1:X1}C{2:X1}F", io.netAddress, io.slotLocate,chIndex);
                }
                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K) {
                    int index = -1;
                    string cmd_new = string.Empty;
                    string replyHead = string.Empty;
                    string key = string.Empty;
                    key = string.Format("CH{0}_PWM_FREQUENCY", chIndex);
                    cmd_new = OffLineIO.GetCmd(io.slotLocate, key, ref index);
                    if (cmd_new == string.Empty || index < 0)
                        err = Err.OFFLINE_CMD_NOT_READY;
                    else {
                        // The same fixed offsets as the duty getter apply, but six characters are
                        // taken: for entry 24C0F00100021F the value is 001000.
                        replyHead = Convert.ToChar(Convert.ToByte(cmd_new.Substring(cmd_new.Length - 3, 2), 16)).ToString();
                        cmd_new = cmd_new.Substring(5, 6);
                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, cmd_new);
                        err = Err.OK;
                    }
                }
                else err = Err.OFFLINE_CMD_NOT_READY;
                
                if (!io.isOffline) {
                    err = IOAPI.doDCONCmd(io, p
                    , ref recLen, p.cmd
                    , ref rec, ref responseTime);
                }
                if (err == Err.OK) {
                    p.responseTime = responseTime;
                    p.rec = rec;
                    if (rec[0] == Var.D_CorrectHead) {
                        // The frequency is parsed as a decimal integer, so 001000 gives 1000. The
                        // same six characters are then written back to the cache.
                        freq = Convert.ToUInt32(rec.Substring(3, 6));
                        if (io.slotLocate >= 0 && !io.module.remote8K) {

                            int index = -1;
                            string cmd_new = string.Empty;
                            string rec_new = string.Empty;
                            string replyHead = string.Empty;
                            string key = string.Empty;
                            key = string.Format("CH{0}_PWM_FREQUENCY", chIndex);
                            cmd_new = OffLineIO.GetCmd(io.slotLocate, key, ref index);
                            rec_new = rec.Substring(3);
                            cmd_new = "24C" + chIndex.ToString() + "F"+ rec_new + "21F";
                            rec_new = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, key, cmd_new);

                        }
                        err = Err.OK;
                    } else
                        err = Err.DIO_DUTY_RET_ERROR;

                }
            } else {
                ushort fnCode = 0;
                ushort regAddr = 0;
                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref regAddr)) {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 3;
                    p.cmd = string.Format("{0:X2} {1:X2} 02 {2:X2} 00 02"
                        , io.netAddress, fnCode
                        , 0xe0 + chIndex * 2
                    );
                    byte[] sendData = Protocol.ModbusStrToByte(p.cmd);
                    byte[] recData = new byte[Var.commandSzieMax];
                    err = IOAPI.doModbusCmd(io, p, (short)sendData.Length, sendData, ref recLen, recData, ref responseTime);
                    if (err == Err.OK) {
                        // The reply carries the low word first. Data bytes 86 A0 00 01 give 0x86A0
                        // + 0x0001 * 65536 = 100000.
                        freq = (uint)recData[3] * 256 + recData[4] + (uint)recData[5] * 16777216 + (uint)recData[6] * 65536;
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recData, recLen);
                        err = Err.OK;
                    } else {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recData, recLen);
                    }
                } else {
                    uint freqVal = 0;
                    // The read passes the same false flag as the write in SetPWMFrequency, so the
                    // two stay consistent.
                    err = ModFun.modReadLong(io, ref p, fnCode, regAddr, ref freqVal, false);
                    if (err == Err.OK) {
                        freq = freqVal;
                    }
                }
            }

            return err;
        }
        /// <summary>
        /// Sets whether a PWM channel pulses continuously. Mode 1 means on. Any other mode is sent
        /// as is on DCON and as coil off on Modbus. Caching and reply checks match the other PWM
        /// setters, and the cache key is CH{n}_PWM_PULSEMODE.
        /// </summary>
        public static short SetPWMContinueMode(CIO io, ref CmdDebug p, short chIndex, short mode) {
            short err = Err.OK;//Get DCON/MODBUS error code
            short recLen = 0;
            short responseTime = 0;
            p.cmdType = 11;
            p.cmdName = Var.CHStr(chIndex) + "PWM_PULSE_MODE";
            switch (io.useProtocol) {
                case Protocol_Idx.DCON:
                case Protocol_Idx.DCON_LIKE_Macro:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == -1) {
                        // The mode goes into the text unpadded, so mode 1 on channel 0 at address
                        // 1 gives $01C0M1.
                        cmd = string.Format("${0:X2}C{1:X1}M{2}", io.netAddress, chIndex, mode);
                    } else {
                        cmd = string.Format("${0:X2}S{1:X1}C{2:X1}M{3}", io.netAddress, io.slotLocate, chIndex, mode);
                    }
                    p.cmd = cmd;
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K) {
                        int index = -1;
                        string cmd_new = string.Empty;
                        string key = string.Empty;
                        cmd_new = cmd;
                        cmd_new = cmd_new.Substring(3);
                        key = string.Format("CH{0}_PWM_PULSEMODE",chIndex);
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), key, cmd_new);
                        if (index < 0)
                            err = Err.OFFLINE_CMD_NOT_READY;
                        else
                            err = Err.OK;

                    }
                    else err = Err.OFFLINE_CMD_NOT_READY;
                    
                    if (!io.isOffline) {
                        err = IOAPI.doDCONCmd(io, p
                        , ref recLen, p.cmd
                        , ref rec, ref responseTime);
                    }
                    if (err == Err.OK) {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        if (rec[0] != Var.D_CorrectHead) {
                            err = Err.DIO_DUTY_RET_ERROR;
                        }
                    }
                    break;
                case Protocol_Idx.MODBUS_RTU:
                case Protocol_Idx.MODBUS_TCP:
                    ushort fnCode = 0;
                    ushort regAddr = 0;
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref regAddr)) {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = 5;
                        // The fallback is a function-5 single-coil write at 0x0360 plus the
                        // channel. In standard Modbus, FF 00 sets the coil and 00 00 clears it.
                        if (mode == 1)
                            p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} ff 00", io.netAddress, fnCode, 0x60 + chIndex);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} 00 00", io.netAddress, fnCode, 0x60 + chIndex);
                        byte[] sendData = Protocol.ModbusStrToByte(p.cmd);
                        byte[] recData = new byte[Var.commandSzieMax];
                        err = IOAPI.doModbusCmd(io, p, (short)sendData.Length, sendData, ref recLen, recData, ref responseTime);
                        if (err == Err.OK) {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recData, recLen);
                            err = Err.OK;
                        } else {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recData, recLen);
                        }
                    } else {
                        // On the lookup path the same on/off rule holds: only mode 1 sets the
                        // coil.
                        if (mode == 1)
                            err = ModFun.modWriteSingleCoil(io, ref p, regAddr, true);
                        else
                            err = ModFun.modWriteSingleCoil(io, ref p, regAddr, false);
                    }
                    break;
                default:
                    err = Err.UN_EXIST_CMD;
                    break;
            }//switch

            return err;
        }

    }
}
