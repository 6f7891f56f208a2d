/*
 * Reads analog-input alarm state from I/O modules over two transport families chosen by
 * io.useProtocol: ASCII command/reply (-1 and 0) and Modbus (1 and 3); any other value returns 13.
 * Each method records command name, command text, response time and raw reply in the caller's
 * CmdDebug p, often replacing p per request so it holds only the last exchange. ASCII replies must
 * start with '!' (else 12) and are parsed as hex at fixed offsets; offline or slot-located modules
 * get a synthesized reply, and some methods write a rebuilt command back to the OffLineIO cache.
 * On Modbus, ModbusTool.GetModbusCmd may supply function code and address; when it returns false
 * the methods log that and either send a hand-built frame with per-module defaults or read with
 * the defaults. Bit masks are expanded into one-byte-per-channel arrays with Protocol.toBinary.
 */
using System;
using System.Timers;

namespace LANNOTRA
{
	public static partial class AIProtocol
	{
		/// <summary>
		/// Fills HiCh and LoCh with the 8-bit high and low alarm masks for chIndex, and HiBitArr
		/// and LoBitArr with those masks expanded per channel. Returns 0 on success or the error
		/// code of the last request tried. On ASCII the reply "!01A503" yields HiCh 0xA5 = 165 and
		/// LoCh 0x03 = 3.
		/// </summary>
		public static short GetAIAlarmON_HiLo( CIO io , ref CmdDebug p , short chIndex , ref short HiCh , ref short LoCh , byte[] HiBitArr , byte[] LoBitArr )
		{
			short cnt = 0;
			short responseTime = 0;
			short r = 0;
			
			p.cmdType = -1;
			// Only the ASCII path keeps this p; the Modbus path replaces it with fresh CmdDebug
			// instances.
			p.cmdName = Var.CHStr( chIndex ) + "ALARM_DO_ON";

			switch( io.useProtocol )
			{
				case -1:
				case 0:
				string cmd = string.Empty;
				string res = string.Empty;
				
				if( io.module.moduleType == -1 )
				{
					// {1:X1} writes the channel as one hex digit, so channel 10 becomes "A";
					// chIndex -1 drops the channel digit.
					if( chIndex == -1 ) cmd = string.Format( "@{0:X2}RAO" , io.netAddress );
					else                cmd = string.Format( "@{0:X2}RAO{1:X1}" , io.netAddress , chIndex );
				}
				else
				{
				}
			
				p.cmd = cmd;
				
				// Offline modules are not contacted; the fixed reply parses to zero masks, with no
				// response time recorded.
				if( io.isOffline )
				{
					res = "!010000";
					r = 0;
				}
				else r = IOAPI.doDCONCmd( io , p , ref cnt , p.cmd , ref res , ref responseTime );
				
				// If the transport fails, its code is returned as is and p.rec is left unset.
				if( r == 0 )
				{
					p.responseTime = responseTime;
					p.rec = res;
					
					// res[0] requires a non-empty reply; a reply that does not start with '!'
					// returns 12.
					if( res[0] == '!' )
					{
						// For these two IDs the masks are expanded over doCh bits; for all other
						// modules they are expanded over aiCh bits.
						if( io.module.ID == "7026" || io.module.ID == "tAD4P2C2" )
						{
							HiCh = System.Convert.ToInt16( res.Substring( 3 , 2 ) , 16 );
							Protocol.toBinary( ( uint ) HiCh , io.module.doCh , HiBitArr );
							LoCh = System.Convert.ToInt16( res.Substring( 5 , 2 ) , 16 );
							Protocol.toBinary( ( uint ) LoCh , io.module.doCh , LoBitArr );
						}
						else
						{
							HiCh = System.Convert.ToInt16( res.Substring( 3 , 2 ) , 16 );
							Protocol.toBinary( ( uint ) HiCh , io.module.aiCh , HiBitArr );
							LoCh = System.Convert.ToInt16( res.Substring( 5 , 2 ) , 16 );
							Protocol.toBinary( ( uint ) LoCh , io.module.aiCh , LoBitArr );
						}

						r = 0;
					}
					else r = 12;
				}
				break;
				
				case 1:
				case 3:
				// Function code 1 and address 0x120 are only starting values; GetModbusCmd may
				// overwrite both through its ref parameters.
				ushort fnCode = 1;
				ushort addr = 0x120;
				string cmdStr = string.Empty;
				
				// This module ID reads both masks in a single register. All other modules read the
				// low coils and then the high coils in two separate requests.
				if( io.module.ID == "7005" )
				{
				    p = new CmdDebug( "" );
					p.cmdType = -1;
					p.cmdName = Var.CHStr( chIndex ) + "ALARM_DO_ON";

					if( !ModbusTool.GetModbusCmd( io , ref p , chIndex , 1 , ref fnCode , ref addr ) )
					{
						Document.TLog( io.module.ID , p.cmdName + " not supported" );
						
						fnCode = 3;
						p = new CmdDebug( "" );
						p.cmdType = -1;
						p.cmdName = Var.CHStr( chIndex ) + "ALARM_DO_ON";
						// Fallback frame: address, function, start 0x02C0+chIndex, quantity 1. For
						// netAddress 1 and chIndex 1 it is "01 03 02 C1 00 01".
						p.cmd = string.Format( "{0:X2} {1:X2} 02 {2:X2} 00 01" , io.netAddress , fnCode , 0xc0 + chIndex );
						byte[] cmdByte = Protocol.ModbusStrToByte( p.cmd );
						byte[] resbyte = new byte[1024];
						r = IOAPI.doModbusCmd( io , p , ( short ) cmdByte.Length , cmdByte , ref cnt , resbyte , ref responseTime );
						if( r == 0 )
						{
							// In a register reply byte 2 is the byte count, so bytes 3 and 4 are
							// the high and low bytes of the register.
							HiCh = ( short ) resbyte[3];
							Protocol.toBinary( ( uint ) HiCh , io.module.aiCh , HiBitArr );
							LoCh = ( short ) resbyte[4];
							Protocol.toBinary( ( uint ) LoCh , io.module.aiCh , LoBitArr );
							
							p.responseTime = responseTime;
							p.rec = Protocol.ModbusByteToStr( resbyte , cnt );

							r = 0;
						}
						else
						{
							// On failure p still records the cnt bytes that arrived, so the caller
							// can inspect a partial reply.
							p.responseTime = responseTime;
							p.rec = Protocol.ModbusByteToStr( resbyte , cnt );
						}
					}
					else
					{
					    p = new CmdDebug( "" );
						p.cmdType = -1;
						p.cmdName = Var.CHStr( chIndex ) + "ALARM_DO_ON";
						ushort nResp = 0;
						// modReadInt returns one 16-bit value, which is split below: nResp 0x0A05
						// gives HiCh 10 and LoCh 5.
						r = ModFun.modReadInt( io , ref p , fnCode , addr , ref nResp );
						HiCh = ( short ) ( nResp >> 8 );
						Protocol.toBinary( ( uint ) HiCh , io.module.aiCh , HiBitArr );
						LoCh = ( short ) ( nResp & 0xFF );
						Protocol.toBinary( ( uint ) LoCh , io.module.aiCh , LoBitArr );
					}
				}
				else
				{
					p = new CmdDebug( "" );
					p.cmdType = -1;
					
					// With chIndex -1 the name has no channel prefix, so it names the module-wide
					// low-alarm command.
					if( chIndex == -1 ) p.cmdName = "LOW_ALARM_DO_ON";
					else                p.cmdName = Var.CHStr( chIndex ) + "LOW_ALARM_DO_ON";
					
					if( !ModbusTool.GetModbusCmd( io , ref p , chIndex , 1 , ref fnCode , ref addr ) )
					{
						Document.TLog( io.module.ID , p.cmdName + " not supported" );
						
						// The function code is reset to 1 (read coils) because GetModbusCmd may
						// have changed it.
						fnCode = 1;
						
						// IndexOf matches substrings, so any ID containing these texts is covered.
						// Start coils: 0x0120, 0x0122 or 0x02E0; the quantity is doCh or aiCh.
						// With netAddress 1 and doCh 4 the first form is "01 01 01 20 00 04".
						if( io.module.ID.IndexOf( "002" ) >= 0 || io.module.ID.IndexOf( "7026" ) >= 0 || io.module.ID == "tAD4P2C2" || io.module.ID == "XV308" || io.module.ID == "XV310" )
						{
							p.cmd = string.Format( "{0:X2} {1:X2} 01 20 00 {2:X2}" , io.netAddress , fnCode , io.module.doCh );
						}
						else if( io.module.ID.IndexOf( "DL30" ) >= 0 )
						{
							p.cmd = string.Format( "{0:X2} {1:X2} 01 20 00 {2:X2}" , io.netAddress , fnCode , io.module.aiCh );
						}
						else if( io.module.ID.IndexOf( "CL21" ) >= 0 )
						{
							p.cmd = string.Format( "{0:X2} {1:X2} 01 22 00 {2:X2}" , io.netAddress , fnCode , io.module.aiCh );
						}
						else
						{
							p.cmd = string.Format( "{0:X2} {1:X2} 02 E0 00 {2:X2}" , io.netAddress , fnCode , io.module.doCh );
						}
						
						byte[] cmdByte = Protocol.ModbusStrToByte( p.cmd );
						byte[] resbyte = new byte[1024];
						r = IOAPI.doModbusCmd( io , p , ( short ) cmdByte.Length , cmdByte , ref cnt , resbyte , ref responseTime );
						if( r == 0 )
						{
							// Only data byte 3 is used, which covers the first eight coils. The
							// expansion width follows the quantity that was requested.
							if( io.module.ID.IndexOf( "DL30" ) >= 0 || io.module.ID.IndexOf( "CL21" ) >= 0 )
							{
								LoCh = ( short ) resbyte[3];
								Protocol.toBinary( ( uint ) LoCh , io.module.aiCh , LoBitArr );
							}
							else
							{
								LoCh = ( short ) resbyte[3];
								Protocol.toBinary( ( uint ) LoCh , io.module.doCh , LoBitArr );
							}
							
							p.responseTime = responseTime;
							p.rec = Protocol.ModbusByteToStr( resbyte , cnt );

							r = 0;
						}
						else
						{
							p.responseTime = responseTime;
							p.rec = Protocol.ModbusByteToStr( resbyte , cnt );
						}
					}
					else
					{
					    byte[] LobyteArr = new byte[1];
						// The coil count is doCh but the buffer has one byte, so LoCh holds at
						// most eight coil bits.
						r = ModFun.modReadCoils( io , ref p , fnCode , addr , io.module.doCh , 1 , LobyteArr );
						LoCh = LobyteArr[0];
						Protocol.toBinary( ( uint ) LoCh , io.module.doCh , LoBitArr );
					}
					// A failed low-alarm read returns before the high-alarm request, leaving HiCh
					// and HiBitArr unchanged.
					if( r != 0 ) break;
					
					p = new CmdDebug( "" );
					p.cmdType = -1;
					
					if( chIndex == -1 ) p.cmdName = "HIGH_ALARM_DO_ON";
					else                p.cmdName = Var.CHStr( chIndex ) + "HIGH_ALARM_DO_ON";

					// fnCode and addr come in with whatever the low-alarm step left in them.
					if( !ModbusTool.GetModbusCmd( io , ref p , chIndex , 1 , ref fnCode , ref addr ) )
					{
						Document.TLog( io.module.ID , p.cmdName + " not supported" );
						
						fnCode = 1;

						// The high-alarm fallback starts at coil 0x0130, or 0x02C0 for modules
						// outside the listed families.
						if( io.module.ID.IndexOf( "002" ) >= 0 || io.module.ID.IndexOf( "7026" ) >= 0 || io.module.ID == "tAD4P2C2" || io.module.ID == "XV308" || io.module.ID == "XV310" )
						{
							p.cmd = string.Format( "{0:X2} {1:X2} 01 30 00 {2:X2}" , io.netAddress , fnCode , io.module.doCh );
						}
						else if( io.module.ID.IndexOf( "DL30" ) >= 0 || io.module.ID.IndexOf( "CL21" ) >= 0 )
						{
							p.cmd = string.Format( "{0:X2} {1:X2} 01 30 00 {2:X2}" , io.netAddress , fnCode , io.module.aiCh );
						}
						else
						{
							p.cmd = string.Format( "{0:X2} {1:X2} 02 C0 00 {2:X2}" , io.netAddress , fnCode , io.module.doCh );
						}

						byte[] cmdByte = Protocol.ModbusStrToByte( p.cmd );
						byte[] resbyte = new byte[1024];
						r = IOAPI.doModbusCmd( io , p , ( short ) cmdByte.Length , cmdByte , ref cnt , resbyte , ref responseTime );
						if( r == 0 )
						{
							// The width used for HiBitArr is aiCh for the DL30 and CL21 families
							// and doCh otherwise, matching the quantity requested.
							HiCh = ( short ) resbyte[3];
							
							if( io.module.ID.IndexOf( "DL30" ) >= 0 || io.module.ID.IndexOf( "CL21" ) >= 0 )
							{
								Protocol.toBinary( ( uint ) HiCh , io.module.aiCh , HiBitArr );
							}
							else
							{
								Protocol.toBinary( ( uint ) HiCh , io.module.doCh , HiBitArr );
							}
							
							p.responseTime = responseTime;
							p.rec = Protocol.ModbusByteToStr( resbyte , cnt );

							r = 0;
						}
						else
						{
							p.responseTime = responseTime;
							p.rec = Protocol.ModbusByteToStr( resbyte , cnt );
						}
					}
					else
					{
					    byte[] HibyteArr = new byte[1];
						// Reads doCh coils into a one-byte buffer, like the low-alarm read above.
						r = ModFun.modReadCoils( io , ref p , fnCode , addr , io.module.doCh , 1 , HibyteArr );
						HiCh = HibyteArr[0];
						Protocol.toBinary( ( uint ) HiCh , io.module.doCh , HiBitArr );
					}
				}

				break;
				
				default:
				// Any useProtocol other than -1, 0, 1 or 3 is rejected without I/O.
				r = 13;
				break;
			}
			
			return r;
		}
		
