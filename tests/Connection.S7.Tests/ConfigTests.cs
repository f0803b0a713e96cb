/*
 * Tests S7PlcConfig, S7PlcNodeStruct and S7PlcNode as plain objects, without connecting to any PLC
 * except where GetPlc is called. The config matches node titles in any case, and duplicate adds
 * are ignored. The struct throws on duplicate or blank titles. Merge fills only the values that
 * are set in the other config. The node tests cover how FeedbackNodeKey is derived, equality,
 * Validate, change notification and JSON round-trips.
 */
using System.ComponentModel;
using System.Net;
using Config;
using Connection.S7;
using Newtonsoft.Json;

namespace Connection.S7.Tests;

/// <summary>
/// S7PlcConfig, S7PlcNodeStruct and S7PlcNode, which need no PLC.
/// </summary>
public class ConfigTests
{
    /// <summary>
    /// A second IConfig type, so Merge can be shown to refuse a config that is not an S7PlcConfig.
    /// </summary>
    private class OtherConfig : IConfig
    {
        public string ConfigPath => "other.json";
        public string Key => "other";
        public void Merge(IConfig other) { }
        public bool IsValid() => true;
    }

    /// <summary>
    /// Every node made here is an Int at DB 1 offset "0", so the tests can tell them apart only by
    /// title and spot replacements by Type.
    /// </summary>
    private static S7PlcConfig WithNodes(params string[] titles)
    {
        var config = new S7PlcConfig();
        foreach (var title in titles) config.AddNode(S7PlcNode.Create(title, "Int", 1, "0"));
        return config;
    }

    [Fact]
    public void Nodes_AreFoundAddedUpdatedAndRemovedByTitleInAnyCase()
    {
        var config = WithNodes("Motor", "Pump");

        // A title that matches in another case is a duplicate, so the add is ignored: the count
        // stays 2 and Type stays Int.
        config.AddNode(S7PlcNode.Create("MOTOR", "Real", 2, "4"));
        Assert.Equal(2, config.Count);
        Assert.Equal("Int", config.GetNode("motor")!.Type);

        // UpdateNode replaces the match where it stands and takes the new title's casing. A title
        // that matches nothing is appended at the end.
        config.UpdateNode(S7PlcNode.Create("motor", "Real", 2, "4"));
        config.UpdateNode(S7PlcNode.Create("Valve", "Bool", 1, "0.1"));
        Assert.Equal(["motor", "Pump", "Valve"], config.Nodes.Select(n => n.Title));
        Assert.Equal("Real", config.Nodes[0].Type);

        config.RemoveNode("PUMP");
        // Removing a title that is not present does nothing and does not throw.
        config.RemoveNode("Missing");
        Assert.Equal(["motor", "Valve"], config.Nodes.Select(n => n.Title));
        Assert.Null(config.GetNode("Pump"));
    }

    [Fact]
    public void Clone_IsDeep()
    {
        var source = WithNodes("Motor");
        var changes = 0;
        // Counts changes on the source node, to prove the clone's node is a separate object that
        // does not raise the source's events.
        source.Nodes[0].PropertyChanged += (_, _) => changes++;

        var clone = source.Clone();
        clone.Nodes[0].Offset = "99";
        clone.Name = "copy";

        Assert.Equal("0", source.Nodes[0].Offset);
        Assert.Equal("plc", source.Name);
        Assert.Equal(0, changes);
    }

