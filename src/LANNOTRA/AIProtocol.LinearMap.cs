/*
 * Reads and writes the linear mapping of an AI channel, which is a source low/high pair and a
 * target low/high pair, and turns linear mode on or off, using ASCII commands or Modbus depending
 * on io.useProtocol. In the ASCII path each mapping operation is two commands, source first and
 * target second, with values sent as fixed-width signed decimal text. When a slot is located or
 * the connection is offline, each command is also recorded through OffLineIO, and the string it
 * returns stands in for the device reply while offline. GetLinearMapConfig reads those entries
 * back at fixed offsets and, after a live '!' reply, rewrites them so they match the device. The
 * Modbus path moves the four mapping values through four consecutive registers and the mode
 * through a single coil, and every method returns a short status where 0 means the steps
 * succeeded.
 */
using System;
namespace LANNOTRA
{
    public static partial class AIProtocol
    {
        /// <summary>
        /// the setting of Linear Mapping of an AI channel.
        /// </summary>
        /// <param name="io">the connection identity of the library</param>
        /// <param name="p">the command to communicate with AI channel of the AI module</param>
        /// <param name="wRangeCode">the input range code of the channel</param>
        /// <param name="chIndex">channel index of the channel, the first AI channel index, start from 0</param>
        /// <param name="fSourceLow">the low source data of the Linear Mapping</param>
        /// <param name="fSourceHigh">the High source data of the Linear Mapping</param>
        /// <param name="fTargetLow">the low target data of the Linear Mapping</param>
        /// <param name="fTargetHigh">the high target data of the Linear Mapping</param>
        public static short SetLinearMapConfig(CIO io, ref CmdDebug p, short wRangeCode, short chIndex, float fSourceLow, float fSourceHigh, float fTargetLow, float fTargetHigh)
        {
            // recLen and responseTime are filled by doDCONCmd; responseTime is copied into p only
            // when the reply is accepted.
            short recLen = 0;
            short responseTime = 0;
            short status = 0;
            // Assigned by every accepted range code and used as the number of decimal places in
            // the source values, from 1 to 4.
            short integerAndDec;
            string sendStr = string.Empty;
            string strTargetLow = string.Empty;
            string strTargetHigh = string.Empty;

            // 11 marks p as a write; GetLinearMapConfig sets 10 on the same CmdDebug fields.
            p.cmdType = 11;

            // The same name goes into the "not supported" log line when the Modbus lookup fails.
            p.cmdName = Var.CHStr(chIndex) + "LINEAR_MAP_CONFIG";


            // Only the source pair is checked for order, and this happens before anything is sent.
            // Equal low and high values pass, and the target pair is never compared.
            if (fSourceLow > fSourceHigh)
                return 4;

            // Each range code from 0 to 22 picks how many decimals the source values get, and any
            // other code returns 4 before a command is built. For example, code 4 gives 4 decimals
            // and code 15 gives 1.
            switch (wRangeCode)
            {
                case 0:
                    integerAndDec = 3;
                    break;
                case 1:
                    integerAndDec = 3;
                    break;
                case 2:
                    integerAndDec = 2;
                    break;
                case 3:
                    integerAndDec = 2;
                    break;
                case 4:
                    integerAndDec = 4;
                    break;
                case 5:
                    integerAndDec = 4;
                    break;
                case 6:
                    integerAndDec = 3;
                    break;
                case 7:
                    integerAndDec = 2;
                    break;
                case 8:
                    integerAndDec = 3;
                    break;
                case 9:
                    integerAndDec = 4;
                    break;
                case 10:
                    integerAndDec = 4;
                    break;
                case 11:
                    integerAndDec = 2;
                    break;
                case 12: 
                    integerAndDec = 2;
                    break;
                case 13: 
                    integerAndDec = 3;
                    break;
                case 14: 
                    integerAndDec = 3;
                    break;
                case 15:
                     integerAndDec = 1;
                     break;
                case 16:
                     integerAndDec = 2;
                     break;
                case 17:
                     integerAndDec = 1;
                     break;
                case 18:
                     integerAndDec = 1;
                     break;
                case 19:
                     integerAndDec = 1;
                     break;
                case 20:
                     integerAndDec = 1;
                     break;
                case 21:
                     integerAndDec = 1;
                     break;
                case 22:
                     integerAndDec = 1;
                     break;
                default:
                     return 4;
            }

            // Low and high are kept as separate strings because the 87016 cache path stores them
            // as two entries. The other paths send them joined in sendStr.
            string strLow = string.Empty;
            string strHigh = string.Empty;

            // Every format has six digit-and-point characters, so an in-range value plus its sign
            // is 7 characters. For example, with 2 decimals, -5.5 becomes "-005.50" and 12.25
            // becomes "+012.25".
            switch (integerAndDec)
            {
                case 1:
                    // The custom format writes a '-' only for negative values, so a '+' is added
                    // here to give both signs the same width. Zero counts as positive, so with 4
                    // decimals it becomes "+0.0000".
                    if (fSourceLow >= 0)
                        strLow = string.Format(Var.provider, "+{0:0000.0}", fSourceLow);
                    else
                        strLow = string.Format(Var.provider, "{0:0000.0}", fSourceLow);

                    if (fSourceHigh >= 0)
                        strHigh = string.Format(Var.provider, "+{0:0000.0}", fSourceHigh);
                    else
                        strHigh = string.Format(Var.provider, "{0:0000.0}", fSourceHigh);

                    // The low and high fields are joined with no separator, for example
                    // "-005.50+012.25". The device side and the getter tell the two fields apart
                    // only by their 7-character width.
                    sendStr = strLow + strHigh;

                    break;
                case 2:
                    if (fSourceLow >= 0)
                        strLow = string.Format(Var.provider, "+{0:000.00}", fSourceLow);
                    else
                        strLow = string.Format(Var.provider, "{0:000.00}", fSourceLow);

                    if (fSourceHigh >= 0)
                        strHigh = string.Format(Var.provider, "+{0:000.00}", fSourceHigh);
                    else
                        strHigh = string.Format(Var.provider, "{0:000.00}", fSourceHigh);

                    sendStr = strLow + strHigh;

                    break;
                case 3:
                    if (fSourceLow >= 0)
                        strLow = string.Format(Var.provider, "+{0:00.000}", fSourceLow);
                    else
                        strLow = string.Format(Var.provider, "{0:00.000}", fSourceLow);

                    if (fSourceHigh >= 0)
                        strHigh = string.Format(Var.provider, "+{0:00.000}", fSourceHigh);
                    else
                        strHigh = string.Format(Var.provider, "{0:00.000}", fSourceHigh);

                    sendStr = strLow + strHigh;

                    break;
                case 4:
                    if (fSourceLow >= 0)
                        strLow = string.Format(Var.provider, "+{0:0.0000}", fSourceLow);
                    else
                        strLow = string.Format(Var.provider, "{0:0.0000}", fSourceLow);

                    if (fSourceHigh >= 0)
                        strHigh = string.Format(Var.provider, "+{0:0.0000}", fSourceHigh);
                    else
                        strHigh = string.Format(Var.provider, "{0:0.0000}", fSourceHigh);

                    sendStr = strLow + strHigh;

                    break;
                default:
                    return 4;
            }

            // Checks the target magnitude before it is formatted. A value of 19999 or more in
            // magnitude returns 20 when positive and 19 otherwise, and nothing is sent.
            float absTargetLow = Math.Abs(fTargetLow);
            if (absTargetLow >= 19999)
            {
                if (fTargetLow > 0)
                    return 20;
                else
                    return 19;
            }

            // The number of decimals is picked from the magnitude, so the value keeps the
            // 7-character width. For example, 1234.56 gives "+1234.6", 150 gives "+150.00", 56.7
            // gives "+56.700" and -3 gives "-3.0000".
            if (absTargetLow >= 1000)
            {
                if (fTargetLow >= 0)
                    strTargetLow = string.Format(Var.provider, "+{0:0000.0}", fTargetLow);
                else
                    strTargetLow = string.Format(Var.provider, "{0:0000.0}", fTargetLow);
            }
            else if (absTargetLow >= 100)
            {
                if (fTargetLow >= 0)
                    strTargetLow = string.Format(Var.provider, "+{0:000.00}", fTargetLow);
                else
                    strTargetLow = string.Format(Var.provider, "{0:000.00}", fTargetLow);
            }
            else if (absTargetLow >= 10)
            {
                if (fTargetLow >= 0)
                    strTargetLow = string.Format(Var.provider, "+{0:00.000}", fTargetLow);
                else
                    strTargetLow = string.Format(Var.provider, "{0:00.000}", fTargetLow);
            }
            else if (absTargetLow >= 0)
            {
                if (fTargetLow >= 0)
                    strTargetLow = string.Format(Var.provider, "+{0:0.0000}", fTargetLow);
                else
                    strTargetLow = string.Format(Var.provider, "{0:0.0000}", fTargetLow);
            }

            // The high target follows the same limit and format rules as the low target. The limit
            // is checked only after the low target has passed its own check.
            float absTargetHigh = Math.Abs(fTargetHigh);
            if (absTargetHigh >= 19999)
            {
                if (fTargetHigh > 0)
                    return 20;
                else
                    return 19;
            }

            if (absTargetHigh >= 1000)
            {
                if (fTargetHigh >= 0)
                    strTargetHigh = string.Format(Var.provider, "+{0:0000.0}", fTargetHigh);
                else
                    strTargetHigh = string.Format(Var.provider, "{0:0000.0}", fTargetHigh);
            }
            else if (absTargetHigh >= 100)
            {
                if (fTargetHigh >= 0)
                    strTargetHigh = string.Format(Var.provider, "+{0:000.00}", fTargetHigh);
                else
                    strTargetHigh = string.Format(Var.provider, "{0:000.00}", fTargetHigh);
            }
            else if (absTargetHigh >= 10)
            {
                if (fTargetHigh >= 0)
                    strTargetHigh = string.Format(Var.provider, "+{0:00.000}", fTargetHigh);
                else
                    strTargetHigh = string.Format(Var.provider, "{0:00.000}", fTargetHigh);
            }
            else if (absTargetHigh >= 0)
            {
                if (fTargetHigh >= 0)
                    strTargetHigh = string.Format(Var.provider, "+{0:0.0000}", fTargetHigh);
                else
                    strTargetHigh = string.Format(Var.provider, "{0:0.0000}", fTargetHigh);
            }



            // -1 and 0 take the ASCII command path, 1 and 3 take Modbus, and any other value
            // returns 13.
            switch (io.useProtocol)
            {
                case -1:
                case 0:

                    // Commands are built only for moduleType -1; the same test repeats just inside
                    // this block.
                    if (io.module.moduleType == -1)
                    {
                        string cmdStr = string.Empty;
                        string rec = string.Empty;

                        if (io.module.moduleType == -1)
                        {
                            // Substring(0, 4) needs an ID of at least four characters; a shorter
                            // ID throws ArgumentOutOfRangeException.
                            if (io.module.ID.Substring(0, 4) == "7014")
                            {
                                // For net address 1, this gives "$016" followed by both source
                                // fields, with the address written as two hex digits.
                                cmdStr = string.Format("${0:X2}6{1}", io.netAddress, sendStr);
                            }
                            else if (io.module.ID == "87016")
                            {
                                // The 87016 form carries the channel as one hex digit after 'C'.
                                // For example, address 1 and channel 2 give
                                // "@016C2-005.50+012.25".
                                cmdStr = string.Format("@{0:X2}6C{1:X1}{2}", io.netAddress, chIndex, sendStr);
                            }
                            else
                                cmdStr = string.Format("@{0:X2}6{1}", io.netAddress, sendStr);
                        }

                        // doDCONCmd sends p.cmd, so it must hold the source command before the
                        // send below.
                        p.cmd = cmdStr;

                        // The command is recorded when the module sits in a located slot or the
                        // connection is offline, unless the module is remote8K.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int cmdIndex = -1;
                            string cmdParam = string.Empty;
                            string cmdName = string.Empty;

                            // For 87016 the low and high values are stored as two entries per
                            // channel, under names built from chIndex, with 'L' or 'H' after the
                            // channel digit.
                            if (io.module.ID == "87016")
                            {
                                cmdParam = string.Format("6C{0:X1}L{1}", chIndex, strLow);
                                cmdName = "CH" + chIndex.ToString() + "_LO_SOURCE_LINEAR_MAP";
                                // The first argument after the cmdIndex reference is the command's
                                // lead character as two hex digits, "40" for '@' and "24" for '$'.
                                // A negative cmdIndex afterwards gives status 15, and the returned
                                // string is kept in rec as the reply to use while offline.
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                                if (cmdIndex < 0)
                                    status = 15;
                                else
                                    status = 0;

                                cmdIndex = -1;
                                cmdParam = string.Format("6C{0:X1}H{1}", chIndex, strHigh);
                                cmdName = "CH" + chIndex.ToString() + "_HI_SOURCE_LINEAR_MAP";
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                                if (cmdIndex < 0)
                                    status = 15;
                                else
                                    status = 0;
                            }
                            else if (io.module.ID.Substring(0, 4) == "7016")
                            {
                                // Modules whose ID begins with "7016" keep both source values in
                                // one entry, with parameters "6" followed by the low and high
                                // fields.
                                cmdParam = string.Format("6{0}{1}", strLow, strHigh);
                                cmdName = "7016_SOURCE_LINEAR_MAP";
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                                if (cmdIndex < 0)
                                    status = 15;
                                else
                                    status = 0;

                                cmdIndex = -1;

                            }
                            else if (io.module.ID.Substring(0, 4) == "7014")
                            {
                                // Modules whose ID begins with "7014" also use a single entry with
                                // the same parameter layout, under their own name.
                                cmdParam = string.Format("6{0}{1}", strLow, strHigh);
                                cmdName = "7014_SOURCE_LINEAR_MAP";
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                                if (cmdIndex < 0)
                                    status = 15;
                                else
                                    status = 0;
                            }
                        }

                        if (!io.isOffline)
                        {
                            status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }
                        else if (rec == string.Empty)
                            status = 15;

                        // An accepted exchange still fails with 12 unless the reply starts with
                        // '!'.
                        if (status == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;

                            if (rec[0] != '!')
                            {
                                status = 12;
                            }
                        }

                        // A failed source step returns here, so the target command is sent only
                        // after the source step has succeeded.
                        if (status != 0)
                            return status;

                        // The target command follows a fixed 100 ms pause.
                        System.Threading.Thread.Sleep(100);

                        // The target command uses the same address and channel forms as the source
                        // command, with '7' in place of '6' and the target fields as parameters.
                        if (io.module.moduleType == -1)
                        {
                            if (io.module.ID.Substring(0, 4) == "7014")
                            {
                                cmdStr = string.Format("${0:X2}7{1}", io.netAddress, strTargetLow + strTargetHigh);
                            }
                            else if (io.module.ID == "87016")
                            {
                                cmdStr = string.Format("@{0:X2}7C{1:X1}{2}", io.netAddress, chIndex, strTargetLow + strTargetHigh);
                            }
                            else
                                cmdStr = string.Format("@{0:X2}7{1}", io.netAddress, strTargetLow + strTargetHigh);
                        }

                        p.cmd = cmdStr;

                        // Target values are recorded under the same slot and offline conditions as
                        // the source values, with "TARGET" entry names in place of "SOURCE".
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int cmdIndex = -1;
                            string cmdParam = string.Empty;
                            string cmdName = string.Empty;

                            if (io.module.ID == "87016")
                            {
                                // The 87016 target entries mirror the source entries, with 'L' and
                                // 'H' after the channel digit and the 7-character target field
                                // after that.
                                cmdParam = string.Format("7C{0:X1}L{1}", chIndex, strTargetLow);
                                cmdName = "CH" + chIndex.ToString() + "_LO_TARGET_LINEAR_MAP";
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                                if (cmdIndex < 0)
                                    status = 15;
                                else
                                    status = 0;

                                cmdIndex = -1;
                                cmdParam = string.Format("7C{0:X1}H{1}", chIndex, strTargetHigh);
                                cmdName = "CH" + chIndex.ToString() + "_HI_TARGET_LINEAR_MAP";
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                                if (cmdIndex < 0)
                                    status = 15;
                                else
                                    status = 0;
                            }
                            else if (io.module.ID.Substring(0, 4) == "7016")
                            {
                                cmdParam = string.Format("7{0}{1}", strTargetLow, strTargetHigh);
                                cmdName = "7016_TARGET_LINEAR_MAP";
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                                if (cmdIndex < 0)
                                    status = 15;
                                else
                                    status = 0;
                            }
                            else if (io.module.ID.Substring(0, 4) == "7014")
                            {
                                cmdParam = string.Format("7{0}{1}",strTargetLow, strTargetHigh);
                                cmdName = "7014_TARGET_LINEAR_MAP";
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                                if (cmdIndex < 0)
                                    status = 15;
                                else
                                    status = 0;
                            }

                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), cmdName, cmdParam);
                            if (cmdIndex < 0)
                                status = 15;
                            else
                                status = 0;
                        }

