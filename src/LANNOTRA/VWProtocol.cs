/*
 * Builds short ASCII commands for one module, sends them with IOAPI.doDCONCmd and parses the
 * reply, which counts as good only when it starts with "!". Every method first returns 13 when
 * io.useProtocol is 1 or more, and 17 when io.module.moduleType is not -1. The frequency-index and
 * trigger-time pairs also share an OffLineIO cache keyed by slot and setting name. Set writes the
 * cache, offline Get rebuilds a reply from it, and online Get refreshes it. The board/channel
 * readers have no cache: offline they return 0 with a zero value.
 */
using System;

namespace LANNOTRA 
{
	public static class VWProtocol
	{
		/// <summary>
		/// Set methods mark p.cmdType 11 and Get methods 10. freqIndex is reduced modulo 5 and
		/// written as one hex digit, so netAddress 1 and freqIndex 7 give "$01VS2".
		/// </summary>
		public static short SetVW_FreqIndex(CIO io, ref  CmdDebug p, short freqIndex)
		{
			short recLen = 0;
			short responseTime = 0;
			short status = 0;
			p.cmdType = 11;			
			
			if (io.useProtocol < 1)
			{
				String cmd = String.Empty;
				String rec = String.Empty;
				if (io.module.moduleType == (- 1))
				{
					cmd = String.Format("${0:X2}VS{1:X1}",io.netAddress,freqIndex % 5);
				}
				else
				{
					return 17;
				}
				p.cmd = cmd;
				// The cache is written when the module sits in a slot or io is offline, but never
				// for remote8K modules. cmd[0] is '$', so the prefix passed is "24", and
				// reModifyCmd drops "$" and the address, e.g. "VS2". Whatever SetCmd returns
				// becomes the reply used while offline.
				if ((io.slotLocate >= 0 || io.isOffline == true) && !io.module.remote8K)
				{
					int index = - 1;
					String reModifyCmd = cmd.Substring(3);
					rec = OffLineIO.SetCmd(io,io.netAddress,io.slotLocate,ref index,string.Format("{0:X2}",Convert.ToByte(cmd[0])),"VW_FREQUENCY_INDEX",reModifyCmd);
					if (index < 0)
					{
						status = 15;
					}
					else
					{
						status = 0;
					}
				}
				// When online, doDCONCmd overwrites both status and rec, so a cache failure (15)
				// only decides the result while offline.
				if (io.isOffline == false)
				{
					status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref  rec, ref  responseTime);
				}
				if (status == 0)
				{
					p.responseTime = responseTime;
					p.rec = rec;
					// A reply not starting with "!" yields 12, even though the exchange itself
					// succeeded.
					if (rec.Substring(0, 1) == "!")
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
					return status;
				}
			}
			else
			{
				return 13;
			}
		} //SetVW_FreqIndex
		/// <summary>
		/// Same checks and cache rules as SetVW_FreqIndex. On success the digit after "!" and the
		/// two address characters is written to freqIndex.
		/// </summary>
		public static short GetVW_FreqIndex(CIO io, ref  CmdDebug p, ref  Int16 freqIndex)
		{
			short recLen = 0;
			short responseTime = 0;
			short status = 0;
			p.cmdType = 10;			
			
			if (io.useProtocol < 1)
			{
				String cmd = String.Empty;
				String rec = String.Empty;
				if (io.module.moduleType == (- 1))
				{
					cmd = String.Format("${0:X2}VS",io.netAddress);
				}
				else
				{
					return 17;
				}
				p.cmd = cmd;
				if ((io.slotLocate >= 0 || io.isOffline == true) && !io.module.remote8K)
				{
					int index = - 1;
					String entry = OffLineIO.GetCmd(io.slotLocate,"VW_FREQUENCY_INDEX",ref index);
					// An empty entry or a negative index means nothing was cached for this slot,
					// giving 15 unless the online call below replaces it.
					if (entry == String.Empty || index < 0)
					{
						status = 15;
					}
					else
					{
						// Cached entries have the form written further down, e.g. "24VS221F". The
						// two characters before the last are hex for the reply's lead character
						// ("21" gives '!'), and the character at index 4 is the stored index. That
						// entry with netAddress 1 rebuilds "!012".
						String rspChar = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
						String rspIndex = entry.Substring(4, 1);						
						rec = String.Format("{0}{1:X2}{2}",rspChar,io.netAddress,rspIndex);
						status = 0;
					}
				}
				if (io.isOffline == false)
				{
					status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref  rec, ref  responseTime);
				}
				if (status == 0)
				{
					p.responseTime = responseTime;
					p.rec = rec;
					if (rec.Substring(0, 1) == "!")
					{
						// For "!012" this reads "2". Convert.ToInt16 throws if that character is
						// not a decimal digit.
						freqIndex = Convert.ToInt16(rec.Substring(3, 1));
						// The cache is refreshed only when slotLocate is set, not merely offline.
						// The lookup supplies index to UpdateCmd, and the entry is rebuilt from
						// the reply tail so a later offline read returns the same value.
						if (io.slotLocate >= 0 && !io.module.remote8K)
						{
							int index = - 1;
							String entry = OffLineIO.GetCmd(io.slotLocate,"VW_FREQUENCY_INDEX",ref index);
							String recValue = rec.Substring(3);						
							entry = String.Format("24VS{0}21F",recValue);
							String updateResult = OffLineIO.UpdateCmd(io, io.netAddress,io.slotLocate,ref index,"VW_FREQUENCY_INDEX",entry);
						}
						return 0;
					}
					else
					{
						return 12;
					}
				}
				else
				{
					return status;
				}
			}
			else
			{
				return 13;
			}
		} //GetVW_FreqIndex
		/// <summary>
		/// Only the low four bits of trigT are sent, as two decimal digits: trigT 20 gives 20 &amp;
		/// 15 = 4 and, at address 1, "$01G04".
		/// </summary>
		public static short SetVW_TriggerTime(CIO io, ref  CmdDebug p, Int16 trigT)
		{
			short recLen = 0;
			short responseTime = 0;
			short status = 0;
			p.cmdType = 11;			
			
			if (io.useProtocol < 1)
			{
				String cmd = String.Empty;
				String rec = String.Empty;
				if (io.module.moduleType == (- 1))
				{
					cmd = String.Format("${0:X2}G{1:D2}",io.netAddress,trigT & 15);
				}
				else
				{
					return 17;
				}
				p.cmd = cmd;
				if ((io.slotLocate >= 0 || io.isOffline == true) && !io.module.remote8K)
				{
					int index = - 1;
					String reModifyCmd = cmd.Substring(3);
					rec = OffLineIO.SetCmd(io, io.netAddress,io.slotLocate,ref index,string.Format("{0:X2}",Convert.ToByte(cmd[0])),"VW_TRIGGER_TIME",reModifyCmd);
					if (index < 0)
					{
						status = 15;
					}
					else
					{
						status = 0;
					}
				}
				if (io.isOffline == false)
				{
					status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref  rec, ref  responseTime);
				}
				if (status == 0)
				{
					p.responseTime = responseTime;
					p.rec = rec;
					if (rec.Substring(0, 1) == "!")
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
					return status;
				}
			}
			else
			{
				return 13;
			}
		} //SetVW_TriggerTime
		public static short GetVW_TriggerTime(CIO io, ref  CmdDebug p, ref  Int16 trigT)
		{
			short recLen = 0;
			short responseTime = 0;
			short status = 0;
			p.cmdType = 10;			
			
			if (io.useProtocol < 1)
			{
				String cmd = String.Empty;
				String rec = String.Empty;
				if (io.module.moduleType == (- 1))
				{
					cmd = String.Format("${0:X2}G",io.netAddress);
				}
				else
				{
					return 17;
				}
				p.cmd = cmd;
				if ((io.slotLocate >= 0 || io.isOffline == true) && !io.module.remote8K)
				{
					int index = - 1;
					String entry = OffLineIO.GetCmd(io.slotLocate,"VW_TRIGGER_TIME",ref index);
					if (entry == String.Empty || index < 0)
					{
						status = 15;
					}
					else
					{
						// Entries look like "24G0421F": "21" gives the lead character and the two
						// characters at index 3 give the value, so address 1 rebuilds "!0104".
						String rspChar = Convert.ToChar(Convert.ToByte(entry.Substring(entry.Length - 3, 2), 16)).ToString();
						String rspValue = entry.Substring(3, 2);						
						rec = String.Format("{0}{1:X2}{2}",rspChar,io.netAddress,rspValue);
						status = 0;
					}
				}
				if (io.isOffline == false)
				{
					status = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref  rec, ref  responseTime);
				}
				if (status == 0)
				{
					p.responseTime = responseTime;
					p.rec = rec;
					if (rec.Substring(0, 1) == "!")
					{
						// The two characters after the address are parsed as decimal, so "!0104"
						// yields 4.
						trigT = Convert.ToInt16(rec.Substring(3, 2));
						if (io.slotLocate >= 0 && !io.module.remote8K)
						{
							int index = - 1;
							String entry = OffLineIO.GetCmd(io.slotLocate,"VW_TRIGGER_TIME",ref index);
							String recValue = rec.Substring(3);						
							entry = String.Format("24G{0}21F",recValue);
							String updateResult = OffLineIO.UpdateCmd(io, io.netAddress,io.slotLocate,ref index,"VW_TRIGGER_TIME",entry);
						}
						return 0;
					}
					else
					{
						return 12;
					}
				}
				else
				{
					return status;
				}
			}
			else
			{
				return 13;
			}
		} //GetVW_TriggerTime
		/// <summary>
		/// Reads one value per board and channel, each written as a single hex digit: board 1,
		/// channel 2 at address 1 gives "#01F012". Offline there is no cached reading, so the
		/// result is 0 with freq 0.
		/// </summary>
		public static short GetVW_Board_Ch_Freq(CIO io, ref  CmdDebug p, Int16 bIndex, Int16 chIndex, ref  Single freq)
		{
			short responseTime = 0;
			short status = 0;
			short recLen = 0;
			p.cmdType = 10;			
			
			if (io.useProtocol < 1)
			{
				String cmd = String.Empty;
				String rec = String.Empty;
				if (io.module.moduleType == - 1)
				{
					cmd = String.Format("#{0:X2}F0{1:X1}{2:X1}",io.netAddress,bIndex,chIndex);
				}
				else
				{
					return 17;
				}
				p.cmd = cmd;
				if (io.isOffline == false)
				{
					status = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref  rec, ref  responseTime);
					if (status == 0)
					{
						p.responseTime = responseTime;
						p.rec = rec;
						// Unlike the methods above, the reply check sits inside the online branch,
						// and the result flows to the single return at the end.
						if (rec[0] == '!')
						{
							// The value is the eight characters after "!" and the address, parsed
							// with Var.provider so the decimal separator does not depend on the
							// machine's culture.
							freq = Convert.ToSingle(rec.Substring(3, 8), Var.provider);
							status = 0;
						}
						else
							status = 12;
					}
				}
				else
				{
					// Offline mode reports success with a zero reading rather than an error, so
					// callers cannot tell it from a real zero.
					status = 0;
					freq = 0.0f;
				}
			}
			else
			{
				status = 13;
			}
			return status;
		} //GetVW_Board_Ch_Freq
		/// <summary>
		/// Same flow as GetVW_Board_Ch_Freq, with command letters "T0" instead of "F0".
		/// </summary>
		public static short GetVW_Board_Ch_Thermistor(CIO io, ref  CmdDebug p, Int16 bIndex, Int16 chIndex, ref  Single temper)
		{
			short responseTime = 0;
			short status = 0;
			short recLen = 0;
			p.cmdType = 10;			
			
			if (io.useProtocol < 1)
			{
				String cmd = String.Empty;
				String rec = String.Empty;
				if (io.module.moduleType == - 1)
				{
					cmd = String.Format("#{0:X2}T0{1:X1}{2:X1}",io.netAddress,bIndex,chIndex);
				}
				else
				{					 
					return 17;
				}
				p.cmd = cmd;
				if (io.isOffline == false)
				{
					status = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref  rec, ref  responseTime);
					if (status == 0)
					{
						p.responseTime = responseTime;
						p.rec = rec;
						if (rec[0] == '!')
						{
							temper = Convert.ToSingle(rec.Substring(3, 8), Var.provider);
							status = 0;
						}
						else
							status = 12;
					}
				}
				else
				{
					status = 0;
					temper = 0.0f;
				}
			}
			else
			{
				status = 13;
			}
			return status;
		} //GetVW_Board_Ch_Thermistor
		
		/// <summary>
		/// Differs from the thermistor read only in sending "T1", with the same eight-character
		/// value field.
		/// </summary>
		public static short GetVW_Board_Ch_RTD(CIO io, ref  CmdDebug p, Int16 bIndex, Int16 chIndex, ref  Single temper)
		{
			short responseTime = 0;
			short status = 0;
			short recLen = 0;
			p.cmdType = 10;			
			
			if (io.useProtocol < 1)
			{
				String cmd = String.Empty;
				String rec = String.Empty;
				if (io.module.moduleType == - 1)
				{
					cmd = String.Format("#{0:X2}T1{1:X1}{2:X1}",io.netAddress,bIndex,chIndex);
				}
				else
				{
					return 17;
				}
				p.cmd = cmd;
				if (io.isOffline == false)
				{
					status = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref  rec, ref  responseTime);
					if (status == 0)
					{
						p.responseTime = responseTime;
						p.rec = rec;
						if (rec[0] == '!')
						{
							temper = Convert.ToSingle(rec.Substring(3, 8), Var.provider);
							status = 0;
						}
						else
							status = 12;
					}
				}
				else
				{
					status = 0;
					temper = 0.0f;							
				}
			}
			else
			{
				status = 13;
			}
			return status;
		} //GetVW_Board_Ch_RTD
		/// <summary>
		/// Sends "O0", and its value field is nine characters long instead of eight, so a reply
		/// needs at least twelve characters.
		/// </summary>
		public static short GetVW_Board_Ch_Registor(CIO io, ref  CmdDebug p,short bIndex, short chIndex, ref  Single ohm)
		{
			short responseTime = 0;
			short status = 0;
			short recLen = 0;
			p.cmdType = 10;
			
			if (io.useProtocol < 1)
			{
				String cmd = String.Empty;
				String rec = String.Empty;
				if (io.module.moduleType == (- 1))
				{
					cmd = String.Format("#{0:X2}O0{1:X1}{2:X1}",io.netAddress,bIndex,chIndex);
				}
				else
				{
					return 17;
				}
				p.cmd = cmd;
				if (io.isOffline == false)
				{
					status = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
					if (status == 0)
					{
						p.responseTime = responseTime;
						p.rec = rec;
						if (rec[0] == '!')
						{
							ohm = Convert.ToSingle(rec.Substring(3, 9), Var.provider);
							status = 0;
						}
						else
							status = 12;
					}
				}
				else
				{
					status = 0;
					ohm = 0.0f;							
				}
			}
			else
			{
				status = 13;
			}
			return status;
		} //GetVW_Board_Ch_Registor
	}
}
