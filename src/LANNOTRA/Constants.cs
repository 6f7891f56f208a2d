/*
 * Gives every constant name the library's files use a value from one shared numbering, so a value
 * returned under one name can be tested against another: CommuIO.SP_PROTOCOL_MODBUS_RTU,
 * Protocol_Idx.MODBUS_RTU and CProtocol.Modbus_RTU all equal 1. The groups hold protocols, module
 * types, error codes, command types, Modbus function codes and addresses, input range codes and
 * event levels. Nothing here holds state. Var alone adds helpers: the invariant format provider
 * and the channel and alarm-level prefixes used in command names.
 */
using System;
using System.Globalization;

// The files name one value in many dialects; each name here takes the value its meaning has everywhere:
//   protocol (io.useProtocol): 0 DCON, -1 the second DCON label of a switch, 1 Modbus RTU, 2 Modbus TCP, 3 Modbus ASCII;
//   module type: -1 a module addressed on its own (no S{slot} in its commands);
//   error codes (DCON): 0 OK, 4 bad parameter, 12 reply not as expected, 13 protocol not supported,
//     15 no reply / no stored offline command, 17 module not supported, 19 under range, 20 over range;
//   command type: -1 none, 10 read, 11 write.
namespace LANNOTRA
{
    // ---- protocols ----
    public static class CommuIO
    {
        /// <summary>
        /// With SP_PROTOCOL_DCON this gives DCON two values, 0 and -1; a new protocol number must
        /// differ from both.
        /// </summary>
        public const short SP_PROTOCOL_EXT_DCON = -1;
        public const short SP_PROTOCOL_DCON = 0;
        public const short SP_PROTOCOL_MODBUS_RTU = 1;
        public const short SP_PROTOCOL_MODBUS_ASCII = 3;
    }
    /// <summary>
    /// MODBUS_TCP equals CIO.PROTOCOL_TYPE.TCP_MODBUS, the value the example's "tcp" mode sets.
    /// </summary>
    public static class Protocol_Idx
    {
        public const short DCON_LIKE_Macro = -1;
        public const short DCON = 0;
        public const short MODBUS_RTU = 1;
        public const short MODBUS_TCP = 2;
    }
    public static class TProtocolStatus
    {
        public const short TDCON_MODBUS_PROTOCOL = -1;
        public const short TDCON_PROTOCOL = 0;
        public const short TMODBUS_PROTOCOL = 1;
        public const short TTCP_MODBUS_PROTOCOL = 2;
    }
    public static class UseProtocol
    {
        public const short CURRENT = -1;
        public const short USE_DCON = 0;
        public const short USE_RTU = 1;
        public const short RTU = 2;
    }
    public static class EnumProtocol
    {
        public const short OffLine = -1;
        public const short NoUseCmdPassword = 0;
        public const short Modbus = 1;
        public const short ModbusASCII = 3;
    }
    public static class ProtocolSpec
    {
        public const short PROTOCOL_NORMAL = 0;
    }
    /// <summary>
    /// The member order follows the example's mode list dcon, rtu, tcp, ascii, so the list index
    /// cast to CProtocol names the mode.
    /// </summary>
    public enum CProtocol { DCON = 0, Modbus_RTU = 1, Modbus_TCP = 2, Modbus_ASCII = 3 }
    public enum NetProtocol { DCON = 0, MODBUS_TCP = 2 }
    public enum ComProtocol { DCON = -1, MODBUS_RTU = 1 }
    public enum PROTOCOL { DCON = 0, DSC = 1, ASCII = 3 }
    public enum ProtocolType { utpDefault = -1, utpDCON = 0, utpModbusRTU = 1, utpModbusASC = 3 }
    public enum DATACOMPRESS { UNKNOW_PROTOCOL = -1, DCON = 0, MODBUS_RTU = 1, MODBUS_TCP = 2 }