		public static short GetSimpleAI_AlarmStatus_DIO( CIO io , ref CmdDebug p , ref short AlarmStatus , ref short doVal , ref short diVal )
		{
			short cnt = 0;
			short responseTime = 0;
			short r = 0;
			
			p.cmdType = -1;
			p.cmdName = "SIMPLE_AI_ALARM_DIO_STATUS";

			switch( io.useProtocol )
			{
				case -1:
				case 0:

				string cmd = string.Empty;
				string res = string.Empty;
				
				// 取得模組類型
				if( io.module.moduleType == -1 )
				{
					cmd = string.Format( "@{0:X2}DI" , io.netAddress );
				}
				
				p.cmd = cmd;
				
				// Slot-located or offline modules that are not remote8K get a reply built from the
				// offline cache. Two IDs use a fixed reply. For the rest, the cached command
				// decides the status digit: 'D' at index 2 gives 0, an 'M' gives 1, an 'L' gives
				// 2. If no cached command exists, r becomes 15.
				if( ( io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K )
				{
					int index = -1;
					string cmdName = string.Empty;
					
					if( io.module.ID == "87002" || io.module.ID == "tAD4P2C2" )
					{
						res = "!0100000";
						r = 0;
					}
					else
					{
						cmdName = "SET_ALARM_STATUS";
						string remoteCmd = OffLineIO.GetCmd( io.slotLocate , cmdName , ref index );
						if( remoteCmd == string.Empty || index < 0 ) r = 15;
						else
						{
							string replyChar = System.Convert.ToChar( System.Convert.ToByte( remoteCmd.Substring( remoteCmd.Length - 3 , 2 ) , 16 ) ).ToString();

							if( remoteCmd.Substring( 2 , 1 ) == "D" ) res = "!0100000";
							else if( remoteCmd.IndexOf( "M" ) >= 0 ) res = "!0110000";
							else if( remoteCmd.IndexOf( "L" ) >= 0 ) res = "!0120000";
							
							r = 0;
						}
					}
					
				}
				
				// Online modules are still queried, which replaces the cached reply and r.
				if( !io.isOffline )
				{
					r = IOAPI.doDCONCmd( io , p , ref cnt , cmd , ref res , ref responseTime );
				}
				
				if( r == 0 )
				{
					p.responseTime = responseTime;
					p.rec = res;
					
					if( res[0] == '!' )
					{
						// Fixed offsets: "!0110305" gives AlarmStatus 1, doVal 0x03 and diVal
						// 0x05. The synthesized replies are eight characters long, so all three
						// substrings fit.
						AlarmStatus = System.Convert.ToInt16( res.Substring( 3 , 1 ) , 16 );
						doVal       = System.Convert.ToInt16( res.Substring( 4 , 2 ) , 16 );
						diVal       = System.Convert.ToInt16( res.Substring( 6 , 2 ) , 16 );
						
						if( ( io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K )
						{
							int index = -1;
							string cmdName = string.Empty;
							
							if( io.module.ID == "87002" || io.module.ID == "tAD4P2C2" )
							{
							}
							else
							{
								cmdName = "SET_ALARM_STATUS";
								string remoteCmd = OffLineIO.GetCmd( io.slotLocate , cmdName , ref index );
								
								// Status 0, 1 and anything else map to three fixed cached
								// commands. UpdateCmd stores the chosen one so the offline cache
								// follows the device.
								if( AlarmStatus == 0 ) remoteCmd = "40DA21F";
								else if( AlarmStatus == 1 ) remoteCmd = "40EAM21F";
								else remoteCmd = "40EAL21F";
								
								string updateReply = OffLineIO.UpdateCmd( io , io.netAddress , io.slotLocate , ref index , cmdName , remoteCmd );
							}
							
							r = 0;
						}
						
						r = 0;
					}
					else r = 12;
				}
				break;
				
				case 1:
				case 3:
				p = new CmdDebug( "" );
				p.cmdType = -1;
				p.cmdName = "SIMPLE_AI_DI_STATUS";
				
				// Function 2 at 0xA0 are defaults that GetModbusCmd may replace.
				ushort fnCode = 0x2;
				ushort addr = 0xA0;
				
				string cmdStr = string.Empty;
				if( !ModbusTool.GetModbusCmd( io , ref p , -1 , 1 , ref fnCode , ref addr ) )
				{
					Document.TLog( io.module.ID , p.cmdName + " not supported" );
					
					// In this fallback fnCode keeps its value from above. DI start is 0x0020 for
					// the listed IDs and 0x0000 for others, with quantity diCh.
					if( io.module.ID == "7002" || io.module.ID == "2002" || io.module.ID.IndexOf( "026" ) >= 0 || io.module.ID == "tAD4P2C2" || io.module.ID == "XV308" || io.module.ID == "XV310" ) p.cmd = string.Format( "{0:X2} {1:X2} 00 20 00 {2:X2}" , io.netAddress , fnCode , io.module.diCh );
					else p.cmd = string.Format( "{0:X2} {1:X2} 00 00 00 {2:X2}" , io.netAddress , fnCode , io.module.diCh );
					
					byte[] cmdByte = Protocol.ModbusStrToByte( p.cmd );
					byte[] resbyte = new byte[1024];
					r = IOAPI.doModbusCmd( io , p , ( short ) cmdByte.Length , cmdByte , ref cnt , resbyte , ref responseTime );
					if( r == 0 )
					{
						diVal = ( short ) resbyte[3];

						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr( resbyte , cnt );

						r = 0;
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr( resbyte , cnt );
					}
				}
				else
				{
					byte[] resbyte = new byte[1];
					// Reads diCh points into one byte, so only the first eight inputs reach diVal.
					r = ModFun.modReadCoils( io , ref p , fnCode , addr , io.module.diCh , 1 , resbyte );
					
					if( r == 0 )
					{
						diVal = ( short ) resbyte[0];
						r = 0;
					}
				}
				if( r != 0 ) break;
				
				p = new CmdDebug( "" );
				p.cmdType = -1;
				p.cmdName = "SIMPLE_AI_DO_STATUS";
				
				// fnCode and addr come in with the values left by the DI step.
				if( !ModbusTool.GetModbusCmd( io , ref p , -1 , 1 , ref fnCode , ref addr ) )
				{
					Document.TLog( io.module.ID , p.cmdName + " not supported" );

					fnCode = 1;
					// The DO start addresses are the reverse of the DI ones: 0x0000 for the listed
					// IDs and 0x0020 for others.
					if( io.module.ID == "7002" || io.module.ID == "2002" || io.module.ID.IndexOf( "026" ) >= 0 || io.module.ID.IndexOf( "DL30" ) >= 0 || io.module.ID == "tAD4P2C2" || io.module.ID == "XV308" || io.module.ID == "XV310" || io.module.ID.IndexOf( "CL21" ) >= 0 ) p.cmd = string.Format( "{0:X2} {1:X2} 00 00 00 {2:X2}" , io.netAddress , fnCode , io.module.doCh );
					else p.cmd = string.Format( "{0:X2} {1:X2} 00 20 00 {2:X2}" , io.netAddress , fnCode , io.module.doCh );

					byte[] cmdByte = Protocol.ModbusStrToByte( p.cmd );
					byte[] resbyte = new byte[1024];
					r = IOAPI.doModbusCmd( io , p , ( short ) cmdByte.Length , cmdByte , ref cnt , resbyte , ref responseTime );
					if( r == 0 )
					{
						doVal = ( short ) resbyte[3];

						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr( resbyte , cnt );

						r = 0;
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr( resbyte , cnt );
					}
				}
				else
				{
					byte[] resbyte = new byte[1];
					r = ModFun.modReadCoils( io , ref p , fnCode , addr , io.module.doCh , 1 , resbyte );
					
					if( r == 0 )
					{
						doVal = ( short ) resbyte[0];
						r = 0;
					}
				}
				if( r != 0 ) break;

				p = new CmdDebug( "" );
				p.cmdType = -1;
				p.cmdName = "SIMPLE_AI_ALARM_STATUS";
				
				if( !ModbusTool.GetModbusCmd( io , ref p , -1 , 1 , ref fnCode , ref addr ) )
				{
					Document.TLog( io.module.ID , p.cmdName + " not supported" );
					
					fnCode = 1;
					// Both branches request two coils starting at 0x0105.
					if( io.module.ID.IndexOf( "DL302" ) >= 0 || io.module.ID.IndexOf( "DL301" ) >= 0 || io.module.ID.IndexOf( "DL303" ) >= 0 )
					{
						p.cmd = string.Format( "{0:X2} {1:X2} 01 05 00 02" , io.netAddress , fnCode ); 
					}
					else
					{
						p.cmd = string.Format( "{0:X2} {1:X2} 01 05 00 02" , io.netAddress , fnCode ); 
					}

					byte[] cmdByte = Protocol.ModbusStrToByte( p.cmd );
					byte[] resbyte = new byte[1024];
					r = IOAPI.doModbusCmd( io , p , ( short ) cmdByte.Length , cmdByte , ref cnt , resbyte , ref responseTime );
					if( r == 0 )
					{
						// Byte 3 holds the two coil bits. Value 3 (both set) gives 2, bit 0 clear
						// gives 0, and bit 0 alone gives 1. So 1 maps to 1, 2 to 0 and 3 to 2.
						if( resbyte[3] == 3 ) AlarmStatus = 2;
						else if( ( resbyte[3] & 1 ) == 0 ) AlarmStatus = 0;
						else AlarmStatus = 1;
						
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr( resbyte , cnt );

						r = 0;
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr( resbyte , cnt );
					}
				}
				else
				{
					byte[] resbyte = new byte[1];
					byte[] aydata = new byte[2];
					
					// Reads two coils at the mapped address into one byte, which is then split
					// into two flags.
					r = ModFun.modReadCoils( io , ref p , fnCode , addr , 2 , 1 , resbyte );
					
					if( r == 0 )
					{
						Utility.toBinary( ( uint ) resbyte[0] , 2 , aydata ); 
						
						// A first flag of 0 means status 0; otherwise the second flag picks 1
						// (clear) or 2 (set).
						if( aydata[0] == 0 ) AlarmStatus = 0;
						else
						{
							if( aydata[1] == 0 ) AlarmStatus = 1;
							else AlarmStatus = 2;
						}
						
						r = 0;
					}
				}
				
				break;
				
				default:
				r = 13;
				break;
			}
			
			return r;
		}
		
		/// <summary>
		/// Reads one high-alarm-on value into alarmON. ASCII takes two hex digits from offset 3;
		/// Modbus reads one coil, 0x130 by default.
		/// </summary>
		public static short GetPIR_High_AlarmON( CIO io , ref CmdDebug p , ref short alarmON )
		{
			short cnt = 0;
			short responseTime = 0;
			short r = 0;
			
			p = new CmdDebug( "" );
			p.cmdType = -1;
			p.cmdName = "PIR_ALARM_ON";
			
			switch( io.useProtocol )
			{
				case -1:
				case 0:
				
				string cmd = string.Empty;
				string res = string.Empty;
				
				// 取得模組類型
				if( io.module.moduleType == -1 )
				{
					cmd = string.Format( "@{0:X2}RAO" , io.netAddress );
				}
				
				p.cmd = cmd;
				
				if( ( io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K )
				{
					// The cached-mode reply "!010000" parses to alarmON 0 and is used only when
					// the module is offline.
					res = "!010000"; 
					r = 0;
				}
				
				if( !io.isOffline )
				{
					r = IOAPI.doDCONCmd( io , p , ref cnt , cmd , ref res , ref responseTime );
				}
				
				if( r == 0 )
				{
					p.responseTime = responseTime;
					p.rec = res;
					
					if( res[0] == '!' )
					{
						alarmON = System.Convert.ToInt16( res.Substring( 3 , 2 ) , 16 );
						r = 0;
					}
					else r = 12;
				}
				break;
				
				case 1:
				case 3:
				p = new CmdDebug( "" );
				p.cmdType = -1;
				p.cmdName = "PIR_ALARM_ON";
				
				ushort fnCode = 0x1;
				ushort addr = 0x130;
				byte[] resbyte = new byte[2];
				
				string cmdStr = string.Empty;
				if( !ModbusTool.GetModbusCmd( io , ref p , -1 , 1 , ref fnCode , ref addr ) )
				{
					Document.TLog( io.module.ID , p.cmdName + " not supported" );
				}
				// The read runs even when GetModbusCmd returns false, using the default function
				// code and address.
				r = ModFun.modReadCoils( io , ref p , fnCode , addr , 1 , 1 , resbyte );
				
				if( r == 0 )
				{
					alarmON = resbyte[0];
				}
				
				break;
				
				default:
				r = 13;
				break;
			}
			
			return r;
		}
		
		/// <summary>
		/// Sets AlarmMode for chIndex: 0 when the alarm is disabled, otherwise 1 or 2.
		/// </summary>
		public static short GetAI_ChAlarmMode( CIO io , ref CmdDebug p , short chIndex , ref short AlarmMode )
		{
			short cnt = 0;
			short responseTime = 0;
			short r = 0;
			
			p = new CmdDebug( "" );
			p.cmdType = -1;
			p.cmdName = Var.CHStr( chIndex ) + "ALARM_MODE";

			switch( io.useProtocol )
			{
				case -1:
				case 0:
				string cmd = string.Empty;
				string res = string.Empty;
				
				if( io.module.moduleType == -1 )
				{
					// Unlike the other commands here, {1} writes the channel in decimal.
					cmd = string.Format( "@{0:X2}RAC{1}" , io.netAddress , chIndex );
				}
				
				p.cmd = cmd;
				
				if( ( io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K )
				{
					int index = -1;
					string cmdName = string.Empty;
					cmdName = "CH" + chIndex.ToString() + "_ALARM_MODE";
					string remoteCmd = OffLineIO.GetCmd( io.slotLocate , cmdName , ref index );
					if( remoteCmd == string.Empty || index < 0 ) r = 15;
					else
					{
						string replyChar = System.Convert.ToChar( System.Convert.ToByte( remoteCmd.Substring( remoteCmd.Length - 3 , 2 ) , 16 ) ).ToString();
						
						// The cached command maps to a one-digit mode at offset 3: 'D' gives 0,
						// 'M' gives 1, 'L' gives 2. A missing cache entry gives 15.
						if( remoteCmd.Substring( 2 , 1 ) == "D" ) res = "!010";
						else if( remoteCmd.IndexOf( "M" ) >= 0 ) res = "!011";
						else if( remoteCmd.IndexOf( "L" ) >= 0 ) res = "!012";

						r = 0;
					}
					
				}
				
				if( !io.isOffline )
				{
					r = IOAPI.doDCONCmd( io , p , ref cnt , cmd , ref res , ref responseTime );
				}
				
				if( r == 0 )
				{
					p.responseTime = responseTime;
					p.rec = res;
					
					if( res[0] == '!' )
					{
						AlarmMode = System.Convert.ToInt16( res.Substring( 3 , 1 ) , 16 );
						
						if( ( io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K )
						{
							int index = -1;
							string cmdName = string.Empty;
							cmdName = "CH" + chIndex.ToString() + "_ALARM_MODE";
							string remoteCmd = OffLineIO.GetCmd( io.slotLocate , cmdName , ref index );
							
							// The parsed mode picks one of three per-channel cached commands,
							// which UpdateCmd writes back.
							if( AlarmMode == 0 ) remoteCmd = "40DAC" + chIndex.ToString() +"21F";
							else if( AlarmMode == 1 ) remoteCmd = "40EAMC" + chIndex.ToString() + "21F";
							else remoteCmd = "40EALC" + chIndex.ToString() +"21F";
							
							string updateReply = OffLineIO.UpdateCmd( io , io.netAddress , io.slotLocate , ref index , cmdName , remoteCmd );
							
							r = 0;
						}
						
						r = 0;
					}
					else r = 12;
				}
				break;
				
				case 1:
				case 3:
				short status = 0;
				p = new CmdDebug( "" );
				p.cmdType = 10;
				p.cmdName = Var.CHStr( chIndex ) + "AI_ALARM_ENABLE_STATUS";
				
				ushort fnCode = 0x1;
				// Enable coils are laid out per channel from 0x140; channel 3 reads 0x143 unless
				// GetModbusCmd maps it elsewhere.
				ushort addr = ( ushort ) ( 0x140 + chIndex );
				byte[] resbyte = new byte[2];
				
				string cmdStr = string.Empty;
				if( !ModbusTool.GetModbusCmd( io , ref p , chIndex , 1 , ref fnCode , ref addr ) )
				{
					Document.TLog( io.module.ID , p.cmdName + " not supported" );
				}
				r = ModFun.modReadCoils( io , ref p , fnCode , addr , 1 , 1 , resbyte );
				
				if( r == 0 )
				{
					status = resbyte[0];
				}
				
				// If the enable read fails, status stays 0, so AlarmMode is set to 0 while the
				// nonzero r is still returned.
				if( status == 0 ) AlarmMode = 0;
				else
				{
					p = new CmdDebug( "" );
					p.cmdType = -1;
					p.cmdName = Var.CHStr( chIndex ) + "AI_ALARM_MODE";

					fnCode = 0x1;
					// Mode coils start at 0x150 per channel. The coil value plus one gives the
					// mode: 0 gives 1, 1 gives 2.
					addr = ( ushort ) ( 0x150 + chIndex );

					if( !ModbusTool.GetModbusCmd( io , ref p , chIndex , 1 , ref fnCode , ref addr ) )
					{
						Document.TLog( io.module.ID , p.cmdName + " not supported" );
					}
					r = ModFun.modReadCoils( io , ref p , fnCode , addr , 1 , 1 , resbyte );
					
					if( r == 0 ) AlarmMode = ( short ) ( resbyte[0] + 1 );
				}
				
				break;
				
				default:
				r = 13;
				break;
			}
			
			return r;
		}
		
		/// <summary>
		/// Reports which analog channels drive DO output chIndex for low (LoCh) and high (HiCh)
		/// alarms, as masks and per-channel bit arrays.
		/// </summary>
		public static short GetAIAlarmDOCh_HiLo( CIO io , ref CmdDebug p , short chIndex , ref short HiCh , ref short LoCh , byte[] HiBitArr , byte[] LoBitArr )
		{
			short cnt = 0;
			short responseTime = 0;
			short r = 0;
			
			p = new CmdDebug( "" );
			p.cmdType = -1;
			p.cmdName = Var.CHStr( chIndex ) + "ALARM_DO_CHANNELS";

			switch( io.useProtocol )
			{
				case -1:
				case 0:
				string cmd = string.Empty;
				string res = string.Empty;
				
				if( io.module.moduleType == -1 )
				{
					cmd = string.Format( "@{0:X2}ROO{1:X1}" , io.netAddress , chIndex );
				}
				
				if( ( io.slotLocate >= 0 || io.isOffline ) && !io.module.remote8K )
				{
					float paramValue = 0.0f;
					// aydata is indexed [DO channel, AI channel], so chIndex and every doCh
					// returned below must be below io.module.doCh.
					byte[,] aydata = new byte[io.module.doCh , io.module.aiCh];
					short paramEnable = 0;
					short doCh = 0;
					
					LoCh = 0;
					for( short  i = 0 ; i < io.module.aiCh ; i ++ )
					{
						// Each AI channel's low-alarm setting (selector 0) is read. Enabled
						// channels mark their DO target, and bit i of LoCh is set when that target
						// is chIndex. If channels 0 and 2 target chIndex, LoCh = 1 + 4 = 5.
						GetMultiAI_ChAlarmSetting_HiLo( io , ref p , 0 , i , ref paramValue , ref paramEnable , ref doCh );
						if( paramEnable != 0 ) aydata[doCh , i] = 1;
						LoCh += ( short ) ( aydata[chIndex , i] << i );
						LoBitArr[i] = aydata[doCh , i];
					}

					aydata = new byte[io.module.doCh , io.module.aiCh];
					HiCh = 0;
					for( short i = 0 ; i < io.module.aiCh ; i ++ )
					{
						// The same pass for high alarms uses selector 1. The result goes into res
						// as "!AAHHLL" so the shared parser below reads both masks back: address
						// 1, HiCh 2, LoCh 5 gives "!010205".
						GetMultiAI_ChAlarmSetting_HiLo( io , ref p , 1 , i , ref paramValue , ref paramEnable , ref doCh );
						if( paramEnable != 0 ) aydata[doCh , i] = 1;
						HiCh += ( short ) ( aydata[chIndex , i] << i );
						HiBitArr[i] = aydata[doCh , i];

						res = string.Format( "!{0:X2}{1:X2}{2:X2}" , io.netAddress , HiCh , LoCh );
					}
					
					r = 0;
				}
				
				if( !io.isOffline )
				{
					// The command text is stored in p only when the module is online and really
					// queried.
					p.cmd = cmd;
					r = IOAPI.doDCONCmd( io , p , ref cnt , p.cmd , ref res , ref responseTime );
				}
				
				if( r == 0 )
				{
					p.responseTime = responseTime;
					p.rec = res;
					
					if( res[0] == '!' )
					{
						HiCh = System.Convert.ToInt16( res.Substring( 3 , 2 ) , 16 );
						Protocol.toBinary( ( uint ) HiCh , io.module.aiCh , HiBitArr );
						LoCh = System.Convert.ToInt16( res.Substring( 5 , 2 ) , 16 );
						Protocol.toBinary( ( uint ) LoCh , io.module.aiCh , LoBitArr );
						
						r = 0;
						
						if( io.slotLocate >= 0 && !io.module.remote8K )
						{
							int index = -1;
							string cmdName = string.Empty;
							cmdName = "CH" + chIndex.ToString() + "_LOW_ALARM";
							string remoteCmd = OffLineIO.GetCmd( io.slotLocate , cmdName , ref index );
							
							if( remoteCmd.Length == 9 )
							{
							} 
							else
							{
							}
							
							cmdName = "CH" + chIndex.ToString() + "_HIGH_ALARM";
							remoteCmd = OffLineIO.GetCmd( io.slotLocate , cmdName , ref index );
							if( remoteCmd.Length == 9 )
							{
							} 
							else
							{
							}
							
							r = 0;
						}
						
					}
					else r = 12;
				}
				break;
				
				case 1:
				case 3:
				ushort fnCode = 3;
				ushort addr = ( ushort ) 0;
				
				string cmdStr = string.Empty;
				if( !ModbusTool.GetModbusCmd( io , ref p , chIndex , 1 , ref fnCode , ref addr ) )
				{
					Document.TLog( io.module.ID , p.cmdName + " not supported" );
					
					// Fallback register read at 0x02E0+chIndex with quantity 1; chIndex 2 on
					// address 1 gives "01 03 02 E2 00 01". Byte 3 becomes the high mask and byte 4
					// the low mask.
					p.cmd = string.Format( "{0:X2} {1:X2} 02 {2:X2} 00 01" , io.netAddress , fnCode , 0xe0 + chIndex );
					byte[] cmdByte = Protocol.ModbusStrToByte( p.cmd );
					byte[] resbyte = new byte[1024];
					r = IOAPI.doModbusCmd( io , p , ( short ) cmdByte.Length , cmdByte , ref cnt , resbyte , ref responseTime );
					if( r == 0 )
					{
						HiCh = ( short ) resbyte[3];
						Protocol.toBinary( ( uint ) HiCh , io.module.aiCh , HiBitArr );
						LoCh = ( short ) resbyte[4];
						Protocol.toBinary( ( uint ) LoCh , io.module.aiCh , LoBitArr );
						
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr( resbyte , cnt );

						r = 0;
					}
					else
					{
						p.responseTime = responseTime;
						p.rec = Protocol.ModbusByteToStr( resbyte , cnt );
					}
				}
				else
				{
					ushort nResp = 0;
					// The register's high byte is the high-alarm mask and its low byte is the
					// low-alarm mask.
					r = ModFun.modReadInt( io , ref p , fnCode , addr , ref nResp);
					
					if( r == 0 )
					{
						HiCh = ( short ) ( nResp >> 8 );
						Protocol.toBinary( ( uint ) HiCh , io.module.aiCh , HiBitArr );
						LoCh = ( short ) ( nResp & 0xFF );
						Protocol.toBinary( ( uint ) LoCh , io.module.aiCh , LoBitArr );
						
						r = 0;
					}
				}
				break;
				
				default:
				r = 13;
				break;
			}
			
			return r;
		}
		
		/// <summary>
		/// Clears a latched alarm. hilo 0 selects low and other values select high; chIndex -1
		/// clears the module-wide latch. Var.HiLoStr is indexed by hilo only when chIndex is not
		/// -1.
		/// </summary>
		public static short ClearAI_AlarmLatch( CIO io , ref CmdDebug p , short hilo , short chIndex )
		{
			short cnt = 0;
			short responseTime = 0;
			short r = 0;
			
			p.cmdType = 20;
			if( chIndex == -1 ) p.cmdName = "ALARM_LATCH";
			else                p.cmdName = Var.CHStr( chIndex ) + Var.HiLoStr[hilo] + "ALARM_LATCH";

			switch( io.useProtocol )
			{
				case -1:
				case 0:
				// ASCII modules whose moduleType is not -1 send nothing, and 0 is returned.
				if( io.module.moduleType == -1 )
				{
					string cmd = string.Empty;
					string res = string.Empty;
					if( io.module.ID == "PIR130" || io.module.ID == "PIR230E" ) chIndex = 0; // 退一萬步來說，若傳進來的值是-1，對local I/O而言，它是有意義的，因為它是ALARM_LATCH，但對PIR模組來說，它是CH0_ALARM_LATCH
					if( io.module.moduleType == -1 )
					{
						// Three command forms: "CA" clears all latches, while "CLC" and "CHC"
						// clear the low or high latch of one hex-numbered channel.
						if( chIndex == -1 ) cmd = string.Format( "@{0:X2}CA" , io.netAddress );
						else
						{
							if( hilo == 0 ) cmd = string.Format( "@{0:X2}CLC{1:X1}" , io.netAddress , chIndex );
							else            cmd = string.Format( "@{0:X2}CHC{1:X1}" , io.netAddress , chIndex );
						}
					}
					else
					{
					}
				
					p.cmd = cmd;
					
					if( io.isOffline )
					{
						// Offline modules are not sent the command, and success is reported.
						res = "!01";
						r = 0;
					}
					else
					{
						r = IOAPI.doDCONCmd( io , p , ref cnt , cmd , ref res , ref responseTime );
						if( r == 0 )
						{
							p.responseTime = responseTime;
							p.rec = res;
							
							// A reply not starting with '!' returns 12; transport errors are
							// returned unchanged.
							if( !( res[0] == '!' ) )
							{
								r = 12;
							}
						}
					}
				}
				break;
				
				case 1:
				case 3:

				ushort fnCode  = 5; //fc
				ushort addr = 0x000; //latch

				string cmdStr = string.Empty;
				if( !ModbusTool.GetModbusCmd( io , ref p , chIndex , 1 , ref fnCode , ref addr ) )
				{
					Document.TLog( io.module.ID , p.cmdName + " not supported" );
					// The fallback coil is chosen per module from a low or high base plus chIndex;
					// with this ID, hilo 1 and chIndex 3 give 0x183. Unlisted modules use 0x107
					// whatever the channel or hilo.
					if( io.module.ID == "7026" )
					{
						if( hilo == 0 ) addr = ( ushort ) ( 0x1A0 + chIndex );
						else            addr = ( ushort ) ( 0x180 + chIndex );
					}
					else if( io.module.ID == "Z2026" || io.module.ID == "ZT-2026" )
					{
						if( hilo == 0 ) addr = ( ushort ) ( 0x2E0 + chIndex );
						else            addr = ( ushort ) ( 0x2C0 + chIndex );
					}
					else if( io.module.ID == "tAD4P2C2" || io.module.ID == "7002" || io.module.ID == "7005" || io.module.ID.IndexOf("DL303") >= 0 || io.module.ID.IndexOf("DL302") >= 0 || io.module.ID.IndexOf("DL301") >= 0 || io.module.ID == "XV308" || io.module.ID == "XV310" )
					{
						if( hilo == 0 ) addr = ( ushort ) ( 0x120 + chIndex );
						else            addr = ( ushort ) ( 0x130 + chIndex );
					}
					else if( io.module.ID == "CL212" )
					{
						if( hilo == 0 ) addr = ( ushort ) ( 0x122 + chIndex );
						else            addr = ( ushort ) ( 0x130 + chIndex );
					}
					else
					{
						addr = 0x107;
					}
				}
				// The write always sets the coil to true. fnCode is not passed on, so only the
				// address found above affects the write.
				r = ModFun.modWriteSingleCoil( io , ref p , addr , true );
				break;
				
				default:
				r = 13;
				break;
			}
			
			return r;
		}
	}
}
