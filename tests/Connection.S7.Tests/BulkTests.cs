/*
 * Drives S7Plc's multi-value calls against known bytes placed in Db1 and StandIn.Db(2), then
 * checks the decoded values, the bytes written back and the errors raised. Each test writes raw
 * big-endian data at fixed offsets, runs one read or write call, and compares the result with
 * values worked out by hand from those bytes. Reads of bad offsets or unknown DBs are expected to
 * come back as null entries or null results, not exceptions, with the failure reported through
 * OnError. The last test checks that an unconnected S7Plc throws InvalidOperationException
 * instead.
 */
using Connection.S7;
using S7.Net;

namespace Connection.S7.Tests;

/// <summary>
/// S7Plc's batched, struct, raw and node-list reads and writes.
/// </summary>
public class BulkTests : PlcTestBase
{
    /// <summary>
    /// Collects every exception S7Plc reports through OnError, so a test can count failures that
    /// were swallowed and returned as null or false.
    /// </summary>
    private readonly List<Exception> _errors = [];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty list and its
    /// own subscription.
    /// </summary>
    public BulkTests() => Plc.OnError += (_, e) => _errors.Add(e);

    /// <summary>
    /// The null-forgiving Value lets read-only nodes pass no value while write tests pass one.
    /// </summary>
    private static S7PlcNode Node(string title, string type, int db, string offset, object? value = null) =>
        new() { Title = title, Type = type, Db = db, Offset = offset, Value = value! };

    [Fact]
    public void ReadBatchNode_ReadsBoolsPackedInBitsAndInts()
    {
        // Bits are taken lowest first, so byte 10 gives b0 and b2 true and bit 1 of byte 11
        // becomes b9. That is why ten items span two bytes.
        Db1[10] = 0b0000_0101;
        Db1[11] = 0b0000_0010;
        // As big-endian 16-bit values, 0x012C is 300 and 0xFFFE is -2.
        byte[] ints = [0x01, 0x2C, 0xFF, 0xFE];
        ints.CopyTo(Db1, 20);
        var bools = new S7PlcNode { Db = 1, Offset = "10", Type = "bool", Items = [.. Enumerable.Range(0, 10).Select(i => $"b{i}")] };

        var bits = Plc.ReadBatchNode(bools);
        var numbers = Plc.ReadBatchNode(new S7PlcNode { Db = 1, Offset = "20", Type = "int", Items = ["x", "y"] });

        Assert.Equal([true, false, true, false, false, false, false, false, false, true], bits.Values.Cast<bool>());
        Assert.Equal((short)300, numbers["x"]);
        Assert.Equal((short)-2, numbers["y"]);
    }

    [Fact]
    public void ReadStruct_ReadsRunsAndLoneFields_AndGivesNullForABadOffset()
    {
        // Fields A and B at 30 and 32 sit next to each other, while Ratio at 40 and the bools at
        // 50 and 51 are further apart.
        byte[] bytes = [0x00, 0x01, 0x00, 0x02];
        bytes.CopyTo(Db1, 30);
        // 0x3FC00000 is the IEEE 754 single-precision pattern for 1.5.
        byte[] real = [0x3F, 0xC0, 0x00, 0x00];
        real.CopyTo(Db1, 40);
        // Bit 6 is set and bit 7 is clear in byte 50, and bit 0 is set in byte 51, which gives F1,
        // F2 and F3 as true, false, true.
        Db1[50] = 0b0100_0000;
        Db1[51] = 0b0000_0001;
        var plcStruct = new S7PlcNodeStruct("Motor");
        plcStruct.AddNode(Node("A", "int", 1, "30"));
        plcStruct.AddNode(Node("B", "int", 1, "32"));
        plcStruct.AddNode(Node("Ratio", "real", 1, "40"));
        plcStruct.AddNode(Node("F1", "bool", 1, "50.6"));
        plcStruct.AddNode(Node("F2", "bool", 1, "50.7"));
        plcStruct.AddNode(Node("F3", "bool", 1, "51.0"));
        // An offset of "x" does not parse, so only this entry comes back null and the other fields
        // are still read.
        plcStruct.AddNode(Node("Broken", "int", 1, "x"));

        var result = Plc.ReadStruct(plcStruct);

        Assert.Equal((short)1, result["A"]);
        Assert.Equal((short)2, result["B"]);
        Assert.Equal(1.5f, result["Ratio"]);
        Assert.Equal([true, false, true], new[] { "F1", "F2", "F3" }.Select(t => result[t]));
        Assert.Null(result["Broken"]);
    }

