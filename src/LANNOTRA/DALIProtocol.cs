/*
 * Builds DALI commands as an address byte and a command byte and sends them to a DALI master
 * module, either as DCON ASCII strings through IOAPI.doDCONCmd or as Modbus register and coil
 * accesses through ModFun, depending on io.useProtocol. Most DALI_ methods fix a command code and
 * call DALI_SendRec. That method sends through SendDaliCmd, then polls GetDaliRespAndStatus until
 * the module reports a finished status or io.useTimeout runs out. Setter methods first load the
 * value into DTR with DALI_ToDTR and send their store command only when that step returned 0. The
 * module-level methods below the DALI region (searching, address allocation, address map, address
 * change) each make one direct transaction. Every method takes the caller's CmdDebug by ref and
 * fills in the command text, reply and response time it produced.
 */
using System;

namespace LANNOTRA
{
	/// <summary>
	/// Summary description for DALIProtocol.
	/// </summary>
	public static class DALIProtocol
	{
		#region DALI API
		/// <summary>
		/// DALI_PowerControl
		/// 
		/// DALI輔助電源控制:
		/// 控制ICPDAS DALI設備模塊對DALI網絡的供電,
		/// 該操作的內容直接通過串口傳遞到模塊,所以不會對模塊的狀態產生影
		/// 響。上電該狀態會繼续保留。
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="controlType">
		/// 0:Disable_Auxpower
		/// 1:Enable_Auxpower
		/// 2:Enable_Auxpower_Initialize
		/// 3:Enable_Auxpower_AllocateAddr
		/// 4:Slow_End_internalbus
		/// 5:Slow_End_internalbus_Initialize
		/// 6:Slow_End_internalbus_AllocateAddr
		/// 7:BusPowerON_Initialize
		/// 8:BusPowerON_AllocateAddr		 
		/// </param>
		/// <returns></returns>
		public static short DALI_PowerControl(CIO io, ref CmdDebug p, short address, short controlType)
		{
			// The control type goes out unchanged as the command byte for the given address, with
			// no DTR step. The response value, status, timing and description that DALI_SendRec
			// reports are discarded, so only its packed result code reaches the caller.
			short DC = controlType;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			// Out-of-range types fall back to 0 instead of being rejected: a controlType of 9 or
			// -1 sends command byte 0.
			if(DC > 8 || DC < 0)	DC = 0;
		
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);
		}

		/// <summary>
		/// DALI_GoToSecene
		/// 
		/// Goto指定場景
		/// 把DALI設備的調光輸出值設置成指定場景的燈光輸出值。 If there is no * value in that scene, the fade process will not be performed.
		/// 若没有* 值，調光不會執行
		/// DALI_SendRec(io:CIO; add:short; cmd:short; resp:pointer; respStatus:pointer; wT:pointer; respStatusDesc:pointer):short; stdcall;
		/// 24~39
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="seceneIndex">0~15</param>
		/// <returns>
		/// ret. DALI Execution Result
		/// </returns>
		public static short DALI_GoToSecene(CIO io, ref CmdDebug p, short address, short seceneIndex)
		{
			// Scene n maps to command byte 0x10 + n. For example, scene 3 gives 0x13 and scene 15
			// gives 0x1F.
			short DC = (short)(0x10 + seceneIndex);
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;

			// An index outside 0..15 (for example 16 or -1) is replaced by 0x10, the code for
			// scene 0, so the call still sends a command rather than failing.
			if(seceneIndex > 15 || seceneIndex < 0)	DC = 0x10;
		
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	
		

			return(ret);	
		}

		/// <summary>
		/// DALI_Reset
		/// 
		/// Reset DALI設備
		/// 初始化DALI設備, 及清最大調光值，最小調光值等參數
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="seceneIndex">0~15</param>
		/// <returns></returns>
		public static short DALI_Reset(CIO io, ref CmdDebug p, short address, short seceneIndex)
		{
			// The command byte sent to the address is the fixed code 0x20, whatever seceneIndex
			// holds.
			short DC = 0x20;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			if(seceneIndex > 16 || seceneIndex < 0)	DC = 0x20;
		
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);
			
			// Delay100 runs even when the send failed, so every reset call blocks for that wait
			// before returning its result.
			Delay100();