    // ---- module types ----
    public static class ModuleType
    {
        /// <summary>
        /// Every member is -1, which CIO.MODULE_TYPE.D2K_ASCII and the default of
        /// IOModule.moduleType also hold.
        /// </summary>
        public const short DCON = -1;
        public const short Remote = -1;
        public const short tDCON = -1;
        public const short COMMON = -1;
        public const short MODULE_NORMAL = -1;
    }
    public static class MT { public const short DCON = -1; }
    public static class ModHardware { public const short GENERAL_MODULE = -1; }
    public static class EnumIoType { public const short Remote8K = -1; }
    public static class DCON
    {
        public const short FourBase = -1;
        public const short FourSeries = -1;
    }
    public enum MODULE { PC = -1 }
    public enum TModuleType { TDCON = -1 }
    public enum eMODULETYPE { EMODULE_I87K = -1 }
    public enum D2kModuleType { A61 = -1 }

    // ---- error codes ----
    public static class Err
    {
        public const short OK = 0;
        public const short Success = 0;
        /// <summary>
        /// Distinct names share codes here, e.g. WrongCmdFormat and DIO_DUTY_RET_ERROR are both 12,
        /// so a returned 12 does not tell which name it came from.
        /// </summary>
        public const short WrongCmdFormat = 12;
        public const short DIO_DUTY_RET_ERROR = 12;
        public const short WrongProtocol = 13;
        public const short UN_EXIST_CMD = 13;
        public const short OFFLINE_CMD_NOT_READY = 15;
        /// <summary>
        /// 4 is the bad-parameter code, the same as ErrorCode.DataError and Var.ERR_AI_DISABLE.
        /// </summary>
        public const short DIO_ENABLE_DI_16BIT_OVERFLOW = 4;
    }
    public static class RetCode
    {
        public const short Ok = 0;
        public const short RetErr_OK = 0;
        public const short ErrBaud = 12;
        public const short RetErr_IllegalCmd = 12;
        public const short ErrProtocol = 13;
        public const short RetErr_ProtocolNotSupported = 13;
        public const short ErrNoReal = 15;
        public const short RetErr_UpdateConfigFail = 15;
    }
    public static class TErrorHandle
    {
        public const short CALL_FUNCTION_SUCCESS = 0;
        public const short FUNCTION_NOT_ACTIVED = 12;
        public const short CMD_NOT_SUPPORT_ERROR = 13;
        public const short READ_GROUP_FAIL = 15;
        public const short WRITE_GROUP_FAIL = 15;
        /// <summary>
        /// -1 lies outside the error table, so a caller testing rc == 0 counts it as a failure like
        /// any other nonzero code.
        /// </summary>
        public const short FUNCTION_NOT_CALL = -1;
    }
    public static class IOAPIcs { public const short S_OK = 0; }
    public static class IOServer
    {
        public const short NoError = 0;
        public const short BadResponse = 12;
        public const short NotSupport = 13;
        public const short ItemNotFound = 15;
        /// <summary>
        /// The nested enum keeps the shared protocol numbering: its two DCON members take the two
        /// DCON values, -1 and 0.
        /// </summary>
        public enum Protocol { DCON_32bit = -1, DCON_16bit = 0, Modbus_RTU = 1, Modbus_HA = 2 }
    }
    public enum ErrorCode
    {
        Success = 0, DataError = 4, ResponseFormatError = 12, UnknowFormat = 13,
        /// <summary>
        /// The only enum with the range codes: 19 for a reading under range and 20 for over range.
        /// </summary>
        OffLineNoSendCmd = 15, ModuleIAUDOR = 19, ModuleIAODOR = 20
    }
    public enum E_ProtocolError { Err_NoError = 0, Err_Res_Wrong = 12, Err_Os_Code = 12, Err_NotSupport = 13, Err_OffLine = 15 }
    public enum COMMU_ERROR_CODE
    {
        NO_ERROR = 0, COMMU_SLOT_CRC_ERROR = 7, COMMU_TRANSMISSION_ERROR = 12, ERROR_NOT_SUPPORT = 13
    }
    public enum ERROR
    {
        Cmd_protocol_dcon = 10, ReturnWrongCheckSum = 12, ReturnWrongNumber = 12,
        Cmd_protocol_not_supported = 13, NotSupportProtocol = 13, Cmd_address_offline = 15
    }
    public enum SET_ERROR { NO_SET_ERROR = 0, SET_WRONG_DATA = 4, CMD_DCON_SKIP_ERROR = 12, SET_BAD_PROTOCOL = 13, SET_OFFLINE_NO_CMD = 15 }
    public enum eRANGE { EAPI_ERR_NO_ERROR = 0, EAPI_ERR_RECV = 12, EAPI_ERR_SET = 15 }

