/*
 * Builds, sends and decodes digital-output commands for one module described by a CIO, using
 * either an ASCII command protocol or Modbus. Each public method fills the passed CmdDebug with a
 * command type, a name, the command text, the reply text and the response time, and returns an
 * Int16 code in which 0 means success. io.useProtocol picks the path. At or below PROTOCOL_NORMAL
 * a string is formatted and sent through IOAPI.doDCONCmd. Otherwise ModbusTool.GetModbusCmd
 * supplies a function code and address for the ModFun helpers, or a raw frame is built and sent
 * through IOAPI.doModbusCmd. SetDOPowerON stores commands through OffLineIO, and ReadDO and
 * GetDOPowerON read those entries back to answer when the module is offline or sits in a slot.
 */
using System;

namespace LANNOTRA
{
    /// <summary>
    /// 定义 DI/O 功能函数
    /// </summary>
    public static partial class DIOProtocol
    {
        /// <summary>
        /// 写 DO 状态
        /// </summary>
        /// <param name="io">通讯IO</param>
        /// <param name="p">命令的信息体</param>
        /// <param name="doValue">写入的输出值</param>
        /// <returns>错误代码</returns>
        public static Int16 WriteDO(CIO io, ref CmdDebug p, UInt32 doValue)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 byteLen = 0;
            Int16 ret = 0;
            // byteLen is the byte count toByte derives from the DO channel count; the Modbus
            // branches split doValue into that many bytes, low byte first.
            byteLen = toByte(io.module.doCh);
            p.cmdType = (Int16)CmdType.CMD_TYPE_DO;
            p.cmdName = "DO";

