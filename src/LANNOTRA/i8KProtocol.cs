/*
 * Builds short ASCII command strings addressed by io.netAddress, often with io.slotLocate and a
 * channel, sends each through IOAPI.doDCONCmd and turns the reply into a short status plus any
 * values parsed from it. Every method copies its command into p.cmd before the call, and most also
 * set p.cmdType: 10 for reads, 11 for writes, 100 for slot queries, or -1. A nonzero status from
 * doDCONCmd is returned unchanged. Otherwise a reply starting with '!' gives 0 and anything else
 * gives 12; GetSlotType expects '>' instead. Reply fields come from fixed character offsets, most
 * starting at index 3, and GetSlotIO reads s.type, so GetSlotType must fill it first.
 */
using System;
using System.Linq;
using System.Threading;

namespace LANNOTRA
{
    /// <summary>
    /// Holds no fields, so calls share nothing except the CIO, CmdDebug and SlotIO objects the
    /// caller passes in. Each call is one request and one reply, with no retry, and each call
    /// overwrites p.cmd with the command it sends.
    /// </summary>
    public static class i8KProtocol
    {
        /* 設置c模塊
            ChIndex : Tera-Term時無用此參數
                int tt ,int ff, 尾碼, 表格Page29
                高LOW bit
                     0 - Counter模式: 0 = 不自動清除(要自行發指令清除), 1 = 自動清除
                低LOW bit
                     1 Binary Control: 0 = Low, 1 = High   
                     2 Frequency Select : 0 = 1MHz, 1 = 10KHz
                     3 Timebase 選擇, 0 = 10mS, 1 = 1S
                Return		short
	                0	- Success
	                else.則回傳錯誤代碼,請參考錯誤碼查詢表.
        */
        //CSC	Counter/Frequency 輸入設定 (5 bytes)	OK	Note.39
        public static short Set8KConfig(CIO io, ref CmdDebug p, Int16 chIndex,
             Int16 tt, Int16 ff)
        {
            short s = -1;
            // recLen and responseTime are passed by ref to doDCONCmd and never read afterwards in
            // this method. The same holds in every method below.
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 11;//寫入指令
            // chIndex -1 selects the slot-wide form with no C field, and any other value inserts
            // 'C' plus the channel in hex. For example, address 1, slot 2, tt 1 and ff 0x0A give
            // "$01S2A010A", and the same values with channel 3 give "$01S2C3A010A".
            if (chIndex == -1)
            {
                // The "& 0xff" keeps only the low byte, so X2 always yields exactly two hex
                // digits. A tt of 0x123 is sent as "23", and -1 is sent as "FF".
                cmd = string.Format("${0:X2}S{1:X1}A{2:X2}{3:X2}", io.netAddress,
                    io.slotLocate, tt & 0xff, ff & 0xff);
            }
            else
            {
                cmd = string.Format("${0:X2}S{1:X1}C{2:X1}A{3:X2}{4:X2}", io.netAddress,
                    io.slotLocate, chIndex, tt & 0xff, ff & 0xff);
            }
            p.cmd = cmd;
            // doDCONCmd gets the same string that was just stored in p.cmd, so p records exactly
            // what went out on the line.
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            // A transport or API failure returns doDCONCmd's own code before recv is touched, so
            // recv is only inspected after a zero status.
            if (s != 0) return s;
            // Only the first character is checked, so '!' followed by anything counts as success.
            // An empty reply would make recv[0] throw IndexOutOfRangeException rather than return
            // 12.
            if (recv[0] == '!') s = 0;
            else s = 12;
            return s;
        }
        //CRC	Counter/Frequency 輸入狀態讀取 (3 bytes)	OK	Note.38
        public static short Get8KConfig(CIO io, ref CmdDebug p, Int16 chIndex,
            ref Int16 tt, ref Int16 ff)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string recv = string.Empty;
            p.cmdType = 10;//read
            if (chIndex == -1)
            {
                // Same chIndex rule as the setter: -1 reads the slot-wide settings with
                // "$AAS{slot}B", and any other value adds "C{channel}".
                p.cmd = string.Format("${0:X2}S{1:X1}B", io.netAddress,
                    io.slotLocate);
            }
            else
            {
                p.cmd = string.Format("${0:X2}S{1:X1}C{2:X1}B", io.netAddress,
                    io.slotLocate, chIndex);
            }
            s = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            // On success the two characters after '!' are skipped. tt comes from hex characters
            // 3–4 and ff from hex characters 5–6. For example, "!010A05" gives tt = 10 and ff = 5.
            // A shorter reply throws ArgumentOutOfRangeException, and non-hex text throws
            // FormatException.
            if (recv[0] == '!')
            {
                tt = Convert.ToInt16(recv.Substring(3, 2), 16);
                ff = Convert.ToInt16(recv.Substring(5,2), 16);
                s = 0;
            }
            else s = 12;
            return s;
        }
        

