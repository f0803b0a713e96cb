using Connection.S7;
using S7.Net;

namespace Connection.S7.Tests;

/// <summary>
/// Single nodes through S7Plc.WriteNode, WriteNodeAsync and ReadNode.
/// </summary>
public class ReadWriteTests : PlcTestBase
{
    [Fact]
    public void WriteNode_ThenReadNode_RoundTripsIntAndBool()
    {
        var number = S7PlcNode.Create("Number", "Int", 1, "10");
        var flag = S7PlcNode.Create("Flag", "Bool", 1, "12.3");

        Assert.True(Plc.WriteNode(number, (short)300));
        Assert.True(Plc.WriteNode(flag, true));

        Assert.Equal((short)300, Plc.ReadNode<short>(number));
        Assert.True(Plc.ReadNode<bool>(flag));
        // 300 is 0x012C, stored high byte first, and the flag at 12.3 sets bit 3 of byte 12,
        // giving 0x08.
        Assert.Equal(new byte[] { 0x01, 0x2C }, Db1[10..12]);
        Assert.Equal(0x08, Db1[12]);
    }

    public static TheoryData<string, string, object, byte[]> Values => new()
    {
        { "Real", "Real", 1.5f, [0x3F, 0xC0, 0x00, 0x00] },
        { "Int", "Int", (short)-2, [0xFF, 0xFE] },
        { "UInt", "UInt", (ushort)500, [0x01, 0xF4] },
        { "DInt", "DInt", -70000, [0xFF, 0xFE, 0xEE, 0x90] },
        { "UDInt", "UDInt", 4000000000u, [0xEE, 0x6B, 0x28, 0x00] },
        { "Double", "LReal", 2.5, [0x40, 0x04, 0, 0, 0, 0, 0, 0] },
        { "String", "String", "AB", [10, 2, 0x41, 0x42] }
    };

    [Theory]
    [MemberData(nameof(Values))]
    public void WriteNode_StoresThePlcBytesAndReadsBack(string writeType, string readType, object value, byte[] plcBytes)
    {
        // With BitLength 10, the string row's first byte is 10, followed by the length 2 and the
        // characters.
        var node = new S7PlcNode { Title = "Value", Type = writeType, Db = 1, Offset = "20", BitLength = 10 };

        Assert.True(Plc.WriteNode(node, value));

        Assert.Equal(plcBytes, Db1[20..(20 + plcBytes.Length)]);
        // Rows such as Double/LReal write under one type name and read under another, so Type is
        // changed between the calls.
        node.Type = readType;
        Assert.Equal(value, Plc.ReadNode<object>(node));
    }

    [Fact]
    public async Task WriteNodeAsync_DateTime_ReadsBackAsDateAndTime()
    {
        var node = S7PlcNode.Create("Stamp", "DateTime", 1, "40");
        var stamp = new DateTime(2024, 5, 6, 7, 8, 9, 123);

        Assert.True(await Plc.WriteNodeAsync(node, stamp));

        // 123 ms as 123,000,000 ns, big-endian
        Assert.Equal(new byte[] { 0x07, 0xE8, 5, 6, 1, 7, 8, 9, 0x07, 0x54, 0xD4, 0xC0 }, Db1[40..52]);
        node.Type = "Date_And_Time";
        Assert.Equal(stamp, Plc.ReadNode<DateTime>(node));
    }

    [Fact]
    public void ReadNode_ByteAndUSInt_ReadTheirByte()
    {
        Db1[30] = 0xAB;
        Db1[31] = 0x12;

        Assert.Equal(0xAB, Plc.ReadNode<byte>(S7PlcNode.Create("B", "Byte", 1, "30")));
        // The .0 bit part still yields the whole byte 0x12.
        Assert.Equal(0x12, Plc.ReadNode<byte>(S7PlcNode.Create("U", "USInt", 1, "31.0")));
    }

    [Fact]
    public void WriteNode_UnlistedTypeOrUnconnected_FailsAsTheCodeSays()
    {
        var errors = new List<Exception>();
        Plc.OnError += (_, e) => errors.Add(e);

        // An SInt write returns false and raises OnError once instead of throwing.
        Assert.False(Plc.WriteNode(S7PlcNode.Create("S", "SInt", 1, "50"), 1));
        Assert.Single(errors);
        Assert.Throws<InvalidOperationException>(() => Plc.WriteNode(S7PlcNode.Create("N", "Int", 1, "50")));

        using var offline = new S7PlcConfig { Ip = NextAddress() }.GetPlc();
        Assert.Throws<InvalidOperationException>(() => offline.WriteNode(S7PlcNode.Create("N", "Int", 1, "50"), 1));
    }

    [Fact]
    public void ReadNode_DbThePlcLacks_Throws()
    {
        var ex = Assert.Throws<PlcException>(() => Plc.ReadNode<short>(S7PlcNode.Create("N", "Int", 9, "0")));
        Assert.Equal(ErrorCode.ReadData, ex.ErrorCode);
    }
}