    [Fact]
    public void Merge_KeepsUnsetValues_TakesEnabled_AndMergesNodesByTitle()
    {
        var config = WithNodes("Motor", "Pump");
        config.Description = "line 1";
        config.Rack = 2;
        // Blank, empty, null and zero values are not taken in a merge, so Name, Type, Rack, Slot
        // and Description keep their values, while Ip and Enabled = false are taken.
        var other = new S7PlcConfig { Name = " ", Type = "", Ip = "10.0.0.5", Rack = 0, Slot = 0, Description = null, Enabled = false };
        other.AddNode(S7PlcNode.Create("Motor", "Real", 2, "4"));
        other.AddNode(S7PlcNode.Create("Valve", "Bool", 1, "0.1"));

        config.Merge(other);

        // "plc", "S7-1500" and slot 1 are the defaults. Rack stays 2 because the incoming 0 counts
        // as unset.
        Assert.Equal(("plc", "S7-1500", "10.0.0.5", (short)2, (short)1, "line 1", false),
            (config.Name, config.Type, config.Ip, config.Rack, config.Slot, config.Description, config.Enabled));
        // Motor is replaced in place by the incoming Real node, Pump is kept, and Valve is
        // appended.
        Assert.Equal(["Motor", "Pump", "Valve"], config.Nodes.Select(n => n.Title));
        Assert.Equal("Real", config.Nodes[0].Type);
        Assert.Throws<ArgumentException>(() => config.Merge(new OtherConfig()));
    }

    [Fact]
    public void IsValid_NeedsIpTypeAndName()
    {
        Assert.True(new S7PlcConfig().IsValid());
        Assert.False(new S7PlcConfig { Ip = " " }.IsValid());
        Assert.False(new S7PlcConfig { Type = "" }.IsValid());
        Assert.False(new S7PlcConfig { Name = "" }.IsValid());
    }

    [Fact]
    public void GetIp_GivesNoneForAnAddressThatDoesNotParse()
    {
        Assert.Equal(IPAddress.Parse("127.0.0.5"), new S7PlcConfig { Ip = "127.0.0.5" }.GetIp());
        // A host name is not resolved, and IPAddress.None comes back instead.
        Assert.Equal(IPAddress.None, new S7PlcConfig { Ip = "plc.local" }.GetIp());
    }

    [Fact]
    public void GetPlc_ReturnsTheSamePlcUntilAConnectionFieldChanges()
    {
        var config = new S7PlcConfig { Ip = "127.0.0.5" };

        var first = config.GetPlc();
        // Description is not a connection field, so the cached PLC is kept.
        config.Description = "no connection field";
        Assert.Same(first, config.GetPlc());

        config.Slot = 2;
        var second = config.GetPlc();
        Assert.NotSame(first, second);
        Assert.Same(second, config.GetPlc());
        // Releases the PLC that GetPlc created, since this test never uses it.
        config.DisposePlc();
    }

    [Fact]
    public void NodeStruct_AddsGetsRemovesUpdatesAndClears()
    {
        var plcStruct = new S7PlcNodeStruct("Motor");
        plcStruct.AddNode(S7PlcNode.Create("Speed", "Real", 1, "0"));
        plcStruct.AddNode(S7PlcNode.Create("Run", "Bool", 1, "4.0"));

        // Unlike S7PlcConfig.AddNode, which ignores a duplicate, the struct throws on a
        // case-insensitive duplicate and on a blank title.
        Assert.Throws<ArgumentException>(() => plcStruct.AddNode(S7PlcNode.Create("SPEED", "Int", 1, "8")));
        Assert.Throws<ArgumentException>(() => plcStruct.AddNode(S7PlcNode.Create(" ", "Int", 1, "8")));
        Assert.Throws<ArgumentException>(() => new S7PlcNodeStruct(""));
        Assert.Equal("Real", plcStruct.GetNode("speed")!.Type);

        // Like UpdateNode on the config, this replaces the match in place and takes the new
        // casing, and appends an unknown title.
        plcStruct.UpdateOrAddNode(S7PlcNode.Create("speed", "LReal", 1, "0"));
        plcStruct.UpdateOrAddNode(S7PlcNode.Create("Fault", "Bool", 1, "4.1"));
        Assert.Equal(["speed", "Run", "Fault"], plcStruct.Nodes.Select(n => n.Title));

        // RemoveNode matches in any case and reports whether anything was removed.
        Assert.True(plcStruct.RemoveNode("RUN"));
        Assert.False(plcStruct.RemoveNode("Run"));
        Assert.Null(plcStruct.GetNode("Run"));

        plcStruct.ClearNodes();
        Assert.Equal(0, plcStruct.Count);
    }

