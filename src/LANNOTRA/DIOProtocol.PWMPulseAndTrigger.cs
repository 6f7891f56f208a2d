/*
 * Reads and writes per-channel PWM settings on an I/O module (pulse mode, pulse count, DI trigger
 * configuration and synchronized output), plus a module-wide PWM start mask, over either DCON
 * ASCII commands or Modbus. Every method fills the caller's CmdDebug record with a type (10 for
 * reads, 11 for channel writes), a channel-prefixed name, the command sent and the reply, and
 * returns a RetCode value. On the DCON side, modules that are not remote8K also keep a per-slot
 * command cache in OffLineIO. Writes go through OffLineIO.SetCmd; reads are answered from
 * OffLineIO.GetCmd while offline and, after a good live reply, written back with
 * OffLineIO.UpdateCmd. On the Modbus side, ModbusTool.GetModbusCmd maps the command to a function
 * code and address. When it finds no mapping, the method logs the name as not supported and sends
 * a hand-built frame at a fixed 0x03xx address instead.
 */
using System;

namespace LANNOTRA
{
    public static partial class DIOProtocol
    {
        /// <summary>
        /// Reads the channel's PWM pulse mode into mode. Every protocol value below Modbus uses the
        /// DCON 'M' query, and any other value takes the Modbus branch, which reads one coil. mode
        /// is assigned only on a successful path, so callers must check the returned code before
        /// trusting it.
        /// </summary>
        public static Int16 GetPWMContinueMode(CIO io, ref CmdDebug p, Int16 chIndex, ref Int16 mode)
        {
            // recLen and responseTime are out values of the IOAPI calls; responseTime is copied
            // into p only once a reply has been accepted.
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 err = 0;

            // Type 10 marks a read. The record p, carrying this name, is also what
            // ModbusTool.GetModbusCmd receives in the Modbus branch.
            p.cmdType = 10;
            p.cmdName = Var.CHStr(chIndex) + "PWM_PULSE_MODE";

            string cmdStr, rec;


            // This depends on enum order: any protocol below Modbus is treated as DCON here,
            // whereas the Set methods accept only OffLine and NoUseCmdPassword and reject the rest
            // with ErrProtocol.
            if (io.useProtocol < EnumProtocol.Modbus)
            {
                cmdStr = string.Empty;
                rec = string.Empty;

                //命令格式
                if (io.module.moduleType == EnumIoType.Remote8K)
                {//远程8K没有#CmdPassword,
                    // Remote8K commands carry no slot field. Example: netAddress 1, chIndex 2
                    // gives "$01C2M", and the same channel in slot 3 of another module type gives
                    // "$01S3C2M".
                    cmdStr = string.Format("${0:X2}C{1:X1}M", io.netAddress, chIndex);
                }
                else
                {
                    cmdStr = string.Format("${0:X2}S{1:X1}C{2:X1}M", io.netAddress, io.slotLocate, chIndex);
                }

                p.cmd = cmdStr;

                // The cache is used for a real slot (slotLocate >= 0) or whenever offline, but
                // never for remote8K modules. An offline remote8K module therefore ends with
                // ErrNoReal and no reply.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;

                    string varName = string.Empty;
                    varName = string.Format("CH{0}_PWM_PULSEMODE", chIndex);
                    // GetCmd reports the variable's cache position through index. An empty buffer
                    // or a negative index means this slot holds no value for the variable.
                    string memBuf = OffLineIO.GetCmd(io.slotLocate, varName, ref index);


                    if (memBuf == string.Empty || index < 0)
                        err = RetCode.ErrNoReal;
                    else
                    {
                        
                        // Cached entries use the layout that the refresh step below writes: "24C"
                        // + channel digit + 'M' + value + "21F". The two hex digits before the
                        // last character are decoded as the reply head, and "21" is 0x21, the
                        // ASCII code of '!'.
                        string replyHead = Convert.ToChar(Convert.ToByte(memBuf.Substring(memBuf.Length - 3, 2), 16)).ToString();
                        // Offset 5 skips "24C", the one-digit channel and the 'M', which leaves
                        // the first value character. Example: "24C2M121F" yields "1".
                        string valueStr = memBuf.Substring(5, 1);

                        // Rebuilds a reply shaped like a live one, '!' + two hex address digits +
                        // value (for example "!011"), so the checks below handle cached and live
                        // answers the same way.
                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, valueStr);

                        err = RetCode.Ok;
                    }
                    
                }
                else if (io.isOffline)
                    err = RetCode.ErrNoReal;

                // Online, doDCONCmd replaces both err and rec from the cache lookup, so cached
                // data only answers while offline.
                if (!io.isOffline)
                {
                    err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }

