using System;
using System.Globalization;

namespace LANNOTRA
{
   public static partial class AIProtocol
   {
       #region DL30X
       #region DL30X_Back_Light
      
        public static Int16 GetDL30xBackLight(CIO io,ref CmdDebug p, ref Int16 light)
        {
            // ec starts at S_OK, so a DCON-protocol call whose module is not of DCON type skips
            // the inner block and returns S_OK without contacting the device. recLen and
            // responseTime are filled by doDCONCmd, and only responseTime is kept.
            Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
           
            // The record p is stamped before the protocol switch, so it carries the type and name
            // even when the call later fails.
            p.cmdType = (Int16)CmdDefcs.CmdType_READ;
            p.cmdName = "DL30X_BACK_LIGHT";
            // The network and serial DCON values share one case, as do Modbus TCP and Modbus RTU,
            // so the same command is built for either transport.
            switch (io.useProtocol)
            {
                case (Int16)NetProtocol.DCON:
                case (Int16)ComProtocol.DCON:
                    if (io.module.moduleType == ModuleType.DCON)
                    {
                        string cmd = string.Empty, rec = string.Empty;

                        if (io.module.moduleType == ModuleType.DCON)
                        {
                            // Example: netAddress 1 gives "@01BL", and 255 gives "@FFBL", because
                            // "X2" pads to two uppercase hex digits.
                            cmd = "@" + io.netAddress.ToString("X2") + "BL";
                        }
                        // The command is recorded in p before the offline check, so diagnostics
                        // show what would have been sent even when nothing goes out.
                        p.cmd = cmd;

                        // An offline module gets status 15 and is never contacted. Because ec is
                        // then not S_OK, the reply parsing below is skipped.
                        if (io.slotLocate >= 0 || io.isOffline == true)
                        {
                            ec = 15;
                        }
                        if (io.isOffline == false)
                        {
                            // doDCONCmd returns the reply text in rec and the round-trip time in
                            // responseTime. Any status other than S_OK is passed straight back to
                            // the caller.
                            ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                        }

                        if (ec == IOAPIcs.S_OK)
                        {
                            // The reply and timing are copied into p only after a successful
                            // exchange.
                            p.responseTime = responseTime;
                            p.rec = rec;
                            // Only a reply whose first character is '!' counts as an
                            // acknowledgement. Any other first character turns the status into 12
                            // and leaves light unchanged.
                            if (rec[0] != '!')
                            {
                                ec = 12;
                            }
                            else
                            {
                                // The value is the two hex digits after the first three
                                // characters. For a reply "!01A0", the substring is "A0", which
                                // gives 160.
                                light = Convert.ToInt16(rec.Substring(3, 2), 16);
                            }
                        }
                     
                    }
                    // Modbus
                    break;
                // Both Modbus variants share this path; only the register lookup and ModFun are
                // involved.
                case (Int16)NetProtocol.MODBUS_TCP:
                case (Int16)ComProtocol.MODBUS_RTU:
                    UInt16 addr = 0;
                    // INPUT_READ is the default function code handed to the lookup, and
                    // GetModbusCmd may replace both it and addr through the ref parameters.
                    UInt16 fnCode = (ushort)ModbusFunCode.INPUT_READ;

                    // When the lookup reports failure, the miss is logged under the module ID and
                    // register 494 is used, together with whatever function code fnCode holds at
                    // that point.
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        addr = 494;
                    }

                    UInt16 regValue = 0;
                    // Reads a single 16-bit register; light is left untouched if the read fails.
                    ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
                    if (ec == IOAPIcs.S_OK)
                    {
                        // The raw register is reinterpreted as signed: 200 stays 200, while 65535
                        // becomes -1.
                        light = (Int16)regValue;
                    }

                    break;
                default:
                    // Any protocol other than the DCON and Modbus TCP/RTU values returns status 13
                    // without any I/O.
                    ec = 13;
                    break;
            }


            return ec;
        }
       #endregion
       #region DL30X_Humidity_Offset

       public static Int16 GetDL30xHumidityOffset(CIO io, ref CmdDebug p, ref double offset)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;

           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           p.cmdName = "DL30X_HUMIDITY_OFFSET";
           switch (io.useProtocol)
           {
               case (Int16)NetProtocol.DCON:
               case (Int16)ComProtocol.DCON:
                   if (io.module.moduleType == ModuleType.DCON)
                   {
                       string cmd = string.Empty, rec = string.Empty;

                       if (io.module.moduleType == ModuleType.DCON)
                       {
                           // Example: netAddress 0x0A gives "@0AHO".
                           cmd = "@" + io.netAddress.ToString("X2") + "HO";
                       }
                       p.cmd = cmd;

                       if (io.slotLocate >= 0 || io.isOffline == true)
                       {
                           ec = 15;
                       }
                       if (io.isOffline == false)
                       {
                           ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                       }

                       if (ec == IOAPIcs.S_OK)
                       {
                           p.responseTime = responseTime;
                           p.rec = rec;
                           if (rec[0] != '!')
                           {
                               ec = 12;
                           }
                           else
                           {
                               // Everything after the first three characters is parsed as a
                               // decimal with the invariant culture, so "!01+001.50" gives 1.5
                               // whatever the machine's decimal separator. A leading sign is
                               // accepted.
                               offset = Convert.ToDouble(rec.Substring(3), CultureInfo.InvariantCulture);
                           }
                       }

                   }
                   // Modbus
                   break;
               case (Int16)NetProtocol.MODBUS_TCP:
               case (Int16)ComProtocol.MODBUS_RTU:
                   UInt16 addr = 0;
                   // HOLDING_READ is the default function code for the lookup, unlike the
                   // input-register read used for the back light.
                   UInt16 fnCode = (ushort)ModbusFunCode.HOLDING_READ;

                   if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                   {
                       Document.TLog(io.module.ID, p.cmdName + " not supported");

                       // The fallback register depends on the module ID: CL212 uses 450 and every
                       // other ID uses 449. The string comparison is exact and case-sensitive.
                       if(io.module.ID == "CL212")
                           addr = 450;
                       else
                           addr = 449;
                   }

                   UInt16 regValue = 0;
                   ec = ModFun.modReadInt(io,ref p,fnCode,addr, ref regValue);
                   if (ec == IOAPIcs.S_OK)
                   {
                       // Casting to Int16 before dividing is what makes negative offsets come out
                       // negative. For example, 150 gives 1.50, and 65336 (0xFF38) becomes -200
                       // and gives -2.00.
                       offset = (Int16)regValue/100.00d;
                   }

                   break;
               default:
                   ec = 13;
                   break;
           }