    [Fact]
    public async Task ReadRawBytes_AndAsync_SplitLongRangesAndJoinThemInOrder()
    {
        // The pattern repeats every 251 bytes, so chunks taken from different starts hold
        // different data and any chunk joined in the wrong place breaks the comparison.
        for (var i = 0; i < 450; i++) Db1[100 + i] = (byte)(i % 251);
        // EndAddress is inclusive: 100 to 549 is 450 bytes, which the ranges 100..550 below match.
        var range = new S7PlcNode { Title = "Range", Db = 1, StartAddress = 100, EndAddress = 549 };

        Assert.Equal(Db1[100..550], Plc.ReadRawBytes(range));
        Assert.Equal(Db1[100..550], await Plc.ReadRawBytesAsync(range));
        // With splitting turned off, a 450-byte range gives null instead of data.
        Assert.Null(Plc.ReadRawBytes(range, autoSplit: false));
    }

    [Fact]
    public async Task ReadRawBytes_ReversedRangeOrMissingDb_GiveNullAndRaiseOnError()
    {
        // A start above the end gives null on both paths. Each call raises one OnError, which is
        // why three errors are counted below.
        Assert.Null(Plc.ReadRawBytes(new S7PlcNode { Db = 1, StartAddress = 10, EndAddress = 5 }));
        Assert.Null(await Plc.ReadRawBytesAsync(new S7PlcNode { Db = 1, StartAddress = 10, EndAddress = 5 }));
        Assert.Null(Plc.ReadRawBytes(new S7PlcNode { Db = 9, StartAddress = 0, EndAddress = 5 }));

        Assert.Equal(3, _errors.Count);
        // The third error comes from DB 9, and its inner exception is the S7.Net PlcException.
        Assert.IsType<PlcException>(_errors[2].InnerException);
    }

    [Fact]
    public async Task ReadNodes_AndAsync_ReadNodesOfTwoDbsInOneCall()
    {
        byte[] number = [0x01, 0x2C];
        number.CopyTo(Db1, 200);
        Db1[210] = 0b0000_0100;
        byte[] real = [0x3F, 0xC0, 0x00, 0x00];
        real.CopyTo(StandIn.Db(2), 8);
        // The list mixes two DBs with a bad offset and a missing DB. One failing node only nulls
        // its own entry in the result.
        List<S7PlcNode> nodes = [Node("N", "int", 1, "200"), Node("F", "bool", 1, "210.2"), Node("R", "real", 2, "8"), Node("Bad", "int", 1, "x"), Node("Gone", "int", 9, "0")];

        // The sync and async results go through the same assertions.
        foreach (var result in new[] { Plc.ReadNodes(nodes), await Plc.ReadNodesAsync(nodes) })
        {
            Assert.Equal((short)300, result["N"]);
            Assert.Equal(true, result["F"]);
            Assert.Equal(1.5f, result["R"]);
            Assert.Null(result["Bad"]);
            Assert.Null(result["Gone"]);
        }
    }

    [Fact]
    public void WriteRawBytes_WritesUpTo200Bytes()
    {
        Assert.True(Plc.WriteRawBytes(1, 300, [1, 2, 3]));
        Assert.Equal(new byte[] { 1, 2, 3 }, Db1[300..303]);

        // 201 bytes is one over the limit, so the call returns false and raises exactly one error.
        Assert.False(Plc.WriteRawBytes(1, 300, new byte[201]));
        Assert.Single(_errors);
    }