                // An empty branch: any error code passes straight through to the return, and p
                // keeps no reply.
                if (err != RetCode.Ok)
                {
                }
                else
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    // Only replies that begin with '!' count as valid. Anything else is reported
                    // as ErrBaud and mode is left untouched.
                    if ( rec[0] != '!')
                        err = RetCode.ErrBaud;
                    else
                   {
                        // Character 3 is the first one after '!' and the two address digits. It is
                        // parsed as a single decimal digit, so "!011" gives mode 1.
                        mode = System.Convert.ToInt16(rec.Substring(3, 1));
                       
                        // After a valid reply the cached entry is refreshed, so a later offline
                        // read returns the value the module last reported.
                        if ((io.slotLocate >= 0 || io.isOffline) &&  !io.module.remote8K)
                        {
                            int index = -1;
                          
                            string varName = string.Empty;
                            varName = string.Format("CH{0}_PWM_PULSEMODE", chIndex);
                            string memBuf = OffLineIO.GetCmd(io.slotLocate, varName, ref index);

                           
                            // valueStr is everything after '!' and the address. It is stored in
                            // the cache layout above with "24" (the hex code of '$') in front.
                            // Example: channel 2 with reply "!011" stores "24C2M121F".
                            string valueStr = rec.Substring(3);
                            memBuf = "24C" + ((chIndex).ToString() + "M" + valueStr + "21F");
                            // index comes from the GetCmd call just before and tells UpdateCmd
                            // which entry to overwrite. The returned old buffer is not used.
                            string memBufOld = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, varName, memBuf);
   
                        }
                        err = RetCode.Ok;
                    }
                    
                }
            }
            else
            {
                UInt16 fnCode =0;
                UInt16 coilAddr = 0 ;

                // GetModbusCmd fills fnCode and coilAddr for this command. A false result means no
                // mapping exists, and a fixed frame is built by hand instead.
                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref coilAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0001;

                    // Fallback request: function 0x01 (read coils), one coil at address 0x0300 +
                    // 96 + chIndex. Example: netAddress 1, chIndex 2 gives "01 01 03 62 00 01",
                    // which is coil 0x0362.
                    p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} 00 01", io.netAddress, fnCode, chIndex + 96);

                    // The space-separated hex text kept in p.cmd for the debug record is also the
                    // source of the bytes actually sent.
                    byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                    byte[]readBuf = new byte[1024];
                    err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);

                    // On failure the raw reply is still stored in p so it can be inspected, while
                    // mode stays unchanged.
                    if (err != RetCode.Ok)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                    }
                    else
                    {
                        // In a read-coils reply, bytes 0–2 are address, function and byte count,
                        // so byte 3 carries the coil bits. The whole byte becomes the mode.
                        mode = readBuf[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                        err = RetCode.Ok;
                    }
                }
                else
                {
                    byte[] readData = new byte[1];
                    Int16 count = 1;

                    // Mapped path: reads one coil at the mapped address into the one-byte
                    // readData.
                    err = ModFun.modReadCoils(io, ref p, fnCode, coilAddr, count, 1, readData);


                    if (err == RetCode.Ok)
                    {
                        mode = readData[0];                       
                    }
                }
            }
                 
            return err;
        }

        /// <summary>
        /// Writes a pulse count for the channel. DCON sends the count as hex digits after 'P', and
        /// Modbus writes it into one holding register. Protocols other than OffLine,
        /// NoUseCmdPassword, Modbus and ModbusASCII return ErrProtocol without sending anything.
        /// </summary>
        public static Int16 SetPWMPulseCount(CIO io, ref CmdDebug p, Int16 chIndex, Int32 cnt)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 err = 0;

            // Type 11 marks a channel write.
            p.cmdType = 11;
            p.cmdName = Var.CHStr(chIndex) + "PULSE_COUNT";

            string cmdStr, rec;
            int index = -1;
           
            switch (io.useProtocol)
            {
                case EnumProtocol.OffLine :
                case EnumProtocol.NoUseCmdPassword:
                    cmdStr = string.Empty;
                    rec = string.Empty;

                    //命令格式
                    if (io.module.moduleType == EnumIoType.Remote8K)
                    {//远程8K没有#CmdPassword,
                        // cnt is printed with at least four hex digits. Example: netAddress 1,
                        // chIndex 2, cnt 100 gives "$01C2P0064".
                        cmdStr = string.Format("${0:X2}C{1:X1}P{2:X4}", io.netAddress, chIndex, cnt);
                    }
                    else
                    {
                        cmdStr = string.Format("${0:X2}S{1:X1}C{2:X1}P{3:X4}", io.netAddress, io.slotLocate, chIndex, cnt);
                    }

                    p.cmd = cmdStr;

                    

                    // The write is recorded in the cache under the same conditions the readers
                    // use: a real slot or offline, never for remote8K.
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                    
                        index = -1;

                        string cmdParam = string.Empty;

                        // cmdParam is the command without '$' and the two address digits, for
                        // example "S3C2P0064". The '$' is passed separately as its two-digit hex
                        // code "24".
                        cmdParam = p.cmd.Substring(3);
                        

                          string varName = string.Empty;
                        varName = string.Format("CH{0}_PWM_PULSECNT", chIndex);
                        // SetCmd stores the write and returns a reply string in rec, which stands
                        // in for the device answer while offline.
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,string.Format("{0:X2}", Convert.ToByte(p.cmd[0])), varName, cmdParam);

                        // A negative index after SetCmd means the variable has no cache entry for
                        // this slot, giving ErrNoReal.
                        if (index < 0)
                            err = RetCode.ErrNoReal;
                        else
                            err = RetCode.Ok;
                    }
                    else if (io.isOffline)
                        err = RetCode.ErrNoReal;
                
                    // Online, the module's own reply overrides both the cache result and the
                    // returned rec.
                    if (!io.isOffline)
                    {
                        err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                    }

                    if (err != RetCode.Ok)
                    {
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;

                        // A set reply carries no value, so only the '!' prefix is checked.
                        if (rec[0] != '!')
                            err = RetCode.ErrBaud;
                        else
                        {
                               err = RetCode.Ok;
                        }
                    }
                    break;

                // Both Modbus variants share the same request building; doModbusCmd and ModFun
                // receive io and deal with the framing difference.
                case EnumProtocol.Modbus:
                case EnumProtocol.ModbusASCII:

                    UInt16 fnCode = 0;
                    UInt16 regAddr = 0;

                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref regAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = 0x0006;
                        // Fallback request: function 0x06 (write single register) at 0x0300 + 32 +
                        // chIndex, with the value split into high and low bytes. Example:
                        // netAddress 1, chIndex 2, cnt 300 gives "01 06 03 22 01 2C".
                        p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} {3:X2} {4:X2}", io.netAddress, fnCode, 32 + chIndex, (UInt16)(cnt / 256), (UInt16)(cnt) % 256);

                        byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                        byte[] readBuf = new byte[1024];
                        err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);

                        if (err != RetCode.Ok)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                            err = RetCode.Ok;
                        }

                    }
                    else
                    {
                         // The cast to Int16 keeps only the low 16 bits of cnt, so the register
                         // value matches the fallback's two data bytes.
                         err = ModFun.modWriteInt(io, ref p, regAddr, (Int16)cnt);
                        
                    }
                    break;
                default:
                    // An unknown protocol builds no command, and p keeps only its type and name.
                    err = RetCode.ErrProtocol;
                    break;
            }
            return err;
        }

        /// <summary>
        /// Reads the channel's pulse count into cnt. DCON returns four hex digits, and Modbus reads
        /// one holding register. cnt changes only on a successful path.
        /// </summary>
        public static Int16 GetPWMPulseCount(CIO io,ref CmdDebug p, Int16 chIndex, ref Int32 cnt)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 err = 0;

            p.cmdType = 10;
            p.cmdName = Var.CHStr(chIndex) + "PULSE_COUNT";

            string cmdStr, rec;


            if (io.useProtocol < EnumProtocol.Modbus)
            {
                cmdStr = string.Empty;
                rec = string.Empty;

                //命令格式
                if (io.module.moduleType == EnumIoType.Remote8K)
                {//远程8K没有#CmdPassword,
                    // Example: netAddress 1, chIndex 2 gives "$01C2P", the query form of the set
                    // command without digits.
                    cmdStr = string.Format("${0:X2}C{1:X1}P", io.netAddress, chIndex);
                }
                else
                {
                    cmdStr = string.Format("${0:X2}S{1:X1}C{2:X1}P", io.netAddress, io.slotLocate,chIndex);
                }

                p.cmd = cmdStr;

                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;

                    string varName = string.Empty;
                    // This is the same variable name SetPWMPulseCount writes to, so an offline
                    // read returns the last count set or refreshed.
                    varName = string.Format("CH{0}_PWM_PULSECNT", chIndex);
                    string memBuf = OffLineIO.GetCmd(io.slotLocate, varName, ref index);


                    if (memBuf == string.Empty || index < 0)
                        err = RetCode.ErrNoReal;
                    else
                    {

                        string replyHead = Convert.ToChar(Convert.ToByte(memBuf.Substring(memBuf.Length - 3, 2), 16)).ToString();
                        // The four characters from offset 5 are the cached count's hex digits.
                        // Example: "24C2P006421F" yields "0064".
                        string valueStr = memBuf.Substring(5, 4);

                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, valueStr);

                        err = RetCode.Ok;
                    }

                }
                else if (io.isOffline)
                    err = RetCode.ErrNoReal;

                // As in the other readers, a live reply replaces the cached one whenever the
                // module is online.
                if (!io.isOffline)
                {
                    err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }

                //DCON指令被通讯协议收到

                if (err != RetCode.Ok)
                {
                }
                else
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    if (rec[0] != '!')
                        err = RetCode.ErrBaud;
                    else
                    {
                        // The four hex digits after '!' and the address are the count. Example:
                        // "!010064" gives 100.
                        cnt = System.Convert.ToInt32(rec.Substring(3, 4),16);
                        //因为地址段更改了，需更新实际内存
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;

                            string varName = string.Empty;
                            varName = string.Format("CH{0}_PWM_PULSECNT", chIndex);
                            string memBuf = OffLineIO.GetCmd(io.slotLocate, varName, ref index);
                           
                            string valueStr = rec.Substring(3);
                            // Example: channel 2 with reply "!010064" caches "24C2P006421F", the
                            // layout the offline branch above reads back.
                            memBuf = "24C" + ((chIndex).ToString() + "P" + valueStr + "21F");
                            string memBufOld = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, varName, memBuf);
    
                        }
                        err = RetCode.Ok;
                    }
                }
            }
            else
            {
                UInt16 fnCode = 0;
                UInt16 regAddr = 0;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref regAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0003;

                    // Fallback request: function 0x03 (read holding registers), one register at
                    // 0x0320 + chIndex. This is the same register the SetPWMPulseCount fallback
                    // writes.
                    p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} 00 01", io.netAddress, fnCode, 32 + chIndex );

                    byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                    byte[] readBuf = new byte[1024];
                    err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);

                    if (err != RetCode.Ok)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                    }
                    else
                    {
                        // The register value follows the byte count, high byte first. Example:
                        // bytes 01 2C give 300.
                        cnt = readBuf[3] * 256 + readBuf[4];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                        err = RetCode.Ok;
                    }
                }
                else
                {
                    UInt16 readData = 0;
                    // modReadInt returns an unsigned 16-bit value, so cnt stays within 0–65535 on
                    // this path.
                    err = ModFun.modReadInt(io, ref p, fnCode, regAddr, ref readData);

                    if (err == RetCode.Ok)
                    {
                        cnt = readData;
                    }
                }
            }
                 
            return err;
        }

        /// <summary>
        /// Sets the channel's DI trigger configuration. DCON sends config as one hex digit after
        /// 'T'. Modbus expresses it as two coils: an enable coil that is off for 0 and on
        /// otherwise, and, for a positive config, a state coil that is off for 2 and on for any
        /// other positive value. GetPWMDITriggerConfig turns the coils back into 0, 1 or 2.
        /// </summary>
        public static Int16 SetPWMDITriggerConfig(CIO io, ref CmdDebug p, Int16 chIndex, Int16 config)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 err = 0;

            p.cmdType = 11;
            p.cmdName = Var.CHStr(chIndex) + "DI_TRIGGER_CONFIG";

            string cmdStr, rec;

            switch (io.useProtocol)
            {
                case EnumProtocol.OffLine :
                case EnumProtocol.NoUseCmdPassword:
                    cmdStr = string.Empty;
                    rec = string.Empty;

                    //命令格式
                    if (io.module.moduleType == EnumIoType.Remote8K)
                    {//远程8K没有#CmdPassword,
                        // Example: netAddress 1, chIndex 0, config 2 gives "$01C0T2".
                        cmdStr = string.Format("${0:X2}C{1:X1}T{2:X1}", io.netAddress, chIndex, config);
                    }
                    else
                    {
                        cmdStr = string.Format("${0:X2}S{1:X1}C{2:X1}T{3:X1}", io.netAddress, io.slotLocate, chIndex, config);
                    }

                    p.cmd = cmdStr;

                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                       
                        string cmdParam = string.Empty;
                        cmdParam = p.cmd.Substring(3);

                        string varName = string.Empty;
                        // This is the cache variable GetPWMDITriggerConfig reads back while
                        // offline.
                        varName = string.Format("CH{0}_PWM_TRIGSTATE", chIndex);
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(p.cmd[0])), varName, cmdParam);

                        // A negative index means no cache entry was found for this slot.
                        if (index < 0)
                            err = RetCode.ErrNoReal;
                        else
                            err = RetCode.Ok;
                    }
                    else if (io.isOffline)
                        err = RetCode.ErrNoReal;
                    
                    if (!io.isOffline)
                    {
                        err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                    }

                    if (err != RetCode.Ok)
                    {
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;

                        // Only the '!' prefix is validated, because a set reply has no value.
                        if (rec[0] != '!')
                            err = RetCode.ErrBaud;
                        else
                        {
                            err = RetCode.Ok;
                        }
                    }
                    break;
                case EnumProtocol.Modbus:
                case EnumProtocol.ModbusASCII:
                    UInt16 fnCode = 0;
                    UInt16 coilAddr = 0;

                    // p is replaced, which drops the caller's original record. The enable write
                    // gets its own record, named ENABLE_DI_TRIGGER, and GetModbusCmd is looked up
                    // under that record.
                    p = new CmdDebug("");
                    p.cmdType = 11;
                    p.cmdName = Var.CHStr(chIndex) + "ENABLE_DI_TRIGGER";
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref coilAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = 0x0005;
                        // Function 0x05 frames carry ff 00 for on and 00 00 for off. The enable
                        // coil sits at 0x0300 + 128 + chIndex, so chIndex 1 addresses 0x0381.
                        if (config == 0)
                            p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} 00 00", io.netAddress, fnCode, chIndex + 128 );
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} ff 00", io.netAddress, fnCode, chIndex + 128);

                        byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                        byte[] readBuf = new byte[1024];
                        err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);

                       
                        if (err != RetCode.Ok)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                            err = RetCode.Ok;
                        }
                    }
                    else
                    {
                        // Mapped path: config 0 disables the trigger, and any other value enables
                        // it.
                        if (config == 0)
                            err = ModFun.modWriteSingleCoil(io, ref p, coilAddr, false);
                        else
                            err = ModFun.modWriteSingleCoil(io, ref p, coilAddr, true);
                    }

                    // A second fresh record replaces p. It is what the caller receives, even when
                    // config is 0 or the enable write failed and no state write follows.
                    p = new CmdDebug("");
                    p.cmdType = 11;
                    p.cmdName = Var.CHStr(chIndex) + "DI_TRIGGER_STATE";
                    // The state coil is written only when config is positive and enabling the
                    // trigger succeeded, so err here always reflects the last write attempted.
                    if (config > 0 && err == RetCode.Ok)
                    {
                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref coilAddr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // The state coil sits at 0x0300 + 160 + chIndex (0x03A0 + chIndex).
                            // Config 2 turns it off, and other positive values turn it on.
                            if (config == 2)
                                p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} 00 00", io.netAddress, fnCode, chIndex + 160);
                            else
                                p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} ff 00", io.netAddress, fnCode, chIndex + 160);

                            byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                            byte[] readBuf = new byte[1024];
                            err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);


                            if (err != RetCode.Ok)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                                err = RetCode.Ok;
                            }
                        }
                        else
                        {
                            // Mapped path with the same rule: config 2 clears the state coil, and
                            // other positive values set it.
                            if (config == 2)
                                err = ModFun.modWriteSingleCoil(io, ref p, coilAddr, false);
                            else
                                err = ModFun.modWriteSingleCoil(io, ref p, coilAddr, true);
                        }
                    }

                    break;
                default:
                    err = RetCode.ErrProtocol;
                    break;
            }
            return err;
        }

        /// <summary>
        /// Reads the channel's DI trigger configuration into config. DCON returns it directly as
        /// one digit. Modbus rebuilds 0, 1 or 2 from the enable coil and the state coil written by
        /// SetPWMDITriggerConfig.
        /// </summary>
        public static Int16 GetPWMDITriggerConfig(CIO io,ref CmdDebug p,Int16 chIndex,ref Int16 config)
        {
              Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 err = 0;

            p.cmdType = 10;
            p.cmdName = Var.CHStr(chIndex) + "DI_TRIGGER_CONFIG";

            string cmdStr, rec;


            if (io.useProtocol < EnumProtocol.Modbus)
            {
                cmdStr = string.Empty;
                rec = string.Empty;

                //命令格式
                if (io.module.moduleType == EnumIoType.Remote8K)
                {
                    cmdStr = string.Format("${0:X2}C{1:X1}T", io.netAddress, chIndex);
                }
                else
                {
                    cmdStr = string.Format("${0:X2}S{1:X1}C{2:X1}T", io.netAddress, io.slotLocate, chIndex);
                }

                p.cmd = cmdStr;

                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;

                    string varName = string.Empty;
                    // This is the same variable SetPWMDITriggerConfig records, so offline reads
                    // return the last configuration set.
                    varName = string.Format("CH{0}_PWM_TRIGSTATE", chIndex);
                    string memBuf = OffLineIO.GetCmd(io.slotLocate, varName, ref index);


                    if (memBuf == string.Empty || index < 0)
                        err = RetCode.ErrNoReal;
                    else
                    {

                        string replyHead = Convert.ToChar(Convert.ToByte(memBuf.Substring(memBuf.Length - 3, 2), 16)).ToString();
                        // One character from offset 5 is the cached configuration digit. Example:
                        // "24C1T221F" yields "2".
                        string valueStr = memBuf.Substring(5, 1);

                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, valueStr);

                        err = RetCode.Ok;
                    }

                }
                else if (io.isOffline)
                    err = RetCode.ErrNoReal;

                if (!io.isOffline)
                {
                    err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }

                if (err != RetCode.Ok)
                {
                }
                else
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    if (rec[0] != '!')
                        err = RetCode.ErrBaud;
                    else
                    {
                        // The digit after '!' and the address is parsed as decimal. Example:
                        // "!012" gives config 2.
                        config = System.Convert.ToInt16(rec.Substring(3, 1));

                       
                        if ((io.slotLocate >= 0 || io.isOffline) &&  !io.module.remote8K)
                        {
                            int index = -1;

                            string varName = string.Empty;
                            varName = string.Format("CH{0}_PWM_TRIGSTATE", chIndex);
                            string memBuf = OffLineIO.GetCmd(io.slotLocate, varName, ref index);


                            string valueStr = rec.Substring(3);
                            // Example: channel 1 with reply "!012" caches "24C1T221F".
                            memBuf = "24C" + ((chIndex).ToString() + "T" + valueStr + "21F");
                            string memBufOld = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, varName, memBuf);
    
                        }

                        err = RetCode.Ok;
                    }
                }
            }
            else
            {
                UInt16 fnCode = 0;
                UInt16 coilAddr = 0;

                // As in the setter, p is replaced by an ENABLE_DI_TRIGGER record before the
                // lookup, and the caller's record is dropped.
                p = new CmdDebug("");
                p.cmdType = 10;
                p.cmdName = Var.CHStr(chIndex) + "ENABLE_DI_TRIGGER";
                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref coilAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0001;

                    // Fallback request: reads all eight enable coils at once from 0x0380. Address
                    // 1 gives "01 01 03 80 00 08", and the bits arrive in byte 3.
                    p.cmd = string.Format("{0:X2} {1:X2} 03 80 00 08", io.netAddress, fnCode );

                    byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                    byte[] readBuf = new byte[1024];
                    err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);

                    if (err != RetCode.Ok)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                    }
                    else
                    {
                        byte[] buf = new byte[8];
                        // toBinary expands the coil byte into the eight-entry buf, and the entry
                        // at chIndex is taken. buf has only eight slots, so chIndex must be 0–7.
                        Protocol.toBinary(readBuf[3], 8, buf);

                        config = buf[chIndex];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                        err = RetCode.Ok;
                        // An enabled trigger needs its state coil at 0x03A0 + chIndex. If that
                        // coil reads 0, the result becomes 2; otherwise config stays 1. buf is
                        // reused for this one-coil read.
                        if (config == 1)
                        {
                            err = ModFun.modReadCoils(io, ref p, fnCode, (UInt16)(0x3A0 + chIndex), 1, 1, buf);
                            if (err == RetCode.Ok && buf[0] == 0)
                                config = 2;
                        }
                    }
                }
                else
                {
                    byte[] readData = new byte[1];
                    Int16 count = 1;

                    byte trigger = 0;
                    byte state = 0;

                    // Mapped path, step one: reads the enable coil.
                    err = ModFun.modReadCoils(io, ref p, fnCode, coilAddr, count, 1, readData);



                    if (err == RetCode.Ok)
                    {
                        trigger = readData[0];
                        // Step two applies only to an enabled trigger. It looks up the state coil
                        // under the DI_TRIGGER_STATE name, ignores the lookup's return value, and
                        // reads with whatever fnCode and coilAddr hold afterwards.
                        if (trigger == 1)
                        {
                           p = new CmdDebug("");
                          p.cmdType = 10;
                          p.cmdName = Var.CHStr(chIndex) + "DI_TRIGGER_STATE";
                          ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref coilAddr);


                          err = ModFun.modReadCoils(io,ref p,fnCode,coilAddr,count,1,readData);
                          state = readData[0];
                          // A state of 1 maps to config 1, and any other value maps to 2. A
                          // disabled trigger yields 0 without the second read.
                          if (state == 1)
                              config = 1;
                          else
                             config = 2;
                        }
                        else
                            config = 0;
                    }
                }
            }

            return err;
        }
        /// <summary>
        /// Starts or stops PWM on several channels at once from the mask enStatus. DCON sends '@',
        /// the address, "DO" and the mask as two hex digits. Modbus writes io.module.pwmCh coils
        /// from the mask's low byte. The OffLineIO cache is not used here.
        /// </summary>
        public static Int16 SetPWMStart(CIO io,ref CmdDebug p, Int16 enStatus)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 err = 0;
            
            // Unlike the per-channel methods, the record is typed CmdDebug.Device and named just
            // "PWM".
            p.cmdType = CmdDebug.Device;
            p.cmdName = "PWM";

            switch (io.useProtocol)
            {               
                case EnumProtocol.OffLine:
                case EnumProtocol.NoUseCmdPassword:
                    string cmdStr= string.Empty;
                    string rec= string.Empty;
                    
                    //命令格式
                    if (io.module.moduleType == EnumIoType.Remote8K)
                    {
                        // Example: netAddress 1, enStatus 5 gives "@01DO05". For other module
                        // types the slot follows 'S' in decimal, for example "@01S3DO05".
                        cmdStr = string.Format("@{0:X2}DO{1:X2}", io.netAddress, enStatus);
                    }
                    else
                    {
                        cmdStr = string.Format("@{0:X2}S{1}DO{2:X2}", io.netAddress, io.slotLocate, enStatus);
                    }

                    p.cmd = cmdStr;

                    // Offline, nothing is cached or sent: err is Ok, rec is a fixed "!01", and
                    // p.rec and p.responseTime stay unset.
                    if (io.isOffline)
                    {
                        err = RetCode.Ok;
                        rec = "!01";
                    }
                    else
                    {
                        //DCON指令被通讯协议收到
                        err = IOAPI.doDCONCmd(io, p, ref recLen, cmdStr, ref rec, ref responseTime);

                        if (err == RetCode.Ok)
                        {
                            // A successful DCON exchange is accepted as it is; unlike the channel
                            // methods, the reply's first character is not checked.
                            p.responseTime = responseTime;
                            p.rec = rec;
                        }
                        else
                        {
                            // A failure whose reply starts with '?' is turned into ErrBaud. If
                            // io.wdtTimeout is set, a configuration event first warns that the
                            // module is in its watchdog safe state. Other failures keep
                            // doDCONCmd's code.
                            if (rec[0] == '?')
                            {
                                if (io.wdtTimeout)
                                {
                                    EventCenter.ConfigEvent(EventCenter.SVariant, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                                }
                                err = RetCode.ErrBaud;
                            }
                        }
                    }
                    break;

                case EnumProtocol.Modbus:
                case EnumProtocol.ModbusASCII:

                    UInt16 fnCode = 0;
                    UInt16 regAddr = 0;

                    // The lookup is made with channel -1 because the command covers all PWM
                    // channels at once.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
                    {
                       Document.TLog(io.module.ID, p.cmdName + " not supported");
                      fnCode = 0x000f;
                    Int16 byteCnt = 0x0001;

                     // Fallback request: function 0x0F (write multiple coils) from coil 0, with
                     // quantity pwmCh, one data byte, and the low eight bits of enStatus. Example:
                     // netAddress 1, pwmCh 4, enStatus 5 gives "01 0F 00 00 00 04 01 05".
                     p.cmd = string.Format("{0:X2} {1:X2} 00 00 00 {2:X2} {3:X2} {4:X2}", io.netAddress, fnCode, io.module.pwmCh, byteCnt, enStatus & 0x00ff);

                   byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                   byte[] readBuf = new byte[1024];
                   err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);

                   // The watchdog warning is raised on both success and failure whenever
                   // io.wdtTimeout is set.
                   if (err != RetCode.Ok)
                   {
                       if (io.wdtTimeout)
                       {

                           EventCenter.ConfigEvent(EventCenter.SVariant, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                       }
                       p.responseTime = responseTime;
                       p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                   }
                   else
                   {
                       if (io.wdtTimeout)
                       {
                           EventCenter.ConfigEvent(EventCenter.SVariant, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                       }
                       p.responseTime = responseTime;
                       p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                       err = RetCode.Ok;
                   }
               }
               else
               {
                  
                   byte[] writeData = new byte[1];

                   // The cast keeps only the mask's low byte, so one data byte is written for
                   // count pwmCh coils.
                   writeData[0] = (byte)(enStatus);
                   Int16 count = io.module.pwmCh;

                   // count tells modWriteCoils how many coils starting at regAddr to set from
                   // writeData.
                   err = ModFun.modWriteCoils(io, ref p, regAddr, count, 1, writeData);
                   if (err != RetCode.Ok)
                   {

                       if (io.wdtTimeout)
                       {
                           EventCenter.ConfigEvent(EventCenter.SVariant, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                       }

                   }
                   else
                   {
                       // As in the fallback, the watchdog warning is raised after a successful
                       // write too.
                       if (io.wdtTimeout)
                       {
                           EventCenter.ConfigEvent(EventCenter.SVariant, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                       }
                   }


               }

               
                    break;
                 default:
                    err = RetCode.ErrProtocol;
                    break;
            }
            return err;
        }

        /// <summary>
        /// Adds the channel to or removes it from synchronized PWM. DCON sends only the low bit of
        /// enStatus after 'N', while Modbus turns the coil on only when enStatus is exactly 1. For
        /// example, enStatus 3 sends "N1" over DCON but an off coil over Modbus.
        /// </summary>
        public static Int16 SetPWMSynChannel(CIO io, ref CmdDebug p, Int16 chIndex, Int16 enStatus)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 err = 0;
            
            p.cmdType = 11;
            p.cmdName = Var.CHStr(chIndex) + "SYNC_PWM";

            string cmdStr, rec;
           
            switch (io.useProtocol)
            {   
                case EnumProtocol.OffLine :
                case EnumProtocol.NoUseCmdPassword:
                    cmdStr = string.Empty;
                    rec = string.Empty;

                    //命令格式
                    if (io.module.moduleType == EnumIoType.Remote8K)
                    {
                        // Example: netAddress 1, chIndex 2, enStatus 1 gives "$01C2N1".
                        cmdStr = string.Format("${0:X2}C{1:X1}N{2}", io.netAddress, chIndex, enStatus & 0x1);
                    }
                    else
                    {
                        cmdStr = string.Format("${0:X2}S{1:X1}C{2:X1}N{3}", io.netAddress, io.slotLocate, chIndex, enStatus & 0x1);
                    }

                    p.cmd = cmdStr;
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                        int index = -1;
                        string cmdParam = string.Empty;                       
                        cmdParam = p.cmd.Substring(3);

                        string varName = string.Empty;
                        // This is the cache variable GetPWMSynChannel reads back while offline.
                        varName = string.Format("CH{0}_PWM_SYNCSTATE", chIndex);
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(p.cmd[0])), varName, cmdParam);
                        // A negative index from SetCmd means the slot has no entry for this
                        // variable, so the result is ErrNoReal.
                        if (index < 0)
                            err = RetCode.ErrNoReal;
                        else
                            err = RetCode.Ok;
                    }
                    else if (io.isOffline)
                        err = RetCode.ErrNoReal;


                    // Online, the module's reply replaces the cached result.
                    if (!io.isOffline)
                    {
                        err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                    }

                    if (err != RetCode.Ok)
                    {
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;

                        if (rec[0] != '!')
                            err = RetCode.ErrBaud;
                        else
                        {
                            err = RetCode.Ok;
                        }
                    }
                    break;

                case EnumProtocol.Modbus:
                case EnumProtocol.ModbusASCII:

                    UInt16 fnCode = 0;
                    UInt16 coilAddr = 0;

                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref coilAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        fnCode = 0x0005;
                        // The sync coil sits at 0x0300 + 192 + chIndex. Example: netAddress 1,
                        // chIndex 2, on gives "01 05 03 C2 ff 00".
                        if (enStatus == 1)
                            p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} ff 00", io.netAddress, fnCode, chIndex + 192);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} 00 00", io.netAddress, fnCode, chIndex + 192);

                        byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                        byte[] readBuf = new byte[1024];
                        err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);


                        if (err != RetCode.Ok)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                            err = RetCode.Ok;
                        }
                    }
                    else
                    {
                        // Mapped path with the same rule: only an enStatus of exactly 1 sets the
                        // coil.
                        if (enStatus == 1)
                            err = ModFun.modWriteSingleCoil(io, ref p, coilAddr, true);
                        else
                            err = ModFun.modWriteSingleCoil(io, ref p, coilAddr, false);
                    }
                    break;
                default:
                    err = RetCode.ErrProtocol;
                    break;
            }
            return err;
        }

        /// <summary>
        /// Reads whether the channel takes part in synchronized PWM, returning the value in
        /// enStatus. DCON returns one digit, and Modbus reads the channel's coil. enStatus changes
        /// only on a successful path.
        /// </summary>
        public static Int16 GetPWMSynChannel(CIO io, ref CmdDebug p, Int16 chIndex,ref Int16 enStatus)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0;
            Int16 err = 0;

            p.cmdType = 10;
            p.cmdName = Var.CHStr(chIndex) + "SYNC_PWM";

            string cmdStr, rec;


            if (io.useProtocol < EnumProtocol.Modbus)
            {
                cmdStr = string.Empty;
                rec = string.Empty;

                //命令格式
                if (io.module.moduleType == EnumIoType.Remote8K)
                {//远程8K没有#CmdPassword,
                    cmdStr = string.Format("${0:X2}C{1:X1}N", io.netAddress, chIndex);
                }
                else
                {
                    cmdStr = string.Format("${0:X2}S{1:X1}C{2:X1}N", io.netAddress, io.slotLocate, chIndex);
                }

                p.cmd = cmdStr;

                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                   
                    string varName = string.Empty;
                    varName = string.Format("CH{0}_PWM_SYNCSTATE", chIndex);
                    string memBuf = OffLineIO.GetCmd(io.slotLocate, varName, ref index);


                    if (memBuf == string.Empty || index < 0)
                        err = RetCode.ErrNoReal;
                    else
                    {

                        string replyHead = Convert.ToChar(Convert.ToByte(memBuf.Substring(memBuf.Length - 3, 2), 16)).ToString();
                        // One character from offset 5 is the cached sync flag. Example:
                        // "24C2N121F" yields "1".
                        string valueStr = memBuf.Substring(5, 1);

                        rec = string.Format("{0}{1:X2}{2}", replyHead, io.netAddress, valueStr);

                        err = RetCode.Ok;
                    }

                }
                else if (io.isOffline)
                    err = RetCode.ErrNoReal;

                if (!io.isOffline)
                {
                    err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }

                if (err != RetCode.Ok)
                {
                }
                else
                {
                    p.responseTime = responseTime;
                    p.rec = rec;

                    if (rec[0] != '!')
                        err = RetCode.ErrBaud;
                    else
                    {
                        
                        // The digit after '!' and the address is parsed as decimal. Example:
                        // "!011" gives 1.
                        enStatus = System.Convert.ToInt16(rec.Substring(3,1));
                        
                        // Unlike the other readers, the cache here is refreshed only for a real
                        // slot, not merely because io.isOffline is set.
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;

                            string varName = string.Empty;
                            varName = string.Format("CH{0}_PWM_SYNCSTATE", chIndex);
                            string memBuf = OffLineIO.GetCmd(io.slotLocate, varName, ref index);


                            string valueStr = rec.Substring(3);
                            // Example: channel 2 with reply "!011" caches "24C2N121F".
                            memBuf = "24C" + ((chIndex).ToString() + "N" + valueStr + "21F");
                            string memBufOld = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, varName, memBuf);
    
                        }
                        err = RetCode.Ok;
                    }
                }
            }
            else
            {
                UInt16 fnCode = 0;
                UInt16 coilAddr = 0;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref coilAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0001;

                    // Fallback request: reads the eight sync coils from 0x03C0 in one request.
                    // Address 1 gives "01 01 03 C0 00 08".
                    p.cmd = string.Format("{0:X2} {1:X2} 03 C0 00 08", io.netAddress, fnCode );

                    byte[] writeBuf = Protocol.ModbusStrToByte(p.cmd);
                    byte[] readBuf = new byte[1024];
                    err = IOAPI.doModbusCmd(io, p, (Int16)writeBuf.Length, writeBuf, ref recLen, readBuf, ref responseTime);

                    if (err != RetCode.Ok)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                    }
                    else
                    {
                        byte[] buf = new byte[8];
                        // The coil byte is expanded into eight entries, and the one at chIndex
                        // becomes enStatus. chIndex must be 0–7 because buf has only eight slots.
                        Protocol.toBinary(readBuf[3], 8, buf);

                        enStatus = buf[chIndex];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(readBuf, recLen);
                        err = RetCode.Ok;
                    }
                }
                else
                {
                    byte[] readData = new byte[1];
                    Int16 count = 1;

                    // Mapped path: reads the channel's single sync coil; enStatus takes its value
                    // only on success.
                    err = ModFun.modReadCoils(io, ref p, fnCode, coilAddr, count, 1, readData);


                    if (err == RetCode.Ok)
                    {
                        enStatus = readData[0];
                    }
                }
            }

            return err;
        }

    }

    
}
