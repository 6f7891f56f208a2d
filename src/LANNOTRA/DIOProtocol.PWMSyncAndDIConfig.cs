/*
 * Sends PWM, digital-input and PIR settings to an I/O module and reads their state back, using
 * either DCON text commands or Modbus, chosen by comparing io.useProtocol with the Modbus_RTU
 * value. Each public method stamps the caller's CmdDebug record, builds and sends a request
 * through IOAPI or ModFun, copies the reply and response time into the record, and returns a short
 * result code in which 0 from the send helpers counts as success. DCON setters also write their
 * command into the OffLineIO command list. Several getters rebuild a reply from that list and,
 * after a live read, write the read value back into it. Modbus paths ask ModbusTool for a function
 * code and address first and, if it has none, log and fall back to fixed values.
 */
using System;
using System.Threading;


namespace LANNOTRA
{
	public static partial class DIOProtocol
	{
		/***************************************
		函数名：SyncPWMStart
		参   数：0 -- turn off；1 -- turn on 
		说   明：启动所有PWM通道
		***************************************/
		public static short SyncPWMStart(CIO io, ref CmdDebug p, short enStatus)
		{
			// recLen and responseTime are filled by reference by whichever send helper runs; res
			// carries that helper's code unless a later check replaces it.
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			p.cmdType = (short)CmdTypeID.SYNC_PWM;
			p.cmdName = "SYNC_PWM";


			//DCON					
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{
				string cmdFormat = string.Empty;
				string recFormat = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// Remote form: "$", the address as two hex digits, "Y" and the status as one
					// hex digit, so address 1 with enStatus 1 gives "$01Y1".
					cmdFormat = string.Format("${0:X2}Y{1:X1}", io.netAddress, enStatus);
				}
				else
				{
					// Slot form adds "S" and the slot number before "Y", for example "$01S2Y1" for
					// slot 2; the status is printed in decimal here, which matches hex for 0 and
					// 1.
					cmdFormat = string.Format("${0:X2}S{1:X1}Y{2}", io.netAddress, io.slotLocate, enStatus);
				}


				p.cmd = cmdFormat;
				// Offline: nothing is sent and res stays 0. The local reply text is not copied
				// into p, so p.rec and p.responseTime keep their old values.
				if (io.isOffline)
				{
					res = 0;
					recFormat = "!01";
				}
				else
				{
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref recFormat, ref responseTime);
					if (res == 0)
					{
						p.responseTime = responseTime;
						p.rec = recFormat;
					}
					// A reply starting with '?' is a rejection. The watchdog event is raised only
					// when io.wdtTimeout is set, but the result becomes RetErr_IllegalCmd either
					// way.
					if (res == 0)
					{
						//module wdt timeout
						if (recFormat[0] == '?')
						{
							if (io.wdtTimeout)
							{
								EventCenter.ConfigEvent(1, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
							}
							res = RetCode.RetErr_IllegalCmd;
						}
					}
				}
			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
                ushort fnCode = 0;
                ushort memAddress = 0;
                //modbus cmd
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref memAddress))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = (ushort)FunctionCode.WRITE_SINGLE_COIL;

                    // Coil 0x0121 gets FF 00 only for enStatus 1; any other value, not just 0,
                    // writes 00 00.
                    if (enStatus == 1) p.cmd = string.Format("{0:X2} {1:X2} 01 21 ff 00", io.netAddress, fnCode);
                    else p.cmd = string.Format("{0:X2} {1:X2} 01 21 00 00", io.netAddress, fnCode);

