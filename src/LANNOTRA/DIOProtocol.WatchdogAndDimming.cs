/*
 * Builds DCON ASCII or Modbus commands for one module's watchdog, WDT03 data, DIO configuration,
 * DI reverse and DI dimming settings. It sends them through IOAPI or the ModFun helpers and parses
 * the replies into ref outputs. Most methods store the sent command, response time and reply in
 * the caller's CmdDebug. They return a short status: 0 on success, 12 when a DCON reply does not
 * start with '!', 13 when the protocol or module type has no command here, 15 when an offline
 * cache lookup fails, otherwise the transport's own code. io.useProtocol below 1 selects DCON.
 * Otherwise a Modbus mapping is looked up by p.cmdName through ModbusTool.GetModbusCmd, and some
 * methods fall back to hard-coded frames. Several methods read or update OffLineIO's cached
 * command strings for slot-located or offline modules.
 */
using System;

namespace LANNOTRA
{
    /// <summary>modbus命令自动判断。</summary>
    public static partial class DIOProtocol
    {
		//-------------------------------
		//DIO
		//----------------
		/// <summary>Get wdt03 data.</summary>
        /// <returns ><see cref="short" />. </returns>
        /// <param name="io"><see cref="CIO" /></param>
        /// <param name="p"><see cref="CmdDebug" /></param>
        /// <param name="fArray"><see cref="float[]" /></param>
		public static short GetWDT03Data(CIO io, ref CmdDebug p, ref float[] fArray)
		{
			// Sends one DCON query and decodes fourteen two-hex-digit fields of the reply into
			// fArray[0..13], so the caller must pass an array of at least 14 elements. Fields
			// start at reply index 3 and sit every 3 characters (3, 6, 9 … 42). A few fields are
			// scaled or offset, three are inverted, and the rest are copied as raw numbers.
			short responseTime = 0;
			short recLen = 0, errorCode=0;
			float data=0;
			var linestr = string.Empty;
			string recString = string.Empty;
			{
				p.cmdType = -1;
				// For netAddress 1 the command is "~018".
				linestr = string.Format("~{0:X2}8", io.netAddress);
				p.cmd = linestr;
				if ((errorCode=IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime)) == 0)
				{
					p.responseTime = responseTime;
					p.rec = recString;
					// If the transport call failed, the code below is skipped and its error is
					// returned with p.rec and p.responseTime untouched. If the call succeeded, a
					// reply not starting with '!' returns 12 without filling fArray.
					if (recString[0] == '!')
					{
						// Worked example: field "1F" parses to 31, giving 31 * 0.0161 = 0.4991.
						data = Convert.ToInt16(recString.Substring(3, 2), 16);
						fArray[0] = (float)(data * 0.0161);

						data = Convert.ToInt16(recString.Substring(6, 2), 16);
						fArray[1] = (float)(data * 0.0268);

						data = Convert.ToInt16(recString.Substring(9, 2), 16);
						fArray[2] = (float)(data * 0.072);

						data = Convert.ToInt16(recString.Substring(12, 2), 16);
						// This field and the next are scaled and then shifted. For raw 200: 200 *
						// 0.1199 - 23.266 = 0.714.
						fArray[3] = (float)(data * 0.1199 - 23.266);

						data = Convert.ToInt16(recString.Substring(15, 2), 16);
						fArray[4] = (float)(data * 0.0466 - 6.853);

						data = Convert.ToInt16(recString.Substring(18, 2), 16);
						fArray[5] = data;

						data = Convert.ToInt16(recString.Substring(21, 2), 16);
						fArray[6] = data;

						data = Convert.ToInt16(recString.Substring(24, 2), 16);
						fArray[7] = data;

						data = Convert.ToInt16(recString.Substring(27, 2), 16);
						// A raw value of 255 yields 0. Otherwise 67550 is divided by the raw
						// value, and because data is a float the result keeps its fraction: raw
						// 100 gives 675.5.
						if (data == 255)
							fArray[8] = 0;
						else
							fArray[8] = 67550 / data;

						data = Convert.ToInt16(recString.Substring(30, 2), 16);
						if (data == 255)
							fArray[9] = 0;
						else
							fArray[9] = 67550 / data;

						data = Convert.ToInt16(recString.Substring(33, 2), 16);
						if (data == 255)
							fArray[10] = 0;
						else
							fArray[10] = 67550 / data;

						data = Convert.ToInt16(recString.Substring(36, 2), 16);
						fArray[11] = data;

						data = Convert.ToInt16(recString.Substring(39, 2), 16);
						fArray[12] = data;

						data = Convert.ToInt16(recString.Substring(42, 2), 16);
						fArray[13] = data;

						errorCode = 0;
					}
					else
						return 12;
				}
				return errorCode;
			}
		}
		/// <summary>Set WD T03 PWM cycle.</summary>
        /// <returns ><see cref="short" />. </returns>
        /// <param name="io"><see cref="CIO" /></param>
        /// <param name="p"><see cref="CmdDebug" /></param>
        /// <param name="chIndex"><see cref="Int16" /></param>
        /// <param name="cycle"><see cref="Int16" /></param>
		public static short SetWDT03PWMCycle(CIO io, ref CmdDebug p, short chIndex, short cycle)
		{
			// Writes one PWM channel's cycle with a single DCON command. chIndex is zero-based and
			// sent as chIndex + 1 in one hex digit. Only the low byte of cycle is sent.
			short responseTime = 0;
			short recLen = 0, errorCode=0;
			var linestr = string.Empty;
			string recString = string.Empty;
			{
				p.cmdType = 11;
				// Example: netAddress 2, chIndex 0, cycle 50 gives "~02P132". A cycle of 300 is
				// sent as 300 & 0xFF = 44, i.e. "2C".
				linestr = string.Format("~{0:X2}P{1:X1}{2:X2}", io.netAddress, (chIndex + 1), (cycle & 0xFF));
				p.cmd = linestr;			
				if ((errorCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime))==0)
				{
					p.responseTime = responseTime;
					p.rec = recString;
					if (recString[0] == '!')
					{
						errorCode = 0;
					}
					else
						return 12;
				}
				return errorCode;
			}
		}
		/// <summary>
		/// Writes one byte to a WDT03 EEPROM address with a single DCON command. The address is
		/// taken modulo 32 and the data masked to its low byte.
		/// </summary>
		public static short SetWDT03EEP(CIO io, ref CmdDebug p, short addr, short data)
		{
			short responseTime = 0;
			short recLen = 0, errorCode=0;
			var linestr = string.Empty;
			string recString = string.Empty;
			{
				p.cmdType = 11;
				// Example: netAddress 1, addr 37, data 300 gives addr 37 % 32 = 5 and 300 & 0xFF =
				// 0x2C, so the command is "~01E1052C".
				linestr = string.Format("~{0:X2}E1{1:X2}{2:X2}",io.netAddress,(addr%32), (data & 0xFF));
				p.cmd = linestr;			
				if ((errorCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime))==0)
				{
					p.responseTime = responseTime;
					p.rec = recString;
					if (recString[0] == '!')
					{
						errorCode = 0;
					}
					else
						return 12;
				}
				return errorCode;
			}
		}
		/// <summary>
		/// Sends "E2" for true and "E3" for false. Unlike its neighbours it leaves p.cmdType as the
		/// caller set it, and it only checks the reply's leading '!'.
		/// </summary>
		public static short EnableWDT03EEP(CIO io, ref CmdDebug p, bool status)
		{
			short responseTime = 0;
			short recLen = 0, errorCode=0;
			var linestr = string.Empty;
			string recString = string.Empty;
			{
				if (status)
					linestr = string.Format("~{0:X2}E2", io.netAddress);				
				else
				linestr = string.Format("~{0:X2}E3", io.netAddress);				
				p.cmd = linestr;			
				if ((errorCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime))==0)
				{
					p.responseTime = responseTime;
					p.rec = recString;
					if (recString[0] == '!')
					{
						errorCode = 0;
					}
					else
						return 12;
				}
				return errorCode;
			}
		}
		/// <summary>
		/// Reads one EEPROM byte at addr % 32 and returns it through data. data is only assigned
		/// when the reply starts with '!'.
		/// </summary>
		public static short GetWDT03EEP(CIO io, ref CmdDebug p, short addr,ref short data)
		{
			short responseTime = 0;
			short recLen = 0,errorCode=0;
			string linestr = string.Empty;
			string recString = string.Empty;
			{
				p.cmdType = 10;
				// Example: netAddress 1, addr 33 gives "~01E001".
				linestr = string.Format("~{0:X2}E0{1:X2}", io.netAddress,(addr%32));
				p.cmd = linestr;
				if ((errorCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recString, ref responseTime))==0)
				{
					p.responseTime = responseTime;
					p.rec = recString;
					if (recString[0] == '!')
					{
						// The value is the two hex digits right after '!'. For example "!2C…" sets
						// data to 44.
						data = Convert.ToInt16(recString.Substring(1, 2), 16);
						errorCode = 0;
					}
					else
						return 12;
				}
				return errorCode;
			}
		}

		/// <summary>
		/// Sets the watchdog timeout and its enable flag. DCON sends one combined command whose
		/// timer width depends on the module ID. Modbus does two steps, timer then enable, and
		/// stops after a failing first step. On the Modbus path p is replaced by fresh CmdDebug
		/// objects, so after return the caller's p describes only the last step performed.
		/// </summary>
		public static short SetWDTTimer(CIO io, ref CmdDebug p, short wdtTime, short wdtEnable)
		{
			short responseTime = 0;
			short recLen = 0, errorCode = 0;

			p.cmdType = 11;
			// Values below 1 select DCON. Any other value takes the Modbus branch below.
			if( io.useProtocol < 1 )
			{
				p.cmdName = "WDT_TIMER_ENABLE";
                string linestr=string.Empty;
				string recstr = string.Empty;
				if (io.module.moduleType == ModuleType.tDCON)
				{
					// The timer is hex with a width chosen by module ID, and the enable flag is
					// written in decimal. For netAddress 1, enable 1, time 100: WDT03 gives
					// "~01310064" (4 digits), IDs starting "88", "84", "iP" or "8K" give
					// "~0131064" (3 digits), and others give "~013164" (2 digits).
					if(io.module.ID == "WDT03")
						linestr = string.Format("~{0:X2}3{1}{2:X4}",io.netAddress,wdtEnable,wdtTime);
					else if( io.module.ID.Substring(0,2) =="88"  ||
						io.module.ID.Substring(0,2) =="84"  ||
						io.module.ID.Substring(0,2) =="iP"  ||
						io.module.ID.Substring(0,2) =="8K" )	
                        linestr = string.Format("~{0:X2}3{1}{2:X3}", io.netAddress, wdtEnable, wdtTime);
					else
						linestr = string.Format("~{0:X2}3{1}{2:X2}", io.netAddress, wdtEnable, wdtTime);
				}
				else
					return 13;
				p.cmd = linestr;
				// Slot-located or offline modules that are not remote8K get the setting written
				// into OffLineIO's cache. A negative returned index becomes error 15. An offline
				// module without this cache path also fails with 15.
				if( (io.slotLocate>=0 || io.isOffline) && !io.module.remote8K ) {
					int index=-1;
					string sendstr;
					sendstr = linestr.Substring(3);
					// sendstr drops '~' and the two address characters: "~01310064" becomes
					// "310064". The header argument is '~' rendered as its code in hex, "7E".
					recstr = OffLineIO.SetCmd(io,io.netAddress,io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(linestr[0])), "SET_WDT_STATUS_TIMER", sendstr);
					if (index < 0)
						errorCode = 15;
					else
						errorCode = 0;
				}
				else if (io.isOffline)
					errorCode = 15;
				// For an online slot-located module the live command still runs after the cache
				// write, and its result replaces the cache outcome in errorCode and recstr.
				if (!io.isOffline)
				{
					errorCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recstr, ref responseTime);
				}
				if (errorCode == 0)
				{
					p.responseTime = responseTime;
					p.rec = recstr;
					// An offline module reaches this check with the string returned by
					// OffLineIO.SetCmd, which must also begin with '!' to count as success.
					if (recstr[0] != '!')
						errorCode = 12;
				}
				return errorCode;
			}
			else
			{
				//io.useProtocol == 1,3
				p = new CmdDebug("");
				// The first Modbus step looks up the "WDT_TIMER" mapping. When none exists, it
				// logs and sends a raw function 06 (write single register) frame built here.
				p.cmdType = 11;
				p.cmdName = "WDT_TIMER";
				ushort fnCode = 0;
				ushort regAddr = 0; // 2013/12/13 add
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					// The fallback writes the timer value into the last byte of the frame. p.rec
					// is filled from the reply bytes whether or not the call succeeded.
					p.cmd = string.Format("{0:X2} 06 01 E8 00 {1:X2}", io.netAddress, wdtTime);
					byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

					byte[] recData = new byte[1024];
					if ((errorCode = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, recData, ref responseTime)) == 0)
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
				}
				else
				{
					errorCode = ModFun.modWriteInt(io, ref p, regAddr, wdtTime);
				}

				// A failed timer write returns at once, so the enable flag is never sent in that
				// case.
				if (errorCode != 0)
					return errorCode;
				//---Enable_WDT_Timer---
				p = new CmdDebug("");
				p.cmdType = 11;
				p.cmdName = "WDT_ENABLE";
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					// The fallback uses function 0F (write multiple coils) with a fixed two-coil
					// payload. Any positive wdtEnable sends the enabling pattern, and zero or
					// negative sends all clear.
					if (wdtEnable > 0)
						p.cmd = string.Format("{0:X2} 0F 01 03 00 02 01 02", io.netAddress);
					else
						p.cmd = string.Format("{0:X2} 0F 01 03 00 02 01 00", io.netAddress);
					byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

					byte[] recData = new byte[1024];
					if ((errorCode  = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, recData, ref responseTime)) == 0)
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
						return 0;
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
						return errorCode;
					}
				}
				else
				{
					// With a mapping, a single coil is written: 1 for any positive wdtEnable, 0
					// otherwise.
					byte[] modbusValue = new byte[1];
					if (wdtEnable > 0)
						modbusValue[0] = 1;
					else
						modbusValue[0] = 0;
					errorCode=ModFun.modWriteCoils(io, ref p, regAddr, 1, 1, modbusValue);
				}
				return errorCode;
			}
		}

		/// <summary>
		/// Reads the watchdog timeout and enable flag. The DCON path parses one reply, which for
		/// offline modules is rebuilt from OffLineIO's cached set command. The Modbus path performs
		/// two reads, timer then enable, each with a fresh CmdDebug, returning early if the first
		/// fails.
		/// </summary>
		public static short GetWDTTimer(CIO io,ref CmdDebug p, ref short wdtTime, ref short wdtEnable)
		{
			short responseTime = 0;
			short recLen = 0;
			short errorCode = 0;
			p.cmdType = 10;
			if( io.useProtocol < 1 )
			{
				//DCON
				//---GET_DCON_WDT---
				var linestr = string.Empty;
				string recstr = string.Empty;
				linestr = string.Format("~{0:X2}2", io.netAddress);
				p.cmd = linestr;
				// The cached string is turned back into a reply shape. Its last three characters
				// hold the reply header as two hex digits plus one more character, and the first
				// three are dropped. The middle part is prefixed with the header and the module
				// address.
				if( io.isOffline ) {
					int index=-1;
					recstr = OffLineIO.GetCmd(io.slotLocate,"SET_WDT_STATUS_TIMER",ref index);
					if (recstr == string.Empty || index < 0)
						return  15;
					else {
						// For a cached entry "7E" + "310064" + "21" + one character: the header
						// hex "21" becomes '!', and with netAddress 1 the rebuilt reply is
						// "!01310064".
						var replyHead=Convert.ToChar(Convert.ToByte(recstr.Substring(recstr.Length-3,2),16)).ToString();
						var readstr = recstr.Substring(3,recstr.Length-6);
						recstr = string.Format("{0}{1:X2}{2}",replyHead,io.netAddress,readstr);
						errorCode = 0;
					}
				}
				if (!io.isOffline)
				{
					errorCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recstr, ref responseTime);
				}
				if (errorCode == 0)
                {
					p.responseTime = responseTime;
					p.rec = recstr;
					// Reply index 3 is the single enable digit and the timer starts at index 4.
					// Its hex width matches the one SetWDTTimer uses for the same module ID. A
					// module type other than tDCON is read with 3 digits.
					if (recstr[0] == '!')
					{
						wdtEnable = Convert.ToInt16(recstr.Substring(3, 1));
						if (io.module.moduleType == ModuleType.tDCON)
						{
							if (io.module.ID == "WDT03")
							{
								// Example: "!01310064" gives wdtEnable 1 and wdtTime 0x0064 = 100.
								wdtTime = Convert.ToInt16(recstr.Substring(4, 4), 16);
							}
							else if( io.module.ID.Substring(0,2) =="88"  ||
								io.module.ID.Substring(0,2) =="84"  ||
								io.module.ID.Substring(0,2) =="iP"  ||
								io.module.ID.Substring(0,2) =="8K" )
								wdtTime = Convert.ToInt16(recstr.Substring(4, 3), 16);
							else
							{
								wdtTime = Convert.ToInt16(recstr.Substring(4, 2), 16);
							}
						}
						else
							wdtTime = Convert.ToInt16(recstr.Substring(4, 3), 16);
						errorCode = 0;
					}
					else
						return 12;
				}
				return errorCode;
			}
			else
			{
				//啟用Modbus
				p = new CmdDebug("");
				// A fresh CmdDebug replaces the caller's, so its cmdName drives the mapping lookup
				// below.
				p.cmdType = 10;
				p.cmdName = "WDT_TIMER";
				ushort fnCode = 0;
				ushort regAddr = 0; // 2013/12/13 add
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					// The fallback frame uses function 03 (read holding registers) for one
					// register at a fixed address.
					p.cmd = string.Format("{0:X2} 03 01 E8 00 01", io.netAddress);
					byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

					byte[] recData = new byte[1024];
					if ((errorCode = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, recData, ref responseTime)) == 0)
					{
						// The register value is big-endian after the address, function and
						// byte-count bytes. For example, bytes 0x00 0x1E give wdtTime 30.
						wdtTime = (short)((recData[3] << 8) + recData[4]);
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
				}
				else
				{
					ushort wdtTimeLocal = 0;
					errorCode = ModFun.modReadInt(io, ref p, fnCode, regAddr, ref wdtTimeLocal);
				    if (errorCode == 0)
						wdtTime = (short)wdtTimeLocal;
				}

				if (errorCode != 0)
					return errorCode;
				//---Enable_WDT_Timer---
				p = new CmdDebug("");
				p.cmdType = 10;
				p.cmdName = "WDT_ENABLE";
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					// The fallback reads one coil with function 01. The coil byte is the first
					// data byte after the byte count, copied as is into wdtEnable.
					p.cmd = string.Format("{0:X2} 01 01 04 00 01", io.netAddress);
					byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

					byte[] recData = new byte[1024];
					if ((errorCode = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, recData, ref responseTime)) == 0)
					{
						wdtEnable = recData[3];
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
				}
				else
				{
					byte[] modbusValue = new byte[1];
					short modbusLen = 1;
					errorCode = ModFun.modReadCoils(io, ref p, fnCode, regAddr, modbusLen, 1, modbusValue);
					if (errorCode == 0)
					{
						wdtEnable = modbusValue[0];
					}
				}
				return errorCode;
			}
		}
		/// <summary>
		/// Writes a single coil through the "WDT_OVERWRITE" mapping: 1 for positive wdtOverwrite, 0
		/// otherwise. DCON modules and modules without a mapping get 13, and no frame is sent.
		/// </summary>
		public static short SetWDTOverWrite(CIO io, ref CmdDebug p, short wdtOverwrite)
		{
			p.cmdType = 11;
			if( io.useProtocol < 1 )
			{
				return 13;
			}
			else
			{
				p = new CmdDebug("");
				p.cmdType = 11;
				p.cmdName = "WDT_OVERWRITE";
				ushort fnCode = 0;
				ushort regAddr = 0; // 2013/11/25 add
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					return 13;
				}

				byte[] modbusValue=new byte[1];
				if( wdtOverwrite > 0 )
					modbusValue[0] = 1;
				else
					modbusValue[0] = 0;
				return ModFun.modWriteCoils(io, ref p, regAddr, 1, 1, modbusValue);
			}
			
		}
		/// <summary>
		/// Reads one coil through the "WDT_OVERWRITE" mapping into wdtOverwrite. DCON and unmapped
		/// modules return 13 and leave the output unchanged.
		/// </summary>
		public static short GetWDTOverwrite(CIO io, ref CmdDebug p, ref short wdtOverwrite)
		{
			short errorCode = 0; ;
			p.cmdType = 10;
			if( io.useProtocol < 1 )
			{
				return 13;
			}
			else
			{
				p = new CmdDebug("");
				p.cmdType = 10;
				p.cmdName = "WDT_OVERWRITE";
				ushort fnCode = 0;
				ushort regAddr = 0; // 2013/11/25 add
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					return 13;
				}
				byte[] modbusValue = new byte[1];
				short modbusLen = 1;
				errorCode = ModFun.modReadCoils(io, ref p, fnCode, regAddr, modbusLen, 1, modbusValue);
				if (errorCode == 0)
				{
					wdtOverwrite = modbusValue[0];
				}
				return errorCode;
			}
		}
		/// <summary>
		/// Reports whether the watchdog status bit is set. DCON reads a status byte, or uses a
		/// canned reply when offline. Modbus reads one coil, through the mapping or a raw frame.
		/// Here p is kept rather than replaced, so its cmdName set above drives the lookup.
		/// </summary>
		public static short GetWDTStatus(CIO io, ref CmdDebug p, ref bool wdtStatus)
		{
			short responseTime = 0;
			short recLen = 0;
			p.cmdType = -1;
			p.cmdName = "WDT_STATUS";
			if ( io.useProtocol < 1 )
			{
                string linestr=string.Empty;
				string recstr = string.Empty;
				{
					linestr = string.Format("~{0:X2}0", io.netAddress);
				}
				p.cmd = linestr;
				short errorCode = 0;
				if (io.isOffline)
				{
					// An offline module never reaches the transport. The canned reply has status
					// byte "00", so wdtStatus comes out false.
					errorCode = 0; recstr = "!0100";
				}
				if (!io.isOffline)
				{
					errorCode = IOAPI.doDCONCmd(io, p, ref recLen, linestr, ref recstr, ref responseTime);
				}
				if (errorCode == 0)
				{
					p.responseTime = responseTime;
					p.rec = recstr;
					if (recstr[0] == '!')
					{
						// Bit 0x04 of the status byte decides the result. "04" or "0C" give true,
						// while "00" or "03" give false.
						if ((Convert.ToInt16(recstr.Substring(3, 2), 16) & 0x04) == 0x04)
							wdtStatus = true;
						else
							wdtStatus = false;
					}
					else
						return 12;
				}
				return errorCode;
			}
			else
			{
				// fnCode starts at 1 and is passed by reference, so the fallback frame is built
				// with whatever value fnCode holds after the failed lookup.
				ushort  fnCode=1,  regAddr=0;
				short errorCode = 0;
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					p.cmd = string.Format("{0:X2} {1:X2} 01 0D 00 01", io.netAddress, fnCode);
					byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

					byte[] recData = new byte[1024];
					if ((errorCode = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, recData, ref responseTime)) == 0)
					{
						// The first data byte of the coil reply sets wdtStatus. Any non-zero value
						// means true.
						if (recData[3] > 0)
							wdtStatus = true;
						else
							wdtStatus = false;
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
				}
				else
				{
					byte[] modbusValue = new byte[1];
					short modbusLen = 1;
					errorCode = ModFun.modReadCoils(io, ref p, fnCode, regAddr, modbusLen, 1, modbusValue);
					if (errorCode == 0)
					{
						if (modbusValue[0] > 0)
							wdtStatus = true;
						else
							wdtStatus = false;
					}
				}
				return errorCode;
			}
		}
		/// <summary>
		/// Clears the watchdog alarm. DCON sends "~AA1", where AA is the address, or fakes "!01"
		/// when offline. Modbus writes one coil through the "WDT_ALARM" mapping, or through a raw
		/// frame when no mapping exists.
		/// </summary>
		public static short ResetWDT(CIO io, ref CmdDebug p)
		{
			short responseTime = 0;
			short recLen = 0;
			
			p.cmdType = 20;
			p.cmdName = "WDT_ALARM";
			if( io.useProtocol < 1 )
			{
                string linestr=string.Empty;
				string recstr = string.Empty;
				{
					linestr = string.Format("~{0:X2}1", io.netAddress);
				}
				p.cmd = linestr;
				short errorCode = 0;
				if (io.isOffline)
				{
					errorCode = 0; recstr = "!01";
				}
				if (!io.isOffline)
				{
					errorCode = IOAPI.doDCONCmd(io, p, ref recLen, linestr, ref recstr, ref responseTime);
				}
				if (errorCode == 0)
				{
					p.responseTime = responseTime;
					p.rec = recstr;
					if (!(recstr[0] == '!'))
					{
						errorCode = 12;
					}
				}
				return errorCode;
			}
			else
			{
				// These defaults are passed by reference into GetModbusCmd. The mapped branch
				// writes regAddr as GetModbusCmd leaves it.
				ushort fnCode=5,  regAddr=270;       
				short errorCode = 0;
				if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref regAddr))
				{
					Document.TLog(io.module.ID, p.cmdName + " not supported");
					// Function 05 with value FF 00 is the Modbus single-coil ON value. The reply
					// is stored in p.rec whether or not the call succeeded.
					p.cmd = string.Format("{0:X2} 05 01 0D FF 00", io.netAddress);
					byte[] cmd = Protocol.ModbusStrToByte(p.cmd);

					byte[] recData = new byte[1024];
					if ((errorCode = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, recData, ref responseTime)) == 0 )
					{					
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr(recData, recLen);
					}
				}
				else
				{
					errorCode=ModFun.modWriteSingleCoil(io, ref p, regAddr, true);
				}
				return errorCode;
			}
		}
		
		/// <summary>
		/// Packs the first eight io.module.dioConfig entries into one value and sends it as a DCON
		/// "D" command. Slot-located or offline modules also get the value written into the offline
		/// cache, the same way SetWDTTimer handles its cache. Only tDCON modules are handled;
		/// others return 13.
		/// </summary>
		private static short SetDIOConfig(CIO io,ref CmdDebug p)
		{
			short responseTime = 0;
			short recLen = 0;
            short errorCode = 0; ;
            p.cmdType = 1;
			short dioconfig = 0;

			var linestr = string.Empty;
			string recstr = string.Empty;
			// Entry i is shifted left by i and added. dioConfig {1,0,1,0,0,0,0,0} gives 5, sent as
			// "~01D05" for netAddress 1.
			for (int i = 0; i < 8; i++)
				dioconfig += (short)(io.module.dioConfig[i] << i);
			if (io.module.moduleType == ModuleType.tDCON)
			{
				linestr = string.Format("~{0:X2}D{1:X2}", io.netAddress, dioconfig);
			}
			else
				return 13;

			p.cmd = linestr;
			// The cache key is "DIO_CONFIG", which GetDIOConfig reads and updates.
			if( (io.slotLocate>=0 || io.isOffline) && !io.module.remote8K ) {
				int index=-1;
				string sendstr;
				sendstr = linestr.Substring(3);
				recstr = OffLineIO.SetCmd(io,io.netAddress,io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(linestr[0])), "DIO_CONFIG", sendstr);
				if (index < 0)
					errorCode = 15;
				else
					errorCode = 0;
			}
			else if (io.isOffline)
				errorCode = 15;
			if (!io.isOffline)
			{
				errorCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recstr, ref responseTime);
			}
			if (errorCode == 0)
			{
				p.responseTime = responseTime;
				p.rec = recstr;
				if (!(recstr[0] == '!'))
				{
					errorCode = 12;
				}
			}
			return errorCode;            
		}

		/// <summary>
		/// Sets the DI reverse flag by first storing Flag in io.module.dioConfig[0] and then
		/// sending the setting. On DCON this goes through SetDIOConfig, which reads that entry as
		/// bit 0. Any non-zero result restores the previous entry, so the in-memory config only
		/// changes when the device accepted it.
		/// </summary>
		public static short SetDIReverseFlag(CIO io, ref CmdDebug p, short Flag)
		{
			short responseTime = 0;
			short recLen = 0;
			short errorCode = 0;
			byte oldFlag = 0;
            p.cmdName = "DI_REVERSE";
			// The old value must be saved before the overwrite, because the restore at the end
			// depends on it.
			oldFlag=io.module.dioConfig[0];
			io.module.dioConfig[0]=(byte)Flag;
			// For DCON or default protocol on a non-tDCON module nothing is sent and 0 is
			// returned. Protocols outside the four listed cases return 13.
			switch (io.useProtocol)
			{
				case (short)ProtocolType.utpDCON:
				case (short)ProtocolType.utpDefault:
                    if (io.module.moduleType == ModuleType.tDCON)
                    {
						p.cmdType = 1;
						errorCode = SetDIOConfig(io, ref p);
                    }
					break;
				case (short)ProtocolType.utpModbusRTU:
				case (short)ProtocolType.utpModbusASC: // 2013/11/25 add
					p.cmdType=11;
					{
						ushort fnCode=0;
						ushort regAddr=0; // 2013/11/25 add
						// Without a mapping, the fallback depends on the module. "7088" and IDs
						// containing "2026" write one fixed coil, and "7024U", "LC103", "7026" and
						// "7002" write another, with FF 00 for Flag 1 and 00 00 for anything else.
						// Other modules send a function 0x46 frame carrying Flag.
						if( !ModbusTool.GetModbusCmd(io,ref p,-1,1, ref fnCode,ref regAddr) ) {
							Document.TLog(io.module.ID, p.cmdName+" not supported");
							fnCode=5;
							if(io.module.ID=="7088" || io.module.ID.IndexOf("2026") >= 0 ) {
								fnCode=5;
								if( Flag == 1 )
									p.cmd = string.Format("{0:X2} {1:X2} 01 15 FF 00", io.netAddress, fnCode);
								else
									p.cmd = string.Format("{0:X2} {1:X2} 01 15 00 00", io.netAddress, fnCode);
							} else if (io.module.ID == "7024U" || io.module.ID == "LC103" || io.module.ID == "7026" || io.module.ID == "7002") {
								fnCode = 5;
								if (Flag == 1)
									p.cmd = string.Format("{0:X2} {1:X2} 01 08 FF 00", io.netAddress, fnCode);
								else
									p.cmd = string.Format("{0:X2} {1:X2} 01 08 00 00", io.netAddress, fnCode);
							} else {
								// The sub-code after 46 depends on whether the module has any
								// analog input or output channels.
								if( io.module.aiCh > 0 || io.module.aoCh > 0) {
									p.cmd = string.Format("{0:X2} 46 2A {1}", io.netAddress, Flag); //REV_DI
								} else {
									p.cmd = string.Format("{0:X2} 46 29 {1}", io.netAddress, Flag); //REV_DI
								}
							}
							byte[] cmd = Protocol.ModbusStrToByte(p.cmd);
							byte[] recData = new byte[1024];
							if ((errorCode = IOAPI.doModbusCmd(io, p, (short)cmd.Length, cmd, ref recLen, recData, ref responseTime)) == 0)
							{
								p.responseTime=responseTime;
								p.rec = Protocol.ModbusByteToStr(recData, recLen);
								errorCode = 0;
							}
							else
							{
								p.responseTime=responseTime;
								p.rec = Protocol.ModbusByteToStr(recData, recLen);
							}
						} else {
							// A mapping whose function code is 70 (0x46) is sent as the same raw
							// frame as the unmapped fallback. Any other mapped function code
							// writes a single coil.
							if( fnCode== 70 ) {
								if( io.module.aiCh > 0 || io.module.aoCh > 0) {
									p.cmd = string.Format("{0:X2} 46 2A {1}", io.netAddress, Flag); //REV_DI
								} else {
									p.cmd = string.Format("{0:X2} 46 29 {1}", io.netAddress, Flag); //REV_DI
								}
								byte[] cmd=Protocol.ModbusStrToByte(p.cmd);
								byte[] recData=new byte[1024];
								if( (errorCode = IOAPI.doModbusCmd(io,p,(short)cmd.Length, cmd,ref recLen, recData,ref responseTime))==0 ) {
									p.responseTime=responseTime;
									p.rec = Protocol.ModbusByteToStr(recData, recLen);
									errorCode = 0;
								} else {
									p.responseTime=responseTime;
									p.rec = Protocol.ModbusByteToStr(recData, recLen);
								}
							} else {
								// Only Flag equal to 1 turns the coil on. Every other value,
								// including 2, turns it off.
								if(Flag==1)
									errorCode=ModFun.modWriteSingleCoil(io, ref p, regAddr, true);
								else
									errorCode=ModFun.modWriteSingleCoil(io, ref p, regAddr, false);						
							}
						}
					}
					break;
				default:
					errorCode = 13;
					break;
			}
			// This restore covers every failing path, including the unsupported-protocol 13.
			if (errorCode != 0)
				io.module.dioConfig[0]=oldFlag;
			return errorCode;
		}
		/// <summary>
		/// Reads the DIO configuration byte. It returns the byte in Flag and expands it into
		/// io.module.dioConfig through Protocol.toBinary. Offline modules read the cached
		/// "DIO_CONFIG" entry instead of the device. Online slot-located modules also rewrite that
		/// cache entry with the value just read. Only DCON is handled; other protocols return 0
		/// without touching Flag.
		/// </summary>
		public static short GetDIOConfig(CIO io, ref CmdDebug p,ref short Flag)
		{
			short responseTime = 0;
			short recLen = 0, errorCode=0;
			var linestr = string.Empty;
			string recstr = string.Empty;
			p.cmdType = 10;
			if( io.useProtocol < 1 ) {
				if (io.module.moduleType == ModuleType.tDCON)
				{
					linestr = string.Format("~{0:X2}D", io.netAddress);
				}
				p.cmd = linestr;
				// The cached entry is read for slot-located modules as well. For an online module,
				// the live command below then replaces recstr and errorCode.
				if( (io.slotLocate>=0 || io.isOffline) && !io.module.remote8K ) {
					int index=-1;
					recstr = OffLineIO.GetCmd(io.slotLocate,"DIO_CONFIG",ref index);
					if (recstr == string.Empty || index < 0)
						errorCode = 15;
					else {
						// For a cached "7ED0F21F" the header digits "21" become '!' and the two
						// characters after "7ED" are the config. With netAddress 1 the reply
						// becomes "!010F".
						var replyHead=Convert.ToChar(Convert.ToByte(recstr.Substring(recstr.Length-3,2),16)).ToString();
						var readstr = recstr.Substring(3,2);
						recstr = string.Format("{0}{1:X2}{2}",replyHead,io.netAddress,readstr);
						errorCode = 0;
					}
				}
				else if (io.isOffline)
					errorCode = 15;
				if (!io.isOffline)
				{
					errorCode = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recstr, ref responseTime);
				}
				if (errorCode == 0)
				{
					p.responseTime = responseTime;
					p.rec = recstr;
					if (recstr[0] != '!')
						return 12;
					// The config byte is at reply index 3. "!010F" gives Flag 15, and toBinary is
					// then given 15 with a bit count of 8 to fill dioConfig.
					Flag = Convert.ToInt16(recstr.Substring(3, 2), 16);
					Protocol.toBinary((ushort)Flag, 8, io.module.dioConfig);                
					// The cache entry is rewritten as "7ED", then the reply from index 3 on, then
					// "21F". This is the layout the offline branch above parses back.
					if (io.slotLocate >= 0 && !io.module.remote8K)
					{
						int index = -1;
						string offlineStr = OffLineIO.GetCmd(io.slotLocate, "DIO_CONFIG", ref index);
						offlineStr = "7ED" + recstr.Substring(3) + "21F";
						OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "DIO_CONFIG", offlineStr);
					}
				}
			}
			return errorCode;
		}
		/// <summary>
		/// Writes one DI dimming coil: off for dimCh 0, on for any other value. DCON on tDCON
		/// modules returns 13. DCON on other module types, other protocols, and Modbus modules
		/// without a mapping send nothing and return 0.
		/// </summary>
		public static short Set_DI_Dimming(CIO io, ref CmdDebug p, short dimCh)
		{
			short errorCode = 0;
			p.cmdName = "DI_DIMMING";
			p.cmdType = 11;
			switch (io.useProtocol)
			{
				case (short)ProtocolType.utpDCON:
				case (short)ProtocolType.utpDefault:
                    if (io.module.moduleType == ModuleType.tDCON)
                    {
                        errorCode = 13;
                    }
					break;
				case (short)ProtocolType.utpModbusRTU:
				case (short)ProtocolType.utpModbusASC:
					ushort fnCode=0;
					ushort regAddr=0; // 2013/11/25 add
					if( !ModbusTool.GetModbusCmd(io,ref p,-1,1,  ref fnCode, ref regAddr) ) {
						Document.TLog(io.module.ID, p.cmdName+" not supported");
					} else {
						if (dimCh == 0)
							errorCode=ModFun.modWriteSingleCoil(io, ref p, regAddr, false);
						else
							errorCode=ModFun.modWriteSingleCoil(io, ref p, regAddr, true);
					}
					break;
			}
			return errorCode;
		}
		
		/// <summary>
		/// Reads the DI dimming coil into dimCh through the Modbus mapping. dimCh is left unchanged
		/// on DCON paths, on a missing mapping or on a read error. tDCON modules get 13.
		/// </summary>
		public static short Get_DI_Dimming(CIO io,ref CmdDebug p, ref short dimCh)
		{
			short errorCode = 0;
			p.cmdName = "DI_DIMMING";
			p.cmdType = 10;
			switch (io.useProtocol)
			{
				case (short)ProtocolType.utpDCON:
				case (short)ProtocolType.utpDefault:
                    if (io.module.moduleType == ModuleType.tDCON)
                    {
                        errorCode = 13;
                    }
					break;
				case (short)ProtocolType.utpModbusRTU:
				case (short)ProtocolType.utpModbusASC:
					ushort fnCode=0;
					ushort regAddr=0; // 2013/11/25 add
					if( !ModbusTool.GetModbusCmd(io,ref p,-1,1,  ref fnCode, ref regAddr) ) {
						Document.TLog(io.module.ID, p.cmdName+" not supported");
					} else {
						byte[] modbusValue = new byte[1];
						short modbusLen = 1;
						errorCode = ModFun.modReadCoils(io, ref p, fnCode, regAddr, modbusLen, 1, modbusValue);
						if (errorCode == 0)
						{
							dimCh = modbusValue[0];
						}
					}
					break;
			}
			return errorCode;
		}
		/// <summary>
		/// Same pattern as Set_DI_Dimming, for the "DI_DIMMING_TYPE" coil: off for type 0, on for
		/// any other value.
		/// </summary>
		public static short Set_DI_Dimming_Type(CIO io, ref CmdDebug p, short type)
		{
			short errorCode = 0;
			p.cmdName = "DI_DIMMING_TYPE";
			p.cmdType = 11;
			switch (io.useProtocol)
			{
				case (short)ProtocolType.utpDCON:
				case (short)ProtocolType.utpDefault:
                    if (io.module.moduleType == ModuleType.tDCON)
                    {
                        errorCode = 13;
					}
					break;
				case (short)ProtocolType.utpModbusRTU:
				case (short)ProtocolType.utpModbusASC:
					ushort fnCode=0;
					ushort regAddr=0; // 2013/11/25 add
					if( !ModbusTool.GetModbusCmd(io,ref p,-1,1,  ref fnCode, ref regAddr) ) {
						Document.TLog(io.module.ID, p.cmdName+" not supported");
					} else {
						if (type == 0)
							errorCode=ModFun.modWriteSingleCoil(io, ref p, regAddr, false);
						else
							errorCode=ModFun.modWriteSingleCoil(io, ref p, regAddr, true);
					}
					break;
			}
			return errorCode;
		}
		/// <summary>
		/// Reads the "DI_DIMMING_TYPE" coil into type. The status codes and the cases that leave
		/// type unchanged match Get_DI_Dimming.
		/// </summary>
		public static short Get_DI_Dimming_type(CIO io, ref CmdDebug p, ref short type)
		{
			short errorCode = 0;
			p.cmdName = "DI_DIMMING_TYPE";
			p.cmdType = 10;
			switch (io.useProtocol)
			{
				case (short)ProtocolType.utpDCON:
				case (short)ProtocolType.utpDefault:
                    if (io.module.moduleType == ModuleType.tDCON)
                    {
                        errorCode = 13;
                    }
					break;
				case (short)ProtocolType.utpModbusRTU:
				case (short)ProtocolType.utpModbusASC:
					ushort fnCode=0;
					ushort regAddr=0; // 2013/11/25 add
					if( !ModbusTool.GetModbusCmd(io,ref p,-1,1,  ref fnCode, ref regAddr) ) {
						Document.TLog(io.module.ID, p.cmdName+" not supported");					
					} else {
						byte[] modbusValue = new byte[1];
						short modbusLen = 1;
						errorCode = ModFun.modReadCoils(io, ref p, fnCode, regAddr, modbusLen, 1, modbusValue);
						if (errorCode == 0)
						{
							type = modbusValue[0];
						}
					}
					break;
			}
			return errorCode;
		}
		/// <summary>
		/// Writes one dimming range register, chosen by channel and edge. Only the low byte of
		/// range is written. The DCON and missing-mapping cases behave as in the other dimming
		/// setters.
		/// </summary>
		public static short Set_DI_Dimming_Range(CIO io, ref CmdDebug p,short dimCh, short edge, short range)
		{
			short errorCode = 0;
			// dimCh 1 or 2 selects the channel, and edge 0 means falling while any other edge
			// means rising. Any other dimCh leaves p.cmdName as the caller set it, and that name
			// is then used for the mapping lookup.
			if (dimCh ==1 )
			{
				if (edge==0)
				{
					p.cmdName = "DI1_FALLING_DIMMING_RANGE";    
				}
				else
				{
					p.cmdName = "DI1_RISING_DIMMING_RANGE";    
				}
			}
			else if (dimCh == 2 )
			{
				if (edge==0)
				{
					p.cmdName = "DI2_FALLING_DIMMING_RANGE";    
				}
				else
				{
					p.cmdName = "DI2_RISING_DIMMING_RANGE";    
				}
			}
			p.cmdType = 11;
			switch (io.useProtocol)
			{
				case (short)ProtocolType.utpDCON:
				case (short)ProtocolType.utpDefault:
                    if (io.module.moduleType == ModuleType.tDCON)
                    {
                        errorCode = 13;
                    }
					break;
				case (short)ProtocolType.utpModbusRTU:
				case (short)ProtocolType.utpModbusASC:
					ushort fnCode=0;
					ushort regAddr=0; // 2013/11/25 add
					if( !ModbusTool.GetModbusCmd(io,ref p,-1,1, ref fnCode, ref regAddr) ) {
						Document.TLog(io.module.ID, p.cmdName+" not supported");
					} else {
						// Example: range 300 is written as 300 & 0xFF = 44.
						errorCode=ModFun.modWriteInt(io, ref p, regAddr, (short)(range & 0xFF));
					}
					break;
			}
			return errorCode;
		}
	}
}