    [Fact]
    public void WriteNodes_List_PacksValuesWritesBitsAndCountsSuccesses()
    {
        // Bits 0 and 7 are set beforehand, so writing bit 1 must keep them: 0b1000_0001 becomes
        // 0b1000_0011.
        Db1[410] = 0b1000_0001;
        var succeeded = new List<string>();
        var failed = new List<string>();
        // A int at 400 and B dint at 402 fill bytes 400 to 405 with no gap. Bad carries a string
        // for an int and must fail.
        List<S7PlcNode> nodes = [Node("A", "int", 1, "400", 300), Node("B", "dint", 1, "402", -2), Node("Flag", "bool", 1, "410.1", true), Node("Bad", "int", 1, "420", "text")];
        nodes.ForEach(n =>
        {
            n.WriteSucceeded += (node, _) => succeeded.Add(node.Title);
            n.WriteFailed += (node, _, _) => failed.Add(node.Title);
        });

        Assert.Equal(3, Plc.WriteNodes(nodes));

        // 300 becomes 01 2C, and the dint -2 becomes FF FF FF FE.
        Assert.Equal(new byte[] { 0x01, 0x2C, 0xFF, 0xFF, 0xFF, 0xFE }, Db1[400..406]);
        Assert.Equal(0b1000_0011, Db1[410]);
        // The bit write succeeds before the packed A and B block, and this order is what the
        // handlers record.
        Assert.Equal(["Flag", "A", "B"], succeeded);
        Assert.Equal(["Bad"], failed);
        // The failed node leaves its bytes untouched.
        Assert.Equal(0, Db1[420]);
    }

    [Fact]
    public async Task WriteNodesAsync_List_CountsTheBlockWrites()
    {
        List<S7PlcNode> nodes = [Node("A", "int", 1, "430", 1), Node("B", "int", 1, "432", 2), Node("C", "real", 1, "440", 1.5f)];

        // The count is 3, one for each node, even though A and B share a block and C is written
        // apart from them.
        Assert.Equal(3, await Plc.WriteNodesAsync(nodes));

        Assert.Equal(new byte[] { 0, 1, 0, 2 }, Db1[430..434]);
        Assert.Equal(new byte[] { 0x3F, 0xC0, 0, 0 }, Db1[440..444]);
    }

    [Fact]
    public async Task WriteNodes_Dictionary_WritesTheGivenValues()
    {
        // The node values given here differ from the ones written, so the bytes show that the
        // dictionary's values win.
        var a = Node("A", "uint", 1, "450", 1);
        var b = Node("B", "lreal", 1, "460", 1.0);
        var flag = Node("Flag", "bool", 1, "452.2", true);

        // null stands for the node's own Value
        Assert.Equal(2, Plc.WriteNodes(new Dictionary<S7PlcNode, object> { [a] = 500, [flag] = null! }));
        Assert.Equal(0b100, Db1[452]);
        Assert.Equal(1, await Plc.WriteNodesAsync(new Dictionary<S7PlcNode, object> { [b] = 2.5 }));

        // The uint 500 is written as 0x01F4.
        Assert.Equal(new byte[] { 0x01, 0xF4 }, Db1[450..452]);
        Assert.Equal(2.5, Plc.ReadNode<double>(b));
    }

    [Fact]
    public async Task WriteNodes_OtherSequence_WritesNodeByNode()
    {
        // An array is neither a List nor a dictionary, so it takes the node-by-node path; the
        // count and A's bytes are what this test checks.
        S7PlcNode[] nodes = [Node("A", "int", 1, "470", 7), Node("B", "sint", 1, "472", 1)];

        Assert.Equal(1, Plc.WriteNodes(nodes));
        Assert.Equal(1, await Plc.WriteNodesAsync(nodes.Where(n => n.Title == "A")));

        Assert.Equal(new byte[] { 0, 7 }, Db1[470..472]);
    }

    [Fact]
    public void Unconnected_BatchAndStructReadsThrow()
    {
        // NextAddress gives an address where no connection is made, and using disposes the PLC at
        // the end.
        using var offline = new S7PlcConfig { Ip = NextAddress() }.GetPlc();

        Assert.Throws<InvalidOperationException>(() => offline.ReadBatchNode(new S7PlcNode { Items = ["a"] }));
        Assert.Throws<InvalidOperationException>(() => offline.ReadStruct(new S7PlcNodeStruct("S")));
        Assert.Throws<InvalidOperationException>(() => offline.WriteNodes([Node("A", "int", 1, "0", 1)]));
    }
}
