// Part of the replacement for the S7.Net library (the S7netplus package), which no registry here
// serves. It holds only the types that Connection.S7 uses, written from its callers.
namespace S7.Net;

public enum CpuType
{
    S7200,
    S7300,
    S7400,
    S71200,
    S71500
}

/// <summary>
/// Memory areas; the value is the area code sent on the wire.
/// </summary>
public enum DataType
{
    DataBlock = 0x84
}

public enum VarType
{
    Bit,
    Byte,
    Word,
    DWord,
    Int,
    DInt,
    Real,
    LReal,
    String,
    S7String,
    Timer,
    DateTime,
    DateTimeLong
}

/// <summary>
/// What went wrong in a <see cref="PlcException"/>.
/// </summary>
public enum ErrorCode
{
    /// <summary>Connecting failed, or the connection broke or was not open.</summary>
    ConnectionError,
    /// <summary>The PLC refused a read.</summary>
    ReadData,
    /// <summary>The PLC refused a write.</summary>
    WriteData,
    /// <summary>An address or a variable type that is not supported.</summary>
    WrongVarFormat
}

public class PlcException(ErrorCode errorCode, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public ErrorCode ErrorCode { get; } = errorCode;
}

/// <summary>
/// Reinterprets the bits of a value as another type of the same size.
/// </summary>
public static class Conversion
{
    public static float ConvertToFloat(this uint input) => BitConverter.UInt32BitsToSingle(input);

    public static short ConvertToShort(this ushort input) => unchecked((short)input);

    public static int ConvertToInt(this uint input) => unchecked((int)input);

    public static uint ConvertToUInt(this int input) => unchecked((uint)input);

    public static uint ConvertToUInt(this float input) => BitConverter.SingleToUInt32Bits(input);

    public static ushort ConvertToUshort(this short input) => unchecked((ushort)input);
}