                    // The text frame is turned into bytes for sending. The 1024-byte buffer
                    // receives the reply, and recLen gives how much of it is used.
                    byte[] buffer = Protocol.ModbusStrToByte(p.cmd);
                    byte[] rBuffer = new byte[1024];
                    res = IOAPI.doModbusCmd(io, p, (short)buffer.Length, buffer, ref recLen, rBuffer, ref responseTime);
                    // The watchdog event is raised on both success and failure when io.wdtTimeout
                    // is set. The reply bytes are stored as text either way, and only success is
                    // mapped to RetErr_OK.
                    if (res == 0)
                    {
                        if (io.wdtTimeout)
                        {
                            EventCenter.ConfigEvent(1, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        }

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rBuffer, recLen);
                        res = RetCode.RetErr_OK;
                    }
                    else
                    {
                        if (io.wdtTimeout )
                        {
                            EventCenter.ConfigEvent(1, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                        }

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rBuffer, recLen);
                    }
                }                 
                else
                {
                    // With a table address, a coil write of true happens only for enStatus 1, the
                    // same rule as the fallback frame.
                    if (enStatus == 1)
                        res = ModFun.modWriteSingleCoil(io, ref p, memAddress, true);
                    else res = ModFun.modWriteSingleCoil(io, ref p, memAddress, false);
                }
              
			}
			else
			{
				// Protocols that are neither DCON nor Modbus RTU/ASCII are refused without any
				// traffic.
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}

		/***************************************
		函数名：SavePWMConfig
		说   明：保存PWM配置
		***************************************/
		public static short SavePWMConfig(CIO io, ref CmdDebug p)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			p.cmdType = (short)CmdTypeID.SET_PARAM;
			p.cmdName = "SAVE_PWM_CONFIG";

			//save store save for save_config may need more time
			short timeout = io.useTimeout;
			io.useTimeout = 500;

			//DCON
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// Remote form is "$" plus the address plus "W", for example "$01W".
					cmdFormat = string.Format("${0:X2}W", io.netAddress);
				}

				p.cmd = cmdFormat;

				// The command is recorded in the offline list when a slot is known or the module
				// is offline, unless the module is remote8K. Otherwise the result is set to
				// RetErr_UpdateConfigFail.
				if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
				{
					int index = -1;
					// Substring(3) drops "$" and the two address digits, so "$01W" is stored with
					// parameter "W". The head is the first character's code in hex, and '$'
					// becomes "24".
					string parameter = cmdFormat.Substring(3);
					string cmdName = string.Empty;
					cmdName = "SAVE_PWM";

					rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(cmdFormat[0])), cmdName, parameter);
					// A negative index from SetCmd means no entry was stored.
					if (index < 0) res = RetCode.RetErr_UpdateConfigFail;
					else res = RetCode.RetErr_OK;

				}
				else res = RetCode.RetErr_UpdateConfigFail;
				// Online, the send result overwrites the offline-list result, so a failed list
				// update is not reported when the send succeeds.
				if (!io.isOffline)
				{
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
					io.useTimeout = timeout;//recover
				}

				// Offline, rec is the text returned by OffLineIO.SetCmd, and success still
				// requires it to begin with '!'.
				if (res == 0)
				{
					p.responseTime = responseTime;
					p.rec = rec;
					if (rec[0] != '!')
					{
						res = RetCode.RetErr_IllegalCmd;
					}
				}

			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
                ushort fnCode = 0;
                ushort memAddress = 0;
                //modbus cmd
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref memAddress))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = (ushort)FunctionCode.WRITE_SINGLE_COIL;
                    // Fallback frame writes FF 00 to coil 0x0120.
                    p.cmd = string.Format("{0:X2} {1:X2} 01 20 ff 00", io.netAddress, fnCode);

                    byte[] buffer = Protocol.ModbusStrToByte(p.cmd);
                    byte[] rBuffer = new byte[1024];
                    res = IOAPI.doModbusCmd(io, p, (short)buffer.Length, buffer, ref recLen, rBuffer, ref responseTime);
                    io.useTimeout = timeout;//recover
                    if (res == 0)
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rBuffer, recLen);
                        res = RetCode.RetErr_OK;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rBuffer, recLen);
                    }
                }
               
                else
                res = ModFun.modWriteSingleCoil(io, ref p, memAddress, true);
            }
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			io.useTimeout = timeout;//recover
			return res;
		}

		/***************************************
		函数名：GetPWMDIOStatus
		pwmBitArr 
		说   明：获取PWM和DI状态
		***************************************/
		public static short GetPWMDIOStatus(CIO io, ref CmdDebug p , byte[] pwmBitArr, byte[] diBitArr)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;
			// cmdType -1 marks this as a status read rather than a GET_PARAM or SET_PARAM command.
			p.cmdType = -1;
			p.cmdName = "PWM_DIO_STATUS";

			//DCON					
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// Remote form "@01DI"; the slot form at 247 adds the slot, as in "@01S2DI".
					cmdFormat = string.Format("@{0:X2}DI", io.netAddress);
				}
				else
				{
					cmdFormat = string.Format("@{0:X2}S{1}DI", io.netAddress, io.slotLocate);
				}

				p.cmd = cmdFormat;
				if (io.isOffline)
				{
					// The fixed offline reply carries 00 for both masks, so every PWM and DI entry
					// decodes as off.
					rec = "!010000";
					res = RetCode.RetErr_OK;
				}
				else
				{
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
				}

				if (res == 0)
				{
					p.responseTime = responseTime;
					p.rec = rec;
					// Reply layout is '!', two address characters, two hex digits of PWM mask and
					// two of DI mask. For example "!010305" gives a PWM mask of 0x03 spread over
					// pwmCh entries and a DI mask of 0x05 spread over diCh entries.
					if (rec[0] == '!')
					{
						ushort val = Convert.ToUInt16(rec.Substring(3, 2), 16);
						Protocol.toBinary(val, io.module.pwmCh, pwmBitArr);

						val = Convert.ToUInt16(rec.Substring(5, 2), 16);
						Protocol.toBinary(val, io.module.diCh, diBitArr);
						res = RetCode.RetErr_OK;
					}
					else res = RetCode.RetErr_IllegalCmd;
				}
			}
			//Modbus
			else
			{
                //modbus cmd
                ushort fnCode = 0;			//function code
                // Every protocol value not below Modbus_RTU reaches this branch, including values
                // that the other methods answer with RetErr_ProtocolNotSupported.
                ushort memAddress = 0;		//do address
                // p is replaced with a fresh record, so after return the caller's p describes only
                // the last Modbus request, not the one stamped at the top.
                p = new CmdDebug("");
                p.cmdType = -1;
                p.cmdName = "PWM_ON_STATUS";
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref memAddress))
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = (ushort)FunctionCode.READ_COILS;
                    // Fallback read-coils frame starts at coil 0x0000 and asks for pwmCh coils.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 00 00 {2:X2}", io.netAddress, fnCode, io.module.pwmCh);

                    byte[] buffer = Protocol.ModbusStrToByte(p.cmd);
                    byte[] rBuffer = new byte[1024];
                    res = IOAPI.doModbusCmd(io, p, (short)buffer.Length, buffer, ref recLen, rBuffer, ref responseTime);
                    if (res == 0)
                    {
                        // rBuffer[3] is taken as the status byte, so a single byte of PWM state is
                        // decoded.
                        Protocol.toBinary(rBuffer[3], io.module.pwmCh, pwmBitArr);

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rBuffer, recLen);
                        res = RetCode.RetErr_OK;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rBuffer, recLen);
                    }             
                }
               
                else
                {
                    // The table path reads the status into a one-byte buffer, so this path also
                    // decodes one byte.
                    byte[] val = new byte[1];
                    short num = io.module.pwmCh;
                    res = ModFun.modReadCoils(io, ref p, fnCode, memAddress, num, 1, val);
                    if (res == 0)
                    {
                        Protocol.toBinary(val[0], io.module.pwmCh, pwmBitArr);
                    }
                }
                // If the PWM read fails, the DI read is skipped and diBitArr is left untouched.
                if (res != 0) return res;

                //modbus cmd 
                p = new CmdDebug("");
                p.cmdType = -1;
                p.cmdName = "PWM_DI_STATUS";
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref memAddress))
                {

                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    fnCode = (ushort)FunctionCode.READ_COILS;
                    // Fallback DI read starts at coil 0x0020 and asks for diCh coils.
                    p.cmd = string.Format("{0:X2} {1:X2} 00 20 00 {2:X2}", io.netAddress, fnCode, io.module.diCh);

                    byte[] buffer = Protocol.ModbusStrToByte(p.cmd);
                    byte[] rBuffer = new byte[1024];
                    res = IOAPI.doModbusCmd(io, p, (short)buffer.Length, buffer, ref recLen, rBuffer, ref responseTime);
                    if (res == 0)
                    {
                        Protocol.toBinary(rBuffer[3], io.module.diCh, diBitArr);

                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rBuffer, recLen);
                        res = RetCode.RetErr_OK;
                    }
                    else
                    {
                        p.responseTime = responseTime;
                        p.rec = Protocol.ModbusByteToStr(rBuffer, recLen);
                    }
                    // Returning here gives the same result as falling through to the final return.
                    return res;
                }
              
                else
                {
                    byte[] val = new byte[1];
                    short num = io.module.diCh;
                    res = ModFun.modReadCoils(io, ref p, fnCode, memAddress, num, 1, val);
                    if (res == 0)
                    {
                        Protocol.toBinary(val[0], io.module.diCh, diBitArr);
                    }
                }
				
			}
			return res;
		}

		/************* DI point*************/
		public static short EnableDICh(CIO io, ref CmdDebug p, uint ChStatus)
		{
			// p.cmdType and p.cmdName are not set here, so the record keeps whatever the caller
			// left in them.
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			//DCON
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{
				// Only remote modules send anything. Another DCON module type falls through and
				// returns 0 without traffic.
				if (io.module.moduleType == ModuleType.Remote)
				{
					string cmdFormat = string.Empty;
					string rec = string.Empty;
					if (io.module.moduleType == ModuleType.Remote)
					{
						// ChStatus is printed as at least two hex digits, so 0x0F gives "$01D0F",
						// and values above 0xFF make the command longer.
						cmdFormat = string.Format("${0:X2}D{1:X2}", io.netAddress, ChStatus);
					}

					p.cmd = cmdFormat;

					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
					if (res == 0)
					{
						p.responseTime = responseTime;
						p.rec = rec;
						if (rec[0] != '!')
						{
							res = RetCode.RetErr_IllegalCmd;
						}
					}
					return res;
				}
			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
				// The DI enable mask has no Modbus form here; both branches refuse.
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}



		public static short GetEnableDICh(CIO io, ref CmdDebug p, ref uint ChStatus , byte[] ChBitArr)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			// Only cmdType is set; cmdName keeps the caller's value.
			p.cmdType = (short)CmdTypeID.GET_PARAM;
            
			//DCON					
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// "$01D" is sent even when the module is offline, since this method has no
					// offline check.
					cmdFormat = string.Format("${0:X2}D", io.netAddress);
				}

				p.cmd = cmdFormat;

				res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
				if (res == 0)
				{
					p.responseTime = responseTime;
					p.rec = rec;
					if (rec[0] == '!')
					{
						// The mask is the two hex digits after '!' and the address, so "!010F"
						// stores 15 in ChStatus and spreads it over diCh entries of ChBitArr.
						ChStatus = Convert.ToUInt32(rec.Substring(3, 2), 16);
						Protocol.toBinary(ChStatus, io.module.diCh, ChBitArr);
						return RetCode.RetErr_OK;
					}
					else return RetCode.RetErr_IllegalCmd;
				}
			}
			
			// A failed DCON send also ends here, so the caller gets RetErr_ProtocolNotSupported
			// instead of the send's own code.
			return RetCode.RetErr_ProtocolNotSupported;
			
		}
		/*************DI Connect*************/
		/***************************************
		函数名：SetDIConnection
		说   明：Enbale DI connection
		***************************************/
		public static short SetDIConnection(CIO io, ref CmdDebug p, short enableFlag)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			p.cmdType = (short)CmdTypeID.SET_PARAM;
			p.cmdName = "DI_CONNECTION";

			//DCON
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// The flag is printed as one hex digit after "LC0", so enableFlag 1 gives
					// "$01LC01".
					cmdFormat = string.Format("${0:X2}LC0{1:X1}", io.netAddress, enableFlag);
				}

				p.cmd = cmdFormat;

				if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
				{
					int index = -1;
					string parameter = cmdFormat.Substring(3);
					string headHex = string.Format("{0:X2}", Convert.ToByte(cmdFormat[0]));
					string cmdName = "ENABLE_DI_CONNECTION";

					rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, headHex, cmdName, parameter);
					if (index < 0) res = RetCode.RetErr_UpdateConfigFail;
					else res = RetCode.RetErr_OK;

				}
				else res = RetCode.RetErr_UpdateConfigFail;
				if (!io.isOffline)
				{
					// Online, the send result replaces the offline-list result, as in
					// SavePWMConfig.
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
				}
				// p is updated only when the reply begins with '!'. A zero send result with any
				// other reply becomes RetErr_IllegalCmd.
				if (res == 0 && rec[0] == '!')
				{
					p.responseTime = responseTime;
					p.rec = rec;
				}
				else if (res == 0) res = RetCode.RetErr_IllegalCmd;
			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
				// 0x0111 is the fallback address. It is written back if the table lookup fails,
				// because the lookup may have changed it.
				ushort memAddress = 0x0111;

				//modbus cmd
				ushort fnCode = 0;
				// fnCode is only filled for the lookup; the write helpers below do not take a
				// function code.
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref memAddress))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					memAddress = 0x0111;
				}
				// Any positive flag turns the coil on; zero or negative turns it off.
				if (enableFlag > 0) res = ModFun.modWriteSingleCoil(io, ref p, memAddress, true);
				else res = ModFun.modWriteSingleCoil(io, ref p, memAddress, false);
                // For these three module IDs the same address is also written as an integer
                // register after the coil write, and that second result replaces the first.
                if (io.module.ID == "LC104" || io.module.ID == "SC4104" || io.module.ID == "SC6104") res = ModFun.modWriteInt(io, ref p, memAddress, enableFlag);
			}
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}

		/***************************************
		函数名：GetDIConnection
		说   明：获取DI连接情况
		***************************************/
		public static short GetDIConnection(CIO io, ref CmdDebug p, ref short enableFlag)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			p.cmdType = (short)CmdTypeID.GET_PARAM;
			p.cmdName = "DI_CONNECTION";
			//DCON					
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// Remote read form is "$01LC1".
					cmdFormat = string.Format("${0:X2}LC1", io.netAddress);
				}

				p.cmd = cmdFormat;

				if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
				{
					int index = -1;
					string cmdName = "ENABLE_DI_CONNECTION";
					// The stored entry is read only to build a reply when offline; online, the
					// send below replaces rec and res.
					string entry = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

					if (entry == string.Empty || index < 0) res = RetCode.RetErr_UpdateConfigFail;
					else
					{
						// Entries end in two hex digits plus one character, and those digits give
						// the reply's first character. For the entry "24LC0121F", "21" becomes '!'
						// and index 5 holds the flag '1', so rec becomes "!011" for address 1.
						string responseHead = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
						string responseTail = entry.Substring((6) - 1, 1);

						rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, responseTail);

						res = RetCode.RetErr_OK;
					}

				}
				else res = RetCode.RetErr_UpdateConfigFail;
				if (!io.isOffline)
				{
					// Online, the live reply replaces the reply rebuilt from the list.
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);


				}
				if (res == 0 && rec[0] == '!')
				{
					p.responseTime = responseTime;
					p.rec = rec;
					// The flag is the single character after '!' and the address, parsed as
					// decimal, so "!011" yields 1.
					enableFlag = Convert.ToInt16(rec.Substring(3, 1));

					// After a good read the stored entry is rewritten with the live value when a
					// slot is known. Offline alone does not trigger this, and UpdateCmd's result
					// is not used.
					if (io.slotLocate >= 0 && !io.module.remote8K)
					{
						int index = -1;
						string cmdName = "ENABLE_DI_CONNECTION";
						string entry = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

						string parameter = rec.Substring(3);
						entry = "24LC0" + parameter + "21F";

						string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, entry);
					}
				}
				else if (res == 0) res = RetCode.RetErr_IllegalCmd;
			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
				// Defaults are function code 3 and address 0x0111, and both are written back if
				// the lookup fails.
				ushort funcCode = 0x0003;
				ushort memAddress = 0x0111;
				//modbus cmd
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref funcCode, ref memAddress))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					funcCode = 0x0003;
					memAddress = 0x0111;
				}
				ushort val = 0;
				short coilNum = 1;
				short num = 1;
                byte[] backBuffer = new byte[1];
                // The three listed IDs read the value as an integer register. Other modules read
                // one coil with function code forced to 1, whatever the table returned.
                if (io.module.ID == "LC104" || io.module.ID == "SC4104" || io.module.ID == "SC6104") res = ModFun.modReadInt(io, ref p, funcCode, memAddress, ref val);
                else
                {
                    funcCode = 1;
                    res = ModFun.modReadCoils(io, ref p, funcCode, memAddress, coilNum, num, backBuffer);
                }

				if (res == 0)
				{
                    // For coil reads the flag is the raw status byte, so any set bit in that byte
                    // makes it non-zero.
                    if (io.module.ID == "LC104" || io.module.ID == "SC4104" || io.module.ID == "SC6104") enableFlag = (short)val;
                    else enableFlag = backBuffer[0];
				}
			}
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}

		/// <summary>
		/// Turns a value into one uppercase hex digit character: 0 to 9 become '0' to '9', and 10
		/// to 15 become 'A' to 'F', so 12 gives 0x41 + 2, which is 'C'. Callers pass only 4-bit
		/// nibbles.
		/// </summary>
		private static byte hex2ascii(int hex)
		{
			byte ascii = 0;
			if (hex < 10) return (byte)(0x30 + hex); ;

			ascii = (byte)(hex - 10);
			ascii += 0x41;

			return ascii;
		}

		//set delay time on
		public static short SetONDelayTime(CIO io, ref CmdDebug p, short delayTime)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;
			// cmdBuffer is used only by the binary send path for older PIR modules.
			byte[] cmdBuffer = new byte[13];
			byte bit1 = 0;
			byte bit10 = 0;
			byte bit100 = 0;
			byte bit1000 = 0;

			p.cmdType = (short)CmdTypeID.SET_PARAM;
			p.cmdName = "ON_DELAY_TIME";

			// Only the upper bound is clamped; zero and negative values pass through unchanged.
			if (delayTime >= 3000) delayTime = 3000;

			// The four bytes hold the 4-bit nibbles of delayTime, lowest first. For 3000 = 0x0BB8:
			// bit1 = 8, bit10 = B, bit100 = B, bit1000 = 0.
			bit1 = (byte)(delayTime & 0x000F);
			bit10 = (byte)((delayTime >> 4) & 0x000F);
			bit100 = (byte)((delayTime >> 8) & 0x000F);
			bit1000 = (byte)((delayTime >> 12) & 0x000F);

			//DCON
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{
				string cmdFormat = string.Empty;
				string rec = string.Empty;
                if (io.module.moduleType == ModuleType.Remote)
                {
                    // PIR130 always uses the binary frame, and PIR230E uses it only with firmware
                    // 305 or lower. Newer PIR230E firmware gets the text form at 697.
                    if (io.module.ID == "PIR130" || io.module.ID == "PIR230E")
                    {
                        if (io.module.ID == "PIR130" || (io.module.ID == "PIR230E" && Utility.ToFirmware(io.module.Firmware) <= 305))
                        {
                            // cmdType 100 marks the record as a binary command, distinct from the
                            // SET_PARAM value set above.
                            p.cmdType = 100;
                            cmdBuffer = new byte[13];
                            cmdBuffer[0] = 0xa5;
                            cmdBuffer[1] = (byte)'I';
                            cmdBuffer[2] = (byte)'C';
                            cmdBuffer[3] = (byte)'P';
                            // Each address nibble is added to 0x30 to make one character.
                            cmdBuffer[4] = (byte)(0x30 + (io.netAddress >> 4));
                            cmdBuffer[5] = (byte)(0x30 + (io.netAddress & 0x0F));
                            cmdBuffer[6] = (byte)'W';
                            cmdBuffer[7] = (byte)'0';
                            cmdBuffer[8] = (byte)'E';
                            // The delay goes out as the low byte then the high byte, each as high
                            // nibble then low nibble, so 3000 (0x0BB8) is sent as "B8" then "0B".
                            cmdBuffer[9] = hex2ascii(bit10);
                            cmdBuffer[10] = hex2ascii(bit1);
                            cmdBuffer[11] = hex2ascii(bit1000);
                            cmdBuffer[12] = hex2ascii(bit100);
                            cmdFormat = string.Format("${0:X2}LC2C{1:X4}", io.netAddress, delayTime);   // the slot list keeps the text form
                        }
                        else
                        {
                            cmdFormat = string.Format("${0:X2}LC2C{1:X4}", io.netAddress, delayTime);
                        }

                    }
                    else cmdFormat = string.Format("${0:X2}LC2{1:X4}", io.netAddress, delayTime);
                }

				p.cmd = cmdFormat;

				if ((io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K)
				{
					int index = -1;
					// The stored parameter is everything after "$" and the address, such as
					// "LC2C0BB8"; GetONDelayTime depends on this layout.
					string parameter = cmdFormat.Substring(3);
					string headHex = string.Format("{0:X2}", Convert.ToByte(cmdFormat[0]));
					string cmdName = "SET_POWERON_DELAY";

					rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, headHex, cmdName, parameter);
					if (index < 0) res = RetCode.RetErr_UpdateConfigFail;
					else res = RetCode.RetErr_OK;
					
				}
				else res = RetCode.RetErr_UpdateConfigFail;

				if (!io.isOffline)
				{
				

					// This repeats the test at 676, so the binary frame is sent exactly when it
					// was built.
					if (io.module.ID == "PIR130" || (io.module.ID == "PIR230E" && Utility.ToFirmware(io.module.Firmware) <= 305))
					{
						res = IOAPI.doDCONBinary(io, p, ref recLen, cmdBuffer , ref rec, ref responseTime);
					}
					else res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);

					
				}

				if (res == 0 && rec[0] == '!')
				{
					p.responseTime = responseTime;
					p.rec = rec;
				}
				else if (res == 0) res = RetCode.RetErr_IllegalCmd;

			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
				// The delay, already clamped to 3000, is written as one integer register, 0x01F1
				// by default.
				ushort memAddress = 0x01F1;

				//modbus cmd
				ushort fnCode = 0;
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref memAddress))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					memAddress = 0x01F1;
				}
				res = ModFun.modWriteInt(io, ref p, memAddress, delayTime);

			}
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}


		/************* get ON delay time*************/

		public static short GetONDelayTime(CIO io, ref CmdDebug p, ref short delayTime)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			p.cmdType = (short)CmdTypeID.GET_PARAM;
			p.cmdName = "ON_DELAY_TIME";
			//DCON					
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// Remote read form is "$01LC3".
					cmdFormat = string.Format("${0:X2}LC3", io.netAddress);
				}

				p.cmd = cmdFormat;

				if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
				{
					int index = -1;
					string cmdName = "SET_POWERON_DELAY";
					string entry = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

					if (entry == string.Empty || index < 0) res = RetCode.RetErr_UpdateConfigFail;
					else
					{
						// For PIR modules the stored entry starts "24LC2C", so the four delay
						// digits begin at index 6; other modules start "24LC2" with digits at
						// index 5. For example "24LC2C0BB821F" gives rec "!010BB8" for address 1.
						string responseHead = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
						string responseTail  = string.Empty ;
                        if (io.module.ID == "PIR130" || io.module.ID == "PIR230E") responseTail = entry.Substring(6, 4);
                        else responseTail = entry.Substring(5, 4);

						rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, responseTail);

						res = RetCode.RetErr_OK;
					}

				}
				else res = RetCode.RetErr_UpdateConfigFail;
				if (!io.isOffline)
				{
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
				}
				if (res == 0 && rec[0] == '!')
				{
					p.responseTime = responseTime;
					p.rec = rec;
					// The four hex digits after '!' and the address give the delay, so "!010BB8"
					// yields 3000.
					delayTime = Convert.ToInt16(rec.Substring(3, 4), 16);

					if (io.slotLocate >= 0 && !io.module.remote8K)
					{
						int index = -1;
						string cmdName = "SET_POWERON_DELAY";
						string entry = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

						string parameter = rec.Substring(3);
						entry = (io.module.ID == "PIR130" || io.module.ID == "PIR230E" ? "24LC2C" : "24LC2") + parameter + "21F";

						string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, entry);
					}
				}
				else if (res == 0) res = RetCode.RetErr_IllegalCmd;
			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
				// Defaults are function code 3 and register 0x01F1, the same register the setter
				// writes.
				ushort funcCode = 0x0003;
				ushort memAddress = 0x01F1;
				//modbus cmd
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref funcCode, ref memAddress))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					funcCode = 0x0003;
					memAddress = 0x01F1;
				}
				ushort val = 0;
				res = ModFun.modReadInt(io, ref p, funcCode, memAddress, ref val);

				if (res == 0)
				{
					delayTime = (short)val;
				}
			}
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}

		/***************************************
		函数名：SetPIR_Luminance
		说   明：设置PIR亮度
		***************************************/
		public static short SetPIR_Luminance(CIO io, ref CmdDebug p, short value)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			p.cmdType = (short)CmdTypeID.SET_PARAM;
			p.cmdName = "PIR_LUMINANCE";
			//DCON
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// The value is printed as at least two hex digits after "LC5C0", so 0x40 gives
					// "$01LC5C040"; values above 0xFF make the command longer.
					cmdFormat = string.Format("${0:X2}LC5C0{1:X2}", io.netAddress, value);
				}

				p.cmd = cmdFormat;

				if ((io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K)
				{
					int index = -1;
					string parameter = cmdFormat.Substring(3);
					string headHex = string.Format("{0:X2}", Convert.ToByte(cmdFormat[0]));
					string cmdName = "SET_PIR_LUMINANCE";

					rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, headHex, cmdName, parameter);
					if (index < 0) res = RetCode.RetErr_UpdateConfigFail;
					else res = RetCode.RetErr_OK;

				}
				else res = RetCode.RetErr_UpdateConfigFail;
				if (!io.isOffline)
				{
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
				}

				if (res == 0 && rec[0] == '!')
				{
					p.responseTime = responseTime;
					p.rec = rec;
				}
				else if (res == 0) res = RetCode.RetErr_IllegalCmd;


			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
				// 0x01F1 is also the default register for the ON delay and PIR delay methods, so
				// all three share it unless the table gives separate addresses.
				ushort memAddress = 0x01F1;

				//modbus cmd
				ushort fnCode = 0;
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref memAddress))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					memAddress = 0x01F1;
				}
				res = ModFun.modWriteInt(io, ref p, memAddress, value);
			}
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}

		/***************************************
		函数名：GetPIR_Luminance
		说   明：获取PIR亮度
		***************************************/
		public static short GetPIR_Luminance(CIO io, ref CmdDebug p, ref short value)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			p.cmdType = (short)CmdTypeID.GET_PARAM;
			p.cmdName = "PIR_LUMINANCE";
			//DCON
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// Remote read form is "$01LC6C0".
					cmdFormat = string.Format("${0:X2}LC6C0", io.netAddress);
				}

				p.cmd = cmdFormat;

				if ((io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K)
				{
					int index = -1;
					string cmdName = "SET_PIR_LUMINANCE";
					string entry = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

					if (entry == string.Empty || index < 0) res = RetCode.RetErr_UpdateConfigFail;
					else
					{
						string responseHead = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
						// Stored entries start with the seven characters "24LC5C0", so indexes 7
						// and 8 hold the value. "24LC5C04021F" rebuilds as "!0140".
						string responseTail = entry.Substring(7, 2);

						rec = string.Format("{0}{1:X2}{2}", responseHead, io.netAddress, responseTail);

						res = RetCode.RetErr_OK;
					}

				}
				else res = RetCode.RetErr_UpdateConfigFail;
				if (!io.isOffline)
				{
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
				}

				if (res == 0 && rec[0] == '!')
				{
					p.responseTime = responseTime;
					p.rec = rec;
					// The two hex digits after '!' and the address give the value, so "!0140"
					// yields 64.
					value = Convert.ToInt16(rec.Substring(3, 2), 16);

					if (io.slotLocate >= 0 && !io.module.remote8K)
					{
						int index = -1;
						string cmdName = "SET_PIR_LUMINANCE";
						string entry = OffLineIO.GetCmd(io.slotLocate, cmdName, ref index);

						string parameter = rec.Substring(3);
						entry = "24LC5C0" + parameter + "21F";

						string result = OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, cmdName, entry);
					}
				}
				else if (res == 0) res = RetCode.RetErr_IllegalCmd;
			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
				ushort funcCode = 0x0003;
				ushort memAddress = 0x01F1;
				//modbus cmd
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref funcCode, ref memAddress))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					funcCode = 0x0003;
					memAddress = 0x01F1;
				}
				ushort val = 0;
				res = ModFun.modReadInt(io, ref p, funcCode, memAddress, ref val);

				if (res == 0)
				{
					value = (short)val;
				}
			}
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}


		/***************************************
		函数名：SetPIR_ONDelayTime
		说   明：设置PIR开启延时
		***************************************/
		public static short SetPIR_ONDelayTime(CIO io, ref CmdDebug p, short delayTime)
		{
			short recLen = 0;
			short responseTime = 0;
			short res = 0;

			p.cmdType = (short)CmdTypeID.SET_PARAM;
			p.cmdName = "PIR_ON_DELAY_TIME";
			//DCON
			if (io.useProtocol < (short)CProtocol.Modbus_RTU)
			{

				string cmdFormat = string.Empty;
				string rec = string.Empty;
				if (io.module.moduleType == ModuleType.Remote)
				{
					// The delay is printed as at least two hex digits after "LC7C0", so 0x1E gives
					// "$01LC7C01E"; values above 0xFF make the command longer.
					cmdFormat = string.Format("${0:X2}LC7C0{1:X2}", io.netAddress, delayTime);
				}

				p.cmd = cmdFormat;

				if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
				{
					int index = -1;
					string parameter = cmdFormat.Substring(3);
					string headHex = string.Format("{0:X2}", Convert.ToByte(cmdFormat[0]));
					// Stored under its own name, separate from the SET_POWERON_DELAY entry that
					// SetONDelayTime writes.
					string cmdName = "SET_PIR_ON_DELAY";

					rec = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, headHex, cmdName, parameter);
					if (index < 0) res = RetCode.RetErr_UpdateConfigFail;
					else res = RetCode.RetErr_OK;

				}
				else res = RetCode.RetErr_UpdateConfigFail;
				if (!io.isOffline)
				{
					res = IOAPI.doDCONCmd(io, p, ref recLen, cmdFormat, ref rec, ref responseTime);
				}

				if (res == 0 && rec[0] == '!')
				{
					p.responseTime = responseTime;
					p.rec = rec;
				}
				else if (res == 0) res = RetCode.RetErr_IllegalCmd;

			}
			//Modbus
			else if ((io.useProtocol == (short)CProtocol.Modbus_RTU) || (io.useProtocol == (short)CProtocol.Modbus_ASCII))
			{
				// The delay is written as one integer register, falling back to 0x01F1 when the
				// table has no entry.
				ushort memAddress = 0x01F1;

				//modbus cmd
				ushort fnCode = 0;
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref memAddress))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					memAddress = 0x01F1;
				}
				res = ModFun.modWriteInt(io, ref p, memAddress, delayTime);
			}
			else
			{
				res = RetCode.RetErr_ProtocolNotSupported;
			}
			return res;
		}

	}
}