                        // Only the online case talks to the device here, and the status it returns
                        // decides the final reply check below.
                        if (!io.isOffline)
                        {
                            status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }

                        // The '!' check decides the method's result, because the status is
                        // returned after the switch.
                        if (status == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;

                            if (rec[0] != '!')
                            {
                                status = 12;
                            }
                        }
                    }
                    break;
                // Modbus write of the four mapping values, starting at register 0xA0 with function
                // 0x10 unless the per-module lookup supplies others.
                case 1: //pure modbus protocol
                case 3:
                    ushort fnCode = 0x10;
                    ushort offsetAddr = 0xA0;

                    // GetModbusCmd may replace fnCode and offsetAddr through their references.
                    // Whether or not it succeeds, the same four-register write follows, and only
                    // the log line differs.
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref offsetAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");

                        // Register order is source low, source high, target low, target high. The
                        // cast drops any fraction, so 12.7 is written as 12.
                        ushort[] data = { (ushort)fSourceLow, (ushort)fSourceHigh, (ushort)fTargetLow, (ushort)fTargetHigh };
                        short length = 4;
                        status = ModFun.modWriteRegisters(io, ref p, offsetAddr, length, data);
                    }
                    else
                    {
                        ushort[] data = { (ushort)fSourceLow, (ushort)fSourceHigh, (ushort)fTargetLow, (ushort)fTargetHigh };
                        short length = 4;
                        status = ModFun.modWriteRegisters(io, ref p, offsetAddr, length, data);
                    }


                    break;
                // A protocol value not covered by the cases sends nothing and returns 13.
                default:
                    status = 13;
                    break;
            }

            return status;
        }

        /// <summary>
        /// the getting of Linear Mapping of an AI channel.
        /// </summary>
        /// <param name="io">the connection identity of the library</param>
        /// <param name="p">the command to communicate with AI channel of the AI module</param>
        /// <param name="chIndex">channel index of the channel, the first AI channel index, start from 0</param>
        /// <param name="fSourceLow">output, the low source data of the Linear Mapping</param>
        /// <param name="fSourceHigh">output, the High source data of the Linear Mapping</param>
        /// <param name="fTargetLow">output, the low target data of the Linear Mapping</param>
        /// <param name="fTargetHigh">output, the high target data of the Linear Mapping</param>
        public static short GetLinearMapConfig(CIO io, ref CmdDebug p, short chIndex, ref float fSourceLow, ref float fSourceHigh, ref float fTargetLow, ref float fTargetHigh)
        {
            // These locals hold the exchange results, and status carries through both reads, with
            // a nonzero value ending the method.
            short recLen = 0;
            short responseTime = 0;
            short status = 0;

            // 10 marks p as a read, in contrast to the 11 used by the setters.
            p.cmdType = 10;

            // The command name is built exactly as in SetLinearMapConfig, so both directions
            // report under the same name.
            p.cmdName = Var.CHStr(chIndex) + "LINEAR_MAP_CONFIG";

            // Any useProtocol below 1 uses ASCII queries, and every other value goes to Modbus.
            if (io.useProtocol < 1)
            {
                string cmdStr = string.Empty;
                string recOut = string.Empty;

                // The source query is "$AA3" for 7014 IDs, "@AA6C" plus a channel hex digit for
                // 87016, and "@AA6" otherwise, where AA is the net address in hex.
                if (io.module.moduleType == -1)
                {
                    if (io.module.ID.Substring(0, 4) == "7014")
                    {
                        cmdStr = string.Format("${0:X2}3", io.netAddress);
                    }
                    else if (io.module.ID == "87016")
                    {
                        cmdStr = string.Format("@{0:X2}6C{1:X1}", io.netAddress, chIndex);
                    }
                    else
                        cmdStr = string.Format("@{0:X2}6", io.netAddress);
                }

                p.cmd = cmdStr;

                // A reply is rebuilt from the cached entries, so the offline path can be parsed
                // the same way as a live reply.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int cmdIndex = -1;
                    string cmdName = string.Empty;
                    string cmdValue = string.Empty;
                    string replyChar = string.Empty;
                    string storedValue = string.Empty;

                    // Entries for 87016 have the layout written by UpdateCmd below: "406C", the
                    // channel digit, "L" or "H", the 7-character value, "21" and one final
                    // character. The value therefore starts at offset 6 when the channel index is
                    // a single digit.
                    if (io.module.ID == "87016")
                    {
                        cmdName = "CH" + chIndex.ToString() + "_LO_SOURCE_LINEAR_MAP";
                        cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);

                        if (cmdValue == string.Empty || cmdIndex < 0)
                            status = 15;
                        else
                        {
                            // The two characters before the last one are read as a hex byte and
                            // turned back into a character. For an entry ending in "21F" this is
                            // '!', the lead character the parser below requires.
                            replyChar = Convert.ToChar(Convert.ToByte(cmdValue.Substring(cmdValue.Length - 3, 2), 16)).ToString();
                            storedValue = cmdValue.Substring(6, 7);

                            // The rebuilt reply is the reply character, the address in two hex
                            // digits and the low value. For example, this gives "!01-005.50".
                            recOut = string.Format("{0}{1:X2}{2}", replyChar, io.netAddress, storedValue);
                            status = 0;
                        }

                        cmdIndex = -1;
                        cmdName = "CH" + chIndex.ToString() + "_HI_SOURCE_LINEAR_MAP";
                        cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);

                        if (cmdValue == string.Empty || cmdIndex < 0)
                            status = 15;
                        else
                        {
                            replyChar = Convert.ToChar(Convert.ToByte(cmdValue.Substring(cmdValue.Length - 3, 2), 16)).ToString();
                            storedValue = cmdValue.Substring(6, 7);

                            // The high value is appended, so the reply gets the same 17-character
                            // layout as the single-entry modules, for example "!01-005.50+012.25".
                            recOut += storedValue;

                            status = 0;
                        }
                    }
                    else if (io.module.ID.Substring(0, 4) == "7016")
                    {
                        cmdName = "7016_SOURCE_LINEAR_MAP";
                        cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);

                        if (cmdValue == string.Empty || cmdIndex < 0)
                            status = 15;
                        else
                        {
                            replyChar = Convert.ToChar(Convert.ToByte(cmdValue.Substring(cmdValue.Length - 3, 2), 16)).ToString();
                            // 7016 and 7014 entries start with three characters ("406" or "246"),
                            // followed by both 7-character values, so 14 characters are taken from
                            // offset 3.
                            storedValue = cmdValue.Substring(3, 14);

                            recOut = string.Format("{0}{1:X2}{2}",replyChar,io.netAddress, storedValue);
                            status = 0;
                        }
                    }
                    else if (io.module.ID.Substring(0, 4) == "7014")
                    {
                        cmdName = "7014_SOURCE_LINEAR_MAP";
                        cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);

                        if (cmdValue == string.Empty || cmdIndex < 0)
                            status = 15;
                        else
                        {
                            replyChar = Convert.ToChar(Convert.ToByte(cmdValue.Substring(cmdValue.Length - 3, 2), 16)).ToString();
                            storedValue = cmdValue.Substring(3, 14);

                            recOut = string.Format("{0}{1:X2}{2}", replyChar, io.netAddress, storedValue);
                            status = 0;
                        }
                    }
                }

                // When online, the device reply replaces the rebuilt string, and when offline an
                // empty rebuilt reply gives 15.
                if (!io.isOffline)
                {
                    status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recOut, ref responseTime);
                }
                else if (recOut == string.Empty)
                    status = 15;

                if (status == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = recOut;

                    // The values sit at fixed offsets after the '!' and the two address digits.
                    // For example, "!01-005.50+012.25" gives -5.5 from offset 3 and 12.25 from
                    // offset 10, and a leading '+' parses without trouble.
                    if (recOut[0] == '!')
                    {
                        fSourceLow = Convert.ToSingle(recOut.Substring(3, 7), Var.provider);
                        fSourceHigh = Convert.ToSingle(recOut.Substring(10, 7), Var.provider);

                        // After a '!' reply the cache is rewritten for a located slot that is not
                        // remote8K. This condition leaves out the offline test used when reading,
                        // so an offline connection without a located slot reads from the cache but
                        // never writes to it.
                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int cmdIndex = -1;
                            string cmdName = string.Empty;
                            string cmdValue = string.Empty;
                            string tempLow;
                            string tempHigh;

                            if (io.module.ID == "87016")
                            {
                                cmdName = "CH" + chIndex.ToString() + "_LO_SOURCE_LINEAR_MAP";
                                cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);
                                tempLow = recOut.Substring(3, 7);

                                // The entry is rebuilt in the exact layout the read path above
                                // slices: "40" for '@', then "6C", the channel, "L", the
                                // 7-character low value, and "21F", whose "21" converts back to
                                // '!'.
                                cmdValue = "406C" + chIndex.ToString() + "L" + tempLow + "21F";

                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, cmdName, cmdValue);

                                cmdIndex = -1;
                                cmdName = "CH" + chIndex.ToString() + "_HI_SOURCE_LINEAR_MAP";
                                cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);
                                tempHigh = recOut.Substring(10, 7);

                                cmdValue = "406C" + chIndex.ToString() + "H" + tempHigh + "21F";

                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, cmdName, cmdValue);
                            }
                            else if (io.module.ID.Substring(0, 4) == "7016")
                            {
                                cmdName = "7016_SOURCE_LINEAR_MAP";
                                cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);
                                // Everything after the '!' and the two address digits is stored,
                                // which is both 7-character values for a reply of the expected
                                // length.
                                tempLow = recOut.Substring(3);

                                cmdValue = "406" + tempLow + "21F";

                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, cmdName, cmdValue);
                            }
                            else if (io.module.ID.Substring(0, 4) == "7014")
                            {
                                cmdName = "7014_SOURCE_LINEAR_MAP";
                                cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);
                                tempLow = recOut.Substring(3);

                                // 7014 entries begin with "24", the hex form of '$', because those
                                // modules use '$' commands.
                                cmdValue = "246" + tempLow + "21F";

                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, cmdName, cmdValue);
                            }
                        }

                        status = 0;
                    }
                    else
                        status = 12;
                }

                // A failed source read returns before the target query, and the source outputs are
                // left as they were when the source read failed.
                if (status != 0)
                    return status;

                // The target queries are "$AA5" for 7014 IDs, "@AA7C" plus a channel hex digit for
                // 87016, and "@AA7" otherwise.
                if (io.module.moduleType == -1)
                {
                    if (io.module.ID.Substring(0, 4) == "7014")
                    {
                        cmdStr = string.Format("${0:X2}5", io.netAddress);
                    }
                    else if (io.module.ID == "87016")
                    {
                        cmdStr = string.Format("@{0:X2}7C{1:X1}", io.netAddress, chIndex);
                    }
                    else
                        cmdStr = string.Format("@{0:X2}7", io.netAddress);
                }

                p.cmd = cmdStr;

                // The rebuilt target reply uses the same offsets and reply character logic as the
                // source reply, reading the "TARGET" entries.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                    int cmdIndex = -1;
                    string cmdName = string.Empty;
                    string cmdValue = string.Empty;
                    string replyChar = string.Empty;
                    string storedValue = string.Empty;
                    string storedHighValue = string.Empty;

                    if (io.module.ID == "87016")
                    {
                        cmdName = "CH" + chIndex.ToString() + "_LO_TARGET_LINEAR_MAP";
                        cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);

                        if (cmdValue == string.Empty || cmdIndex < 0)
                            status = 15;
                        else
                        {
                            replyChar = Convert.ToChar(Convert.ToByte(cmdValue.Substring(cmdValue.Length - 3, 2), 16)).ToString();
                            storedValue = cmdValue.Substring(6, 7);

                            recOut = string.Format("{0}{1:X2}{2}", replyChar, io.netAddress, storedValue);
                            status = 0;
                        }

                        cmdIndex = -1;
                        cmdName = "CH" + chIndex.ToString() + "_HI_TARGET_LINEAR_MAP";
                        cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);

                        if (cmdValue == string.Empty || cmdIndex < 0)
                            status = 15;
                        else
                        {
                            replyChar = Convert.ToChar(Convert.ToByte(cmdValue.Substring(cmdValue.Length - 3, 2), 16)).ToString();
                            // For 87016 the high target value is appended to the low one, giving
                            // the same two-field layout as a live reply.
                            storedHighValue = cmdValue.Substring(6, 7);

                            recOut += storedHighValue;

                            status = 0;
                        }
                    }
                    else if (io.module.ID.Substring(0, 4) == "7016")
                    {
                        cmdName = "7016_TARGET_LINEAR_MAP";
                        cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);

                        if (cmdValue == string.Empty || cmdIndex < 0)
                            status = 15;
                        else
                        {
                            replyChar = Convert.ToChar(Convert.ToByte(cmdValue.Substring(cmdValue.Length - 3, 2), 16)).ToString();
                            storedValue = cmdValue.Substring(3, 14);

                            recOut = string.Format("{0}{1:X2}{2}", replyChar, io.netAddress, storedValue);
                            status = 0;
                        }
                    }
                    else if (io.module.ID.Substring(0, 4) == "7014")
                    {
                        cmdName = "7014_TARGET_LINEAR_MAP";
                        cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);

                        if (cmdValue == string.Empty || cmdIndex < 0)
                            status = 15;
                        else
                        {
                            replyChar = Convert.ToChar(Convert.ToByte(cmdValue.Substring(cmdValue.Length - 3, 2), 16)).ToString();
                            storedValue = cmdValue.Substring(3, 14);

                            recOut = string.Format("{0}{1:X2}{2}", replyChar, io.netAddress, storedValue);
                            status = 0;
                        }
                    }
                }

                // The target reply from the device replaces the rebuilt one. Its '!' check and
                // parsing below decide the final status.
                if (!io.isOffline)
                {
                    status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recOut, ref responseTime);
                }

                if (status == 0)
                {
                    p.responseTime = responseTime;
                    p.rec = recOut;

                    // The target values are parsed at the same offsets 3 and 10 as the source
                    // values, so a bad or short reply fails in the same way.
                    if (recOut[0] == '!')
                    {
                        fTargetLow = Convert.ToSingle(recOut.Substring(3, 7), Var.provider);
                        fTargetHigh = Convert.ToSingle(recOut.Substring(10, 7), Var.provider);

                        if (io.slotLocate >= 0 && !io.module.remote8K)
                        {
                            int cmdIndex = -1;
                            string cmdName = string.Empty;
                            string cmdValue = string.Empty;
                            string tempLow;
                            string tempHigh;

                            if (io.module.ID == "87016")
                            {
                                cmdName = "CH" + chIndex.ToString() + "_LO_TARGET_LINEAR_MAP";
                                cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);
                                tempLow = recOut.Substring(3, 7);

                                // The "7C" prefix replaces "6C", so the source and target entries
                                // of one channel stay distinct while sharing a layout.
                                cmdValue = "407C" + chIndex.ToString() + "L" + tempLow + "21F";

                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, cmdName, cmdValue);

                                cmdIndex = -1;
                                cmdName = "CH" + chIndex.ToString() + "_HI_TARGET_LINEAR_MAP";
                                cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);
                                tempHigh = recOut.Substring(10, 7);

                                cmdValue = "407C" + chIndex.ToString() + "H" + tempHigh + "21F";

                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, cmdName, cmdValue);
                            }
                            else if (io.module.ID.Substring(0, 4) == "7016")
                            {
                                cmdName = "7016_TARGET_LINEAR_MAP";
                                cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);
                                tempLow = recOut.Substring(3);

                                cmdValue = "407" + tempLow + "21F";

                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, cmdName, cmdValue);
                            }

                            // Plain 'if' rather than 'else if'; an ID that starts with "7014"
                            // cannot also match the branches above, so only one refresh runs.
                            if (io.module.ID.Substring(0, 4) == "7014")
                            {
                                cmdName = "7014_TARGET_LINEAR_MAP";
                                cmdValue = OffLineIO.GetCmd(io.slotLocate, cmdName, ref cmdIndex);
                                tempLow = recOut.Substring(3);

                                cmdValue = "247" + tempLow + "21F";

                                OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, cmdName, cmdValue);
                            }

                        }

                        status = 0;
                    }
                    else
                        status = 12;
                }
            }
            else
            {//pure modbus protocol
                // The Modbus read defaults to function 0x03 at register 0xA0, four registers, and
                // the lookup may replace both values.
                ushort fnCode = 0x03;
                ushort offsetAddr = 0xA0;

                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref fnCode, ref offsetAddr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");

                    // Fallback frame: the address, the function code, start register 00 A0 and a
                    // count of 00 04, all in hex bytes separated by spaces for ModbusStrToByte.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 A0 00 04", io.netAddress, fnCode);
                    byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                    byte[] rec = new byte[1024];

                    status = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                    if (status == 0)
                    {
                        // The reply data starts at byte 3, after the address, function and byte
                        // count, and each register is big-endian. The short cast makes the values
                        // signed: bytes 0x00 0x64 give 100, and 0xFF 0x9C give 65436, which
                        // becomes -100.
                        fSourceLow = (short)((rec[3] * 256) + rec[4]);
                        fSourceHigh = (short)((rec[5] * 256) + rec[6]);
                        fTargetLow = (short)((rec[7] * 256) + rec[8]);
                        fTargetHigh = (short)((rec[9] * 256) + rec[10]);

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                        status = 0;
                    }
                    else
                    {
                        // On failure the raw reply is still copied into p, so the caller can
                        // inspect it, while the outputs stay unchanged.
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rec, recLen);
                    }
                }
                else
                {
                    // Only the first four of the fourteen entries are read, and each one is cast
                    // to short so that values above 32767 come out negative.
                    ushort[] inDat = new ushort[14];

                    status = ModFun.modReadRegisters(io, ref p, fnCode, offsetAddr, (short)4, inDat);
                    if (status == 0)
                    {
                        fSourceLow = (short)inDat[0];
                        fSourceHigh = (short)inDat[1];
                        fTargetLow = (short)inDat[2];
                        fTargetHigh = (short)inDat[3];
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// the setting of Linear mode enable or disable status of an AI module.
        /// </summary>
        /// <param name="io">the connection identity of the library</param>
        /// <param name="p">the command to communicate with AI channel of the AI module</param>
        /// <param name="LinearMode">0:disable, 1:enable</param>
        public static short SetLinearModeStatus(CIO io, ref CmdDebug p, byte LinearMode)
        {
            // These locals mirror those in the other two methods, and responseTime reaches p only
            // on an accepted reply.
            short recLen = 0;
            short responseTime = 0;
            short status = 0;

            // Marked as a write, the same as SetLinearMapConfig.
            p.cmdType = 11;

            p.cmdName = "LINEAR_MODE_ENABLE_STATUS";

            // The same protocol split as SetLinearMapConfig: -1 and 0 use ASCII, 1 and 3 use
            // Modbus, and anything else returns 13.
            switch (io.useProtocol)
            {
                case -1:
                case 0:
                    if (io.module.moduleType == -1)
                    {
                        string cmdStr = string.Empty;
                        string rec = string.Empty;

                        if (io.module.moduleType == -1)
                        {
                            // The mode is sent as a hex digit after 'A'. For example, address 0x0A
                            // with mode 1 gives "@0AA1", or "$0AA1" for a 7014 ID.
                            if (io.module.ID.Substring(0, 4) == "7014")
                            {
                                cmdStr = string.Format("${0:X2}A{1:X1}", io.netAddress, LinearMode);
                            }
                            else
                                cmdStr = string.Format("@{0:X2}A{1:X1}", io.netAddress, LinearMode);
                        }

                        p.cmd = cmdStr;

                        // The command is recorded under the same slot and offline conditions as
                        // the mapping commands.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int cmdIndex = -1;

                            // Offset 3 skips the lead character and the two address digits, so
                            // "@0AA1" is stored with the parameters "A1".
                            string cmdParam = cmdStr.Substring(3);

                            // 7014 modules use their own entry name, and all other IDs share
                            // "LINEAR_MAPPING_STATUS".
                            if (io.module.ID.Substring(0, 4) == "7014")
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), "7014_LINEAR_MAPPING_STATUS", cmdParam);
                            else
                                rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref cmdIndex, string.Format("{0:X2}", Convert.ToByte(cmdStr[0])), "LINEAR_MAPPING_STATUS", cmdParam);

                            // A negative cmdIndex after SetCmd gives status 15, and the returned
                            // string serves as the offline reply.
                            if (cmdIndex < 0)
                                status = 15;
                            else
                                status = 0;
                        }

                        if (!io.isOffline)
                        {
                            status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }
                        else if (rec == string.Empty)
                            status = 15;

                        if (status == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;

                            // An accepted exchange whose reply does not start with '!' returns 12.
                            if (rec[0] != '!')
                            {
                                status = 12;
                            }
                        }
                    }
                    break;
                // Modbus sets the mode as a single coil, with defaults of function 0x05 at address
                // 0x20.
                case 1: //pure modbus protocol
                case 3:
                    ushort fnCode = 0x05;
                    ushort offsetAddr = 0x20;

                    // -1 is passed as the channel index because the setting belongs to the whole
                    // module.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref offsetAddr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");

                        // The fallback frame writes coil 01 08 with FF 00 to enable and 00 00 to
                        // disable, and any nonzero LinearMode counts as enable.
                        if (LinearMode > 0)
                            p.cmd = string.Format("{0:X2} {1:X2} 01 08 FF 00", io.netAddress, fnCode);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} 01 08 00 00", io.netAddress, fnCode);

                        byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                        byte[] rec = new byte[1024];

                        // On success and on failure alike the raw reply and response time are
                        // copied into p; only the status differs.
                        status = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, rec, ref responseTime);
                        if (status == 0)
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(rec, recLen);
                            status = 0;
                        }
                        else
                        {
                            p.responseTime = responseTime;
                            p.rec = Protocol.ModbusByteToStr(rec, recLen);

                        }
                    }
                    else
                    {
                        // With a table entry, the mode is written to offsetAddr, and any nonzero
                        // LinearMode writes true.
                        if (LinearMode > 0)
                            status = ModFun.modWriteSingleCoil(io, ref p, offsetAddr, true);
                        else
                            status = ModFun.modWriteSingleCoil(io, ref p, offsetAddr, false);
                    }

                    break;
                // An unsupported protocol value sends nothing and returns 13.
                default:
                    status = 13;
                    break;
            }

            return status;
        }
    }
}
