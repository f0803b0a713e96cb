using S7.Net;

namespace Connection.S7;

/// <summary>
/// Lookups compare against the lower-case names in the first column. GetTypeLength returns the
/// fourth column.
/// </summary>
public static class TypeHelper
{
    /// <summary>
    /// TIA 中的 S7 类型到 C# 类型的映射
    /// </summary>
    /// <remarks>
    /// Item1: TIA 类型
    /// Item2: C# 类型
    /// Item3: VarType
    /// Item4: 长度
    /// </remarks>
    public static readonly (string, Type, VarType, int)[] TypeMap =
    new (string, Type, VarType, int)[]
    {
        ("bool", typeof(bool), VarType.Bit, 1), // S7 Bool
        ("byte", typeof(byte), VarType.Byte, 1), // S7 Byte
        ("word", typeof(ushort), VarType.Word, 2), // S7 Word
        ("dword", typeof(uint), VarType.DWord, 4), // S7 DWord
        ("sint", typeof(sbyte), VarType.Byte, 1), // S7 SInt (signed byte)
        ("int", typeof(short), VarType.Int, 2), // S7 Int (signed word)
        ("dint", typeof(int), VarType.DInt, 4), // S7 DInt (signed dword)
        ("usint", typeof(byte), VarType.Byte, 1), // S7 USInt (unsigned byte)
        ("uint", typeof(ushort), VarType.Word, 2), // S7 UInt (unsigned WORD)
        ("udint", typeof(uint), VarType.DWord, 4), // S7 UDInt (unsigned DWORD)
        ("real", typeof(float), VarType.Real, 4), // S7 Real
        ("lreal", typeof(double), VarType.LReal, 8), // S7 LReal
        ("string", typeof(string), VarType.String, 255), // S7 String
        ("char", typeof(char), VarType.Byte, 1), // S7 Char
        ("time", typeof(TimeSpan), VarType.Timer, 8), // S7 Time
        ("date", typeof(DateTime), VarType.DateTime, 8), // S7 Date
        ("time_of_day", typeof(TimeSpan), VarType.DateTime, 8), // S7 Time_Of_Day
        ("date_and_time", typeof(DateTime), VarType.DateTimeLong, 8), // S7 Date_And_Time
        ("char[]", typeof(char), VarType.Byte, 8)
    };

    public static readonly List<TypeMappingItem> TypeMappingItems = TypeMap
                                                                   .Select(t => new TypeMappingItem(t)).ToList();

    public static Type ConvertTiaTypeToCSharpType(string tiaType)
    {
        // Null returns null here, while an empty string still throws in ConvertTiaTypeToTypes.
        if (tiaType == null) return null;
        return ConvertTiaTypeToTypes(tiaType).Item1;
    }

    /// <summary>
    /// 根据 TIA 类型获取 VarType。
    /// </summary>
    public static VarType ConvertTiaTypeToVarType(string tiaType)
    {
        return ConvertTiaTypeToTypes(tiaType).Item2;
    }

    /// <summary>
    /// 获取指定类型的长度。
    /// </summary>
    public static int GetTypeLength(string type)
    {
        // Exact, case-sensitive match. An unknown name yields the default tuple, so the result is
        // 0.
        var result = TypeMap.FirstOrDefault(t => t.Item1 == type);
        return result.Item4;
    }

    /// <summary>
    /// 将 TIA 类型转换为对应的 C# 类型和 VarType。
    /// </summary>
    /// <devdoc>
    /// 这段代码可能不适用于字节数组类型（char[]），因为它的映射可能依赖于长度或多个维度。
    /// 目前将其视为字节数组处理。
    /// </devdoc>
    public static (Type, VarType) ConvertTiaTypeToTypes(string tiaType)
    {
        if (string.IsNullOrEmpty(tiaType))
            throw new ArgumentException("TIA type cannot be null or empty.", nameof(tiaType));

        // Lower-casing lets "Real" and "REAL" match the table.
        var lowerTiaType = tiaType.ToLower();

        var match = TypeMap.FirstOrDefault(t => t.Item1 == lowerTiaType);
        
        // FirstOrDefault returns an all-default tuple when nothing matches. Every unknown name
        // therefore maps to (object, String).
        if (match is { Item1: null, Item2: null, Item3: 0, Item4: 0 })
        {
            return (typeof(object), VarType.String);
        }

        return (match.Item2, match.Item3);
    }
}

public class TypeMappingItem
{
    public string TiaType { get; set; }
    public Type CSharpType { get; set; }
    public VarType VarType { get; set; }
    public int BitLength { get; set; }

    public TypeMappingItem((string, Type, VarType, int) tuple)
    {
        TiaType = tuple.Item1;
        CSharpType = tuple.Item2;
        VarType = tuple.Item3;
        BitLength = tuple.Item4;
    }

    public override string ToString()
    {
        return TiaType;
    }
}
