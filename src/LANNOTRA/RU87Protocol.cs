/*
 * Builds short ASCII command strings for a remote I/O unit and the modules in its slots, sends
 * each one through IOAPI.doDCONCmd, and decodes the reply. Every method follows the same path: it
 * checks io.useProtocol, formats a command from io.netAddress plus any slot index or value, stores
 * it in the CmdDebug passed by ref, sends it, and treats a reply whose first character is '!' as
 * success. Hex fields are then read at fixed character positions in the reply. No state is kept
 * between calls. Some getters decode a reply in the same layout that a matching setter builds,
 * such as SetHotSwapSlotCmd and GetHotSwapSlotCMD.
 */
using System;
using System.IO.Ports;
namespace LANNOTRA
{
    /// <summary>
    /// Has no fields, so a call works only on the io and p handed to it, and nothing carries over
    /// from one call to the next.
    /// </summary>
    public static class RU87Protocol
    {
        /// <summary>
        /// Reads one configuration string, chosen by type, and returns the reply text in configStr.
        /// Unlike the other methods it does not check io.useProtocol or io.module.moduleType first.
        /// It also leaves p.rec and p.responseTime untouched, and it compares the send result with
        /// a literal 0 rather than NO_ERROR.
        /// </summary>
        public static short GetETConfig(CIO io, ref CmdDebug p, Int16 type, ref string configStr)
        {
            short returnCode = -1;
            Int16 recLen = 0;
            Int16 responseTime = 0;
            string cmd = string.Empty;
            string recStr = string.Empty;

            p.cmdType = 10;
            // Type 0, 1 and 2 pick the suffix XTI, XTM or XTG. With io.netAddress 0x1F and type 1
            // the command is "$1FXTM".
            switch (type)
            {
                case 0:
                    cmd = string.Format("${0:X2}XTI", io.netAddress);
                    break;
                case 1:
                    cmd = string.Format("${0:X2}XTM", io.netAddress);
                    break;
                case 2:
                    cmd = string.Format("${0:X2}XTG", io.netAddress);
                    break;
            }

            p.cmd = cmd;
            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);

