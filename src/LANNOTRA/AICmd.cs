using System;

namespace LANNOTRA
{
    /// <summary>
    /// Reads one analog input channel over either DCON ASCII or Modbus, chosen by io.useProtocol.
    /// Returns a status code: 0 means success, 19 under range and 20 over range.
    /// </summary>
    public static class AICmd
    {
        //Read the specified analog input value
        //  Input : 
        //      io, the instance of module
        //      lPara[0], iCh, the Channel of Analog Input you want to read
        //      lPara[1], binFormat, the data format of the response (2 for hex).  
        //      lPara[2], inputRange, the range of Analog Input
        //                1~23,32~47, Analog Inputs; 24~25,96~108, Thermocouple Inoputs; 26,112~119, RTD Inputs; 27,28,120~121, Thermistor Inputs
        //                37,56~58, 0~20mA; 38, -20mA~+20mA; 40, 0~1mA, 53~55, 4~20mA; 7, 268~272, -100mV~+100mV; 
        //  Output :
        //      lPara[3],up, on success, store the raw data from module
        //           
        //      fPara[0], on success, value of the specified analog input
        //Returns: 0, on success.
        public static short ReadAI(CIO io, ref CmdDebug p, int[] lPara, float[] fPara)
        {
            short rc = 0;
            short recLen = 0;
            short responseTime = 0;
            short iCh, binFormat, inputRange;
            string cmd=string.Empty;
            string rsp=string.Empty;
      
            iCh = (short)lPara[0];
            binFormat = (short)lPara[1];
            inputRange = (short)lPara[2];
            // p is replaced with a fresh CmdDebug, so whatever the caller passed in is discarded.
            // After the call the caller reads p for the command sent, the reply and the response
            // time.
            p = new CmdDebug("");
            p.cmdType = -1;
            p.cmdName = Var.CHStr(iCh) + "AI";

        
            // Any useProtocol value below 1 takes the DCON ASCII path; 1 and above take the Modbus
            // path.
            if (io.useProtocol < 1) //not Modbus
            {
                // moduleType -1 uses plain "#AA" addressing; any other value addresses a slot with
                // "#AASiCc". Example: netAddress 0x01, slotLocate 2 and iCh 5 on a module with at
                // most 16 channels give "#01S2C5".
                if (io.module.moduleType == -1)
                {
                    // Modules with more than 16 channels need two hex digits for the channel,
                    // smaller ones need one. Example with netAddress 0x01: iCh 5 on an 8-channel
                    // module gives "#015", and iCh 20 on a 32-channel module gives "#0114".
                    if (io.module.aiCh > 2 && io.module.aiCh <= 16)
                        cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X1}", iCh);
                    else if (io.module.aiCh > 16)
                        cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X2}", iCh);
                    else
                    {
                        // Modules with two or fewer channels get a channel digit only when their
                        // ID contains "87016" or matches one of the IDs below. Every other such
                        // module is always sent "#AA" with no channel, whatever iCh is.
                        if (io.module.ID.IndexOf("87016") >= 0)
                            cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X1}", iCh);
                        else
                        {
                            if (io.module.ID == "7016" || io.module.ID == "7016P" || io.module.ID == "tAD2")  //7016, 7024 don't support multiple AI command   
                            {
                                // iCh -1 sends these modules the command without a channel digit.
                                if (iCh == -1)
                                    cmd = "#" + string.Format("{0:X2}", io.netAddress);
                                else
                                    cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X1}", iCh);
                            }
                            else
                            {                   
                                cmd = "#" + string.Format("{0:X2}", io.netAddress);
                            }
                        }
                    }
                }
                else
                {
                    if (io.module.aiCh > 16)
                        cmd = "#" + string.Format("{0:X2}S{1:X1}C{2:X2}", io.netAddress, io.slotLocate, iCh);
                    else
                        cmd = "#" + string.Format("{0:X2}S{1:X1}C{2:X1}", io.netAddress, io.slotLocate, iCh);
                }
                // p.cmd is set before the offline check so the command appears in the debug record
                // even when nothing is sent.
                p.cmd = cmd;
                // Offline, nothing is sent: the value and the raw data are set to 0 and success is
                // returned.
                if (io.isOffline)
                {
                    fPara[0] = 0;
                    lPara[3] = 0;
                    return 0;
                }
                rc = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rsp, ref responseTime);
                // A transport failure is returned as is, without filling p.rec or p.responseTime.
                if (rc != 0) return rc;
                if (rc == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = rsp; 
                    // A reply that does not start with '>' gives code 12 and leaves both outputs
                    // untouched.
                    if (rsp[0] != '>')
                    {
                        rc = 12;
                    }
                    else
                    {
                        if (binFormat == 2)//hex format
                        {
                            // A signed hex reply is ">+XXXX" (6 chars) and an unsigned one is
                            // ">XXXX" (5 chars); both keep four hex digits. Convert.ToInt16 with
                            // base 16 reads them as two's complement, so ">7FFF" gives 32767 and
                            // ">8000" gives -32768. Any other length returns 4 with no value
                            // written.
                            if (rsp.IndexOf('-') >= 0 || rsp.IndexOf('+') >= 0)
                            {
                                if (rsp.Length == 6)
                                    lPara[3] = Convert.ToInt16(rsp.Substring(2), 16);
                                else
                                {
                                    return 4;//unknown
                                }
                            }
                            else
                            {
                                if (rsp.Length == 5)
                                    lPara[3] = Convert.ToInt16(rsp.Substring(1), 16);
                                else
                                {
                                    return 4;//unknown
                                }
                            }
                            // Scaling runs before the range check, so fPara[0] holds a scaled
                            // number even when 19 or 20 is returned.
                            fPara[0] = Protocol.ScaleHexToFloat(io, 1, inputRange, (short)lPara[3]);


                            // Only these range codes are checked for under/over-range replies; for
                            // any other code the result stays 0 whatever the reply. This list is
                            // repeated in the decimal branch below and must be kept the same
                            // there.
                            if (((inputRange >= 14 && inputRange <= 25)
                                    || (inputRange >= 32 && inputRange <= 47)
                                    || (inputRange >= 96 && inputRange <= 108)
                                    || (inputRange >= 112 && inputRange <= 119)
                                    || (inputRange >= 128 && inputRange <= 131)
                                    || inputRange == 26 || inputRange == 7))
                            {
                                // The markers are found by substring search over the whole reply.
                                // ">-0000" and ">8000" mean under range (19); ">+9999", ">9999"
                                // and ">7FFF" mean over range (20). Unlike the decimal branch, no
                                // event is raised here.
                                if (rsp.IndexOf(">-0000") >= 0)
                                {
                                    rc = 19;
                                }
                                else if (rsp.IndexOf(">8000") >= 0)//支持8000
                                {
                                    rc = 19;
                                }
                                else if (rsp.IndexOf(">+9999") >= 0)
                                {
                                    rc = 20;
                                }
                                else if (rsp.IndexOf(">9999") >= 0)
                                {
                                    rc = 20;
                                }
                                else if (rsp.IndexOf(">7FFF") >= 0)
                                {
                                    rc = 20;
                                }
                            }
                            else
                            {
                                rc = 0;
                            }
                        }
                        else// Engineering. Decimal Format.
                        {
                            // The text after '>' is parsed with Var.provider, so the decimal point
                            // does not depend on the machine's culture; ">+012.34" gives 12.34.
                            if (rsp.Length == 8) fPara[0] = Convert.ToSingle(rsp.Substring(1), Var.provider);
                            else fPara[0] = Convert.ToSingle(rsp.Substring(1), Var.provider);
                            if (((inputRange >= 14 && inputRange <= 25)
                                    || (inputRange >= 32 && inputRange <= 47)
                                    || (inputRange >= 96 && inputRange <= 108)
                                    || (inputRange >= 112 && inputRange <= 119)
                                    || (inputRange >= 128 && inputRange <= 131)
                                    || inputRange == 26 || inputRange == 7))
                            {
                                // Here the markers must match the whole reply exactly, and each
                                // one also raises an ERROR event for the user.
                                if ((rsp == ">-0000" && rsp.Length != 8) || rsp == ">-9999.9" || rsp == ">-999.99")
                                {
                                    rc = 19;
                                    EventCenter.ConfigEvent(WarningLevel.ERROR, "Analog Input Under Range", "Please connect to input source or check the input connector");
                                }
                                else if (rsp == ">+9999" || rsp == ">+9999.9" || rsp == ">+999.99")
                                {
                                    rc = 20;
                                    EventCenter.ConfigEvent(WarningLevel.ERROR, "Analog Input Exceed Range", "Please connect to input source or check the input connector");
                                }
                            }
                            else
                            {
                                rc = 0;
                            }
                        }
                    }
                    
                    return rc;
                }
            }
            else//modbus
            {
                // These are only the starting values handed to GetModbusCmd. When it has no entry
                // for the module, the request below is built from fixed fields instead.
                ushort fnCode = 0x04;
                ushort refAddr = 0x20;
                byte[] byteCmd;
                byte[] byteRsp;
                if (!ModbusTool.GetModbusCmd(io, ref p, iCh, 1, ref fnCode, ref refAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // Fallback request: function 04, one register, starting at the channel number.
                    // Example: netAddress 0x01 and iCh 3 give "01 04 00 03 00 01".
                    p.cmd = String.Format("{0:X2} 04 00 {1:X2} 00 01", io.netAddress, iCh);
                    byteCmd = Protocol.ModbusStrToByte(p.cmd);
                    byteRsp = new byte[1024];
                    if (io.isOffline)
                    {
                        fPara[0] = 0;
                        lPara[3] = 0;
                        return 0;
                    }
                    rc = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
                    if (rc == 0)
                    {
                        // The register follows the address, function and byte-count bytes, high
                        // byte first. The short cast makes 0xFFFF read as -1.
                        lPara[3] = (short)((byteRsp[3] << 8) + byteRsp[4]);
                        // This range list has no 26 or 7, unlike the DCON path. Both marker checks
                        // run and the value is still converted afterwards, so fPara[0] is written
                        // even when 19 or 20 is returned.
                        if (((inputRange >= 14 && inputRange <= 25)
                                || (inputRange >= 32 && inputRange <= 47)
                                || (inputRange >= 96 && inputRange <= 108)
                                || (inputRange >= 112 && inputRange <= 119)
                                || (inputRange >= 128 && inputRange <= 131)
                        ))
                        {
                            // 0x7FFF marks over range and 0x8000 under range. Masking with 0xFFFF
                            // compares the 16-bit pattern, since lPara[3] holds the sign-extended
                            // short.
                            if ((lPara[3] & 0xFFFF) == 0x7FFF)
                            {
                                rc = 20;
                                EventCenter.ConfigEvent(WarningLevel.ERROR, "Analog Input Exceed Range", "Please connect to input source or check the input connector");
                            }
                            if ((lPara[3] & 0xFFFF) == 0x8000)
                            {
                                rc = 19;
                                EventCenter.ConfigEvent(WarningLevel.ERROR, "Analog Input Under Range", "Please connect to input source or check the input connector");
                            }
                        }
                        // binFormat 0 returns the raw signed count; any other value goes through
                        // ScaleHexToFloat.
                        if (binFormat == 0)
                        {
                            fPara[0] = (Int16)lPara[3];
                        }
                        else
                        {
                            fPara[0] = Protocol.ScaleHexToFloat(io, 1, inputRange, (short)lPara[3]);
                        }
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                        return rc;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                        return rc;
                    }
                }
                else
                {
                    ushort intVal = 0;
                    if (io.isOffline)
                    {
                        fPara[0] = 0;
                        lPara[3] = 0;
                        return 0;
                    }
                    // With a table entry, the function code and register address come from
                    // GetModbusCmd and one register is read.
                    rc = ModFun.modReadInt(io, ref p, fnCode, refAddr, ref intVal);
                    if (rc == 0)
                    {
                        lPara[3] = (short)intVal;
                        //20090622范围越界返回错误并报告相关警告
                        if (((inputRange >= 14 && inputRange <= 25)
                            || (inputRange >= 32 && inputRange <= 47)
                            || (inputRange >= 96 && inputRange <= 108)
                            || (inputRange >= 112 && inputRange <= 119)
                            || (inputRange >= 128 && inputRange <= 131)
                            || inputRange == 0xf0)
                        )
                        {
                            if ((lPara[3] & 0xFFFF) == 0x7FFF)
                            {
                                rc = 20;
                                EventCenter.ConfigEvent(WarningLevel.ERROR, "Analog Input Exceed Range", "Please connect to input source or check the input connector");
                            }
                            else if ((lPara[3] & 0xFFFF) == 0x8000)
                            {
                                rc = 19;
                                EventCenter.ConfigEvent(WarningLevel.ERROR, "Analog Input Under Range", "Please connect to input source or check the input connector");
                            }
                            else
                            {
                                if (binFormat == 0)
                                {
                                    fPara[0] = (Int16)lPara[3];
                                    rc = 0;
                                }
                                else
                                {
                                    fPara[0] = Protocol.ScaleHexToFloat(io, 1, inputRange, (short)lPara[3]);
                                    rc = 0;
                                }
                            }
                        }
                        else
                        {
                            if (binFormat == 0)
                            {
                                fPara[0] = (Int16)lPara[3];
                                rc = 0;
                            }
                            else
                            {
                                fPara[0] = Protocol.ScaleHexToFloat(io, 1, inputRange, (short)lPara[3]);
                                rc = 0;
                            }
                        }
                    }
                }
            }
            // Reached only from the table-driven Modbus path; every other path returns earlier.
            return rc;
        }
    }

	/// <summary>
	/// Builds Modbus requests as hex text, sends them through IOAPI.doModbusCmd and unpacks the
	/// replies. Every method copies the raw reply and the response time into p whether or not the
	/// exchange succeeds, and returns the transport's code.
	/// </summary>
	public static class ModFun
    {
        /// <summary>
        /// Standard Modbus function codes: 1 reads coils, 2 discrete inputs, 3 holding registers, 4
        /// input registers.
        /// </summary>
        public const short readDOCoils = 0x01;
        public const short readDICoils = 0x02;
        public const short readAORegisters = 0x03;
        public const short readAIRegisters = 0x04;

        //fn05: Write Single DO 
        //444001	4001	DO Channel 0 Write
        //444002	4002	DO Channel 1 Write
        public const short writeSingleDO = 0x05;
 
        //fn06: Write Single AO 
        //442001	2001	AO Channel 0 Data Write
        //442002	2002 	AO Channel 1 Data Write
        public const short writeSingleAO = 0x06;
 
        //fn15: Write DO 
        //000001	1	DO Channel 0 Data
        //000002	2	DO Channel 1 Data
        public const short writeCoils = 0x0F;
 
         //fn16: Write AO 
        //400001	1	AO Channel 0 Data Write
        //400002	2	AO Channel 1 Data Write
        public const short writeRegisters = 0x10;
 
 
        //Read Coils Status (FC=1)
        //When the io did a coils read command(01), this method will be invoked.
        //fnCode :  Function code fn01 or fn02. fn01 means read the specified digital outputs coils. fn02 digital inputs coils.
        //refAddr:  Coils Reference Address
        //bitCnt :  Number of coils
        //byteCnt : Number of Byte of Data
        //byteArr:  Coils Status, Report the coils status.
        //This method will throught the coils status.
        public static short modReadCoils(CIO io, ref CmdDebug p, ushort fnCode, ushort refAddr, short bitCnt, short byteCnt, byte[] byteArr)
        {
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;

            // The request is address, function, start address high/low and count high/low.
            // Example: netAddress 0x01, fnCode 1, refAddr 0x0140 and bitCnt 8 give "01 01 01 40 00
            // 08".
            p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, (byte)(bitCnt / 256) & 0x00ff, (byte)(bitCnt % 256) & 0x00ff);
            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];
            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                // Coil bytes start after the address, function and byte-count bytes. byteArr must
                // hold at least byteCnt bytes, and byteCnt comes from the caller, not from the
                // reply's byte count.
                Buffer.BlockCopy(byteRsp, 3, byteArr, 0, byteCnt);
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }

            return ret;
        }
        //Read Analog Input Registers  (FC=3 & FC=4)
        //When the io did a Register read command(04), this method will be invoked.
        //fnCode :  Function code fn03 or fn04. fn03 means read the specified analog outputs regitsters. fn04 analog inputs registers. 
        //refAddr:  Registers Reference Address
        //wordCnt:  Number of registers
        //uIntArr:  The analog inputs value.
        //This method will throught back the registers status in the uIntArr.
        public static short modReadRegisters(CIO io, ref CmdDebug p, ushort fnCode, ushort refAddr, short wordCnt, ushort[] uIntArr)
        {
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;

            p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, (byte)(wordCnt / 256) & 0x00ff, (byte)(wordCnt % 256) & 0x00ff);
            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];
            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                // The number of bytes copied is capped by the reply's byte count, the words
                // requested and the array size. Example: wordCnt 4, an array of 2 and a reply byte
                // count of 8 give 4 bytes, so only 2 words.
                int byteCount = Math.Min(byteRsp[2], Math.Min(wordCnt, uIntArr.Length) * 2);
                for (int i = 0; i < byteCount; i += 2)
                {
                    // Each register arrives high byte first.
                    uIntArr[i / 2] = (ushort)((byteRsp[3 + i] << 8) + byteRsp[3 + i + 1]);
                }
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }
            return ret;
        }
        //Read Two Registers
        //When need to read analog input values bigger than 16 bits when using modbus, need this method.
        //fnCode :  Function code fn03 or fn04. fn03 means read the specified analog outputs regitsters. fn04 analog inputs registers. 
        //refAddr:  Registers Reference Address
        //longData: The analog inputs value.
        //reverse:  The order of 16 bits data.
        //This method will throught back the bigger than 16 bits analog input values in param "longData".
        public static short modReadLong(CIO io, ref CmdDebug p, ushort fnCode, ushort refAddr, ref uint longData, bool reversed)
        {
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;

            // Always asks for exactly two registers.
            p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, 0x00, 0x02);
            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];
            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                // reversed puts the first register in the high 16 bits; otherwise it goes in the
                // low 16 bits. Example with data bytes 12 34 56 78: reversed gives 0x12345678, not
                // reversed gives 0x56781234. The word order matches what modWriteLong sends with
                // the same flag.
                if (reversed)
                    longData = (uint)(byteRsp[3] << 24) + (uint)(byteRsp[4] << 16) + (uint)(byteRsp[5] << 8) + (uint)(byteRsp[6]);
                else
                    longData = (uint)(byteRsp[3] << 8) + (uint)(byteRsp[4]) + (uint)(byteRsp[5] << 24) + (uint)(byteRsp[6] << 16);
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }
            return ret;
        }
        //fn03:
        //When need to read analog input values smaller than 16 bits when using modbus, need this method.
        //fnCode :  Function code fn03 or fn04. fn03 means read the specified analog outputs regitsters. fn04 analog inputs registers. 
        //refAddr:  Registers Reference Address
        //intData:  The analog inputs value.
        //This method will throught back the smaller than 16 bits analog input values in param "intData".
        public static short modReadInt(CIO io, ref CmdDebug p, ushort fnCode, ushort refAddr, ref ushort intData)
        {
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;

            // Always reads one register. The result is returned unsigned, and callers cast to
            // Int16 when they need a sign.
            p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, 0x00, 0x01);
            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];
            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                intData = (ushort)((byteRsp[3] << 8) + byteRsp[4]);
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }
            return ret;
        }
        //Write Single Coil (FC=5)
        //When the io did a single coils write command(05), this method will be invoked.
        //refAddr:  Coils Reference Address
        //bitStatus: Coils Status, 0xff00 for on; 0x0000 for off. Any other value is illegal and will not affect the coil
        public static short modWriteSingleCoil(CIO io, ref CmdDebug p, ushort refAddr, bool bitStatus)
        {
            short fnCode = ModFun.writeSingleDO;
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;

            // A Modbus single-coil write takes only FF 00 for on and 00 00 for off.
            if (bitStatus)//0XFF00,if 0X00
                p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, 0xff, 0x00);
            else
                p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, 0x00, 0x00);
            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];
            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                 p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }
            return ret;
        }
        //Write Multi Coil Status (FC=15)
        //When the io did a multiple coils write command(15), this method will be invoked.
        //refAddr:   Coils Reference Address
        //bitCnt :   Number of coils
        //byteCnt:   Number of Date
        //byteArr:   Coils Status
        public static short modWriteCoils(CIO io, ref CmdDebug p, ushort refAddr, short bitCnt, short byteCnt, byte[] byteArr)
        {
            short fnCode = ModFun.writeCoils;
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;
            string coilsStatus = string.Empty;
            // Every byte of byteArr is sent, while byteCnt is what goes into the byte-count field,
            // so callers keep byteArr.Length equal to byteCnt.
            for (int i = 0 ; i < byteArr.Length; i++)
                coilsStatus += string.Format(" {0:X2}",byteArr[i]);

            p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2}{7}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, bitCnt / 256, bitCnt % 256, byteCnt, coilsStatus);
            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];
            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }
            return ret;
        }
        //Write Short Value (fn06)
        //When need to write analog output values smaller than 16 bits when using modbus, need this method.
        //refAddr:  Registers Reference Address
        //IntVal:   The analog outputs value.
        public static short modWriteInt(CIO io, ref CmdDebug p, ushort refAddr, short IntVal)
        {
            short fnCode = ModFun.writeSingleAO;
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;
            // Casting to ushort keeps the two's-complement pattern: -1 is sent as "FF FF" and -10
            // as "FF F6".
            ushort uInt16 = (UInt16)IntVal;
            p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, uInt16 / 256, uInt16 % 256);
            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];
            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }
            return ret;
        }
        //Write Long Value (fn16)
        //When need to write analog output values bigger than 16 bits when using modbus, need this method.
        //refAddr:  Registers Reference Address
        //Int32Val:   The analog outputs long value.
        //reverse:  The order of 16 bits data.
        public static short modWriteLong(CIO io, ref CmdDebug p, ushort refAddr, uint Int32Val, bool reverse)
        {
            short fnCode = ModFun.writeRegisters;
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;
            short numReg = 2;

            ushort uint16 = 0;
            byte lowHi = 0;
            byte lowLow = 0;
            byte hiHi = 0;
            byte hiLow = 0;

            // Splits the 32-bit value into two 16-bit words. Example 0x00012345: the low word
            // 0x2345 gives lowHi 0x23 and lowLow 0x45; the high word 0x0001 gives hiHi 0x00 and
            // hiLow 0x01.
            uint16 = (ushort)(Int32Val % 65536);
            lowHi = (byte)((uint16 / 256) & 0x00FF);
            lowLow = (byte)((uint16 % 256) & 0x00FF);
            uint16 = (ushort)(Int32Val / 65536);
            hiHi = (byte)((uint16 / 256) & 0x00FF);
            hiLow = (byte)((uint16 % 256) & 0x00FF);

            // reverse sends the high word first, "00 01 23 45" for the example above; otherwise
            // "23 45 00 01" is sent. The byte-count field is numReg * 2 = 4.
            if (reverse)
                p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, numReg / 256, numReg % 256, numReg * 2, hiHi, hiLow, lowHi, lowLow);
            else
                p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, numReg / 256, numReg % 256, numReg * 2, lowHi, lowLow, hiHi, hiLow);
            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];

            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }
            return ret;
        }
       //Write Multi Registers (fn16)
        //When the io did a multiple registers write command(16), this method will be invoked.
        //refAddr:  Registers Reference Address
        //wordCnt:    Number of registers
        //IntArr:     Registers Status
        public static short modWriteRegisters(CIO io, ref CmdDebug p, ushort refAddr, int wordCnt, ushort[] IntArr)
        {
            short fnCode = ModFun.writeRegisters;
            short ret = -1;
            short recLen = 0;
            short responseTime = 0;
            // IntArr must hold at least wordCnt values, or Buffer.BlockCopy throws.
            byte[] regBytes = new byte[wordCnt * 2];
            string regsHex = string.Empty;
            Buffer.BlockCopy(IntArr, 0, regBytes, 0, wordCnt * 2);
            // BlockCopy copies the ushorts in host memory order. Index i ^ 1 swaps each byte pair,
            // so on a little-endian host each register goes out high byte first. Example: 0x1234
            // sits in memory as 34 12 and is sent as 12 34.
            for (int i = 0; i < wordCnt * 2; i++)
                regsHex += string.Format(" {0:X2}", regBytes[i ^ 1]);
            // The fields are address, function 16, start address, register count and byte count
            // (wordCnt * 2), followed by the data bytes.
            p.cmd = String.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2}{7}", io.netAddress, fnCode, refAddr / 256, refAddr % 256, wordCnt / 256, wordCnt % 256, wordCnt * 2, regsHex);

            byte[] byteCmd = Protocol.ModbusStrToByte(p.cmd);
            byte[] byteRsp = new byte[1024];
            ret = IOAPI.doModbusCmd(io, p, (short)byteCmd.Length, byteCmd, ref recLen, byteRsp, ref responseTime);
            if (ret == 0)
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
                ret = 0;
            }
            else
            {
                p.responseTime = responseTime;
                p.rec = Protocol.ModbusByteToStr(byteRsp, recLen);
            }
            return ret;
        }
    }
}