    // ---- command types (p.cmdType) ----
    public static class TCommandType
    {
        /// <summary>
        /// These go into CmdDebug.cmdType, whose constants CMD_READ and CMD_WRITE are the same 10
        /// and 11 and whose default -1 is none.
        /// </summary>
        public const short TREAD = 10;
        public const short TWRITE = 11;
        public const short TCHANGE = 12;
    }
    public enum CmdDefcs { CmdType_READ = 10, CmdType_WRITE = 11 }
    public enum CmdTypeID { GET_PARAM = 10, SET_PARAM = 11, SYNC_PWM = 12 }
    public enum CmdType { writecmd = 11, indirectcmd = 30, CMD_TYPE_DO = 31, CMD_TYPE_CM = 32, CMD_TYPE_SY = 33 }
    public enum D2kCmdType
    {
        /// <summary>
        /// NOCMD -1 is the none value of command type; the other members use values outside the
        /// read and write pair.
        /// </summary>
        NOCMD = -1, DO_POWERON_SAFE_SLOT = 20, CH_SIMPLE_AI_HI_LOW_ALARM_LIMIT = 21,
        SIMPLE_AI_ENABLE_ALARM_MODE = 22, CH_ENABLE_AI_ALARM_MODE = 23
    }
    public static class Define
    {
        public enum ModuleCmdType { NoType = -1, GET = 10, SET = 11, CLEAR = 12 }
    }

    // ---- Modbus function codes, addresses and kinds ----
    public enum ModbusFunCode { HOLDING_READ = 3, INPUT_READ = 4, HOLDING_WRITE = 6 }
    public enum eModbusFun { FUN_READ_COILS = 1, FUN_READ_HOLDING = 3, FUNREAD_INPUT = 4, FUN_WRITE_SINGLE_COIL = 5, FUN_WRITE_MULT_COILS = 15 }
    public enum ModbF { READ_COIL_STATUS = 1, FORCE_MULTIPLE_COILS = 15 }
    public enum FunctionCode { READ_COILS = 1, WRITE_SINGLE_COIL = 5 }
    /// <summary>
    /// Function 3 reads holding registers and 6 writes a single one.
    /// </summary>
    public enum E_ModbusTool { READ = 3, WRITE = 6 }
    /// <summary>
    /// These are Modbus register addresses in hex, used as values rather than as function codes.
    /// </summary>
    public enum E_Modbus7xxx { ModuleChannelSelected = 0x01D4, CJCTemperatureOffset_r = 0x01DA }
    public enum E_ModbusIC7000 { CJCTemperature_r = 0x0080 }
    public enum eModbusDeviceAddr { DO_SAFE_VALUE = 0x0080 }
    public enum CmdAddress { ModbusCmdHead4 = 0 }
    public enum eRWB { eBIT = 1 }
    public enum eLATCH { ELATCH_LO = 0, ELATCH_HI = 1 }
    public enum AI_HiLo { LowAlarm = 0, HiAlarm = 1 }
    public enum ReadFormat { engUnits = 0, twosComplement = 1, hexadecimal = 2 }
    /// <summary>Modbus reference kinds: 0x coils, 1x inputs, 3x input registers, 4x holding registers.</summary>
    public enum position { q0x = 0, q1x = 1, q3x = 3, q4x = 4 }

