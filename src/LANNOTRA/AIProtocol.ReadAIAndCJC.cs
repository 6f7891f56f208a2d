/*
 * Reads analog-input values and reads or writes the 17Z single-ended setting and the CJC status
 * and offset of a module. Each method chooses between an ASCII command path (useProtocol below 1,
 * or the -1/0 cases) sent through IOAPI.doDCONCmd and a Modbus path sent through ModFun or
 * IOAPI.doModbusCmd. The setters and getters share the OffLineIO per-slot command store, keyed by
 * buffer names such as "SINGLEENDED_DIFFERENTIAL", "CJC_ENABLE_STATUS" and "MODULE_CJC_OFFSET".
 * Setters write to this store, and getters read a reply back from it when offline and refresh it
 * after a live reply. Every method records the command, reply and response time in the CmdDebug it
 * is given and returns a short error code.
 */
using System;
using System.Threading;

namespace LANNOTRA
{
    static public partial class AIProtocol
    {
        /// <summary>
        /// Returns the error code and fills fValue (the scaled or raw reading) and hValue (the
        /// 16-bit raw value, where it is parsed). The ASCII path builds a '#' read command from the
        /// module layout and checks the reply against fixed out-of-range strings. The Modbus path
        /// reads one register and treats 0x7FFF and -0x8000 as over-range and under-range. p is
        /// replaced with a new CmdDebug, so the caller's object is not reused.
        /// </summary>
        static public short ReadAI(CIO io, ref CmdDebug p, short chIndex, short format, short typeCode, ref float fValue, ref short hValue)
        {
            short recLen = 0;
            short errCode = 0;
            short responseTime = 0;

            // Replacing p here means any debug fields the caller set before the call are
            // discarded; p only reflects this read.
            p = new CmdDebug("");
            p.cmdType = -1;
            p.cmdName = Var.CHStr(chIndex) + "AI";
            // useProtocol values below 1 take the ASCII '#' command path; 1 and above take the
            // Modbus path in the else branch.
            if (io.useProtocol < (short)1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;
                // When moduleType is -1, the command is the address alone or the address plus a
                // channel digit. How wide the channel field is depends on aiCh and the module ID.
                if (io.module.moduleType == -1) // 單機
                {
                    // With 3 to 16 channels, one hex digit is enough; above 16, two are used.
                    // Example: netAddress 1, chIndex 3 gives "#013" with 8 channels and "#0103"
                    // with 20 channels.
                    if(io.module.aiCh > 2 && io.module.aiCh <= 16)
                        cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X1}", chIndex);
                    else if (io.module.aiCh > 16)
                        cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X2}", chIndex);
                    else
                    {
                        // Modules with two or fewer channels whose ID contains "87016" still get a
                        // one-digit channel field.
                        if(io.module.ID.IndexOf("87016")>=0)
                            cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X1}", chIndex);
                        else
                        {
                            // For these three exact IDs, chIndex -1 sends the address-only form
                            // "#01", and any other index appends one hex digit.
                            if (io.module.ID == "7016" || io.module.ID == "7016P" || io.module.ID == "tAD2")
                            {
                                if (chIndex == -1)
                                    cmd = "#" + string.Format("{0:X2}", io.netAddress);
                                else
                                    cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X1}", chIndex);
                            }
                            else
                            {
                                // Other small modules receive the address only, so chIndex is not
                                // part of the command.
                                cmd = "#" + string.Format("{0:X2}", io.netAddress);
                            }
                        }
                    }
                }
                else // 遠端 1~7指令集
                {
                    // For moduleType other than -1, the slot and channel are both encoded.
                    // Example: netAddress 1, slot 2, channel 3 gives "#01S2C3", or "#01S2C03" when
                    // aiCh is above 16.
                    if (io.module.aiCh > 16)
                        cmd = "#" + string.Format("{0:X2}S{1:X1}C{2:X2}", io.netAddress, io.slotLocate, chIndex);
                    else
                        cmd = "#" + string.Format("{0:X2}S{1:X1}C{2:X1}", io.netAddress, io.slotLocate, chIndex);
                }
                p.cmd = cmd;
                // When offline, nothing is sent: both outputs are zeroed and 0 is returned, while
                // p.cmd still shows what would have been sent.
                if (io.isOffline)
                {
                    fValue = 0;
                    hValue = 0;
                    return (short)0;
                }
                // doDCONCmd fills rec and responseTime. Any non-Success code is returned at once,
                // so the parsing below only sees a completed exchange.
                errCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                if (errCode != (short)ErrorCode.Success) return errCode;
                if (errCode == (short)ErrorCode.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    // A valid reply begins with '>'. Anything else becomes ResponseFormatError,
                    // which is returned at the end of this block.
                    if (rec[0] != '>')
                        errCode = (short)ErrorCode.ResponseFormatError;
                    else
                    {

                        // With ReadFormat.engUnits, the reply is read as four hex digits. A reply
                        // with a sign character must be 6 characters long, and one without must be
                        // 5; any other length returns DataError.
                        if (format == (short)ReadFormat.engUnits)
                        {
                            if (rec.IndexOf('-') >= 0 || rec.IndexOf('+') >= 0)
                            {

                                // Substring(2) skips '>' and the sign, so the sign is not carried
                                // into hValue. Convert.ToInt16 with base 16 treats the digits as
                                // two's complement. Example: ">+1234" gives 0x1234 = 4660.
                                if (rec.Length == 6)
                                    hValue = Convert.ToInt16(rec.Substring(2), 16);
                                else
                                    return (short)ErrorCode.DataError;
                            }
                            else
                            {
                                // Example: ">1A2B" gives 0x1A2B = 6699. ">8000" gives -32768, and
                                // ">7FFF" gives 32767.
                                if (rec.Length == 5)
                                    hValue = Convert.ToInt16(rec.Substring(1), 16);
                                else
                                    return (short)ErrorCode.DataError;
                            }

                            // Protocol.ScaleHexToFloat turns the raw value into fValue using
                            // typeCode. It runs before the range check, so fValue is set even when
                            // an out-of-range code follows.
                            fValue = Protocol.ScaleHexToFloat(io, 1, typeCode, hValue);

                            // Only these type codes get the sentinel checks. A listed type whose
                            // reply matches none of the sentinels keeps the Success code from the
                            // send.
                            if ((typeCode >= 0x0e && typeCode <= 0x19)
                                || (typeCode >= 0x20 && typeCode <= 0x2f) || (typeCode >= 0x60 && typeCode <= 0x6c)
                                || (typeCode >= 0x70 && typeCode <= 0x77) || (typeCode >= 0x80 && typeCode <= 0x83)
                                || typeCode == 0x1a || typeCode == 0x07)
                            {
                                // IndexOf is a substring search, so a reply such as ">-0000"
                                // anywhere in rec is classed as under range. ">8000" is also under
                                // range; ">+9999", ">9999" and ">7FFF" are over range.
                                if (rec.IndexOf(">-0000") >= 0)
                                {
                                    errCode = (short)ErrorCode.ModuleIAUDOR;
                                }
                                else if (rec.IndexOf(">8000") >= 0)
                                {
                                    errCode = (short)ErrorCode.ModuleIAUDOR;
                                }
                                else if (rec.IndexOf(">+9999") >= 0)
                                {
                                    errCode = (short)ErrorCode.ModuleIAODOR;
                                }
                                else if (rec.IndexOf(">9999") >= 0)
                                {
                                    errCode = (short)ErrorCode.ModuleIAODOR;
                                }
                                else if (rec.IndexOf(">7FFF") >= 0)
                                {
                                    errCode = (short)ErrorCode.ModuleIAODOR;
                                }
                            }
                            else
                            {
                                errCode = (short)ErrorCode.Success;
                            }
                        }
                        else
                        {
                            // Any other format reads the text after '>' as a number with
                            // Var.provider. Example: ">+012.34" gives 12.34. A reply the parser
                            // cannot read makes Convert throw rather than return a code.
                            if (rec.Length == 8)
                                fValue = Convert.ToSingle(rec.Substring(1), Var.provider);
                            else
                                fValue = Convert.ToSingle(rec.Substring(1), Var.provider);
                            if ((typeCode >= 0x0e && typeCode <= 0x19)
                                || (typeCode >= 0x20 && typeCode <= 0x2f) || (typeCode >= 0x60 && typeCode <= 0x6c)
                                || (typeCode >= 0x70 && typeCode <= 0x77) || (typeCode >= 0x80 && typeCode <= 0x83)
                                || typeCode == 0x1a || typeCode == 0x07)
                            {
                                // These are exact string comparisons. Each range result also
                                // raises an EventCenter configuration error event for the user,
                                // which the hex path above does not do.
                                if ((rec == ">-0000" && rec.Length != 8) || rec == ">-9999.9" || rec == ">-999.99")
                                {
                                    errCode = (short)ErrorCode.ModuleIAUDOR;
                                    EventCenter.ConfigEvent((int)EventCenter.ConfigEventCode.Error, "Analog Input Under Range", "Please connect to input source or check the input connector");
                                }
                                else if (rec == ">+9999" || rec == ">+9999.9" || rec == ">+999.99")
                                {
                                    errCode = (short)ErrorCode.ModuleIAODOR;
                                    EventCenter.ConfigEvent((int)EventCenter.ConfigEventCode.Error, "Analog Input Exceed Range", "Please connect to input source or check the input connector");
                                }
                            }
                            else
                                errCode = (short)ErrorCode.Success;
                        }
                        // The ASCII path returns here, carrying ResponseFormatError, a range code
                        // or Success.
                        return errCode;
                    }
                }
            }
            else//modbus
            {
                //first, we get module address
                ushort fnCode = 4;
                // fnCode 4 and addr 0 are defaults; GetModbusCmd may replace both with the
                // register that matches this module and channel.
                ushort addr = 0;

                string modbusPage30001 = string.Empty;
                byte[] rec, cmdByteArray;
                // If GetModbusCmd reports no mapping, the code logs it and falls back to a raw
                // read of one register at address chIndex.
                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, (ushort)1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // Example: netAddress 1, chIndex 3 gives the frame "01 04 00 03 00 01", that
                    // is, function 4, register 3, count 1.
                    p.cmd = string.Format("{0:X2} 04 00 {1:X2} 00 01", io.netAddress, chIndex);
                    cmdByteArray = Protocol.ModbusStrToByte(p.cmd);
                    rec = new byte[1024];
                    errCode = IOAPI.doModbusCmd(io, p, (short)cmdByteArray.Length, cmdByteArray, ref recLen,
                        rec, ref responseTime);
                    if (errCode == (short)ErrorCode.Success)
                    {
                        // Reply bytes 3 and 4 hold the register, high byte first. Example: 0xFF,
                        // 0x38 gives (short)0xFF00 = -256, plus 56, which is -200.
                        hValue = (short)( (short)(rec[3] << 8) + rec[4]) ;
                        // The fallback's range list is the same as the ASCII path's, except that
                        // 0x1a and 0x07 are left out.
                        if ((typeCode >= 0x0e && typeCode <= 0x19)
                                || (typeCode >= 0x20 && typeCode <= 0x2f) || (typeCode >= 0x60 && typeCode <= 0x6c)
                                || (typeCode >= 0x70 && typeCode <= 0x77) || (typeCode >= 0x80 && typeCode <= 0x83))
                        {
                            // Both sentinels are tested, and fValue is still computed below. So a
                            // caller gets a value alongside an out-of-range code here, unlike on
                            // the mapped path.
                            if (hValue == 0x7fff)
                            {
                                errCode = (short)ErrorCode.ModuleIAODOR;
                                EventCenter.ConfigEvent((int)EventCenter.ConfigEventCode.Error, "Analog Input Exceed Range", "Please connect to input source or check the input connector");
                            }
                            if (hValue == -0x8000)
                            {
                                errCode = (short)ErrorCode.ModuleIAUDOR;
                                EventCenter.ConfigEvent((int)EventCenter.ConfigEventCode.Error, "Analog Input Under Range", "Please connect to input source or check the input connector");
                            }
                        }
                        // ReadFormat.hexadecimal returns the raw signed register as a float; other
                        // formats scale it.
                        if (format == (short)ReadFormat.hexadecimal)
                        {
                            fValue = (float)hValue;
                        }
                        else
                        {
                            fValue = Protocol.ScaleHexToFloat(io, 1, typeCode, hValue);
                        }
                        p.responseTime = responseTime;
                        // p.rec shows the reply bytes as text, limited to recLen bytes. This is
                        // recorded whether or not the exchange succeeded.
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        return errCode;
                    }
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(rec, recLen);
                    return errCode;
                }
                ushort rawValue = 0;
                // modReadInt uses the fnCode and addr from GetModbusCmd and returns the register
                // unsigned in rawValue.
                errCode = ModFun.modReadInt(io, ref p, fnCode, addr, ref rawValue);
                if (errCode == (short)ErrorCode.Success)
                {
                    // The cast reinterprets the 16 bits. Example: 0xFFFF gives -1, and 0x8000
                    // gives -32768.
                    hValue = (short)rawValue;
                    // This list also includes type code 240. On a sentinel value, only the error
                    // code is set, and fValue and hValue keep their sentinel or earlier values.
                    if ((typeCode >= 0x0e && typeCode <= 0x19)
                        || (typeCode >= 0x20 && typeCode <= 0x2f) || (typeCode >= 0x60 && typeCode <= 0x6c)
                        || (typeCode >= 0x70 && typeCode <= 0x77) || (typeCode >= 0x80 && typeCode <= 0x83) || typeCode==240)
                    {
                        if (hValue == 0x7fff)
                        {
                            errCode = (short)ErrorCode.ModuleIAODOR;
                            EventCenter.ConfigEvent((int)EventCenter.ConfigEventCode.Error, "Analog Input Exceed Range", "Please connect to input source or check the input connector");
                        }
                        else if (hValue == -0x8000)
                        {
                            errCode = (short)ErrorCode.ModuleIAUDOR;
                            EventCenter.ConfigEvent((int)EventCenter.ConfigEventCode.Error, "Analog Input Under Range", "Please connect to input source or check the input connector");
                        }
                        else
                        {
                            if (format == (short)ReadFormat.hexadecimal)
                            {
                                fValue = hValue;
                                errCode = (short)ErrorCode.Success;
                            }
                            else
                            {
                                fValue = Protocol.ScaleHexToFloat(io, 1, typeCode, hValue);
                                errCode = (short)ErrorCode.Success;
                            }
                        }
                    }
                    else
                    {
                        // Types outside the list are never treated as out of range, so 0x7FFF and
                        // 0x8000 come through as ordinary readings.
                        if (format == (short)ReadFormat.hexadecimal)
                        {
                            fValue = hValue;
                            errCode = (short)ErrorCode.Success;
                        }
                        else
                        {
                            fValue = Protocol.ScaleHexToFloat(io, 1, typeCode, hValue);
                            errCode = (short)ErrorCode.Success;
                        }
                    }
                }
            }
            // This is reached by the Modbus mapped path, or by the ASCII path only through the
            // offline return above.
            return errCode;
        }

        /// <summary>
        /// Writes the 17Z single-ended setting. ifSingleEnded is sent as one hex digit on the ASCII
        /// path and as a coil state on Modbus. p is used as given, so it must not be null.
        /// </summary>
        static public short Set17ZSingleEnded(CIO io, ref CmdDebug p, byte ifSingleEnded)
        {
            short recLen = 0;
            short responseTime = 0;
            short errCode = 0;

            p.cmdType = (short)CmdType.writecmd;
            string cmd = string.Empty;
            p.cmdType = (short)CmdType.writecmd;
            p.cmdName = "17Z_SINGLE_ENDED";
            switch (io.useProtocol)
            {
                case (short)-1:
                case (short)0:
                    // On the ASCII path, a command is built only for moduleType -1 or a slotted
                    // module. Otherwise nothing is sent and the initial 0 is returned.
                    if (io.module.moduleType == -1 || io.slotLocate >= 0) // 單機或遠端
                    {
                        string cmdStr = string.Empty;
                        string rec = string.Empty;
                        if (io.module.moduleType == -1) // 單機
                        {
                            // Example: netAddress 1, ifSingleEnded 1 gives "@01S1".
                            cmdStr = string.Format("@{0:X2}S{1:X1}", io.netAddress, ifSingleEnded);
                        }
                        else  // 遠端 1~7指令集
                        {
                            // The slot uses {1}, which is decimal, unlike the hex digit fields.
                            // Example: slot 2 gives "@01S2S1".
                            cmdStr = string.Format("@{0:X2}S{1}S{2:X1}", io.netAddress, io.slotLocate, ifSingleEnded);
                        }
                        p.cmd = cmdStr;
                        // For slotted or offline modules (but not remote8K), the command is stored
                        // under "SINGLEENDED_DIFFERENTIAL". The key is the hex code of the first
                        // command character plus the text after the address. Get17ZSingleEnded
                        // reads this entry back under the same name.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            // Example: "@01S1" gives cmdParam "1", and "@01S2S1" gives "S2S1".
                            string cmdParam = cmdStr.Substring(3);
                            string bufferName = string.Format("SINGLEENDED_DIFFERENTIAL");
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate,
                                ref index, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), bufferName, cmdParam);
                            if (index < 0)
                                errCode = (short)ErrorCode.OffLineNoSendCmd;
                            else
                                errCode = (short)ErrorCode.Success;
                        }

                        // When online, the real send replaces the store's result code. The store
                        // therefore only decides the outcome when offline.
                        if (!io.isOffline)
                        {
                            errCode = IOAPI.doDCONCmd(io, p, ref recLen, cmdStr, ref rec, ref responseTime);
                        }
                        // A successful reply must start with '!'. On a non-Success code, the
                        // method sleeps 300 ms before returning, which delays the caller's next
                        // command.
                        if (errCode == (short)ErrorCode.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                errCode = (short)ErrorCode.ResponseFormatError;
                            }
                        }
                        else
                            System.Threading.Thread.Sleep(300); // 減緩柳雜誤差
                    }
                    break;
                case (short)1:
                case (short)3:
                    // The Modbus defaults are function 5 (write single coil) at coil 0x114.
                    // GetModbusCmd may replace both.
                    ushort fnCode = 5;
                    ushort addr = 0x114;
                    ushort[] rec0 = new ushort[14];
                    string rec2 = string.Empty;
                    // When no mapping exists, this is only logged; the coil write still goes ahead
                    // with the default function and address.
                    if (!ModbusTool.GetModbusCmd(io, ref p, (short)-1, (ushort)1, ref fnCode, ref addr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                    }
                    // Only the value 1 turns the coil on; 0 and every other value turn it off.
                    if (ifSingleEnded == 1)
                        errCode = ModFun.modWriteSingleCoil(io, ref p, addr, true);
                    else
                        errCode = ModFun.modWriteSingleCoil(io, ref p, addr, false);
                    // A zero result from modWriteSingleCoil is mapped to Success. Any other code
                    // is returned unchanged.
                    if (errCode == 0)
                    {
                        errCode = (short)ErrorCode.Success;
                    }
                    break;
                default:
                    // Protocols other than -1, 0, 1 and 3 are rejected without sending anything.
                    errCode = (short)ErrorCode.UnknowFormat;
                    break;
            }
            return errCode;
        }

        /// <summary>
        /// Reads the 17Z single-ended setting into ifSingleEnded. Offline, the reply is either
        /// rebuilt from the OffLineIO store or synthesized from the slot's auto-config command
        /// count. A valid live reply refreshes the store.
        /// </summary>
        static public short Get17ZSingleEnded(CIO io, ref CmdDebug p, ref byte ifSingleEnded)
        {
            short recLen = 0;
            short responseTime = 0;
            short errCode = 0;

            p.cmdType = -1;
            p.cmdName = "17Z_SINGLE_ENDED";
            string storedCmd = string.Empty;
            if (io.useProtocol < (short)1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;
                if (io.module.moduleType == -1) // 單機
                {
                    // Example: netAddress 1 gives "@01S" for moduleType -1. Otherwise the form is
                    // "$01S2J" for slot 2.
                    cmd = string.Format("@{0:X2}S", io.netAddress);
                }
                else  // 遠端 1~7指令集
                {
                    cmd = string.Format("${0:X2}S{1:X1}J", io.netAddress, io.slotLocate);
                }
                p.cmd = cmd;
                // For slotted or offline modules (but not remote8K), a reply is rebuilt from the
                // stored entry. A missing entry gives OffLineNoSendCmd.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    storedCmd = OffLineIO.GetCmd(io.slotLocate, "SINGLEENDED_DIFFERENTIAL", ref index);
                    if (storedCmd == string.Empty || index < 0)
                        errCode = (short)ErrorCode.OffLineNoSendCmd;
                    else
                    {
                        // The two hex digits before the last character become the reply's first
                        // character. Entries written below end in "21F", and that "21" yields the
                        // '!' checked later. The setting digit is read from position 3.
                        string replyChar = Convert.ToChar(Convert.ToByte(storedCmd.Substring(
                            storedCmd.Length - 3, 2), 16)).ToString();
                        string storedValue = storedCmd.Substring(3, 1);
                        rec = string.Format("{0}{1:X2}{2}", replyChar, io.netAddress, storedValue);
                        errCode = (short)ErrorCode.Success;
                    }
                }
                // Offline, the stored result is overridden only for a slotted module whose ID
                // contains 87017Z, 87017D or 97017Z. For any other offline module, the store
                // lookup result stands.
                if (io.isOffline)
                {
                    if (io.slotLocate >= 0 && (io.module.ID.IndexOf("87017Z") >= 0 || io.module.ID.IndexOf("87017D") >= 0 ||
                        io.module.ID.IndexOf("97017Z") >= 0))
                    {
                        errCode = (short)ErrorCode.Success;
                        if (io.module.ID.IndexOf("87017D") >= 0)
                        {
                            // The reply is chosen from the number of auto-config commands held for
                            // the slot. For 87017D, a count of 10 gives "!010" (setting 0) and any
                            // other count gives "!011" (setting 1). The other IDs use 12 instead
                            // of 10.
                            if (OffLineIO.AutoConfigCmd[(int)io.slotLocate].Count == 10)
                                rec = "!010";
                            else
                                rec = "!011";
                        }
                        else
                        {
                            if (OffLineIO.AutoConfigCmd[(int)io.slotLocate].Count == 12)
                                rec = "!010";
                            else
                                rec = "!011";
                        }
                    }
                }
                else
                {
                    // When online, the real reply replaces anything rebuilt from the store.
                    errCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }
                if (errCode == (short)ErrorCode.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;
                    // The setting is the hex digit at position 3. Example: "!011" gives 1.
                    if (rec[0] == '!')
                    {
                        ifSingleEnded = Convert.ToByte(rec.Substring(3, 1), 16);
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string replyValue = rec.Substring(3);
                            // Example: reply "!011" stores "40S121F". The value digit then sits at
                            // position 3, which is where the offline rebuild above reads it. The
                            // store is updated even when the reply was synthesized offline.
                            storedCmd = "40S" + replyValue + "21F";
                            string updateReply = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate,
                                ref index, "SINGLEENDED_DIFFERENTIAL", storedCmd);
                        }
                        errCode = (short)ErrorCode.Success;
                    }
                    else
                        errCode = (short)ErrorCode.ResponseFormatError;
                }
            }
            else
            {
                // The Modbus defaults are function 1 (read coils) at 0x20. GetModbusCmd may
                // replace both.
                ushort fnCode = 0x0001;
                ushort addr = (ushort)0x0020;
                string rec2 = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, (short)-1, (ushort)1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // Without a mapping, a raw frame reads one item at 0x114 using whatever fnCode
                    // holds. Example: netAddress 1 gives "01 01 01 14 00 01".
                    p.cmd = string.Format("{0:X2} {1:X2} 01 14 00 01", io.netAddress, fnCode);
                    byte[] rec,byteCmd;
                    byteCmd = Protocol.ModbusStrToByte(p.cmd);
                    rec = new byte[1024];
                    errCode = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen,
                        rec, ref responseTime);
                    if (errCode == (short)ErrorCode.Success)
                    {
                        // Byte 3 of the reply, the first data byte, is returned as is, without
                        // masking out a single bit.
                        ifSingleEnded = rec[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        errCode = (short)ErrorCode.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                    }
                }
                else
                {
                    byte[] rec = new byte[1];
                    // The coil value is read into a one-byte buffer; its first byte becomes the
                    // setting.
                    errCode = ModFun.modReadCoils(io, ref p, fnCode, addr, 1, 1, rec);           
                    if (errCode == (short)ErrorCode.Success)
                    {
                        ifSingleEnded = rec[0];
                        errCode = (short)ErrorCode.Success;
                    }
                }            
            }
            return errCode;
        }

        /// <summary>
        /// Writes the CJC status value. ASCII modules get a "~" command, stored in OffLineIO only
        /// when offline. Modbus modules get a raw function-70 frame. p is used as given.
        /// </summary>
        static public short SetCJCStatus(CIO io, ref CmdDebug p, short CJCStatus)
        {
            short recLen = 0;
            short errCode = 0;
            short responseTime = 0;

            p.cmdType = (short)CmdType.writecmd;
            p.cmdName = "CJC_ENABLE_STATUS";
            switch (io.useProtocol)
            {
                case (short)-1:
                case (short)0:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == -1) // 單機
                    {
                        // Example: netAddress 1, CJCStatus 1 gives "~01C1", or "~01S2C1" for slot
                        // 2.
                        cmd = string.Format("~{0:X2}C{1:X1}", io.netAddress, CJCStatus);
                    }
                    else  // 遠端 1~7指令集
                    {
                        cmd = string.Format("~{0:X2}S{1}C{2:X1}", io.netAddress, io.slotLocate, CJCStatus);
                    }
                    p.cmd = cmd;
                    // Unlike the other setters, the store is written only when offline, so online
                    // writes leave "CJC_ENABLE_STATUS" unchanged until GetCJCStatus refreshes it.
                    if (io.isOffline)
                    {
                        int index = -1;
                        string cmdParam = cmd.Substring(3);
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate,
                            ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), "CJC_ENABLE_STATUS", cmdParam);
                        if (index < 0)
                            errCode = (short)ErrorCode.OffLineNoSendCmd;
                        else
                            errCode = (short)ErrorCode.Success;
                    }
                    if (!io.isOffline)
                    {
                        errCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                    }
                    if (errCode == (short)ErrorCode.Success)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        // A successful exchange whose reply does not start with '!' is reported as
                        // ResponseFormatError.
                        if (rec[0] != '!')
                        {
                            errCode = (short)ErrorCode.ResponseFormatError;
                        }
                    }
                    break;
                case (short)1:
                case (short)3:
                    // Function 70 is written as hex 46, with sub-code 2E. Example: netAddress 1,
                    // status 1 gives "01 46 2E 00 01". GetModbusCmd is not consulted here.
                    short fnCode = 70;
                    p.cmd = string.Format("{0:X2} {1:X2} 2E 00 {2:X2}", io.netAddress, fnCode, CJCStatus);
                    byte[] rec0, byteCmd;
                    byteCmd = Protocol.ModbusStrToByte(p.cmd);
                    rec0 = new byte[1024];
                    errCode = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen,
                        rec0, ref responseTime);
                    if (errCode == (short)ErrorCode.Success)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec0, recLen);
                        errCode = (short)ErrorCode.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec0, recLen);
                    }
                    break;
                default:
                    // Protocols other than -1, 0, 1 and 3 send nothing.
                    errCode = (short)ErrorCode.UnknowFormat;
                    break;
            }
            return errCode;
        }

        /// <summary>
        /// Reads the CJC status into CJCStatus. Offline, the reply is rebuilt from the
        /// "CJC_ENABLE_STATUS" store entry. A valid reply rewrites that entry so a later offline
        /// read returns the same value.
        /// </summary>
        static public short GetCJCStatus(CIO io, ref CmdDebug p, ref short CJCStatus)
        {
            short recLen = 0;
            short errCode = 0;
            short responseTime = 0;

            p.cmdType = (short)CmdType.indirectcmd;
            p.cmdName = "CJC_ENABLE_STATUS";
            if (io.useProtocol < (short)1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;
                if (io.module.moduleType == -1) // 單機
                {
                    // Example: netAddress 1 gives "~01C", or "~01S2C" for slot 2.
                    cmd = string.Format("~{0:X2}C", io.netAddress);
                }
                else  // 遠端 1~7指令集
                {
                    cmd = string.Format("~{0:X2}S{1:X1}C", io.netAddress, io.slotLocate);
                }
                p.cmd = cmd;
                // For slotted or offline modules (but not remote8K), a reply is rebuilt from the
                // store. When online, this is then replaced by the real reply below.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string storedCmd = OffLineIO.GetCmd(io.slotLocate, "CJC_ENABLE_STATUS", ref index);
                    if (storedCmd == string.Empty || index < 0)
                        errCode = (short)ErrorCode.OffLineNoSendCmd;
                    else
                    {
                        // Example: stored "7EC121F" gives '!' from "21" and the value "1" from
                        // position 3, so the rebuilt reply is "!011" for netAddress 1.
                        string replyChar = Convert.ToChar(Convert.ToByte(storedCmd.Substring(
                            storedCmd.Length - 3, 2), 16)).ToString();
                        string storedValue = storedCmd.Substring(3, 1);
                        rec = string.Format("{0}{1:X2}{2}", replyChar, io.netAddress, storedValue);
                        errCode = (short)ErrorCode.Success;
                    }
                }                
                if (!io.isOffline)
                {
                    errCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }
                if (errCode == (short)ErrorCode.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;
                    if (rec[0] == '!')
                    {
                        // The status digit at position 3 is parsed as decimal, not hex. A
                        // non-digit makes Convert throw.
                        CJCStatus = Convert.ToInt16(rec.Substring(3, 1));
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string storedCmd = OffLineIO.GetCmd(io.slotLocate, "CJC_ENABLE_STATUS", ref index);
                            string value = rec.Substring(3);
                            // Example: reply "!011" stores "7EC121F", which is the layout the
                            // offline rebuild above expects.
                            storedCmd = "7EC" + value + "21F";
                            string updateReply = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate,
                                ref index, "CJC_ENABLE_STATUS", storedCmd);
                        }
                        errCode = (short)ErrorCode.Success;
                    }
                    else
                        errCode = (short)ErrorCode.ResponseFormatError;
                }
            }
            else
            {
                // Function 70 is the default. GetModbusCmd may change fnCode, but addr is not used
                // in the frame.
                ushort fnCode = 70;
                ushort addr = 0;
                string rec2 = string.Empty;
                if (!ModbusTool.GetModbusCmd(io, ref p, (short)-1, (ushort)1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                }
                // Example: netAddress 1 gives "01 46 2D 00", where 2D is the read sub-code paired
                // with SetCJCStatus's 2E.
                p.cmd = string.Format("{0:X2} {1:X2} 2D 00", io.netAddress, fnCode);
                byte[] rec0, byteCmd;
                byteCmd = Protocol.ModbusStrToByte(p.cmd);
                rec0 = new byte[1024];
                errCode = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen,
                    rec0, ref responseTime);
                if (errCode == (short)ErrorCode.Success)
                {
                    // The status is taken from byte 3 of the reply.
                    CJCStatus = rec0[3];
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(rec0, recLen);
                    errCode = (short)ErrorCode.Success;
                }
                else
                {
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(rec0, recLen);
                }
            }
            return errCode;
        }

        /// <summary>
        /// Writes a CJC offset as a raw integer for the module (chIndex -1) or for one channel. Get
        /// divides the value it reads back by 10 or 100, but this method sends it unscaled. p is
        /// replaced with a new CmdDebug.
        /// </summary>
        static public short SetCJCOffset(CIO io, ref CmdDebug p, short chIndex, short CJCOffset)
        {
            short recLen = 0;
            short errCode = 0;
            short responseTime = 0;

            p = new CmdDebug("");
            p.cmdType = (short)CmdType.writecmd;
            // The cmdName and store buffer name both depend on whether the offset is module-wide
            // (-1) or for a channel.
            if (chIndex == (short)-1)
                p.cmdName = "MODULE_CJC_OFFSET";
            else
                p.cmdName = Var.CHStr(chIndex) + "CJC_OFFSET";
            switch (io.useProtocol)
            {
                case (short)-1:
                case (short)0:
                    string cmd = string.Empty;
                    string rec = string.Empty;
                    if (io.module.moduleType == -1) // 單機
                    {
                        if (chIndex == (short)-1)
                        {
                            // The sign is sent as a separate character and the magnitude as four
                            // hex digits. Example: netAddress 1, offset -25 gives "$019-0019".
                            // Math.Abs on -32768 throws OverflowException.
                            if (CJCOffset >= 0)
                            {
                                cmd = string.Format("${0:X2}9+{1:X4}", io.netAddress, CJCOffset & 0xffff);
                            }
                            else
                            {
                                cmd = string.Format("${0:X2}9-{1:X4}", io.netAddress, Math.Abs(CJCOffset) & 0xffff);
                            }
                        }
                        else
                        {
                            if (CJCOffset >= 0)
                            {
                                // Example: offset 300, channel 2 gives "$019+012CC2".
                                cmd = string.Format("${0:X2}9+{1:X4}C{2:X1}", io.netAddress, CJCOffset & 0xffff, chIndex);
                            }
                            else
                            {
                                cmd = string.Format("${0:X2}9-{1:X4}C{2:X1}", io.netAddress, Math.Abs(CJCOffset) & 0xffff, chIndex);
                            }
                        }
                    }
                    else  // 遠端 1~7指令集
                    {
                        if (chIndex == (short)-1)
                        {
                            if (CJCOffset >= 0)
                            {
                                // Example: slot 2, offset 25 gives "$01S29+0019", and the
                                // per-channel form places "C" and the channel digit before "9".
                                cmd = string.Format("${0:X2}S{1:X1}9+{2:X4}", io.netAddress, io.slotLocate, CJCOffset & 0xffff);
                            }
                            else
                            {
                                cmd = string.Format("${0:X2}S{1:X1}9-{2:X4}", io.netAddress, io.slotLocate, Math.Abs(CJCOffset) & 0xffff);
                            }
                        }
                        else
                        {
                            if (CJCOffset >= 0)
                            {
                                cmd = string.Format("${0:X2}S{1:X1}C{2:X1}9+{3:X4}", io.netAddress, io.slotLocate, chIndex, CJCOffset & 0xffff);
                            }
                            else
                            {
                                cmd = string.Format("${0:X2}S{1:X1}C{2:X1}9-{3:X4}", io.netAddress, io.slotLocate, chIndex, Math.Abs(CJCOffset) & 0xffff);
                            }
                        }
                    }
                    p.cmd = cmd;
                    // For slotted or offline modules (but not remote8K), the command is stored
                    // under "MODULE_CJC_OFFSET" or "CH<n>_CJC_OFFSET". GetCJCOffset looks up the
                    // same names, so they must stay in step.
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        string cmdParam = cmd.Substring(3);
                        string bufferName = string.Empty;
                        if (chIndex == (short)-1)
                            bufferName = "MODULE_CJC_OFFSET";
                        else
                            bufferName = "CH" + chIndex + "_CJC_OFFSET";
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate,
                            ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), bufferName, cmdParam);
                        if (index < 0)
                            errCode = (short)ErrorCode.OffLineNoSendCmd;
                        else
                            errCode = (short)ErrorCode.Success;
                    }
                    // When online, the send result replaces the store result, and the reply must
                    // begin with '!'.
                    if (!io.isOffline)
                    {
                        errCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                    }
                    if (errCode == (short)ErrorCode.Success)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        if (rec[0] != '!')
                        {
                            errCode = (short)ErrorCode.ResponseFormatError;
                        }
                    }
                    break;
                case (short)1:
                case (short)3:
                    // The Modbus path uses function 70 with sub-code 2C. GetModbusCmd may change
                    // fnCode, but addr is not used.
                    short value = (short)0;
                    ushort fnCode = 70;
                    ushort addr = 0;
                    string tmpS1 = string.Empty;
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, (ushort)1, ref fnCode, ref addr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");                        
                    }
                    value = CJCOffset;                    
                    if (chIndex == (short)-1)
                    {
                        // The module frame sends the offset high byte first. Example: -25 is
                        // 0xFFE7, so netAddress 1 gives "01 46 2C 00 FF E7".
                        p.cmd = string.Format("{0:X2} {1:X2} 2C 00 {2:X2} {3:X2}", io.netAddress, fnCode, ((value >> 8) & 0xff), (value & 0xff));                                                
                    }
                    else
                    {
                        // Modules whose ID contains 7019 address channel n as 128+n and send both
                        // bytes. Example: channel 3 gives "2C 83 FF E7".
                        if (io.module.ID.IndexOf("7019") >= 0)
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 2C {2:X2} {3:X2} {4:X2}", io.netAddress, fnCode,
                               (128 + chIndex), ((value >> 8) & 0xff), (value & 0xff));
                        }
                        else
                        {
                            // Other modules send "00" and then only the low byte. Example: -25
                            // gives "E7", which GetCJCOffset reads back as sbyte -25.
                            p.cmd = string.Format("{0:X2} {1:X2} 2C {2:X2} 00 {3:X2}", io.netAddress, fnCode,
                                (128 + chIndex), (value & 0xff));                            
                        }
                    }
                    byte[] rec0,cmdByteArray;
                    cmdByteArray = Protocol.ModbusStrToByte(p.cmd);
                    rec0 = new byte[1024];
                    errCode = IOAPI.doModbusCmd(io, p, (short)cmdByteArray.Length, cmdByteArray, ref recLen, 
                        rec0, ref responseTime);
                    if (errCode == (short)ErrorCode.Success)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec0, recLen);
                        errCode = (short)ErrorCode.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec0, recLen);
                    }
                    break;
                default:
                    errCode = (short)ErrorCode.UnknowFormat;
                    break;
            }
            return errCode;
        }

        /// <summary>
        /// Reads a CJC offset for the module (chIndex -1) or one channel and scales it to
        /// CJCOffset. The scale is /100 for the module, /100 for channels on modules whose ID
        /// contains 7019 or 8019, and /10 for other channels. A valid ASCII reply refreshes the
        /// OffLineIO store. p is replaced with a new CmdDebug.
        /// </summary>
        static public short GetCJCOffset(CIO io, ref CmdDebug p, short chIndex, ref float CJCOffset)
        {
            short recLen = 0;
            short errCode = 0;
            short responseTime = 0;

            p = new CmdDebug("");
            p.cmdType = (short)CmdType.indirectcmd;
            if (chIndex == (short)-1)
                p.cmdName = "MODULE_CJC_OFFSET";
            else
                p.cmdName = Var.CHStr(chIndex) + "CJC_OFFSET";
            if (io.useProtocol < (short)1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;
                if (io.module.moduleType == -1) // 單機
                {
                    if (chIndex == (short)-1)
                    {
                        // Example: netAddress 1 gives "$019" for the module, or "$019C3" for
                        // channel 3.
                        cmd = string.Format("${0:X2}9", io.netAddress);
                    }
                    else
                    {
                        cmd = string.Format("${0:X2}9C{1:X1}", io.netAddress, chIndex);
                    }
                }
                else  // 遠端 1~7指令集
                {
                    if (chIndex == (short)-1)
                    {
                        cmd = string.Format("${0:X2}S{1:X1}9", io.netAddress, io.slotLocate);
                    }
                    else
                    {
                        // Example: slot 2, channel 3 gives "$01S2C39". Here the channel comes
                        // before the "9", unlike the standalone form.
                        cmd = string.Format("${0:X2}S{1:X1}C{2:X1}9", io.netAddress, io.slotLocate, chIndex);
                    }
                }
                p.cmd = cmd;
                // For slotted or offline modules (but not remote8K), a reply is rebuilt from the
                // store entry with the same buffer name SetCJCOffset uses.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;                        
                    string bufferName = string.Empty;
                    if (chIndex == (short)-1)
                        bufferName = "MODULE_CJC_OFFSET";
                    else
                        bufferName = "CH" + chIndex + "_CJC_OFFSET";
                    string storedCmd = OffLineIO.GetCmd(io.slotLocate, bufferName, ref index);
                    if (storedCmd == string.Empty || index < 0)
                        errCode = (short)ErrorCode.OffLineNoSendCmd;
                    else
                    {               
                        string replyChar = Convert.ToChar(Convert.ToByte(storedCmd.Substring(
                           storedCmd.Length - 3, 2), 16)).ToString();
                        // Five characters from position 3 are read, giving the sign plus four hex
                        // digits. Example: stored "249+012321F" rebuilds "!01+0123".
                        string storedValue = storedCmd.Substring(3, 5);
                        rec = string.Format("{0}{1:X2}{2}", replyChar, io.netAddress, storedValue);
                        errCode = (short)ErrorCode.Success;
                    }
                }
                // When online, the real reply replaces the rebuilt one.
                if (!io.isOffline)
                {
                    errCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }
                if (errCode == (short)ErrorCode.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;
                    if (rec[0] == '!')
                    {
                        // Four hex digits after the sign are parsed as an unsigned magnitude.
                        // Example: "!01+0123" gives 0x0123 = 291.
                        ushort value = Convert.ToUInt16(rec.Substring(4, 4), 16);
                        // The sign character decides the sign. If it is neither '+' nor '-',
                        // CJCOffset is left unchanged and Success is still returned.
                        if (rec.Substring(3, 1) == "+")
                        {
                            if (chIndex == (short)-1)
                            {
                                // Module offsets are in hundredths. Example: 291 gives 2.91.
                                CJCOffset = value / (float)100.0;
                            }
                            else
                            {
                                // Channel offsets are in hundredths for IDs containing 7019 or
                                // 8019 and in tenths otherwise. Example: 291 gives 29.1.
                                if (io.module.ID.IndexOf("7019") >= 0 || io.module.ID.IndexOf("8019") >= 0)
                                    CJCOffset = value / (float)100.0;
                                else
                                    CJCOffset = value / (float)10.0;
                            }
                        }
                        else if (rec.Substring(3, 1) == "-")
                        {
                            if (chIndex == (short)-1)
                            {
                                CJCOffset = value * -1 / (float)100.0;
                            }
                            else
                            {
                                if ( io.module.ID.IndexOf("7019") >= 0 || io.module.ID.IndexOf("8019") >= 0)
                                    CJCOffset = value * -1 / (float)100.0;
                                else
                                    CJCOffset = value * -1 / (float)10.0;
                            }
                        }
                        // The store is refreshed from the live or rebuilt reply, so a later
                        // offline read returns the same value.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        { 
                            int index = -1;                                                              
                            string bufferName = string.Empty;
                            if (chIndex == (short)-1)
                                bufferName = "MODULE_CJC_OFFSET";
                            else
                                bufferName = "CH" + chIndex + "_CJC_OFFSET";

                            string storedCmd = OffLineIO.GetCmd(io.slotLocate, bufferName, ref index);                                
                            string replyValue = rec.Substring(3);
                            // Example: reply "!01+0123" stores "249+012321F", or "249+0123C321F"
                            // for channel 3. The final "21" still sits two characters before the
                            // end, where the rebuild reads it.
                            if (chIndex == (short)-1)
                                storedCmd = "249" + replyValue + "21F";
                            else
                                storedCmd = "249" + replyValue + "C" + chIndex + "21F";
                            string updateReply = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate,
                                ref index, bufferName, storedCmd);
                        }
                        errCode = (short)ErrorCode.Success;
                    }
                    else
                        errCode = (short)ErrorCode.ResponseFormatError;
                }
            }
            else
            {
                // On Modbus, sub-code 2B reads what SetCJCOffset's 2C writes. Channels are
                // addressed as 128+n.
                short fnCode = 70;
                if (chIndex == (short)-1)
                {
                    // Example: netAddress 1 gives "01 46 2B 00" for the module, or "01 46 2B 83"
                    // for channel 3.
                    p.cmd = string.Format("{0:X2} {1:X2} 2B 00", io.netAddress, fnCode);
                }
                else
                {
                    p.cmd = string.Format("{0:X2} {1:X2} 2B {2:X2}", io.netAddress, fnCode,
                          (128 + chIndex));
                }
                byte[] rec0, cmdByteArray;
                cmdByteArray = Protocol.ModbusStrToByte(p.cmd);
                rec0 = new byte[1024];
                errCode = IOAPI.doModbusCmd(io, p, (short)cmdByteArray.Length, cmdByteArray, ref recLen,
                    rec0, ref responseTime);
                if (errCode == (short)ErrorCode.Success)
                {
                    short value = 0;
                    if (chIndex == (short)-1)
                    {
                        // Reply bytes 3 and 4 form a signed 16-bit value, high byte first.
                        // Example: 0xFF, 0x38 gives 65336, which as a short is -200, so the result
                        // is -2.00.
                        value = (short)(rec0[3] * 256 + rec0[4]);
                        CJCOffset = value / (float)100.0;                            
                    }
                    else
                    {
                        if (io.module.ID.IndexOf("7019") >= 0 || io.module.ID.IndexOf("8019") >= 0)
                        {
                            value = (short)(rec0[3] * 256 + rec0[4]);
                            CJCOffset = value / (float)100.0;
                        }
                        else
                        {
                            // For other modules, only byte 4 is used, as a signed byte in tenths.
                            // Example: 0xE7 gives -25, so the result is -2.5.
                            value = (short)rec0[4];
                            CJCOffset = (sbyte)value / (float)10.0;
                        }
                    }
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(rec0, recLen);
                    errCode = (short)ErrorCode.Success;                    
                }
                else
                {
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(rec0, recLen);
                }
            }
            // The error code is returned on both paths. CJCOffset is only set when the exchange
            // succeeded and the reply parsed.
            return errCode;
        }
    }
}
