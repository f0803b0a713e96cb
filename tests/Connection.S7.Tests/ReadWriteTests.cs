using Connection.S7;

namespace Connection.S7.Tests;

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
        Assert.Equal(new byte[] { 0x01, 0x2C }, Db1[10..12]);
        Assert.Equal(0x08, Db1[12]);
    }
}
