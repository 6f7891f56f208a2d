/*
 * Builds, sends and decodes the configuration and reading commands of counter and frequency input
 * modules, over either an ASCII command link or Modbus. Each method records its request in a
 * CmdDebug passed by reference, branches on io.useProtocol (below 1, or -1 and 0 in the
 * switch-based methods, for ASCII; 1 and 3 for Modbus) and returns a short status code. ASCII
 * requests go through IOAPI.doDCONCmd and replies are checked by their lead character. Modbus
 * requests use the function code and address that ModbusTool.GetModbusCmd supplies for the command
 * name, or otherwise a fixed frame sent by IOAPI.doModbusCmd. Many setters and getters also keep
 * one text entry per setting in the OffLineIO table, so a slot module or an offline CIO can answer
 * reads from stored text, and live reads hand refreshed entries back to that table.
 */
using System;
using System.Threading;

namespace LANNOTRA
{
    public static class CFProtocol
    {
        /// <summary>
        /// Reads one channel's counter or frequency value into CFVal. On the ASCII link the reply
        /// must begin with '&gt;'; on Modbus the value comes from two 16-bit registers. Returns
        /// Err.Success, Err.WrongCmdFormat for a reply with another lead character, or the
        /// transport's own code. The caller's p is replaced by a new CmdDebug, so afterwards the
        /// command, reply and response time are read from the object this method created, not from
        /// the one passed in.
        /// </summary>
        public static short GetCounter_Freq_CF(CIO io, ref CmdDebug p, short chIndex, short fmt, ref int CFVal)
        {
            // recLen and responseTime are filled by the transport call; when nothing is sent,
            // responseTime stays 0.
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            // p is replaced rather than filled in place, so a caller may pass null here; cmdType
            // is -1 instead of one of the Define.ModuleCmdType values.
            p = new CmdDebug();
            p.cmdType = -1;
            p.cmdName = Var.CHStr(chIndex) + "COUNTER_FREQ";

            // A useProtocol below 1 selects the ASCII command; every other value, including ones
            // the switch-based methods reject, takes the Modbus branch here.
            if (io.useProtocol < 1)	//use basic protocol
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                // Module type -1 is addressed by two hex address digits and one hex channel digit,
                // e.g. address 1 and channel 2 give "#012"; other types insert the slot, e.g. slot
                // 3 gives "#01S3C2".
                if (io.module.moduleType == -1)
                    cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X1}", chIndex);
                else
                    cmd = "#" + string.Format("{0:X2}S{1:X1}C{2:X1}", io.netAddress, io.slotLocate, chIndex);

                p.cmd = cmd;

                // Offline, no request is sent: the call succeeds with CFVal 0, and p keeps no
                // reply and no response time.
                if (io.isOffline)
                {
                    sysCode = Err.Success;
                    CFVal = 0;
                }
                else
                {
                    // doDCONCmd sends cmd and fills ret with the reply text and responseTime; a
                    // failing code is returned at once, before p.rec or p.responseTime is set.
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                    if (sysCode != Err.Success)
                        return sysCode;

                    if (sysCode == Err.Success)
                    {
                        p.responseTime = responseTime;
                        p.rec = ret;

                        if (ret[0] != '>')
                            sysCode = Err.WrongCmdFormat;
                        else
                        {
                            // Reply length picks the encoding. 12 characters means '>' plus 11
                            // decimal digits, e.g. ">00001234567" gives 1234567; any other length
                            // is read as 8 hex digits after '>', e.g. ">0001E240" gives 123456. A
                            // reply shorter than 9 characters makes Substring throw
                            // ArgumentOutOfRangeException, and a decimal value above int.MaxValue
                            // makes Convert.ToInt32 throw OverflowException.
                            if (ret.Length == 12)
                                CFVal = Convert.ToInt32(ret.Substring(1, 11));
                            else
                                CFVal = Convert.ToInt32(ret.Substring(1, 8), 16);
                            sysCode = Err.Success;
                        }
                    }
                }

