/*
 * Stores S7PlcConfig in a JSON file under a per-test temporary path, which Dispose deletes
 * afterwards. Save writes the settings and nodes under the "s7" key, leaves other top-level keys
 * in place and does not write ConfigPath. Load replaces the node list of a fresh config, so the
 * node added before Load is gone after it. A missing file or a missing key leaves every default
 * unchanged.
 */
using Config.JSON;
using Connection.S7;
using Newtonsoft.Json.Linq;

namespace Connection.S7.Tests;

public class ConfigStoreTests : IDisposable
{
    /// <summary>
    /// The GUID makes each test's file unique, so tests running in parallel never share a file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"s7.config.{Guid.NewGuid():N}.json");

    [Fact]
    public void Save_ThenLoad_BringsSettingsAndNodesIntoAFreshConfig()
    {
        File.WriteAllText(_path, """{ "other": { "keep": 1 } }""");
        var saved = new S7PlcConfig { ConfigPath = _path, Ip = "127.0.0.9", Rack = 2, Slot = 3, Enabled = false };
        saved.AddNode(S7PlcNode.Create("Speed", "Real", 1, "4"));
        saved.AddNode(S7PlcNode.Create("Run", "Bool", 1, "0.1"));
        saved.Save();

        var loaded = new S7PlcConfig { ConfigPath = _path };
        // This node has the same title but different settings, and Load must replace it rather
        // than merge it.
        loaded.AddNode(S7PlcNode.Create("Speed", "Int", 5, "100"));
        loaded.Load();

        Assert.Equal(saved, loaded);
        Assert.False(loaded.Enabled);
        Assert.Equal(["Speed", "Run"], loaded.Nodes.Select(n => n.Title));
        Assert.Equal(saved.Nodes, loaded.Nodes);
        var file = JObject.Parse(File.ReadAllText(_path));
        Assert.Equal(1, (int)file["other"]!["keep"]!);
        Assert.Null(file["s7"]!["ConfigPath"]);
    }

    [Fact]
    public void Load_MissingFileOrKey_LeavesTheDefaults()
    {
        var config = new S7PlcConfig { ConfigPath = _path };
        config.Load();
        File.WriteAllText(_path, """{ "other": {} }""");
        config.Load();

        Assert.Equal(new S7PlcConfig(), config);
        Assert.Empty(config.Nodes);
    }

    public void Dispose() => File.Delete(_path);
}
