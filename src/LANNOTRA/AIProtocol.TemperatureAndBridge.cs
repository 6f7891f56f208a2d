/*
 * Reads and writes analog-input module settings by turning each request into a DCON ASCII command
 * or a Modbus frame, depending on io.useProtocol. Each method returns an E_ProtocolError code as
 * Int16. On the DCON paths the sent text goes to p.cmd, and after a successful exchange the reply
 * text goes to p.rec and the round-trip time to p.responseTime. For slot modules or offline
 * devices, most DCON setters store their command in OffLineIO, and the matching getters rebuild a
 * reply from that store. Most Modbus paths ask ModbusTool.GetModbusCmd for the function and
 * register, and build a raw hex frame themselves when it returns false.
 */
using System;

namespace LANNOTRA
{
    public static partial class AIProtocol
    {
        /// <summary>
        /// 讀取 CJC 溫度 (<0.5度)
        /// </summary>
        /// <param name="io">IO對象</param>
        /// <param name="p">命令對象，輸出命令和入資料</param>
        /// <param name="CJCTemp">CJC溫度</param>
        /// <returns>錯誤碼 具體定義見Var.cs</returns>
        public static Int16 GetCJCTemp(CIO io, ref CmdDebug p, ref Single CJCTemp)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            // cmdType and cmdName are put on p before anything is sent, so they are set even when
            // the exchange fails.
            p.cmdType = -1;         //命令類型：None
            p.cmdName = "CJC_TEMPERATURE";
            // Any useProtocol below 1 takes the DCON text path. Every other value goes to Modbus
            // here, not only 1 and 3, unlike the setters that switch on exact values.
            if (io.useProtocol < 1)	//DCON/LANNOTRA
            {
                string strSend = string.Empty;
                string sRes = string.Empty;
                // moduleType -1 marks a standalone module addressed only by two hex digits, so
                // address 1 gives "$013". Otherwise the slot digit is inserted, so address 1, slot
                // 2 gives "$01S23".
                if (io.module.moduleType == -1)
                    strSend = string.Format("${0:X2}3", io.netAddress); //命令："$XX3"
                else
                    strSend = string.Format("${0:X2}S{1:X1}3", io.netAddress, io.slotLocate); //命令："$XXS13"
                p.cmd = strSend;    //輸出命令
                // An offline device reports a temperature of 0 and success without any exchange.
                // p.rec and p.responseTime keep their earlier values.
                if (io.isOffline)
                {
                    CJCTemp = 0;
                    ret = 0;
                }
                else
                {
                    // When ret is nonzero, the reply is not inspected and CJCTemp keeps the
                    // caller's value.
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, strSend, ref sRes, ref responseTime);
					if (ret == 0)    //發送成功
					{
						p.responseTime = responseTime;    //響應時間
						p.rec = sRes;   //輸入命令
						// A valid reply starts with '>' and is followed by seven characters of
						// temperature text, parsed with Var.provider. For example, ">+025.30"
						// gives 25.3. Any other first character gives Err_Res_Wrong.
						if (sRes[0] == '>') //">"
						{
							CJCTemp = Convert.ToSingle(sRes.Substring(1, 7), Var.provider); //温度值"DDDDDD"
							ret = 0;
						}
                                     	else ret = (Int16)E_ProtocolError.Err_Res_Wrong;
					}
                }
            }
            else	//Modbus
            {
                // These are the default register and function. GetModbusCmd may replace both
                // through ref. When it returns false, only a log line is written, and the read
                // still goes out with these defaults.
                UInt16 modbusAddr = (UInt16)E_ModbusIC7000.CJCTemperature_r;
                UInt16 modbusFunc = (UInt16)ModbusTool.ModbusFunctionCode.ReadInputRegister;
                if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref modbusFunc, ref modbusAddr)) //獲取modbus地址
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                }
                UInt16 tempVal = 0;
                // On failure, CJCTemp is left unchanged and the helper's error code is returned.
                ret = ModFun.modReadInt(io, ref p, modbusFunc, modbusAddr, ref tempVal); //讀取溫度值
                if (ret == 0)    //讀取成功
                {
                	// The unsigned register is reinterpreted as signed hundredths of a degree:
                	// 2530 gives 25.3, and 0xFF38 becomes -200, which gives -2.0.
                	CJCTemp = (Int16)tempVal / 100f;
                }
            }
            return ret;
        }

        /// <summary>
        /// 設置AI模塊溫度通道手動偏移量 (-10.5度~50.1度 modbus模式）、(-10.5度~12.7度 DCON模式）
        /// <br>p.error = E_ProtocolError.Err_Os_Code: 需要刷OS，一般出現在7000模組刷了Modbus OS又換回DCON模式 </br>
        /// </summary>
        /// <param name="io">IO對象</param>
        /// <param name="p">命令對象，輸出命令和入資料</param>
        /// <param name="chIndex">通道號 chIndex = -1：DCON模式的7019，可一次性設置8通道初始偏移量或7017,7033,7002,7005,1017類別模塊；Modbus模式則一次性設置7000模組的所有初始偏移量；Modbus通道號與DCON同</param>
        /// <param name="Offset">偏移量，內嵌DCON模式下有效範圍-10.5度~12.7度，Modbus模式下有效範圍-10.5度~50.1</param>
        /// <returns>錯誤碼 具體定義見Var.cs</returns>
        public static Int16 SetTemperatureOffset(CIO io, ref CmdDebug p, Int16 chIndex, Int16 Offset)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            p.cmdType = 11;         //命令類型：SET_RANGE
            p.cmdName = Var.CHStr(chIndex) + "TEMPERATURE_OFFSET";
            // Only -1 and 0 take the DCON path, and only 1 and 3 take the Modbus path. Any other
            // useProtocol value returns Err_NotSupport without sending.
            switch (io.useProtocol)
            {
                case -1:
                case 0:  //DCON/slot
                    string strSend = string.Empty;
                    string sRes = string.Empty;
                    // Offset is masked to its low byte and sent as two hex digits, so a negative
                    // offset goes out in two's complement: -5 becomes "FB" and 20 becomes "14".
                    // GetTemperatureOffset reads this byte back as signed and divides by 10, so
                    // "FB" reads as -0.5.
                    if (io.module.moduleType == -1)  //設置通道模塊
                        strSend = string.Format("@{0:X2}A2C{1:X1}T{2:X2}", io.netAddress, chIndex, Offset & 0xFF); //命令："@XXA2CNTTT"
                    else //設置I/O模塊
                        strSend = string.Format("@{0:X2}S{1:X1}C{2:X1}A2T{3:X2}", io.netAddress, io.slotLocate, chIndex, Offset & 0xFF); //命令："@XXSnCNA2TTT"
                    p.cmd = strSend;    //輸出命令
                    // Slot modules, and offline devices not flagged remote8K, first record the
                    // command in OffLineIO under a per-channel key. The keyword drops the leading
                    // character and the two address digits. The leading character is passed as its
                    // hex code, "40" for '@'. SetCmd's return becomes sRes, and a negative index
                    // becomes Err_OffLine.
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                      int index = -1;
                      string keyWord = strSend.Substring(3);
                      string keyName = string.Format("CH{0}_TEMPERATURE_OFFSET", chIndex);
                      sRes = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(strSend[0])), keyName, keyWord);
                      if (index < 0)
                        ret = (Int16)E_ProtocolError.Err_OffLine;
                      else
                        ret = (Int16)E_ProtocolError.Err_NoError;
                    }
                    // An online device always gets the real command, and its result replaces the
                    // ret and sRes from the cache step. Offline remote8K devices fail with
                    // Err_OffLine. Other offline devices keep the cached result.
                    if (!io.isOffline)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref sRes, ref responseTime);
                    }
                    else if (io.module.remote8K)
                        ret = (Int16)E_ProtocolError.Err_OffLine;
                    // Success needs '!' as the first character, whether the reply came from the
                    // device or from OffLineIO.SetCmd. For a cached result, responseTime is still
                    // 0.
                    if (ret == 0)    //發送成功
                    {
                        p.responseTime = responseTime;    //響應時間
                        p.rec = sRes;   //輸入命令
                        if (sRes[0] == '!') //"!"
                        {
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                        else
                            ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                    }
                    break;
                case 1:
                case 3: //Modbus
                    // Address 0 and WriteSingleRegister are defaults that GetModbusCmd may
                    // overwrite. chIndex is passed to it with a count of 1.
                    UInt16 modbusAddr = 0; 	//通用模式下對個通道都有效
                    UInt16 modbusFunc = (UInt16)ModbusTool.ModbusFunctionCode.WriteSingleRegister;
                    // When GetModbusCmd returns false, a raw frame is built. The register high
                    // byte is fixed at 01, and the low byte is 0xC0 plus the channel for module
                    // "tTH8", or 0x20 plus the channel otherwise. So channel 3 on any other module
                    // writes register 0x0123.
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref modbusFunc, ref modbusAddr)) //獲取modbus地址
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");

                        if (io.module.ID == "tTH8")
		                    modbusAddr = 0xC0;     // 1108 TEMPERATURE OFFSET CH1
		                else
		                    modbusAddr = 0x20;     // 71XX TEMPERATURE OFFSET CH1x

		                // The data word is the offset as a sign-extended byte. For -5, the low
		                // byte is (-5 + 256) & 0xFF = 0xFB, so the data is FF FB. For 12, the data
		                // is 00 0C.
		                if (Offset < 0)        // 轉換值為16位帶符號數; 如果是負數則轉換成補碼; 如為正數則保留原值
		                    p.cmd = string.Format("{0:X2} {1:X2} 01 {2:X2} FF {3:X2}", io.netAddress, modbusFunc, modbusAddr + chIndex, ((Offset + 255 + 1) & 0xFF));
		                else
		                    p.cmd = string.Format("{0:X2} {1:X2} 01 {2:X2} 00 {3:X2}", io.netAddress, modbusFunc, modbusAddr + chIndex, Offset);

                        // The hex text is turned into bytes for IOAPI.doModbusCmd, which fills
                        // arrRes and recLen. The reply is logged to p.rec on both success and
                        // failure, and on failure the helper's error code is returned unchanged.
                        byte[] arrSend = Protocol.ModbusStrToByte(p.cmd);
						byte[] arrRes = new byte[1024];
						
						ret = IOAPI.doModbusCmd(io, p, (Int16)arrSend.Length, arrSend, ref recLen, arrRes, ref responseTime);
						if (ret == 0)    //讀取成功
						{
							p.responseTime = responseTime;    //響應時間
							p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
							ret = (Int16)E_ProtocolError.Err_NoError;
						}
						else
						{
							p.responseTime = responseTime;    //響應時間
							p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
					    }
                    }
                    else
                    {
                        // Through ModFun, the offset is also written as a sign-extended byte: -5
                        // becomes 0xFF00 + 0xFB = 0xFFFB, which is -5 again as Int16. Positive
                        // values keep only their low byte, so 300 would be sent as 44.
                        if (Offset < 0)
                            ret = ModFun.modWriteInt(io, ref p, modbusAddr, (Int16)(0xFF00 + ( Offset&0xFF))); //寫入溫度偏移量
                        else
                            ret = ModFun.modWriteInt(io, ref p, modbusAddr, (Int16)(Offset & 0xFF)); //寫入溫度偏移量
                    }
                    break;
                default:
                    ret = (int)E_ProtocolError.Err_NotSupport;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 讀取AI模塊溫度通道手動偏移量 modbus模式 (-10.5度~50.1度)、DCON模式 (-10.5度~12.7度)
        /// <br>p.error = E_ProtocolError.Err_Os_Code: 需要刷OS，一般出現在7000模組刷了Modbus OS又換回DCON模式 </br>
        /// </summary>
        /// <param name="io">IO對象</param>
        /// <param name="p">命令對象，輸出命令和入資料</param>
        /// <param name="chIndex">通道號 chIndex = -1：DCON模式的7019，可一次性設置8通道初始偏移量或7017,7033,7002,7005,1017類別模塊；
        /// <br>chIndex = -3：Modbus模式的7000模組的通道號定義與DCON不同，用此通道可以一次性讀出7000模組的所有 </br>
        /// 7033,7002,7005,1017類別模塊都沒有初始偏移設置；Modbus通道號與DCON同
        /// </param>
        /// <param name="Offset">讀取到的偏移量, -10.5度~50.1度</param>
        /// <returns>錯誤碼 具體定義見Var.cs</returns>
        public static Int16 GetTemperatureOffset(CIO io, ref CmdDebug p, Int16 chIndex, ref Single Offset)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            p.cmdType = 10;         //命令類型：GET_RANGE
            p.cmdName = Var.CHStr(chIndex) + "TEMPERATURE_OFFSET";
            // Unlike the setter, this test sends every value below 1 down the DCON path and every
            // other value down Modbus, including values the setter rejects.
            if (io.useProtocol < 1)	//DCON/LANNOTRA
            {
                string strSend = string.Empty;
                string sRes = string.Empty;
                // Standalone modules get "@AAA3CN", for example "@01A3C2" for address 1, channel
                // 2. Slot modules get the channel after the slot, ahead of A3.
                if (io.module.moduleType == -1)      //獲取通道模塊
                    strSend = string.Format("@{0:X2}A3C{1:X1}", io.netAddress, chIndex); //命令："@XXA3CN"
                else                //獲取I/O模塊
                    strSend = string.Format("@{0:X2}S{1:X1}C{2:X1}A3", io.netAddress, io.slotLocate, chIndex); //命令："@XXSnCNA3"
                p.cmd = strSend;    //輸出命令
                // Slot modules, and offline devices not flagged remote8K, first try to answer from
                // OffLineIO, looked up by slot and per-channel key. An empty stored command or a
                // negative index gives Err_OffLine.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                  int index = -1;
                  string newCmd;
                  string keyName = string.Format("CH{0}_TEMPERATURE_OFFSET", chIndex);
                  newCmd = OffLineIO.GetCmd(io.slotLocate, keyName, ref index);
                  if (newCmd == string.Empty || index < 0)
                    ret = (Int16)E_ProtocolError.Err_OffLine;
                  else
                  {
                    string cmdStart;
                    string offsetHex;
                    // A reply is rebuilt from the stored text in the layout written further down:
                    // "40A2C", the channel, "T", the hex byte, then "21F". The two characters
                    // before the last one are the hex code of the reply's first character ("21" is
                    // '!'). With a one-digit channel, the byte starts at index 7, so
                    // "40A2C3TFB21F" becomes "!", the address, then "FB".
                    cmdStart = System.Convert.ToChar(System.Convert.ToByte(newCmd.Substring(newCmd.Length - 3, 2), 16)).ToString();
                    offsetHex = newCmd.Substring(7, 2);
                    sRes = string.Format("{0}{1:X2}{2}", cmdStart, io.netAddress, offsetHex);
                    ret = (Int16)E_ProtocolError.Err_NoError;
                  }
                }
                // For online devices, the real reply replaces the rebuilt one. Offline remote8K
                // devices fail with Err_OffLine.
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref sRes, ref responseTime);
                }
                else if (io.module.remote8K)
                    ret = (Int16)E_ProtocolError.Err_OffLine;
                if (ret == 0)    //發送成功
                {
                    p.responseTime = responseTime;    //響應時間
                    p.rec = sRes;   //輸入命令
                    // A '!' reply carries the offset as a signed hex byte in tenths at characters
                    // 3 and 4, after '!' and the two address digits. "!01FB" gives -5, which is
                    // -0.5, and "!0114" gives 2.0.
                    if (sRes[0] == '!') //"!"
                    {
                        Offset = Convert.ToSByte(sRes.Substring(3, 2), 16) / 10f;
                        // After a good reply, the cache entry is rewritten with the byte just
                        // read, so a later offline read returns it. Here GetCmd only supplies
                        // index; its returned text is replaced before UpdateCmd.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                            int index = -1;
                            string newCmd;
                            string keyName = string.Format("CH{0}_TEMPERATURE_OFFSET", chIndex);
                            newCmd = OffLineIO.GetCmd(io.slotLocate, keyName, ref index);
                            string keyWord = sRes.Substring(3);
                            // The rebuilt entry always has prefix "40" and suffix "21F", which is
                            // the layout the offline branch above parses. The channel is written
                            // in decimal.
                            newCmd = "40A2C" + chIndex.ToString() + "T" + keyWord + "21F";
                            OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, keyName, newCmd);
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                    }
                    else ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                }
            }
            else	//Modbus
            {
                // These are the default register and function. GetModbusCmd may replace them, with
                // chIndex passed in the channel position.
                UInt16 modbusAddr = (UInt16)E_Modbus7xxx.CJCTemperatureOffset_r;  //8通道的溫度偏移量相同
                UInt16 modbusFunc = (UInt16)ModbusTool.ModbusFunctionCode.ReadHoldingRegister;
                if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref modbusFunc, ref modbusAddr)) //獲取模塊地址
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // The fallback reads one register: 0x0100 + 192 + channel for "tTH8", or
                    // 0x0100 + 32 + channel otherwise. So channel 2 reads 0x01C2 or 0x0122.
                    if (io.module.ID == "tTH8")
						p.cmd = string.Format("{0:X2} {1:X2} 01 {2:X2} 00 01", io.netAddress, modbusFunc, 192 + chIndex);
					else
						p.cmd = string.Format("{0:X2} {1:X2} 01 {2:X2} 00 01", io.netAddress, modbusFunc, 32 + chIndex);
                    byte[] arrSend = Protocol.ModbusStrToByte(p.cmd);
					byte[] arrRes = new byte[1024];
					ret = IOAPI.doModbusCmd(io, p, (Int16)arrSend.Length, arrSend, ref recLen, arrRes, ref responseTime);
					if (ret == 0)    //讀取成功
					{
						// In a standard Modbus read reply (address, function, byte count, high
						// byte, low byte), index 4 is the low data byte. It is taken as signed
						// tenths, so 0xFB gives -0.5; the high byte is ignored.
						Offset = (SByte)(arrRes[4])/10f;
						p.responseTime = responseTime;    //響應時間
						p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
						ret = (Int16)E_ProtocolError.Err_NoError;
					}
					else
					{
						p.responseTime = responseTime;    //響應時間
						p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
				    }
                }
                else
                {
                    UInt16 tempVal = 0;
                    ret = ModFun.modReadInt(io, ref p, modbusFunc, modbusAddr, ref tempVal);
                    if (ret == 0)    //讀取成功
                    {
                        // Only the low byte of the register counts, read as signed tenths: 0x0014
                        // gives 2.0 and 0x00FB gives -0.5.
                        Offset = (SByte)(tempVal & 0xFF) / 10f;
                        ret = (Int16)E_ProtocolError.Err_NoError;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 設置AI模塊MFDO通道的輸出值 (DCON7011,7012,7013,7014,7015,7016模式沒有MFDO)
        /// <br>ErrCode = 13 : not supported, ex: 7011,7012,7013,7014,7015,7016 modbus阿搜</br>
        /// </summary>
        /// <param name="io"></param>
        /// <param name="p"></param>
        /// <param name="chIndex">通道號</param>
        /// <param name="DOut">輸出值</param>
        /// <returns>錯誤碼 具體定義見Var.cs</returns>
        public static Int16 SetAI_DOOutput(CIO io, ref CmdDebug p, Int16 chIndex, Int16 DOut)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            p.cmdType = 2;         //命令類型：HOST_OK
            p.cmdName = Var.CHStr(chIndex) + "MFDO";
            switch (io.useProtocol)
            {
                case -1:
                case 0:  //DCON/slot
                    // The DCON path runs only for standalone modules or modules in a slot. Any
                    // other DCON target breaks out with ret still 0 and nothing sent.
                    if (io.module.moduleType == -1 || io.slotLocate >= 0)  //設置通道模塊或I/O模塊
                    {
                        string strSend = string.Empty;
                        string sRes = string.Empty;
                        // DOut goes out as two hex digits, as in "@01DO01". In the slot form, the
                        // slot number is written in decimal, as in "@01S2DO00".
                        if (io.module.moduleType == -1)
                            strSend = string.Format("@{0:X2}DO{1:X2}", io.netAddress, DOut); //命令："@XXDO"
                        else
                            strSend = string.Format("@{0:X2}S{1}DO{2:X2}", io.netAddress, io.slotLocate, DOut); //命令："@XXSnDO"

                        p.cmd = strSend;    //輸出命令
                        // An offline device is treated as acknowledged with a stock "!01" reply,
                        // so the '!' check below passes. Nothing is cached for this command.
                        if (!io.isOffline)
                        {
                            ret = IOAPI.doDCONCmd(io, p, ref recLen, strSend, ref sRes, ref responseTime);
                        }
                        else
                        {
                            ret = (Int16)E_ProtocolError.Err_NoError;
                            sRes = "!01";
                        }
                        if (ret == 0)    //發送成功
                        {
                            p.responseTime = responseTime;    //響應時間
                            p.rec = sRes;   //輸入命令
                            if (sRes[0] == '!') //"!"
                            {
                                ret = (Int16)E_ProtocolError.Err_NoError;
                            }
                            else
                                ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                        }
                        else
                        {
                          // A reply starting with '?' while io.wdtTimeout is set raises a config
                          // event. The event says the module is holding its safe value and the
                          // watchdog status must be cleared before output. The error code is
                          // returned either way.
                          if (sRes != string.Empty && sRes[0] == '?')
                          {
                            if (io.wdtTimeout)
                              EventCenter.ConfigEvent((int)IOCType.ERROR_RECIEVED, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
                          }
                          return ret;
                        }
                    }
                    break;
                case 1:
                case 3: //Modbus
                    UInt16 modbusAddr = 0;  //輸出值通道地址
                    // These coil-write defaults may be replaced by GetModbusCmd, with chIndex
                    // passed in the channel position.
                    UInt16 modbusFunc = (UInt16)ModbusTool.ModbusFunctionCode.WriteSignleCoil;
                    if (!ModbusTool.GetModbusCmd(io, ref p, chIndex, 1, ref modbusFunc, ref modbusAddr)) //獲取模塊地址
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        // For the fallback coil address, the listed module IDs use the channel
                        // index directly; some match exactly and others by substring ("026",
                        // "DL30", "CL21"). All other modules add 32, so channel 1 becomes coil 33.
                        if (io.module.ID == "7005" || io.module.ID.IndexOf("026") >= 0 ||
                        	io.module.ID == "7002" || io.module.ID == "2002" ||
                        	io.module.ID.IndexOf("DL30") >= 0 || io.module.ID == "tAD4P2C2" ||
                        	io.module.ID == "XV308" || io.module.ID == "XV310" ||
                        	io.module.ID.IndexOf("CL21") >= 0)
                            modbusAddr = (UInt16)(chIndex);
                        else
                            modbusAddr = (UInt16)(32 + chIndex);

                        // The coil address is split into high and low bytes with /256 and %256, so
                        // coil 33 gives "00 21". It is followed by FF 00 to switch on or 00 00 to
                        // switch off. Any DOut above 0 counts as on.
                        if (DOut > 0)   // value 0xff00  is ON, 0x0000  is OFF
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} FF 00", io.netAddress, modbusFunc, modbusAddr / 256, modbusAddr % 256);
                        else
                            p.cmd = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} 00 00", io.netAddress, modbusFunc, modbusAddr / 256, modbusAddr % 256);

                        byte[] arrSend = Protocol.ModbusStrToByte(p.cmd);
						byte[] arrRes = new byte[1024];
						
						ret = IOAPI.doModbusCmd(io, p, (Int16)arrSend.Length, arrSend, ref recLen, arrRes, ref responseTime);
						if (ret == 0)    //讀取成功
						{
							p.responseTime = responseTime;    //響應時間
							p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
							// In this fallback path, a set io.wdtTimeout raises the watchdog event
							// after both a successful and a failed write. The ModFun path below
							// raises none.
							if (io.wdtTimeout)
                              EventCenter.ConfigEvent((int)IOCType.ERROR_RECIEVED, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
							ret = (Int16)E_ProtocolError.Err_NoError;
						}
						else
						{
							p.responseTime = responseTime;    //響應時間
							p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
							if (io.wdtTimeout)
                              EventCenter.ConfigEvent((int)IOCType.ERROR_RECIEVED, "Host WDT Timeout", "Module Enter Safe Value,Clear WDT Status Before Output");
					    }
                    }
                    else
                    {
                        // Any positive DOut switches the coil on; zero or a negative value
                        // switches it off.
                        if (DOut > 0)   // value 0xff00  is ON, 0x0000  is OFF
                            ret = ModFun.modWriteSingleCoil(io, ref p, modbusAddr, true); //寫入輸出值
                        else
                            ret = ModFun.modWriteSingleCoil(io, ref p, modbusAddr, false); //寫入輸出值
                        if (ret == 0)    //讀取成功
                        {
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                    }
                    break;
                default:
                    ret = (Int16)E_ProtocolError.Err_NotSupport;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 7016 set channel select
        /// <br>ErrCode = 13 : not supported, ex: 7011,7012,7013,7014 modbus model</br>
        /// </summary>
        /// <param name="io">io class</param>
        /// <param name="p">DCON command</param>
        /// <param name="SelCh">7016(I) single end，7016(II) single and differance : SelCh=0~7；7016D single end SelCh=0~7; differance SelCh=0~3.</param>
        /// <returns>錯誤碼 具體定義見Var.cs</returns>
        public static Int16 Set7016ChannelSelect(CIO io, ref CmdDebug p, Int16 SelCh)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            p.cmdType = 11;         //命令類型：SET_RANGE
            p.cmdName = "7016_CHANNEL_SELECT";
            switch (io.useProtocol)
            {
                case -1:
                case 0:  //DCON/slot
                    // The DCON path handles only standalone modules (moduleType -1). Slot modules
                    // fall through with ret 0 and nothing sent, and the inner else builds no
                    // command.
                    if (io.module.moduleType == -1)  //設置通道模塊
                    {
                        string strSend = string.Empty;
                        string sRes = string.Empty;
                        if (io.module.moduleType == -1)
                            strSend = string.Format("${0:X2}3{1:X1}", io.netAddress, SelCh); //命令："${0:X2}3{1:X1}，單端使用此命令
                        else
                        {
                        }
                        p.cmd = strSend;    //輸出命令
                        // The selection is cached under "CHANNEL_SELECTED" with prefix "24", the
                        // hex code of '$'. The keyword is "3" plus the selection digit, which is
                        // the command without '$' and the address. Get7016ChannelSelect reads this
                        // key back.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                          int index = -1;
                          string keyWord = strSend.Substring(3);
                          sRes = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(strSend[0])), "CHANNEL_SELECTED", keyWord);
                          if (index < 0)
                            ret = (Int16)E_ProtocolError.Err_OffLine;
                          else
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                        if (!io.isOffline)
                        {
                            ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref sRes, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            ret = (Int16)E_ProtocolError.Err_OffLine;
                        if (ret == 0)    //發送成功
                        {
                            p.responseTime = responseTime;    //響應時間
                            p.rec = sRes;   //輸入命令
                            if (sRes[0] == '!') //"!"
                            {
                                ret = (Int16)E_ProtocolError.Err_NoError;
                            }
                            else
                                ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                        }
                        else
                        {
                            // After a failed exchange, the thread pauses 300 ms before the error
                            // code is returned, so the caller is delayed.
                            System.Threading.Thread.Sleep(300);
                        }
                    }
                    break;
                case 1:
                case 3: //Modbus
                    // Here the defaults come from E_ModbusTool and E_Modbus7xxx, and SelCh is
                    // passed to GetModbusCmd in the channel position.
                    UInt16 modbusFunc = (UInt16)E_ModbusTool.WRITE;
                    UInt16 modbusAddr = (UInt16)E_Modbus7xxx.ModuleChannelSelected;   //channel
                    if (!ModbusTool.GetModbusCmd(io, ref p, SelCh, 1, ref modbusFunc, ref modbusAddr)) //獲取模塊地址
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        // The fallback frame writes SelCh as the low byte of register 0x01E9, so
                        // selection 5 gives "01 E9 00 05" after the address and function.
                        p.cmd = string.Format("{0:X2} {1:X2} 01 E9 00 {2:X2}", io.netAddress, modbusFunc, SelCh);

                        byte[] arrSend = Protocol.ModbusStrToByte(p.cmd);
                        byte[] arrRes = new byte[1024];

                        ret = IOAPI.doModbusCmd(io, p, (Int16)arrSend.Length, arrSend, ref recLen, arrRes, ref responseTime);
                        if (ret == 0)    //讀取成功
                        {
                            p.responseTime = responseTime;    //響應時間
                            p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                        else
                        {
                            p.responseTime = responseTime;    //響應時間
                            p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
                        }
                    }
                    else
                    {
                        ret = ModFun.modWriteInt(io, ref p, modbusAddr, SelCh); // set channel
                        if (ret == 0)    //讀取成功
                        {
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                    }
                    break;
                default:
                    ret = (Int16)E_ProtocolError.Err_NotSupport;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 7016 get channel select
        /// <br>ErrCode = 13 : not supported, ex: 7011,7012,7013,7014 modbus model</br>
        /// </summary>
        /// <param name="io">IO class</param>
        /// <param name="p">DCON command</param>
        /// <param name="SelCh">7016(I) single end，7016(II) single and differance : SelCh=0~7；7016D single end SelCh=0~7; differance SelCh=0~3</param>
        /// <returns>錯誤碼 具體定義見Var.cs</returns>
        public static Int16 Get7016ChannelSelect(CIO io, ref CmdDebug p, ref Int16 SelCh)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            p.cmdType = 10;         //命令類型：GET_RANGE
            p.cmdName = "7016_CHANNEL_SELECT";
            if (io.useProtocol < 1)	//DCON/slot
            {
                string strSend = string.Empty;
                string sRes = string.Empty;
                // Only standalone modules get a command. For other module types, strSend stays
                // empty.
                if (io.module.moduleType == -1)
                    strSend = string.Format("${0:X2}3", io.netAddress); //命令："${0:X2}3"，單端使用此命令
                else
                {
                }
                p.cmd = strSend;    //輸出命令
                // Slot modules, and offline devices not flagged remote8K, first try to answer from
                // the "CHANNEL_SELECTED" cache entry. An empty entry or a negative index gives
                // Err_OffLine.
                if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                {
                  int index = -1;
                  string newCmd;
                  newCmd = OffLineIO.GetCmd(io.slotLocate, "CHANNEL_SELECTED", ref index);
                  if (newCmd == string.Empty || index < 0)
                    ret = (Int16)E_ProtocolError.Err_OffLine;
                  else
                  {
                    string cmdStart, sel;
                    // Set7016ChannelSelect and Set7016DualChannel both store under this key, with
                    // keywords of different length ("3N" and "332"). So the selection digit is
                    // taken from index 3 when the stored command is 7 characters long, and from
                    // index 4 otherwise. The reply's first character comes from the two hex digits
                    // before the last character.
                    if (newCmd.Length == 7)
                    {
                      cmdStart = Convert.ToChar(Convert.ToByte(newCmd.Substring(newCmd.Length - 3, 2), 16)).ToString();
                      sel = newCmd.Substring(3, 1);
                      sRes = string.Format("{0}{1:X2}{2}", cmdStart, io.netAddress, sel);
                    }
                    else
                    {
                      cmdStart = Convert.ToChar(Convert.ToByte(newCmd.Substring(newCmd.Length - 3, 2), 16)).ToString();
                      sel = newCmd.Substring(4, 1);
                      sRes = string.Format("{0}{1:X2}{2}", cmdStart, io.netAddress, sel);
                    }
                    ret = (Int16)E_ProtocolError.Err_NoError;
                  }
                }
                if (!io.isOffline)
                {
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref sRes, ref responseTime);
                }
                else if (io.module.remote8K)
                    ret = (Int16)E_ProtocolError.Err_OffLine;
                if (ret == 0)    //發送成功
                {
                    p.responseTime = responseTime;    //響應時間
                    p.rec = sRes;   //輸入命令
                    if (sRes[0] == '!') //"!"
                    {
                        // The selection is one hex digit after '!' and the two address digits, so
                        // "!015" gives 5.
                        SelCh = Convert.ToInt16(sRes.Substring(3, 1), 16);
                        ret = (Int16)E_ProtocolError.Err_NoError;
                    }
                    else ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                }
            }
            else	//Modbus
            {
                UInt16 modbusFunc = (UInt16)E_ModbusTool.READ;
                UInt16 modbusAddr = (UInt16)E_Modbus7xxx.ModuleChannelSelected;   //channel
                if (!ModbusTool.GetModbusCmd(io, ref p, SelCh, 1, ref modbusFunc, ref modbusAddr)) //獲取模塊地址
                {
                    Document.TLog(io.module.ID, p.cmdName + " not supported");
                    // The fallback reads one register at 0x01E9. The selection is then taken from
                    // index 4 of the reply, the low data byte.
                    p.cmd = string.Format("{0:X2} {1:X2} 01 E9 00 01", io.netAddress, modbusFunc);

                    byte[] arrSend = Protocol.ModbusStrToByte(p.cmd);
					byte[] arrRes = new byte[1024];
					
					ret = IOAPI.doModbusCmd(io, p, (Int16)arrSend.Length, arrSend, ref recLen, arrRes, ref responseTime);
					if (ret == 0)    //讀取成功
					{
                        SelCh = arrRes[4];
						p.responseTime = responseTime;    //響應時間
						p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
						ret = (Int16)E_ProtocolError.Err_NoError;
					}
					else
					{
						p.responseTime = responseTime;    //響應時間
						p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
				    }
                }
                else
                {
                    UInt16 tempVal = 0;
                    ret = ModFun.modReadInt(io, ref p, modbusFunc, modbusAddr, ref tempVal);
                    if (ret == 0)    //讀取成功
                    {
                        // On the ModFun path, the whole register value becomes the selection, not
                        // only its low byte.
                        SelCh = (Int16)tempVal;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Set 7016 single end, read other channel at the same time
        /// <br>ErrCode = 13 : not supported, ex: 7011,7012,7013,7014 modbus model</br>
        /// </summary>
        /// <param name="io">IO class</param>
        /// <param name="p">DCON command</param>
        /// <returns>錯誤碼 具體定義見Var.cs</returns>
        public static Int16 Set7016DualChannel(CIO io, ref CmdDebug p)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            p.cmdType = 11;         //命令類型：SET_RANGE
            p.cmdName = "7016_DUAL_CHANNEL";
            switch (io.useProtocol)
            {
                case -1:
                case 0:  //DCON/slot
                    if (io.module.moduleType == -1)  //設置通道模塊
                    {
                        string strSend = string.Empty;
                        string sRes = string.Empty;
                        if (io.module.moduleType == -1)
                            strSend = string.Format("${0:X2}332", io.netAddress); //命令："${0:X2}332"，對單端而言5~0通道設為有效，對差分而言7,6,3,2,1,0通道都環更新，echo = !
                        else
                        {
                        }
                        p.cmd = strSend;    //輸出命令
                        // Caching uses the same "CHANNEL_SELECTED" key as Set7016ChannelSelect,
                        // here with keyword "332", and prefix "24" for '$'.
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                          int index = -1;
                          string keyWord = strSend.Substring(3);
                          sRes = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(strSend[0])), "CHANNEL_SELECTED", keyWord);
                          if (index < 0)
                            ret = (Int16)E_ProtocolError.Err_OffLine;
                          else
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                        if (!io.isOffline)
                        {
                            ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref sRes, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            ret = (Int16)E_ProtocolError.Err_OffLine;
                        if (ret == 0)    //發送成功
                        {
                            p.responseTime = responseTime;    //響應時間
                            p.rec = sRes;   //輸入命令
                            if (sRes[0] == '!') //"!"
                            {
                                ret = (Int16)E_ProtocolError.Err_NoError;
                            }
                            else
                                ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                        }
                    }
                    break;
                case 1:
                case 3: //Modbus
                    UInt16 modbusFunc = (UInt16)E_ModbusTool.WRITE;
                    UInt16 modbusAddr = (UInt16)E_Modbus7xxx.ModuleChannelSelected;   //channel
                    // -1 is passed in the channel position. Both the fallback frame and the ModFun
                    // write send the value 2.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref modbusFunc, ref modbusAddr)) //獲取模塊地址
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        p.cmd = string.Format("{0:X2} {1:X2} 1 E9 00 02", io.netAddress, modbusFunc);

                        byte[] arrSend = Protocol.ModbusStrToByte(p.cmd);
						byte[] arrRes = new byte[1024];
						
						ret = IOAPI.doModbusCmd(io, p, (Int16)arrSend.Length, arrSend, ref recLen, arrRes, ref responseTime);
						if (ret == 0)    //讀取成功
						{
							p.responseTime = responseTime;    //響應時間
							p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
							ret = (Int16)E_ProtocolError.Err_NoError;
						}
						else
						{
							p.responseTime = responseTime;    //響應時間
							p.rec = Protocol.ModbusByteToStr(arrRes, recLen);   //輸入命令
					    }
                    }
                    else
                    {
                        ret = ModFun.modWriteInt(io, ref p, modbusAddr, 2); // set all channel
                        if (ret == 0)    //讀取成功
                        {
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                    }
                    break;
                default:
                    ret = (Int16)E_ProtocolError.Err_NotSupport;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Get 4017, 4067 squib bridge
        /// </summary>
        /// <param name="io">IO class</param>
        /// <param name="p">DCON command</param>
        /// <param name="BridgeVal">return value squib bridge</param>
        /// <returns>Error Code</returns>
        public static Int16 GetAI_Bridge(CIO io, ref CmdDebug p, ref Int16 BridgeVal)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            // No cmdName is assigned in this method, so p keeps the name it already carried.
            p.cmdType = 10;         //命令類型：GET_RANGE
            // Only the DCON values -1 and 0 are handled. Modbus and every other protocol fall to
            // Err_NotSupport.
            switch (io.useProtocol)
            {
                case -1:
                case 0:  //DCON/slot
                    string strSend = string.Empty;
                    string sRes = string.Empty;
                    // A standalone module gets "~01HB" for address 1. Slot modules add "S" and the
                    // slot in decimal, as in "~01S2HB".
                    if (io.module.moduleType == -1)
                        strSend = string.Format("~{0:X2}HB", io.netAddress); //命令："~XXHB"
                    else
                        strSend = string.Format("~{0:X2}S{1}HB", io.netAddress, io.slotLocate); //命令："~XXSnHB"

                    p.cmd = strSend;    //輸出命令
                    // The cache entry "HALF_BRIGDE" is stored further down as "7EHB", two hex
                    // digits, then "21F". So Substring(4, 2) gives the value, and the "21" before
                    // the last character gives '!'. For example, "7EHB0321F" becomes "!", the
                    // address, then "03".
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                      int index = -1;
                      string newCmd;
                      newCmd = OffLineIO.GetCmd(io.slotLocate, "HALF_BRIGDE", ref index);
                      if (newCmd == string.Empty || index < 0)
                        ret = (Int16)E_ProtocolError.Err_OffLine;
                      else
                      {
                        string cmdStart, Bridge;
                        cmdStart = Convert.ToChar(Convert.ToByte(newCmd.Substring(newCmd.Length - 3, 2), 16)).ToString();
                        Bridge = newCmd.Substring(4, 2);
                        sRes = string.Format("{0}{1:X2}{2}", cmdStart, io.netAddress, Bridge);
                        ret = (Int16)E_ProtocolError.Err_NoError;
                      }
                    }
                    if (!io.isOffline)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref sRes, ref responseTime);
                    }
                    else if (io.module.remote8K)
                        ret = (Int16)E_ProtocolError.Err_OffLine;
                    if (ret == 0)    //發送成功
                    {
                        p.responseTime = responseTime;    //響應時間
                        p.rec = sRes;   //輸入命令
                        if (sRes[0] == '!') //"!"
                        {
                            // The bridge value is two hex digits after '!' and the address, so
                            // "!0103" gives 3. The cache entry is then rewritten with these
                            // digits, so a later offline read returns them.
                            BridgeVal = Convert.ToInt16(sRes.Substring(3, 2), 16);
                            if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                            {
                              int index = -1;
                              string newCmd;
                              newCmd = OffLineIO.GetCmd(io.slotLocate, "HALF_BRIGDE", ref index);
                              string keyWord = sRes.Substring(3);
                              newCmd = "7EHB" + keyWord + "21F";
                              OffLineIO.UpdateCmd(io, io.netAddress, io.slotLocate, ref index, "HALF_BRIGDE", newCmd);
                            }
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                        else ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                    }
                    break;
                default:
                    ret = (Int16)E_ProtocolError.Err_NotSupport;
                    break;
            }
            return ret;
        }
        
        /// <summary>
        /// Set 4017, 4067 squib bridge
        /// </summary>
        /// <param name="io">IO class</param>
        /// <param name="p">DCON command</param>
        /// <param name="BridgeVal">set value squib bridge</param>
        /// <returns>Error Code</returns>
        public static Int16 SetAI_Bridge(CIO io, ref CmdDebug p, Int16 BridgeVal)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            p.cmdType = 11;         //命令類型：SET_RANGE
            switch (io.useProtocol)
            {
                case -1:
                case 0:  //DCON/slot
                    string strSend = string.Empty;
                    string sRes = string.Empty;
                    // Standalone and slot modules are handled. Other DCON targets break out with
                    // ret 0 and nothing sent, and Modbus falls to Err_NotSupport.
                    if (io.module.moduleType == -1 || io.slotLocate >= 0)
                    {
                        // The standalone form starts with '~' and the slot form with '@', so the
                        // cached prefix is "7E" or "40". Both take BridgeVal as two hex digits, so
                        // 3 gives "~01HB03" for address 1.
                        if (io.module.moduleType == -1)
                            strSend = string.Format("~{0:X2}HB{1:X2}", io.netAddress, BridgeVal); //命令："~XXHBNN"
                        else
                            strSend = string.Format("@{0:X2}S{1}HB{2:X2}", io.netAddress, io.slotLocate, BridgeVal); //命令："@XXSnHBNN"
                        p.cmd = strSend;    //輸出命令
                        if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                        {
                          int index = -1;
                          string keyWord = strSend.Substring(3);
                          sRes = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(strSend[0])), "HALF_BRIGDE", keyWord);
                          if (index < 0)
                            ret = (Int16)E_ProtocolError.Err_OffLine;
                          else
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                        if (!io.isOffline)
                        {
                            ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref sRes, ref responseTime);
                        }
                        else if (io.module.remote8K)
                            ret = (Int16)E_ProtocolError.Err_OffLine;
                        if (ret == 0)    //發送成功
                        {
                            p.responseTime = responseTime;    //響應時間
                            p.rec = sRes;   //輸入命令
                            if (sRes[0] == '!') //"!"
                            {
                                ret = (Int16)E_ProtocolError.Err_NoError;
                            }
                            else
                                ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                        }
                        // Returning here ends the handled DCON case, so the break below is reached
                        // only when no command was built.
                        return ret;
                    }
                    break;
                default:
                    ret = (Int16)E_ProtocolError.Err_NotSupport;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Set 7016 excitation AO
        /// </summary>
        /// <param name="io">IO class</param>
        /// <param name="p">DCON command</param>
        /// <param name="excitation">excitation value, ex +2.5, +5.00, -2.5, -5.00</param>
        /// <returns>0 : OK, other is error</returns>
        public static Int16 Set16_ExcitationAO(CIO io, ref CmdDebug p, Single excitation)
        {
            Int16 recLen = 0;
            Int16 responseTime = 0; //ms
            Int16 ret = 0;
            p.cmdType = 11;         //命令類型：SET_RANGE
            p.cmdName = "7016_EXCITATION_AO";
            // Only -1 and 0 build a command; Modbus and any other protocol return Err_NotSupport.
            switch (io.useProtocol)
            {
                case -1:
                case 0:  //DCON/slot
                    string strSend = string.Empty;
                    string sRes = string.Empty;
                    // The value is written with three decimals. A non-negative value gets an
                    // explicit '+', and a negative one keeps its own '-'. So 2.5 gives
                    // "$01S+2.500" and -5 gives "$01S-5.000" for address 1.
                    if (io.module.moduleType == -1)
                    {
                        if (excitation >= 0)
                            strSend = string.Format("${0:X2}S+{1:f3}", io.netAddress, excitation); //命令："$XXS+f.fff"，單端使用此命令
                        else
                            strSend = string.Format("${0:X2}S{1:f3}", io.netAddress, excitation); //命令："$XXSf.fff"，單端使用此命令
                    }
                    else
                    {
                        if (excitation >= 0)
                            strSend = string.Format("${0:X2}S{1}S+{2:f3}", io.netAddress, io.slotLocate, excitation); //命令："$XXSnS+f.fff"
                        else
                            strSend = string.Format("${0:X2}S{1}S{2:f3}", io.netAddress, io.slotLocate, excitation); //命令："$XXSnSf.fff"
                    }
                    p.cmd = strSend;    //輸出命令
                    // The value is cached under "EXCITATION_AO" with prefix "24" for '$'. The
                    // keyword is the text after the address, as in "S+2.500".
                    if ((io.slotLocate >= 0 || io.isOffline) && !io.module.remote8K)
                    {
                      int index = -1;
                      string keyWord = strSend.Substring(3);
                      sRes = OffLineIO.SetCmd(io, io.netAddress, io.slotLocate, ref index, string.Format("{0:X2}", Convert.ToByte(strSend[0])), "EXCITATION_AO", keyWord);
                      if (index < 0)
                        ret = (Int16)E_ProtocolError.Err_OffLine;
                      else
                        ret = (Int16)E_ProtocolError.Err_NoError;
                    }
                    // Online devices override the cached result with the real exchange, and
                    // offline remote8K devices fail with Err_OffLine. Other offline devices keep
                    // what SetCmd returned.
                    if (!io.isOffline)
                    {
                        ret = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref sRes, ref responseTime);
                    }
                    else if (io.module.remote8K)
                        ret = (Int16)E_ProtocolError.Err_OffLine;
                    if (ret == 0)    //發送成功
                    {
                        p.responseTime = responseTime;    //響應時間
                        p.rec = sRes;   //輸入命令
                        if (sRes[0] == '!') //"!"
                        {
                            ret = (Int16)E_ProtocolError.Err_NoError;
                        }
                        else
                            ret = (Int16)E_ProtocolError.Err_Res_Wrong;
                    }
                    break;
                default:
                    ret = (Int16)E_ProtocolError.Err_NotSupport;
                    break;
            }
            return ret;
        }
    }
}