        /*
        WriteWDTEEP
	        Return		short
	        0		- Success
	        else.則回傳錯誤代碼,請參考錯誤碼查詢表.
        */
        //WDTEEP	寫 WDT/EEP 值 (6 bytes)	OK	
        public static short WriteWDTEEP(CIO io, ref CmdDebug p, Int16 add,
            Int16 data)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 11;//寫入指令
            // The address is cast to byte and the E1 write carries a one-byte location and a
            // one-byte value. For example, address 1, add 0x10 and data 0x20 give "~01E11020".
            // Only the low byte of add and data is sent, so 0x0120 becomes "20".
            cmd = string.Format("~{0:X2}E1{1:X2}{2:X2}", (byte)io.netAddress,
                add & 0xff, data & 0xff);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        //RDTEEP	 讀 WDT/EEP 值 (4 bytes)	OK	
        public static short ReadWDTEEP(CIO io, ref CmdDebug p, Int16 add,
            ref Int16 data)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            // Read counterpart of WriteWDTEEP using E0 and the same low-byte rule for add.
            // p.cmdType is left untouched here.
            cmd = string.Format("~{0:X2}E0{1:X2}", (byte)io.netAddress,
                add & 0xff);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            // data is parsed from hex characters 3–4, so "!01FF" gives 255. data keeps its
            // previous value when the reply does not start with '!'.
            if (recv[0] == '!')
            {
                data = Convert.ToInt16(recv.Substring(3, 2), 16);
                s = 0;
            }
            else s = 12;
            return s;
        }
        //"ESTAT",	設定WDT /EE模式	OK	*p03
        // "EN_STAT",status設成 255時是WDT/EE 的 Enable 功能, 設成 0時是WDT/EE 的 Disable 功能。
        //return 	
        // "!" 設定成功,<br>
        // ”?AA” 設定失敗， AA 為失敗原因。	
        public static short SetWDTEEP_Enstatus(CIO io, ref CmdDebug p,
            short status)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 11;
            // Only 0 selects E3. Every other value, including negatives and values other than 255,
            // selects E2.
            if (status == 0)
            {
                cmd = string.Format("~{0:X2}E3", (byte)io.netAddress);
            }
            else
            {
                cmd = string.Format("~{0:X2}E2", (byte)io.netAddress);
            }
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!')
            {
                s = 0;
            }
            else s = 12;
            return s;
        }
        //"EX1"	結束執行 WinPAC 應用程式	OK
        //return
	    //"!"有成功結束 WinPAC 應用程式
	    //"?AA"表示發生錯誤，並回應錯誤訊息 AA
        public static short TerminateWinPac
            (CIO io, ref CmdDebug p)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            // The command is a fixed string, so io.netAddress is ignored and the address is always
            // 01. p.cmdType is left as the caller set it.
            cmd = "$01EX1";
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            // The 200 ms pause runs before the status check, so it happens even when doDCONCmd
            // failed, and every caller waits at least that long.
            Thread.Sleep(200);
            if (s != 0) return s;
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        //"ETT"	開啟/關閉 30 個計數器的功能.	OK
        //return
	    //"!" 表示開啟/關閉 30 個計數器的功能.
	    //"?AA"表示發生錯誤，並回應錯誤訊息 AA
        public static short Enable30Count(CIO io, ref CmdDebug p,
            int status)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            // Any positive status sends ETT1, while zero and negative values send ETT0. Like
            // TerminateWinPac, this uses the fixed address 01 and pauses 200 ms before checking
            // the result.
            if (status > 0)
            {
                cmd = "$01ETT1";
            }
            else
            {
                cmd = "$01ETT0";
            }
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            Thread.Sleep(200);
            if (s != 0) return s;
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
         //$AAZ
        //(通知 8k 切換控制權)
        //return
	    //"!" 表示通知 I-8K 切換控制權, 這一句指令建議在 8k 本身為 Enable 的狀態下使用。
	    //"?AA"表示發生錯誤，並回應錯誤訊息 AA
        //"Z" Change to Slot Command
        //The Parameters changed by the "Z" Command cannot be written into
        //the EEPROM. When the modules are restarted, the parameters from
        //the EEPROM will be used instead.
        //User can use the "Z" command to change the controller mode from Host
        //OR Written to a specific Slot to the target slot
        public static short WINChangeToSlot(CIO io, ref CmdDebug p)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;

            //Write Module immediately
            cmd = string.Format("${0:X2}Z{1:X1}", io.netAddress, io.slotLocate);
            // The command is "$AAZ" plus the slot in hex, for example "$01Z2" for address 1 and
            // slot 2. p.cmdType is not set here.
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        /// <summary>
        /// Reads four single-digit fields into skey[0..3], so skey must hold at least four
        /// elements. p.cmdType is set to -1 for this read.
        /// </summary>
        public static short Get8KSystemKey(CIO io, ref CmdDebug p,
            short[] skey)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            p.cmdType = -1;
            string cmd = string.Empty, recv = string.Empty;
            cmd = string.Format("~{0:X2}K", io.netAddress);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                // Characters 3 to 6 are each parsed as a decimal digit with
                // Convert.ToInt16(string). A reply such as "!01" followed by "1010" gives
                // {1,0,1,0}. A hex letter here would throw FormatException.
                skey[0] = Convert.ToInt16(recv.Substring(3, 1));
                skey[1] = Convert.ToInt16(recv.Substring(4, 1));
                skey[2] = Convert.ToInt16(recv.Substring(5, 1));
                skey[3] = Convert.ToInt16(recv.Substring(6, 1));
                s = 0;
            } else s = 12;
            return s;
        }
        //i8k "KC0","!"	解除鍵盤鎖定 
        public static short Set8KSystemKey(CIO io, ref CmdDebug p, short skey)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 11;
            // X1 is a minimum width, not a limit. skey 0 gives "~01KC0", 10 gives "~01KCA", and 16
            // gives two digits, "~01KC10".
            cmd = string.Format("~{0:X2}KC{1:X1}", io.netAddress, skey );
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        //i8k "LR","!100" 讀取 LED 燈號
        //一個字節 6 bit, 可控制 6 個 LED
        public static short Get8KLED(CIO io, ref CmdDebug p, short[] led)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 10;
            cmd = string.Format("~{0:X2}LR", io.netAddress);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            // led must hold at least three elements. Characters 3, 4 and 5 of the reply are each
            // parsed as one decimal digit, so the reply needs at least six characters or Substring
            // throws.
            if (recv[0] == '!')
            {
                //"!100"
                led[0] = Convert.ToInt16(recv.Substring(3, 1));
                led[1] = Convert.ToInt16(recv.Substring(4, 1));
                led[2] = Convert.ToInt16(recv.Substring(5, 1));
                s = 0;
            }
            else s = 12;
            return s;
        }
        //i8k "L11","!1","L211","!1" 寫入 LED 鍵的狀態 （LED 鍵編號：1~6）
        public static short Set8KLED(CIO io, ref CmdDebug p, 
            short index, short onoff)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 11;
            // index and onoff each go out as hex with at least one digit. For example, address 1,
            // index 2 and onoff 1 give "~01L21".
            cmd = string.Format("~{0:X2}L{1:X1}{2:X1}", io.netAddress,
                index, onoff);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        //i8k "DR0","!100.0" 讀5段數位LED
        public static short Get8K5LED(CIO io, ref CmdDebug p,
            string[] led5)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 10;
            cmd = string.Format("~{0:X2}DR", io.netAddress);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                // Everything after the first three characters is the display text. Each character
                // becomes one led5 entry, and a '.' that follows a character is folded into that
                // entry instead of taking its own slot.
                string digits = recv.Substring(3);
                int pos = 0;
                // Trace for digits "100.0": i=0 gives "1", i=1 gives "0", and i=2 sees '.' next,
                // so it stores "0." and skips to i=4, which gives "0". That is four entries, so
                // led5 needs one slot per non-dot character.
                for (int i = 0; i < digits.Length; i++)
                {
                    // The i + 1 bound check keeps Substring from reading past the end, so a last
                    // character is stored alone. A '.' at index 0 has no character before it and
                    // is stored as its own entry ".".
                    if (i + 1 < digits.Length && digits.Substring(i + 1, 1) == ".")
                    {
                        led5[pos] = digits.Substring(i, 1) + ".";
                        i++;
                    }
                    else
                    {
                        led5[pos] = digits.Substring(i, 1);
                    }
                    pos++;
                }
                s = 0;
            } else s = 12;
            return s;
        }
        //i8k "DV00100","!"	寫入5段顯示器 
        public static short Set8K5LED(CIO io, ref CmdDebug p, string led5)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 11;
            // led5 is inserted verbatim with no length or character check, for example
            // "~01DV00100". Validating the text is left to the caller.
            cmd = string.Format("~{0:X2}DV{1}", io.netAddress, led5);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        //i8k "B","!0913" 讀取系統韌體建構日期
        public static short GetBuidDate(CIO io, ref CmdDebug p, ref string dateStr)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 10;
            cmd = string.Format("${0:X2}B", io.netAddress);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!')
            {
                // The whole tail from index 3 is returned as text, so for a reply of "!01" plus
                // "0913" dateStr becomes "0913". Nothing is parsed or checked.
                dateStr = recv.Substring(3);
                s = 0;
            }
            else s = 12;
            return s;
        }
        //i8k "O","!0409" 讀取系統韌體建構日期
        public static short GetOSDate(CIO io, ref CmdDebug p, ref string dateStr)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 10;
            cmd = string.Format("${0:X2}O", io.netAddress);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                // Same handling as GetBuidDate, only with the O command. dateStr gets every
                // character from index 3 on.
                dateStr = recv.Substring(3);
                s = 0;
            } else s = 12;
            return s;
        }
        //i8k "VxStatus", 設定/讀取虛擬COM-Port開啟/關閉的狀態
        //Set SetVxCommStatus
        public static short SetVxCommStatus(CIO io, ref CmdDebug p, short comportIndex, short status)
        {
            short s = -1;    
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 11;
            // Port index and status are each formatted as hex with at least one digit. For
            // example, address 1, port 2 and status 1 give "$01V21".
            cmd = string.Format("${0:X2}V{1:X1}{2:X1}", (byte)io.netAddress, comportIndex ,status);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        //Get GetVxCommStatus
        public static short  GetVxCommStatus(CIO io, ref CmdDebug p, short comportIndex, ref short status)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 10;
            cmd = string.Format("${0:X2}V{1:X1}", 
                (byte)io.netAddress, comportIndex);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                // status is a single decimal digit at character 3. Any character other than 0–9
                // there throws FormatException.
                status = Convert.ToInt16(recv.Substring(3, 1));
                s = 0;
            } else s = 12;
            return s;
        }

        //i8k  "EV","!","?AA"	允許使用虛擬COM-Port功能	
        public static short EnableVxCommom(CIO io, ref CmdDebug p)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            // Sends "$AAEV" with no argument and leaves p.cmdType as the caller set it.
            cmd = string.Format("${0:X2}EV", (byte)io.netAddress);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        //"DMU/DMS",	顯示格式設定	OK	*p53
        //set Set8K5LEDMode
        public static short Set8K5LEDMode(CIO io, ref CmdDebug p, short mode)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 11;
            // Only 0 selects DMS. Any other mode, including negatives, selects DMU.
            if (mode == 0) {
                cmd = string.Format("~{0:X2}DMS", (byte)io.netAddress);
            } else {
                cmd = string.Format("~{0:X2}DMU", (byte)io.netAddress);
            }
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            if (recv[0] == '!') {
                s = 0;
            } else s = 12;
            return s;
        }
        //取得目前並行系統裡IO模塊的類型
        public static short GetSlotType(CIO io, ref CmdDebug p, SlotIO s)
        {
            // Queries the product type of every slot with T2 and stores one value per slot in
            // s.type, which GetSlotIO later reads.
            short ret = -1;
            short slot;
            short recLen = 0;
            short responseTime = 0;
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 100;
            //1.Product Type
            cmd = string.Format("${0:X2}T2", (byte)io.netAddress);
            p.cmd = cmd;
            ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (ret != 0) return ret;
            // This reply is accepted only when it starts with '>', not '!'. A reply starting with
            // '!' therefore yields 12 here.
            if (recv[0] == '>')
            {
                // One hex character per slot, starting right after the leading character. For
                // example, ">8F3" with slotCount 3 gives types 8, 15 and 3. s.type needs slotCount
                // elements, and the reply needs slotCount + 1 characters.
                for (slot = 0; slot < io.module.slotCount; slot++)
                {
                    s.type[slot] = Convert.ToInt16(recv.Substring(slot + 1, 1), 16);
                }
                ret = 0;
            }
            else ret = 12;
            return ret;
        }
        //找模塊ID
        public static short GetSlotIO(CIO io, ref CmdDebug p, SlotIO s, short uType)
        {
            short ret = -1;//相當255
            short slot;//指slot的index
            short recLen = 0;
            short responseTime = 0;
            string cmd = string.Empty, recv = string.Empty, str = string.Empty;
            p.cmdType = 100;
            // uType picks which id command is sent: 0 sends T for slots 0–3, 1 sends T1 for slots
            // 4–7, and 2 sends T3 for all slots with three-digit ids. Any other uType sends
            // nothing, leaves p.cmd unchanged and returns -1.
            switch (uType)
            {
                case 0:
                    cmd = string.Format("${0:X2}T", (byte)io.netAddress);
                    p.cmd = cmd;
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
                    if (ret != 0) return ret;
                    if (recv[0] != '!') ret = 12;
                    else
                    {
                        // Slots 0–3 read two characters each starting at index 3. A slot whose
                        // s.type is 15 gets id 0 without looking at the reply, which is why
                        // GetSlotType has to run first.
                        for (slot = 0; slot < 4; slot++)
                        {

                            // 看模塊類型, 當模塊為 7I05 或 7I09 時，會傳回 7H 
                            if (s.type[slot] != 15)
                            {
                                str = recv.Substring(3 + slot * 2, 2);
                                // Two codes are not plain hex and are mapped by hand: "7H" becomes
                                // 127, "5T" becomes 95, and "FF" becomes 0. Anything else is
                                // parsed as hex. For example, "7H5TFF18" gives 127, 95, 0 and 24.
                                if (str == "7H") s.id[slot] = 127;
                                else if (str == "5T") s.id[slot] = 95;
                                else if (str == "FF") s.id[slot] = 0;
                                else {
                                    s.id[slot] = Convert.ToInt16(str, 16);
                                }

                            }
                            else
                            {
                                s.id[slot] = 0;
                            }
                        }
                        ret = 0;
                    }
                    break;
                case 1:
                    cmd = string.Format("${0:X2}T1", (byte)io.netAddress);
                    p.cmd = cmd;
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
                    if (ret == 0)
                    {
                        if (recv[0] != '!') ret = 12;
                        else
                        {
                            // Slots 4–7 use the same two-character layout, but the offset restarts
                            // at index 3 with (slot - 4) * 2. s.type and s.id therefore need at
                            // least eight elements.
                            for (slot = 4; slot < 8; slot++)
                            {
                                if (s.type[slot] != 15)
                                {
                                    str = recv.Substring(3 + (slot - 4) * 2, 2);
                                    if (str == "7H") s.id[slot] = 127;
                                    else if (str == "5T") s.id[slot] = 95;
                                    else if (str == "FF") s.id[slot] = 0;
                                    else
                                    {
                                        s.id[slot] = Convert.ToInt16(str, 16);
                                    }
                                }
                                else
                                {
                                    s.id[slot] = 0;
                                }
                            }
                            ret = 0;
                        }
                    }
                    break;
                case 2:
                    cmd = string.Format("${0:X2}T3", (byte)io.netAddress);
                    p.cmd = cmd;
                    ret = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
                    if (ret == 0)
                    {
                        if (recv[0] != '!') ret = 12;
                        else
                        {
                            // T3 returns three hex characters per slot for slotCount slots
                            // starting at index 3. It does not consult s.type, so it can overwrite
                            // ids set by the two-character queries.
                            for (slot = 0; slot < io.module.slotCount; slot++)
                            {

                                str = recv.Substring(3 + slot * 3, 3);
                                // "FFF" leaves the slot's existing id as it was. Any other
                                // three-character field replaces it, so "01A" gives 26.
                                if (str == "FFF")
                                {
                                    if (s.id[slot] == 0)
                                        s.id[slot] = 0;
                                }
                                else
                                {
                                    s.id[slot] = Convert.ToInt16(str, 16);
                                }
                            }                          
                            ret = 0;
                        }
                    }
                    break;

                default:
                    break;
            }
            return ret;

        }

        //Read the Real SlotNo (Inner Level)
        public static short GetMCURealSlotID(CIO io, ref CmdDebug p, ref string slotid)
        {
            short s = -1, recLen = 0;
            short responseTime = 0;
            string cmd = string.Empty, recv = string.Empty;
            // Sends "$AAS{slot}N" and returns the reply text from index 3 on as slotid, unparsed.
            cmd = string.Format("${0:X2}S{1:X1}N", (byte)io.netAddress, io.slotLocate);
            p.cmd = cmd;
            p.cmdType = 100;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s == 0)
            {
                if (recv[0] == '!')
                {
                    slotid = recv.Substring(3);
                    s = 0;
                }
                else s = 12;
            }
            return s;
        }
        //"DH(L)","!DX"	設定CH X的 H Alarm 輔助警告模式  D +X ;  M-X; L-X
        public static short Set_8K_AlarmMode(CIO io, ref CmdDebug p,
            short chIndex, short hilo, short mode)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty;
            // mds maps mode 0, 1 and 2 to D, M and L. A mode outside 0–2 throws
            // IndexOutOfRangeException before anything is sent.
            string[] mds = new string[3] { "D", "M", "L" };
            p.cmdType = 11;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            // Here slotLocate is formatted in decimal ({1}) while the channel uses X1. The two
            // match the hex form only for slots 0–9. For example, slot 2, channel 0, high and mode
            // 0 give "$01S2C0AHD".
            cmd = string.Format("${0:X2}S{1}C{2:X1}A{3}{4}", (byte)io.netAddress, 
                io.slotLocate, chIndex, hiloStr, mds[mode]);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') s = 0;
            else s = 12;
            return s;
        }
        //"DH(L)","!DX"	設定CH X的 H Alarm 輔助警告模式  D +X ;  M-X; L-X
        public static short Get_8K_AlarmMode(CIO io, ref CmdDebug p,
            short chIndex, short hilo, ref short mode)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty;
            p.cmdType = 10;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            cmd = string.Format("${0:X2}S{1}C{2:X1}A{3}", (byte)io.netAddress,
                io.slotLocate, chIndex, hiloStr);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) return s;
            // The mode letter at character 3 is mapped back as D→0, M→1 and L→2, mirroring mds in
            // the setter. An unknown letter leaves mode unchanged but still returns 0.
            if (recv[0] == '!') {
                //0-D 1-M 2-L
                if (recv.Substring(3, 1) == "D") mode = 0;
                else if (recv.Substring(3, 1) == "M") mode = 1;
                else if (recv.Substring(3, 1) == "L") mode = 2;
                s = 0;
            } else s = 12;
            return s;
        }

        /*
         "DHE(L)E(D)(CR)","!HE(L)"和 "DH(L)","!D(M)(L)"
         	設定 CH X 的 H Alarm 輔助警告功能 為啟動(E) 或禁止(D)
         	如: H0-Alarm 為啟動: $xxSnCn AH EE CR    設定回應: !0AH
            H0-Alarm 為禁止: $xxSnCn AH ED CR    設定回應: !
            L0-Alarm 為啟動: $xxSnCn AL EE CR    設定回應: !0AL
        */
        public static short Set_8K_AlarmEnStatus(CIO io, ref CmdDebug p,
            short chIndex, short hilo, short enStatus)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty;
            p.cmdType = 11;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            // enStatus 0 appends ED and 1 appends EE. Any other value leaves cmd empty, and that
            // empty string is still stored in p.cmd and passed to doDCONCmd.
            switch (enStatus)
            {
                case 0://禁止
                    cmd = string.Format("${0:X2}S{1}C{2:X1}A{3}ED", (byte)io.netAddress,
                        io.slotLocate, chIndex, hiloStr);
                    break;
                case 1://啟動
                    cmd = string.Format("${0:X2}S{1}C{2:X1}A{3}EE", (byte)io.netAddress,
                        io.slotLocate, chIndex, hiloStr);     
                    break;
                default:
                    break;
            }
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') s = 0;
            else s = 12;
            return s;
        }
        /*
        "DH(L)","!HE" 
            取得 CH X 的 H 輔助警告功能是啟動(E) 或禁止(D) ; 得到任一個參數即可
            回應"!HD"   (表示 Alarm 為禁止)
            回應"!HE"   (表示 Alarm 為啟動)
        */
        public static short Get_8K_AlarmEnStatus(CIO io, ref CmdDebug p,
            short chIndex, short hilo, ref short enstatus)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty;
            p.cmdType = 10;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            // The query ends in 'E' with no value, for example "$01S2C0AHE" for high alarm,
            // channel 0.
            cmd = string.Format("${0:X2}S{1}C{2:X1}A{3}E", (byte)io.netAddress,
                io.slotLocate, chIndex, hiloStr);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!')
            {
                // The flag is read from character 4, not 3. D gives 0 and E gives 1, and any other
                // character leaves enstatus unchanged while still returning 0.
                if (recv.Substring(4, 1) == "D") enstatus = 0;
                else if(recv.Substring(4,1)=="E") enstatus = 1;
                s = 0;
            }
            else s = 12;
            return s;
        }
        //$AAS(nn)Cn C('H'/'L')(CR)
        //!(AA)(CR)
        //清除 H 警告信號燈（無回應值）
        //Here C (of SnCn)is 1..8
        //Reset of the Alarm
        public static short Clear_8K_AlarmLatch(CIO io, ref CmdDebug p,
            short chIndex, short hilo)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            // The clear command is "C" followed by H or L after the channel, for example
            // "$01S2C1CH". p.cmdType is not set here.
            cmd = string.Format("${0:X2}S{1}C{2:X1}C{3}", (byte)io.netAddress,
                io.slotLocate, chIndex, hiloStr);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') s = 0;
            else s = 12;
            return s;
        }
        //連接計數模組對 DO 模組
        public static short Set_8K_AlarmConnection(CIO io, ref CmdDebug p, 
            short chIndex, short hilo, short DOSlot, short DOCh)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty;
            p.cmdType = 11;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            // A DO slot and channel are sent only when both are zero or more. If either is
            // negative, the link is written as the wildcard "CS*C*". For example, slot 3 channel 1
            // gives "$01S2C0AHCS3C1".
            if (DOSlot >= 0 && DOCh >= 0) {
                cmd = string.Format("${0:X2}S{1}C{2:X1}A{3}CS{4:X1}C{5:X1}",
                    (byte)io.netAddress, io.slotLocate, chIndex, hiloStr, DOSlot, DOCh);
            } else {
                //Alarm 1h CS*C*
                cmd = string.Format("${0:X2}S{1}C{2:X1}A{3}CS*C*",
                    (byte)io.netAddress, io.slotLocate, chIndex, hiloStr);
            }
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') s = 0;
            else s = 12;
            return s;
        }
        //取得計數模組所連接的DO模組(DChSlot)，及 DO 通道(DSlotCh) 
        public static short Get_8K_AlarmConnection(CIO io, ref CmdDebug p,
            short chIndex, short hilo, ref short doslt, ref short doch)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty;
            p.cmdType = 10;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            cmd = string.Format("${0:X2}S{1}C{2:X1}R{3}C", (byte)io.netAddress,
                io.slotLocate, chIndex, hiloStr);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') {
                // The reply holds the DO slot at character 4 and the DO channel at character 6. A
                // '*' in either place becomes -1, which matches the negative values the setter
                // turns into "*".
                if (recv.Substring(4, 1) == "*") doslt = -1;
                else doslt = Convert.ToInt16(recv.Substring(4, 1));
                if (recv.Substring(6, 1) == "*") doch = -1;
                else  doch = Convert.ToInt16(recv.Substring(6, 1));
                s = 0;
            } else s = 12;
            return s;
        }
        //取得Limit
        public static short Get_8K_AlarmLimit(CIO io, ref CmdDebug p, short chIndex,
            short hilo, ref float limit)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty;
            p.cmdType = 10;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            // The "R{H/L}U" form reads back the limit that Set_8K_AlarmLimit writes with
            // "A{H/L}U".
            cmd = string.Format("${0:X2}S{1:X1}C{2:X1}R{3}U", io.netAddress,
                io.slotLocate, chIndex, hiloStr);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') {
                // Exactly seven characters from index 3 are parsed as a float using Var.provider
                // rather than the current culture. For example, a reply of "!01" plus "+0100.0"
                // gives 100.0.
                limit = Convert.ToSingle(recv.Substring(3, 7), Var.provider);
                s = 0;
            } else s = 12;
            return s;
        }
        //取得高低position狀態值
        public static short Get_8K_AlarmStatus(CIO io, ref CmdDebug p, short chIndex,
            ref short hialarm, ref short loalarm)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = -1;
            cmd = string.Format("${0:X2}S{1:X1}C{2:X1}S", io.netAddress,
                io.slotLocate, chIndex);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') {
                // The high and low alarm states are single decimal digits at characters 3 and 4.
                // This read uses p.cmdType -1.
                hialarm = Convert.ToInt16(recv.Substring(3, 1));
                loalarm = Convert.ToInt16(recv.Substring(4, 1));
                s = 0;
            } else s = 12;
            return s;
        }

        //$AAS(nn)J(CR)
        //($AA)!(System Jumper-VariOut)(System Jumper - VariLock)(CR)
        //讀取 MiniOS7 方式的 7017H 輔助警告/警報開關 (RetVal 為 2 位 16 進制資料)
        public static short Get_8017H_Jump(CIO io, ref CmdDebug p,
            ref short jmp)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty;
            p.cmdType = 100;//SLOTIO
            cmd = string.Format("${0:X2}S{1:X1}J", io.netAddress,
                io.slotLocate);
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') {
                // Two hex characters at index 3 form jmp, so a reply of "!01" plus "3A" gives 58.
                jmp = Convert.ToInt16(recv.Substring(3, 2), 16);
                s=0;                
            } else s = 12;
            return s;
        }
        //把ai根據level轉成字串值
        public static short Set_8K_AlarmLimit(CIO io, ref CmdDebug p, short chIndex,
            short rangeCode, short hilo, float limit)
        {
            short s = -1;
            short recLen = 0, responseTime = 0;//看正常的延時幾毫秒才會有反應
            string cmd = string.Empty, recv = string.Empty, hiloStr = string.Empty,
                limitStr = string.Empty;
            short dp = 0;
            int mode = 0;
            bool sign = false;
            short decimals = 0;
            int hexMax = 0, hexMin = 0;
            float max = 0, min = 0;
            p.cmdType = 11;
            if (hilo == 1) hiloStr = "H";
            else hiloStr = "L";
            // Looks up max, min and decimals for rangeCode, and the other values filled by this
            // call are not used afterwards. The limit is then clamped, so 150 with a max of 100 is
            // sent as 100.
            Protocol.GetRangeLimit(io, 1, rangeCode, ref max, ref min,
                ref decimals, ref sign, ref mode, ref dp, ref hexMax, ref hexMin);
            //超過範圍 
            if (limit > max) limit = max;
            if (limit < min) limit = min;

            // decimals picks a signed fixed-point pattern, with an explicit + for zero and
            // positive values. Values wider than the pattern print extra digits. For example,
            // decimals 2 turns 12.5 into "+012.50", and decimals 3 turns -1.5 into "-01.500". Any
            // decimals outside 1–4 leaves limitStr empty, so the command ends in a bare "U".
            switch (decimals)
            {
                case 1:
                    if (limit >= 0)
                        limitStr = string.Format(Var.provider, "+{0:0000.0}", Math.Abs(limit));
                    else
                        limitStr = string.Format(Var.provider, "-{0:0000.0}", Math.Abs(limit));
                    break;
                case 2:
                    if (limit >= 0)
                        limitStr = string.Format(Var.provider, "+{0:000.00}", Math.Abs(limit));
                    else
                        limitStr = string.Format(Var.provider, "-{0:000.00}", Math.Abs(limit));
                    break;
                case 3:
                    if (limit >= 0)
                        limitStr = string.Format(Var.provider, "+{0:00.000}", Math.Abs(limit));
                    else
                        limitStr = string.Format(Var.provider, "-{0:00.000}", Math.Abs(limit));
                    break;
                case 4:
                    if (limit >= 0)
                        limitStr = string.Format(Var.provider, "+{0:0.0000}", Math.Abs(limit));
                    else
                        limitStr = string.Format(Var.provider, "-{0:0.0000}", Math.Abs(limit));
                    break;
                default:
                    break;
            }
            //$AAS(nn)Cn(CR)AH U max. 7 bytes(CR)(LF) (無回應值)
            cmd = string.Format("${0:X2}S{1:X1}C{2:X1}A{3}U{4}", io.netAddress,
                io.slotLocate, chIndex, hiloStr, limitStr);
            // The stored command has the form "$AAS{slot}C{ch}A{H/L}U{limit}", for example
            // "$01S2C0AHU+012.50".
            p.cmd = cmd;
            s = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref recv, ref responseTime);
            if (s != 0) { return s; }
            if (recv[0] == '!') s = 0;
            else s = 12;
            return s;
        }
    }
}