            if (returnCode == 0)
            {
                // configStr is assigned only on a '!' reply, so on any failure the caller's string
                // keeps its old value.
                if (recStr[0] == '!')
                {
                    // Substring(3) drops the '!' and the two characters after it. A reply "!01ABC"
                    // yields configStr "ABC".
                    configStr = recStr.Substring(3);
                    returnCode = 0;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }

            return returnCode;
        }
        /// <summary>
        /// 取得IO模組插槽上目前插入的模組EEP ID
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p">debug回傳用的參數</param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="tempID">模組EEP ID, 19個字元長度的字串, 若回傳值為nULL, 表示自來沒有插入模組或連續插入非法模組被停用</param>
        /// <returns></returns>
        public static short GetHotSwapSlotID(CIO io, ref CmdDebug p, Int16 slotIndex, ref string tempID)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = -1;
            // Any protocol whose numeric value is 1 or more is rejected before anything is sent.
            // The same gate appears in every getter below except GetETConfig.
            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }
            string cmd = string.Empty;
            string recStr = string.Empty;
            if (io.module.moduleType == -1)
            {
                // X1 gives at least one hex digit. With netAddress 2 and slotIndex 5 the command
                // is "~02HN5". Slot 10 becomes "A", and slot 16 becomes "10", two digits.
                cmd = string.Format("~{0:X2}HN{1:X1}", io.netAddress, slotIndex);
            }
            p.cmd = cmd;
            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                // The response time and raw reply go into p only when the send succeeds, whatever
                // the first character of the reply turns out to be.
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    // Everything after the third character becomes tempID. The 19-character length
                    // in the summary is not checked here, so a shorter or longer reply passes
                    // through unchanged.
                    tempID = recStr.Substring(3);
                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }
        /// <summary>
        /// 更新IO模組插槽EEPROM上對應模組的ID
        /// 模組ID為19字元的ASCII格式文字
        /// 當KeepCurrent High時, 表示IO模組內插槽插入非法模組而被停用, 若將目前插入的模組ID寫入, 插槽會成為正常使用狀態
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="tempid">將插入模組的ID, 19字元</param>
        /// <returns></returns>
        public static short WriteSlotEEPID(CIO io, ref CmdDebug p, Int16 slotIndex, String tempid)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            // USE_DCON and CURRENT send the command, and USE_RTU and RTU are refused. Any other
            // enum value skips both branches and reaches the final return with returnCode still 0.
            // The setters below use the same switch.
            switch (io.useProtocol)
            {
                case UseProtocol.USE_DCON:
                case UseProtocol.CURRENT:
                    if (io.module.moduleType == -1)
                    {
                        string cmd = string.Empty;
                        string recStr = string.Empty;
                        if (io.module.moduleType == -1)
                        {
                            // tempid is appended verbatim, with no length or character check. With
                            // netAddress 1, slot 3 and tempid "X" the command is "~01HO3X".
                            cmd = string.Format("~{0:X2}HO{1:X1}{2}", io.netAddress, slotIndex, tempid);
                        }
                        p.cmd = cmd;
                        returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
                        if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = recStr;
                            // Only the leading '!' is checked. A write gives back no payload, so
                            // nothing else is read from the reply.
                            if (recStr[0] != '!')
                            {
                                returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                            }
                        }
                        return returnCode;
                    }
                    // If moduleType is not -1, the case breaks out of the switch and the method
                    // returns the initial 0 without sending anything.
                    break;
                case UseProtocol.USE_RTU:
                case UseProtocol.RTU:
                    {
                        return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
                    }
            }
            return returnCode;
        }

        /// <summary>
        /// Works like GetHotSwapSlotID but sends HM instead of HN and stamps p.cmdType 10. It also
        /// returns the reply text after its first three characters in tempID.
        /// </summary>
        public static short GetSlotEEPID(CIO io, ref CmdDebug p, Int16 slotIndex, ref string tempID)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = 10;

            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }

            string cmd = string.Empty;
            string recStr = string.Empty;

            if (io.module.moduleType == -1)
            {
                // netAddress 2 and slotIndex 5 give "~02HM5".
                cmd = string.Format("~{0:X2}HM{1:X1}", io.netAddress, slotIndex);
            }
            p.cmd = cmd;
            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);

            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    tempID = recStr.Substring(3);
                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }
        /// <summary>
        /// 將韌體版本號寫入EEP上插槽的模組
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="verLng">韌體版本號, 由系統內部將數值轉成HEX格式</param>
        /// <returns></returns>
        public static short SetEEPSlotFirm(CIO io, ref CmdDebug p, Int16 slotIndex, UInt32 verLng)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = 11;
            switch (io.useProtocol)
            {
                case UseProtocol.USE_DCON:
                case UseProtocol.CURRENT:
                    if (io.module.moduleType == -1)
                    {
                        string cmd = string.Empty;
                        string recStr = string.Empty;
                        if (io.module.moduleType == -1)
                        {
                            // X4 pads verLng to at least four hex digits. verLng 4611 (0x1203),
                            // netAddress 1 and slot 2 give "~01CF21203". A value above 0xFFFF adds
                            // more digits, so the command grows longer.
                            cmd = string.Format("~{0:X2}CF{1:X1}{2:X4}", io.netAddress, slotIndex, verLng);
                        }
                        p.cmd = cmd;
                        returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
                        if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = recStr;
                            if (recStr[0] != '!')
                            {
                                returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                            }
                        }
                        return returnCode;
                    }
                    break;
                case UseProtocol.USE_RTU:
                case UseProtocol.RTU:
                    {
                        return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
                    }
            }
            return returnCode;
        }
        /// <summary>
        /// 取得插槽上韌體的版本號
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="verLng">回傳之韌體版本號, 長度是4碼</param>
        /// <returns></returns>
        public static short GetEEPSlotFirm(CIO io, ref CmdDebug p, Int16 slotIndex, ref UInt32 verLng)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            UInt16 byteLng = 0;
            UInt32 verHighB = 0u;
            UInt32 verLowB = 0u;

            p.cmdType = -1;

            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }

            string cmd = string.Empty;
            string recStr = string.Empty;
            if (io.module.moduleType == -1)
            {
                // This is the same CF code that SetEEPSlotFirm sends, but with no version digits
                // after the slot. The version digits are the only thing that tells the read apart
                // from the write.
                cmd = string.Format("~{0:X2}CF{1:X1}", io.netAddress, slotIndex);
            }
            p.cmd = cmd;
            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    // The reply length picks how many hex digits the low part has. A 7-character
                    // reply carries one low digit, and any other length is read as two.
                    byteLng = (UInt16)recStr.Length;
                    if (byteLng == 7)
                    {
                        //short version no.
                        verHighB = Convert.ToUInt32(recStr.Substring(3, 2), 16);
                        // Character 5 is skipped. For a 7-character reply with "12" at positions
                        // 3–4 and "3" at position 6, verHighB is 0x12 = 18 and verLowB is 3.
                        verLowB = Convert.ToUInt32(recStr.Substring(6, 1), 16);
                    }
                    else
                    {
                        verHighB = Convert.ToUInt32(recStr.Substring(3, 2), 16);
                        // For an 8-character reply with "12" at positions 3–4 and "34" at
                        // positions 6–7, verHighB is 18 and verLowB is 0x34 = 52. A reply shorter
                        // than 8 characters that is not exactly 7 would make this Substring throw.
                        verLowB = Convert.ToUInt32(recStr.Substring(6, 2), 16); 
                    }
                    // Shifts the high part left one byte: 18 * 256 + 52 = 4660 = 0x1234. This is
                    // the same 0xHHLL layout that SetEEPSlotFirm writes with X4.
                    verLng = verHighB * 256 + verLowB;
                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }
        /// <summary>
        /// 傳送 Modbus Command 給插在IO模組槽上的I-87KW系列模組
        /// 模組的類型必須為Generic
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="addressIndex">模組的address編號, 值為0及1</param>
        /// <param name="cmdStatus">模組最近接收到命令的執行狀態, 0表示指令執行成功, 1-命令長度錯誤, 2-表示收到之後部分錯誤, 3-沒有新命令可以執行</param>
        /// <param name="cmdStr">回傳收到之Modbus cmd字串</param>
        /// <param name="schk">回傳收到之Modbus cmd CRC 校驗值</param>
        /// <param name="slen">回傳收到之Modbus cmd字串長度</param>
        /// <returns></returns>
        public static short GetHotSwapSlotCMD(CIO io, ref CmdDebug p, Int16 slotIndex, Int16 addressIndex, ref Int16 cmdStatus, ref string cmdStr, ref byte schk, ref Int16 slen)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            int pos = 0;
            p.cmdType = 10;
            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }
            string cmd = string.Empty;
            string recStr = string.Empty;

            if (io.module.moduleType == -1)
            {
                // addressIndex is sent as two hex digits. netAddress 2, slot 3 and address 1 give
                // "~02HG301".
                cmd = string.Format("~{0:X2}HG{1:X1}{2:X2}", io.netAddress, slotIndex, addressIndex);
            }
            p.cmd = cmd;

            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);

            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    // Characters 3–4 hold the declared payload length, in hex.
                    slen = Convert.ToInt16(recStr.Substring(3, 2), 16);
                    pos = recStr.Length;
                    // pos is the reply length. The layout read here is: characters 5 to pos-5 are
                    // payload, pos-4 and pos-3 are the checksum, pos-1 is the status, and pos-2 is
                    // not read. For a 20-character reply the payload is characters 5–15, the
                    // checksum is 16–17, and the status is character 19.
                    schk = (byte)(Convert.ToInt16(recStr.Substring(pos - 4, 2), 16) & 0xFF);
                    // The length pos-9 spans characters 5 through pos-5 inclusive. For a
                    // 20-character reply that is 11 characters.
                    byte[] cmdBytes = IOAPI.Str2AscArr(recStr.Substring(5, pos - 9));
                    byte sum = 0;
                    for (int i = 0; i < cmdBytes.Length; i++)
                    {
                        // The byte cast wraps the running sum modulo 256. For example, 0xF0 + 0x20
                        // gives 0x10.
                        sum = (byte)(sum + cmdBytes[i]);
                    }
                    sum = (byte)(sum & 0xFF);

                    if (sum != schk)
                    {
                        // The checksum is compared before the length. A reply that fails both
                        // checks therefore reports COMMU_SLOT_CRC_ERROR, and slen, schk and
                        // cmdStatus have already been written, or left as they were, by this
                        // point.
                        return (short)COMMU_ERROR_CODE.COMMU_SLOT_CRC_ERROR;
                    }
                    // slen must equal the number of bytes Str2AscArr returned for the payload
                    // span, or the reply counts as a transmission error.
                    if (slen != cmdBytes.Length)
                    {
                        return (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                    }

                    // Rebuilds the command text in the form SetHotSwapSlotCmd expects. It writes
                    // the first byte as two hex digits, then slen-3 reply characters starting at
                    // position 6, then the second-to-last byte as two hex digits, then the last
                    // byte as a character.
                    cmdStr = string.Format("{0:X2}", cmdBytes[0]) + recStr.Substring(6, slen - 3) +
                                                                           string.Format("{0:X2}", cmdBytes[cmdBytes.Length - 2]) +
                                                                           Convert.ToChar(cmdBytes[cmdBytes.Length - 1]);

                    // The last character of the reply is a single hex status digit. Per the
                    // parameter docs, 0 means success, 1 a length error, 2 a later part in error,
                    // and 3 no new command.
                    cmdStatus = Convert.ToInt16(recStr.Substring(pos - 1, 1), 16); //取得Ntype status

                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }
        /// <summary>
        /// 傳送Modbus Command command給插在IO模組插槽的I-87KW系列模組
        /// 模組的類型必須為Generic
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="reSend">指定free_cmd是否可以重新傳送一次command(1-可以, 0-不可以)</param>
        /// <param name="cmdStr">需要傳出的Modbus命令字串</param>
        /// <returns></returns>
        public static short SetHotSwapSlotCmd(CIO io, ref CmdDebug p, Int16 slotIndex, Int16 reSend, string cmdStr)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            byte[] cmdBytes;
            int strLng = 0;
            int schkLow = 0;
            int schkHigh = 0;
            int sum = 0;
            int schkTotal = 0;
            string tmpCmd = string.Empty;
            string transStr = string.Empty;
            p.cmdType = 11;
            switch (io.useProtocol)
            {
                case UseProtocol.USE_DCON:
                case UseProtocol.CURRENT:
                    // Every input is derived from cmdStr itself. The caller passes a string whose
                    // first two characters and the two before the last character are hex byte
                    // values; everything else is used as it stands.
                    if (io.module.moduleType == -1)
                    {
                        string cmd = string.Empty;
                        string recStr = string.Empty;
                        if (io.module.moduleType == -1)
                        {
                            strLng = cmdStr.Length;
                            // The leading hex pair is parsed as a number, 0–255, and added to the
                            // checksum as a value, not as two characters.
                            schkHigh = Convert.ToInt16(cmdStr.Substring(0, 2), 16);
                            // The hex pair just before the final character is taken in the same
                            // way. For "01ABC03X" (length 8), schkHigh is 1 and schkLow is 3.
                            schkLow = Convert.ToInt16(cmdStr.Substring(strLng - 3, 2), 16);
                            // Takes the characters between the two hex pairs plus the final
                            // character. For "01ABC03X" this is "ABC" + "X" = "ABCX". Only these
                            // characters go through Str2AscArr.
                            tmpCmd = cmdStr.Substring(2, strLng - 5) + cmdStr.Substring(strLng - 1, 1);
                            cmdBytes = IOAPI.Str2AscArr(tmpCmd);
                            for (int i = 0; i < cmdBytes.Length; i++)
                            {
                                sum = sum + cmdBytes[i];
                            }
                            // The total can exceed 255. Only its low byte is sent, through the
                            // 0xFF mask in the next step.
                            schkTotal = schkHigh + sum + schkLow;

                            // Prefixes the length minus 2 and appends the masked checksum, each as
                            // at least two hex digits. For "01ABC03X" with schkTotal 0x1F4 this
                            // gives "06" + "01ABC03X" + "F4".
                            transStr = string.Format("{0:X2}{1}{2:X2}", strLng - 2, cmdStr, (0xFF & schkTotal));

                            // A positive reSend selects HR. Zero or a negative value selects HC.
                            if (reSend > 0)
                                cmd = string.Format("~{0:X2}HR{1:X1}{2}", io.netAddress, slotIndex, transStr);
                            else
                                cmd = string.Format("~{0:X2}HC{1:X1}{2}", io.netAddress, slotIndex, transStr);
                        }
                        p.cmd = cmd;
                        returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
                        if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = recStr;
                            if (recStr[0] != '!')
                            {
                                returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                            }
                        }
                        return returnCode;
                    }
                    break;
                case UseProtocol.USE_RTU:
                case UseProtocol.RTU:
                    {
                        return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
                    }
            }
            return returnCode;
        }

        /// <summary>
        /// 以Modbus方式取得模組的插入Status
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="status">取得Modbus的插入Status</param>
        /// <returns></returns>
        public static short GetHotSwapSlotStatus(CIO io, ref CmdDebug p, Int16 slotIndex, ref Int16 status)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = -1;
            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }
            string cmd = string.Empty;
            string recStr = string.Empty;
            if (io.module.moduleType == -1)
            {
                // netAddress 2 and slot 4 give "~02HZ4".
                cmd = string.Format("~{0:X2}HZ{1:X1}", io.netAddress, slotIndex);
            }
            p.cmd = cmd;

            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    // The two hex digits become a value from 0 to 255. The inline note gives 0 as
                    // inserted and 1 as not inserted.
                    status = Convert.ToInt16(recStr.Substring(3, 2), 16); //模組插入狀態 0-插入, 1-未插入
                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }

        /// <summary>
        /// 取得IO模組的Reset次數
        /// IO模組每重新開機一次, Reset會多加1
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="resetTime">IO模組的Reset次數</param>
        /// <returns></returns>
        public static short GetHotSwapIOResetTime(CIO io, ref CmdDebug p, ref Int16 resetTime)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = 10;
            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }
            string cmd = string.Empty;
            string recStr = string.Empty;
            if (io.module.moduleType == -1)
            {
                // This command has no slot field, only the address, so it reads a single counter
                // for the whole I/O unit.
                cmd = string.Format("~{0:X2}RC", io.netAddress);
            }
            p.cmd = cmd;

            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    // Only two hex digits are read, so the count reported here ranges from 0 to
                    // 255.
                    resetTime = Convert.ToInt16(recStr.Substring(3, 2), 16);
                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }
        /// <summary>
        /// 取得插入插槽上模組的軟體版本號
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="verLng">插入插槽上模組的軟體版本號</param>
        /// <returns></returns>
        public static short GetHotSwapSlotFirm(CIO io, ref CmdDebug p, Int16 slotIndex, ref UInt32 verLng)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            UInt16 byteLng = 0;
            UInt32 verHighB = 0;
            UInt32 verLowB = 0;

            p.cmdType = -1;

            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }

            string cmd = string.Empty;
            string recStr = string.Empty;
            if (io.module.moduleType == -1)
            {
                // Sends HF instead of CF. The reply is decoded exactly as in GetEEPSlotFirm: a
                // 7-character reply has a one-digit low part, and any other length has a two-digit
                // low part.
                cmd = string.Format("~{0:X2}HF{1:X1}", io.netAddress, slotIndex);
            }
            p.cmd = cmd;
            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    byteLng = (UInt16)recStr.Length;
                    if (byteLng == 7)
                    {
                        //short version no.
                        verHighB = Convert.ToUInt32(recStr.Substring(3, 2), 16);
                        verLowB = Convert.ToUInt32(recStr.Substring(6, 1), 16);
                    }
                    else
                    {
                        verHighB = Convert.ToUInt32(recStr.Substring(3, 2), 16);
                        verLowB = Convert.ToUInt32(recStr.Substring(6, 2), 16);
                    }
                    // Combines the two parts into one number. High 0x02 and low 0x0A give 2 * 256
                    // + 10 = 522.
                    verLng = verHighB * 256 + verLowB;
                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }
        /// <summary>
        /// 設定IO模組Reset次數開始計時
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="resetTime">欲設定重置計時, 必須是1-50(s)之間的值, 但設定之後仍須重新開機IO模組方會生效</param>
        /// <returns></returns>
        public static short SetHotSwapIOResetTime(CIO io, ref CmdDebug p, Int16 resetTime)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = 11;
            switch (io.useProtocol)
            {
                case UseProtocol.USE_DCON:
                case UseProtocol.CURRENT:
                    if (io.module.moduleType == -1)
                    {
                        string cmd = string.Empty;
                        string recStr = string.Empty;
                        if (io.module.moduleType == -1)
                        {
                            // Uses the same RC code as GetHotSwapIOResetTime, with the value
                            // appended as at least two hex digits. 30 gives "~01RC1E". The 1–50
                            // range in the summary is not enforced here.
                            cmd = string.Format("~{0:X2}RC{1:X2}", io.netAddress, resetTime);
                        }
                        p.cmd = cmd;
                        returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
                        if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = recStr;
                            if (recStr[0] != '!')
                            {
                                returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                            }
                        }
                        return returnCode;
                    }
                    break;
                case UseProtocol.USE_RTU:
                case UseProtocol.RTU:
                    {
                        return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
                    }
            }
            return returnCode;
        }
        /// <summary>
        /// set 87P continuous
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="flag">(1:mode continuous ,0:mode once) </param>
        /// <returns></returns>
        public static short Set87PContinous(CIO io, ref CmdDebug p, Int16 flag)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = 11;
            switch (io.useProtocol)
            {
                case UseProtocol.USE_DCON:
                case UseProtocol.CURRENT:
                    if (io.module.moduleType == -1)
                    {
                        string cmd = string.Empty;
                        string recStr = string.Empty;
                        if (io.module.moduleType == -1)
                        {
                            // This is a "$" command with no slot. flag is written as at least one
                            // hex digit, so flag 1 with netAddress 1 gives "$01E1".
                            cmd = string.Format("${0:X2}E{1:X1}", io.netAddress, flag);
                        }
                        p.cmd = cmd;
                        returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
                        if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = recStr;
                            if (recStr[0] != '!')
                            {
                                returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                            }
                        }
                        return returnCode;
                    }
                    break;
                case UseProtocol.USE_RTU:
                case UseProtocol.RTU:
                    {
                        return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
                    }
            }
            return returnCode;
        }
        /// <summary>
        /// 控制IO模組的插槽可以傳送Modbus command
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="flag">0-開始傳送, 1-停止傳送(註: DCON格式此指令沒有回應值)</param>
        /// <returns></returns>
        public static short SetHotSwapSlotCmdFlag(CIO io, ref CmdDebug p, Int16 slotIndex, Int16 flag)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = 11;
            switch (io.useProtocol)
            {
                case UseProtocol.USE_DCON:
                case UseProtocol.CURRENT:
                    if (io.module.moduleType == -1)
                    {
                        string cmd = string.Empty;
                        string recStr = string.Empty;
                        if (io.module.moduleType == -1)
                        {
                            // Only flag 1 selects HS. Every other value, including 0, selects HE.
                            if (flag == 1)
                            {
                                cmd = string.Format("~{0:X2}HS{1:X1}", io.netAddress, slotIndex);
                            }
                            else
                            {
                                cmd = string.Format("~{0:X2}HE{1:X1}", io.netAddress, slotIndex);
                            }
                        }
                        p.cmd = cmd;
                        returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
                        if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = recStr;
                            // A '!' reply is success. A '?' reply gets one resend of the same
                            // command, and any other first character falls through to the final
                            // check.
                            if (recStr[0] == '!')
                            {
                                returnCode= (short)COMMU_ERROR_CODE.NO_ERROR;
                            }
                            else if (recStr[0] == '?')
                            {
                                // retry once
                                cmd = string.Format(flag == 1 ? "~{0:X2}HS{1:X1}" : "~{0:X2}HE{1:X1}", io.netAddress, slotIndex);
                                p.cmd = cmd;
                                // The resend overwrites recStr and returnCode. If this second send
                                // fails, its error code is what the method returns.
                                returnCode= IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
                            }
                            // Whatever reply is current after the optional resend is judged again.
                            // A successful send without a leading '!' becomes a transmission
                            // error.
                            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR && recStr[0] != '!')
                            {
                                returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                            }
                        }
                        return returnCode;
                    }
                    break;
                case UseProtocol.USE_RTU:
                case UseProtocol.RTU:
                    {
                        return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
                    }
            }
            return returnCode;
        }
        /// <summary>
        /// 取得由Modbus所傳送之命令數
        /// </summary>
        /// <param name="io">通訊物件, 控制器編號及通訊格式</param>
        /// <param name="p"></param>
        /// <param name="slotIndex">表示模組插入IO模組的插槽編號</param>
        /// <param name="cmdCnt">由Modbus command所傳送之總數</param>
        /// <returns></returns>
        public static short GetHotSwapSlotCmdCnt(CIO io, ref CmdDebug p, Int16 slotIndex, ref UInt16 cmdCnt)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = 10;
            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }
            string cmd = string.Empty;
            string recStr = string.Empty;
            if (io.module.moduleType == -1)
            {
                // With no value appended, HT reads the counter. SetHotSwapSlotCmdCnt sends the
                // same code with a count after the slot.
                cmd = string.Format("~{0:X2}HT{1:X1}", io.netAddress, slotIndex);
            }
            p.cmd = cmd;

            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    // Two hex digits give a count from 0 to 255, even though cmdCnt is a UInt16.
                    cmdCnt = Convert.ToUInt16(recStr.Substring(3, 2), 16);
                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Writes a slot's command counter with the same HT code that GetHotSwapSlotCmdCnt reads.
        /// Success is judged only by a leading '!'.
        /// </summary>
        public static short SetHotSwapSlotCmdCnt(CIO io, ref CmdDebug p, Int16 slotIndex, UInt16 cmdCnt)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = 11;
            switch (io.useProtocol)
            {
                case UseProtocol.USE_DCON:
                case UseProtocol.CURRENT:
                    if (io.module.moduleType == -1)
                    {
                        string cmd = string.Empty;
                        string recStr = string.Empty;
                        if (io.module.moduleType == -1)
                        {
                            // X2 is a minimum width, not a cap. 5 becomes "05", but 300 becomes
                            // "12C", three digits.
                            cmd = string.Format("~{0:X2}HT{1:X1}{2:X2}", io.netAddress, slotIndex, cmdCnt);
                        }
                        p.cmd = cmd;
                        returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
                        if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
                        {
                            p.responseTime = responseTime;
                            p.rec = recStr;
                            if (recStr[0] != '!')
                            {
                                returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                            }
                        }
                        return returnCode;
                    }
                    break;
                case UseProtocol.USE_RTU:
                case UseProtocol.RTU:
                    {
                        return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
                    }
            }
            return returnCode;
        }

        /// <summary>
        /// Reads one byte of switch state. It returns the byte inverted in dipVal and also passes
        /// it to Protocol.toBinary together with the caller's dipBit array.
        /// </summary>
        public static short GetRUDipSwitch(CIO io,  ref CmdDebug p, ref byte dipVal,byte[] dipBit)
        {
            short recLen = 0;
            Int16 responseTime = 0;
            Int16 returnCode = 0;
            p.cmdType = -1;
            if ((int)io.useProtocol >= 1)
            {
                return (short)COMMU_ERROR_CODE.ERROR_NOT_SUPPORT;
            }
            string cmd = string.Empty;
            string recStr = string.Empty;
            if (io.module.moduleType == -1)
            {
                // netAddress 1 gives "$01L", with no slot field.
                cmd = string.Format("${0:X2}L", io.netAddress);
            }
            p.cmd = cmd;
            returnCode = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recStr, ref responseTime);
            if (returnCode == (short)COMMU_ERROR_CODE.NO_ERROR)
            {
                p.responseTime = responseTime;
                p.rec = recStr;
                if (recStr[0] == '!')
                {
                    // Characters 3–4 are parsed as a byte and then bit-inverted. A reply field
                    // "F5" (0xF5) yields dipVal 0x0A.
                    dipVal = (byte)~(Convert.ToByte(recStr.Substring(3, 2), 16));
                    // The width argument 8 matches the eight bits of dipVal. dipBit is passed
                    // straight through, so its size is up to the caller.
                    Protocol.toBinary(dipVal, 8, dipBit);
                    returnCode = (short)COMMU_ERROR_CODE.NO_ERROR;
                }
                else
                {
                    returnCode = (short)COMMU_ERROR_CODE.COMMU_TRANSMISSION_ERROR;
                }
            }
            return returnCode;
        }
    }
}
