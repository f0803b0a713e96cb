/*
 * Checks the static helpers: the two-way map between device names and S7.Net CpuType values, the
 * lookups from TIA type names to C# types, VarType and byte length, and the Utils functions. Utils
 * reads big-endian values, builds and parses S7 string bytes, and splits and parses offsets.
 * Values come from hand-built byte arrays, and the out-of-range cases pick positions just past the
 * end of a 15-byte array.
 */
using Connection.S7;
using S7.Net;

namespace Connection.S7.Tests;

/// <summary>
/// DeviceCpuMapping, TypeHelper and Utils.
/// </summary>
public class HelperTests
{
    [Fact]
    public void DeviceCpuMapping_MapsBothWays_AndRefusesUnknowns()
    {
        // Every listed name must survive the round trip through CpuType and back.
        foreach (var name in DeviceCpuMapping.DeviceList)
            Assert.Equal(name, DeviceCpuMapping.GetDeviceNameFromCpuType(DeviceCpuMapping.GetCpuTypeFromDeviceName(name)));
        Assert.Equal(CpuType.S71200, DeviceCpuMapping.GetCpuTypeFromDeviceName("S7-1200"));

        // Names match only in their exact case, and a CpuType with no name throws.
        Assert.Throws<ArgumentException>(() => DeviceCpuMapping.GetCpuTypeFromDeviceName("s7-1200"));
        Assert.Throws<ArgumentException>(() => DeviceCpuMapping.GetDeviceNameFromCpuType((CpuType)99));
    }

    [Fact]
    public void TypeHelper_LooksUpInAnyCase_AndFallsBackForUnknownNames()
    {
        // Type names match in any case.
        Assert.Equal((typeof(float), VarType.Real), TypeHelper.ConvertTiaTypeToTypes("REAL"));
        Assert.Equal(typeof(ushort), TypeHelper.ConvertTiaTypeToCSharpType("UInt"));
        Assert.Equal(VarType.Word, TypeHelper.ConvertTiaTypeToVarType("uint"));
        Assert.Equal(VarType.Byte, TypeHelper.ConvertTiaTypeToVarType("sint"));
        Assert.Equal((typeof(char), VarType.Byte), TypeHelper.ConvertTiaTypeToTypes("char"));
        Assert.Equal(1, TypeHelper.GetTypeLength("char"));
        // An unknown name falls back to object and VarType.String with a length of 0, while null
        // gives null and an empty string throws.
        Assert.Equal((typeof(object), VarType.String), TypeHelper.ConvertTiaTypeToTypes("unknown"));
        Assert.Null(TypeHelper.ConvertTiaTypeToCSharpType(null!));
        Assert.Throws<ArgumentException>(() => TypeHelper.ConvertTiaTypeToTypes(""));

        Assert.Equal(2, TypeHelper.GetTypeLength("uint"));
        Assert.Equal(8, TypeHelper.GetTypeLength("lreal"));
        Assert.Equal(0, TypeHelper.GetTypeLength("unknown"));
    }

    [Fact]
    public void Utils_ReadsBigEndianValues_AndChecksTheRange()
    {
        byte[] bytes = [0x80, 0x01, 0x02, 0x3F, 0x80, 0x00, 0x00, 0x40, 0x04, 0, 0, 0, 0, 0, 0];

        // 0x80 has only bit 7 set.
        Assert.True(Utils.GetBit(bytes, 0, 7));
        Assert.False(Utils.GetBit(bytes, 0, 0));
        // From index 1: 0x0102 is 258, and four bytes give 0x01023F80.
        Assert.Equal(258, Utils.GetShort(bytes, 1));
        Assert.Equal(0x0102_3F80, Utils.GetInt(bytes, 1));
        // 0x3F800000 is 1.0f, and 0x4004000000000000 starting at index 7 is 2.5 as a double.
        Assert.Equal(1.0f, Utils.GetFloat(bytes, 3));
        Assert.Equal(2.5, Utils.GetDouble(bytes, 7));

        // The array holds 15 bytes, so a read that would go past index 14 throws. A short at 14, a
        // float at 12 and a double at 8 each need one byte more than is left.
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetBit(bytes, 15, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetBit(bytes, 0, 8));
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetShort(bytes, 14));
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetInt(bytes, -1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetFloat(bytes, 12));
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetDouble(bytes, 8));
        Assert.Throws<ArgumentNullException>(() => Utils.GetShort(null!, 0));
    }

    [Fact]
    public void Utils_BuildsAndParsesS7Strings()
    {
        // The header is the maximum length, then the used length, then the text.
        Assert.Equal(new byte[] { 10, 2, 0x41, 0x42 }, Utils.ConvertStringToByteArray("AB", 10));
        Assert.Equal(new byte[] { 254, 2, 0x41, 0x42 }, Utils.GetPLCStringByteArray("AB"));
        // the lengths count UTF-8 bytes
        Assert.Equal(new byte[] { 10, 3, 0x41, 0xC3, 0xA9 }, Utils.ConvertStringToByteArray("Aé", 10));
        Assert.Equal(new byte[] { 254, 3, 0x41, 0xC3, 0xA9 }, Utils.GetPLCStringByteArray("Aé"));
        // A WString header uses two bytes each for a maximum of 0x01FC (508) and the length 1,
        // followed by 'A' in big-endian UTF-16.
        Assert.Equal(new byte[] { 0x01, 0xFC, 0x00, 0x01, 0x00, 0x41 }, Utils.GetPLCWStringByteArray("A"));
        // Text longer than the maximum is cut to it, a maximum above 254 is capped at 254, and a
        // negative one throws.
        Assert.Equal(new byte[] { 3, 3, 0x48, 0x45, 0x4C }, Utils.ConvertToS7StringByteArray("HELLO", 3));
        Assert.Equal(254, Utils.ConvertToS7StringByteArray("A", 300)[0]);
        Assert.Throws<ArgumentException>(() => Utils.ConvertToS7StringByteArray("A", -1));

        // Parsing starts at the given index, here 1, where the header 10, 2 begins.
        Assert.Equal("AB", Utils.ParseS7String([0, 10, 2, 0x41, 0x42], 1));
        // A length that runs past the data, or a header with no length byte, throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.ParseS7String([10, 5, 0x41], 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.ParseS7String([10], 0));
    }

    [Fact]
    public void Utils_SplitsAndParsesOffsets()
    {
        Assert.Equal((12, 3), Utils.SplitOffset("12.3"));
        // SplitOffset needs a dot, so "12" throws.
        Assert.Throws<IndexOutOfRangeException>(() => Utils.SplitOffset("12"));

        // A DBX prefix and surrounding spaces are accepted, and with no dot the bit is 0.
        Assert.True(Utils.TryParseOffset("DBX55.5", out var byteOffset, out var bitOffset));
        Assert.Equal((55, 5), (byteOffset, bitOffset));
        Assert.True(Utils.TryParseOffset(" 55 ", out byteOffset, out bitOffset));
        Assert.Equal((55, 0), (byteOffset, bitOffset));

        Assert.False(Utils.TryParseOffset("", out _, out _));
        Assert.False(Utils.TryParseOffset("DBX", out _, out _));
        Assert.False(Utils.TryParseOffset("-1.0", out _, out _));
        // A bit above 7 fails, and the out value is reset to 0.
        Assert.False(Utils.TryParseOffset("1.8", out _, out bitOffset));
        Assert.Equal(0, bitOffset);
    }
}
