/*
 * Reads and writes a remote I/O module's analog-input alarm limits, alarm modes and
 * software-watchdog flag, over either an ASCII command protocol or Modbus, chosen by
 * io.useProtocol. Each method first sets the caller's CmdDebug type and name, then builds and
 * sends a request through IOAPI or the ModFun helpers, and copies response time and reply text
 * back into it. For ASCII, modules in a slot or marked offline (except remote8K) also go through
 * an OffLineIO cache. Offline reads answer from stored entries, good live replies refresh them,
 * and writes store the command. Modbus paths fall back to fixed addresses, logging "not
 * supported", when the table lookup fails.
 */
using System;


namespace LANNOTRA
{
    /// <summary>
    /// AI(avic/aih/aiu) 指令集
    /// </summary>
    public static partial class AIProtocol
    {
        /// <summary>
        /// AI 警報上下限 (simple)
        /// 
        /// >=0x0000 (Low Alarm Limit )  
        /// >=0x0008 (High Alarm Limit )
        ///       存取: 唯讀
        ///       說明: AI 產生警報門檻之設定值
        /// 
        /// chIndex：
        /// -1      all channels
        /// >=0x00  Channel 0 to 3 (specific channel)
        /// 
        /// HiLo： 0--> low alarm limit
        ///        1--> high alarm limit
        ///       
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="chIndex"></param>
        /// <param name="HiLo"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public static Int16 GetSimpleAI_AlarmLimit(CIO io, ref CmdDebug p,
                                    Int16 chIndex, Int16 HiLo, ref Single limit)
        {
            // recLen and rt are filled by the send call, and rt is copied into p.responseTime. rc
            // starts at 0 and is overwritten by the cache lookup or the send, whichever runs last.
            Int16 recLen = 0;
            Int16 rt = 0;
            Int16 rc = 0;

            // The name is set before the protocol is chosen, so both paths report it. HiLo indexes
            // Var.HiLoStr, so it must be a valid index there (0 low, 1 high). With a channel,
            // Var.CHStr(chIndex) is prefixed.
            p.cmdType = Var.RD;   // 讀取指令集

            if (chIndex == -1)
                p.cmdName = "SIMPLE_AI_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
            else
                p.cmdName = Var.CHStr(chIndex) + "SIMPLE_AI_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";

            // Protocol codes below Var.MODBUS_RTU take the ASCII path. Every other code goes to
            // the Modbus branch at the bottom.
            if (io.useProtocol < Var.MODBUS_RTU)
            {
                #region ASCII Protocol

                string cmd = string.Empty;
                string AnsC = string.Empty;
                /*
                #1AIAA6
                    !1AIRL 3FAB ( 16384 * 10.0 / 65535 = 2.5V≒LOW)
                    !1AIRH 7FFF ( 32767 * 10.0 / 65535 = 5V≒HIGH)

                #1AIAA0
                    !1AIRL 25.4
                    !1AIRH 100.0
                
                #01RL
                    !01+002.5
                #01RH
                    !01+005.0
                #01RLC0
                    !01+002.5
                */
                /// 起始碼
                if (io.module.moduleType == Var.AIU || io.module.moduleType == Var.AI)
                {
                    // Reached only for AI and AIU module types. For any other type cmd stays
                    // empty, and that empty text is what gets recorded and sent.
                    if (chIndex == -1)
                    {// All Channels
                        if (HiLo == 0)  //Low
                        {
                            // The address is printed as two uppercase hex digits, so a low limit
                            // at netAddress 1 for all channels gives "@01RL".
                            cmd = string.Format("@{0:X2}RL", io.netAddress);
                        }
                        else // High
                        {
                            cmd = string.Format("@{0:X2}RH", io.netAddress);
                        }                        
                    }
                    else
                    {// Special Channel
                        if (HiLo == 0)  //Low
                        {
                            // chIndex is masked to its low four bits and printed in decimal.
                            // Channel 2 at address 1 gives "@01RLC2" for low and "@01RHC2" for
                            // high.
                            cmd = string.Format("@{0:X2}RLC{1}", io.netAddress, chIndex & 0x0F);
                        }
                        else // High
                        {
                            cmd = string.Format("@{0:X2}RHC{1}", io.netAddress, chIndex & 0x0F);
                        }
                    }
                }
                p.cmd = cmd;

                // Cache lookup for modules in a slot or an offline io, excluding remote8K. It
                // fills AnsC and rc from the stored entry so an offline read still yields a reply.
                // When online, the send below replaces both.
                if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                {
                    int index = -1;

                    string Offcmd = string.Empty;
                    if (chIndex == -1)
                    {
                        // Cache keys are SET_LOW/HIGH_ALARM_LIMIT for all channels and
                        // CHn_LOW/HIGH_ALARM_LIMIT for one channel. The refresh step further down
                        // writes the same keys.
                        if (HiLo == 0) Offcmd = "SET_LOW_ALARM_LIMIT";
                        else Offcmd = "SET_HIGH_ALARM_LIMIT";
                    }
                    else
                    {
                        if (HiLo == 0) Offcmd = "CH" + chIndex.ToString() + "_LOW_ALARM_LIMIT";
                        else Offcmd = "CH" + chIndex.ToString() + "_HIGH_ALARM_LIMIT";
                    }

                    string storedCmd = OffLineIO.GetCmd(
                                io.slotLocate,
                                Offcmd, ref index);

                    // An empty stored text or a negative index becomes Var.ERR_IO_SLOT_IO_ERR. For
                    // an offline io that is the final result.
                    if (storedCmd == string.Empty || index < 0)
                        rc = Var.ERR_IO_SLOT_IO_ERR;
                    else
                    {
                        // The two hex digits just before the entry's last character are parsed
                        // (base 16) and turned into the reply's lead character. Entries written
                        // below end in "21F", and 0x21 is '!', so a rebuilt reply passes the
                        // prefix check.
                        string startC =
                            Convert.ToChar(Convert.ToByte(
                            storedCmd.Substring(storedCmd.Length - 3, 2), 16)).ToString();

                        // Characters 4 to 10 of an entry such as "40LO+002.50C121F" are the
                        // seven-character value "+002.50". At address 1 the rebuilt reply is
                        // "!01+002.50", laid out like a live reply.
                        string LimitT = storedCmd.Substring(4, 7);
                        
                        AnsC = string.Format("{0}{1:X2}{2}",
                                                       startC, io.netAddress, LimitT);
                        rc = Var.OK;
                    }
                    

                }
                // Only an online io sends, and its rc and AnsC replace any cache result. An
                // offline remote8K module has no cache, so it fails with Var.ERR_IO_SLOT_IO_ERR.
                if (io.isOffline == false)
                {
                    rc = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref AnsC, ref rt);
                }
                else if (io.module.remote8K)
                    rc = Var.ERR_IO_SLOT_IO_ERR;
                
                if (rc == Var.OK)
                {
                    p.responseTime = rt;
                    p.rec = AnsC;
                    // Only a reply starting with '!' is accepted, otherwise the result is
                    // Var.ERR_Ans_prefix and limit keeps the caller's value. Everything after '!'
                    // and the two address characters is parsed with Var.provider, so "!01+002.50"
                    // gives 2.5.
                    if (AnsC[0] == '!')
                    {
                        limit = Convert.ToSingle(AnsC.Substring(3), Var.provider);
                        // After a good reply the cache entry is rewritten from the reply value, so
                        // a later offline read returns the last value seen.
                        if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                        {
                            int index = -1;
                            string Offcmd = string.Empty;
                            string storedCmd = string.Empty;
                            string updateReply = string.Empty;
                            string replyValue = string.Empty;
                            if (chIndex == -1)
                            {
                                if (HiLo == 0)
                                {
                                    Offcmd = "SET_LOW_ALARM_LIMIT";
                                    // GetCmd here only supplies index for UpdateCmd. Its returned
                                    // text is discarded and replaced by the rebuilt entry.
                                    storedCmd = OffLineIO.GetCmd(
                                                io.slotLocate,
                                                Offcmd, ref index);
                                    replyValue = AnsC.Substring(3);
                                    // Entry form is "40", then LO or HI, the reply value, and
                                    // "21F". Per-channel entries insert "C" and the channel number
                                    // before "21F". These are the shapes the lookup above takes
                                    // apart.
                                    storedCmd = "40LO" + replyValue + "21F";
                                    updateReply = OffLineIO.UpdateCmd(
                                                io, io.netAddress, io.slotLocate,
                                                ref index, Offcmd, storedCmd);
                                }
                                else
                                {
                                    Offcmd = "SET_HIGH_ALARM_LIMIT";
                                    storedCmd = OffLineIO.GetCmd(
                                                io.slotLocate,
                                                Offcmd, ref index);
                                    replyValue = AnsC.Substring(3);
                                    storedCmd = "40HI" + replyValue + "21F";
                                    updateReply = OffLineIO.UpdateCmd(
                                                io, io.netAddress, io.slotLocate,
                                                ref index, Offcmd, storedCmd);
                                }
                            }
                            else
                            {
                                if (HiLo == 0)
                                {
                                    Offcmd = "CH" + chIndex.ToString() + "_LOW_ALARM_LIMIT";
                                    storedCmd = OffLineIO.GetCmd(
                                                io.slotLocate,
                                                Offcmd, ref index);
                                    replyValue = AnsC.Substring(3);
                                    storedCmd = "40LO" + replyValue + "C" + chIndex.ToString() + "21F";
                                    updateReply = OffLineIO.UpdateCmd(
                                                io, io.netAddress, io.slotLocate,
                                                ref index, Offcmd, storedCmd);
                                }
                                else
                                {
                                    Offcmd = "CH" + chIndex.ToString() + "_HIGH_ALARM_LIMIT";
                                    storedCmd = OffLineIO.GetCmd(
                                                io.slotLocate,
                                                Offcmd, ref index);
                                    replyValue = AnsC.Substring(3);
                                    storedCmd = "40HI" + replyValue + "C" + chIndex.ToString() + "21F";
                                    updateReply = OffLineIO.UpdateCmd(
                                                io, io.netAddress, io.slotLocate,
                                                ref index, Offcmd, storedCmd);
                                }
                            }
                        }

                        rc = Var.OK;
                    }
                    else
                        rc = Var.ERR_Ans_prefix;
                }
                #endregion

            }
            else
            {
                #region Modbus
                // Reads one holding register, function 03 unless ModbusTool.GetModbusCmd supplies
                // another function code and address from its table.
                p.cmdType = Var.RD;
                if (chIndex == -1)
                    p.cmdName = "SIMPLE_AI_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
                else
                    p.cmdName = Var.CHStr(chIndex) + "SIMPLE_AI_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";

                UInt16 cAdr = 0x0000;
                UInt16 fnCode = 0x03;   // 03H 讀取暫存器值
                string addrStr = string.Empty;
                // On lookup failure fixed addresses are used. All channels read 0x00E0 (low) or
                // 0x00E1 (high). One channel reads 0x00E8+chIndex (low) or 0x00E0+chIndex (high),
                // so channel 2 low reads 0x00EA.
                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref cAdr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    if (chIndex == -1)
                    {  //CH0~CH3
                        if (HiLo == 0)
                            cAdr = 0x00E0;
                        else
                            cAdr = 0x00E1;
                    }
                    else
                    {
                        if (HiLo == 0)
                            cAdr = (UInt16)(0x00E8 + chIndex);
                        else
                            cAdr = (UInt16)(0x00E0 + chIndex);
                    }
                }
                UInt16 limit_U = 0;
                // modReadInt returns the raw unsigned register, and the Int16 cast reads it as
                // signed, so 0xFFF6 becomes -10. On failure limit keeps the caller's value and rc
                // carries the error.
                rc = ModFun.modReadInt(io, ref p, fnCode, cAdr, ref limit_U);
                if (rc == Var.OK)
                {
                    limit = (Int16)limit_U;
                    rc = Var.OK;
                }
                #endregion
            }

            return rc;

        }

        /// <summary>
        /// AI 警報上下限 (linear)
        /// 
        /// >=0x0000 (Low Alarm Limit )  
        /// >=0x0008 (High Alarm Limit )
        ///       說明: AI 產生警報門檻之設定值
        /// 
        /// HiLo： 0--> low alarm limit
        ///        1--> high alarm limit
        ///       
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="HiLo"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public static Int16 SetLinearAI_AlarmLimit(CIO io, ref CmdDebug p,
                                    Int16 HiLo, Single limit)
        {
            // Writes one low or high alarm limit for all channels. ASCII sends a seven-character
            // signed decimal. Modbus writes a 16-bit integer.
            Int16 recLen = 0;
            Int16 rt = 0;
            Int16 rc = 0;

            Int16 limitFormat = 0;
            string limitStr = string.Empty;
            float absLimit = 0.0F;

            // The magnitude decides how many integer digits the field gets. The sign is applied
            // separately during formatting.
            if (limit >= 0) absLimit = limit;
            else absLimit = -1 * limit;

            // Below 10 gives format 4, below 100 gives 3, below 1000 gives 2, and below 10000
            // gives 1. From 10000 to below 20000 gives 0, and anything outside every range (20000
            // and up, or NaN) also leaves 0.
            if (absLimit >= 0.0 && absLimit < 10.0)
                limitFormat = 4;
            else if (absLimit >= 10.0 && absLimit < 100.0)
                limitFormat = 3;
            else if (absLimit >= 100.0 && absLimit < 1000.0)
                limitFormat = 2;
            else if (absLimit >= 1000.0 && absLimit < 10000.0)
                limitFormat = 1;
            else if (absLimit >= 10000.0 && absLimit < 20000.0)
                limitFormat = 0;


            string cmd = string.Empty;
            string AnsC = string.Empty;

            // The write is tagged Var.RW. The name indexes Var.HiLoStr with HiLo, so HiLo must be
            // a valid index there.
            p.cmdType = Var.RW;
            p.cmdName = "AI_LINEAR_" + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
                        
            // Protocol -1 is handled like Var.DCON_Vxxx_ASCII, and the two Modbus codes share one
            // path. Any other code returns Var.ERR_IO_Port_Prefix without sending.
            switch (io.useProtocol)
            {
                case -1:
                case Var.DCON_Vxxx_ASCII:


                    #region DCON

                    /// limitFormat=0 +/-XXXXX.X
                        //正值前面加＂＋＂號， 負值不用加＂－＂號
                    ///    1 =+/-XXXX.XX
                    ///    2 =+/-XXX.XXX
                    ///    3 =+/-XX.XXXX
                    ///    4 =+/-X.XXXXX

                    if (io.module.moduleType == Var.AIU || io.module.moduleType == Var.AI)
                    {
                        // Each case yields seven characters: 2.5 gives "+2.5000", -12.5 gives
                        // "-12.500", 345.678 gives "+345.68". '+' is added only for non-negative
                        // values, because the format already prints '-' for negatives.
                        switch (limitFormat)
                        {
                            case 1:
                                if (limit >= 0)
                                    limitStr = string.Format(Var.provider, "+{0:0000.0}", limit);
                                else
                                    limitStr = string.Format(Var.provider, "{0:0000.0}", limit);
                                break;
                            case 2:
                                if (limit >= 0)
                                    limitStr = string.Format(Var.provider, "+{0:000.00}", limit);
                                else
                                    limitStr = string.Format(Var.provider, "{0:000.00}", limit);
                                break;
                            case 3:
                                if (limit >= 0)
                                    limitStr = string.Format(Var.provider, "+{0:00.000}", limit);
                                else
                                    limitStr = string.Format(Var.provider, "{0:00.000}", limit);
                                break;
                            case 4:
                                if (limit >= 0)
                                    limitStr = string.Format(Var.provider, "+{0:0.0000}", limit);
                                else
                                    limitStr = string.Format(Var.provider, "{0:0.0000}", limit);
                                break;
                            default:
                                // Format 0 has no case, so magnitudes of 10000 and above (and NaN)
                                // return Var.ERR_AI_DISABLE here, before p.cmd is set or anything
                                // is sent or cached.
                                return Var.ERR_AI_DISABLE;
                        }

                        if (HiLo == 0)  //Low Alarm Limite
                        {
                            // At address 1, a low limit of 2.5 gives "@01LO+2.5000" and a high
                            // limit gives "@01HI+2.5000".
                            cmd = string.Format("@{0:X2}LO{1}", io.netAddress,
                                                limitStr);
                        }
                        else  //High Alarm Limite
                        {
                            cmd = string.Format("@{0:X2}HI{1}", io.netAddress,
                                                limitStr);
                        }
                    }
                    // For module types other than AI and AIU, cmd is still empty at this point.
                    p.cmd = cmd;

                    // Cache write for modules in a slot or an offline io, excluding remote8K. It
                    // happens before any send, so the stored value changes even if the later live
                    // write fails.
                    if ((io.slotLocate >= 0 || io.isOffline) 
                        && io.module.remote8K == false)
                    {
                        int index = -1;

                        // Dropping '@' and the two address characters leaves e.g. "LO+2.5000". The
                        // lead '@' is passed separately as its hex byte "40", matching the
                        // "40LO"/"40HI" entries the read methods parse.
                        string cmdParam = cmd.Substring(3);
                        string Offcmd = string.Empty;
                        if (HiLo == 0) Offcmd = "SET_LOW_ALARM_LIMIT";
                        else Offcmd = "SET_HIGH_ALARM_LIMIT";

                        AnsC = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                                    string.Format("{0:X2}", Convert.ToByte(cmd[0])),
                                    Offcmd, cmdParam);

                        // A negative index from SetCmd means nothing was stored and gives
                        // Var.ERR_IO_SLOT_IO_ERR. For an offline io this rc and the AnsC from
                        // SetCmd are the final result.
                        if (index < 0)
                            rc = Var.ERR_IO_SLOT_IO_ERR;
                        else
                            rc = Var.OK;
                    }
                    

                    if (io.isOffline == false)
                    {
                        // An online io always sends, and the send's rc and reply replace the cache
                        // outcome.
                        rc = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref AnsC, ref rt);
                    }
                    else if (io.module.remote8K)
                        rc = Var.ERR_IO_SLOT_IO_ERR;

                    if (rc == Var.OK)
                    {
                        p.responseTime = rt;
                        p.rec = AnsC;
                        // A write reply carries no value, so the only check is the '!' prefix.
                        if (AnsC[0] != '!')
                            rc = Var.ERR_Ans_prefix;
                    }
                    

                    #endregion
                    break;

                case Var.MODBUS_WIN:
                case Var.MODBUS_RTU:

                    #region Modbus

                    UInt16 cAdr = 0x000;
                    // Function 06 writes one register. The table may change fnCode and cAdr.
                    UInt16 fnCode = 0x06;   // 06H 強置單暫存器值
                    string addrStr = string.Empty;
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref cAdr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");

                        // Fallback writes register 0x00E0 (low) or 0x00E1 (high). The limit is
                        // cast to UInt16, dropping any fraction, and split into high and low
                        // bytes, so 300 gives 0x012C, sent as "01 2C".
                        if (HiLo == 0)
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 00 E0 {2:X2} {3:X2}",
                                                        io.netAddress, fnCode, (UInt16)limit / 0x100, (UInt16)limit % 0x100);
                        }
                        else
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 00 E1 {2:X2} {3:X2}",
                                                        io.netAddress, fnCode, (UInt16)limit / 0x100, (UInt16)limit % 0x100);
                        }

                        // The spaced hex text becomes the frame bytes, and b_rec is sized Var.RCL
                        // for the reply. Response time and reply text are recorded whether the
                        // exchange succeeds or fails.
                        byte[] b_cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] b_rec = new byte[Var.RCL];
                        rc = IOAPI.doModbusCmd(io, p, (short)b_cmd.Length, b_cmd, ref recLen, b_rec, ref rt);
                        if (rc == Var.OK)
                        {
                            p.responseTime = rt;
                            p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                            rc = Var.OK;
                        }
                        else
                        {
                            p.responseTime = rt;
                            p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                        }
                    }
                    else
                    {
                        // With a table entry the limit is cast to short, dropping any fraction,
                        // and written through ModFun.modWriteInt.
                        rc = ModFun.modWriteInt(io, ref p, cAdr, (short)limit);
                    }
                    #endregion

                    break;

                default:
                    rc = Var.ERR_IO_Port_Prefix;
                    break;
            }

            return rc;
        }

        /// <summary>
        /// 致能/禁能 軟體WDT功能
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="EnStatus"></param>
        /// <returns></returns>
        public static short SetSoftWDT(CIO io, ref CmdDebug p, Int16 EnStatus)
        {
            // Turns the software watchdog on when EnStatus is positive and off otherwise. Only the
            // Modbus path sends anything.
            Int16 recLen = 0;
            Int16 rt = 0;
            Int16 rc = 0;

            p.cmdType = Var.RW;
            p.cmdName = "SOFTWARE_WDT_ENABLE_STATUS";

            switch (io.useProtocol)
            {
                case -1:
                case Var.DCON_Vxxx_ASCII:
                    {
                        // Over ASCII, AI and AIU modules return rc, still 0, with no request
                        // built. Other module types break out and also return 0.
                        if ((io.module.moduleType == Var.AIU || io.module.moduleType == Var.AI))
                        {  //7024,7018,5018,
                            return rc;
                        }

                        break;

                    }
                
                
                case Var.MODBUS_WIN:
                case Var.MODBUS_RTU:
                    {

                        UInt16 cAdr = 0x000;
                        // Function 05 writes one coil. By Modbus convention FF 00 switches a coil
                        // on and 00 00 switches it off.
                        UInt16 fnCode = 0x005;   // 05H 強置單線圈值
                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref cAdr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // Fallback targets coil 0x0115, so address 1 enabling gives "01 05 01
                            // 15 FF 00". The same coil is read by GetSoftWDT's fallback.
                            if (EnStatus > 0)
                                p.cmd = string.Format("{0:X2} {1:X2} 01 15 FF 00", io.netAddress, fnCode);
                            else
                                p.cmd = string.Format("{0:X2} {1:X2} 01 15 00 00", io.netAddress, fnCode);

                            // The text frame becomes bytes for doModbusCmd. Response time and
                            // reply text are stored on success and on failure.
                            byte[] b_cmd = Protocol.ModbusStrToByte(p.cmd);
                            byte[] b_rec = new byte[Var.RCL];
                            rc = IOAPI.doModbusCmd(io, p, (short)b_cmd.Length, b_cmd, ref recLen, b_rec, ref rt);
                            if (rc == Var.OK)
                            {
                                p.responseTime = rt;
                                p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                                rc = Var.OK;
                            }
                            else
                            {
                                p.responseTime = rt;
                                p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                            }
                        }
                        else
                        {
                            // With a table entry, EnStatus is reduced to a bool, so any positive
                            // value enables and zero or negative disables.
                            if (EnStatus > 0)
                                rc = ModFun.modWriteSingleCoil(io, ref p, cAdr, true);
                            else
                                rc = ModFun.modWriteSingleCoil(io, ref p, cAdr, false);
                        }
                    }
                    break;

                default:
                    rc = Var.ERR_IO_Port_Prefix;
                    break;
            }


            return rc;
        }

        /// <summary>
        /// Reads the software watchdog enable flag into EnStatus. ASCII sends "~AARD" to AI/AIU
        /// modules, and Modbus reads one coil (fallback 0x0115). ASCII modules of other types
        /// return 0 with nothing sent.
        /// </summary>
        public static short GetSoftWDT(CIO io, ref CmdDebug p, ref Int16 EnStatus)
        {
            Int16 recLen = 0;
            Int16 rt = 0;
            Int16 rc = 0;

            p.cmdType = Var.RD;
            p.cmdName = "SOFTWARE_WDT_ENABLE_STATUS";

            switch (io.useProtocol)
            {
                case -1:
                case Var.DCON_Vxxx_ASCII:
                    {
                        if (io.module.moduleType == Var.AIU || io.module.moduleType == Var.AI)
                        {
                            string cmd = string.Empty;
                            string AnsC = string.Empty;

                            /*
                             #01+000000 + CR    ch0
                             #01-000000 + CR    ch0
                             #01+001000 + CR    ch1
                             #01+002000 + CR    ch2
                             #01+003000 + CR    ch3
                             #01+004000 + CR    ch4
                             #01+005000 + CR    ch5
                             #01+006000 + CR    ch6
                             #01+007000 + CR    ch7
                             */
                            /// 起始碼
                            if (io.module.moduleType == Var.AIU || io.module.moduleType == Var.AI)
                            {
                                // At address 1 the request is "~01RD". The address is two
                                // uppercase hex digits as in the other ASCII requests.
                                cmd = string.Format("~{0:X2}RD", io.netAddress);
                            }
                            else
                            {
                                return Var.ERR_IO_Port_Prefix; 
                            }

                            p.cmd = cmd;
                            // This path does not consult OffLineIO; it always calls doDCONCmd,
                            // whatever io.isOffline says.
                            rc = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref AnsC, ref rt);
                            if (rc == Var.OK)
                            {
                                p.responseTime = rt;
                                p.rec = AnsC;
                                if (AnsC[0] == '!')
                                {
                                    // The two characters after '!' and the address are parsed as a
                                    // decimal Int16, so "!0101" gives 1. A non-numeric pair makes
                                    // Convert.ToInt16 throw FormatException.
                                    EnStatus = Convert.ToInt16(AnsC.Substring(3, 2));
                                    rc = Var.OK;
                                }
                                else
                                    rc = Var.ERR_Ans_prefix;
                            }
                            // Returns here, so AI/AIU requests never fall toward the Modbus case.
                            // Only other module types reach the break.
                            return rc;
                        }
                        break;

                    }

                    
                
                case Var.MODBUS_WIN:
                case Var.MODBUS_RTU:
                    {

                        UInt16 cAdr = 0x000;
                        // Function 01 reads coil status, and one coil is requested.
                        UInt16 fnCode = 0x001;  // 01H 讀取線圈狀態
                        if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref cAdr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            // Fallback frame reads one coil at 0x0115, starting with the slave
                            // address like the other raw frames.
                            p.cmd = string.Format("{0:X2} {1:X2} 01 15 00 01", io.netAddress, fnCode);

                            byte[] b_cmd = Protocol.ModbusStrToByte(p.cmd);
                            byte[] b_rec = new byte[Var.RCL];
                            rc = IOAPI.doModbusCmd(io, p, (short)b_cmd.Length, b_cmd, ref recLen, b_rec, ref rt);
                            if (rc == Var.OK)
                            {
                                // b_rec[3] is the first data byte after slave address, function
                                // code and byte count. The whole byte is stored, and bit 0 holds
                                // the coil.
                                EnStatus = b_rec[3];

                                p.responseTime = rt;
                                p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                                rc = Var.OK;
                            }
                            else
                            {
                                p.responseTime = rt;
                                p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                            }
                        }
                        else
                        {
                            byte[] b_rec2 = new byte[1];
                            // modReadCoils fills a one-byte buffer, and that byte becomes EnStatus
                            // only on success.
                            rc = ModFun.modReadCoils(io, ref p, fnCode, cAdr, 1, 1, b_rec2);
                            if (rc == Var.OK)
                            {
                                EnStatus = b_rec2[0];
                                rc = Var.OK;
                            }
                        }

                    }
                    break;

                default:
                    rc = Var.ERR_IO_Port_Prefix;
                    break;
            }


            return rc;
        }

        /// <summary>
        /// Gets the ai 警報上下限 CH. hi or lo.
        ///     > CxxH--> Channel x嘄 high alarm limit
        ///     > CxxL--> Channel x嘄 low alarm limit
        /// </summary>
        /// <param name="io">The io.</param>
        /// <param name="p">The debug.</param>
        /// <param name="HiLo">The hi lo.</param>
        /// <param name="chIndex">Index of the ch.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="alarmMode">The alarm mode.</param>
        /// <param name="alarmDOCh">The alarm DOCH.</param>
        /// <returns></returns>
        public static short GetMultiAI_ChAlarmSetting_HiLo(CIO io, ref CmdDebug p,
                                            Int16 HiLo, Int16 chIndex, 
                                            ref Single limit, ref Int16 alarmMode, ref Int16 alarmDOCh)
        {
            // Reads one channel's low or high alarm: limit, mode and alarm DO channel. Mode 0 goes
            // with a disabled alarm, and 1 and 2 are the enabled modes, on both protocol paths.
            Int16 recLen = 0;
            Int16 rt = 0;
            Int16 rc = 0;

            p.cmdType = Var.RD;
            // HiLo indexes Var.HiLoStr, so it must be a valid index there. chIndex appears in
            // decimal in the name.
            p.cmdName = "CH" + chIndex.ToString() + Var.HiLoStr[HiLo] + "ALARM_CONFIG";

            switch (io.useProtocol)
            {
                case -1:
                case Var.DCON_Vxxx_ASCII:
                    {
                        string cmd = string.Empty;
                        string AnsC = string.Empty;

                        /*
                          #1AIACRL Var.ERR_Write_Protect
                          #1AIACH1 Var.ERR_Write_Protect
                          #1AIAA6
                              !1AIRL 3FAB ( 16384 * 10.0 / 65535 = 2.5V≒LOW)
                              !1AIRH 7FFF ( 32767 * 10.0 / 65535 = 5V≒HIGH)

                          #1AIAA0
                              !1AIRL 25.4
                              !1AIRH 100.0
                
                          #1AIACRLC0
                                !10.008BN8
                          #1AIACRHC1
                                !10.008OF0
                           */
                        /// 起始碼
                        if (io.module.moduleType == Var.AIU || io.module.moduleType == Var.AI)
                        {
                            // Here the channel is printed as one hex digit, so address 1, channel
                            // 10, high gives "@01RHCA".
                            if (HiLo == 0) //Low
                            {
                                cmd = string.Format("@{0:X2}RLC{1:X1}", io.netAddress, chIndex);
                            }
                            else // High
                            {
                                cmd = string.Format("@{0:X2}RHC{1:X1}", io.netAddress, chIndex);
                            }
                        }
                        p.cmd = cmd;

                        // Same cache pattern as the simple read. Modules in a slot or an offline
                        // io (not remote8K) rebuild a reply from the stored entry, and online io
                        // then overwrite it by sending.
                        if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                        {
                            int index = -1;
                            string OffCmd = string.Empty;
                            // Keys CHn_LOW_ALARM and CHn_HIGH_ALARM are also the ones
                            // DisableAI_Alarm and the refresh below write for a channel.
                            if (HiLo == 0) OffCmd = string.Format("CH{0}_LOW_ALARM", chIndex);
                            else OffCmd = string.Format("CH{0}_HIGH_ALARM", chIndex);

                            string storedCmd = OffLineIO.GetCmd(
                                        io.slotLocate,
                                        OffCmd, ref index);

                            // An empty stored text or a negative index gives
                            // Var.ERR_IO_SLOT_IO_ERR, which stands for an offline io.
                            if (storedCmd == string.Empty || index < 0)
                                rc = Var.ERR_IO_SLOT_IO_ERR;
                            else
                            {
                                // The two hex digits before the last character become the lead
                                // character; the "21F" tail written by this file yields '!'.
                                string startC =
                                    Convert.ToChar(Convert.ToByte(
                                    storedCmd.Substring(storedCmd.Length - 3, 2), 16)).ToString();

                                string limitAlarm = string.Empty;
                                // A stored DL or DH entry, as a disable writes, yields the fixed
                                // text "-010.000O0" or "+010.000O0". Below that parses as limit
                                // -10 or +10, mode 0 and DO channel 0.
                                if (storedCmd.Substring(2, 2) == "DL" || storedCmd.Substring(2, 2) == "DH")
                                {
                                    if (storedCmd.Substring(2, 2) == "DL")
                                        limitAlarm = "-010.000O0";
                                    else
                                        limitAlarm = "+010.000O0";
                                }
                                else if (storedCmd.Substring(2, 2) == "LO" || storedCmd.Substring(2, 2) == "HI")
                                {
                                    // In an entry such as "40LO+002.50C1MO121F", index 13 holds M
                                    // or L and index 15 the DO channel. M gives mode digit 1 and L
                                    // gives 2, producing e.g. "+002.501O1".
                                    if (storedCmd.Substring(13, 1) == "M")
                                        limitAlarm = storedCmd.Substring(4, 7) + "1O" + storedCmd.Substring(15, 1);
                                    else if (storedCmd.Substring(13, 1) == "L")
                                        limitAlarm = storedCmd.Substring(4, 7) + "2O" + storedCmd.Substring(15, 1);
                                }

                                //+002.500[1/2][0/1/2][0/1]

                                AnsC = string.Format("{0}{1:X2}{2}",
                                                               startC, io.netAddress, limitAlarm);
                                rc = Var.OK;
                            }
                        }

                        // An online io sends and replaces the cache result. An offline remote8K io
                        // fails with Var.ERR_IO_SLOT_IO_ERR.
                        if (io.isOffline == false)
                        {
                            rc = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref AnsC, ref rt);
                        }
                        else if (io.module.remote8K)
                            rc = Var.ERR_IO_SLOT_IO_ERR;

                        if (rc == Var.OK)
                        {
                            p.responseTime = rt;
                            p.rec = AnsC;
                            if (AnsC[0] == '!')
                            {
                                // Reply layout is '!', two address characters, a seven-character
                                // limit, the mode digit at 10, a separator at 11 and the DO
                                // channel digit at 12. "!01+002.501O1" gives 2.5, mode 1, DO
                                // channel 1.
                                limit = Convert.ToSingle(AnsC.Substring(3,7), Var.provider);
                                alarmMode = Convert.ToInt16(AnsC.Substring(10,1));
                                alarmDOCh = Convert.ToInt16(AnsC.Substring(12, 1));

                                // The refresh requires slotLocate >= 0 and not remote8K. isOffline
                                // alone does not trigger it.
                                if (io.slotLocate >= 0 && io.module.remote8K == false)
                                {
                                    int index = -1;

                                    string Offcmd = string.Empty;
                                    string storedCmd = string.Empty;
                                    string updateReply = string.Empty;

                                    if (HiLo == 0)
                                    {
                                        Offcmd = string.Format("CH{0}_LOW_ALARM", chIndex);

                                        // Mode 0 stores a disabled "40DLCn21F" entry. Mode 1
                                        // stores "MO" and mode 2 stores "LO" after the channel,
                                        // each followed by the DO channel, and the lookup above
                                        // decodes that letter back to the same mode.
                                        if (alarmMode == 0)  
                                            storedCmd = "40DLC"+ chIndex.ToString() +"21F";
                                        else if(alarmMode == 1)
                                            storedCmd = "40LO" + AnsC.Substring(3, 7) + "C" +chIndex.ToString()+"MO"+AnsC.Substring(12,1)+ "21F";
                                        else    //2
                                            storedCmd = "40LO" + AnsC.Substring(3, 7) + "C" + chIndex.ToString() + "LO" + AnsC.Substring(12, 1) + "21F";

                                        // UpdateCmd receives index still -1 from this block, and
                                        // its reply text is not used.
                                        updateReply = OffLineIO.UpdateCmd(
                                                    io, io.netAddress, io.slotLocate,
                                                    ref index, Offcmd, storedCmd);
                                    }
                                    else
                                    {
                                        Offcmd = string.Format("CH{0}_HIGH_ALARM", chIndex);
                                        
                                        // The high side mirrors the low side with DH and HI in
                                        // place of DL and LO.
                                        if (alarmMode == 0)
                                            storedCmd = "40DHC" + chIndex.ToString() + "21F";
                                        else if (alarmMode == 1)
                                            storedCmd = "40HI" + AnsC.Substring(3, 7) + "C" + chIndex.ToString() + "MO" + AnsC.Substring(12, 1) + "21F";
                                        else    //2
                                            storedCmd = "40HI" + AnsC.Substring(3, 7) + "C" + chIndex.ToString() + "LO" + AnsC.Substring(12, 1) + "21F";
                                        
                                        updateReply = OffLineIO.UpdateCmd(
                                                    io, io.netAddress, io.slotLocate,
                                                    ref index, Offcmd, storedCmd);
                                    }

                                }
                                rc = Var.OK;
                            }
                            else
                                rc = Var.ERR_Ans_prefix;
                        }
                        break;

                    }

                    
                    
                case Var.MODBUS_WIN:
                case Var.MODBUS_RTU:

                    // Up to four reads run in order: enable coil, mode coil, limit register, DO
                    // channel register. The first failure returns at once. Each step gives p a
                    // fresh CmdDebug, so the caller ends with only the last step's debug data.
                    Int16 alarmEnable = 0;
                    UInt16 cAdr = 0x000;
                    UInt16 fnCode = 0x01;  // 01H 讀取線圈狀態
                    p = new CmdDebug("");
                    p.cmdType = Var.RD;
                    p.cmdName = Var.CHStr(chIndex) + Var.HiLoStr[HiLo] + "ALARM_ENABLE_STATUS";
                    string addrStr = string.Empty;
                    // fnCode and cAdr go in as inputs to the lookup. On failure, function 01 and
                    // fixed coil bases are used: 0x0260/0x0240 for two listed module IDs and
                    // 0x0148/0x0140 for the rest.
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref cAdr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");

                        fnCode = 0x01;
                        if (io.module.ID == "Z2026" || io.module.ID == "ZT-2026")
                        {
                            if (HiLo == 0)  //Low
                                cAdr = 0x0260;
                            else
                                cAdr = 0x0240;
                        }
                        else
                        {
                            if (HiLo == 0)  //Low
                                cAdr = 0x0148;
                            else
                                cAdr = 0x0140;
                        }

                        // For this step the channel is added to the low address byte, so base
                        // 0x0148 with channel 3 gives "01 4B".
                        p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 01",
                                            io.netAddress, fnCode, cAdr / 0x100, (cAdr % 0x100) + chIndex);
                        byte[] b_cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] b_rec = new byte[Var.RCL];
                        rc = IOAPI.doModbusCmd(io, p, (short)b_cmd.Length, b_cmd, ref recLen, b_rec, ref rt);
                        if (rc == Var.OK)
                        {
                            // b_rec[3] is the coil data byte, and any nonzero value counts as
                            // enabled below.
                            alarmEnable = b_rec[3];
                            p.responseTime = rt;
                            p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                            rc = Var.OK;
                        }
                        else
                        {
                            p.responseTime = rt;
                            p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                        }
                    }
                    else
                    {
                        byte[] b_rec = new byte[1];
                        rc = ModFun.modReadCoils(io, ref p, fnCode, cAdr, 1, 1, b_rec);
                        if (rc == Var.OK)
                        {
                            alarmEnable = b_rec[0];
                            rc = Var.OK;
                        }
                    }

                    if (rc != Var.OK)
                        return rc;

                    // A disabled alarm gets mode 0 and the mode read is skipped. Limit and DO
                    // channel are still read.
                    if (alarmEnable == 0)
                    {
                        alarmMode = 0;
                    }
                    else
                    {
                        p = new CmdDebug("");
                        p.cmdType = Var.RD;
                        p.cmdName = Var.CHStr(chIndex) + Var.HiLoStr[HiLo] + "ALARM_MODE";
                        // This step looks up its address with ModTable.GetModbus instead of
                        // ModbusTool.GetModbusCmd.
                        if (!ModTable.GetModbus(io, p, ref fnCode, ref cAdr, ref addrStr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");

                            fnCode = 0x01;
                            // These fallback addresses already include chIndex, so the frame below
                            // uses the address bytes as they are.
                            if (io.module.ID == "Z2026" || io.module.ID == "ZT-2026")
                            {
                                if (HiLo == 0)  //Low
                                    cAdr = (UInt16)(0x02A0 + chIndex);  //0x02A0 => CH0 low mode
                                else
                                    cAdr = (UInt16)(0x0280 + chIndex);  //0x0280 => CH0 high mode
                            }
                            else
                            {
                                if (HiLo == 0)  //Low
                                    cAdr = (UInt16)(0x0158 + chIndex);  //0x0158 => CH0 low mode
                                else
                                    cAdr = (UInt16)(0x0150 + chIndex);  //0x0150 => CH0 high mode
                            }

                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 01",
                                                io.netAddress, fnCode, cAdr / 0x100, (cAdr % 0x100));
                            byte[] b_cmd = Protocol.ModbusStrToByte(p.cmd);
                            byte[] b_rec = new byte[Var.RCL];
                            rc = IOAPI.doModbusCmd(io, p, (short)b_cmd.Length, b_cmd, ref recLen, b_rec, ref rt);
                            if (rc == Var.OK)
                            {
                                // Coil value 0 or 1 is shifted to mode 1 or 2, matching the ASCII
                                // mode digits.
                                alarmMode = (Int16)(b_rec[3] + 1);
                                p.responseTime = rt;
                                p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                                rc = Var.OK;
                            }
                            else
                            {
                                p.responseTime = rt;
                                p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                            }
                        }
                        else
                        {
                            byte[] b_rec = new byte[1];
                            rc = ModFun.modReadCoils(io, ref p, fnCode, cAdr, 1, 1, b_rec);
                            if (rc == Var.OK)
                            {
                                alarmMode = (Int16)(b_rec[0] + 1);
                                rc = Var.OK;
                            }
                        }
                    }

                    if (rc != Var.OK)
                        return rc;

                    // Limit step: a fresh CmdDebug with an ALARM_LIMIT name.
                    p = new CmdDebug("");
                    p.cmdType = Var.RD;
                    p.cmdName = Var.CHStr(chIndex) + Var.HiLoStr[HiLo] + "ALARM_LIMIT";
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref cAdr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");

                        // Fallback uses function 03. The two listed module IDs read 0x0260/0x0240
                        // plus channel, and others read 0x00E8/0x00E0 plus channel, so channel 2
                        // high on other modules reads 0x00E2.
                        fnCode = 0x03;
                        if (io.module.ID == "Z2026" || io.module.ID == "ZT-2026")
                        {
                            if (HiLo == 0)  //Low
                                cAdr = (UInt16)(0x0260 + chIndex); //0x0260 => CH0 low alarm
                            else
                                cAdr = (UInt16)(0x0240 + chIndex); //0x0240 => CH0 high alarm
                        }
                        else
                        {
                            if (HiLo == 0)  //Low
                                cAdr = (UInt16)(0x00E8 + chIndex); //0x00E8 => CH0 low alarm
                            else
                                cAdr = (UInt16)(0x00E0 + chIndex); //0x00E0 => CH0 high alarm
                        }

                        p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 01",
                                            io.netAddress, fnCode, cAdr / 0x100, cAdr % 0x100);
                        byte[] b_cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] b_rec = new byte[Var.RCL];
                        rc = IOAPI.doModbusCmd(io, p, (short)b_cmd.Length, b_cmd, ref recLen, b_rec, ref rt);
                        if (rc == Var.OK)
                        {
                            // High byte at index 3 and low byte at index 4 are combined and read
                            // as signed, so 0xFF and 0x9C give -100. The Modbus limit is a whole
                            // number.
                            limit = (Int16)(b_rec[3] * 0x100 + b_rec[4]);
                            p.responseTime = rt;
                            p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                            rc = Var.OK;
                        }
                        else
                        {
                            p.responseTime = rt;
                            p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                        }
                    }
                    else
                    {
                        UInt16 limit_U = 0;
                        // With a table entry the register comes back unsigned and is reinterpreted
                        // as Int16 the same way.
                        rc = ModFun.modReadInt(io, ref p, fnCode, cAdr, ref limit_U);
                        if (rc == Var.OK)
                        {
                            limit = (Int16)limit_U;
                        }
                    }
                    
                    if (rc != Var.OK)
                        return rc;
                    
                    // DO channel step: a fresh CmdDebug with an ALARM_DOCH name.
                    p = new CmdDebug("");
                    p.cmdType = Var.RD;
                    p.cmdName = Var.CHStr(chIndex) + Var.HiLoStr[HiLo] + "ALARM_DOCH";

                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref cAdr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");

                        // This fallback ignores the module ID and reads 0x0148 (low) or 0x0140
                        // (high) plus channel with function 03.
                        fnCode = 0x03;
                        if (HiLo == 0)  //Low
                            cAdr = (UInt16)(0x0148 + chIndex); 
                        else
                            cAdr = (UInt16)(0x0140 + chIndex); 

                        p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 01",
                                            io.netAddress, fnCode, cAdr / 0x100, cAdr % 0x100);
                        byte[] b_cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] b_rec = new byte[Var.RCL];
                        rc = IOAPI.doModbusCmd(io, p, (short)b_cmd.Length, b_cmd, ref recLen, b_rec, ref rt);
                        if (rc == Var.OK)
                        {
                            // Only the low data byte b_rec[4] is kept as the DO channel.
                            alarmDOCh = b_rec[4];
                            p.responseTime = rt;
                            p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                            rc = Var.OK;
                        }
                        else
                        {
                            p.responseTime = rt;
                            p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                        }
                    }
                    else
                    {
                        UInt16 limit_U = 0;
                        rc = ModFun.modReadInt(io, ref p, fnCode, cAdr, ref limit_U);
                        if (rc == Var.OK)
                        {
                            alarmDOCh = (Int16)limit_U;
                        }
                    }
                    
                    // Protocol codes other than -1, Var.DCON_Vxxx_ASCII and the two Modbus codes
                    // have no case, so rc returns as 0 with nothing read.
                    break;
            }

            return rc;

        }

        /// <summary>
        /// 禁能警報功能 (All Channels)
        /// 
        /// chIndex：
        /// -1      all channels
        /// >=0x00  Channel 0 to 3 (specific channel)
        /// 
        /// hilo： -1  all alarm function
        ///         0 --> low alarm limit
        ///         1 --> high alarm limit
        /// </summary>
        /// <param name="io">The io.</param>
        /// <param name="p"></param>
        /// <param name="hilo">The hilo.</param>
        /// <param name="chIndex">Index of the channel.</param>
        /// <returns></returns>
        public static Int16 DisableAI_Alarm(CIO io, ref CmdDebug p,
                                    Int16 hilo, Int16 chIndex)
        {
            // Switches alarms off for all channels or one channel, low or high. hilo -1 only
            // affects the name here; with a specific channel, any hilo other than 0 selects the
            // high alarm.
            Int16 recLen = 0;
            Int16 rt = 0;
            Int16 rc = 0;
            p.cmdType = Var.RW;   //是寫入but不是讀取

            // hilo -1 with chIndex -1 gives "DISABLE_AI_ALARM". Otherwise Var.CHStr(chIndex) and
            // Var.HiLoStr[hilo] are prefixed, so hilo must be -1 or a valid index.
            if (hilo == -1)
            {
                if (chIndex == -1)
                    p.cmdName = "DISABLE_AI_ALARM";
                else
                    p.cmdName = Var.CHStr(chIndex) + "DISABLE_AI_ALARM";
            }
            else
            {
                if (chIndex == -1)
                    p.cmdName = Var.HiLoStr[hilo] + "DISABLE_AI_ALARM";
                else
                    p.cmdName = Var.CHStr(chIndex) + Var.HiLoStr[hilo] + "DISABLE_AI_ALARM";
            }

            // Protocol -1 is treated as ASCII, the two Modbus codes share a path, and any other
            // code gives Var.ERR_IO_Port_Prefix.
            switch (io.useProtocol)
            {
                case -1:
                case Var.DCON_Vxxx_ASCII:

                    #region DCON
                    {
                        // Only AI and AIU modules are handled. Other types skip everything and
                        // return rc 0.
                        if (io.module.moduleType == Var.AIU || io.module.moduleType == Var.AI)
                        {
                            string cmd = string.Empty;
                            string AnsC = string.Empty;

                            if (io.module.moduleType == Var.AIU || io.module.moduleType == Var.AI)
                            {
                                // chIndex -1 sends "@AADA" whatever hilo is. At address 1, channel
                                // 2 low gives "@01DLC2" and high gives "@01DHC2", with the channel
                                // as one hex digit.
                                if (chIndex == -1)
                                {
                                    cmd = string.Format("@{0:X2}DA", io.netAddress);
                                }
                                else
                                {
                                    if (hilo == 0)
                                    {
                                        cmd = string.Format("@{0:X2}DLC{1:X1}", io.netAddress, chIndex);
                                    }
                                    else
                                    {
                                        cmd = string.Format("@{0:X2}DHC{1:X1}", io.netAddress, chIndex);
                                    }
                                }
                            }
                            p.cmd = cmd;

                            // Cache write before any send, for modules in a slot or an offline io,
                            // excluding remote8K.
                            if ((io.slotLocate >= 0 || io.isOffline) && io.module.remote8K == false)
                            {
                                int index = -1;
                                string OffCmd = string.Empty;

                                // Dropping '@' and the address leaves e.g. "DLC2". The '@' travels
                                // separately as "40", which is why GetMultiAI_ChAlarmSetting_HiLo
                                // checks characters 2 and 3 of a stored entry for DL or DH.
                                string cmdParam = cmd.Substring(3);

                                // All-channel disables are stored under SET_ALARM_STATUS.
                                // Per-channel ones use the CHn_LOW/HIGH_ALARM key that the channel
                                // read decodes as mode 0.
                                if (chIndex == -1)
                                    AnsC = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                                                string.Format("{0:X2}", Convert.ToByte(cmd[0])),
                                                "SET_ALARM_STATUS", cmdParam);
                                else
                                {
                                    if (hilo == 0)
                                    {
                                        OffCmd = string.Format("CH{0}_LOW_ALARM", chIndex);
                                    }
                                    else
                                    {
                                        OffCmd = string.Format("CH{0}_HIGH_ALARM", chIndex);
                                    }

                                    AnsC = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index,
                                                string.Format("{0:X2}", Convert.ToByte(cmd[0])),
                                                OffCmd, cmdParam);
                                }

                                // A negative index means nothing was stored and gives
                                // Var.ERR_IO_SLOT_IO_ERR, the final result for an offline io.
                                if (index < 0)
                                    rc = Var.ERR_IO_SLOT_IO_ERR;
                                else
                                    rc = Var.OK;
                            }
                            

                            // An online io always sends, replacing the cache rc and reply.
                            if (io.isOffline == false)
                            {
                                rc = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref AnsC, ref rt);
                            }
                            else if (io.module.remote8K)
                                rc = Var.ERR_IO_SLOT_IO_ERR;
                            
                            if (rc == Var.OK)
                            {
                                p.responseTime = rt;
                                p.rec = AnsC;
                                // The disable succeeds only if the reply starts with '!'.
                                if (AnsC[0] != '!')
                                    rc = Var.ERR_Ans_prefix;
                            }
                        }
                    }
                        #endregion
                        break;

                case Var.MODBUS_WIN:
                case Var.MODBUS_RTU:

                    #region Modbus
                    {

                        UInt16 cAdr = 0x000;
                        // Disabling writes one coil off (00 00) with function 05 unless the table
                        // supplies another.
                        UInt16 fnCode = 0x05;   // 05H 強置單線圈值

                        if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref cAdr))
                        {
                            Document.TLog(io.module.ID, p.cmdName + " not supported");
                            // For two module families there is one coil per channel (0x148/0x140
                            // or 0x0260/0x0240 plus channel), and chIndex -1 returns
                            // Var.ERR_IO_Port_Prefix before sending. All other modules use coil
                            // 0x105 for every channel and hilo.
                            if (io.module.ID == "7005")
                            {
                                if (chIndex == -1)     //a coil per channel, none for all
                                    return Var.ERR_IO_Port_Prefix;
                                if (hilo == 0)
                                    cAdr = (UInt16)(0x148 + chIndex);  //0x148 => CH0 low mode
                                else    //1
                                    cAdr = (UInt16)(0x140 + chIndex);  //0x140 => CH0 high mode
                            }
                            else if (io.module.ID == "Z2026" || io.module.ID == "ZT-2026")
                            {
                                if (chIndex == -1)     //a coil per channel, none for all
                                    return Var.ERR_IO_Port_Prefix;
                                if (hilo == 0)  //Low
                                    cAdr = (UInt16)(0x0260 + chIndex);  //0x0260 => CH0 low mode
                                else
                                    cAdr = (UInt16)(0x0240 + chIndex);  //0x0240 => CH0 high mode
                            }
                            else
                            {
                                cAdr = 0x105;   //0x105 DI/DO alarm
                            }
                            // At address 1, channel 2 low on the per-channel family gives coil
                            // 0x14A, so the frame is "01 05 01 4A 00 00".
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 00",
                                                io.netAddress, fnCode, cAdr / 0x100, cAdr % 0x100);

                            byte[] b_cmd = Protocol.ModbusStrToByte(p.cmd);
                            byte[] b_rec = new byte[Var.RCL];
                            // Response time and reply text are recorded on success and on failure.
                            rc = IOAPI.doModbusCmd(io, p, (short)b_cmd.Length, b_cmd, ref recLen, b_rec, ref rt);
                            if (rc == Var.OK)
                            {
                                p.responseTime = rt;
                                p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                                rc = Var.OK;
                            }
                            else
                            {
                                p.responseTime = rt;
                                p.rec = Protocol.ModbusByteToStr(b_rec, recLen);
                            }
                        }
                        else
                        {
                            // With a table entry the coil it names is written false.
                            rc = ModFun.modWriteSingleCoil(io, ref p, cAdr, false);
                            if (rc == Var.OK)
                            {
                                rc = Var.OK;
                            }
                        }
                    }
                    #endregion
                    break;

                default:
                    // Unsupported protocol codes return Var.ERR_IO_Port_Prefix with nothing sent.
                    rc = Var.ERR_IO_Port_Prefix;
                    break;
            }

            return rc;
        }
    }
}
