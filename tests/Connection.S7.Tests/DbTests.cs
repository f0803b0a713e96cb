/*
 * Calls the block reader returned by Plc.DB on bytes put into Db1, and checks how each call
 * decodes or encodes them. The cases cover byte and bit offsets, S7 strings and char arrays, bit
 * runs, typed reads and writes, a class filled from block layout, and batch items. With the link
 * closed, reads return the type's default and writes return false.
 */
using System.Text;
using Connection.S7;

namespace Connection.S7.Tests;

/// <summary>
/// S7PlcDb's own calls, through S7Plc.DB.
/// </summary>
public class DbTests : PlcTestBase
{
    /// <summary>
    /// Field order follows the block layout: First and Second are bits 0 and 1 of byte 80, Number
    /// starts on the next even byte, 82, and Ratio starts at 84.
    /// </summary>
    public class Sample
    {
        public bool First;
        public bool Second;
        public short Number;
        public float Ratio;
    }

    [Fact]
    public void ReadByte_TakesTheByteWithOrWithoutABit()
    {
        Db1[10] = 0x5A;
        Db1[11] = 0x11;

        Assert.Equal(0x5A, Plc.DB(1).ReadByte("10"));
        // A bit part in the offset is ignored, so the whole byte comes back.
        Assert.Equal(0x11, Plc.DB(1).ReadByte("11.0"));
    }

    [Fact]
    public void ReadCharArrayAsString_DropsTheTrailingZeros()
    {
        Encoding.ASCII.GetBytes("HELLO").CopyTo(Db1, 20);

        // Eight bytes are read, and the three zero bytes after HELLO are dropped.
        Assert.Equal("HELLO", Plc.DB(1).ReadCharArrayAsString(20, 8));
    }

    [Fact]
    public void ReadStringGBK_DecodesGb2312AndAscii()
    {
        byte[] text = [0xD6, 0xD0, 0xCE, 0xC4, 0x41]; // "中文A" in GB2312
        // S7 string header: a maximum length of 254, then the actual byte count, then the text
        // from byte 32.
        Db1[30] = 254;
        Db1[31] = (byte)text.Length;
        text.CopyTo(Db1, 32);

        Assert.Equal("中文A", Plc.DB(1).ReadStringGBK("30.0"));
    }

    [Fact]
    public void ReadContinuousBytes_GivesTheBitsInOrder()
    {
        Db1[40] = 0b0000_0101;
        Db1[41] = 0b0000_0010;

        // Reads ten bits from byte 40 of DB 1, lowest bit first, continuing into byte 41 for the
        // last two.
        var bits = Plc.DB(1).ReadContinuousBytes(1, 40, 10);

        Assert.Equal([true, false, true, false, false, false, false, false, false, true], bits.Cast<bool>());
    }

    [Fact]
    public async Task ReadValueOfT_AndAsync_ReadByTheTypeOfT()
    {
        Db1[50] = 0x04;
        Db1[51] = 0xD2;
        byte[] ratio = [0x3F, 0xC0, 0x00, 0x00];
        ratio.CopyTo(Db1, 52);

        // 0x04D2 read as a big-endian short is 1234.
        Assert.Equal((short)1234, Plc.DB(1).ReadValue<short>("50", 2));
        Assert.Equal(1.5f, await Plc.DB(1).ReadValueAsync<float>("52"));
    }

    [Fact]
    public void WriteValue_WritesByTheTypeAndReportsABadOffset()
    {
        Assert.True(Plc.DB(1).WriteValue("60", (short)-5));
        Assert.True(Plc.DB(1).WriteValue("62", 1.5f));
        Assert.True(Plc.DB(1).WriteValue("70", "Hi"));

        // -5 is 0xFFFB, and 1.5f is 0x3FC00000.
        Assert.Equal(new byte[] { 0xFF, 0xFB, 0x3F, 0xC0, 0x00, 0x00 }, Db1[60..66]);
        Assert.Equal("Hi", Plc.DB(1).ReadString(70, 10));
        Assert.False(Plc.DB(1).WriteValue("bad", 1));
    }

    [Fact]
    public void ReadStruct_FillsTheFieldsFromTheBlock()
    {
        Db1[80] = 0b10;
        byte[] rest = [0x01, 0x02, 0x3F, 0xC0, 0x00, 0x00];
        rest.CopyTo(Db1, 82);

        var sample = Plc.DB(1).ReadStruct<Sample>(80)!;

        Assert.False(sample.First);
        Assert.True(sample.Second);
        Assert.Equal(0x0102, sample.Number);
        Assert.Equal(1.5f, sample.Ratio);
    }

    [Fact]
    public void ReadBatchNode_ParsesEachItem()
    {
        byte[] values = [0x00, 0x01, 0xFF, 0xFF];
        values.CopyTo(Db1, 90);
        var batch = new S7PlcNode { Db = 1, Offset = "90", Type = "int", Items = ["a", "b"] };

        var result = Plc.DB(1).ReadBatchNode(batch);

        Assert.Equal((short)1, result["a"]);
        Assert.Equal((short)-1, result["b"]);
        batch.Offset = "90.0";
        // With a bit offset, a batch of int items is refused with an exception.
        Assert.Throws<Exception>(() => Plc.DB(1).ReadBatchNode(batch));
    }

    [Fact]
    public void ReadValue_Disconnected_GivesTheTypesDefault()
    {
        Plc.Disconnect();

        // Reads give the type's default rather than throwing while disconnected.
        Assert.Equal((short)0, Plc.DB(1).ReadValue("50", null, "Int"));
        Assert.Equal(false, Plc.DB(1).ReadValue("50.1", null, "Bool"));
        Assert.False(Plc.DB(1).WriteValue("60", (short)1));
    }
}