    [Fact]
    public void Node_FeedbackKey_FollowsTheTitleWhileBlank_AndIsEmptyWithoutFeedback()
    {
        var node = S7PlcNode.Create("Motor", "Int", 1, "0");
        Assert.Equal("", node.FeedbackNodeKey);

        // Turning on feedback fills the key from the current title, and the key then stays put
        // through title changes.
        node.NeedFeedback = true;
        Assert.Equal("Motor.feedback", node.FeedbackNodeKey);
        node.Title = "Pump";
        Assert.Equal("Motor.feedback", node.FeedbackNodeKey);
        // Setting a blank key builds it again from the current title.
        node.FeedbackNodeKey = " ";
        Assert.Equal("Pump.feedback", node.FeedbackNodeKey);
        node.FeedbackNodeKey = "ack";
        Assert.Equal("ack", node.FeedbackNodeKey);

        // With no title there is nothing to build a key from, so it stays empty.
        var untitled = new S7PlcNode { NeedFeedback = true };
        Assert.Equal("", untitled.FeedbackNodeKey);
    }

    [Fact]
    public void Node_EqualityCoversTheConfigurationOnly()
    {
        var a = S7PlcNode.Create("Motor", "Int", 1, "0");
        var b = S7PlcNode.Create("Motor", "Int", 1, "0");
        a.Value = 1;
        b.Value = 2;
        // Value and Items are left out of Equals and GetHashCode, so these changes keep a and b
        // equal.
        b.Items = ["x"];

        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        b.Offset = "2";
        Assert.NotEqual(a, b);
        Assert.False(a.Equals(null));
    }

    [Fact]
    public void Node_Validate_NeedsTitleTypeAndOffset()
    {
        // Validate checks only that Title, Type and Offset are not blank; it parses neither the
        // type name nor the offset.
        Assert.True(S7PlcNode.Create("Motor", "Nonsense", 1, "x").Validate());
        Assert.False(S7PlcNode.Create("", "Int", 1, "0").Validate());
        Assert.False(S7PlcNode.Create("Motor", " ", 1, "0").Validate());
        Assert.False(S7PlcNode.Create("Motor", "Int", 1, "").Validate());
    }

    [Fact]
    public void Node_PropertyChanged_OnlyOnARealChange()
    {
        var node = S7PlcNode.Create("Motor", "Int", 1, "0");
        // Value is set before subscribing, so assigning 5 again below raises nothing.
        node.Value = 5;
        var changed = new List<string?>();
        ((INotifyPropertyChanged)node).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        node.Value = 5;
        // Db is already 1, so only the change to 2 raises an event.
        node.Db = 1;
        node.Db = 2;
        node.Value = 6;

        Assert.Equal(["Db", "Value"], changed);
    }

    [Fact]
    public void Node_Json_RoundTripsWithoutValue_AndNeedsOffset()
    {
        var node = S7PlcNode.Create("Motor", "Int", 3, "4");
        node.NeedFeedback = true;
        node.Value = 7;

        var json = JsonConvert.SerializeObject(node);
        var back = JsonConvert.DeserializeObject<S7PlcNode>(json)!;

        // Value is not written to JSON, so it is null after the round-trip while the feedback key
        // survives.
        Assert.DoesNotContain("Value", json);
        Assert.Equal(node, back);
        Assert.Null(back.Value);
        Assert.Equal("Motor.feedback", back.FeedbackNodeKey);
        // Offset is required, so JSON without it fails to deserialize.
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<S7PlcNode>("""{ "Title": "Motor" }"""));
    }
}
