/*
 * Reads and writes a module's digital I/O state over either an ASCII command protocol or Modbus:
 * the safe value of its outputs, its input bits, per-channel input counters and high/low input
 * latches. Each method takes the ASCII path when io.useProtocol is below 1. There it formats a
 * command from io.netAddress (plus io.slotLocate for slot modules), sends it with IOAPI.doDCONCmd
 * unless io.isOffline, and accepts the reply only when it starts with the expected lead character.
 * Otherwise it asks ModbusTool.GetModbusCmd for a function code and address; if that lookup fails
 * it logs the fact and sends a hand-built frame through IOAPI.doModbusCmd, and if it succeeds it
 * calls a ModFun helper. SetSafeValue stores compare entries in OffLineIO, and GetDOSafeValue
 * reads one of them back to fake a reply when offline.
 */
using System;

namespace LANNOTRA
{
    public static partial class DIOProtocol
    {
        /// <summary>
		///     This function is used to write the Safe Digital output value to flash memory,
		///     which is non-volatile, so the value can be remembered.
		/// </summary>
		public static short SetSafeValue(CIO io, ref CmdDebug p, uint safe)
        {
            short recLen = 0;
            short responseTime = 0;


            short byte_len = 0;
            short rs = 0;
            short err = 0;
            // byte_len is the number of data bytes toByte derives from the output channel count;
            // only the Modbus path uses it, to size the coil data.
            byte_len = toByte(io.module.doCh);

            p.cmdType = 11;
            p.cmdName = "DO_SAFE_VALUE";
            // A useProtocol value below 1 selects the ASCII command path; any other value falls to
            // the Modbus branch at the end of the method.
            if (io.useProtocol < 1)
            {
                string gCmd = string.Empty;
                string rec = string.Empty;

                // With netAddress 1 a plain module gets "~015S", and a slot module in slot 2 gets
                // "~01S25S".
                if (io.module.moduleType == (short)eMODULETYPE.EMODULE_I87K)
                    gCmd = string.Format("~{0:X2}5S", io.netAddress);
                else
                    gCmd = string.Format("~{0:X2}S{1}5S", io.netAddress, io.slotLocate);
                p.cmd = gCmd;

                // Compare entries are stored only for slot modules (slotLocate 0 or more) or when
                // offline. A remote8K module sets EAPI_ERR_SET here, but when online the send
                // below replaces err anyway.
                if (io.slotLocate >= 0 || io.isOffline)
                {
                    if (io.module.remote8K == false)
                    {
                        int index = -1;
                        string cmp1 = string.Empty;
                        string cmp2 = string.Empty;
                        // cmp1 and cmp2 are the safe value as hex text, sized by channel count.
                        // With safe 0xA on a 4-channel module, cmp2 is "A" and cmp1 is "0A00".
                        // With 0x5A on 8 channels, cmp2 is "5A" and cmp1 is "5A00". From 17
                        // channels upward both strings are the same 6 or 8 digits.
                        if (io.module.doCh <= 4)
                        {
                            cmp2 = string.Format("{0:X1}", safe);
                            cmp1 = string.Format("{0:X2}00", safe);
                        }
                        else if (io.module.doCh > 4 && io.module.doCh <= 8)
                        {
                            cmp2 = string.Format("{0:X2}", safe);
                            cmp1 = string.Format("{0:X2}00", safe);
                        }
                        else if (io.module.doCh > 8 && io.module.doCh <= 16)
                        {
                            // For these three IDs cmp1 puts the low byte first, so safe 0x1234
                            // gives cmp1 "3412" while cmp2 stays "1234". GetDOSafeValue swaps the
                            // bytes back when it rebuilds a reply from this entry offline.
                            if (io.module.ID == "87057" || io.module.ID == "87061" || io.module.ID == "87037")
                                cmp1 = string.Format("{0:X2}{1:X2}", safe & 0xFF, (safe >> 8) & 0xFF);
                            else    cmp1 = string.Format("{0:X4}", safe);
                            cmp2 = string.Format("{0:X4}", safe);
                        }
                        else if (io.module.doCh > 16 && io.module.doCh <= 24)
                        {
                            cmp1 = string.Format("{0:X6}", safe);
                            cmp2 = cmp1;
                        }
                        else if (io.module.doCh > 24)
                        {
                            cmp1 = string.Format("{0:X8}", safe);
                            cmp2 = cmp1;
                        }
                        // The lead character is passed as its code in two hex digits, so '@'
                        // becomes "40" and '~' becomes "7E". index is shared by reference across
                        // all three SetCmd calls, and only its value after the last call decides
                        // success.
                        if (io.module.doCh <= 4)
                            rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('@')), "COMPARE_DO_SAFE_VALUE", cmp1);
                        else rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('@')), "COMPARE_DO_SAFE_VALUE", cmp1);
                        // The EEPROM entry carries the command suffix "6S" in front of cmp2, and
                        // the read-back entry after it holds cmp2 alone.
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('~')), "SET_DO_SAFE_VALUE_EEP", "6S" + cmp2);
                        rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte('@')), "DO_SAFE_VALUE", cmp2);
                        // A negative index after the three SetCmd calls means the entries were not
                        // stored, and is reported as EAPI_ERR_SET.
                        if (index < 0)
                            err = (int)eRANGE.EAPI_ERR_SET;
                        else err = (int)eRANGE.EAPI_ERR_NO_ERROR;
                    }
                    else err = (int)eRANGE.EAPI_ERR_SET;

                }

                // When online, this send overwrites both err and rec from the offline step. When
                // offline, rec keeps the text returned by the last SetCmd call.
                if (!io.isOffline)
                {
                    err = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }

                // A reply that does not start with '!' turns a transport success into
                // EAPI_ERR_RECV.
                if (err == (int)eRANGE.EAPI_ERR_NO_ERROR)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;
                    if (rec.Substring(0, 1) == "!")
                    {
                        return (int)eRANGE.EAPI_ERR_NO_ERROR;
                    }
                    else
                    {
                        return (int)eRANGE.EAPI_ERR_RECV;
                    }
                }
                else
                {
                    return err;
                }
            }
            else
            {
                ushort cmd = 0;
                ushort addr = 0;
                string data = string.Empty;
                // Channel -1 asks for a module-wide command, and eBIT asks for bit (coil) access.
                // On success GetModbusCmd fills cmd and addr for the ModFun call in the else
                // branch.
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, (int)eRWB.eBIT, ref cmd, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");

                    cmd = (ushort)eModbusFun.FUN_WRITE_MULT_COILS;
                    addr = (ushort)(eModbusDeviceAddr.DO_SAFE_VALUE);
                    // The data bytes go low byte first, separated by spaces with no trailing
                    // space. With byte_len 2 and safe 0x1234, data becomes "34 12".
                    for (int i = 0; i < byte_len; i++)
                    {
                        if (i == (byte_len - 1))
                            data += string.Format("{0:X2}", (safe >> (8 * i)) & 0xFF);
                        else data += string.Format("{0:X2} ", (safe >> (8 * i)) & 0xFF);
                    }
                    // The frame holds slave address, function, start address high and low,
                    // quantity high "00" and low doCh, byte count, then the data. A 16-channel
                    // module with byte_len 2 and safe 0x1234 therefore ends in "00 10 02 34 12".
                    p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 {4:X2} {5:X2} {6}", io.netAddress, cmd, addr / 0x100, addr % 0x100, io.module.doCh, byte_len, data);
                    byte[] cmd2 = Protocol.ModbusStrToByte(p.cmd);
                    byte[] received = new byte[1024];

                    rs = IOAPI.doModbusCmd(io, p, (short)cmd2.Length, cmd2, ref recLen, received, ref responseTime);
                    // Success and failure both record the response time and the raw reply bytes,
                    // and rs is returned either way.
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }
                }
                else
                {
                    // v holds the safe value low byte first, with one entry per byte of byte_len,
                    // for modWriteCoils to send as doCh coils.
                    byte[] v = new byte[byte_len];
                    for (int i = 0; i < byte_len; i++)
                    {
                        v[i] = (byte)((safe >> (8 * i)) & 0xFF);
                    }
                    rs = ModFun.modWriteCoils(io, ref p, addr, io.module.doCh, byte_len, v);
                }
                return rs;
            }
        }
        /// <summary>
        ///     Read the integer value of safe value of all digital output channel
        /// </summary>
        public static short GetDOSafeValue(CIO io, ref CmdDebug p, ref uint safeValue, byte[] bitArr)
        {
            short recLen = 0;
            short responseTime = 0;
            short byte_len = 0;
            short rs = 0;
            string firmware = string.Empty;
            short pf1 = 0;
            // byte_len is forced to 1 below 8 channels, so the ASCII and Modbus parsers below
            // always take at least one byte (two hex digits).
            byte_len = toByte(io.module.doCh);
            if (io.module.doCh < 8)
                byte_len =1;
            // safeValue starts at 0 so the Modbus byte accumulations below start clean, and every
            // failure path returns 0.
            safeValue = 0;
            p.cmdType = -1;
            p.cmdName = "DO_SAFE_VALUE";
            if (io.useProtocol < 1)
            {
                string gCmd = string.Empty;
                string rec = string.Empty;

                // With netAddress 1 a plain module is sent "~014S", and a slot module in slot 2 is
                // sent "~01S24S".
                if (io.module.moduleType == (short)eMODULETYPE.EMODULE_I87K)
                    gCmd = string.Format("~{0:X2}4S", io.netAddress);
                else
                    gCmd = string.Format("~{0:X2}S{1}4S", io.netAddress, io.slotLocate);
                p.cmd = gCmd;

                if (io.slotLocate >= 0 || io.isOffline)
                {
                    if (io.module.remote8K == false)
                    {
                        int index = -1;
                        // This reads back the COMPARE_DO_SAFE_VALUE entry that SetSafeValue
                        // stored. An empty entry or a negative index gives EAPI_ERR_SET.
                        string entry  = OffLineIO.GetCmd(io.slotLocate, "COMPARE_DO_SAFE_VALUE", ref index);
                        if (entry == string.Empty || index < 0)
                            rs = (int)eRANGE.EAPI_ERR_SET;
                        else
                        {
                            string responseHead = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();

                            // parameter drops the first two and the last three characters of the
                            // entry. rec is then rebuilt as a '!' reply carrying the address, so
                            // the parser below handles it like a device reply. The two listed IDs
                            // get an extra "0" before the value and "00" after it.
                            string parameter = entry.Substring(2, entry.Length - 5);
                            if (io.module.ID == "tDA1P1R1" || io.module.ID == "LC221")
                                rec = string.Format("{0}{1:X2}0{2}00", "!", io.netAddress, parameter);
                            else rec = string.Format("{0}{1:X2}{2}", "!", io.netAddress, parameter);
                            rs = (int)eRANGE.EAPI_ERR_NO_ERROR;
                        }
                    }
                    else rs = (int)eRANGE.EAPI_ERR_SET;

                }


                // When online, the device reply replaces any rec and rs rebuilt from the offline
                // entry.
                if (!io.isOffline)
                {
                    rs = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                }

                if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                {
                    p.responseTime = responseTime;
                    p.rec = rec;
                    // Reply data begins at index 3, after '!' and the two address digits.
                    if (rec.Substring(0, 1) == "!")
                    {
                        // These two IDs return a single hex digit as the whole safe value.
                        if (io.module.ID == "87211" || io.module.ID == "GPS721")
                        {
                            safeValue = Convert.ToUInt32(rec.Substring(3, 1), 16);
                        }
                        else if (io.module.doCh > 8 && io.module.doCh <= 16)
                        {
                            safeValue = Convert.ToUInt32(rec.Substring(3, 4), 16);

                            // For these three IDs the byte order of the four digits depends on
                            // firmware version and on the reverse flag.
                            if (io.module.ID == "87057" || io.module.ID == "87061" || io.module.ID == "87037")
                            {
                                uint ver = 0;
                                // Offline, the version stays 0, which takes the byte-swap branch.
                                // That matches the low-byte-first cmp1 that SetSafeValue stored
                                // for these IDs.
                                if (io.isOffline)
                                    ver = 0;
                                else
                                {
                                    Protocol.GetFirmware(io, ref firmware);
                                    // A two-part version is read as hex major and minor, so
                                    // "A2.05" gives 0xA205. A single part is read whole as hex and
                                    // stays 0 if it fails to parse. A two-part string with non-hex
                                    // text makes Convert throw.
                                    string[] parts = firmware.Split('.');
                                    ver = 0;
                                    if (parts.Length == 2)
                                        ver = (Convert.ToUInt32(parts[0], 16) << 8) + Convert.ToUInt32(parts[1], 16);
                                    else if (parts.Length == 1)
                                        UInt32.TryParse(firmware, System.Globalization.NumberStyles.HexNumber, null, out ver);
                                }
                                // The threshold is 0xA200, so any version from major A2 upward
                                // queries the reverse flag, whatever its minor part.
                                if (ver >= (0xA2 << 8))
                                {
                                    CmdDebug flagDebug = new CmdDebug("GetDIReverseFlag");
                                    GetDIReverseFlag(io, ref flagDebug, ref pf1);
                                    // With bit 0x04 of the flag set, the bytes are swapped:
                                    // "!013412" gives "12" + "34", which is 0x1234. With the bit
                                    // clear, the four digits are read in reply order.
                                    if ((pf1 & 0x04) == 0x04)
                                    {
                                        safeValue = Convert.ToUInt32(rec.Substring(5, 2) + rec.Substring(3, 2), 16);
                                    }
                                    else
                                    {
                                        safeValue = Convert.ToUInt32(rec.Substring(3, 4), 16);
                                    }
                                }
                                else
                                {
                                    // Firmware below A2 always returns these modules' value low
                                    // byte first, so it is swapped unconditionally.
                                    safeValue = Convert.ToUInt32(rec.Substring(5, 2) + rec.Substring(3, 2), 16);
                                }
                            }
                            else
                            {
                                safeValue = Convert.ToUInt32(rec.Substring(3, byte_len * 2), 16);
                            }

                        }
                        else safeValue = Convert.ToUInt32(rec.Substring(3, byte_len * 2), 16);
                        // Protocol.toBinary expands the value into bitArr, one entry per output
                        // channel.
                        Protocol.toBinary(safeValue, io.module.doCh, bitArr);
                        return (int)eRANGE.EAPI_ERR_NO_ERROR;
                    }
                    else return (int)eRANGE.EAPI_ERR_RECV;
                }
                else return rs;
            }
            else
            {
                ushort cmd = 0;
                ushort addr = 0;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, (int)eRWB.eBIT, ref cmd, ref addr))
                {

                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // The hand-built read-coils frame holds address, function, start address "00"
                    // plus DO_SAFE_VALUE as the low byte, and quantity "00" plus doCh.
                    p.cmd = string.Format("{0:X2}", io.netAddress) + " " + string.Format("{0:X2}", (ushort)eModbusFun.FUN_READ_COILS)
                         + " 00" + " " + string.Format("{0:X2}", (ushort)eModbusDeviceAddr.DO_SAFE_VALUE) + " 00 " + string.Format("{0:X2}", io.module.doCh);

                    byte[] cmd2 = Protocol.ModbusStrToByte(p.cmd);
                    byte[] received = new byte[1024];

                    rs = IOAPI.doModbusCmd(io, p, (short)cmd2.Length, cmd2, ref recLen, received, ref responseTime);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        // A Modbus read reply carries address, function and byte count before its
                        // data, so data starts at byte 3, low byte first. Bytes 0x34 then 0x12
                        // give 0x1234. pf1 serves only as the loop counter here.
                        for (pf1 = 0; pf1 < byte_len; pf1++)
                            safeValue += (uint)(received[3 + pf1] << (pf1 * 8));

                        Protocol.toBinary(safeValue, io.module.doCh, bitArr);

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }

                }
                else
                {
                    byte[] val = new byte[4];
                    // val has four bytes, enough for a 32-bit value. modReadCoils receives doCh as
                    // the bit count and byte_len as the byte count.
                    rs = ModFun.modReadCoils(io, ref p, cmd, addr, io.module.doCh, byte_len, val);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        // Module 7045 always combines exactly two bytes, low byte first, whatever
                        // byte_len is.
                        if (io.module.ID == "7045")
                            safeValue = ((uint)val[1] << (1 * 8)) + (uint)val[0];
                        else
                        {
                            for (int i = 0; i < byte_len; i++)
                            {
                                safeValue += (uint)(val[i] << (i * 8));
                            }
                        }
                        Protocol.toBinary(safeValue, io.module.doCh, bitArr);
                        // rs is reset to 0 after a successful decode.
                        rs = 0;
                    }
                }

                return rs;
            }
        }
        /// <summary>
        ///     Read the integer value of all digital input channel
        /// </summary>
        public static short ReadDI(CIO io, ref CmdDebug p, ref uint diValue, byte[] diBitArr)
        {
            short recLen = 0;
            short responseTime = 0;
            short byte_len = 0;
            short ret=0;
            p.cmdType = -1;
            p.cmdName = "DI";

            // byte_len counts output bytes and is used only to skip past the output data in ASCII
            // replies. byte_len2 is the width of the input data. Each is forced to 1 for 1 to 7
            // channels.
            byte_len = toByte(io.module.doCh);
            if (io.module.doCh<8&&io.module.doCh>0)
                byte_len = 1;
            short byte_len2 = toByte(io.module.diCh);
            if (io.module.diCh < 8 && io.module.diCh > 0)
                byte_len2 = 1;

            diValue = 0;
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;
                // WDT03 uses "$AA6", the listed counter-capable IDs use "@AADI", and other plain
                // modules use "@AA". Slot modules use "$AAS{slot}6", for example "$01S26".
                if (io.module.moduleType == (short)eMODULETYPE.EMODULE_I87K)
                {
                    if (io.module.ID == "WDT03")
                        cmd = string.Format("${0:X2}6", io.netAddress);
                    else if (io.module.ID == "87026P" || io.module.ID.IndexOf("026") >= 0 || io.module.ID == "LC104" || io.module.ID == "SC4104" || io.module.ID=="SC6104"||io.module.ID=="PIR130" || io.module.ID == "PIR230E")
                        cmd = string.Format("@{0:X2}DI", io.netAddress);
                    else cmd = string.Format("@{0:X2}", io.netAddress);
                }
                else
                {
                    cmd = string.Format("${0:X2}S{1}6", io.netAddress, io.slotLocate);
                }
                p.cmd = cmd;

                // Offline, nothing is sent, and the method returns 0 with diValue 0. diBitArr is
                // left untouched, because toBinary runs only inside the online block.
                if (io.isOffline)
                {
                    ret = 0;
                    diValue = 0;
                }

                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (ret == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        if (io.module.moduleType == (int)eMODULETYPE.EMODULE_I87K)
                        {
                            if (io.module.ID == "WDT03")
                            {
                                if (rec[0] == '!')
                                {
                                    // A WDT03 reply is '!' followed by the output bytes and then
                                    // the input bytes, so the input digits start after 1 +
                                    // 2*byte_len characters.
                                    diValue = Convert.ToUInt32(rec.Substring(1 + byte_len * 2, byte_len2 * 2), 16);
                                    ret = 0;
                                }
                                else return (int)eRANGE.EAPI_ERR_RECV;
                            }
                            else if (io.module.ID == "87026P")
                            {
                                // The 87026P reply holds its input byte at characters 5 and 6.
                                if (rec[0] == '!')
                                    diValue = Convert.ToUInt32(rec.Substring(5, 2), 16);
                                else return (int)eRANGE.EAPI_ERR_RECV;
                            }
                            else
                            {
                                // A '>' reply has no address, so the input digits follow the
                                // output digits. With byte_len and byte_len2 both 1, ">0F05"
                                // yields Substring(3, 2) = "05", so diValue is 5.
                                if (rec[0] == '>')
                                {
                                    diValue = Convert.ToUInt32(rec.Substring(1 + byte_len * 2, byte_len2 * 2), 16);
                                    ret = 0;
                                }
                                else return (int)eRANGE.EAPI_ERR_RECV;
                            }
                        }

                        else
                        {
                            // Slot-module replies start with '!' and two address digits, which
                            // shifts the input digits to 3 + 2*byte_len.
                            if (rec[0] == '!')
                            {
                                diValue = Convert.ToUInt32(rec.Substring(3 + byte_len * 2, byte_len2 * 2), 16);
                                ret = 0;
                            }
                            else return (int)eRANGE.EAPI_ERR_RECV;
                        }
                    }
                    // This runs after any online send. On a transport error it writes the zero
                    // value, but the early returns on a bad lead character skip it.
                    Protocol.toBinary(diValue, io.module.diCh, diBitArr);
                }
                return ret;
            }
            else
            {
                ushort cmd = 0;
                ushort addr = 0;
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, (int)eRWB.eBIT, ref cmd, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // The start address is chosen by substring matches on the ID. IndexOf("t")
                    // matches any ID containing a lowercase t. The quantity is diCh printed as two
                    // hex digits.
                    if (io.module.ID.IndexOf("t") >= 0||io.module.ID=="7024R"||io.module.ID=="7024U" || io.module.ID.IndexOf("LC") >= 0 || io.module.ID.IndexOf("SC") >=0 || io.module.ID.IndexOf("26") >= 0 || io.module.ID.IndexOf("7002")>=0)
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 02 00 20 00 " + string.Format("{0:X2}", io.module.diCh);
                    else p.cmd = string.Format("{0:X2}", io.netAddress) + " 02 00 00 00 " + string.Format("{0:X2}", io.module.diCh);

                    byte[] cmd2 = Protocol.ModbusStrToByte(p.cmd);
                    byte[] received = new byte[1024];
                    
                    ret = IOAPI.doModbusCmd(io, p, (short)cmd2.Length, cmd2, ref recLen, received, ref responseTime);
                    if (ret == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        // The input bytes from offset 3 are accumulated low byte first into
                        // diValue.
                        for (short i = 0; i < byte_len2; i++) diValue += (uint)(received[3 + i] << (i * 8));

                        Protocol.toBinary(diValue, io.module.diCh, diBitArr);
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }

                }
                else
                {
                    byte[] val = new byte[4];
                    // modReadCoils reads diCh bits as byte_len2 bytes into the four-byte val,
                    // which is then combined low byte first.
                    ret = ModFun.modReadCoils(io, ref p, cmd, addr, io.module.diCh, byte_len2, val);
                    if (ret == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        for (int i = 0; i < byte_len2; i++)
                        {
                            diValue = diValue + (uint)(val[i] << (i * 8));
                        }

                        Protocol.toBinary(diValue, io.module.diCh, diBitArr);
                        ret = 0;
                    }
                }
                return ret;
            }
        }
     /// <summary>
     ///     This function is used to read n-bit counter for the digital input channel of desired input
     ///     module.You can refer to manual for the support of 16 bit counter and 32 bits counter
     /// </summary>
        public static short ReadDICnt(CIO io, ref CmdDebug p, int chIndex, ref uint diCnt)
        {
            short recLen = 0;
            short responseTime = 0;
            short rs = 0;

            // The caller's CmdDebug is replaced by a fresh object through the ref parameter, so no
            // field it held before survives.
            p = new CmdDebug("");
            p.cmdType = -1;
            p.cmdName = Var.CHStr(chIndex) + "DI_COUNTER";
            diCnt = 0;
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;

                // With netAddress 1 and channel 3, the commands are "@01REC3" for the listed
                // analog IDs, "@01RE" for other analog modules, and "#013" otherwise. "#0103" is
                // used above 16 inputs, and a slot module in slot 2 gets "#01S2C3".
                if (io.module.moduleType == (short)eMODULETYPE.EMODULE_I87K)
                {
                    if (io.module.diCh <= 16)
                    {
                        if (io.module.aiCh > 0)
                        {
                            if (io.module.ID == "87016" || io.module.ID == "87026P" || io.module.ID.IndexOf("026") >= 0 || io.module.ID.IndexOf("002") >= 0 || io.module.ID == "tAD4P2C2")
                                cmd = string.Format("@{0:X2}REC{1:X1}", io.netAddress, chIndex);
                            else cmd = string.Format("@{0:X2}RE", io.netAddress);
                        }
                        else cmd = string.Format("#{0:X2}{1:X1}", io.netAddress, chIndex);
                    }
                    else
                    {
                        cmd = string.Format("#{0:X2}{1:X2}", io.netAddress, chIndex);
                    }
                }
                else
                {
                    if (io.module.diCh <= 16)
                    {
                        cmd = string.Format("#{0:X2}S{1}C{2:X1}", io.netAddress, io.slotLocate, chIndex);
                    }
                    else
                    {
                        cmd = string.Format("#{0:X2}S{1}C{2:X2}", io.netAddress, io.slotLocate, chIndex);
                    }
                }
                p.cmd = cmd;

                // Offline, nothing is sent, and the count and result are both 0.
                if (io.isOffline)
                {
                    diCnt = 0;
                    rs = 0;
                }
                if (!io.isOffline)
                {
                    rs = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        if (rec[0] == '!')
                        {
                            // An 11-character reply is '!', two address digits and eight hex
                            // digits, so "!01FFFFFFFF" gives 0xFFFFFFFF. Any other length is read
                            // as five decimal digits, so "!0100123" gives 123.
                            if (rec.Length == 11)
                            {
                                diCnt = Convert.ToUInt32(rec.Substring(3, 8), 16);
                            }
                            else
                            {
                                diCnt = Convert.ToUInt32(rec.Substring(3, 5));
                            }
                            rs = 0;
                        }
                        else return (int)eRANGE.EAPI_ERR_RECV;
                    }
                }
                return rs;
            }
            else
            {
                ushort cmd1 = 0;
                ushort addr = 0;

                if (!ModbusTool.GetModbusCmd(io, ref p, (short)chIndex, (int)eRWB.eBIT, ref cmd1, ref addr))
                {
          
                    Document.TLog(io.module.ID, p.cmdName + " not supported");

                    cmd1 = (int)eModbusFun.FUN_READ_HOLDING;
                    addr = 0;
                    // This branch is for analog-capable modules whose ID lacks "26". Each gets a
                    // holding-register address: 7002 uses 0x60 + channel, tAD4P2C2 uses 0x80 +
                    // channel, XV308/XV310 use 0x80 + 2*channel with two registers, and others use
                    // 0x60 with one register.
                    if (io.module.aiCh > 0 && io.module.ID.IndexOf("26") <0)
                    {
                        cmd1 = (int)eModbusFun.FUN_READ_HOLDING;
                        if (io.module.ID == "7002")
                            addr = (ushort)(0x60 + chIndex);
                        else if (io.module.ID == "tAD4P2C2")
                            addr = (ushort)(0x80 + chIndex);
                        else if (io.module.ID == "XV308" || io.module.ID == "XV310")
                            addr = (ushort)(0x80 + chIndex*2);
                        else addr = 0x60;
                        if (io.module.ID == "XV308" || io.module.ID == "XV310")
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 02", io.netAddress, cmd1, addr / 0x100, addr % 0x100);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 01", io.netAddress, cmd1, addr / 0x100, addr % 0x100);
                    }
                    else if (io.module.ID == "Z2026"||io.module.ID =="7024R"||io.module.ID=="ZT-2026" || io.module.ID == "7026" || io.module.ID == "7024U")
                    {
                        cmd1 = (int)eModbusFun.FUN_READ_HOLDING;
                        // IDs containing "2026" step two registers per channel, so channel 3 gives
                        // 0x86. The others here step one, giving 0x83. Both read two registers.
                        if (io.module.ID.IndexOf("2026") >= 0)
                        {
                            addr = (ushort)(0x80 + chIndex * 2);
                        }
                        else addr = (ushort)(0x80 + chIndex);

                        p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 02", io.netAddress, cmd1, addr / 0x100, addr % 0x100);
                    }
                    else
                    {
                        // LC101 reads holding registers and other IDs read input registers.
                        // Substring(0, 2) needs an ID of at least two characters. XV IDs start at
                        // 2*channel and read two registers, while others start at the channel and
                        // read one.
                        if (io.module.ID == "LC101")
                            cmd1 = (int)eModbusFun.FUN_READ_HOLDING;
                        else cmd1 = (int)eModbusFun.FUNREAD_INPUT;
                        if (io.module.ID.Substring(0, 2) == "XV")
                            p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 02", io.netAddress, cmd1, chIndex * 2);
                        else p.cmd = string.Format("{0:X2} {1:X2} 00 {2:X2} 00 01", io.netAddress, cmd1, chIndex);
                    }

                    byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
                    byte[] received = new byte[1024];

                    rs = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, received, ref responseTime);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        // XV replies hold the low word first, each word big-endian. Bytes 00 05 00
                        // 01 give 0x0005 + 0x00010000 = 0x00010005. All other IDs take one
                        // big-endian word from bytes 3 and 4.
                        if (io.module.ID.Substring(0, 2) == "XV")
                        {
                            diCnt = (UInt32)((received[3] << 8) + received[4] + (received[5] << 24) + (received[6] << 16));

                        }
                        else diCnt = (UInt32)(received[4] + (received[3] << 8));
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                        return (int)eRANGE.EAPI_ERR_NO_ERROR;
                    }

                    // On failure the raw reply is still recorded, and control falls through to
                    // return the error code.
                    p.responseTime = responseTime;
                    p.rec = Protocol.ModbusByteToStr(received, recLen);
                }
                else
                {

                    UInt32 cnt32 = 0;
                    ushort cnt16 = 0;
                    // A 32-bit read is used for XV IDs, IDs containing 2026 or 6026, and modules
                    // whose dioConfig[2] is 1. All others read a 16-bit register.
                    if (io.module.ID.Substring(0, 2) == "XV" || io.module.ID.IndexOf("2026")>=0 || io.module.ID.IndexOf("6026") >= 0 || io.module.dioConfig[2] == 1)
                    {//32位

                        rs = ModFun.modReadLong(io, ref p, cmd1, addr, ref cnt32, false);
                        diCnt = cnt32;
                    }
                    else
                    {
                        rs = ModFun.modReadInt(io, ref p, cmd1, addr, ref cnt16);
                        diCnt = cnt16;
                    }
                }

                return rs;
            }

        }
        /// <summary>
        ///     This function is used to reset n-bit counter for the digital input channel of
        ///     desired input module. You can refer to manual for the support of 16 bit counter
        ///     and 32 bits counter
        /// </summary>
        public static short ClearDICnt(CIO io, ref CmdDebug p, int chIndex)
        {
            short recLen = 0;
            short responseTime = 0;
            short rs = 0;

            // As in ReadDICnt, a new CmdDebug replaces the caller's object.
            p = new CmdDebug("");
            p.cmdType = 20;
            p.cmdName = Var.CHStr(chIndex) + "DI_COUNTER";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;

                // With netAddress 1 and channel 3, the commands are "@01CEC3", "@01CE" (no
                // channel), "$01C3", "$01C03" above 16 inputs, and "$01S2C3" for slot 2.
                if (io.module.moduleType == (short)eMODULETYPE.EMODULE_I87K)
                {

                    if (io.module.diCh <= 16)
                    {
                        if (io.module.aiCh > 0)
                        {
                            if (io.module.ID == "87026P" || io.module.ID == "87016"||io.module.ID.IndexOf("026")>=0||io.module.ID.IndexOf("002")>=0||io.module.ID=="tAD4P2C2")
                            {
                                cmd = string.Format("@{0:X2}CEC{1:X1}", io.netAddress, chIndex);
                            }
                            else
                            {
                                cmd = string.Format("@{0:X2}CE", io.netAddress);
                            }
                        }
                        else cmd = string.Format("${0:X2}C{1:X1}", io.netAddress, chIndex);
                    }
                    else
                    {
                        cmd = string.Format("${0:X2}C{1:X2}", io.netAddress, chIndex);
                    }
                }
                else
                {
                    if (io.module.diCh <= 16)
                    {
                        cmd = string.Format("${0:X2}S{1}C{2:X1}", io.netAddress, io.slotLocate, chIndex);
                    }
                    else
                    {
                        cmd = string.Format("${0:X2}S{1}C{2:X2}", io.netAddress, io.slotLocate, chIndex);
                    }
                }

                p.cmd = cmd;

                // Offline counts as success without sending anything.
                if (io.isOffline)
                    rs = (int)eRANGE.EAPI_ERR_NO_ERROR;

                if (!io.isOffline)
                {
                    rs = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        // Any reply not starting with '!' is reported as EAPI_ERR_RECV, even
                        // though the transport succeeded.
                        if (rec[0] != '!')
                        {
                            rs = (int)eRANGE.EAPI_ERR_RECV;
                        }
                    }
                }
                return rs;
            }
            else
            {
                ushort cmd = 0;
                ushort addr = 0;

                if (!ModbusTool.GetModbusCmd(io, ref p, (short)chIndex, (int)eRWB.eBIT, ref cmd, ref addr))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");


                    // A single-coil write with "FF 00" sets the coil on. The coil address is a
                    // fixed high byte with the channel as the low byte, so channel 3 on the 02
                    // form ends in "02 03 FF 00".
                    cmd = (ushort)eModbusFun.FUN_WRITE_SINGLE_COIL;
                    // The branches are tested in order. Analog modules without "026" come first,
                    // then IDs with 7026 and the listed IDs, then IDs containing 2026 (high byte
                    // 03), and everything else falls to the 02 form.
                    if (io.module.aiCh > 0 && io.module.ID.IndexOf("026")<0)
                    {
                        if (io.module.ID == "7002" || io.module.ID == "tAD4P2C2" || io.module.ID == "XV308"||io.module.ID=="XV310")
                        {
                            p.cmd = string.Format("{0:X2} {1:X2} 02 {2:X2} FF 00", io.netAddress, cmd, chIndex);
                        }
                        else
                        {
                            // For these analog modules the coil address is fixed and ignores
                            // chIndex.
                            p.cmd = string.Format("{0:X2} {1:X2} 01 09 FF 00", io.netAddress, cmd);
                        }
                    }
                    else if (io.module.ID.IndexOf("7026")>=0 || io.module.ID == "LC101" || io.module.ID == "LC131" || io.module.ID == "7024U" || io.module.ID == "7024R")
                    {
                        p.cmd = string.Format("{0:X2} {1:X2} 02 {2:X2} FF 00", io.netAddress, cmd, chIndex);
                    }
                    else if (io.module.ID.IndexOf("2026")>=0)
                    {
                        p.cmd = string.Format("{0:X2} {1:X2} 03 {2:X2} FF 00", io.netAddress, cmd, chIndex);
                    }
                    else
                    {
                        p.cmd = string.Format("{0:X2} {1:X2} 02 {2:X2} FF 00", io.netAddress, cmd, chIndex);
                    }

                    byte[] cmd1 = Protocol.ModbusStrToByte(p.cmd);
                    byte[] received = new byte[1024];

                    rs = IOAPI.doModbusCmd(io, p, (short)cmd1.Length, cmd1, ref recLen, received, ref responseTime);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }

                }
                else
                {
                

                    // This writes true to the looked-up coil address, the same action as the
                    // hand-built frame.
                    rs = ModFun.modWriteSingleCoil(io, ref p, addr, true);
                }


                return rs;
            }
        }
       
        /// <summary>
        ///     This function is used to get the specified HI or Low latch value for digital input
        ///     channels of desired input module.
        /// </summary>
        public static short ReadDILatch(CIO io, ref CmdDebug p, int HiLo, ref uint latchValue, byte[] latchBitArr)
        {

            short recLen = 0;
            short responseTime = 0;
            short byte_len = 0;
            short rs = 0;
            short err = (int)eRANGE.EAPI_ERR_RECV;

            
            p.cmdType = -1;
            // HiLo indexes Var.HiLoStr and is also sent as-is in the ASCII command, so it must be
            // a valid index into that array.
            p.cmdName = "DI_" + Var.HiLoStr[HiLo] + "LATCH";

            // byte_len skips the output digits in ASCII replies, and byte_len2 sizes the latch
            // data. Unlike ReadDI, neither gets a minimum of 1 here.
            byte_len = toByte(io.module.doCh);
            short byte_len2 = toByte(io.module.diCh);
            latchValue = 0;
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;
                if (io.module.moduleType == (short)eMODULETYPE.EMODULE_I87K)
                {

                    // With netAddress 1 and HiLo 1 this gives "$01L1", and "$01S2L1" for a slot
                    // module in slot 2.
                    cmd = string.Format("${0:X2}L{1}", io.netAddress, HiLo);
                }
                else
                {
                    cmd = string.Format("${0:X2}S{1}L{2}", io.netAddress, io.slotLocate, HiLo);
                }
                p.cmd = cmd;

                // Offline reports success with a zero latch value.
                if (io.isOffline)
                {
                    err = (int)eRANGE.EAPI_ERR_NO_ERROR;
                    latchValue = 0;
                }

                if (!io.isOffline)
                {
                    err = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (err == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        if (rec[0] == '!')
                        {
                            // The latch digits follow '!' and the output digits. With byte_len 1
                            // and byte_len2 1, "!0003" yields "03".
                            latchValue = Convert.ToUInt32(rec.Substring(1 + byte_len * 2, byte_len2 * 2), 16);
                            err = (int)eRANGE.EAPI_ERR_NO_ERROR;
                        }
                        else return (int)eRANGE.EAPI_ERR_RECV;
                    }
                }
                // toBinary runs offline and after transport errors, writing the zero value. Only
                // the early return on a bad lead character skips it.
                Protocol.toBinary(latchValue, io.module.diCh, latchBitArr);
                return err;
            }
            else
            {
                ushort cmd = 0;
                ushort addr = 0;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, (int)eRWB.eBIT, ref cmd, ref addr))
                {
                   
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // ELATCH_LO reads coils from one start address, and any other HiLo reads from
                    // the other, with diCh coils in either case.
                    if (HiLo == (int)eLATCH.ELATCH_LO)
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 01 00 60 00 " + string.Format("{0:X2}", io.module.diCh);
                    else p.cmd = string.Format("{0:X2}", io.netAddress) + " 01 00 40 00 " + string.Format("{0:X2}", io.module.diCh);

                
                    byte[] cmd1 = Protocol.ModbusStrToByte(p.cmd);
                    byte[] received = new byte[1024];

                    rs = IOAPI.doModbusCmd(io, p, (short)cmd1.Length, cmd1, ref recLen, received, ref responseTime);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        // Latch bytes from offset 3 are combined low byte first.
                        for (short i = 0; i < byte_len2; i++) latchValue += (uint)(received[3 + i] << (i * 8));

                        Protocol.toBinary(latchValue, io.module.diCh, latchBitArr);
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }

                }
                else
                {
                    //read modbus
                    byte[] val = new byte[byte_len2];
                    short bitCount = io.module.diCh;
                    // Here val is sized to byte_len2, not to four bytes, and modReadCoils reads
                    // diCh bits into it.
                    rs = ModFun.modReadCoils(io, ref p, cmd, addr, bitCount, byte_len2, val);

                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        for (short i = 0; i < byte_len2; i++)
                        {
                            latchValue = latchValue + (uint)(val[i] << (i * 8));
                        }

                        Protocol.toBinary(latchValue, io.module.diCh, latchBitArr);

                    }
                }
                return rs;
            }
        }
        /// <summary>
        ///     This function is used to clear HI/LOW latch value for digital input channels of desired
        ///     input module.
        /// </summary>
        public static short ClearDILatch(CIO io, ref CmdDebug p)
        {
            short recLen = 0;
            short responseTime = 0;
          
            short rs = 0;

            p.cmdType = 20;
            p.cmdName = "DI_LATCH";
            if (io.useProtocol < 1)
            {
                string cmd = string.Empty;
                string rec = string.Empty;

                if (io.module.moduleType == (short)eMODULETYPE.EMODULE_I87K)
                {
                    // With netAddress 1 this gives "$01C", and "$01S2C" for a slot module in slot
                    // 2. The command clears both latches at once, with no HiLo argument.
                    cmd = string.Format("${0:X2}C", io.netAddress);
                }
                else
                {
                    cmd = string.Format("${0:X2}S{1}C", io.netAddress, io.slotLocate);
                }
                p.cmd = cmd;

                // Offline counts as success without sending anything.
                if (io.isOffline)
                {
                    rs = (int)eRANGE.EAPI_ERR_NO_ERROR;
                }

                if (!io.isOffline)
                {
                    rs = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        p.responseTime = responseTime;
                        p.rec = rec;
                        // Only a reply starting with '!' is accepted as a cleared latch.
                        if (rec[0] != '!')
                        {
                            rs = (int)eRANGE.EAPI_ERR_RECV;
                        }
                    }
                }
                return rs;
            }
            else
            {
                ushort cmd = 0;
                ushort addr = 0;

                if (!ModbusTool.GetModbusCmd(io, ref p, -1, (int)eRWB.eBIT, ref cmd, ref addr))
                {
                   
                    Document.TLog(io.module.ID, p.cmdName + " not supported");

                    // The coil address depends on module kind, and any module with analog inputs
                    // or outputs takes the first form. Substring(0, 2) is evaluated first, so the
                    // ID needs at least two characters.
                    if (io.module.ID.Substring(0, 2) == "XV" || io.module.ID=="7065" || io.module.ID.IndexOf("LC") >= 0 || io.module.ID.IndexOf("SC")>=0 || io.module.aiCh > 0 || io.module.aoCh > 0)
                        p.cmd = string.Format("{0:X2}", io.netAddress) + " 05 01 07 FF 00";
                    else p.cmd = string.Format("{0:X2}", io.netAddress) + " 05 01 00 FF 00";
                    byte[] cmd1 = Protocol.ModbusStrToByte(p.cmd);
                    byte[] received = new byte[1024];

                    rs = IOAPI.doModbusCmd(io, p, (short)cmd1.Length, cmd1, ref recLen, received, ref responseTime);
                    if (rs == (int)eRANGE.EAPI_ERR_NO_ERROR)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(received, recLen);
                    }

                }
                else
                {

                    // This sets the looked-up coil on, the same action as the hand-built
                    // single-coil frame.
                    rs = ModFun.modWriteSingleCoil(io, ref p, addr, true);
                }
                return rs;
            }
        }
    }
}