                return sysCode;
            }
            else //modbus protocol
            {
                ushort fnCode = 0;
                ushort addr = 0;
                string ret = string.Empty;

                // When ModbusTool.GetModbusCmd returns false for p.cmdName, a fixed request is
                // built instead and the miss is logged under the module ID; when it returns true,
                // the function code and address it filled are used.
                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0003;
                    // The fixed request is read-holding-registers (function 0x03) for two
                    // registers starting at chIndex * 2, so channel 3 reads registers 0x06 and
                    // 0x07; netAddress becomes the slave address byte.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02", io.netAddress, fnCode, chIndex * 2);
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    // The reply lands in a 1024-byte buffer, and recLen from doModbusCmd tells
                    // ModbusByteToStr how many of its bytes to render into p.rec.
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // Bytes 3 to 6 are the two register words after the slave address,
                        // function code and byte count; the first word is the low half and the
                        // second the high half. Example: data 03 E8 00 01 gives 0x03E8 + (0x0001
                        // << 16) = 66536.
                        CFVal = (replyBuf[3] << 8) + replyBuf[4] + (replyBuf[5] << 24) + (replyBuf[6] << 16);
                        sysCode = Err.Success;

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        // Success returns here with the reply recorded; a failed request falls
                        // through, records whatever reply bytes arrived and returns the transport
                        // code.
                        return Err.Success;
                    }

                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                }
                else
                {
                    uint val = 0;
                    // On the looked-up path ModFun.modReadLong reads the 32-bit value and fills p
                    // itself; the unsigned result is cast to int, so values above int.MaxValue
                    // come out negative in the default unchecked context.
                    sysCode = ModFun.modReadLong(io, ref p, fnCode, addr, ref val, false);
                    CFVal = (int)val;
                }

                return sysCode;
            }
        }

        /// <summary>
        /// Reads one channel's synchronized encoder value into CFVal. Branches, offline handling,
        /// Modbus fallback and error codes match GetCounter_Freq_CF; only the ASCII command and the
        /// reply parse differ, the reply always being read as 8 hex digits after '&gt;'. p is
        /// replaced by a new CmdDebug.
        /// </summary>
        public static short GetSynEncoderData_CF(CIO io, ref CmdDebug p, short chIndex, ref int CFVal)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = -1;
            p.cmdName = Var.CHStr(chIndex) + "SYNC_ENCODER";

            if (io.useProtocol < 1)	//use basic protocol
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                // Module type -1 gets "$", the two hex address digits, "Z" and the channel digit,
                // e.g. "$01Z1" for address 1, channel 1.
                if (io.module.moduleType == -1)
                    cmd = "$" + string.Format("{0:X2}Z", io.netAddress) + string.Format("{0:X1}", chIndex);

                p.cmd = cmd;
                if (io.isOffline)
                {
                    sysCode = Err.Success;
                    CFVal = 0;
                }
                else
                {
                    // A failing transport code returns at once; p.rec is only set after a
                    // successful exchange.
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                    if (sysCode != Err.Success)
                        return sysCode;

                    if (sysCode == Err.Success)
                    {
                        p.responseTime = responseTime;
                        p.rec = ret;

                        if (ret[0] != '>')
                            sysCode = Err.WrongCmdFormat;
                        else
                        {
                            // Eight hex digits read as a signed 32-bit two's-complement value,
                            // e.g. ">FFFFFFFF" gives -1 and ">00000064" gives 100.
                            CFVal = Convert.ToInt32(ret.Substring(1, 8), 16);
                            sysCode = Err.Success;
                        }
                    }
                }

                return sysCode;
            }
            else //modbus protocol
            {
                ushort fnCode = 0;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0003;
                    // Same fixed frame as the counter read: function 0x03, two registers from
                    // chIndex * 2.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02", io.netAddress, fnCode, chIndex * 2);
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // Low word first, high word second, as in GetCounter_Freq_CF.
                        CFVal = (replyBuf[3] << 8) + replyBuf[4] + (replyBuf[5] << 24) + (replyBuf[6] << 16);
                        sysCode = Err.Success;

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        return Err.Success;
                    }

                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                }
                else
                {
                    uint val = 0;
                    // The looked-up path delegates to modReadLong, which records p; the uint
                    // result is cast to int as in the counter read.
                    sysCode = ModFun.modReadLong(io, ref p, fnCode, addr, ref val, false);
                    CFVal = (int)val;
                }

                return sysCode;
            }
        }

        /// <summary>
        /// Reads one channel's frequency as a float into CFVal. The ASCII reply carries a decimal
        /// number after '&gt;'; the Modbus reply carries the 32-bit pattern of a float, which is
        /// reinterpreted rather than converted. p is replaced by a new CmdDebug, and offline the
        /// value is 0.0 with nothing sent.
        /// </summary>
        public static short FloatFreq_CF(CIO io, ref CmdDebug p, short chIndex, ref float CFVal)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = -1;
            p.cmdName = Var.CHStr(chIndex) + "FLOAT_FREQ";
            if (io.useProtocol < 1)	//use basic protocol
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                // Same channel command as the counter read, e.g. "#012" for address 1, channel 2.
                if (io.module.moduleType == -1)
                    cmd = "#" + string.Format("{0:X2}", io.netAddress) + string.Format("{0:X1}", chIndex);
                else
                    cmd = "#" + string.Format("{0:X2}S{1:X1}C{2:X1}", io.netAddress, io.slotLocate, chIndex);

                p.cmd = cmd;
                if (io.isOffline)
                {
                    sysCode = Err.Success;
                    CFVal = 0.0f;
                }
                else
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                    if (sysCode != Err.Success)
                        return sysCode;

                    if (sysCode == Err.Success)
                    {
                        p.responseTime = responseTime;
                        p.rec = ret;

                        if (ret[0] != '>')
                            sysCode = Err.WrongCmdFormat;
                        else
                        {
                            // Everything after '>' is parsed, so the reply length is not fixed;
                            // Var.provider supplies the format provider for the parse, which
                            // decides the accepted decimal separator.
                            CFVal = Convert.ToSingle(ret.Substring(1), Var.provider);
                            sysCode = Err.Success;
                        }
                    }
                }

                return sysCode;
            }
            else //modbus protocol
            {
                ushort fnCode = 0;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0003;
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02", io.netAddress, fnCode, chIndex * 2);
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    // One-element arrays are used because Buffer.BlockCopy copies between arrays
                    // of primitive types.
                    float[] fOut = new float[1];
                    uint[] rOut = new uint[1];
                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // The words are assembled low word first into an unsigned value, in the
                        // same order as the integer reads above.
                        rOut[0] = (uint)(replyBuf[3] << 8) + replyBuf[4] + ((uint)replyBuf[5] << 24) + ((uint)replyBuf[6] << 16);
                        // Buffer.BlockCopy copies the four bytes of rOut into fOut unchanged, so
                        // the result is the float whose bit pattern equals the assembled value:
                        // data 00 00 42 C8 gives 0x42C80000, which is 100.0f, where a numeric cast
                        // would give 1120403456.0f.
                        Buffer.BlockCopy(rOut, 0, fOut, 0, 4);
                        CFVal = fOut[0];
                        sysCode = Err.Success;

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        return Err.Success;
                    }

                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                }
                else
                {
                    uint val = 0;
                    sysCode = ModFun.modReadLong(io, ref p, fnCode, addr, ref val, false);
                    // On the looked-up path the value from modReadLong is turned into the float
                    // result by Utility.Hex2Float.
                    CFVal = Utility.Hex2Float(val);
                }

                return sysCode;
            }
        }

        /// <summary>
        /// Reads the counter overflow flag or flags into OVal. chIndex -1 names the request for the
        /// whole module. The ASCII reply must begin with '!', and its width and base depend on the
        /// module ID, fmt and the channel count, as traced below; on Modbus a single coil is read.
        /// p is replaced by a new CmdDebug.
        /// </summary>
        public static short Get_CF_Overflow(CIO io, ref CmdDebug p, short chIndex, short fmt, ref short OVal)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = -1;
            // chIndex -1 leaves the channel prefix off the name, giving the module-wide
            // COUNTER_OVERFLOW.
            if (chIndex == -1)
                p.cmdName = "COUNTER_OVERFLOW";
            else
                p.cmdName = Var.CHStr(chIndex) + "COUNTER_OVERFLOW";

            // ID is the module identifier text; the IndexOf tests below match it anywhere, so "84"
            // is found in any ID that contains those two digits.
            string ID = io.module.ID;
            if (io.useProtocol < 1)	//use basic protocol
            {
                string cmd = string.Empty;
                string ret = string.Empty;
                // Command choice for module type -1: with 8 counter channels, an ID containing
                // "7088" sends "$AA7" plus the channel digit and any other ID sends "$AA7" alone;
                // with any other channel count the channel digit is always added. Slot modules
                // send "$AAS{slot}C{channel}7". AA stands for the two hex address digits.
                if (io.module.moduleType == -1)
                    if (io.module.cfCh == 8)
                    {
                        if (ID.IndexOf("7088") >= 0)
                            cmd = string.Format("${0:X2}7{1:X1}", io.netAddress, chIndex);
                        else
                            cmd = string.Format("${0:X2}7", io.netAddress);
                    }
                    else
                        cmd = string.Format("${0:X2}7{1:X1}", io.netAddress, chIndex);
                else
                    cmd = string.Format("${0:X2}S{1:X1}C{2:X1}7", io.netAddress, io.slotLocate, chIndex);

                p.cmd = cmd;
                if (io.isOffline)
                {
                    sysCode = Err.Success;
                    OVal = 0;
                }
                else
                {
                    // Offline, OVal is 0 and nothing is sent; online a failing transport code
                    // returns at once.
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                    if (sysCode != Err.Success)
                        return sysCode;

                    if (sysCode == Err.Success)
                    {
                        p.responseTime = responseTime;
                        p.rec = ret;

                        // This read expects '!' as the lead character, unlike the value reads
                        // above, which expect '>'.
                        if (ret[0] != '!')
                            sysCode = Err.WrongCmdFormat;
                        else
                        {
                            // Parsing order: an ID containing "84" reads two hex digits after the
                            // address; otherwise fmt 0 reads six decimal digits, and any other fmt
                            // reads one hex digit for 2-channel modules or two for the rest.
                            // Example: reply "!0103" read as two hex digits gives 3. Six decimal
                            // digits above 32767 make Convert.ToInt16 throw OverflowException.
                            if (ID.IndexOf("84") >= 0)
                                OVal = Convert.ToInt16(ret.Substring(3, 2), 16);
                            else
                            {
                                if (fmt == 0)
                                    OVal = Convert.ToInt16(ret.Substring(3, 6));
                                else
                                {
                                    if (io.module.cfCh == 2)
                                        OVal = Convert.ToInt16(ret.Substring(3, 1), 16);
                                    else
                                        OVal = Convert.ToInt16(ret.Substring(3, 2), 16);
                                }
                            }
                            sysCode = Err.Success;
                        }
                    }
                }

                return sysCode;
            }
            else //modbus protocol
            {
                //read output register
                ushort fnCode = 0;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0001;
                    // The fixed request is read-coils (function 0x01) for one coil at 0x40 +
                    // chIndex, e.g. channel 2 reads coil 0x42; the coil byte arrives at
                    // replyBuf[3].
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 01", io.netAddress, fnCode, 0x40 + chIndex);
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // Only that first data byte is used; with one coil requested, bit 0 holds
                        // the flag and the Modbus standard pads the unused bits with zeros, so
                        // OVal is 0 or 1.
                        OVal = replyBuf[3];
                        sysCode = Err.Success;

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    short bitCnt = 1;
                    // modReadCoils reads bitCnt coils packed into the one-byte bval, whose value
                    // becomes OVal only on success.
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        OVal = bval[0];
                    }
                }

                return sysCode;
            }
        }

        //Set preset counter value while counter overflow
        public static short SetPresetCounterValue_CF(CIO io, ref CmdDebug p, short chIndex, uint preset)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = string.Format("CH{0}_PRESET_COUNTER", chIndex);
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Preset goes out as eight uppercase hex digits, e.g. address 1, channel
                        // 0, preset 1000 give "@01P0000003E8"; slot modules insert S with the slot
                        // digit and C before the channel digit.
                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}P{1:X1}{2:X8}", io.netAddress, chIndex, preset);
                        else
                            cmd = string.Format("@{0:X2}S{1:X1}C{2:X1}P{3:X8}", io.netAddress, io.slotLocate, chIndex, preset);

                        p.cmd = cmd;
                        // The table is written when the module sits in a slot or the CIO is
                        // offline, except for remote8K modules. param drops the lead character and
                        // the two address digits, e.g. "P0000003E8", and the lead character goes
                        // in as two hex digits of its character code. A negative index after
                        // SetCmd yields code 15, otherwise Err.Success.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), p.cmdName, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        // Online, the live request replaces both sysCode and ret, so the table
                        // status only decides the result while offline; offline, ret is whatever
                        // SetCmd returned and is checked like a device reply.
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            // A reply not led by '!' turns a successful exchange into
                            // Err.WrongCmdFormat; p.rec keeps that reply for inspection.
                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            fnCode = 0x10;
                            ushort word = 0;
                            byte loWordHi = 0, loWordLo = 0, hiWordHi = 0, hiWordLo = 0;

                            // The 32-bit preset is split into a low word and a high word, each
                            // into a high byte and a low byte. Example: 0x00012345 gives low word
                            // 0x2345 (bytes 23 45) and high word 0x0001 (bytes 00 01).
                            word = (UInt16)(preset % 0x10000);
                            loWordHi = (byte)(word / 0x100 & 0xff);
                            loWordLo = (byte)(word % 0x100 & 0xff);

                            word = (UInt16)(preset / 0x10000);
                            hiWordHi = (byte)(word / 0x100 & 0xff);
                            hiWordLo = (byte)(word % 0x100 & 0xff);

                            // Write-multiple-registers (function 0x10) of two registers and four
                            // data bytes at 0x60 + chIndex * 2, low word first; channel 1 with the
                            // example preset sends "AA 10 00 62 00 02 04 23 45 00 01". This order
                            // matches how GetPresetCounterValue_CF reassembles the value.
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02 04 {3:X2} {4:X2} {5:X2} {6:X2}",
                                io.netAddress, fnCode, 0x60 + chIndex * 2, loWordHi, loWordLo, hiWordHi, hiWordLo);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];
                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path hands the whole 32-bit value to modWriteLong,
                            // which builds and records the request.
                            sysCode = ModFun.modWriteLong(io, ref p, addr, preset, false);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        /// <summary>
        /// Turns a slot module's float-frequency setting on or off over the ASCII link, sending
        /// only the lowest bit of en, so en 3 sends 1 and en 2 sends 0. Nothing is stored in the
        /// OffLineIO table and the request is sent even when offline. Protocol values other than -1
        /// and 0 skip the switch and return the initial zero. p is replaced by a new CmdDebug.
        /// </summary>
        public static short Set_FloatFreq(CIO io, ref CmdDebug p, short en)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "En_Float_Freq";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Only the slot form is built: "~AAS{slot}F" and the bit, e.g. "~01S2F1"
                        // for address 1, slot 2.
                        if (io.module.moduleType == -1)
                        { }
                        else
                            cmd = string.Format("~{0:X2}S{1:X1}F{2:X1}", io.netAddress, io.slotLocate, en & 1);

                        p.cmd = cmd;

                        // A reply not led by '!' gives Err.WrongCmdFormat.
                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
            }

            return sysCode;
        }

        /// <summary>
        /// Reads a slot module's float-frequency setting as one decimal digit after '!' and the
        /// address, e.g. "!011" gives 1. Like Set_FloatFreq it always sends, has no offline path,
        /// and returns the initial zero for protocol values other than -1 and 0.
        /// </summary>
        public static short Get_FloatFreq(CIO io, ref CmdDebug p, ref short en)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "En_Float_Freq";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                        { }
                        else
                            cmd = string.Format("~{0:X2}S{1:X1}F", io.netAddress, io.slotLocate);

                        p.cmd = cmd;

                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // Convert.ToInt16 parses a single decimal character; a hex letter
                                // there would throw FormatException.
                                en = Convert.ToInt16(ret.Substring(3, 1));
                            }
                        }

                        break;
                    }
            }

            return sysCode;
        }

        //Get preset counter value while counter overflow
        public static short GetPresetCounterValue_CF(CIO io, ref CmdDebug p, short chIndex, ref uint preset)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = string.Format("CH{0}_PRESET_COUNTER", chIndex);
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                // The read command is "@AAG" plus the channel for module type -1, e.g. "@01G0",
                // and "@AAS{slot}C{channel}G" for slot modules.
                if (io.module.moduleType == -1)
                    cmd = string.Format("@{0:X2}G{1:X1}", io.netAddress, chIndex);
                else
                    cmd = string.Format("@{0:X2}S{1:X1}C{2:X1}G", io.netAddress, io.slotLocate, chIndex);

                p.cmd = cmd;
                // A stored entry becomes a reply-shaped string: the two hex digits just before the
                // entry's last character give the lead character, then come the two address digits
                // and the 8-character value found at offset 4. Example: an entry "40P1000003E8"
                // followed by "21F" gives value "000003E8", and the lead character is rebuilt from
                // "21".
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        string value = entry.Substring(4, 8);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                // Online, doDCONCmd replaces both ret and sysCode, so a missing table entry does
                // not fail an online read.
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // Eight hex digits after '!' and the address, e.g. "!01000003E8" gives
                        // 1000.
                        preset = Convert.ToUInt32(ret.Substring(3, 8), 16);
                        // For slot modules that are not remote8K the table entry is rebuilt from
                        // the reply: a fixed prefix, the channel digit, every character after the
                        // address and a fixed suffix, which puts the value back at offset 4 where
                        // the offline read above expects it. This also runs offline, writing back
                        // the value just read from the table.
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string data;
                            string newEntry;
                            string value;
                            string entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                            value = ret.Substring(3);
                            newEntry = "40P" + chIndex.ToString() + value + "21F";
                            data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, p.cmdName, newEntry);
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0003;
                    // The fallback reads two holding registers at 0x60 + chIndex * 2, the block
                    // the preset setter writes.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02", io.netAddress, fnCode, 0x60 + chIndex * 2);
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // Reassembled low word first: bytes 00 0A 00 01 give 10 + 0x10000 = 65546.
                        preset = (uint)(replyBuf[3] * 256 + replyBuf[4] + replyBuf[5] * 0x1000000 + replyBuf[6] * 0x10000);
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    // The looked-up path reads the value straight into preset through modReadLong.
                    sysCode = ModFun.modReadLong(io, ref p, fnCode, addr, ref preset, false);
                }
            }

            return sysCode;
        }

        //Set maximum counter value while counter overflow
        public static short SetMaxCounter_CF(CIO io, ref CmdDebug p, short chIndex, uint max)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = string.Format("CH{0}_MAX_COUNTER", chIndex);
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Command "$AA3" plus the channel and eight hex digits, e.g. max 0xFFFF on
                        // channel 1 at address 2 gives "$02310000FFFF".
                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}3{1:X1}{2:X8}", io.netAddress, chIndex, max);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}C{2:X1}3{3:X8}", io.netAddress, io.slotLocate, chIndex, max);

                        p.cmd = cmd;
                        // The table entry is stored under CH{n}_MAX_COUNTER, the name
                        // GetMaxCounter_CF looks up, with the command minus its lead character and
                        // address.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), p.cmdName, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            fnCode = 0x10;
                            ushort word = 0;
                            byte loWordHi = 0, loWordLo = 0, hiWordHi = 0, hiWordLo = 0;

                            // Word and byte split as in the preset setter: 0x0001FFFF gives low
                            // word bytes FF FF and high word bytes 00 01.
                            word = (UInt16)(max % 0x10000);
                            loWordHi = (byte)(word / 0x100 & 0xff);
                            loWordLo = (byte)(word % 0x100 & 0xff);

                            word = (UInt16)(max / 0x10000);
                            hiWordHi = (byte)(word / 0x100 & 0xff);
                            hiWordLo = (byte)(word % 0x100 & 0xff);

                            // Registers start at 0x40 + chIndex * 2, e.g. 0x42 for channel 1,
                            // again low word first, matching the fallback read in
                            // GetMaxCounter_CF.
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02 04 {3:X2} {4:X2} {5:X2} {6:X2}",
                                io.netAddress, fnCode, 0x40 + chIndex * 2, loWordHi, loWordLo, hiWordHi, hiWordLo);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];
                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path writes the 32-bit value through modWriteLong.
                            sysCode = ModFun.modWriteLong(io, ref p, addr, max, false);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Get maximum counter value while counter overflow
        public static short GetMaxCounter_CF(CIO io, ref CmdDebug p, short chIndex, ref uint max)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = string.Format("CH{0}_MAX_COUNTER", chIndex);
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                // "$AA3" plus the channel reads back what the setter's longer form wrote, e.g.
                // "$0231" for address 2, channel 1.
                if (io.module.moduleType == -1)
                    cmd = string.Format("${0:X2}3{1:X1}", io.netAddress, chIndex);
                else
                    cmd = string.Format("${0:X2}S{1:X1}C{2:X1}3", io.netAddress, io.slotLocate, chIndex);

                p.cmd = cmd;
                // The stored entry becomes a reply-shaped string: the lead character from the two
                // hex digits before the entry's last character, the address, and eight characters
                // from offset 4.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        string value = entry.Substring(4, 8);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // Eight hex digits after the address, e.g. "!020000FFFF" gives 65535.
                        max = Convert.ToUInt32(ret.Substring(3, 8), 16);
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string data;
                            string newEntry;
                            string value;
                            string entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                            // The rebuilt entry puts a three-character prefix and the channel
                            // digit before the value, keeping it at offset 4 for the Substring(4,
                            // 8) read above.
                            value = ret.Substring(3);
                            newEntry = "243" + chIndex.ToString() + value + "21F";
                            data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, p.cmdName, newEntry);
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x0003;
                    // The fallback reads the registers at 0x40 + chIndex * 2 that SetMaxCounter_CF
                    // writes.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02", io.netAddress, fnCode, 0x40 + chIndex * 2);
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // Low word first, as in the other 32-bit register reads.
                        max = (uint)(replyBuf[3] * 256 + replyBuf[4] + replyBuf[5] * 0x1000000 + replyBuf[6] * 0x10000);
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    sysCode = ModFun.modReadLong(io, ref p, fnCode, addr, ref max, false);
                }
            }

            return sysCode;
        }

        //Set module mode
        public static short SetModuleMode_CF(CIO io, ref CmdDebug p, short mode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "CF_ALARM_MODE";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // The mode is one hex digit after "~AAA", e.g. mode 1 at address 1 gives
                        // "~01A1"; slot modules send "~AAS{slot}A" and the digit.
                        if (io.module.moduleType == -1)
                            cmd = string.Format("~{0:X2}A{1:X1}", io.netAddress, mode);
                        else
                            cmd = string.Format("~{0:X2}S{1:X1}A{2:X1}", io.netAddress, io.slotLocate, mode);

                        p.cmd = cmd;
                        // Stored under CF_ALARM_MODE; GetOutputAlarmState_CF later reads this
                        // entry's digit to choose how to mirror alarm states.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), p.cmdName, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                return Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        // Function 0x05 writes the single coil at 0x8B: 00 00 turns it off for
                        // mode 0 and FF 00 turns it on for any other mode, per the Modbus
                        // write-single-coil encoding. No ModbusTool lookup is made.
                        short fnCode = 0x05;

                        if (mode == 0)
                            p.cmd = string.Format("{0:X2} {1:X2} 00 8B 00 00", io.netAddress, fnCode);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 00 8B FF 00", io.netAddress, fnCode);

                        byte[] req = Protocol.ModbusStrToByte(p.cmd);
                        byte[] replyBuf = new byte[1024];

                        sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            sysCode = Err.Success;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Get module mode
        public static short GetModuleMode_CF(CIO io, ref CmdDebug p, ref short mode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "CF_ALARM_MODE";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                if (io.module.moduleType == -1)
                    cmd = string.Format("~{0:X2}A", io.netAddress);
                else
                    cmd = string.Format("~{0:X2}S{1:X1}A", io.netAddress, io.slotLocate);

                p.cmd = cmd;
                // Reply-shaped string from the table: lead character from the two hex digits
                // before the entry's last character, then the address and the one mode digit.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        // Example: an entry rebuilt as "7EA" + "1" + "21F" gives value "1" from
                        // offset 3.
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        string value = entry.Substring(3, 1);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                // Online, the live reply replaces the table result and its status.
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        mode = Convert.ToInt16(ret.Substring(3, 1), 16);
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string entry, data;
                            string value;
                            string newEntry;
                            entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                            // Everything after the address is stored back behind a fixed prefix,
                            // so the mode digit lands at offset 3 for the next offline read.
                            value = ret.Substring(3);
                            newEntry = "7EA" + value + "21F";
                            data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, p.cmdName, newEntry);
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                // Read-coils (function 0x01) for the one coil at 0x8B, the coil SetModuleMode_CF
                // writes.
                short fnCode = 0x01;
                p.cmd = string.Format("{0:X2} {1:X2} 00 8B 00 01", io.netAddress, fnCode);

                byte[] req = Protocol.ModbusStrToByte(p.cmd);
                byte[] replyBuf = new byte[1024];

                sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                if (sysCode == Err.Success)
                {
                    // replyBuf[3] holds the coil in bit 0, so mode becomes 0 or 1.
                    mode = replyBuf[3];
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    sysCode = Err.Success;
                }
                else
                {
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                }
            }

            return sysCode;
        }

        //Clear latch status of external DO module
        public static short ClearAlarmLatch_CF(CIO io, ref CmdDebug p)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.CLEAR;
            p.cmdName = "COUNTER_ALARM_LATCH";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}CA", io.netAddress);
                        else
                            cmd = string.Format("@{0:X2}S{1:X1}CA", io.netAddress, io.slotLocate);

                        p.cmd = cmd;
                        // Offline, "!01" stands in for a reply only within this method; nothing
                        // further reads it.
                        if (io.isOffline)
                        {
                            sysCode = Err.Success;
                            ret = "!01";
                        }
                        else
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = ret;

                                if (ret[0] != '!')
                                    sysCode = Err.WrongCmdFormat;
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        short fnCode = 0x05;

                        // Writes FF 00 to coil 0x8C with function 0x05; the value is fixed, so
                        // this only ever turns the coil on.
                        p.cmd = string.Format("{0:X2} {1:X2} 00 8C FF 00", io.netAddress, fnCode);

                        byte[] req = Protocol.ModbusStrToByte(p.cmd);
                        byte[] replyBuf = new byte[1024];

                        sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            sysCode = Err.Success;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Clear counter of module
        public static short ClearCounter_CF(CIO io, ref CmdDebug p, short chIndex)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.CLEAR;
            p.cmdName = string.Format("CH{0}_COUNTER", chIndex);
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}6{1:X1}", io.netAddress, chIndex);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}C{2:X1}6", io.netAddress, io.slotLocate, chIndex);

                        p.cmd = cmd;
                        // The entry is written for slot modules or an offline CIO unless remote8K;
                        // a negative index gives code 15, which only stands when offline.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), p.cmdName, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        short fnCode = 0x05;

                        // Coil choice for function 0x05 with FF 00: an ID containing "7088" uses
                        // 0x40 + chIndex, an ID equal to "7084" uses 0x0200 + chIndex (high
                        // address byte 02), and any other ID uses 0x84 + chIndex. Channel 1 thus
                        // gives 0x41, 0x0201 or 0x85.
                        if (io.module.ID.IndexOf("7088") >= 0)
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} FF 00", io.netAddress, fnCode, 0x40 + (byte)chIndex);
                        else if (io.module.ID == "7084")
                            p.cmd = string.Format("{0:X2} {1:X2} 02 {2:X2} FF 00", io.netAddress, fnCode, (byte)chIndex);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} FF 00", io.netAddress, fnCode, 0x84 + (byte)chIndex);

                        byte[] req = Protocol.ModbusStrToByte(p.cmd);
                        byte[] replyBuf = new byte[1024];

                        sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            sysCode = Err.Success;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set high limit value of alarm
        public static short SetAlarmHiLimit_CF(CIO io, ref CmdDebug p, short chIndex, uint limit)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = string.Format("CH{0}_CF_ALARM_VALUE", chIndex);
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Eight hex digits follow the letters, e.g. limit 500 on channel 0 at
                        // address 1 gives "@01PA000001F4".
                        if (io.module.moduleType == -1)
                        {
                            if (chIndex == 0)
                                cmd = string.Format("@{0:X2}PA{1:X8}", io.netAddress, limit);
                            else
                                cmd = string.Format("@{0:X2}SA{1:X8}", io.netAddress, limit);
                        }
                        else
                        {
                            if (chIndex == 0)
                                cmd = string.Format("@{0:X2}S{1:X1}PA{2:X8}", io.netAddress, io.slotLocate, limit);
                            else
                                cmd = string.Format("@{0:X2}S{1:X1}SA{2:X8}", io.netAddress, io.slotLocate, limit);
                        }

                        p.cmd = cmd;
                        // Stored under CH{n}_CF_ALARM_VALUE, the name GetAlarmHiLimit_CF reads;
                        // param is the command minus lead character and address, e.g.
                        // "PA000001F4".
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), p.cmdName, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        short fnCode = 0x10;
                        UInt16 word = 0;
                        byte loWordHi = 0, loWordLo = 0, hiWordHi = 0, hiWordLo = 0;

                        // Low word then high word, each high byte first: limit 500 gives data 01
                        // F4 00 00.
                        word = (UInt16)(limit % 0x10000);
                        loWordHi = (byte)(word / 0x100 & 0xff);
                        loWordLo = (byte)(word % 0x100 & 0xff);

                        word = (UInt16)(limit / 0x10000);
                        hiWordHi = (byte)(word / 0x100 & 0xff);
                        hiWordLo = (byte)(word % 0x100 & 0xff);

                        // Registers 0x80 and 0x81 for channel 0, 0x82 and 0x83 for channel 1,
                        // written with function 0x10 and four data bytes.
                        p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02 04 {3:X2} {4:X2} {5:X2} {6:X2}",
                            io.netAddress, fnCode, 0x80 + chIndex * 2, loWordHi, loWordLo, hiWordHi, hiWordLo);

                        byte[] req = Protocol.ModbusStrToByte(p.cmd);
                        byte[] replyBuf = new byte[1024];

                        sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            sysCode = Err.Success;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Get high limit value of alarm
        public static short GetAlarmHiLimit_CF(CIO io, ref CmdDebug p, short chIndex, ref uint limit)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = string.Format("CH{0}_CF_ALARM_VALUE", chIndex);
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                if (io.module.moduleType == -1)
                {
                    // chIndex 0 sends "RP" and any other value "RA", mirroring the setter's PA/SA
                    // choice.
                    if (chIndex == 0)
                        cmd = string.Format("@{0:X2}RP", io.netAddress);
                    else
                        cmd = string.Format("@{0:X2}RA", io.netAddress);
                }
                else
                {
                    if (chIndex == 0)
                        cmd = string.Format("@{0:X2}S{1:X1}RP", io.netAddress, io.slotLocate);
                    else
                        cmd = string.Format("@{0:X2}S{1:X1}RA", io.netAddress, io.slotLocate);
                }

                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        // Eight characters from offset 4 of the stored entry become the value in
                        // the reply-shaped string.
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        string value = entry.Substring(4, 8);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // Eight hex digits after the address, e.g. "!01000001F4" gives 500.
                        limit = Convert.ToUInt32(ret.Substring(3, 8), 16);
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string data, value, newEntry;
                            string entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                            value = ret.Substring(3);
                            // The rebuilt entry carries the matching set-command letters after a
                            // two-character prefix, so the value sits at offset 4 where the
                            // offline read takes eight characters.
                            if (chIndex == 0)
                                newEntry = "40PA" + value + "21F";
                            else
                                newEntry = "40SA" + value + "21F";

                            data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, p.cmdName, newEntry);
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;

                }
            }
            else
            {
                ushort fnCode = 0x03;
                // Reads two registers at 0x80 + chIndex * 2, cast to a byte for the address field.
                p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02", io.netAddress, fnCode, (byte)(0x80 + chIndex * 2));

                byte[] req = Protocol.ModbusStrToByte(p.cmd);
                byte[] replyBuf = new byte[1024];

                sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                if (sysCode == Err.Success)
                {
                    // Low word first, as in the other 32-bit reads: 01 F4 00 00 gives 500.
                    limit = (uint)(replyBuf[3] * 256 + replyBuf[4] + replyBuf[5] * 0x1000000 + replyBuf[6] * 0x10000);
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    sysCode = Err.Success;
                }
                else
                {
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                }
            }

            return sysCode;
        }

        //Set arbitray status of DO channel
        public static short SetDOOutput_CF(CIO io, ref CmdDebug p, short DOut)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "CF_DO_OUTPUT";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}DO{1:X2}", io.netAddress, DOut);
                        else
                            cmd = string.Format("@{0:X2}S{1:X1}DO{2:X2}", io.netAddress, io.slotLocate, DOut);

                        p.cmd = cmd;
                        // Stored under CF_DO_OUTPUT with param "DO" and the two digits; a negative
                        // index gives code 15 when offline.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), p.cmdName, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x0f;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // Write-multiple-coils (function 0x0F) from coil 0 for doCh coils with
                            // one data byte: doCh 2 and DOut 5 at address 1 give "01 0F 00 00 00
                            // 02 01 05".
                            p.cmd = string.Format("{0:X2} {1:X2} 00 00 00 {2:X2} 01 {3:X2}", io.netAddress, fnCode, io.module.doCh, (byte)(DOut & 0xff));
                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // modWriteCoils gets the same single byte and a bit count of doCh.
                            byte[] bBuf = new byte[1];
                            bBuf[0] = (byte)(DOut & 0xff);
                            short bitCnt = io.module.doCh;
                            sysCode = ModFun.modWriteCoils(io, ref p, addr, bitCnt, 1, bBuf);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set alarm status of alarm mode. 
        public static short SetAlarmStatus_CF(CIO io, ref CmdDebug p, byte mode, byte status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string cmd2 = string.Empty;
                        string ret = string.Empty;
                        string ret2 = string.Empty;

                        if (io.module.moduleType == -1)
                        {
                            // Status bit 0 enables channel 0 (EA0, else DA0) and bit 1 enables
                            // channel 1 (EA1, else DA1): status 2, for example, sends DA0 and then
                            // EA1.
                            if (mode == 0)
                            {
                                if (status == 0)
                                {
                                    cmd = string.Format("@{0:X2}DA0", io.netAddress);
                                    cmd2 = string.Format("@{0:X2}DA1", io.netAddress);
                                }
                                else if (status == 1)
                                {
                                    cmd = string.Format("@{0:X2}EA0", io.netAddress);
                                    cmd2 = string.Format("@{0:X2}DA1", io.netAddress);
                                }
                                else if (status == 2)
                                {
                                    cmd = string.Format("@{0:X2}DA0", io.netAddress);
                                    cmd2 = string.Format("@{0:X2}EA1", io.netAddress);
                                }
                                else if (status == 3)
                                {
                                    cmd = string.Format("@{0:X2}EA0", io.netAddress);
                                    cmd2 = string.Format("@{0:X2}EA1", io.netAddress);
                                }

                                p = new CmdDebug();
                                p.cmd = cmd;
                                p.cmdType = (int)Define.ModuleCmdType.SET;
                                p.cmdName = "CH0_CF_ALARM_STATUS";

                                // The first entry goes under CH0_CF_ALARM_STATUS with the command
                                // minus lead character and address, e.g. "DA0".
                                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string param = cmd.Substring(3);
                                    ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), p.cmdName, param);
                                    if (index < 0)
                                        sysCode = 15;
                                    else
                                        sysCode = Err.Success;
                                }
                                if (!io.isOffline)
                                {
                                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                                }

                                if (sysCode == Err.Success)
                                {
                                    p.responseTime = responseTime;
                                    p.rec = ret;

                                    if (ret[0] != '!')
                                        sysCode = Err.WrongCmdFormat;
                                }

                                // A 10 ms pause separates the two requests on the line.
                                System.Threading.Thread.Sleep(10);

                                p = new CmdDebug();
                                p.cmd = cmd2;
                                p.cmdType = (int)Define.ModuleCmdType.SET;
                                p.cmdName = "CH1_CF_ALARM_STATUS";

                                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string param = cmd2.Substring(3);
                                    // The second entry goes under CH1_CF_ALARM_STATUS; the lead
                                    // code is taken from cmd, which has the same lead character as
                                    // cmd2.
                                    ret2 = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), "CH1_CF_ALARM_STATUS", param);
                                    if (index < 0)
                                        sysCode = 15;
                                    else
                                        sysCode = Err.Success;
                                }
                                if (!io.isOffline)
                                {
                                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd2, ref ret2, ref responseTime);
                                }

                                if (sysCode == Err.Success)
                                {
                                    p.responseTime = responseTime;
                                    p.rec = ret2;

                                    if (ret2[0] != '!')
                                        sysCode = Err.WrongCmdFormat;
                                }

                            }
                            else
                            {
                                // Outside mode 0, status 0 sends "DA", 77 sends "EAM" and every
                                // other value "EAL", all under the CH0 name.
                                if (status == 0)
                                    cmd = string.Format("@{0:X2}DA", io.netAddress);
                                else if (status == 77)
                                    cmd = string.Format("@{0:X2}EAM", io.netAddress);
                                else
                                    cmd = string.Format("@{0:X2}EAL", io.netAddress);

                                p = new CmdDebug();
                                p.cmd = cmd;
                                p.cmdType = (int)Define.ModuleCmdType.SET;
                                p.cmdName = "CH0_CF_ALARM_STATUS";

                                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string param = cmd.Substring(3);
                                    ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), "CH0_CF_ALARM_STATUS", param);
                                    if (index < 0)
                                        sysCode = 15;
                                    else
                                        sysCode = Err.Success;
                                }
                                if (!io.isOffline)
                                {
                                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                                }

                                if (sysCode == Err.Success)
                                {
                                    p.responseTime = responseTime;
                                    p.rec = ret;

                                    if (ret[0] != '!')
                                        sysCode = Err.WrongCmdFormat;
                                }
                            }
                        }
                        else
                        {
                            // Slot modules follow the same status choices with the slot inserted
                            // after the address, but skip the OffLineIO table and always send.
                            if (mode == 0)
                            {
                                if (status == 0)
                                {
                                    cmd = string.Format("@{0:X2}S{1:X1}DA0", io.netAddress, io.slotLocate);
                                    cmd2 = string.Format("@{0:X2}S{1:X1}DA1", io.netAddress, io.slotLocate);
                                }
                                else if (status == 1)
                                {
                                    cmd = string.Format("@{0:X2}S{1:X1}EA0", io.netAddress, io.slotLocate);
                                    cmd2 = string.Format("@{0:X2}S{1:X1}DA1", io.netAddress, io.slotLocate);
                                }
                                else if (status == 2)
                                {
                                    cmd = string.Format("@{0:X2}S{1:X1}DA0", io.netAddress, io.slotLocate);
                                    cmd2 = string.Format("@{0:X2}S{1:X1}EA1", io.netAddress, io.slotLocate);
                                }
                                else if (status == 3)
                                {
                                    cmd = string.Format("@{0:X2}S{1:X1}EA0", io.netAddress, io.slotLocate);
                                    cmd2 = string.Format("@{0:X2}S{1:X1}EA1", io.netAddress, io.slotLocate);
                                }

                                p = new CmdDebug();
                                p.cmd = cmd;
                                p.cmdType = (int)Define.ModuleCmdType.SET;
                                p.cmdName = "CH0_CF_ALARM_STATUS";
                                sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                                if (sysCode == Err.Success)
                                {
                                    p.responseTime = responseTime;
                                    p.rec = ret;

                                    if (ret[0] != '!')
                                        sysCode = Err.WrongCmdFormat;
                                }

                                System.Threading.Thread.Sleep(10);

                                p = new CmdDebug();
                                p.cmd = cmd2;
                                p.cmdType = (int)Define.ModuleCmdType.SET;
                                p.cmdName = "CH1_CF_ALARM_STATUS";
                                sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd2, ref ret2, ref responseTime);
                                if (sysCode == Err.Success)
                                {
                                    p.responseTime = responseTime;
                                    p.rec = ret2;

                                    if (ret2[0] != '!')
                                        sysCode = Err.WrongCmdFormat;
                                }
                            }
                            else
                            {
                                if (status == 0)
                                    cmd = string.Format("@{0:X2}S{1:X1}DA", io.netAddress, io.slotLocate);
                                else if (status == 77)
                                    cmd = string.Format("@{0:X2}S{1:X1}EAM", io.netAddress, io.slotLocate);
                                else
                                    cmd = string.Format("@{0:X2}S{1:X1}EAL", io.netAddress, io.slotLocate);

                                p = new CmdDebug();
                                p.cmd = cmd;
                                p.cmdType = (int)Define.ModuleCmdType.SET;
                                p.cmdName = "CH0_CF_ALARM_STATUS";
                                sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                                if (sysCode == Err.Success)
                                {
                                    p.responseTime = responseTime;
                                    p.rec = ret;

                                    if (ret[0] != '!')
                                        sysCode = Err.WrongCmdFormat;
                                }
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        // fnCode starts at 0 and is replaced either by the lookup or by 0x0F in
                        // the fallback; the name set here is the one both the lookup and
                        // GetOutputAlarmState_CF use.
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        p.cmdType = (int)Define.ModuleCmdType.SET;
                        p.cmdName = "CF_ALARM_MODE_STATUS";
                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x0f;

                            // The fallback writes two coils from 0x88 with one data byte. Mode 0
                            // sends status as it is, so status 3 sets both coils; otherwise 0
                            // sends 00, 77 sends 01 and 76 sends 03. GetOutputAlarmState_CF with
                            // mode 1 maps these raw values back: 01 to 1 and 03 to 2.
                            if (mode == 0)
                                p.cmd = string.Format("{0:X2} {1:X2} 00 88 00 02 01 {2:X2}", io.netAddress, fnCode, status);
                            else
                            {
                                if (status == 0)
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 88 00 02 01 00", io.netAddress, fnCode);
                                else if (status == 77)
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 88 00 02 01 01", io.netAddress, fnCode);
                                else if (status == 76)
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 88 00 02 01 03", io.netAddress, fnCode);
                            }

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path writes the same byte values as the fallback
                            // frame, as two coils through modWriteCoils.
                            short bitCnt = 0x02;
                            short byteCnt = 0x01;
                            byte[] bBuf = new byte[1];

                            p.cmdType = (int)Define.ModuleCmdType.SET;
                            if (mode == 0)
                                bBuf[0] = status;
                            else
                            {
                                if (status == 0)
                                    bBuf[0] = 0x00;
                                else if (status == 77)
                                    bBuf[0] = 0x01;
                                else if (status == 76)
                                    bBuf[0] = 0x03;
                            }

                            sysCode = ModFun.modWriteCoils(io, ref p, addr, bitCnt, byteCnt, bBuf);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read status of alarm mode and its output.
        public static short GetOutputAlarmState_CF(CIO io, ref CmdDebug p, short mode, ref short status, byte[] DOBitArr)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = -1;
            p.cmdName = "CF_ALARM_DO_STATUS";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                if (io.module.moduleType == -1)
                    cmd = string.Format("@{0:X2}DI", io.netAddress);
                else
                    cmd = string.Format("@{0:X2}S{1:X1}DI", io.netAddress, io.slotLocate);

                p.cmd = cmd;
                string value = string.Empty;
                string replyData = string.Empty;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry = OffLineIO.GetCmd(io.slotLocate, p.cmdName, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        // A table entry becomes a reply of lead character, address, a "0" alarm
                        // digit and the two stored characters from offset 4, so an offline read
                        // reports alarm status 0.
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        value = entry.Substring(4, 2);
                        replyData = "0" + value;
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, replyData);
                        sysCode = Err.Success;
                    }
                }
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // Reply layout after the address: one hex digit of alarm status, then two
                        // hex digits of output bits, e.g. "!01205" gives status 2 and output value
                        // 5.
                        status = Convert.ToInt16(ret.Substring(3, 1), 16);
                        short nVal = Convert.ToInt16(ret.Substring(4, 2), 16);
                        // The output value is expanded into doCh entries of DOBitArr.
                        Protocol.toBinary((uint)nVal, io.module.doCh, DOBitArr);
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            string entry = string.Empty;
                            string data;
                            string smode;
                            int index = -1;
                            // The stored CF_ALARM_MODE entry decides which alarm-status entries to
                            // write: its digit at offset 3, the spot GetModuleMode_CF reads, is
                            // "0" for the per-channel form and anything else for the
                            // single-command form.
                            smode = OffLineIO.GetCmd(io.slotLocate, "CF_ALARM_MODE", ref index);
                            if (smode.Substring(3, 1) == "0")
                            {
                                // In the per-channel form, status 0 to 3 writes fixed CH0 and CH1
                                // entries whose enable or disable letters follow the same bit rule
                                // as SetAlarmStatus_CF: bit 0 for channel 0, bit 1 for channel 1.
                                // Status values above 3 write nothing.
                                switch (status)
                                {
                                    case 0:
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH0_CF_ALARM_STATUS", ref index);
                                        entry = "40DA021F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH0_CF_ALARM_STATUS", entry);
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH1_CF_ALARM_STATUS", ref index);
                                        entry = "40DA121F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH1_CF_ALARM_STATUS", entry);
                                        break;
                                    case 1:
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH0_CF_ALARM_STATUS", ref index);
                                        entry = "40EA021F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH0_CF_ALARM_STATUS", entry);
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH1_CF_ALARM_STATUS", ref index);
                                        entry = "40DA121F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH1_CF_ALARM_STATUS", entry);
                                        break;
                                    case 2:
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH0_CF_ALARM_STATUS", ref index);
                                        entry = "40DA021F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH0_CF_ALARM_STATUS", entry);
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH1_CF_ALARM_STATUS", ref index);
                                        entry = "40EA121F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH1_CF_ALARM_STATUS", entry);
                                        break;
                                    case 3:
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH0_CF_ALARM_STATUS", ref index);
                                        entry = "40EA021F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH0_CF_ALARM_STATUS", entry);
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH1_CF_ALARM_STATUS", ref index);
                                        entry = "40EA121F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH1_CF_ALARM_STATUS", entry);
                                        break;
                                }
                            }
                            else
                            {
                                // In the single-command form both names get the same entry: status
                                // 0 the disabled form, 1 the EAM form and 2 the EAL form.
                                switch (status)
                                {
                                    case 0:
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH0_CF_ALARM_STATUS", ref index);
                                        entry = "40DA21F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH0_CF_ALARM_STATUS", entry);
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH1_CF_ALARM_STATUS", ref index);
                                        entry = "40DA21F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH1_CF_ALARM_STATUS", entry);
                                        break;
                                    case 1:
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH0_CF_ALARM_STATUS", ref index);
                                        entry = "40EAM21F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH0_CF_ALARM_STATUS", entry);
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH1_CF_ALARM_STATUS", ref index);
                                        entry = "40EAM21F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH1_CF_ALARM_STATUS", entry);
                                        break;
                                    case 2:
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH0_CF_ALARM_STATUS", ref index);
                                        entry = "40EAL21F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH0_CF_ALARM_STATUS", entry);
                                        entry = OffLineIO.GetCmd(io.slotLocate, "CH1_CF_ALARM_STATUS", ref index);
                                        entry = "40EAL21F";
                                        data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "CH1_CF_ALARM_STATUS", entry);
                                        break;
                                }
                            }
                            if (entry == string.Empty || index < 0)
                                sysCode = 15;
                            else
                            {
                                string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                                value = entry.Substring(4, 2);
                                replyData = "0" + value;
                                ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, replyData);
                                sysCode = Err.Success;
                            }
                        }
                        sysCode = Err.Success;
                    }
                    else
                        return Err.WrongCmdFormat;
                }
            }
            else
            {
                // The Modbus branch replaces p, so the caller sees a new object after the call.
                p = new CmdDebug();
                p.cmdType = -1;
                p.cmdName = "CF_ALARM_DO_STATUS";
                ushort fnCode = 0x0;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x01;
                    // The fallback reads two coils from 0 with function 0x01; the first data byte
                    // is expanded into doCh output bits.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 00 00 02", io.netAddress, fnCode);
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        Protocol.toBinary(replyBuf[3], io.module.doCh, DOBitArr);
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    short bitCnt = io.module.doCh;
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        Protocol.toBinary(bval[0], io.module.doCh, DOBitArr);
                    }
                }

                // A 10 ms pause separates the output read from the alarm read.
                System.Threading.Thread.Sleep(10);

                p = new CmdDebug();
                p.cmdType = -1;
                p.cmdName = "CF_ALARM_MODE_STATUS";
                // A new CmdDebug with the alarm-mode name is looked up next; the fallback frame
                // below uses fixed values for the function code and address.
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x01;
                    // The fallback reads the two alarm coils at 0x88, the ones SetAlarmStatus_CF
                    // writes.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 88 00 02", io.netAddress, fnCode);
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // mode 1 maps the raw two-bit value back to the single-command status: 1
                        // gives 1, 3 gives 2, anything else 0. Other modes return the raw bits,
                        // which in the per-channel form are the two channel enables.
                        if (mode == 1)
                        {
                            if (replyBuf[3] == 1)
                                status = 1;
                            else if (replyBuf[3] == 3)
                                status = 2;
                            else
                                status = 0;
                        }
                        else
                        {
                            status = replyBuf[3];
                        }
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    short bitCnt = 2;
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        if (mode == 1)
                        {
                            if (bval[0] == 1)
                                status = 1;
                            else if (bval[0] == 3)
                                status = 2;
                            else
                                status = 0;
                        }
                        else
                        {
                            status = bval[0];
                        }
                    }
                }
            }


            return sysCode;
        }

        //Set enable or disable status of counter
        public static short SetCounterStatus_CF(CIO io, ref CmdDebug p, short chIndex, short status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.SET;
            // chIndex -1 leaves the channel prefix off p.cmdName, which is also the key passed to
            // the Modbus lookup.
            if (chIndex == -1)
                p.cmdName = "COUNTER_ENABLE_STATUS";
            else
                p.cmdName = Var.CHStr(chIndex) + "COUNTER_ENABLE_STATUS";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Command forms: with 8 channels "$AA5" plus two hex digits, e.g. status
                        // 0xFF gives "$015FF"; with fewer channels "$AA5" plus the channel and one
                        // digit, e.g. "$01511"; slot modules "$AAS{slot}C{channel}5" plus the
                        // digit.
                        if (io.module.moduleType == -1)
                            if (io.module.cfCh == 8)
                                cmd = string.Format("${0:X2}5{1:X2}", io.netAddress, status);
                            else
                                cmd = string.Format("${0:X2}5{1:X1}{2:X1}", io.netAddress, chIndex, status);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}C{2:X1}5{3:X1}", io.netAddress, io.slotLocate, chIndex, status);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            // The table name differs from p.cmdName; the getter uses the same two
                            // names.
                            string name = string.Empty;
                            if (chIndex == -1)
                                name = "ENABLE_COUNTSTATUS";
                            else
                                name = string.Format("CH{0}_COUNT_STATUS", chIndex);

                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 5;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            // ID "7084": function 0x06 writes status as one 16-bit register at
                            // 0x01E9, address bytes 01 E9 and value bytes from status / 256 and
                            // status % 256, e.g. status 0x00FF gives 00 FF. Other IDs: function
                            // 0x05 on coil 0x86 + chIndex, e.g. 0x87 for channel 1, off for status
                            // 0 and on otherwise.
                            if (io.module.ID == "7084")
                            {
                                fnCode = 0x06;
                                addr = 0x01e9;
                                p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                    (byte)(status / 0x100) & 0xff, (byte)(status % 0x100) & 0xff);
                            }
                            else
                            {
                                fnCode = 0x05;
                                if (status == 0)
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 00", io.netAddress, fnCode, 0x86 + chIndex);
                                else
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} FF 00", io.netAddress, fnCode, 0x86 + chIndex);
                            }

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path keeps the same split: a register write for
                            // "7084", a coil set to status != 0 for the rest.
                            if (io.module.ID == "7084")
                            {
                                sysCode = ModFun.modWriteInt(io, ref p, addr, status);
                            }
                            else
                            {
                                if (status == 0)
                                    sysCode = ModFun.modWriteSingleCoil(io, ref p, addr, false);
                                else
                                    sysCode = ModFun.modWriteSingleCoil(io, ref p, addr, true);
                            }
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read status of enable or disable counter
        public static short GetCounterStatus_CF(CIO io, ref CmdDebug p, short chIndex, ref short status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p = new CmdDebug();
            p.cmdType = (int)Define.ModuleCmdType.GET;
            if (chIndex == -1)
                p.cmdName = "COUNTER_ENABLE_STATUS";
            else
                p.cmdName = Var.CHStr(chIndex) + "COUNTER_ENABLE_STATUS";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                if (io.module.moduleType == -1)
                {
                    // 8-channel type -1 modules read with "$AA6" and no channel; others with
                    // "$AA5" plus the channel; slot modules with "$AAS{slot}C{channel}5".
                    if (io.module.cfCh == 8)
                        cmd = string.Format("${0:X2}6", io.netAddress);
                    else
                        cmd = string.Format("${0:X2}5{1:X1}", io.netAddress, chIndex);
                }
                else
                {
                    cmd = string.Format("${0:X2}S{1:X1}C{2:X1}5", io.netAddress, io.slotLocate, chIndex);
                }

                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry;
                    string name;
                    name = string.Empty;
                    if (chIndex == -1)
                        name = "ENABLE_COUNTSTATUS";
                    else
                        name = string.Format("CH{0}_COUNT_STATUS", chIndex);

                    entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        string value = string.Empty;
                        // chIndex -1 takes two characters from offset 3, matching the "245" +
                        // value entry written below; a channel takes one character from offset 4,
                        // after the channel digit.
                        if (chIndex == -1)
                            value = entry.Substring(3, 2);
                        else
                            value = entry.Substring(4, 1);

                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                // Online, the live reply replaces the table result.
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // 8-channel modules that are not remote8K return two hex digits, e.g.
                        // "!01FF" gives 255; others one, e.g. "!011" gives 1.
                        if (io.module.cfCh == 8 && !io.module.remote8K)
                            status = Convert.ToInt16(ret.Substring(3, 2), 16);
                        else
                            status = Convert.ToInt16(ret.Substring(3, 1), 16);

                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string name, value, data;
                            string entry;
                            name = string.Empty;
                            // Stores every character after the address, behind the prefix and, for
                            // a channel, the channel digit.
                            value = ret.Substring(3);
                            if (chIndex == -1)
                            {
                                name = "ENABLE_COUNTSTATUS";
                                entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                entry = "245" + value + "21F";
                            }
                            else
                            {
                                name = string.Format("CH{0}_COUNT_STATUS", chIndex);
                                entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                entry = "245" + chIndex.ToString() + value + "21F";
                            }


                            data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0x01;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // Fallback for "7084": read-holding-registers (0x03) of one register at
                    // 0x01E9, giving a 16-bit status; otherwise read-coils (0x01) of coil 0x86 +
                    // chIndex.
                    if (io.module.ID == "7084")
                    {
                        fnCode = 0x0003;
                        addr = 0x01e9;
                        ushort cnt = 0x0001;
                        p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100, (byte)(cnt / 0x100) & 0xff, (byte)(cnt % 0x100) & 0xff);
                    }
                    else
                    {
                        fnCode = 0x01;
                        p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 01", io.netAddress, fnCode, 0x86 + chIndex);
                    }

                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // fnCode tells which fallback was sent: 0x03 yields the big-endian word in
                        // bytes 3 and 4, e.g. 00 FF gives 255; a coil read yields the data byte at
                        // index 3.
                        if (fnCode == 0x03)
                            status = (short)(replyBuf[3] * 256 + replyBuf[4]);
                        else
                            status = replyBuf[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    if (io.module.ID == "7084")
                    {
                        ushort iVal = 0;
                        // For "7084" the looked-up address is read as one 16-bit value and cast to
                        // short.
                        sysCode = ModFun.modReadInt(io, ref p, fnCode, addr, ref iVal);
                        if (sysCode == Err.Success)
                        {
                            status = (short)iVal;
                        }
                    }
                    else
                    {
                        byte[] bval = new byte[1];
                        short bitCnt = 1;
                        sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);

                        if (sysCode == Err.Success)
                        {
                            status = bval[0];
                            sysCode = Err.Success;
                        }
                    }
                }
            }

            return sysCode;
        }

        //Set mode of input signal. 
        public static short SetInputSignalMode_CF(CIO io, ref CmdDebug p, short chIndex, short isolate)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = Var.CHStr(chIndex) + "INPUT_SIGNAL";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Type -1 sends "$AAB" plus the digit, e.g. "$01B3"; slot modules send
                        // "$AAS{slot}BB" plus the digit.
                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}B{1:X1}", io.netAddress, isolate);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}BB{2:X1}", io.netAddress, io.slotLocate, isolate);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), "INPUT_MODE", param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x0f;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            // Write-multiple-coils at 0x80 for two coils with one data byte; the
                            // byte is not isolate itself, e.g. isolate 1 sends 03 and isolate 3
                            // sends 01.
                            switch (isolate)
                            {
                                case (short)0:
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02 01 00", io.netAddress, fnCode, 0x80);	//=> +-10V
                                    break;
                                case (short)1:
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02 01 03", io.netAddress, fnCode, 0x80);	//=> 0-20mA
                                    break;
                                case (short)2:
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02 01 02", io.netAddress, fnCode, 0x80);	//=> +-20mA
                                    break;
                                case (short)3:
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02 01 01", io.netAddress, fnCode, 0x80);	//=> 4-20mA
                                    break;

                            }
                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The same translation feeds modWriteCoils with two bits.
                            byte[] bBuf = new byte[1];
                            short bitCnt = 2;
                            switch (isolate)
                            {
                                case (short)0:
                                    bBuf[0] = 0x00;	//=> +-10V
                                    break;
                                case (short)1:
                                    bBuf[0] = 0x03;	//=> 0-20mA
                                    break;
                                case (short)2:
                                    bBuf[0] = 0x02;	//=> +-20mA
                                    break;
                                case (short)3:
                                    bBuf[0] = 0x01;	//=> 4-20mA
                                    break;
                            }
                            sysCode = ModFun.modWriteCoils(io, ref p, addr, bitCnt, 1, bBuf);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read mode of input signal.
        public static short GetInputSignalMode_CF(CIO io, ref CmdDebug p, short chIndex, ref short signal)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = Var.CHStr(chIndex) + "INPUT_SIGNAL";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                if (io.module.moduleType == -1)
                    cmd = string.Format("${0:X2}B", io.netAddress);
                else
                    cmd = string.Format("${0:X2}S{1:X1}BB", io.netAddress, io.slotLocate);

                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry = OffLineIO.GetCmd(io.slotLocate, "INPUT_MODE", ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        // One character at offset 3, matching the "24B" + value entry written
                        // below.
                        string value = entry.Substring(3, 1);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // One hex digit after the address, e.g. "!012" gives 2.
                        signal = Convert.ToInt16(ret.Substring(3, 1), 16);
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string entry, data;
                            string value;
                            string newEntry;
                            entry = OffLineIO.GetCmd(io.slotLocate, "INPUT_MODE", ref index);
                            value = ret.Substring(3);
                            newEntry = "24B" + value + "21F";
                            data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "INPUT_MODE", newEntry);
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0x02;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x02;

                    // Read-discrete-inputs (function 0x02) of two inputs at 0x80.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02", io.netAddress, fnCode, 0x80);		//=> address = 0x80
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        // Raw 1 and 3 swap back to codes 3 and 1, undoing the setter's
                        // translation, while 0 and 2 map to themselves.
                        switch (replyBuf[3])
                        {
                            case 0:
                                signal = 0; //"+-10V"
                                break;
                            case 1:
                                signal = 3; //"0-20mA"
                                break;
                            case 2:
                                signal = 2; //"+-20mA"
                                break;
                            case 3:
                                signal = 1; //"4-20mA"
                                break;
                            default:
                                sysCode = Err.WrongProtocol;
                                break;
                        }

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    short bitCnt = 2;
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        switch (bval[0])
                        {
                            case 0:
                                signal = 0; //"+-10V"
                                break;
                            case 1:
                                signal = 3; //"0-20mA"
                                break;
                            case 2:
                                signal = 2; //"+-20mA"
                                break;
                            case 3:
                                signal = 1; //"4-20mA"
                                break;
                            default:
                                sysCode = Err.WrongProtocol;
                                break;
                        }
                    }
                }
            }

            return sysCode;
        }

        //Set high/low trigger level voltage.
        public static short SetTriggerLevelVolt_CF(CIO io, ref CmdDebug p, byte hilo, float trigger)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = Var.HiLoStr[hilo] + "TRIGGER_LEVEL_VOLTAGE";

            // The range check is on tenths: 5.0 V gives 50 and passes, while 5.1 V gives 51 and
            // returns 20.
            float tenths = trigger * 10;
            if (tenths > 50.0F)
                return 20;
            else if (trigger < 0.0F)
                return 19;

            // The cast truncates toward zero, e.g. 2.57 V gives 25 tenths, so 2.5 V is what is
            // sent.
            short t = (short)tenths;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                        {
                            // Two decimal digits follow "1L" or "1H", e.g. 0.5 V on the low level
                            // at address 1 gives "$011L05".
                            if (hilo == 0)
                                cmd = string.Format("${0:X2}1L{1:D2}", io.netAddress, t);
                            else
                                cmd = string.Format("${0:X2}1H{1:D2}", io.netAddress, t);
                        }
                        else
                        {
                            if (hilo == 0)
                                cmd = string.Format("${0:X2}S{1:X1}1L{2:D2}", io.netAddress, io.slotLocate, t);
                            else
                                cmd = string.Format("${0:X2}S{1:X1}1H{2:D2}", io.netAddress, io.slotLocate, t);
                        }

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            // Low and high levels go to separate table names, LOW_TRIGGER_LEVEL
                            // and HIGH_TRIGGER_LEVEL, so both can be stored.
                            if (hilo == 0)
                                ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), "LOW_TRIGGER_LEVEL", param);
                            else
                                ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), "HIGH_TRIGGER_LEVEL", param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                return Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x06;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x06;
                            // The fallback writes the tenths to register 0xA2 + hilo with function
                            // 0x06, e.g. 25 on the high level goes to 0xA3 as bytes 00 19.
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} {3:X2} {4:X2}", io.netAddress, fnCode, (byte)(0xa2 + hilo), (byte)(t / 0x100) & 0xff, (byte)(t % 0x100) & 0xff);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path writes the same tenths value as one 16-bit
                            // register.
                            sysCode = ModFun.modWriteInt(io, ref p, addr, t);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Get high/low trigger level voltage.
        public static short GetTriggerLevelVolt_CF(CIO io, ref CmdDebug p, byte hilo, ref float trigger)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = Var.HiLoStr[hilo] + "TRIGGER_LEVEL_VOLTAGE";
            string cmd = string.Empty;
            string ret = string.Empty;

            if (io.useProtocol < 1)
            {
                if (io.module.moduleType == -1)
                {
                    if (hilo == 0)
                        cmd = string.Format("${0:X2}1L", io.netAddress);
                    else
                        cmd = string.Format("${0:X2}1H", io.netAddress);
                }
                else
                {
                    if (hilo == 0)
                        cmd = string.Format("${0:X2}S{1:X1}1L", io.netAddress, io.slotLocate);
                    else
                        cmd = string.Format("${0:X2}S{1:X1}1H", io.netAddress, io.slotLocate);
                }

                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string name;
                    name = string.Empty;
                    if (hilo == 0)
                        name = "LOW_TRIGGER_LEVEL";
                    else
                        name = "HIGH_TRIGGER_LEVEL";
                    string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        // Two characters from offset 4, matching the "241L" or "241H" + value
                        // entry rebuilt below.
                        string value = entry.Substring(4, 2);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;
                    if (ret[0] == '!')
                    {
                        // Two decimal digits after the address in tenths, e.g. "!0125" gives 2.5.
                        trigger = Convert.ToSingle(ret.Substring(3, 2), Var.provider) / 10.0F;
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string name, newEntry, value, data;
                            string entry;
                            name = string.Empty;
                            newEntry = string.Empty;
                            value = ret.Substring(3);
                            if (hilo == 0)
                            {
                                name = "LOW_TRIGGER_LEVEL";
                                entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                newEntry = "241L" + value + "21F";
                                data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, newEntry);
                            }
                            else
                            {
                                name = "HIGH_TRIGGER_LEVEL";
                                entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                newEntry = "241H" + value + "21F";
                                data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, newEntry);
                            }
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0x00;
                ushort addr = 0;
                ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x03;
                    // The fallback reads one register at 0xA2 + hilo; bytes 00 19 give 25 tenths,
                    // 2.5 V.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 01", io.netAddress, fnCode, (byte)(0xa2 + hilo));
                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        ushort tenths = (ushort)(replyBuf[3] * 256 + replyBuf[4]);
                        trigger = tenths / 10.0F;
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    ushort t = 0;
                    sysCode = ModFun.modReadInt(io, ref p, fnCode, addr, ref t);
                    if (sysCode == Err.Success)
                    {
                        trigger = t / 10.0F;
                    }
                }
            }

            return sysCode;
        }

        //Set minimum input signal width.
        public static short SetMinSignalWidth_CF(CIO io, ref CmdDebug p, byte hilo, uint width)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = Var.HiLoStr[hilo] + "SIGNAL_WIDTH";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                        {
                            // Example: width 1000 on the low level at address 1 gives
                            // "$010L01000".
                            if (hilo == 0)
                                cmd = string.Format("${0:X2}0L{1:D5}", io.netAddress, width);
                            else
                                cmd = string.Format("${0:X2}0H{1:D5}", io.netAddress, width);
                        }
                        else
                        {
                            if (hilo == 0)
                                cmd = string.Format("${0:X2}S{1:X1}0L{2:D5}", io.netAddress, io.slotLocate, width);
                            else
                                cmd = string.Format("${0:X2}S{1:X1}0H{2:D5}", io.netAddress, io.slotLocate, width);
                        }

                        p.cmd = cmd;

                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            // The low level is stored under LOW_LEVEL_MIN_WIDTH and the high level
                            // under HIGH_LEVEL_MAX_WIDTH; the getter reads the same two names.
                            if (hilo == 0)
                                ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), "LOW_LEVEL_MIN_WIDTH", param);
                            else
                                ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), "HIGH_LEVEL_MAX_WIDTH", param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x06;
                            // Register 0xA0 + hilo through function 0x06; width 1000 sends bytes
                            // 03 E8.
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} {3:X2} {4:X2}", io.netAddress, fnCode, (byte)(0xa0 + hilo),
                                (byte)(width / 0x100) & 0xff, (byte)(width % 0x100) & 0xff);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The cast to short keeps the low 16 bits, so 40000 reaches
                            // modWriteInt as -25536.
                            sysCode = ModFun.modWriteInt(io, ref p, addr, (short)width);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Get minimum input signal width.
        public static short GetMinSignalWidth_CF(CIO io, ref CmdDebug p, byte hilo, ref uint width)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = Var.HiLoStr[hilo] + "SIGNAL_WIDTH";
            string cmd = string.Empty;
            string ret = string.Empty;

            if (io.useProtocol < 1)
            {
                if (io.module.moduleType == -1)
                {
                    if (hilo == 0)
                        cmd = string.Format("${0:X2}0L", io.netAddress);
                    else
                        cmd = string.Format("${0:X2}0H", io.netAddress);
                }
                else
                {
                    if (hilo == 0)
                        cmd = string.Format("${0:X2}S{1:X1}0L", io.netAddress, io.slotLocate);
                    else
                        cmd = string.Format("${0:X2}S{1:X1}0H", io.netAddress, io.slotLocate);
                }

                p.cmd = cmd;

                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string name;
                    name = string.Empty;
                    if (hilo == 0)
                        name = "LOW_LEVEL_MIN_WIDTH";
                    else
                        name = "HIGH_LEVEL_MAX_WIDTH";
                    string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        // Five characters from offset 4, matching the "240L" or "240H" + value
                        // entry rebuilt below.
                        string value = entry.Substring(4, 5);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;
                    if (ret[0] == '!')
                    {
                        // Example: "!0101000" gives 1000.
                        width = Convert.ToUInt32(ret.Substring(3, 5));
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string name, newEntry, value, data;
                            string entry;
                            name = string.Empty;
                            newEntry = string.Empty;
                            value = ret.Substring(3);
                            if (hilo == 0)
                            {
                                name = "LOW_LEVEL_MIN_WIDTH";
                                entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                newEntry = "240L" + value + "21F";
                                data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, newEntry);
                            }
                            else
                            {
                                name = "HIGH_LEVEL_MAX_WIDTH";
                                entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                newEntry = "240H" + value + "21F";
                                data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, newEntry);
                            }
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0x00;
                ushort addr = 0;
                ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x03;
                    // The fallback reads one register at 0xA0 + hilo with function 0x03.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 01", io.netAddress, fnCode, 0xa0 + hilo);		//=> address = 0xa0

                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        width = (uint)(replyBuf[3] * 256 + replyBuf[4]);
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    ushort t = 0;
                    sysCode = ModFun.modReadInt(io, ref p, fnCode, addr, ref t);
                    if (sysCode == Err.Success)
                    {
                        width = t;
                        sysCode = Err.Success;
                    }
                }
            }

            return sysCode;
        }

        //Set mode of gate signal. 
        public static short SetGateMode_CF(CIO io, ref CmdDebug p, short mode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "GATE_MODE";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}A{1:X1}", io.netAddress, mode);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}A{2:X1}", io.netAddress, io.slotLocate, mode);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            string name = "GATE_MODE";
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x0f;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x0f;
                            // Write-multiple-coils at 0x82 for two coils with one data byte
                            // holding mode & 0xff.
                            p.cmd = string.Format("{0:X2} {1:X2} 00 82 00 02 01 {2:X2}", io.netAddress, fnCode, (byte)(mode & 0xff));

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path writes the same byte as two coils.
                            byte[] bBuf = new byte[1];
                            bBuf[0] = (byte)mode;
                            short bitCnt = 0x02;
                            sysCode = ModFun.modWriteCoils(io, ref p, addr, bitCnt, 1, bBuf);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read mode of gate signal.
        public static short GetGateMode_CF(CIO io, ref CmdDebug p, ref short mode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "GATE_MODE";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                if (io.module.moduleType == -1)
                    cmd = string.Format("${0:X2}A", io.netAddress);
                else
                    cmd = string.Format("${0:X2}S{1:X1}A", io.netAddress, io.slotLocate);

                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry;
                    entry = string.Empty;
                    entry = "GATE_MODE";
                    entry = OffLineIO.GetCmd(io.slotLocate, entry, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        // One character at offset 3 becomes the value of the reply-shaped string.
                        string value = entry.Substring(3, 1);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // One decimal digit, e.g. "!012" gives 2; a hex letter would throw
                        // FormatException.
                        mode = Convert.ToInt16(ret.Substring(3, 1));
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string entry = string.Empty;
                            string value, newEntry, data;
                            entry = "GATE_MODE";
                            entry = OffLineIO.GetCmd(io.slotLocate, entry, ref index);
                            value = ret.Substring(3);
                            newEntry = "24A" + value + "21F";
                            data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "GATE_MODE", newEntry);
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0x00;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x01;
                    // The fallback reads the two coils at 0x82 with function 0x01; the first data
                    // byte becomes mode.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 82 00 02", io.netAddress, fnCode);

                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        mode = replyBuf[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    short bitCnt = 2;
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        mode = bval[0];
                    }
                }
            }

            return sysCode;
        }

        //Set mode of digital filter (低通濾波器).
        public static short SetFilterStatus_CF(CIO io, ref CmdDebug p, short status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "LOW_PASS_FILTER_ENABLE_STATUS";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // e.g. an 8-channel module at address 1 with status 0x0F gives "$0140F"; a
                        // one-digit module gives "$0141".
                        if (io.module.moduleType == -1)
                            if (io.module.cfCh == 8)
                                cmd = string.Format("${0:X2}4{1:X2}", io.netAddress, status);
                            else
                                cmd = string.Format("${0:X2}4{1:X1}", io.netAddress, status);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}4{2:X1}", io.netAddress, io.slotLocate, status);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            string name = string.Empty;
                            name = "FILTER_STATUS";
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x00;
                            // For "7084": function 0x0F at 0x0380 for cfCh coils with byte count 1
                            // and status as the data byte, e.g. cfCh 4 and status 0x0F give "AA 0F
                            // 03 80 00 04 01 0F".
                            if (io.module.ID == "7084")
                            {
                                fnCode = 0x0f;
                                addr = 0x0380;
                                short bitCnt = io.module.cfCh;
                                ushort byteCnt = 1;
                                p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                    (byte)(bitCnt / 0x100) & 0xff, (byte)(bitCnt % 0x100) & 0xff, (byte)byteCnt, status);
                            }
                            else
                            {
                                // Other modules: function 0x05 on coil 0x8A with 00 00 for status
                                // 0 and FF 00 otherwise.
                                fnCode = 0x05;
                                if (status == 0)
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 8A 00 00", io.netAddress, fnCode);
                                else
                                    p.cmd = string.Format("{0:X2} {1:X2} 00 8A FF 00", io.netAddress, fnCode);
                            }

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path keeps the split: cfCh coils from one byte for
                            // "7084", a single coil set to status != 0 for the rest.
                            if (io.module.ID == "7084")
                            {
                                byte[] bBuf = new byte[1];
                                bBuf[0] = (byte)status;
                                short bitCnt = io.module.cfCh;
                                sysCode = ModFun.modWriteCoils(io, ref p, addr, bitCnt, 1, bBuf);
                            }
                            else
                            {
                                fnCode = 0x05;
                                if (status == 0)
                                    sysCode = ModFun.modWriteSingleCoil(io, ref p, addr, false);
                                else
                                    sysCode = ModFun.modWriteSingleCoil(io, ref p, addr, true);
                            }
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read mode of digital filter (低通濾波器).
        public static short GetFilterStatus_CF(CIO io, ref CmdDebug p, ref short status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "LOW_PASS_FILTER_ENABLE_STATUS";
            string cmd = string.Empty;
            string ret = string.Empty;

            if (io.useProtocol < 1)
            {
                cmd = string.Empty;
                ret = string.Empty;
                if (io.module.moduleType == -1)
                    cmd = string.Format("${0:X2}4", io.netAddress);
                else
                    cmd = string.Format("${0:X2}S{1:X1}4", io.netAddress, io.slotLocate);

                p.cmd = cmd;
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int index = -1;
                    string entry;
                    entry = string.Empty;
                    entry = "FILTER_STATUS";
                    entry = OffLineIO.GetCmd(io.slotLocate, entry, ref index);
                    if (entry == string.Empty || index < 0)
                        sysCode = 15;
                    else
                    {
                        string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                        string value;
                        // The stored value is two characters at offset 3 for 8-channel modules and
                        // one otherwise, matching the "244" + value entry written below.
                        if (io.module.cfCh == 8)
                            value = entry.Substring(3, 2);
                        else
                            value = entry.Substring(3, 1);
                        ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                        sysCode = Err.Success;
                    }
                }
                if (!io.isOffline)
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // e.g. an 8-channel reply "!010F" gives 15; a one-digit reply "!011" gives
                        // 1.
                        if (io.module.cfCh == 8)
                            status = Convert.ToInt16(ret.Substring(3, 2), 16);
                        else
                            status = Convert.ToInt16(ret.Substring(3, 1));
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int index = -1;
                            string name, value, data;
                            string entry;
                            name = string.Empty;
                            value = string.Empty;
                            name = "FILTER_STATUS";
                            entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                            value = ret.Substring(3);
                            entry = "244" + value + "21F";
                            data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                        }
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0x00;
                ushort addr = 0;
                ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    if (io.module.ID == "7084")
                    {
                        fnCode = 0x01;
                        addr = 0x380;
                        short bitCnt = io.module.cfCh;
                        // The coil count is split into two bytes, e.g. cfCh 4 gives 00 04.
                        p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                            (byte)(bitCnt / 0x100), (byte)(bitCnt % 0x100));
                    }
                    else
                    {
                        fnCode = 0x01;
                        p.cmd = string.Format("{0:X2} {1:X2} 00 8A 00 01", io.netAddress, fnCode);
                    }

                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        status = replyBuf[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    short bitCnt = 1;
                    // The looked-up read asks for cfCh coils on "7084" and one coil elsewhere;
                    // either way the first data byte becomes status.
                    if (io.module.ID == "7084")
                    {
                        bitCnt = io.module.cfCh;
                    }
                    else
                    {
                        bitCnt = 1;
                    }

                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        status = bval[0];
                    }
                }
            }

            return sysCode;
        }

        //Set response time of frequency control (0:slow gate, 1:fast gate).
        public static short SetFreqGateTime_CF(CIO io, ref CmdDebug p, short gateTimeType)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "FREQ_GATE_TIME";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    sysCode = Err.WrongProtocol;
                    break;
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x05;
                            // Function 0x05 on coil 0x8D: 00 00 for type 0, FF 00 for any other
                            // type.
                            if (gateTimeType == 0)
                                p.cmd = string.Format("{0:X2} {1:X2} 00 8D 00 00", io.netAddress, fnCode);
                            else
                                p.cmd = string.Format("{0:X2} {1:X2} 00 8D FF 00", io.netAddress, fnCode);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            if (gateTimeType == 0)
                                sysCode = ModFun.modWriteSingleCoil(io, ref p, addr, false);
                            else
                                sysCode = ModFun.modWriteSingleCoil(io, ref p, addr, true);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //response time of frequency control (0:slow gate, 1:fast gate).
        public static short GetFreqGateTime_CF(CIO io, ref CmdDebug p, ref short gateTimeType)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "FREQ_GATE_TIME";
            if (io.useProtocol < 1)
            {
                sysCode = Err.WrongProtocol;
            }
            else
            {
                ushort fnCode = 0x00;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x01;
                    p.cmd = string.Format("{0:X2} {1:X2} 00 8D 00 01", io.netAddress, fnCode);

                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        gateTimeType = replyBuf[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    short bitCnt = 1;
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        gateTimeType = bval[0];
                    }
                }
            }

            return sysCode;
        }

        //Set mode of 8-LED module.
        public static short SetLEDMode_CF(CIO io, ref CmdDebug p, short mode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "LED_MODE";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Slot modules return here, leaving p.cmd as the caller had it.
                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}8{1:X1}", io.netAddress, mode);
                        else
                            return Err.WrongProtocol;

                        p.cmd = cmd;

                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x05;
                            if (mode == 0)
                                p.cmd = string.Format("{0:X2} {1:X2} 00 8E 00 00", io.netAddress, fnCode);
                            else
                                p.cmd = string.Format("{0:X2} {1:X2} 00 8E FF 00", io.netAddress, fnCode);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            if (mode == 0)
                                sysCode = ModFun.modWriteSingleCoil(io, ref p, addr, false);
                            else
                                sysCode = ModFun.modWriteSingleCoil(io, ref p, addr, true);
                        }
                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read mode of 8-LED module.
        public static short GetLEDMode_CF(CIO io, ref CmdDebug p, ref short mode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "LED_MODE";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                if (io.module.moduleType == -1)
                    cmd = string.Format("${0:X2}8", io.netAddress);
                else
                    return Err.WrongProtocol;

                p.cmd = cmd;

                sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    if (ret[0] == '!')
                    {
                        // e.g. "!011" gives 1.
                        mode = Convert.ToInt16(ret.Substring(3, 1));
                        sysCode = Err.Success;
                    }
                    else
                        sysCode = Err.WrongCmdFormat;
                }
            }
            else
            {
                ushort fnCode = 0x00;
                ushort addr = 0;
                string ret = string.Empty;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x01;
                    p.cmd = string.Format("{0:X2} {1:X2} 00 8E 00 01", io.netAddress, fnCode);

                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        mode = replyBuf[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    short bitCnt = 1;
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        mode = bval[0];
                    }
                }
            }

            return sysCode;
        }

        //Set LED data of LED module.
        public static short SetLEDData_CF(CIO io, ref CmdDebug p, string data)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "LED_DATA";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Only module type -1 is given a command.
                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}9{1}", io.netAddress, data);
                        else
                            return Err.WrongProtocol;

                        p.cmd = cmd;

                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read LED data of LED module.
        public static short GetLEDData_CF(CIO io, ref CmdDebug p, ref short ledData)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "LED_DATA";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}9", io.netAddress);
                        else
                            return Err.WrongProtocol;

                        p.cmd = cmd;

                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            // ledData is set only when the reply begins with '!'.
                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                                ledData = Convert.ToInt16(ret.Substring(3, 2), 16);
                        }

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set measurement range of FREQ module.
        public static short SetFreqMode_CF(CIO io, ref CmdDebug p, short freqMode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "FREQ_MODE";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // e.g. freqMode 1 at address 1 gives "@01FH01".
                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}FH{1:X2}", io.netAddress, freqMode);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}FH{2:X2}", io.netAddress, io.slotLocate, freqMode);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            string name = string.Empty;
                            name = "MODULE_FREQMODE";
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x0f;
                            addr = 0x0340;
                            short bitCnt = io.module.cfCh;
                            ushort byteCnt = 1;
                            // e.g. cfCh 2 and freqMode 1 give "AA 0F 03 40 00 02 01 01".
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(bitCnt / 0x100) & 0xff,
                                (byte)(bitCnt % 0x100) & 0xff, (byte)byteCnt, freqMode);
                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path writes the same byte as cfCh coils.
                            byte[] bBuf = new byte[1];
                            bBuf[0] = (byte)freqMode;
                            short bitCnt = io.module.cfCh;
                            sysCode = ModFun.modWriteCoils(io, ref p, addr, bitCnt, 1, bBuf);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read measurement range of FREQ module.
        public static short GetFreqMode_CF(CIO io, ref CmdDebug p, ref short freqMode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "FREQ_MODE";
            string cmd = string.Empty;
            string ret = string.Empty;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        cmd = string.Empty;
                        ret = string.Empty;
                        // e.g. address 1 gives "@01FH"; a slot module at slot 2 gives "@01S2FH".
                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}FH", io.netAddress);
                        else
                            cmd = string.Format("@{0:X2}S{1:X1}FH", io.netAddress, io.slotLocate);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string name;
                            name = string.Empty;

                            name = "MODULE_FREQMODE";

                            string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                            if (entry == string.Empty || index < 0)
                                sysCode = 15;
                            else
                            {
                                string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                                // Two characters from offset 4, matching the "40FH" + value entry
                                // written below.
                                string value = entry.Substring(4, 2);
                                ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                                sysCode = Err.Success;
                            }
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // e.g. "!0101" gives 1.
                                freqMode = Convert.ToInt16(ret.Substring(3, 2), 16);
                                if (io.slotLocate >= 0 && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string name, value, data;
                                    string entry;
                                    name = string.Empty;
                                    value = string.Empty;
                                    name = "MODULE_FREQMODE";
                                    entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                    value = ret.Substring(3);
                                    entry = "40FH" + value + "21F";
                                    data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                                }
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x01;
                            addr = 0x0340;
                            // The fallback reads cfCh coils at 0x0340 with function 0x01; the
                            // first data byte becomes freqMode.
                            short bitCnt = io.module.cfCh;
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(bitCnt / 0x100) & 0xff,
                                (byte)(bitCnt % 0x100) & 0xff);
                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                freqMode = replyBuf[3];
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            byte[] bval = new byte[1];
                            short bitCnt = io.module.cfCh;
                            sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                            if (sysCode == Err.Success)
                            {
                                freqMode = bval[0];
                            }
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set measurement timeout of FREQ module.
        public static short SetFreqTimeout_CF(CIO io, ref CmdDebug p, short freqTimeout)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "FREQ_TIMEOUT";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // e.g. timeout 10 at address 1 gives "@01FT0A".
                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}FT{1:X2}", io.netAddress, freqTimeout);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}FT{2:X2}", io.netAddress, io.slotLocate, freqTimeout);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            string name = string.Empty;
                            name = "MODULE_FREQTIMEOUT";
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x06;
                            addr = 0x00a0;
                            // Function 0x06 at 0x00A0, e.g. timeout 10 gives "AA 06 00 A0 00 0A".
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(freqTimeout / 0x100) & 0xff,
                                (byte)(freqTimeout % 0x100) & 0xff);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path writes the same 16-bit value through modWriteInt.
                            sysCode = ModFun.modWriteInt(io, ref p, addr, freqTimeout);
                        }
                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read measurement timeout of FREQ module.
        public static short GetFreqTimeout_CF(CIO io, ref CmdDebug p, ref short freqTimeout)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "FREQ_TIMEOUT";
            string cmd = string.Empty;
            string ret = string.Empty;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        cmd = string.Empty;
                        ret = string.Empty;
                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}FT", io.netAddress);
                        else
                            cmd = string.Format("@{0:X2}S{1:X1}FT", io.netAddress, io.slotLocate);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string name;
                            name = string.Empty;
                            name = "MODULE_FREQTIMEOUT";
                            string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                            if (entry == string.Empty || index < 0)
                                sysCode = 15;
                            else
                            {
                                string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                                // Two characters from offset 4, matching the "40FT" + value entry
                                // written below.
                                string value = entry.Substring(4, 2);
                                ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                                sysCode = Err.Success;
                            }
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // e.g. "!010A" gives 10.
                                freqTimeout = Convert.ToInt16(ret.Substring(3, 2), 16);
                                if (io.slotLocate >= 0 && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string name, value, data;
                                    string entry;
                                    name = string.Empty;
                                    value = string.Empty;
                                    name = "MODULE_FREQTIMEOUT";
                                    entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                    value = ret.Substring(3);
                                    entry = "40FT" + value + "21F";
                                    data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                                }
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x03;
                            addr = 0x00a0;

                            ushort cnt = 1;
                            // Read-holding-registers (0x03) of one register at 0x00A0.
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(cnt / 0x100) & 0xff,
                                (byte)(cnt % 0x100) & 0xff);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                // Bytes 00 0A give 10.
                                freqTimeout = (short)(replyBuf[3] * 256 + replyBuf[4]);
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            ushort val = 0;
                            sysCode = ModFun.modReadInt(io, ref p, fnCode, addr, ref val);
                            if (sysCode == Err.Success)
                            {
                                freqTimeout = (short)val;
                            }
                        }
                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set mode of counter="XOR"
        public static short SetXOR_CF(CIO io, ref CmdDebug p, short xor)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "CF_XOR";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // e.g. xor 0x03 at address 1 gives "$01X03".
                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}X{1:X2}", io.netAddress, xor);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}X{2:X2}", io.netAddress, io.slotLocate, xor);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            string name = string.Empty;
                            name = "MODULE_XOR";
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x0f;
                            addr = 0x03a0;
                            short bitCnt = io.module.cfCh;
                            ushort byteCnt = 1;
                            // Write-multiple-coils at 0x03A0 for cfCh coils with one data byte,
                            // e.g. cfCh 2 and xor 3 give "AA 0F 03 A0 00 02 01 03".
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(bitCnt / 0x100) & 0xff,
                                (byte)(bitCnt % 0x100) & 0xff, (byte)byteCnt, xor);
                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path writes the same byte as cfCh coils.
                            byte[] bBuf = new byte[1];
                            bBuf[0] = (byte)xor;
                            short bitCnt = io.module.cfCh;
                            sysCode = ModFun.modWriteCoils(io, ref p, addr, bitCnt, 1, bBuf);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read mode of counter="XOR".
        public static short GetXOR_CF(CIO io, ref CmdDebug p, ref short xor)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "CF_XOR";
            string cmd = string.Empty;
            string ret = string.Empty;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        cmd = string.Empty;
                        ret = string.Empty;
                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}X", io.netAddress);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}X", io.netAddress, io.slotLocate);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string name;
                            name = string.Empty;
                            name = "MODULE_XOR";
                            string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                            if (entry == string.Empty || index < 0)
                                sysCode = 15;
                            else
                            {
                                string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                                // Two characters at offset 3, behind the three-character prefix of
                                // the rebuilt entry.
                                string value = entry.Substring(3, 2);
                                ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                                sysCode = Err.Success;
                            }
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // e.g. "!0103" gives 3.
                                xor = Convert.ToInt16(ret.Substring(3, 2), 16);
                                if (io.slotLocate >= 0 && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string name, value, data;
                                    string entry;
                                    entry = string.Empty;
                                    name = string.Empty;
                                    name = "MODULE_XOR";
                                    entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                    value = ret.Substring(3);
                                    entry = "24X" + value + "21F";
                                    data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                                }
                            }
                        }
                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x01;
                            addr = 0x03a0;
                            short bitCnt = io.module.cfCh;
                            // The fallback reads cfCh coils at 0x03A0; the first data byte becomes
                            // xor.
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(bitCnt / 0x100) & 0xff,
                                (byte)(bitCnt % 0x100) & 0xff);
                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                xor = replyBuf[3];
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            byte[] bval = new byte[1];
                            short bitCnt = io.module.cfCh;
                            sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                            if (sysCode == Err.Success)
                            {
                                xor = bval[0];
                            }
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set stop counter on overflow="SC"
        public static short SetStopCntOnOvflow_CF(CIO io, ref CmdDebug p, short ovf)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "STOP_ON_OVERFLOW";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // e.g. ovf 1 at address 1 gives "@01SC01".
                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}SC{1:X2}", io.netAddress, ovf);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}SC{2:X2}", io.netAddress, io.slotLocate, ovf);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            string name = string.Empty;
                            name = "MODULE_STOPONOVERFLOW";
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x0f;
                            addr = 0x0360;
                            short bitCnt = io.module.cfCh;
                            ushort byteCnt = 1;
                            // Write-multiple-coils at 0x0360 for cfCh coils with one data byte
                            // holding ovf.
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(bitCnt / 0x100) & 0xff,
                                (byte)(bitCnt % 0x100) & 0xff, (byte)byteCnt, ovf);
                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            byte[] bBuf = new byte[1];
                            bBuf[0] = (byte)ovf;
                            short bitCnt = io.module.cfCh;
                            sysCode = ModFun.modWriteCoils(io, ref p, addr, bitCnt, 1, bBuf);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read mode of stop counter on overflow="SC"
        public static short GetStopCntOnOvflow_CF(CIO io, ref CmdDebug p, ref short ovf)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "STOP_ON_OVERFLOW";
            string cmd = string.Empty;
            string ret = string.Empty;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        cmd = string.Empty;
                        ret = string.Empty;
                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}SC", io.netAddress);
                        else
                            cmd = string.Format("@{0:X2}S{1:X1}SC", io.netAddress, io.slotLocate);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string name;
                            name = string.Empty;
                            name = "MODULE_STOPONOVERFLOW";
                            string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                            if (entry == string.Empty || index < 0)
                                sysCode = 15;
                            else
                            {
                                string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                                // Two characters from offset 4 become the value of the
                                // reply-shaped string.
                                string value = entry.Substring(4, 2);
                                ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                                sysCode = Err.Success;
                            }
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // e.g. "!0103" gives 3.
                                ovf = Convert.ToInt16(ret.Substring(3, 2), 16);
                                if (io.slotLocate >= 0 && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string name, value, data;
                                    string entry;
                                    entry = string.Empty;
                                    name = string.Empty;
                                    name = "MODULE_STOPONOVERFLOW";
                                    entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                    value = ret.Substring(3);
                                    entry = "40SC" + value + "21F";
                                    data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                                }
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x01;
                            addr = 0x0360;
                            short bitCnt = io.module.cfCh;
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(bitCnt / 0x100) & 0xff,
                                (byte)(bitCnt % 0x100) & 0xff);
                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                ovf = replyBuf[3];
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            byte[] bval = new byte[1];
                            short bitCnt = io.module.cfCh;
                            sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, bitCnt, 1, bval);
                            if (sysCode == Err.Success)
                            {
                                ovf = bval[0];
                            }
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set digital filter (低通濾波器)
        public static short SetLowPassFilter_CF(CIO io, ref CmdDebug p, short chIndex, int filter)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "CH" + chIndex.ToString() + "_LOW_PASS_FILTER";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}0{1:X1}{2:D5}", io.netAddress, chIndex, filter);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}C{2:X1}0{3:D5}", io.netAddress, io.slotLocate, chIndex, filter);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            string name = string.Empty;
                            // Stored under CH{n}_LOWPASS_FILTERTIME, the name GetLowPassFilter_CF
                            // reads.
                            name = String.Format("CH{0}_LOWPASS_FILTERTIME", chIndex);
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x0000;
                        ushort addr = 0;
                        string ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x06;
                            addr = 0xa1;
                            // Channel to register: 0 and 1 use 0xA1, 2 and 3 use 0xA2, 4 to 7 use
                            // 0xA3; any other channel keeps 0xA1.
                            switch (chIndex)
                            {
                                case (short)0:
                                case (short)1:
                                    addr = 0xa1;
                                    break;
                                case (short)2:
                                case (short)3:
                                    addr = 0xa2;
                                    break;
                                case (short)4:
                                case (short)5:
                                case (short)6:
                                case (short)7:		//4,5,6,7
                                    addr = 0xa3;
                                    break;
                            }
                            // The value goes out as two bytes, e.g. 150 gives 00 96.
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(filter / 0x100) & 0xff, (byte)(filter % 0x100) & 0xff);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            // The looked-up path writes the low 16 bits of filter through
                            // modWriteInt.
                            sysCode = ModFun.modWriteInt(io, ref p, addr, (short)filter);
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read digital filter (低通濾波器)
        public static short GetLowPassFilter_CF(CIO io, ref CmdDebug p, short chIndex, ref int filter)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = Var.CHStr(chIndex) + "LOW_PASS_FILTER";
            string cmd = string.Empty;
            string ret = string.Empty;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        cmd = string.Empty;
                        ret = string.Empty;
                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}0{1:X1}", io.netAddress, chIndex);
                        else
                            cmd = string.Format("${0:X2}S{1:X1}C{2:X1}0", io.netAddress, io.slotLocate, chIndex);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string name;
                            name = string.Empty;
                            name = String.Format("CH{0}_LOWPASS_FILTERTIME", chIndex);
                            string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                            if (entry == string.Empty || index < 0)
                                sysCode = 15;
                            else
                            {
                                string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                                // Five characters from offset 4, matching the "240" + channel +
                                // value entry written below.
                                string value = entry.Substring(4, 5);
                                ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                                sysCode = Err.Success;
                            }
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // Convert.ToUInt16 accepts up to 65535, and the unsigned value
                                // widens into the int filter.
                                filter = Convert.ToUInt16(ret.Substring(3, 5));
                                if (io.slotLocate >= 0 && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string name, value, data;
                                    string entry;
                                    name = string.Empty;
                                    value = string.Empty;
                                    name = String.Format("CH{0}_LOWPASS_FILTERTIME", chIndex);
                                    entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                    value = ret.Substring(3);
                                    // The channel digit sits between the prefix and the value,
                                    // keeping the value at offset 4 for channels 0 to 9.
                                    entry = "240" + chIndex + value + "21F";
                                    data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                                }
                            }
                        }
                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x00;
                        ushort addr = 0;

                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x03;
                            addr = 0xa1;
                            // Same channel-pair register choice as the setter.
                            switch (chIndex)
                            {
                                case (short)0:
                                case (short)1:
                                    addr = 0xa1;
                                    break;
                                case (short)2:
                                case (short)3:
                                    addr = 0xa2;
                                    break;
                                case (short)4:
                                case (short)5:
                                case (short)6:
                                case (short)7:		//4,5,6,7
                                    addr = 0xa3;
                                    break;
                            }
                            ushort cnt = 0x01;
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                                (byte)(cnt / 0x100) & 0xff, (byte)(cnt % 0x100) & 0xff);

                            byte[] req = Protocol.ModbusStrToByte(p.cmd);
                            byte[] replyBuf = new byte[1024];

                            sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                            if (sysCode == Err.Success)
                            {
                                // The big-endian word at bytes 3 and 4 is cast to short before
                                // widening, so values above 32767 come out negative.
                                filter = (short)(replyBuf[3] * 256 + replyBuf[4]);
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                                sysCode = Err.Success;
                            }
                            else
                            {
                                p.responseTime = responseTime;
                                p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                            }
                        }
                        else
                        {
                            ushort val = 0;
                            sysCode = ModFun.modReadInt(io, ref p, fnCode, addr, ref val);
                            if (sysCode == Err.Success)
                            {
                                filter = (short)val;
                            }
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Recover default.
        public static short RecoverDefault_CF(CIO io, ref CmdDebug p)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Type -1 returns before p.cmd is set.
                        if (io.module.moduleType == -1)
                            return Err.WrongProtocol;

                        // e.g. address 1, slot 2 gives "$01S2XR".
                        cmd = string.Format("${0:X2}S{1:X1}XR", io.netAddress, io.slotLocate);

                        p.cmd = cmd;

                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                return Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set encoder mode.
        public static short SetEncoderMode_CF(CIO io, ref CmdDebug p, short chIndex, byte mode)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = Var.CHStr(chIndex) + "ENCODER_MODE";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}D{1:X1}{2:X1}", io.netAddress, chIndex, mode);
                        else
                            return Err.WrongProtocol;

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            // headHex is the lead character's code as two hex digits, the same
                            // form the other setters compute inline.
                            string headHex = string.Format("{0:X2}", Convert.ToByte(cmd[0]));
                            string name = "CH" + chIndex.ToString() + "_ENCODER_MODE";
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, headHex, name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Sync.encoder
        public static short SetSync(CIO io, ref CmdDebug p)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.NoType;
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = "#**";
                        else
                            return Err.WrongProtocol;

                        p.cmd = cmd;
                        io.delayTime = 20;
                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read write eeprom counter
        public static short GetWriteCnt(CIO io, ref CmdDebug p, ref ushort cnt)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            return Err.WrongProtocol;

                        cmd = string.Format("${0:X2}S{1:X1}W", io.netAddress, io.slotLocate);

                        p.cmd = cmd;

                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // Convert.ToUInt16 accepts up to 65535 for the five digits.
                                cnt = Convert.ToUInt16(ret.Substring(3, 5));
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read sync. index
        public static short Get93ZIndex(CIO io, ref CmdDebug p, short chIndex, ref short status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = -1;
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            return Err.WrongProtocol;

                        cmd = string.Format("${0:X2}S{1:X1}C{2:X1}Z", io.netAddress, io.slotLocate, chIndex);

                        p.cmd = cmd;

                        sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                status = Convert.ToInt16(ret.Substring(3, 1));
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }


        //Read encoder mode.
        public static short GetEncoderMode_CF(CIO io, ref CmdDebug p, short chIndex, byte[] mode, byte[] status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = -1;
            p.cmdName = "ENCODER_MODE";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Type -1 modules get "$AAS" and the channel digit, e.g. "$01S1" for
                        // address 1, channel 1.
                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}S{1:X1}", io.netAddress, chIndex);

                        p.cmd = cmd;

                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string name = "CH" + chIndex.ToString() + "_ENCODER_MODE";
                            // Only channels 0 to 2 have a stored entry; its value digit sits at
                            // offset 4 behind the prefix and channel digit, and a "0" status digit
                            // is appended to the reply-shaped string.
                            if (chIndex < 3)
                            {
                                string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                if (entry == string.Empty || index < 0)
                                    sysCode = 15;
                                else
                                {
                                    string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                                    string value = entry.Substring(4, 1);
                                    ret = string.Format("{0}{1:X2}{2}0", head, io.netAddress, value);
                                    sysCode = Err.Success;
                                }
                            }
                            else
                            {
                                ret = "!0100";
                                sysCode = Err.Success;
                            }
                            // Whatever the table lookup gave, the offline step ends with
                            // Err.Success; online, the live reply replaces it.
                            sysCode = Err.Success;
                        }

                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // e.g. "!0152" gives mode 5 and status 2, each spread over four
                                // array entries.
                                uint uiVal = Convert.ToUInt32(ret.Substring(3, 1), 16);
                                Protocol.toBinary(uiVal, 4, mode);
                                uiVal = Convert.ToUInt32(ret.Substring(4, 1), 16);
                                Protocol.toBinary(uiVal, 4, status);
                                // Only channels 0 to 2 write their mode digit back to the table,
                                // matching the channels the offline read serves.
                                if (chIndex < 3)
                                {
                                    if (io.slotLocate >= 0 && !io.module.remote8K)
                                    {
                                        int index = -1;
                                        string name = "CH" + chIndex.ToString() + "_ENCODER_MODE";
                                        string entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                        string value = ret.Substring(3, 1);
                                        entry = "24D" + chIndex.ToString() + value + "21F";
                                        string data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                                    }
                                }
                                sysCode = Err.Success;
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        public static short ReadDI_XOR_LPF(CIO io, ref CmdDebug p, ref uint diXOR, ref uint diLPF, byte[] diXORBit, byte[] diLPFBit)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = -1;
            p.cmdName = "DI_XOR_LOW_PASS_FILTER";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string ret = string.Empty;

                if (io.module.moduleType == -1)
                    cmd = string.Format("@{0:X2}DI", io.netAddress);

                p.cmd = cmd;

                // Offline slot modules that are not remote8K get the reply "!010000", which parses
                // to 0 for both patterns.
                if (io.isOffline)
                {
                    if (io.slotLocate >= 0 && !io.module.remote8K)
                    {
                        sysCode = Err.Success;
                        ret = "!010000";
                    }
                }
                else
                {
                    sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                }

                if (sysCode == Err.Success)
                {
                    p.responseTime = responseTime;
                    p.rec = ret;

                    // The parse runs only for module type -1, the only type given a command.
                    if (io.module.moduleType == -1)
                    {
                        if (ret[0] != '!')
                            return Err.WrongCmdFormat;
                        else
                        {
                            // e.g. "!010F03" gives XOR 15 and filter 3.
                            diXOR = Convert.ToUInt32(ret.Substring(3, 2), 16);
                            diLPF = Convert.ToUInt32(ret.Substring(5, 2), 16);
                            sysCode = Err.Success;
                        }
                    }
                    // For other module types the values passed in are expanded as they are.
                    Protocol.toBinary(diXOR, io.module.cfCh, diXORBit);
                    Protocol.toBinary(diLPF, io.module.cfCh, diLPFBit);
                }
                return sysCode;
            }
            else
            {
                p = new CmdDebug();
                p.cmdName = "CF_DI_XOR";
                p.cmdType = -1;

                ushort fnCode = 0x01;
                ushort addr = 0x0020;
                // bitCnt only feeds the fallback frames, which request one coil, while the
                // looked-up paths read cfCh coils.
                ushort bitCnt = 0x0001;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x01;
                    addr = 0x0020;
                    // Read-coils of one coil at 0x0020; the first data byte becomes diXOR.
                    p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                        (byte)(bitCnt / 0x100) & 0xff,
                        (byte)(bitCnt % 0x100) & 0xff);

                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        diXOR = replyBuf[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {

                    byte[] bval = new byte[1];
                    // The looked-up read returns cfCh coil bits packed in one byte.
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, io.module.cfCh, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        diXOR = bval[0];
                        sysCode = Err.Success;
                    }
                }

                // The filter read starts from the fixed defaults again and uses a new CmdDebug, so
                // p ends up describing this second request.
                fnCode = 0x01;
                addr = 0x0028;
                bitCnt = 0x0001;
                p = new CmdDebug();
                p.cmdName = "CF_DI_LOW_PASS_FILTER";
                p.cmdType = -1;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = 0x01;
                    addr = 0x0028;
                    p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}", io.netAddress, fnCode, addr / 0x100, addr % 0x100,
                        (byte)(bitCnt / 0x100) & 0xff,
                        (byte)(bitCnt % 0x100) & 0xff);

                    byte[] req = Protocol.ModbusStrToByte(p.cmd);
                    byte[] replyBuf = new byte[1024];

                    sysCode = IOAPI.doModbusCmd(io, p, (short)req.Length, req, ref recLen, replyBuf, ref responseTime);
                    if (sysCode == Err.Success)
                    {
                        diLPF = replyBuf[3];
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                        sysCode = Err.Success;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(replyBuf, recLen);
                    }
                }
                else
                {
                    byte[] bval = new byte[1];
                    sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, io.module.cfCh, 1, bval);
                    if (sysCode == Err.Success)
                    {
                        diLPF = bval[0];
                        sysCode = Err.Success;
                    }
                }

                // Both values are expanded after the two reads, whether or not each read
                // succeeded.
                Protocol.toBinary(diXOR, io.module.cfCh, diXORBit);
                Protocol.toBinary(diLPF, io.module.cfCh, diLPFBit);

                return sysCode;
            }
        }

        public static short EnableBatteryBackup_CF(CIO io, ref CmdDebug p, short status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.SET;
            p.cmdName = "BATTERY_BACKUP_ENABLE_STATUS";
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        // Only module type -1 is given a command.
                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}BB{1:X2}", io.netAddress, status);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string param = cmd.Substring(3);
                            string name = string.Empty;
                            name = "BATTERY_BACKUP_STATUS";
                            ret = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmd[0])), name, param);
                            if (index < 0)
                                sysCode = 15;
                            else
                                sysCode = Err.Success;
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                        }

                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x0f;
                        ushort addr = 0x0300;
                        string ret = string.Empty;


                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x0f;
                            addr = 0x0300;
                        }

                        // modWriteCoils takes no function code, so only the address from the
                        // lookup or the default 0x0300 is used.
                        byte[] bBuf = new byte[1];
                        bBuf[0] = (byte)status;
                        // aoCh above 0 sets the coil count to the analog output channel count;
                        // otherwise cfCh is used.
                        if (io.module.aoCh > 0)
                            sysCode = ModFun.modWriteCoils(io, ref p, addr, io.module.aoCh, 1, bBuf);
                        else
                            sysCode = ModFun.modWriteCoils(io, ref p, addr, io.module.cfCh, 1, bBuf);

                        if (sysCode == Err.Success)
                        {
                            sysCode = Err.Success;
                        }

                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        /// <summary>
        /// Reads the backup setting: two hex digits at offset 4 of the stored "40BB" entry or after
        /// the address in a live reply, e.g. "!0101" gives 1. Modbus reads the same coil block as
        /// the setter, aoCh coils when aoCh is above 0, else cfCh. p is filled in place.
        /// </summary>
        public static short GetBatteryBackup_CF(CIO io, ref CmdDebug p, ref int status)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.GET;
            p.cmdName = "BATTERY_BACKUP_ENABLE_STATUS";
            string cmd = string.Empty;
            string ret = string.Empty;

            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        cmd = string.Empty;
                        ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("@{0:X2}BB", io.netAddress);

                        p.cmd = cmd;
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string entry;
                            entry = string.Empty;
                            entry = "BATTERY_BACKUP_STATUS";
                            entry = OffLineIO.GetCmd(io.slotLocate, entry, ref index);
                            if (entry == string.Empty || index < 0)
                                sysCode = 15;
                            else
                            {
                                string head = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
                                // Two characters from offset 4 become the value of the
                                // reply-shaped string.
                                string value = entry.Substring(4, 2);
                                ret = string.Format("{0}{1:X2}{2}", head, io.netAddress, value);
                                sysCode = Err.Success;
                            }
                        }
                        if (!io.isOffline)
                        {
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref ret, ref responseTime);
                        }

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '!')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // Two hex digits after the address widen into the int status.
                                status = Convert.ToInt16(ret.Substring(3, 2), 16);
                                if (io.slotLocate >= 0 && !io.module.remote8K)
                                {
                                    int index = -1;
                                    string name, value, data;
                                    string entry;
                                    name = string.Empty;
                                    value = string.Empty;
                                    name = "BATTERY_BACKUP_STATUS";
                                    entry = OffLineIO.GetCmd(io.slotLocate, name, ref index);
                                    value = ret.Substring(3);
                                    entry = "40BB" + value + "21F";
                                    data = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, name, entry);
                                }
                            }
                        }
                        break;
                    }
                case 1:
                case 3:
                    {
                        ushort fnCode = 0x01;
                        ushort addr = 0x0300;
                        ret = string.Empty;

                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            fnCode = 0x01;
                            addr = 0x0300;
                        }

                        byte[] bval = new byte[1];

                        // The coil count follows the same aoCh-or-cfCh rule as the setter; the
                        // first data byte becomes status.
                        if (io.module.aoCh > 0)
                            sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, io.module.aoCh, 1, bval);
                        else
                            sysCode = ModFun.modReadCoils(io, ref p, fnCode, addr, io.module.cfCh, 1, bval);

                        if (sysCode == Err.Success)
                        {
                            status = bval[0];
                            sysCode = Err.Success;
                        }
                        break;
                    }
                default:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Read sync. encoder
        public static short GetSync_Encode(CIO io, ref CmdDebug p, short chIndex, ref int EncoderVal)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = -1;
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = string.Format("${0:X2}Z{1:X1}", io.netAddress, chIndex);
                        p.cmd = cmd;

                        // Substring(0, 2) throws ArgumentOutOfRangeException for an ID shorter
                        // than two characters.
                        if (io.module.ID.Substring(0, 2) == "87")
                        {
                            sysCode = 15;
                        }
                        else
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);

                        if (sysCode == Err.Success)
                        {
                            p.responseTime = responseTime;
                            p.rec = ret;

                            if (ret[0] != '>')
                                sysCode = Err.WrongCmdFormat;
                            else
                            {
                                // e.g. ">000003E8" gives 1000; "FFFFFFFF" gives -1.
                                EncoderVal = Convert.ToInt32(ret.Substring(1, 8), 16);
                            }
                        }

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }

        //Set sync.
        public static short SetSyncData(CIO io, ref CmdDebug p)
        {
            short recLen = 0;
            short sysCode = 0, responseTime = 0;

            p.cmdType = (int)Define.ModuleCmdType.NoType;
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    {
                        string cmd = string.Empty;
                        string ret = string.Empty;

                        if (io.module.moduleType == -1)
                            cmd = "#**";
                        // These io settings persist after the call and apply to every later
                        // request on this CIO.
                        io.delayTime = 20;
                        io.retry = 1;
                        io.useTimeout = 50;
                        p.cmd = cmd;
                        if (io.module.ID.Substring(0, 2) == "87")
                        {
                        }
                        else
                            sysCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref ret, ref responseTime);

                        sysCode = Err.Success;

                        break;
                    }
                case 1:
                case 3:
                    sysCode = Err.WrongProtocol;
                    break;
            }

            return sysCode;
        }
    }
}