    /// <summary>Input range codes by name; the unnamed codes stand as literals beside them.</summary>
    public enum rIndex
    {
        /// <summary>
        /// The named codes are not contiguous, e.g. 0x08 jumps to 0x0D and 0x2F to 0x84, so a code
        /// can't be derived from a name's position.
        /// </summary>
        _4_20mA_ = 0x07, _0_10V_ = 0x08, _0_20mA_ = 0x0D,
        _J_Type_ = 0x0E, _K_Type_ = 0x0F, _T_Type_ = 0x10, _E_Type_ = 0x11, _R_Type_ = 0x12,
        _S_Type_ = 0x13, _B_Type_ = 0x14, _N_Type_ = 0x15, _C_Type_ = 0x16, _L_Type_ = 0x17,
        _Pt100α385 = 0x2E, _Pt100α392 = 0x2F,
        _Pt1000α385 = 0x84, _BaloniNi1000 = 0x85, _YSI_400 = 0x86,
        _Cu100α385 = 0x87, _Cu100α392 = 0x88, _Cu1000a385 = 0x89,
        _test_1mv_ = 0xF0, _test_2_5_v_ = 0xF1, _test_13_3_v_ = 0xF2
    }

    // ---- event levels ----
    public static class EventLevel { public const int EVENT_WARNING = 2; }
    public static class WarningLevel { public const int ERROR = 3; }
    public enum IOCType { ERROR_RECIEVED = 3 }
    public enum EVENTTYPE { APLLOG = 1 }
    public enum FishForkType { NONE = 0, FIRST_SETUP = 1 }

    /// <summary>Shared values and helpers of the library.</summary>
    public static class Var
    {
        /// <summary>
        /// Var repeats the shared error codes 0, 4, 12, 13 and 15 under its own names.
        /// </summary>
        public const short OK = 0;
        public const short ERR_AI_DISABLE = 4;
        public const short ERR_Ans_prefix = 12;
        public const short ERR_Write_Protect = 12;
        public const short ERR_IO_Port_Prefix = 13;
        public const short ERR_IO_SLOT_IO_ERR = 15;

        /// <summary>
        /// Protocol numbers: 0 DCON, 1 Modbus RTU, 2 the Modbus TCP value.
        /// </summary>
        public const short DCON_Vxxx_ASCII = 0;
        public const short MODBUS_RTU = 1;
        public const short MODBUS_WIN = 2;

        /// <summary>
        /// AI and AIU carry the module-type value -1, RD and RW the read and write command types.
        /// </summary>
        public const short AI = -1;
        public const short AIU = -1;
        public const short RD = 10;
        public const short RW = 11;

        public const int RCL = 1024;
        public const int commandSzieMax = 1024;
        public const char D_CorrectHead = '!';

        // io.module.dioConfig: bit 0 DI reverse, bit 2 the 32-bit DI counter; enable values: bit 0 DI0-15, bit 1 DI16-31
        public const int dioChIndex_DI_Reverse = 0;
        public const int dioIndex_DIScarpQuadCntEn = 2;
        /// <summary>
        /// Enable values combine: 1 for DI0-15 plus 2 for DI16-31 gives 3 for all 32 inputs.
        /// </summary>
        public const int dioCfg_DI_ScarpQuadCntEn0 = 1;
        public const int dioCfg_DI_ScarpQuadCntEn1 = 2;

        /// <summary>
        /// Invariant culture keeps number text independent of the machine's locale, so 1.5 formats
        /// and parses with a dot even where the comma is the decimal separator.
        /// </summary>
        public static readonly IFormatProvider provider = CultureInfo.InvariantCulture;
        /// <summary>
        /// Indexed by the 0 and 1 of AI_HiLo or eLATCH: LowAlarm picks "LOW_", HiAlarm picks
        /// "HIGH_".
        /// </summary>
        public static readonly string[] HiLoStr = { "LOW_", "HIGH_" };

        /// <summary>The channel's prefix in command names: "" for -1 (all channels), else "CH{n}_".</summary>
        public static string CHStr(int ch)
        {
            // For example CHStr(3) gives "CH3_" and CHStr(-1) gives "", so a name built from it
            // covers one channel or, unprefixed, all of them.
            return ch == -1 ? string.Empty : "CH" + ch + "_";
        }
    }
}