            // Any protocol value at or below PROTOCOL_NORMAL takes the ASCII path; every higher
            // value takes the Modbus path.
            if (io.useProtocol <= ProtocolSpec.PROTOCOL_NORMAL)
            {
                string cmdStr = string.Empty;
                string responseStr = string.Empty;

                if (io.module.moduleType == ModuleType.MODULE_NORMAL)
                {
                    // For WDT03 a fixed "00" goes between the address and the value, so address
                    // 0x01 with value 0x3C gives "#01003C".
                    if (io.module.ID == "WDT03")
                    {
                        cmdStr = string.Format("#{0:X2}00{1:X2}", io.netAddress, doValue);
                    }
                    else if (io.module.ID == "7024U")
                    {
                        // For 7024U the value follows a literal "DO", so address 0x01 with value
                        // 0x3C gives "@01DO3C".
                        cmdStr = string.Format("@{0:X2}DO{1:X2}", io.netAddress, doValue);
                    }
                    else
                    {
                        // For other plain modules the hex width of the value grows with the
                        // channel count: 1 digit up to 4 channels, 2 up to 8, 4 up to 16, 6 up to
                        // 24, otherwise 8. For example address 0x01, doCh 16 and value 0xA5 give
                        // "@0100A5". These widths are minimums, so a value with more digits is
                        // printed in full.
                        if (io.module.doCh <= 4)
                            cmdStr = string.Format("@{0:X2}{1:X1}", io.netAddress, doValue);
                        else if (io.module.doCh > 4 && io.module.doCh <= 8)
                            cmdStr = string.Format("@{0:X2}{1:X2}", io.netAddress, doValue);
                        else if (io.module.doCh > 8 && io.module.doCh <= 16)
                            cmdStr = string.Format("@{0:X2}{1:X4}", io.netAddress, doValue);
                        else if (io.module.doCh > 16 && io.module.doCh <= 24)
                            cmdStr = string.Format("@{0:X2}{1:X6}", io.netAddress, doValue);
                        else
                            cmdStr = string.Format("@{0:X2}{1:X8}", io.netAddress, doValue);
                    }
                }
                else
                {
                    // Slot modules put "S" and the slot number after the address and mask the
                    // value to the chosen width. For example address 0x02, slot 3, doCh 8 and
                    // value 0x1FF give "#02S300FF".
                    if (io.module.doCh <= 8)
                        cmdStr = string.Format("#{0:X2}S{1}00{2:X2}", io.netAddress, io.slotLocate, doValue & 0xff);
                    else if (io.module.doCh > 8 && io.module.doCh <= 16)
                        cmdStr = string.Format("@{0:X2}S{1}{2:X4}", io.netAddress, io.slotLocate, doValue & 0xffff);
                    else
                        cmdStr = string.Format("@{0:X2}S{1}{2:X8}", io.netAddress, io.slotLocate, doValue);
                }

                // p.cmd is set before sending, so the debug record keeps the command text whatever
                // the send returns.
                p.cmd = cmdStr;

                // A nonzero result from doDCONCmd is returned as is, and p.rec and p.responseTime
                // are left untouched.
                ret = IOAPI.doDCONCmd(io, p, ref recLen, cmdStr,
                    ref responseStr, ref responseTime);

                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = responseStr;
                    // 7024U acknowledges with '!' and other modules with '>'. Any other first
                    // character gives error code 12, and a warning event about the host watchdog
                    // is raised when io.wdtTimeout is set.
                    if (io.module.ID == "7024U")
                    {
                        if (responseStr[0] == '!')
                        {
                            ret = 0;
                        }
                        else
                        {
                            if (io.wdtTimeout)
                            {
                                EventCenter.ConfigEvent(EventLevel.EVENT_WARNING, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                            }
                            ret = 12;
                        }
                    }
                    else
                    {
                        if (responseStr[0] == '>')
                        {
                            ret = 0;
                        }
                        else
                        {
                            if (io.wdtTimeout)
                            {
                                EventCenter.ConfigEvent(EventLevel.EVENT_WARNING, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                            }
                            ret = 12;
                        }
                    }
                }
                return ret;
            }
            else
            {
                // GetModbusCmd fills fnCode and addrRef from its table; false means there is no
                // entry, so a raw frame is built instead.
                UInt16 fnCode = 0;
                UInt16 addrRef = 0;
                if (ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addrRef) == false)
                {
                    //Modbus 
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    string doValueStr = string.Empty;
                    // The fallback frame is the standard Modbus write-multiple-coils function 0x0F
                    // starting at coil 0, with quantity doCh and data bytes low byte first. For
                    // example address 1, doCh 16 and doValue 0x1234 give "01 0F 00 00 00 10 02 34
                    // 12". The loop consumes doValue by dividing it by 256 on each pass.
                    for (int i = 0; i < byteLen; i++)
                    {
                        doValueStr += string.Format(" {0:X2}", doValue % 256 & 0xff);
                        doValue /= 256;
                    }
                    p.cmd = string.Format("{0:X2}", io.netAddress) + " 0F 00 00 00 " + string.Format("{0:X2} {1:X2}" + doValueStr, io.module.doCh, byteLen);
                    Byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                    Byte[] recvBytes = new Byte[1024];

                    // In this fallback the watchdog warning is raised on success and on failure
                    // alike whenever io.wdtTimeout is set, and the reply bytes are logged either
                    // way.
                    ret = IOAPI.doModbusCmd(io, p, (Int16)cmd.Length, cmd, ref recLen, recvBytes, ref responseTime);

                    if (ret == 0)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                        if (io.wdtTimeout) EventCenter.ConfigEvent(EventLevel.EVENT_WARNING, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        ret = 0;
                    }
                    else
                    {
                        if (io.wdtTimeout) EventCenter.ConfigEvent(EventLevel.EVENT_WARNING, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                    }
                }
                else //Modbus modWriteCoils
                {
                    // doValue is split into little-endian bytes for modWriteCoils at the table's
                    // addrRef, so 0x1234 with byteLen 2 becomes {0x34, 0x12}.
                    Byte[] byteArr = new Byte[byteLen];
                    for (int i = 0; i < byteLen; i++)
                    {
                        byteArr[i] = (Byte)(doValue % 256 & 0xff);
                        doValue /= 256;
                    }

                    ret = ModFun.modWriteCoils(io, ref p, addrRef, io.module.doCh, byteLen, byteArr);

                    if (ret == 0)
                    {
                        // Here the watchdog warning is raised only when the write succeeded.
                        if (io.wdtTimeout) EventCenter.ConfigEvent(EventLevel.EVENT_WARNING, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        ret = 0;
                    }
                }
                return ret;
            }

        }

        /// <summary>
        /// 写 DO Bit 状态
        /// </summary>
        /// <param name="io">通讯IO</param>
        /// <param name="p">命令的信息体</param>
        /// <param name="chIndex">通道，为数据位的对应值</param>
        /// <param name="bitValue">位值，为0时写0，否则写1</param>
        /// <returns>错误代码</returns>
        public static Int16 WriteDOBit(CIO io, ref CmdDebug p, Int32 chIndex, Int32 bitValue)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 byteLen = 0;
            Int16 ret = 0;
            byteLen = toByte(io.module.doCh);
            p.cmdType = (Int16)CmdType.CMD_TYPE_DO;
            // The command name is prefixed with Var.CHStr of the channel, so the debug record
            // shows which bit was written.
            p.cmdName = Var.CHStr(chIndex) + "DO_BIT";

            if (io.useProtocol <= ProtocolSpec.PROTOCOL_NORMAL)
            {
                string cmdStr = string.Empty;
                string responseStr = string.Empty;

                if (io.module.moduleType == ModuleType.MODULE_NORMAL)
                {
                    // Plain modules pick a letter group for each block of 8 channels and send the
                    // index within that block. For example chIndex 10 falls in group B at index 2,
                    // so address 1 with bitValue 1 gives "#01B201". From 32 upward the full index
                    // is sent as 3 hex digits after "SC", so chIndex 40 with bitValue 1 gives
                    // "#01SC0281". In the ASCII path bitValue is formatted as given and is not
                    // reduced to 0 or 1.
                    if (chIndex < 8)
                        cmdStr = string.Format("#{0:X2}A{1:X1}{2:X2}", io.netAddress, chIndex, bitValue);
                    else if (chIndex >= 8 && chIndex < 16)
                        cmdStr = string.Format("#{0:X2}B{1:X1}{2:X2}", io.netAddress, chIndex - 8, bitValue);
                    else if (chIndex >= 16 && chIndex < 24)
                        cmdStr = string.Format("#{0:X2}C{1:X1}{2:X2}", io.netAddress, chIndex - 16, bitValue);
                    else if (chIndex >= 24 && chIndex < 32)
                        cmdStr = string.Format("#{0:X2}D{1:X1}{2:X2}", io.netAddress, chIndex - 24, bitValue);
                    else if (chIndex >= 32)
                        cmdStr = string.Format("#{0:X2}SC{1:X3}{2:X1}", io.netAddress, chIndex, bitValue);
                }
                else
                {
                    // Slot modules choose the format by the sum of DI and DO channels. Up to 16,
                    // address 1, slot 2, chIndex 5 and bitValue 1 give "#01S21501". From 17 to 32
                    // the same values give "@01S2SC0501", with chIndex in two hex digits.
                    if (io.module.diCh + io.module.doCh <= 16)
                    {
                        cmdStr = "#{0:X2}S{1:X1}1{2:X1}0{3:X1}";
                        cmdStr = string.Format(cmdStr, io.netAddress, io.slotLocate, chIndex, bitValue);
                    }
                    else if (io.module.diCh + io.module.doCh > 16 && io.module.diCh + io.module.doCh <= 32)
                    {
                        cmdStr = "@{0:X2}S{1:X1}SC{2:X2}0{3:X1}";
                        cmdStr = string.Format(cmdStr, io.netAddress, io.slotLocate, chIndex, bitValue);
                    }
                }

                p.cmd = cmdStr;

                ret = IOAPI.doDCONCmd(io, p, ref recLen, cmdStr, ref responseStr, ref responseTime);

                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = responseStr;
                    // Only '>' counts as success here for every module ID, unlike WriteDO, which
                    // expects '!' from 7024U.
                    if (responseStr[0] == '>')
                    {
                        ret = 0;
                    }
                    else
                    {
                        if (io.wdtTimeout) EventCenter.ConfigEvent(EventLevel.EVENT_WARNING, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        ret = 12;
                    }
                }
            }
            else
            {
                UInt16 fnCode = 0;
                UInt16 addrRef = 0;
                // GetModbusCmd is given the channel index here rather than -1, so the addrRef it
                // returns refers to that single coil.
                if (ModbusTool.GetModbusCmd(io, ref p, (Int16)chIndex, 1, ref fnCode, ref addrRef) == false)
                {
                    //Modbus 
                    Document.TLog(io.module.ID, p.cmdName + " not supported");

                    // The fallback uses the standard Modbus write-single-coil function 0x05. The
                    // coil address is chIndex in one hex byte after a 00 high byte, and FF 00
                    // means on while 00 00 means off. For example address 1, chIndex 10 and a
                    // nonzero bitValue give "01 05 00 0A FF 00".
                    if (bitValue == 0)
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 05 00 " + string.Format("{0:X2}", chIndex) + " 00 00";
                    else
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 05 00 " + string.Format("{0:X2}", chIndex) + " FF 00";

                    Byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                    Byte[] recvBytes = new Byte[1024];
                    ret = IOAPI.doModbusCmd(io, p, (Int16)cmd.Length, cmd, ref recLen, recvBytes, ref responseTime);

                    if (ret == 0)
                    {
                        if (io.wdtTimeout) EventCenter.ConfigEvent(EventLevel.EVENT_WARNING, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                        // Success returns 0 at once; a failure falls through to the final return
                        // with doModbusCmd's nonzero code.
                        return 0;
                    }
                    else
                    {
                        if (io.wdtTimeout) EventCenter.ConfigEvent(EventLevel.EVENT_WARNING, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                    }
                }
                else //Modbus modWriteSingleCoil
                {
                    // Any nonzero bitValue writes the coil on, matching the fallback frame above.
                    if (bitValue == 0)
                        ret = ModFun.modWriteSingleCoil(io, ref p, addrRef, false);
                    else
                        ret = ModFun.modWriteSingleCoil(io, ref p, addrRef, true);
                }
            }
            return ret;
        }
        

        /// <summary>
        /// 读 DO 状态
        /// </summary>
        /// <param name="io">通讯IO</param>
        /// <param name="p">命令的信息体</param>
        /// <param name="doValue">保存读取的回读值</param>
        /// <param name="doBitArr">输出状态数组</param>
        /// <returns>错误代码</returns>
        public static Int16 ReadDO(CIO io, ref CmdDebug p, ref UInt32 doValue, Byte[] doBitArr)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 byteLen = 0;
            Int16 ret = 0;
            // Below 8 channels byteLen is forced to 1, so the parsers take two hex digits or one
            // coil byte.
            byteLen = toByte(io.module.doCh);
            if (io.module.doCh < 8) byteLen = 1;
            p.cmdType = (Int16)CmdType.CMD_TYPE_SY;
            p.cmdName = "DO";
            // doValue is cleared because the Modbus branches build it with +=.
            doValue = 0;
            if (io.useProtocol <= ProtocolSpec.PROTOCOL_NORMAL)
            {
                string cmdStr = string.Empty;
                string responseStr = string.Empty;

                if (io.module.moduleType == ModuleType.MODULE_NORMAL)
                {
                    // WDT03 is read with "$AA6" and other plain modules with "@AA"; slot modules
                    // use "$AAS{slot}6".
                    if (io.module.ID == "WDT03")
                        cmdStr = string.Format("${0:X2}6", io.netAddress);
                    else
                        cmdStr = string.Format("@{0:X2}", io.netAddress);
                }
                else
                {
                    cmdStr = string.Format("${0:X2}S{1}6", io.netAddress, io.slotLocate);
                }

                p.cmd = cmdStr;

                // The reply can be built from the stored DO_POWER_ON_VALUE command. For a stored
                // string of length n, the two characters at n-3 and n-2 are parsed as a hex byte
                // whose character becomes the reply head, and the n-5 characters from index 2
                // become the value, with the address inserted between them. A missing entry, a
                // negative index or a remote8K module gives error code 15.
                if (io.slotLocate >= 0 || io.isOffline == true)
                {
                    if (io.module.remote8K == false)
                    {
                        int index = -1;
                        string offlineStr = OffLineIO.GetCmd(io.slotLocate, "DO_POWER_ON_VALUE", ref index);
                        if (offlineStr == String.Empty || index < 0)
                            ret = 15;
                        else
                        {
                            string replyHead = Convert.ToChar(Convert.ToByte(offlineStr.Substring(offlineStr.Length - 3, 2), 16)).ToString();
                            string outPutValueStr = offlineStr.Substring(2, offlineStr.Length - 5);
                            responseStr = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, outPutValueStr);
                            ret = 0;
                        }
                    }
                    else
                        ret = 15;
                }
                // When the module is online this call replaces both ret and responseStr, so the
                // stored-command reply and any code 15 set above matter only offline.
                if (io.isOffline == false)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmdStr,
                    ref responseStr, ref responseTime);
                }

                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = responseStr;
                    // WDT03 replies with '!' and the value starts at index 1. Other plain modules
                    // reply with '>', and a reply shorter than 1 + byteLen*2 gives code 12 with
                    // doValue left at 0. For example ">00A5" with byteLen 2 gives 0x00A5.
                    if (io.module.moduleType == ModuleType.MODULE_NORMAL)
                    {
                        if (io.module.ID == "WDT03")
                        {
                            if (responseStr[0] == '!')
                            {
                                doValue = Convert.ToUInt32(responseStr.Substring(1, byteLen * 2), 16);
                                ret = 0;
                            }
                            else
                                return 12;
                        }
                        else
                        {
                            if (responseStr[0] == '>')
                            {
                                if (responseStr.Length < 1 + byteLen * 2)
                                {
                                    ret = 12;
                                }
                                else
                                {
                                    doValue = Convert.ToUInt32(responseStr.Substring(1, byteLen * 2), 16);
                                }
                            }
                            else
                                return 12;
                        }
                    }
                    else
                    {
                        // Slot replies skip the '!' and the two address digits, so "!01A5" with
                        // byteLen 1 gives Substring(3, 2) = "A5", that is 0xA5.
                        if (responseStr[0] == '!')
                        {
                            doValue = Convert.ToUInt32(responseStr.Substring(3, byteLen * 2), 16);
                            ret = 0;
                        }
                        else
                            return 12;
                    }
                    //转换数据值成BIT数组值doBitArr
                    Protocol.toBinary(doValue, io.module.doCh, doBitArr);
                } 
            }
            else
            {
                UInt16 fnCode = 0;
                UInt16 addrRef = 0;
                if (ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addrRef) == false)
                {
                    //Modbus 
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // The fallback uses the standard Modbus read-coils function 0x01 from coil 0,
                    // with quantity doCh in one hex byte, for example "01 01 00 00 00 08".
                    p.cmd = string.Format("{0:X2}", io.netAddress) + " 01 00 00 00 " + string.Format("{0:X2}", io.module.doCh);
                    Byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                    Byte[] recvBytes = new Byte[1024];

                    ret = IOAPI.doModbusCmd(io, p, (Int16)cmd.Length, cmd, ref recLen, recvBytes, ref responseTime);

                    if (ret == 0)
                    {
                        // Coil data is read from recvBytes[3] onward, with byte i shifted left by
                        // 8*i, so bytes 0x34 then 0x12 give 0x1234.
                        for (int i = 0; i < byteLen; i++)
                            doValue += (UInt32)(recvBytes[3 + i] << (i * 8));
                        //转换数据值成BIT数组值doBitArr
                        Protocol.toBinary(doValue, io.module.doCh, doBitArr);
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                    }
                }
                else //Modbus modReadCoils
                {
                    // modReadCoils fills a byteLen-sized buffer whose data starts at index 0,
                    // unlike the raw fallback frame.
                    Byte[] recvBytes = new Byte[byteLen];

                    ret = ModFun.modReadCoils(io, ref p, fnCode, addrRef, io.module.doCh, byteLen, recvBytes);

                    if (ret == 0)
                    {
                        for (int i = 0; i < byteLen; i++)
                            doValue += (UInt32)(recvBytes[i] << (i * 8));
                        //转换数据值成BIT数组值doBitArr
                        Protocol.toBinary(doValue, io.module.doCh, doBitArr);
                    }
                }
            }
            return ret;

        }

        /// <summary>
        /// 设置上电启动时的输出状态
        /// </summary>
        /// <param name="io">通讯IO</param>
        /// <param name="p">命令的信息体</param>
        /// <param name="poweron">要设置的输出值的数据值</param>
        /// <returns>错误代码</returns>
        public static Int16 SetDOPowerON(CIO io, ref CmdDebug p, UInt32 poweron)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 byteLen = 0;
            Int16 ret = 0;
            byteLen = toByte(io.module.doCh);
            // The type is CM here, while the two read methods use SY and the plain writes use DO.
            p.cmdType = (Int16)CmdType.CMD_TYPE_CM;
            p.cmdName = "DO_POWER_ON";
            if (io.useProtocol <= ProtocolSpec.PROTOCOL_NORMAL)
            {
                string cmdStr = string.Empty;
                string responseStr = string.Empty;

                if (io.module.moduleType == ModuleType.MODULE_NORMAL)
                {
                    // The command sent online holds only the address and, for slot modules, the
                    // slot; poweron itself appears only in the OffLineIO entries written below.
                    cmdStr = string.Format("~{0:X2}5P", io.netAddress);
                }
                else
                {
                    cmdStr = string.Format("~{0:X2}S{1}5P", io.netAddress, io.slotLocate);
                }

                p.cmd = cmdStr;


                // When the module is offline or in a slot, and is not remote8K, three entries are
                // written to the stored-command table; otherwise the code is 15.
                if (io.slotLocate >= 0 || io.isOffline == true)
                {
                    if (io.module.remote8K == false)
                    {
                        int index = -1;
                        string setdo = string.Empty;
                        string cmdcompare = string.Empty;
                        // setdo and cmdcompare are formatted by channel count. Up to 8 channels
                        // cmdcompare is the value in two digits followed by "00", so doCh 4 and
                        // poweron 5 give setdo "5" and cmdcompare "0500".
                        if (io.module.doCh <= 4)
                        {
                            setdo = string.Format("{0:X1}", poweron);
                            cmdcompare = string.Format("{0:X2}00", poweron);
                        }
                        else if (io.module.doCh > 4 && io.module.doCh <= 8)
                        {
                            setdo = string.Format("{0:X2}", poweron);
                            cmdcompare = string.Format("{0:X2}00", poweron);
                        }
                        else if (io.module.doCh > 8 && io.module.doCh <= 16)
                        {
                            // For 87057, 87061 and 87037 cmdcompare stores the two bytes swapped,
                            // so 0x1234 becomes "3412" while setdo stays "1234". GetDOPowerON
                            // reverses this swap for the same IDs.
                            if (io.module.ID == "87057" || io.module.ID == "87061" || io.module.ID == "87037")
                                cmdcompare = string.Format("{0:X2}{1:X2}", poweron & 0xff, (poweron >> 8) & 0xff);
                            else
                                cmdcompare = string.Format("{0:X4}", poweron);
                            setdo = string.Format("{0:X4}", poweron);
                        }
                        else if (io.module.doCh > 16 && io.module.doCh <= 24)
                        {
                            cmdcompare = string.Format("{0:X6}", poweron);
                            setdo = cmdcompare;
                        }
                        else if (io.module.doCh > 24)
                        {
                            cmdcompare = string.Format("{0:X8}", poweron);
                            setdo = cmdcompare;
                        }
                        // Each SetCmd call passes the hex code of a reply-head character: "40" for
                        // '@' and "7E" for '~'. For every branch here the COMPARE_DO_POWER entry
                        // is written with cmdcompare.
                        if (io.module.doCh <= 4)
                        {
                            if (io.module.ID == "87211" || io.module.ID == "GPS721")
                                responseStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('@')), "COMPARE_DO_POWER", cmdcompare);

                            else
                                responseStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('@')), "COMPARE_DO_POWER", cmdcompare);
                        }
                        else
                        {
                            responseStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('@')), "COMPARE_DO_POWER", cmdcompare);
                        }


                        // The DO_POWER_ON_VALUE entry is the one ReadDO reads offline. The EEP
                        // entry stores "6P" followed by setdo. Only the index left by the last
                        // SetCmd call decides between code 15 and 0.
                        responseStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('@')), "DO_POWER_ON_VALUE", setdo);
                        responseStr = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('~')), "SET_DO_POWER_ON_VALUE_EEP", "6P" + setdo);
                        if (index < 0)
                            ret = 15;
                        else
                            ret = 0;
                    }
                    else
                        ret = 15;
                }
                // Online, this call replaces ret and responseStr. A reply starting with '!' gives
                // 0; any other reply gives 12.
                if (io.isOffline == false)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmdStr,
                    ref responseStr, ref responseTime);
                }

                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = responseStr;
                    if (responseStr.Substring(0, 1) == "!")
                    {
                        return 0;
                    }
                    else
                    {
                        return 12;
                    }
                }
                else
                {
                    return ret;
                }
            }
            else
            {
                UInt16 fnCode = 0;
                UInt16 addrRef = 0;
                if (ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addrRef) == false)
                {
                    //Modbus 
                    Document.TLog(io.module.ID, p.cmdName + " not supported");

                    // If the table has no entry, module IDs containing "LC" or "SC", or equal to
                    // "7024U", write coils from address 0xA0 with poweron split low byte first.
                    if (io.module.ID.IndexOf("LC") >= 0 || io.module.ID.IndexOf("SC") >= 0 || io.module.ID == "7024U")
                    {
                        addrRef = 0xa0;
                        Byte[] byteArr = new Byte[byteLen];
                        for (int i = 0; i < byteLen; i++)
                        {
                            byteArr[i] = (Byte)((poweron >> (8 * i)) & 0xff);
                        }
                        ret = ModFun.modWriteCoils(io, ref p, addrRef, io.module.doCh, byteLen, byteArr);
                        if (ret == 0)
                        {
                            ret = 0;
                        }
                    }
                    else
                    {
                        // Other modules get a raw frame "AA 46 27" followed by space-separated
                        // bytes, low byte first. For example address 1, byteLen 2 and poweron
                        // 0x1234 give "01 46 27 34 12".
                        string doValueStr = string.Empty;
                        for (int i = 0; i < byteLen; i++)
                        {
                            if (i == byteLen - 1)
                                doValueStr += string.Format("{0:X2}", (poweron >> (8 * i)) & 0xff);
                            else
                                doValueStr += string.Format("{0:X2} ", (poweron >> (8 * i)) & 0xff);

                        }
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 46 27 " + doValueStr;
                        Byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                        Byte[] recvBytes = new Byte[1024];

                        ret = IOAPI.doModbusCmd(io, p, (Int16)cmd.Length, cmd, ref recLen, recvBytes, ref responseTime);

                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                        }
                    }
                }
                else //Modbus modWriteCoils 
                {
                    // When the table returns function 0x46 the same raw frame is sent. Module 7045
                    // puts the high byte first, so 0x1234 gives "01 46 27 12 34".
                    if (fnCode == 0x46)
                    {
                        string doValueStr = string.Empty;
                        if (io.module.ID == "7045")
                        {
                            doValueStr = string.Format("{0:X2} ", (poweron >> 8) & 0xff) + string.Format("{0:X2}", poweron & 0xff);
                        }
                        else
                        {
                            for (int i = 0; i < byteLen; i++)
                            {
                                if (i == byteLen - 1)
                                    doValueStr += string.Format("{0:X2}", (poweron >> (8 * i)) & 0xff);
                                else
                                    doValueStr += string.Format("{0:X2} ", (poweron >> (8 * i)) & 0xff);
                            }
                        }
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 46 27 " + doValueStr;
                        Byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                        Byte[] recvBytes = new Byte[1024];

                        ret = IOAPI.doModbusCmd(io, p, (Int16)cmd.Length, cmd, ref recLen, recvBytes, ref responseTime);

                        if (ret == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                        }
                    }
                    else
                    {
                        // For any other table function the value goes through modWriteCoils at the
                        // table's addrRef.
                        Byte[] byteArr = new Byte[byteLen];
                        for (int i = 0; i < byteLen; i++)
                        {
                            byteArr[i] = (Byte)((poweron >> (8 * i)) & 0xff);
                        }
                        ret = ModFun.modWriteCoils(io, ref p, addrRef, io.module.doCh, byteLen, byteArr);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// 获取设置上电启动时的输出状态
        /// </summary>
        /// <param name="io"> 通讯IO</param>
        /// <param name="p">命令的信息体</param>
        /// <param name="poweron">读取的上电输出值的数据值</param>
        /// <param name="bitArr">通道状态</param>
        /// <returns>错误代码</returns>
        public static Int16 GetDOPowerON(CIO io, ref CmdDebug p, ref UInt32 poweron, Byte[] bitArr)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            string firmware = string.Empty;
            Int16 jumper = 0;
            Int16 ret = 0;
            Int16 byteLen = 0;
            byteLen = toByte(io.module.doCh);
            // As in ReadDO, fewer than 8 channels forces byteLen to 1; poweron is cleared because
            // the Modbus branches build it with +=.
            if (io.module.doCh < 8) byteLen = 1;
            poweron = 0;
            p.cmdType = (Int16)CmdType.CMD_TYPE_SY;
            p.cmdName = "DO_POWER_ON";

            if (io.useProtocol <= ProtocolSpec.PROTOCOL_NORMAL)
            {
                string cmdStr = string.Empty;
                string responseStr = string.Empty;

                if (io.module.moduleType == ModuleType.MODULE_NORMAL)
                {
                    // "~AA4P" reads the power-on value; slot modules add "S" and the slot number.
                    cmdStr = string.Format("~{0:X2}4P", io.netAddress);
                }
                else
                {
                    cmdStr = string.Format("~{0:X2}S{1}4P", io.netAddress, io.slotLocate);
                }

                p.cmd = cmdStr;

                // Offline or in a slot, the reply is rebuilt from the stored COMPARE_DO_POWER
                // entry with the same slicing as in ReadDO, but always with a '!' head. For
                // tDA1P1R1 and LC221 a "0" precedes the value and "00" follows it.
                if (io.slotLocate >= 0 || io.isOffline == true)
                {
                    if (io.module.remote8K == false)
                    {
                        int index = -1;
                        string cmpstr = OffLineIO.GetCmd(io.slotLocate, "COMPARE_DO_POWER", ref index);
                        if (cmpstr == String.Empty || index < 0)
                            ret = 15;
                        else
                        {
                            string replyHead = Convert.ToChar(Convert.ToByte(cmpstr.Substring(cmpstr.Length - 3, 2), 16)).ToString();
                            string cmpValueStr = cmpstr.Substring(2, cmpstr.Length - 5);
                            if (io.module.ID == "tDA1P1R1" || io.module.ID == "LC221")
                                responseStr = string.Format("{0}{1:X2}0{2}00", "!", io.netAddress, cmpValueStr);
                            else
                                responseStr = string.Format("{0}{1:X2}{2}", "!", io.netAddress, cmpValueStr);
                            ret = 0;
                        }
                    }
                    else
                        ret = 15;
                }
                // Online, this call replaces ret and responseStr, so the rebuilt reply is used
                // only offline.
                if (io.isOffline == false)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmdStr,
                    ref responseStr, ref responseTime);
                }

                if (ret == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = responseStr;
                    if (responseStr.Substring(0, 1) == "!")
                    {
                        // 87211 and GPS721 carry a single hex digit at index 3.
                        if (io.module.ID == "87211" || io.module.ID == "GPS721")
                        {
                            poweron = Convert.ToUInt32(responseStr.Substring(3, 1), 16);
                        }
                        else if (io.module.doCh > 8 && io.module.doCh <= 16)
                        {
                            if (io.module.ID == "87057" || io.module.ID == "87061" || io.module.ID == "87037")
                            {
                                // The firmware text is split on '.'; two parts are read as hex and
                                // combined as (first << 8) + second, and a single part is parsed
                                // as hex with TryParse, which leaves 0 on failure. Offline the
                                // version is taken as 0.
                                UInt32 fwVersion = 0;
                                if (io.isOffline == true)
                                    fwVersion = 0;
                                else
                                {
                                    Protocol.GetFirmware(io, ref firmware);
                                    string[] versionParts = firmware.Split('.');
                                    fwVersion = 0;
                                    if (versionParts.Length == 2)
                                        fwVersion = (Convert.ToUInt32(versionParts[0], 16) << 8) + Convert.ToUInt32(versionParts[1], 16);
                                    else if (versionParts.Length == 1)
                                        UInt32.TryParse(firmware, System.Globalization.NumberStyles.HexNumber, null, out fwVersion);
                                }
                                // Below 0xA200, that is first part A2 and second part 00, the two
                                // value bytes are swapped. For example "!013412" gives "12" +
                                // "34", that is 0x1234, which undoes the swapped cmdcompare stored
                                // by SetDOPowerON.
                                if (fwVersion < 0xA200)
                                {
                                    poweron = Convert.ToUInt32(responseStr.Substring(5, 2) + responseStr.Substring(3, 2), 16);
                                }
                                else
                                {
                                    // From 0xA200 up, bit 0x04 of the flag read by
                                    // GetDIReverseFlag selects the swapped reading when set and
                                    // the straight four digits when clear.
                                    CmdDebug cmd2 = new CmdDebug("GetDIReverseFlag");
                                    GetDIReverseFlag(io, ref cmd2, ref jumper);
                                    if ((jumper & 0x04) == 0x04)
                                    {
                                        poweron = Convert.ToUInt32(responseStr.Substring(5, 2) + responseStr.Substring(3, 2), 16);
                                    }
                                    else
                                    {
                                        poweron = Convert.ToUInt32(responseStr.Substring(3, 4), 16);
                                    }
                                }
                            }
                            else
                            {
                                poweron = Convert.ToUInt32(responseStr.Substring(3, 4), 16);
                            }
                        }
                        else
                        {
                            // All other modules take byteLen*2 hex digits after '!' and the
                            // address, so "!01A5" with byteLen 1 gives 0xA5.
                            poweron = Convert.ToUInt32(responseStr.Substring(3, byteLen * 2), 16);
                        }
                        Protocol.toBinary(poweron, io.module.doCh, bitArr);
                        return 0;
                    }
                    else
                    {
                        return 12;
                    }
                }
                else
                {
                    return ret;
                }
            }                     
            else
            {
                // fnCode and addrRef are preset to 0x01 and 0xA0 before GetModbusCmd, which may
                // replace them.
                UInt16 fnCode = 0x01;
                UInt16 addrRef = 0xa0;

                if (ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addrRef) == false)
                {
                    //Modbus 
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // If the table has no entry, LC, SC and 7024U modules read coils from 0xA0.
                    // The four-byte buffer holds byteLen values up to 4, and the bytes are
                    // assembled low byte first.
                    if (io.module.ID.IndexOf("LC") >= 0 || io.module.ID.IndexOf("SC") >= 0 || io.module.ID == "7024U")
                    {
                        fnCode = 0x01;
                        addrRef = 0xa0;
                        Byte[] recvBytes = new Byte[4];
                        ret = ModFun.modReadCoils(io, ref p, fnCode, addrRef, io.module.doCh, byteLen, recvBytes);

                        if (ret == 0)
                        {
                            for (int i = 0; i < byteLen; i++)
                            {
                                poweron += (UInt32)(recvBytes[i] << (i * 8));
                            }
                            Protocol.toBinary(poweron, io.module.doCh, bitArr);
                            ret = 0;
                        }
                    }
                    else
                    {
                        // Other modules send the raw frame "AA 46 28"; the value is read from
                        // recvBytes[3] onward, low byte first, so 0x34 then 0x12 give 0x1234.
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 46 28";
                        Byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                        Byte[] recvBytes = new Byte[1024];

                        ret = IOAPI.doModbusCmd(io, p, (Int16)cmd.Length, cmd, ref recLen, recvBytes, ref responseTime);

                        if (ret == 0)
                        {
                            for (int i = 0; i < byteLen; i++)
                                poweron += (UInt32)(recvBytes[3 + i] << (i * 8));
                            //转换数据值成BIT数组值doBitArr
                            Protocol.toBinary(poweron, io.module.doCh, bitArr);
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                        }
                    }
                }
                else // modReadCoils
                {
                    if (fnCode == 0x46)
                    {
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 46 28";
                        Byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                        Byte[] recvBytes = new Byte[1024];

                        ret = IOAPI.doModbusCmd(io, p, (Int16)cmd.Length, cmd, ref recLen, recvBytes, ref responseTime);

                        if (ret == 0)
                        {
                            // Module 7045 returns the high byte first: recvBytes[3] = 0x12 and
                            // recvBytes[4] = 0x34 give 0x1234.
                            if (io.module.ID == "7045")
                                poweron = (UInt32)(recvBytes[3] << 8) + recvBytes[4];
                            else
                            {
                                for (int i = 0; i < byteLen; i++)
                                    poweron += (UInt32)(recvBytes[3 + i] << (i * 8));
                            }
                            //转换数据值成BIT数组值doBitArr
                            Protocol.toBinary(poweron, io.module.doCh, bitArr);
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                            ret = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(recvBytes, recLen);
                        }
                    }
                    else
                    {
                        // For any other table function, modReadCoils uses the table's fnCode and
                        // addrRef, with the same four-byte buffer and low-byte-first assembly.
                        Byte[] recvBytes = new Byte[4];
                        ret = ModFun.modReadCoils(io, ref p, fnCode, addrRef, io.module.doCh, byteLen, recvBytes);

                        if (ret == 0)
                        {
                            for (int i = 0; i < byteLen; i++)
                            {
                                poweron += (UInt32)(recvBytes[i] << (i * 8));
                            }
                            Protocol.toBinary(poweron, io.module.doCh, bitArr);
                            ret = 0;
                        }
                    }
                }
                return ret;
            }
        }
    }
}