			return(ret);
			
		}
		
		/// <summary>
		/// Delay 100ms
		/// </summary>
		public static void Delay100()
		{
			// Blocks the calling thread by spinning on a HiResTimer. It keeps no state between
			// calls, so each call waits for the full span from its own start.
			HiResTimer timer = new HiResTimer();
			long BT;
			BT = timer.Value;
			
			// The loop never sleeps or yields, so a CPU thread stays busy for the whole wait. The
			// exit test compares raw HiResTimer.Value differences, so the length of the wait
			// depends on that timer's unit.
			while((timer.Value - BT) < 100)
			{
				;
			}
			
			long TT = timer.Value - BT;
		}



        /// <summary>
        /// DALI_SetLampLevel
        /// 
        /// 設置DALI設備調光亮度
        /// 把DALI設備的調光輸出值設置成指定值，
        /// 調光等級0完件輸出、1~100%調光、 255最大输出
        /// DALI_SendRec(io:CIO; add:short; cmd:short; resp:pointer; respStatus:pointer; wT:pointer; respStatusDesc:pointer):short; stdcall;
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="address"></param>
        /// <param name="level"></param>
        /// <returns>
        ///  ret. DALI Execution Result
        /// </returns>
        public static short DALI_SetLampLevel(CIO io, ref CmdDebug p, short address, short level)
		{
			// Makes two bus transactions. First, DALI_ToDTR loads DTR with the level, which
			// includes that method's pause. Second, the level itself is sent as the command byte
			// to the address. The second send is skipped when the DTR step returns nonzero, and
			// that packed code is returned unchanged.
			short DC = level;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			ret = DALI_ToDTR(io, ref p, level);		    	
			
			p.cmdType = CmdDebug.CMD_WRITE;
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);	
		}



		/// <summary>
		/// DALI_GetLampLevel
		/// 
		///讀DALI設備調光亮度
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="level"></param>
		/// <returns></returns>
		public static short DALI_GetLampLevel(CIO io, ref CmdDebug p, short address, ref short level)
		{
			// Follows the read pattern shared by the other Get methods in this region: a fixed
			// query code, one DALI_SendRec round, and the out value written only when the packed
			// result is 0. On any failure the caller's level keeps whatever it held before the
			// call. For example, a finished reply carrying 254 with result 0 sets level to 254.
			short DC = (short)0xA0;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	
		
			if(ret == 0)		level = daliResp;

			return(ret);
		}



		/// <summary>
		/// DALI_GetMaxLevel
		/// 
		/// 讀DALI設備的最大調光值
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="level"></param>
		/// <returns></returns>
		public static short DALI_GetMaxLevel(CIO io, ref CmdDebug p, short address, ref short level)
		{
			// Same read pattern as DALI_GetLampLevel with query code 0xA1. The level is untouched
			// unless the result is 0.
			short DC = (short)0xA1;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	
		
			if(ret == 0)		level = daliResp;

			return(ret);
		}
		
		/// <summary>
		/// DALI_GetMinLevel
		/// 
		/// 讀DALI設備的最小調光值
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="level"></param>
		/// <returns></returns>
		public static short DALI_GetMinLevel(CIO io, ref CmdDebug p, short address, ref short level)
		{
			// Same read pattern with query code 0xA2. The level changes only on a 0 result.
			short DC = (short)0xA2;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	
		
			if(ret == 0)		level = daliResp;

			return(ret);
		}
		
		/// <summary>
		/// DALI_GetPowerONLevel
		/// 
		/// 讀 DALI設備開機亮度
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="level"></param>
		/// <returns></returns>
		public static short DALI_GetPowerONLevel(CIO io, ref CmdDebug p, short address, ref short level)
		{
			// Same read pattern with query code 0xA3. Here 0xA3 is in the command slot, while
			// DALI_ToDTR puts 0xA3 in the address slot.
			short DC = (short)0xA3;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
	
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	
		
			if(ret == 0)		level = daliResp;

			return(ret);
			
		}
		
		/// <summary>
		/// DALI_GetSystemFailureLevel
		/// 
		/// 讀 DALI設備短路亮度
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="level"></param>
		/// <returns></returns>
		public static short DALI_GetSystemFailureLevel(CIO io, ref CmdDebug p, short address, ref short level)
		{
			// Same read pattern with query code 0xA4. The level changes only on a 0 result.
			short DC = (short)0xA4;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	
		
			if(ret == 0)		level = daliResp;

			return(ret);
		}

		/// <summary>
		/// DALI_SetMaxLevel
		/// 
		///設置最大調光值
		///DALI_SendRec(io:CIO; add:short; cmd:short; resp:pointer; respStatus:pointer; wT:pointer):short; stdcall;
		///（DTR=maxLevel,2Ah）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="maxLevel"></param>
		/// <returns></returns>
		public static short DALI_SetMaxLevel(CIO io, ref CmdDebug p, short address, short maxLevel)
		{
			// Follows the store pattern: DTR is loaded with maxLevel first, then command byte 42
			// is sent to the address. If loading DTR fails, the store command is never sent.
			short DC = (short)42;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			ret = DALI_ToDTR(io, ref p, maxLevel);		    	
			
			p.cmdType = CmdDebug.CMD_WRITE;
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);
		}

		
		/// <summary>
		/// DALI_SetMinLevel
		/// 
		///設置最小調光值
		///DALI_SendRec(io:CIO; add:short; cmd:short; resp:pointer; respStatus:pointer; wT:pointer):short; stdcall;
		///（DTR=minLevel,2Bh）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="minLevel"></param>
		/// <returns></returns>
		public static short DALI_SetMinLevel(CIO io, ref CmdDebug p, short address, short minLevel)
		{
			// Follows the same store pattern with command byte 43. DTR receives minLevel and is
			// followed by its pause.
			short DC = (short)43;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			ret = DALI_ToDTR(io, ref p, minLevel);		    	
			
			p.cmdType = CmdDebug.CMD_WRITE;
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);
			
		}

		/// <summary>
		/// DALI_SetSystemFailureLevel
		/// 
		///設置短路亮度
		///DALI_SendRec(io:CIO; add:short; cmd:short)
		///（DTR=level,2Ch）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="level"></param>
		/// <returns></returns>
		public static short DALI_SetSystemFailureLevel(CIO io, ref CmdDebug p, short address, short level)
		{
			// Follows the same store pattern with command byte 44, carrying the level through DTR.
			short DC = (short)44;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			ret = DALI_ToDTR(io, ref p, level);		    	
			
			p.cmdType = CmdDebug.CMD_WRITE;
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);
			
		}
		/// <summary>
		/// DALI_SetPowerONLevel
		/// 
		///設置開機亮度
		///DALI_SendRec(io:CIO; add:short; cmd:short)
		///（DTR=level,2Dh）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="level"></param>
		/// <returns></returns>	
		public static short DALI_SetPowerONLevel(CIO io, ref CmdDebug p, short address, short level)
		{
			// Follows the same store pattern with command byte 45, carrying the level through DTR.
			short DC = (short)45;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			ret = DALI_ToDTR(io, ref p, level);		    	
			
			p.cmdType = CmdDebug.CMD_WRITE;
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	
			
			return(ret);
			
		}

		/// <summary>
		/// DALI_SetFadeTime
		/// 
		///設置燈光調節時間
		///DALI_SendRec(io:CIO; add:short; cmd:short)
		///（DTR=FadeTime,2Eh）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="time"></param>
		/// <returns></returns>
		public static short DALI_SetFadeTime(CIO io, ref CmdDebug p, short address, short time)
		{
			// Follows the same store pattern with command byte 46. Unlike the level setters, it
			// trims the value before it reaches DTR.
			short DC = (short)46;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			// Only the low four bits reach DTR: a time of 0x12 loads 2, 15 loads 15, and 16 loads
			// 0.
			ret = DALI_ToDTR(io, ref p, (short)(time & 0x0f));		    	
			
			p.cmdType = CmdDebug.CMD_WRITE;
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);			
		}

		/// <summary>
		/// DALI_SetFadeRate
		/// 
		/// 設置燈光調節渐變速度
		///DALI_SendRec(io:CIO; add:short; cmd:short)
		///（DTR=FadeRate,2Fh）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="rate"></param>
		/// <returns></returns>
		public static short DALI_SetFadeRate(CIO io, ref CmdDebug p, short address, short rate)
		{
			// Follows the same store pattern with command byte 47, with the rate trimmed to four
			// bits first.
			short DC = (short)47;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			// The mask keeps rate within 0..15: a rate of 20 (0x14) loads 4 into DTR.
			ret = DALI_ToDTR(io, ref p, (short)(rate & 0x0f));		    	
			
			p.cmdType = CmdDebug.CMD_WRITE;
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);

			return(ret);
		}


		/// <summary>
		/// DALI_GetFadeParameter
		/// 
		///獲取output fade time和fade rate
		///Read output Fade Parameters  
		///（-> DTR =FadeTime>>4||FadeRate, A5h）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="time"></param>
		/// <param name="rate"></param>
		/// <returns></returns>
		public static short DALI_GetFadeParameter(CIO io, ref CmdDebug p, short address, ref short time, ref short rate)
		{
			// Reads both fade settings in one query: a single response byte carries the two
			// values, one per nibble.
			short DC = (short)0xA5;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			if(ret == 0) 
			{
				// The upper nibble becomes time and the lower nibble becomes rate. A response of
				// 0x73 gives time 7 and rate 3. Neither out parameter changes when the result is
				// nonzero.
				time = (short)((daliResp & 0xf0) >> 4);
				rate = (short)(daliResp & 0x0f);
			}
			return(ret);			
		}

		/// <summary>
		/// DALI_StoreSeceneLevel
		/// 
		/// 設置場景的調光值
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="seceneIndex">0~15</param>
		/// <param name="level"></param>
		/// <returns></returns>
		public static short DALI_StoreSeceneLevel(CIO io, ref CmdDebug p, short address, short seceneIndex, short level)
		{
			// Loads DTR with the level, then sends 0x40 + seceneIndex, so scene 2 gives 0x42. No
			// range check is applied here, so callers must keep the index within 0..15 to stay in
			// 0x40..0x4F.
			short DC = (short)(0x40 + seceneIndex);
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			ret = DALI_ToDTR(io, ref p, level);		    	
		
			p.cmdType = CmdDebug.CMD_WRITE;
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);	
			
		}


		/// <summary>
		/// DALI_GetSceneLevel
		/// 
		///讀DALI設備場景調光值
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="sceneIndex">0~15</param>
		/// <param name="level"></param>
		public static short DALI_GetSceneLevel(CIO io, ref CmdDebug p, short address, short sceneIndex, ref short level)
		{
			// Query code 0xB0 + sceneIndex: scene 5 gives 0xB5. The index is not range-checked,
			// and the level is written only on a 0 result.
			short DC = (short)(0xB0 + sceneIndex);
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);		
			
			if(ret == 0)
			{
				level = daliResp;
			}
			
			return(ret);
		}


		/// <summary>
		/// DALI_ClearSecene
		/// 
		///清除指定場景
		///該指定場景在DALI設備中沒有用
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="seceneIndex"></param>
		public static short DALI_ClearSecene(CIO io, ref CmdDebug p, short address, short seceneIndex)
		{
			// Sends 0x50 + seceneIndex directly, with no DTR step and no range check: scene 4
			// gives 0x54.
			short DC = (short)(0x50 + seceneIndex);
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);				
			
			return(ret);
		}

		/// <summary>
		/// DALI_GetGearStatus
		/// 
		///讀設備的狀態，
		///獲取設備是否邏輯錯誤、是否掉電、是否調光結束、是否短路現象等
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		public static short DALI_GetGearStatus(CIO io, ref CmdDebug p, short address, 
			ref bool gearStatus,// Status information
			ref bool lampStatus,// Lamp Failed? O'fail, 1'bad
			ref bool isPowerON,// Lamp ON? O'no, 1'yes
			ref bool limitError,// 1 total compare error
			ref bool fadingEnd,// Fade running?  O'ok, 1'running
			ref bool isResetState,// 1:reset state
			ref bool isMissingShortAddress,// 1,That the device no address
			ref bool isPowerFailure// 1,10ms off
			)
		{
			// Reads one status byte with query code 0x90 and spreads its eight bits over the eight
			// out flags. None of the flags change unless the packed result is 0.
			short DC = (short)0x90;
			short DA = address;
			short ret = -1;
			// This table converts an expanded bit entry into a bool by indexing: entry 0 gives
			// false and entry 1 gives true. Protocol.toBinary must therefore produce only 0 or 1
			// in each entry.
			bool[] bitstr = {false, true};
			short daliResp = 0;
			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			byte[] statusBits = new byte[8];
		
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			if(ret == 0)
			{
				// The response is expanded into eight entries. Each flag takes the entry at its
				// own position, so which DALI status bit a flag receives follows the bit order
				// that Protocol.toBinary writes.
				Protocol.toBinary((uint)daliResp, 8, statusBits);
			
				gearStatus = bitstr[statusBits[0]];
				lampStatus = bitstr[statusBits[1]];
				isPowerON = bitstr[statusBits[2]];
				limitError = bitstr[statusBits[3]];
				fadingEnd = bitstr[statusBits[4]];
				isResetState = bitstr[statusBits[5]];
				isMissingShortAddress = bitstr[statusBits[6]];
				isPowerFailure = bitstr[statusBits[7]];
			}
			return(ret);
		}

		/// <summary>
		/// DALI_GetDTRValue
		/// 
		/// 讀DTR值
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="dtr"></param>
		/// <returns></returns>
		public static short DALI_GetDTRValue(CIO io, ref CmdDebug p, short address, ref short dtr)
		{
			// Query code 0x98 returns the device's DTR content. Calling this after DALI_ToDTR lets
			// a caller compare the value that was loaded. dtr is written only on a 0 result.
			short DC = (short)0x98;
			short DA = address;
			short ret = -1;

			short daliResp = 0;
			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			p.cmdType = CmdDebug.CMD_READ;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	
		
			if(ret == 0)		dtr = daliResp;

			return(ret);
			
		}

		/// <summary>
		/// DALI_AddToGroup
		/// 
		/// DALI 加設備到組
		///ret := DALI_SendRec(io, ret, addInAddr, 96+addedGroupIndex, @respStatus, @CheckSum, @wT);
		///（0~15）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="addInAddr"></param>
		/// <param name="addedGroupIndex">0~15</param>
		/// <returns></returns>
		public static short DALI_AddToGroup(CIO io, ref CmdDebug p, short addInAddr, short addedGroupIndex)
		{
			// Group n maps to command byte 96 + n (0x60..0x6F for groups 0..15): group 4 gives
			// 100. There is no range check, so the index must stay within 0..15.
			short DC = (short)(96 + addedGroupIndex);
			short DA = addInAddr;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
						
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);
			
		}

		/// <summary>
		/// DALI_RemoveFromGroup
		/// 
		/// DALI 刪除組上設備
		///ret := DALI_SendRec(io, ret, removeOutAddr, 112+removeOutGroupIndex, @respStatus, @CheckSum, @wT);
		///（0~15）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="removeOutAddr"></param>
		/// <param name="removeOutGroupIndex">0~15</param>
		/// <returns></returns>
		public static short DALI_RemoveFromGroup(CIO io, ref CmdDebug p, short removeOutAddr, short removeOutGroupIndex)
		{
			// Group n maps to command byte 112 + n (0x70..0x7F): group 4 gives 116. Keep the index
			// within 0..15.
			short DC = (short)(112 + removeOutGroupIndex);
			short DA = removeOutAddr;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
						
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);
		}

		
		/// <summary>
		/// DALI_ShowAddressInGroups
		/// 
		/// DALI 查詢設備在那些組內群組內容
		///DALI_SendRec(io:CIO; add:short; cmd:short; resp:pointer; respStatus:pointer; wT:pointer):short; stdcall;
		///（DC=192，G0-G7）
		///（DC=193，G8-G15）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="querryAddress"></param>
		/// <param name="groupsArr">group bit array value</param>
		/// <returns></returns>
		public static short DALI_ShowAddressInGroups(CIO io, ref CmdDebug p, 
			short querryAddress, //address need to be showed
			byte[] groupsArr // Group bitArray
			)
		{
			// Needs two queries on the same address. Code 192 returns the byte for groups 0..7 and
			// code 193 returns the byte for groups 8..15. The two bytes are then merged into one
			// 16-bit membership value.
			short DC = (short)192;
			short DA = querryAddress;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			short dtrValueLow = 0;
			
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);
			
			dtrValueLow = daliResp;
			
			DC = (short)193;
			p.cmdType = CmdDebug.CMD_WRITE;
			// The high-byte query is sent only when the low-byte query returned 0.
			if(ret == 0)	ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);
			
			short dtrValueHigh = daliResp;
			
			byte[] bitRetArr = new byte[16];
			// The two bytes combine as high * 256 + low: high 0x01 and low 0x80 give 0x0180. The
			// result is expanded into 16 entries, and groupsArr must hold at least 16 elements.
			// The copy runs whatever ret holds, so callers should check the return value before
			// trusting groupsArr.
			Protocol.toBinary((uint)(dtrValueHigh * 256 + dtrValueLow), 16, bitRetArr);
			
			for(int i = 0; i < 16; i++) groupsArr[i] = bitRetArr[i];
			
			return(ret);

		}
	

		/// <summary>
		/// DALI_DirectLampOutput
		/// 
		/// DALI光輸出
		///Direct Lamp Output:
		///把DALI設備的調光輸出值設置成指定值（0～254）.0為熄滅
		///1~254	 数值对应的亮度
		///比開關状態更重要的設定
		///ret := DALI_SendRec(io, ret, DA, powerLevel, @respStausts, @CheckSun, @wT);
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="address"></param>
		/// <param name="powerLevel">0~255</param>
		/// <returns></returns>
		public static short DALI_DirectLampOutput(CIO io, ref CmdDebug p, short address, short powerLevel)
		{
			// The power level goes out unchanged as the command byte, with no DTR step and no
			// clamping, through DALI_LampSendRec. A value outside 0..255 reaches SendDaliCmd as it
			// is.
			short DC = powerLevel;
			short DA = address;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
		
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_LampSendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			return(ret);
			
		}

		/// <summary>
		/// SendRec 操作daliCmd指令前先設置daliAddr
		///
		///阻塞查詢模式:DALI_SendRec
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="daliAddr"></param>
		/// <param name="daliCmd"></param>
		/// <param name="daliResp"></param>
		/// <param name="respStatus"></param>
		/// <param name="wT"></param>
		/// <param name="respStatusDesc"></param>
		/// <returns></returns>
		public static short DALI_SendRec(CIO io, ref CmdDebug p, 
			short daliAddr, //DALI設備地址
			short daliCmd, //要發送的DALI命令
			ref short daliResp, //返回的DALI數值，需要读取的數值
			ref short respStatus, //返回的狀態
			ref long wT, //該命令發送到接收的時間,
			ref string respStatusDesc // 該命令的狀態描述
			)
		{
		
			// Performs one blocking command round: a single send in slot 0, then repeated status
			// polls of slot 0 until the module marks the command finished or the timeout expires.
			// The description table covers status codes 0..7.
			string[] daliCmdRespStatusDesc = new string[8];
			// A local CmdDebug collects what the inner send and poll calls produce. Its cmdName,
			// cmd and rec are then copied into p, so the caller sees the raw command and the
			// latest reply.
			CmdDebug cmdDebug = new CmdDebug("DALISendRec");
			
			daliCmdRespStatusDesc[0]="no command";
			daliCmdRespStatusDesc[1]="command to be executed";
			daliCmdRespStatusDesc[2]="executing command";
			daliCmdRespStatusDesc[3]="command finished and answer not available";
			daliCmdRespStatusDesc[4]="command finished and no answer received";
			daliCmdRespStatusDesc[5]="command finished and answer got data";
			daliCmdRespStatusDesc[6]="command finished and invalid data in answer";
			daliCmdRespStatusDesc[7]="command finished and answer too early";
			
			HiResTimer timer = new HiResTimer();
			long BT;
			// The start time is taken before sending, so both the io.useTimeout budget and the
			// reported wT include the send transaction.
			BT = timer.Value;
			
			short ret = -1;
			
			
			p.cmdType = CmdDebug.CMD_WRITE; 
			
			// Command index 0 is used every time, and the poll below reads the same slot 0, so
			// only one command at a time is tracked this way.
			short sendStatus = SendDaliCmd(io, ref cmdDebug, daliAddr, daliCmd, 0);
			
			p.cmdName = cmdDebug.cmdName; 
			p.cmd = cmdDebug.cmd;
			// When sending fails, no polling happens and ret keeps -1. ORing -1 with any shifted
			// send status leaves all bits set. A send status of 0x0C therefore returns (0x0C00 |
			// 0xFFFF), which is -1 as a short.
			if(sendStatus == 0)	//判断命令是否成功发送
			{
				// Polls back to back with no pause until status reaches 3 or the elapsed timer
				// value reaches io.useTimeout. A failed poll does not end the loop; the next
				// iteration simply asks again.
				while((timer.Value - BT) < io.useTimeout)
				{
					p.cmdType = CmdDebug.CMD_READ; 
					ret = GetDaliRespAndStatus(io, ref cmdDebug, 0, ref daliResp, ref respStatus);
					if(ret == 0)
					{
						p.rec = cmdDebug.rec; 
						// Statuses 3..7 are the "command finished" entries of the table, so only
						// then are wT and the description recorded and the loop left. Statuses
						// 0..2 mean the command is still pending or running.
						if(respStatus >= 3)	//表示命令操作完成
						{
							wT = timer.Value - BT;
							respStatusDesc = daliCmdRespStatusDesc[respStatus];
							break;
						}
					}
				}
				// If the last poll succeeded but the command never reached a finished status in
				// time, the result becomes 15. If the last poll itself failed, that poll's code
				// (for example 0x0C) is kept.
				if(ret == 0 && respStatus < 3)	ret = 15;	// not finished within io.useTimeout: no reply
			}
			// Packs the send status into the high byte and the poll result into the low byte.
			// Because polling runs only after a send status of 0, a sent command returns the poll
			// code directly: 0 on success, or 15 when time ran out.
			return((short)((sendStatus << 8) | ret)); 
		}
		
		/// <summary>
		/// SendRec 操作daliCmd指令前先設置daliAddr
		///
		///阻塞查詢模式:DALI_SendRec
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="daliAddr"></param>
		/// <param name="daliCmd"></param>
		/// <param name="daliResp"></param>
		/// <param name="respStatus"></param>
		/// <param name="wT"></param>
		/// <param name="respStatusDesc"></param>
		/// <returns></returns>
		public static short DALI_LampSendRec(CIO io, ref CmdDebug p, 
			short daliAddr, 
			short daliCmd,
			ref short daliResp, 
			ref short respStatus, 
			ref long wT, 
			ref string respStatusDesc
			)
		{
		
			// Runs the same steps as DALI_SendRec: it sends in slot 0, polls slot 0 until status
			// reaches 3 or io.useTimeout expires, turns an unfinished wait into 15, and packs the
			// result the same way. Changes to the polling or timeout rules must be made in both
			// methods.
			string[] daliCmdRespStatusDesc = new string[8];
			CmdDebug cmdDebug = new CmdDebug("DALISendRec");
			
			daliCmdRespStatusDesc[0]="no command";
			daliCmdRespStatusDesc[1]="command to be executed";
			daliCmdRespStatusDesc[2]="executing command";
			daliCmdRespStatusDesc[3]="command finished and answer not available";
			daliCmdRespStatusDesc[4]="command finished and no answer received";
			daliCmdRespStatusDesc[5]="command finished and answer got data";
			daliCmdRespStatusDesc[6]="command finished and invalid data in answer";
			daliCmdRespStatusDesc[7]="command finished and answer too early";
			
			HiResTimer timer = new HiResTimer();
			long BT;
			BT = timer.Value;
			
			short ret = -1;
	
			p.cmdType = CmdDebug.CMD_WRITE; 
			
			short sendStatus = SendDaliCmd(io, ref cmdDebug, daliAddr, daliCmd, 0);
			
			p.cmdName = cmdDebug.cmdName; 
			p.cmd = cmdDebug.cmd;
			
			if(sendStatus == 0)	//判断命令是否成功发送
			{
				while((timer.Value - BT) < io.useTimeout)
				{
					p.cmdType = CmdDebug.CMD_READ; 
					ret = GetDaliRespAndStatus(io, ref cmdDebug, 0, ref daliResp, ref respStatus);
					if(ret == 0)
					{
						p.rec = cmdDebug.rec; 
						if(respStatus >= 3)	//表示命令操作完成
						{
							wT = timer.Value - BT;
							respStatusDesc = daliCmdRespStatusDesc[respStatus];
							break;
						}
					}
				}
				if(ret == 0 && respStatus < 3)	ret = 15;	// not finished within io.useTimeout: no reply
			}
			return((short)((sendStatus << 8) | ret)); 
		}

		/// <summary>
		/// DALI_ToDTR
		/// 
		/// 設置DTR值
		///DALI_SendRec(io:CIO; add:short; cmd:short; resp:pointer; respStatus:pointer; wT:pointer):short; stdcall;
		///（DA=163,A3h）
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="dtrVal"></param>
		/// <returns></returns>
		public static short DALI_ToDTR(CIO io, ref CmdDebug p, short dtrVal)
		{
			// Puts the value in the command byte slot and the fixed 0xA3 in the address slot, so
			// DTR loading reuses the ordinary address/command transport. For example, loading 200
			// sends address byte 0xA3 with command byte 200.
			short DC = dtrVal;
			short DA = (short)0xA3;
			short ret = -1;
			short daliResp = 0;

			long wT = 0;
			short respStatus = -1;
			string respStatusDesc = string.Empty;
			
			p.cmdType = CmdDebug.CMD_WRITE;
			ret = DALI_SendRec(io, ref p, DA, DC, ref daliResp, ref respStatus, ref wT, ref respStatusDesc);	

			// The pause runs after every DTR load, whether or not it succeeded. Each setter built
			// on this method therefore takes at least one Delay100 span before its store command
			// goes out.
			Delay100();

			return(ret);
		}
		#endregion DALI API
		
		#region Dli daly command count
		/// <summary>
		/// SendDaliCmd
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="daliAddr"></param>
		/// <param name="daliCmd"></param>
		/// <param name="cmdIndex">0~7 daly commmand count</param>
		/// <returns></returns>
		public static short SendDaliCmd(CIO io,
			ref CmdDebug p,
			short daliAddr, //DALI地址
			short daliCmd, //DALI命令
			short cmdIndex // 0~7 daly命令计数
		)
		{
			// Carries one address/command pair to the module in the chosen slot, without waiting
			// for the DALI result; GetDaliRespAndStatus reads that later. It returns 0 on success,
			// 0x0C for a failed or non-'!' DCON exchange, 0x0D for an unhandled protocol, and
			// otherwise the ModFun code.
			short ret = 0;
			short recLen = 0;
			short time = 0;

			p.cmdType = CmdDebug.CMD_WRITE;
			
			switch (io.useProtocol) 
			{
				// DCON and Extender DCON
				case CommuIO.SP_PROTOCOL_DCON:
				case CommuIO.SP_PROTOCOL_EXT_DCON:

					string cmd = string.Empty;
					string rec = string.Empty;
					// The command string is built only for GENERAL_MODULE types; for any other
					// module type the empty string is what gets sent.
					if(io.module.moduleType == ModHardware.GENERAL_MODULE)
					{
						// The slot index is written without padding and the address and command as
						// two hex digits each. Net 1, slot 0, address 5 and command 0xA0 produce
						// "@01DC005A0".
						cmd = string.Format("@{0:X2}DC{1}{2:X2}{3:X2}", 
							io.netAddress, 
							cmdIndex, 
							daliAddr, 
							daliCmd);
					}
					p.cmd = cmd;
					
					ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);
					    
					
					// A reply counts as accepted only when the transport returned 0 and the text
					// starts with '!'. Otherwise 0x0C replaces whatever doDCONCmd returned, so the
					// caller cannot tell transport errors from refusals.
					if(ret == 0 && rec[0] == '!') 
					{
						p.responseTime = time; 
						p.rec = rec;
					} 
					else
					{
						ret = 0x0C;
					}
				break;
				
				//Modbus Protocol
				case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
				case CommuIO.SP_PROTOCOL_MODBUS_RTU:

					ushort DALIRegAddr = 0x20;
					ushort[] DALIVal = new ushort[1];

					// Each slot has its own register, 0x20 + cmdIndex (0x20..0x27 for slots 0..7).
					// The value puts the address in the high byte and the command in the low byte:
					// address 5 with command 0xA0 writes 0x05A0.
					DALIRegAddr = (ushort)(0x20 + cmdIndex);
					ret = ModFun.modWriteInt(io, ref p, DALIRegAddr, (short)((daliAddr << 8) + daliCmd));
					if(ret == 0)
					{
						ret = 0;
					}

					break;
			
				default: ret = 0x0D; break;
			}
			return(ret);			
		}
		#endregion Dli daly command count	

		/// <summary>
		/// GetDaliExecuteStatus
		/// 
		/// 讀DALI命令執行狀態
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="status"></param>
		/// <param name="bitArry">bit value of status</param>
		/// <returns></returns>
		public static short GetDaliExecuteStatus(CIO io, ref CmdDebug p, ref short status, byte[] bitArry)
		{
			// Reads the module's execution status byte and also expands it into bitArry, which
			// must hold at least eight entries. Neither output changes on failure.
			short ret = 0;
			short recLen = 0;
			short time = 0;

			p.cmdType = CmdDebug.CMD_READ;
			switch (io.useProtocol)
			{
				// DCON and Extender DCON
				case CommuIO.SP_PROTOCOL_DCON:
				case CommuIO.SP_PROTOCOL_EXT_DCON:

					string cmd = string.Empty;
					string rec = string.Empty;
					if(io.module.moduleType == ModHardware.GENERAL_MODULE)
					{
						cmd = string.Format("@{0:X2}DE", io.netAddress);
					}

					p.cmd = cmd;

					ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);

					if(ret == 0 && rec[0] == '!')
					{
						// The status is the two hex characters at index 3 and 4 of a reply
						// starting with '!'. A reply shaped "!xx25" gives 0x25, which is 37.
						status = Convert.ToInt16(rec.Substring(3, 2), 16);
						Protocol.toBinary((uint)status, 8, bitArry);
						p.responseTime = time; 
						p.rec = rec;
					}
					else
					{
						ret = 0x0C;
					}
					break;

				//Modbus Protocol
				case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
				case CommuIO.SP_PROTOCOL_MODBUS_RTU:

					// The defaults are function 0x03 at register 0x0100. ModTable.GetModbus may
					// replace both through ref. When it returns false, the miss is only logged and
					// the read still goes ahead with the defaults.
					ushort type = 0x03;
					ushort Addr = 0x0100;

					string str = string.Empty;
					if(!ModTable.GetModbus(io, p, ref type, ref Addr, ref str))
						Document.TLog(io.module.ID, p.cmdName + " not supported");

					ushort regVal = 0;

					ret = ModFun.modReadInt(io, ref p, type, Addr, ref regVal);

					if(ret == 0)
					{
						status = (short)regVal;
						// The whole register value becomes status, but only eight bits are
						// expanded into bitArry.
						Protocol.toBinary((uint)status, 8, bitArry);
						ret = 0;
					}
					break;

				default: ret = 0x0D; break;
			}
			return(ret);
		}

		/// <summary>
		/// GetDaliRespAndStatus
		/// 
		/// 獲取執行結果
		///resp: 返回需要讀取的数值參數
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="cmdIndex"></param>
		/// <param name="resp"></param>
		/// <param name="status"></param>
		public static short GetDaliRespAndStatus(CIO io, ref CmdDebug p, 
			short cmdIndex, //Daly命令的索引
			ref short resp, //返回值
			ref short status //返回值對應的狀態
		)
		{
			// Reads the value and the progress status of one command slot. DALI_SendRec calls this
			// repeatedly while waiting. resp and status change only when the read succeeds.
			short ret = 0;
			short recLen = 0;
			short time = 0;
			
			byte[] bitbuf = new byte[8];

			p.cmdType = CmdDebug.CMD_READ;
			switch (io.useProtocol)
			{
				// DCON and Extender DCON
				case CommuIO.SP_PROTOCOL_DCON:
				case CommuIO.SP_PROTOCOL_EXT_DCON:

					string cmd = string.Empty;
					if(io.module.moduleType == ModHardware.GENERAL_MODULE)
					{
						// The slot index follows "DS" as a single unpadded digit: net 1, slot 0
						// gives "@01DS0".
						cmd = string.Format("@{0:X2}DS{1}", io.netAddress, cmdIndex);
					}
					
					p.cmd = cmd;
					
                    string rec = string.Empty;
					ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);

                    if (ret == 0 && rec[0] == '!')
                    {
                        // Each slot takes four hex characters starting at index 3: two for the
                        // value, then two for the status. For slot 0, a reply "!xxFE05" gives resp
                        // 254 and status 5. Slot 1 would read the characters at 7-8 and 9-10, so
                        // the reply must be long enough for the requested slot.
                        resp = Convert.ToInt16(rec.Substring(3+cmdIndex*4, 2), 16);
                        status = Convert.ToInt16(rec.Substring(5+cmdIndex*4, 2), 16);
                        p.responseTime = time; 
						p.rec = rec;
                    }
                    else
                    {
                        ret = 0x0C; 
					}
					break;
				
				//Modbus Protocol
				case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
				case CommuIO.SP_PROTOCOL_MODBUS_RTU:
				
					ushort type, Addr;
					string str = string.Empty;
					
					type = 0x03;
					// The register defaults to the slot number itself, before any remapping by
					// ModTable.GetModbus. A lookup miss is only logged, and these defaults are
					// then read.
					Addr = (ushort)cmdIndex;
					if(!ModTable.GetModbus(io, p, ref type, ref Addr, ref str))
						Document.TLog(io.module.ID, p.cmdName + " not supported");
					
					ushort regVal = 0;
				
					ret = ModFun.modReadInt(io, ref p, type, Addr, ref regVal);	
					if(ret == 0)
					{
						// The high byte holds the response value and the low byte the status: a
						// register value of 0xFE05 gives resp 254 and status 5. On failure, ret is
						// the ModFun code rather than 0x0C.
						resp = (short)((regVal >> 8) & 0xFF);
						status = (short)(regVal & 0xFF);
					}
					break;	
				default: ret = 0x0D; break;
			}	
			return(ret);
		}

		/// <summary>
		/// GetDaliSearchingStatus
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="status"></param>
		/// <returns></returns>
		public static short GetDaliSearchingStatus(CIO io, ref CmdDebug p, ref short status)
		{
			// Reports whether a device search started by StartDaliSearching is still in progress.
			// DCON sends "@nnDF" and reads one hex digit. Modbus reads one coil, defaulting to
			// function 0x01 at 0x0102, which is the coil that StartDaliSearching sets.
			short ret = 0;
			short recLen = 0;
			short time = 0;

            p.cmdType = CmdDebug.CMD_READ;
            switch (io.useProtocol)
            {
                // DCON and Extender DCON
                case CommuIO.SP_PROTOCOL_DCON:
                case CommuIO.SP_PROTOCOL_EXT_DCON:

                        string cmd = string.Empty;
                        string rec = string.Empty;
                        if (io.module.moduleType == ModHardware.GENERAL_MODULE)
                        {
                            cmd = string.Format("@{0:X2}DF", io.netAddress);
                        }
                        
                        p.cmd = cmd;

                        ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);

                        if (ret == 0 && rec[0] == '!')
                        {
                            // Only one character, at index 3, is parsed, so status stays within
                            // 0..15 on this path.
                            status = Convert.ToInt16(rec.Substring(3, 1), 16);
                            p.responseTime = time; 
						    p.rec = rec;
                        }
                        else
                        {
                            ret = 0x0C;
                        }
                    break;

                //Modbus Protocol
                case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
                case CommuIO.SP_PROTOCOL_MODBUS_RTU:

                    ushort type = 0x01;
                    ushort Addr = 0x0102;

					string str = string.Empty;
					if(!ModTable.GetModbus(io, p, ref type, ref Addr, ref str))
						Document.TLog(io.module.ID, p.cmdName + " not supported");
					
                    byte[] buf = new byte[1];

                    ret = ModFun.modReadCoils(io, ref p, type, Addr, 0x0001, 1, buf);	

                    if(ret == 0)	
                    {
                        // The first byte of the coil buffer is copied whole into status.
                        status = buf[0];
                        ret = 0;
                    }
                    break;	

                default: ret = 0x0D; break;
            }	
           
			return(ret);
		}

		public static short StartDaliSearching(CIO io, ref CmdDebug p)
		{
			short ret = 0;
			short recLen = 0;
			short time = 0;

			p.cmdType = CmdDebug.CMD_READ;
			switch (io.useProtocol)
			{
				// DCON and Extender DCON
				case CommuIO.SP_PROTOCOL_DCON:
				case CommuIO.SP_PROTOCOL_EXT_DCON:

                    string cmd = string.Empty;
                    string rec = string.Empty;
					if(io.module.moduleType == ModHardware.GENERAL_MODULE)
					{
						cmd = string.Format("@{0:X2}DF1", io.netAddress);
					}
						
					p.cmd = cmd;

					ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);
					

					if(ret == 0 && rec[0] == '!') 
					{
						p.responseTime = time; 
						p.rec = rec;
					} 
					else
					{
						ret = 0x0C;
					}
					break;
				
				//Modbus Protocol
				case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
				case CommuIO.SP_PROTOCOL_MODBUS_RTU:

					ushort Addr;

					Addr = 0x0102;
					ret = ModFun.modWriteSingleCoil(io, ref p, Addr, true);
					if(ret == 0)
					{
						ret = 0;
					}
					break;
				default: ret = 0x0D; break;
			}
			return(ret);
		}

		/// <summary>
		/// GetAllocateAddrStatus
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="allocateNum"></param>
		/// <param name="status"></param>
		/// <returns></returns>
		public static short GetAllocateAddrStatus(CIO io, ref CmdDebug p, ref short allocateNum, ref short status)
		{
			// Reads progress of address allocation as two numbers. DCON sends "@nnDN" and takes
			// the count from the hex at index 3-4 and the status from index 5-6. Modbus reads
			// register 0x141 by default, the register AllocateDaliAddr writes. The count comes
			// from the high byte and the status from the low byte, so 0x0302 gives count 3 and
			// status 2.
			short ret = 0;
			short recLen = 0;
			short time = 0;

 			p.cmdType = CmdDebug.CMD_READ;
            switch (io.useProtocol)
            {
                // DCON and Extender DCON
                case CommuIO.SP_PROTOCOL_DCON:
                case CommuIO.SP_PROTOCOL_EXT_DCON:

                        string cmd = string.Empty;
                        string rec = string.Empty;
                        if (io.module.moduleType == ModHardware.GENERAL_MODULE)
                        {
                            cmd = string.Format("@{0:X2}DN", io.netAddress);
                        }
                        
                        p.cmd = cmd; 
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);

                    if (ret == 0 && rec[0] == '!')
                    {
                        allocateNum = Convert.ToInt16(rec.Substring(3, 2), 16);
                        status =  Convert.ToInt16(rec.Substring(5, 2), 16);
                        p.responseTime = time; 
						p.rec = rec;
                    }
                    else
                    {
                        ret = 0x0C;
                    }
                    break;

                 //Modbus Protocol
                case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
                case CommuIO.SP_PROTOCOL_MODBUS_RTU:

                    ushort type = 0x03;
                    ushort Addr = 0x141;

					string str = string.Empty;
					if(!ModTable.GetModbus(io, p, ref type, ref Addr, ref str))
						Document.TLog(io.module.ID, p.cmdName + " not supported");
					
                    ushort regVal = 0;

                    ret = ModFun.modReadInt(io, ref p, type, Addr, ref regVal);

                    if(ret == 0)
                    {
                        allocateNum = (short)((regVal >> 8) & 0xFF);
                        status =  (short)(regVal & 0xFF);
                    }
                    break;	

                default: ret = 0x0D; break;
            }	
            
			return(ret);
		}

		/// <summary>
		/// AllocateDaliAddr
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="daliAddr"></param>
		/// <returns></returns>
		public static short AllocateDaliAddr(CIO io, ref CmdDebug p, byte daliAddr)
		{
			// Requests allocation starting from the given DALI address; GetAllocateAddrStatus then
			// reports how it went. The error codes here are written in decimal (12, 13) but carry
			// the same values as 0x0C and 0x0D in the other methods.
			short ret = 0;
			short recLen = 0;
			short time = 0;

			p.cmdType = CmdDebug.CMD_WRITE;
			switch (io.useProtocol)
			{
				// DCON and Extender DCON
				case CommuIO.SP_PROTOCOL_DCON:
				case CommuIO.SP_PROTOCOL_EXT_DCON:

					string cmd = string.Empty;
					string rec = string.Empty;
					if(io.module.moduleType == ModHardware.GENERAL_MODULE)
					{
						// The address is formatted as two hex digits followed by the fixed suffix
						// "01": net 1 with address 5 produces "@01DN0501".
						cmd = string.Format("@{0:X2}DN{1:X2}01", io.netAddress, daliAddr);
					}
					p.cmd = cmd;
					
					ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);
					

					if(ret == 0 && rec[0] == '!') 
					{
					p.responseTime = time; 
						p.rec = rec;
					} 
					else
					{
						ret = 12;
					}
					break;
				
				//Modbus Protocol
				case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
				case CommuIO.SP_PROTOCOL_MODBUS_RTU:

					ushort Addr;

					Addr = 0x0141;

					ushort[] AllocStateValue = new ushort[1];

					// Writes 0x0100 + daliAddr to register 0x0141 without a ModTable lookup:
					// address 5 writes 0x0105.
					ret = ModFun.modWriteInt(io, ref p, Addr, (short)(0x0100 + daliAddr));
					if(ret == 0)
					{
						ret = 0;
					}

					break;

				default: ret = 13; break;
			}
			return(ret);			
		}

		/// <summary>
		/// GetAllDaliMap
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="bitArray">bit value of using address</param>
		/// <returns></returns>
		public static short GetAllDaliMap(CIO io, ref CmdDebug p, byte[] bitArray)
		{
			// Fills a 64-entry bitArray showing which DALI addresses are in use. The first 32
			// entries come from the high 32-bit word and the next 32 from the low word, so
			// bitArray must hold at least 64 elements.
			short ret = 0;
			short recLen = 0;
			short time = 0;
			
			uint daliMapAA_high = 0;
			uint daliMapAA_low = 0;
			// The same 32-entry buffer serves both words. Each word is copied out immediately
			// after it is expanded, before the buffer is refilled.
			byte[] mapBits = new byte[32];

			p.cmdType = CmdDebug.CMD_READ; 
			switch (io.useProtocol)
			{
				// DCON and Extender DCON
				case CommuIO.SP_PROTOCOL_DCON:
				case CommuIO.SP_PROTOCOL_EXT_DCON:

					string cmd = string.Empty;
					string rec = string.Empty;
					if(io.module.moduleType == ModHardware.GENERAL_MODULE)
					{
						cmd = string.Format("@{0:X2}DP", io.netAddress);
					}
					
					p.cmd = cmd;
					
					ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);

					if(ret == 0 && rec[0] == '!')
					{
						// In the DCON reply, the hex at index 3-10 is the low word and the hex at
						// index 11-18 is the high word. The high word is expanded first so that it
						// lands in bitArray[0..31].
						daliMapAA_high = Convert.ToUInt32(rec.Substring(11, 8), 16);
                        Protocol.toBinary(daliMapAA_high, 32, mapBits);

                        for(int j = 0; j < 32; j++) bitArray[j] = mapBits[j];

                        daliMapAA_low = Convert.ToUInt32(rec.Substring(3, 8), 16);
                        Protocol.toBinary(daliMapAA_low, 32, mapBits);

                        for(int j = 0; j < 32; j++) bitArray[j+32] = mapBits[j];
						p.responseTime = time; 
						p.rec = rec;
					} 
					else
					{
						ret = 0x0C;
					}

					break;
				
				//Modbus Protocol
				case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
				case CommuIO.SP_PROTOCOL_MODBUS_RTU:

					ushort type;
					ushort Addr;

					type = 0x03;
					Addr = 0x0120;
					ushort[] Val = new ushort[4];

					string str = string.Empty;
					if(!ModTable.GetModbus(io, p, ref type, ref Addr, ref str))
						Document.TLog(io.module.ID, p.cmdName + " not supported");
					
					ret = ModFun.modReadRegisters(io, ref p, type, Addr, 4, Val);
					
					if(ret == 0)
					{
						// Four registers are read from 0x0120 by default. Val[0] and Val[1] form
						// the high word with Val[1] as its upper half: Val[0] = 0x0001 and Val[1]
						// = 0x8000 give 0x80000001. Val[2] and Val[3] form the low word in the
						// same way.
						daliMapAA_high = Val[0] + ((uint)Val[1] << 16);
						Protocol.toBinary(daliMapAA_high, 32, mapBits);
                        for(int j = 0; j < 32; j++) bitArray[j] = mapBits[j];

                        daliMapAA_low = Val[2] + ((uint)Val[3] << 16);
                        Protocol.toBinary(daliMapAA_low, 32, mapBits);

						for(int j = 0; j < 32; j++) bitArray[j+32] = mapBits[j];
						ret = 0;
					}
					break;
				default: ret = 13; break;
			}
			return(ret);
		}

		/// <summary>
		/// GetChangedDaliStatus
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="status"></param>
		/// <returns></returns>
		public static short GetChangedDaliStatus(CIO io, ref CmdDebug p, ref short status)
		{
			// Reads the outcome of an address change requested with ChangedDaliAddr. DCON sends
			// "@nnDR" and parses one hex digit at index 3. Modbus keeps only the low byte of
			// register 0x0140, the register ChangedDaliAddr writes.
			short ret = 0;
			short recLen = 0;
			short time = 0;

			p.cmdType = CmdDebug.CMD_READ;
			switch (io.useProtocol)
			{
				// DCON and Extender DCON
				case CommuIO.SP_PROTOCOL_DCON:
				case CommuIO.SP_PROTOCOL_EXT_DCON:
					string cmd = string.Empty;
					string rec = string.Empty;

					if(io.module.moduleType == ModHardware.GENERAL_MODULE)
					{
						cmd = string.Format("@{0:X2}DR", io.netAddress);
					}
						
					p.cmd = cmd;
					
					ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);

					if(ret == 0 && rec[0] == '!') 
					{
						status = Convert.ToInt16(rec.Substring(3, 1), 16);
						p.responseTime = time; 
						p.rec = rec;
					} 
					else
					{
						ret = 0x0C;
					}
					break;
				
				//Modbus Protocol
				case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
				case CommuIO.SP_PROTOCOL_MODBUS_RTU:

					ushort type;
					ushort Addr;

					type = 0x03;
					Addr = 0x0140;
					string str = string.Empty;
					if(!ModTable.GetModbus(io, p, ref type, ref Addr, ref str))
						Document.TLog(io.module.ID, p.cmdName + " not supported");
					
					ushort regVal = 0;
					
					ret = ModFun.modReadInt(io, ref p, type, Addr, ref regVal);	

					if(ret == 0)	
					{
						status = (short)(regVal & 0xFF);
					}
					break;	

				default: ret = 0x0D; break;
			}	
			return(ret);
		}

		/// <summary>
		/// ChangedDaliAddr
		/// </summary>
		/// <param name="io"></param>
		/// <param name="p"></param>
		/// <param name="oldAA"></param>
		/// <param name="newAA"></param>
		/// <returns></returns>
		public static short ChangedDaliAddr(CIO io, ref CmdDebug p, short oldAA, short newAA)
		{
			// Asks the module to move a device from oldAA to newAA; GetChangedDaliStatus then
			// reports the result. Note the byte order: the DCON string puts the old address first,
			// while the Modbus value puts the new address in the high byte.
			short ret = 0;
			short recLen = 0;
			short time = 0;
			
			p.cmdType = CmdDebug.CMD_WRITE;
			switch (io.useProtocol)
			{
				// DCON and Extender DCON
				case CommuIO.SP_PROTOCOL_DCON:
				case CommuIO.SP_PROTOCOL_EXT_DCON:

					string cmd = string.Empty;
					string rec = string.Empty;
					if(io.module.moduleType == ModHardware.GENERAL_MODULE)
					{
						// Both addresses are two hex digits: old 3 and new 7 on net 1 produce
						// "@01DR0307".
						cmd = string.Format("@{0:X2}DR{1:X2}{2:X2}", io.netAddress, oldAA, newAA);
					}
					p.cmd = cmd;
					ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref time);

					if(ret == 0 && rec[0] == '!') 
					{
						p.responseTime = time; 
						p.rec = rec;
					} 
					else
					{
						ret = 0x0C;
					}
					break;
				
				//Modbus Protocol
				case CommuIO.SP_PROTOCOL_MODBUS_ASCII:
				case CommuIO.SP_PROTOCOL_MODBUS_RTU:

					ushort Addr;

					Addr = 0x0140;

					// new << 8 plus old is written to register 0x0140 without a ModTable lookup:
					// old 3 and new 7 write 0x0703.
					ret = ModFun.modWriteInt(io, ref p, Addr, (short)((newAA << 8) + oldAA));
					if(ret == 0)
					{
						ret = 0;
					}

					break;

				default: ret = 0x0D; break;
			}	
			return(ret);
		}
	}
}