           return ec;
       }

       /// <summary>
       /// Writes the humidity offset. DCON sends a signed fixed-point text value, and Modbus writes
       /// the offset scaled to hundredths.
       /// </summary>
       public static Int16 SetDL30xHumidityOffset(CIO io, ref CmdDebug p, double offset) 
       {
            Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
            p.cmdType = (Int16)CmdDefcs.CmdType_WRITE;
            p.cmdName = "DL30X_HUMIDITY_OFFSET";
            switch (io.useProtocol)
            {
                case (Int16)NetProtocol.DCON:
                case (Int16)ComProtocol.DCON:
                    if (io.module.moduleType == ModuleType.DCON)
                    {
                        string cmd = string.Empty, rec = string.Empty;

                        if (io.module.moduleType == ModuleType.DCON)
                        {
                            // "000.00" pads to three integer digits and two decimals. A '+' is
                            // added only for zero and positive values, because the format already
                            // emits '-' for negatives: 1.5 gives "@01HO+001.50" and -1.5 gives
                            // "@01HO-001.50". A value with four integer digits widens the field,
                            // so 1234.5 gives "1234.50".
                            if(offset>=0)
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}HO+{1:000.00}",io.netAddress, offset);
                            else
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}HO{1:000.00}", io.netAddress, offset);
                        }
                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline == true)
                        {
                            ec = 15;
                        }
                        if (io.isOffline == false)
                        {
                            // Sends p.cmd, which holds the same string as cmd.
                            ec = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }

                        if (ec == IOAPIcs.S_OK)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            // For a write, the reply is checked only for a leading '!'; nothing is
                            // parsed from it.
                            if (rec[0] != '!')
                            {
                                ec = 12;
                            }
                            else
                            {
                                ec = IOAPIcs.S_OK;  
                            }
                        }
                       
                    }
                    // Modbus
                    break;
                case (Int16)NetProtocol.MODBUS_TCP:
                case (Int16)ComProtocol.MODBUS_RTU:
                    UInt16 addr = 0;
                    // HOLDING_WRITE is passed into the lookup, but modWriteInt below takes no
                    // function code, so only the address from the lookup matters here.
                    UInt16 fnCode = (ushort)ModbusFunCode.HOLDING_WRITE;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        // Uses the same fallback addresses as GetDL30xHumidityOffset, so a value
                        // written here is read back from the same register when the lookup misses.
                        if (io.module.ID == "CL212")
                            addr = 450;
                        else
                            addr = 449;
                    }

                    // The offset is scaled by 100 and rounded with Math.Round's default
                    // round-half-to-even. For example, 1.234 becomes 123.4, then 123, which reads
                    // back as 1.23. The register holds a signed 16-bit value, so only offsets from
                    // -327.68 to 327.67 fit.
                    ec = ModFun.modWriteInt(io, ref p, addr, (Int16)Math.Round(offset * 100));
                    if (ec == IOAPIcs.S_OK)
                    {
                        // A successful write needs no further processing; the status is returned
                        // as is.
                        ec = IOAPIcs.S_OK;
                    }

                    break;
                default:
                    ec = 13;
                    break;
            }
             

            return ec;
        }
       #endregion
       #region DL30X_Temperature_Offset

       public static Int16 GetDL30xTemperatureOffset(CIO io, ref CmdDebug p, ref double offset)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;

           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           p.cmdName = "DL30X_TEMPERATURE_OFFSET";
           switch (io.useProtocol)
           {
               case (Int16)NetProtocol.DCON:
               case (Int16)ComProtocol.DCON:
                   if (io.module.moduleType == ModuleType.DCON)
                   {
                       string cmd = string.Empty, rec = string.Empty;

                       if (io.module.moduleType == ModuleType.DCON)
                       {
                           // Example: netAddress 3 gives "@03TO".
                           cmd = "@" + io.netAddress.ToString("X2") + "TO";
                       }
                       p.cmd = cmd;

                       if (io.slotLocate >= 0 || io.isOffline == true)
                       {
                           ec = 15;
                       }
                       if (io.isOffline == false)
                       {
                           ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                       }

                       if (ec == IOAPIcs.S_OK)
                       {
                           p.responseTime = responseTime;
                           p.rec = rec;
                           if (rec[0] != '!')
                           {
                               ec = 12;
                           }
                           else
                           {
                               // Parsed the same way as the humidity offset: "!03-000.75" gives
                               // -0.75.
                               offset = Convert.ToDouble(rec.Substring(3), CultureInfo.InvariantCulture);
                           }
                       }

                   }
                   // Modbus
                   break;
               case (Int16)NetProtocol.MODBUS_TCP:
               case (Int16)ComProtocol.MODBUS_RTU:
                   UInt16 addr = 0;
                   UInt16 fnCode = (ushort)ModbusFunCode.HOLDING_READ;

                   if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                   {
                       Document.TLog(io.module.ID, p.cmdName + " not supported");                    
                       // Fallback registers by module ID: CL212 uses 451, DL10 uses 448, and any
                       // other ID uses 450. The comparison is exact.
                       if (io.module.ID == "CL212")
                           addr = 451;
                       else if (io.module.ID == "DL10")
                           addr = 448;
                       else                       
                           addr = 450;                     
                   }

                   // fnCode is forced back to HOLDING_READ after the lookup, so any function code
                   // GetModbusCmd chose is discarded while its address is kept.
                   fnCode = (ushort)ModbusFunCode.HOLDING_READ;
                   UInt16 regValue = 0;
                   ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
                   if (ec == IOAPIcs.S_OK)
                   {
                       // Same signed hundredths scaling: 2550 gives 25.50, and 65526 becomes -10,
                       // giving -0.10.
                       offset = (Int16)regValue / 100.00d;
                   }

                   break;
               default:
                   ec = 13;
                   break;
           }


           return ec;
       }

       /// <summary>
       /// Writes the temperature offset, using the same text format and scaling as
       /// SetDL30xHumidityOffset.
       /// </summary>
       public static Int16 SetDL30xTemperatureOffset(CIO io, ref CmdDebug p, double offset) 
       {
            Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
            p.cmdType = (Int16)CmdDefcs.CmdType_WRITE;
            p.cmdName = "DL30X_TEMPERATURE_OFFSET";
            switch (io.useProtocol)
            {
                case (Int16)NetProtocol.DCON:
                case (Int16)ComProtocol.DCON:
                    if (io.module.moduleType == ModuleType.DCON)
                    {
                        string cmd = string.Empty, rec = string.Empty;

                        if (io.module.moduleType == ModuleType.DCON)
                        {
                            // Examples: 2 gives "@01TO+002.00", and -0.25 gives "@01TO-000.25".
                            if (offset >= 0)
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}TO+{1:000.00}", io.netAddress, offset);
                            else
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}TO{1:000.00}", io.netAddress, offset);
                        }
                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline == true)
                        {
                            ec = 15;
                        }
                        if (io.isOffline == false)
                        {
                            ec = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }

                        if (ec == IOAPIcs.S_OK)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                ec = 12;
                            }
                            else
                            {
                                ec = IOAPIcs.S_OK;                            
                            }
                        }
                       
                    }
                    // Modbus
                    break;
                case (Int16)NetProtocol.MODBUS_TCP:
                case (Int16)ComProtocol.MODBUS_RTU:
                    UInt16 addr = 0;
                    UInt16 fnCode = (ushort)ModbusFunCode.HOLDING_WRITE;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                       
                        // Mirrors the fallback addresses of GetDL30xTemperatureOffset, so writes
                        // and reads reach the same register for CL212, DL10 and all other IDs.
                        if (io.module.ID == "CL212")
                        {
                            addr = 451;
                        }
                        else if (io.module.ID == "DL10")
                        {
                            addr = 448;                           
                        }
                        else
                        {
                            addr = 450;                          
                        }
                    }

                    // Example: -0.25 times 100 is -25, which is written as the signed register
                    // value; the range limit is the same -327.68 to 327.67.
                    ec = ModFun.modWriteInt(io, ref p, addr, (Int16)Math.Round(offset * 100));
                    if (ec == IOAPIcs.S_OK)
                    {
                        ec = IOAPIcs.S_OK;
                    }

                    break;
                default:
                    ec = 13;
                    break;
            }

            return ec;
        }
       #endregion       
       #endregion
       #region DL20X
       #region PM25_Offset

       public static Int16 GetPM25Offset(CIO io, ref CmdDebug p, ref double offset)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;

           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           p.cmdName = "PM25_OFFSET";
           switch (io.useProtocol)
           {
               case (Int16)NetProtocol.DCON:
               case (Int16)ComProtocol.DCON:
                   if (io.module.moduleType == ModuleType.DCON)
                   {
                       string cmd = string.Empty, rec = string.Empty;

                       if (io.module.moduleType == ModuleType.DCON)
                       {
                           // Example: netAddress 2 gives "@02PO".
                           cmd = "@" + io.netAddress.ToString("X2") + "PO";
                       }
                       p.cmd = cmd;

                       if (io.slotLocate >= 0 || io.isOffline == true)
                       {
                           ec = 15;
                       }
                       if (io.isOffline == false)
                       {
                           ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                       }

                       if (ec == IOAPIcs.S_OK)
                       {
                           p.responseTime = responseTime;
                           p.rec = rec;
                           if (rec[0] != '!')
                           {
                               ec = 12;
                           }
                           else
                           {
                               // Everything after the first three characters is parsed as an
                               // invariant-culture decimal.
                               offset = Convert.ToDouble(rec.Substring(3), CultureInfo.InvariantCulture);
                           }
                       }

                   }
                   // Modbus
                   break;
               case (Int16)NetProtocol.MODBUS_TCP:
               case (Int16)ComProtocol.MODBUS_RTU:
                   UInt16 addr = 0;
                   // This read defaults to INPUT_READ, while SetPM25Offset writes through
                   // modWriteInt. The two share only the fallback address 449.
                   UInt16 fnCode = (ushort)ModbusFunCode.INPUT_READ;

                   if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                   {
                       Document.TLog(io.module.ID, p.cmdName + " not supported");
                        addr = 449;
                    }

                   UInt16 regValue = 0;
                   ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
                   if (ec == IOAPIcs.S_OK)
                   {
                       // Signed hundredths: 1234 gives 12.34.
                       offset = (Int16)regValue / 100.00d;
                   }

                   break;
               default:
                   ec = 13;
                   break;
           }


           return ec;
       }

       /// <summary>
       /// Writes the PM2.5 offset. Its DCON command carries a whole number, unlike the fixed-point
       /// text used for the DL30X offsets.
       /// </summary>
       public static Int16 SetPM25Offset(CIO io, ref CmdDebug p, double offset) 
       {
            Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
            p.cmdType = (Int16)CmdDefcs.CmdType_WRITE;
            p.cmdName = "PM25_OFFSET";
            switch (io.useProtocol)
            {
                case (Int16)NetProtocol.DCON:
                case (Int16)ComProtocol.DCON:
                    if (io.module.moduleType == ModuleType.DCON)
                    {
                        string cmd = string.Empty, rec = string.Empty;

                        if (io.module.moduleType == ModuleType.DCON)
                        {
                            // "00000" has no decimal places, so the value is rounded to an integer
                            // and padded to five digits, and a literal '.' follows. For example,
                            // 12 gives "@01PO+00012." and -7.2 gives "@01PO-00007.". The fraction
                            // is dropped on DCON but kept as hundredths on Modbus.
                            if (offset >= 0)
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}PO+{1:00000}.", io.netAddress, offset);
                            else
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}PO{1:00000}.", io.netAddress, offset);
                        }
                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline == true)
                        {
                            ec = 15;
                        }
                        if (io.isOffline == false)
                        {
                            // Sends the formatted command held in p.cmd.
                            ec = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }

                        if (ec == IOAPIcs.S_OK)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            // Only the leading '!' is checked, and nothing is taken from the
                            // acknowledgement.
                            if (rec[0] != '!')
                            {
                                ec = 12;
                            }
                            else
                            {
                                ec = IOAPIcs.S_OK;
                            }
                        }
                       
                    }
                    // Modbus
                    break;
                case (Int16)NetProtocol.MODBUS_TCP:
                case (Int16)ComProtocol.MODBUS_RTU:
                    UInt16 addr = 0;
                    UInt16 fnCode = (ushort)ModbusFunCode.HOLDING_WRITE;

                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        
                        // Fallback register 449, the same one GetPM25Offset reads.
                        addr = 449;                        
                    }

                    // Example: 12.34 becomes 1234. Offsets beyond about ±327 do not fit the signed
                    // 16-bit register.
                    ec = ModFun.modWriteInt(io, ref p, addr, (Int16)Math.Round(offset * 100));
                    if (ec == IOAPIcs.S_OK)
                    {
                        ec = IOAPIcs.S_OK;
                    }


                    break;
                default:
                    ec = 13;
                    break;
            }
                    

            return ec;
        }
       #endregion
       #endregion
       #region CO2
       #region CO2_Offset

       public static Int16 GetCO2Offset(CIO io, ref CmdDebug p, ref double offset)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;

           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           p.cmdName = "CO2_OFFSET";
           switch (io.useProtocol)
           {
               case (Int16)NetProtocol.DCON:
               case (Int16)ComProtocol.DCON:
                   if (io.module.moduleType == ModuleType.DCON)
                   {
                       string cmd = string.Empty, rec = string.Empty;

                       if (io.module.moduleType == ModuleType.DCON)
                       {
                           // Example: netAddress 0x1F gives "@1FC2".
                           cmd = "@" + io.netAddress.ToString("X2") + "C2";
                       }
                       p.cmd = cmd;

                       if (io.slotLocate >= 0 || io.isOffline == true)
                       {
                           ec = 15;
                       }
                       if (io.isOffline == false)
                       {
                           ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                       }

                       if (ec == IOAPIcs.S_OK)
                       {
                           p.responseTime = responseTime;
                           p.rec = rec;
                           if (rec[0] != '!')
                           {
                               ec = 12;
                           }
                           else
                           {
                               // Everything after the first three characters is parsed as an
                               // invariant-culture decimal.
                               offset = Convert.ToDouble(rec.Substring(3), CultureInfo.InvariantCulture);
                           }
                       }

                   }
                   // Modbus
                   break;
               case (Int16)NetProtocol.MODBUS_TCP:
               case (Int16)ComProtocol.MODBUS_RTU:
                   UInt16 addr = 0;
                   UInt16 fnCode = (ushort)ModbusFunCode.INPUT_READ;

                   if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                   {
                       Document.TLog(io.module.ID, p.cmdName + " not supported");

                       // Register 448 is also the fallback for the CO offset, so when the lookup
                       // misses, both settings use the same register.
                       addr = 448;
                   }

                   UInt16 regValue = 0;
                   ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
                   if (ec == IOAPIcs.S_OK)
                   {
                       // Signed hundredths: 15000 gives 150.00.
                       offset = (Int16)regValue / 100.00d;
                   }

                   break;
               default:
                   ec = 13;
                   break;
           }


           return ec;
       }

       /// <summary>
       /// Writes the CO2 offset, using the same whole-number DCON format as SetPM25Offset.
       /// </summary>
       public static Int16 SetCO2Offset(CIO io, ref CmdDebug p, double offset) 
       {
            Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
            p.cmdType = (Int16)CmdDefcs.CmdType_WRITE;
            p.cmdName = "CO2_OFFSET";
            switch (io.useProtocol)
            {
                case (Int16)NetProtocol.DCON:
                case (Int16)ComProtocol.DCON:
                    if (io.module.moduleType == ModuleType.DCON)
                    {
                        string cmd = string.Empty, rec = string.Empty;

                        if (io.module.moduleType == ModuleType.DCON)
                        {
                            // Examples: 150 gives "@01C2+00150.", and -30 gives "@01C2-00030.".
                            if (offset >= 0)
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}C2+{1:00000}.", io.netAddress, offset);
                            else
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}C2{1:00000}.", io.netAddress, offset);
                        }
                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline == true)
                        {
                            ec = 15;
                        }
                        if (io.isOffline == false)
                        {
                            ec = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }

                        if (ec == IOAPIcs.S_OK)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                ec = 12;
                            }
                            else
                            {
                                ec = IOAPIcs.S_OK;
                            }
                        }
                       
                    }
                    // Modbus
                    break;
                case (Int16)NetProtocol.MODBUS_TCP:
                case (Int16)ComProtocol.MODBUS_RTU:
                    UInt16 addr = 0;
                    UInt16 fnCode = (ushort)ModbusFunCode.HOLDING_WRITE;                    
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        addr = 448;
                    }                    
                    // Scaled to hundredths: 150 becomes 15000, which fits, but 400 would need
                    // 40000, which is outside the signed 16-bit range.
                    ec = ModFun.modWriteInt(io, ref p, addr, (Int16)Math.Round(offset * 100));
                    if (ec == IOAPIcs.S_OK)
                    {
                        ec = IOAPIcs.S_OK;
                    }
                    break;
                default:
                    ec = 13;
                    break;
            }           

            return ec;
        }
       #endregion
       #region CO_Offset

       public static Int16 GetCOOffset(CIO io, ref CmdDebug p, ref double offset)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;

           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           p.cmdName = "CO_OFFSET";
           switch (io.useProtocol)
           {
               case (Int16)NetProtocol.DCON:
               case (Int16)ComProtocol.DCON:
                   if (io.module.moduleType == ModuleType.DCON)
                   {
                       string cmd = string.Empty, rec = string.Empty;

                       if (io.module.moduleType == ModuleType.DCON)
                       {
                           // Example: netAddress 1 gives "@01CO".
                           cmd = "@" + io.netAddress.ToString("X2") + "CO";
                       }
                       p.cmd = cmd;

                       if (io.slotLocate >= 0 || io.isOffline == true)
                       {
                           ec = 15;
                       }
                       if (io.isOffline == false)
                       {
                           ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                       }

                       if (ec == IOAPIcs.S_OK)
                       {
                           p.responseTime = responseTime;
                           p.rec = rec;
                           if (rec[0] != '!')
                           {
                               ec = 12;
                           }
                           else
                           {
                               // Everything after the first three characters is parsed as an
                               // invariant-culture decimal.
                               offset = Convert.ToDouble(rec.Substring(3), CultureInfo.InvariantCulture);
                           }
                       }

                   }
                   // Modbus
                   break;
               case (Int16)NetProtocol.MODBUS_TCP:
               case (Int16)ComProtocol.MODBUS_RTU:
                   UInt16 addr = 0;
                   UInt16 fnCode = (ushort)ModbusFunCode.INPUT_READ;

                   if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                   {
                       Document.TLog(io.module.ID, p.cmdName + " not supported");

                       // Same fallback register as the CO2 offset.
                       addr = 448;
                   }

                   UInt16 regValue = 0;
                   ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
                   if (ec == IOAPIcs.S_OK)
                   {
                       // Signed hundredths: 300 gives 3.00.
                       offset = (Int16)regValue / 100.00d;
                   }

                   break;
               default:
                   ec = 13;
                   break;
           }


           return ec;
       }

       /// <summary>
       /// Writes the CO offset, using the same whole-number DCON format and hundredths Modbus
       /// scaling as the CO2 offset.
       /// </summary>
       public static Int16 SetCOOffset(CIO io, ref CmdDebug p, double offset) 
       {
            Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
            p.cmdType = (Int16)CmdDefcs.CmdType_WRITE;
            p.cmdName = "CO_OFFSET";
            switch (io.useProtocol)
            {
                case (Int16)NetProtocol.DCON:
                case (Int16)ComProtocol.DCON:
                    if (io.module.moduleType == ModuleType.DCON)
                    {
                        string cmd = string.Empty, rec = string.Empty;

                        if (io.module.moduleType == ModuleType.DCON)
                        {
                            // Examples: 3 gives "@01CO+00003.", and -4.6 rounds to "@01CO-00005.".
                            if (offset >= 0)
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}CO+{1:00000}.", io.netAddress, offset);
                            else
                                cmd = string.Format(CultureInfo.InvariantCulture, "@{0:X2}CO{1:00000}.", io.netAddress, offset);
                        }
                        p.cmd = cmd;

                        if (io.slotLocate >= 0 || io.isOffline == true)
                        {
                            ec = 15;
                        }
                        if (io.isOffline == false)
                        {
                            ec = IOAPI.doDCONCmd(io, p, ref recLen, p.cmd, ref rec, ref responseTime);
                        }

                        if (ec == IOAPIcs.S_OK)
                        {
                            p.responseTime = responseTime;
                            p.rec = rec;
                            if (rec[0] != '!')
                            {
                                ec = 12;
                            }
                            else
                            {
                                ec = IOAPIcs.S_OK;
                            }
                        }
                       
                    }
                    // Modbus
                    break;
                case (Int16)NetProtocol.MODBUS_TCP:
                case (Int16)ComProtocol.MODBUS_RTU:
                    UInt16 addr = 0;
                    UInt16 fnCode = (ushort)ModbusFunCode.HOLDING_WRITE;                    
                    if (!ModbusTool.GetModbusCmd(io, ref p, -1, 1, ref fnCode, ref addr))
                    {
                        Document.TLog(io.module.ID, p.cmdName + " not supported");
                        addr = 448;
                    }                    
                    // Example: -4.6 times 100 is -460, which is written as a signed register
                    // value.
                    ec = ModFun.modWriteInt(io, ref p, addr, (Int16)Math.Round(offset * 100));
                    if (ec == IOAPIcs.S_OK)
                    {
                        ec = IOAPIcs.S_OK;
                    }

                    break;
                default:
                    ec = 13;
                    break;
            }
           

            return ec;
        }
       #endregion
       #endregion

        #region CH Tempeture

       /// <summary>
       /// Reads how many sensors are on a port. Unlike the methods above, it treats every protocol
       /// value numerically below ComProtocol.MODBUS_RTU as DCON and everything else as Modbus, and
       /// it sets no cmdName, so p keeps whatever name it already had.
       /// </summary>
       public static Int16 GetCH_SensorCnt(CIO io, ref CmdDebug p, Int32 port, ref UInt16 sensorCnt)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
          
           if (io.useProtocol < (Int16)ComProtocol.MODBUS_RTU)
           {
               string cmd = string.Empty, rec = string.Empty;

               if (io.module.moduleType == ModuleType.DCON)
               {
                   // The port is written in hex without padding: port 2 gives "@01NS2", 10 gives
                   // "@01NSA", and 16 gives "@01NS10".
                   cmd = string.Format("@{0:X2}NS{1:X}", io.netAddress, port);
               }
               p.cmd = cmd;

               // In this group, the offline check alone decides whether anything is sent: an
               // offline module returns 15.
               if (io.isOffline == false)
               {
                   ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
               }
               else
                   ec = 15;

               if (ec == IOAPIcs.S_OK)
               {
                   p.responseTime = responseTime;
                   p.rec = rec;
                   // A leading '!' means success; any other reply gives status 12.
                   if (rec[0] == '!')
                   {
                       // The count is two hex digits after the first three characters: "!010C"
                       // gives 12.
                       sensorCnt = Convert.ToUInt16(rec.Substring(3, 2), 16);
                       ec = IOAPIcs.S_OK;
                   }
                   else
                       ec = 12;
               }
           }
           else
           {
               UInt16 fnCode = (UInt16)ModbusFunCode.INPUT_READ;
               // The counts live in one register per port starting at 80: port 0 reads 80, and
               // port 3 reads 83.
               UInt16 addr = (UInt16)(port + 80);
               UInt16 regValue = 0;
               ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
               if (ec == IOAPIcs.S_OK)
               {
                   // The register is returned unscaled and unsigned.
                   sensorCnt = regValue;
               }
           }

           return ec;
       }

       public static Int16 ReScanCH_Sensor(CIO io, ref CmdDebug p, Int32 port)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
           p.cmdType = (Int16)CmdDefcs.CmdType_WRITE;
          
           if (io.useProtocol < (Int16)ComProtocol.MODBUS_RTU)
           {

               string cmd = string.Empty, rec = string.Empty;

               if (io.module.moduleType == ModuleType.DCON)
               {
                   // Port is plain hex: port 1 gives "@01RS1".
                   cmd = string.Format("@{0:X2}RS{1:X}", io.netAddress, port);
               }
               p.cmd = cmd;

               if (io.isOffline == false)
               {
                   ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
               }
               else
                   ec = 15;

               if (ec == IOAPIcs.S_OK)
               {
                   p.responseTime = responseTime;
                   p.rec = rec;
                   // Only the first character of the reply is checked; a rescan returns no data.
                   if (rec[0] == '!')
                   {
                       ec = IOAPIcs.S_OK;
                   }
                   else
                       ec = 12;
               }
           }
           else
           {
               UInt16 addr = 0;

               // The coil is written as true at the fixed address 0 chosen above.
               ec = ModFun.modWriteSingleCoil(io, ref p, addr, true);
           }
           return ec;

       }

       /// <summary>
       /// Reads the serial number of the sensor at sensorIndex on a port as a 16-character string
       /// from either transport.
       /// </summary>
       public static Int16 GetCH_SensorSerialNo(CIO io, ref CmdDebug p, Int32 port, Int32 sensorIndex, ref string serialNo)
       {            
            Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
            p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           if(io.useProtocol < (Int16)ComProtocol.MODBUS_RTU)
           {               
                string cmd = string.Empty, rec = string.Empty;

                if (io.module.moduleType == ModuleType.DCON)
                {
                    // The port is one hex digit and the index two: port 1, index 3 gives
                    // "@01SN103".
                    cmd = string.Format("@{0:X2}SN{1:X1}{2:X2}",io.netAddress, port, sensorIndex);
                }
                p.cmd = cmd;

                if (io.isOffline == false)
                {
                    ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                }
                else
                    ec = 15;

                if (ec == IOAPIcs.S_OK)
                {
                   p.responseTime = responseTime;
                   p.rec = rec;
                    if(rec[0] == '!')
                    {
                        // Takes exactly 16 characters after the first three of the reply.
                        serialNo = rec.Substring(3, 16);
                        ec = IOAPIcs.S_OK;
                    }
                    else
                        ec = 12;
                }
           }
           else
           {
               UInt16[] regs = new UInt16[4];
               UInt16 fnCode = (UInt16)ModbusFunCode.INPUT_READ;
               // Each port has an 80-register block, four registers per sensor, starting at 160.
               // Port 1, sensor 3 gives 80 + 12 + 160 = 252, so registers 252 to 255 are read.
               UInt16 addr = (UInt16)(port * 80 + sensorIndex * 4 + 160);
               ec = ModFun.modReadRegisters(io, ref p, fnCode, addr, 4, regs);
               if (ec == IOAPIcs.S_OK)
               {
                   // The registers are printed in reverse order, four hex digits each. For
                   // example, {0x1111, 0x2222, 0x3333, 0x4444} gives "4444333322221111", the same
                   // 16-character length as the DCON result.
                   serialNo = string.Format("{0:X4}{1:X4}{2:X4}{3:X4}", regs[3], regs[2], regs[1], regs[0]);
               }
           }

            return ec;
        }

       /// <summary>
       /// Reads one sensor's analog value on a port. DCON parses a '&gt;' reply as a float, and
       /// Modbus reads a signed register in hundredths.
       /// </summary>
       public static Int16 GetCH_SensorAI(CIO io, ref CmdDebug p, Int32 port, Int32 sensorIndex, ref float ai)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
           // This method sets cmdType to -1 rather than the read constant used by the other
           // readers here.
           p.cmdType = -1;
           // Unlike the other port methods, this one names the command, prefixing the text from
           // Var.CHStr(sensorIndex).
           p.cmdName = Var.CHStr(sensorIndex) + "SENSOR_AI";
           if (io.useProtocol < (Int16)ComProtocol.MODBUS_RTU)
           {
               string cmd = string.Empty, rec = string.Empty;

               if (io.module.moduleType == ModuleType.DCON)
               {
                   // Uses the '#' prefix instead of '@': port 0, index 5 gives "#01005".
                   cmd = string.Format("#{0:X2}{1:X1}{2:X2}", io.netAddress, port, sensorIndex);
               }
               p.cmd = cmd;

               if (io.isOffline == false)
               {
                   ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
               }
               else
                   ec = 15;

               if (ec == IOAPIcs.S_OK)
               {
                   p.responseTime = responseTime;
                   p.rec = rec;
                   // A valid reading starts with '>', and the rest is parsed as an
                   // invariant-culture float: ">+025.30" gives 25.3.
                   if (rec[0] == '>')
                   {
                       ai = Convert.ToSingle(rec.Substring(1), CultureInfo.InvariantCulture);
                       ec = IOAPIcs.S_OK;
                   }
                   else
                       ec = 12;
               }
           }
           else
           {
               UInt16 fnCode = (UInt16)ModbusFunCode.INPUT_READ;
               // Readings take 20 registers per port: port 1, sensor 5 reads register 25.
               UInt16 addr = (UInt16)(port * 20 + sensorIndex);
               UInt16 regValue = 0;

               ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
               if (ec == IOAPIcs.S_OK)
               {
                   // Signed hundredths: 2530 gives 25.30, and 63536 (0xF830) becomes -2000, giving
                   // -20.00.
                   ai = (Int16)regValue / 100.00f;
               }
           }

           return ec;
       }

       public static Int16 GetCH_NewSensorCount(CIO io, ref CmdDebug p, Int32 port, ref UInt16 cnt)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           if (io.useProtocol < (Int16)ComProtocol.MODBUS_RTU)
           {

               string cmd = string.Empty, rec = string.Empty;

               if (io.module.moduleType == ModuleType.DCON)
               {
                   // Example: port 2 gives "@01NSN2".
                   cmd = string.Format("@{0:X2}NSN{1:X1}", io.netAddress, port);
               }
               p.cmd = cmd;

               if (io.isOffline == false)
               {
                   ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
               }
               else
                   ec = 15;

               if (ec == IOAPIcs.S_OK)
               {
                   p.responseTime = responseTime;
                   p.rec = rec;
                   if (rec[0] == '!')
                   {
                       // Two hex digits after the first three characters: "!0103" gives 3.
                       cnt = Convert.ToUInt16(rec.Substring(3, 2), 16);
                       ec = IOAPIcs.S_OK;
                   }
                   else
                       ec = 12;
               }
           }
           else
           {
               UInt16 fnCode = (UInt16)ModbusFunCode.INPUT_READ;
               // Port 0 reads 96 and port 3 reads 99, which places this block between the sensor
               // counts at 80 + port and the removed counts at 112 + port.
               UInt16 addr = (UInt16)(port + 96);
               UInt16 regValue = 0;
               ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
               if (ec == IOAPIcs.S_OK)
               {
                   cnt = regValue;
               }
              
           }

           return ec;
       }

       /// <summary>
       /// Reads the serial number of a newly detected sensor. It follows GetCH_SensorSerialNo but
       /// uses the "SNN" command and a register block starting at 752.
       /// </summary>
       public static Int16 GetCH_NewSensorSerialNo(CIO io, ref CmdDebug p, Int32 port, Int32 sensorIndex, ref string serialNo)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           if(io.useProtocol < (Int16)ComProtocol.MODBUS_RTU)
           {               
                string cmd = string.Empty, rec = string.Empty;

                if (io.module.moduleType == ModuleType.DCON)
                {
                    // Example: port 0, index 2 gives "@01SNN002".
                    cmd = string.Format("@{0:X2}SNN{1:X1}{2:X2}",io.netAddress, port, sensorIndex);
                }
                p.cmd = cmd;

                if (io.isOffline == false)
                {
                    ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                }
                else
                    ec = 15;

                if (ec == IOAPIcs.S_OK)
                {
                   p.responseTime = responseTime;
                   p.rec = rec;
                    if(rec[0] == '!')
                    {
                        // Takes exactly 16 characters after the first three of the reply.
                        serialNo = rec.Substring(3, 16);
                        ec = IOAPIcs.S_OK;
                    }
                    else
                        ec = 12;
                }
           }
           else
           {
               UInt16[] regs = new UInt16[4];
               UInt16 fnCode = (UInt16)ModbusFunCode.INPUT_READ;
               // Port 0, sensor 2 gives 0 + 8 + 752 = 760, so registers 760 to 763 are read.
               UInt16 addr = (UInt16)(port * 80 + sensorIndex * 4 + 752);
               ec = ModFun.modReadRegisters(io, ref p, fnCode, addr, 4, regs);
               if (ec == IOAPIcs.S_OK)
               {
                   // The same reversed four-register layout as GetCH_SensorSerialNo produces a
                   // 16-character string.
                   serialNo = string.Format("{0:X4}{1:X4}{2:X4}{3:X4}", regs[3], regs[2], regs[1], regs[0]);
               }
           }
           
            return ec;
        }

       public static Int16 AssignedCH_SensorIndex(CIO io, ref CmdDebug p, Int32 port, Int32 tempIndex, Int32 sensorIndex)
       {
            Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
            p.cmdType = (Int16)CmdDefcs.CmdType_WRITE;
           if(io.useProtocol < (Int16)ComProtocol.MODBUS_RTU)
           {               
                string cmd = string.Empty, rec = string.Empty;

                if (io.module.moduleType == ModuleType.DCON)
                {
                    // Fields are one hex digit for the port and two each for the indexes: port 1,
                    // tempIndex 2, sensorIndex 10 gives "@01AS1020A".
                    cmd = string.Format("@{0:X2}AS{1:X1}{2:X2}{3:X2}",io.netAddress, port, tempIndex, sensorIndex);
                }
                p.cmd = cmd;

                if (io.isOffline == false)
                {
                    ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
                }
                else
                    ec = 15;

                if (ec == IOAPIcs.S_OK)
                {
                   p.responseTime = responseTime;
                   p.rec = rec;
                    // Only the leading '!' of the reply is checked.
                    if(rec[0] == '!')
                    {
                        ec = IOAPIcs.S_OK;
                    }
                    else
                        ec = 12;
                }
           }
           else
           {
               // Slots use 20 registers per port from 512: port 1, tempIndex 2 gives 512 + 20 + 2
               // = 534. This matches the per-port stride used for readings in GetCH_SensorAI.
               UInt16 addr = (UInt16)(512 + port * 20 + tempIndex);

               // sensorIndex is narrowed to Int16 and written as one register value.
               ec = ModFun.modWriteInt(io, ref p, addr, (Int16)sensorIndex);
           }

            return ec;
        }

       public static Int16 GetCH_RemoveSensorCount(CIO io, ref CmdDebug p, Int32 port, ref UInt16 cnt)
       {
           Int16 ec = IOAPIcs.S_OK, recLen = 0, responseTime = 0;
           p.cmdType = (Int16)CmdDefcs.CmdType_READ;
           if (io.useProtocol < (Int16)ComProtocol.MODBUS_RTU)
           {

               string cmd = string.Empty, rec = string.Empty;

               if (io.module.moduleType == ModuleType.DCON)
               {
                   // Example: port 1 gives "@01NSR1".
                   cmd = string.Format("@{0:X2}NSR{1:X1}", io.netAddress, port);
               }
               p.cmd = cmd;

               if (io.isOffline == false)
               {
                   ec = IOAPI.doDCONCmd(io, p, ref recLen, cmd, ref rec, ref responseTime);
               }
               else
                   ec = 15;

               if (ec == IOAPIcs.S_OK)
               {
                   p.responseTime = responseTime;
                   p.rec = rec;
                   if (rec[0] == '!')
                   {
                       // Two hex digits after the first three characters: "!0101" gives 1.
                       cnt = Convert.ToUInt16(rec.Substring(3, 2), 16);
                       ec = IOAPIcs.S_OK;
                   }
                   else
                       ec = 12;
               }
           }
           else
           {
               UInt16 fnCode = (UInt16)ModbusFunCode.INPUT_READ;
               // Port 2 reads register 114.
               UInt16 addr = (UInt16)(port + 112);
               UInt16 regValue = 0;
               ec = ModFun.modReadInt(io, ref p, fnCode, addr, ref regValue);
               if (ec == IOAPIcs.S_OK)
               {
                   // The count is returned unscaled.
                   cnt = regValue;
               }
           }

           return ec;
       }
        #endregion


    }
}
