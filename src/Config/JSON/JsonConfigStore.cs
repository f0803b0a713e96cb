using Newtonsoft.Json.Linq;

namespace Config.JSON;

/// <summary>
/// Keeps configs in JSON files: each config is one section, named by its Key, of the file at its
/// ConfigPath, beside the other sections of that file.
/// </summary>
public static class JsonConfigStore
{
    /// <summary>
    /// Writes the config into its section, keeping the other sections of the file.
    /// </summary>
    public static void Save(this IConfig config)
    {
        var file = File.Exists(config.ConfigPath) ? JObject.Parse(File.ReadAllText(config.ConfigPath)) : new JObject();
        file[config.Key] = JToken.FromObject(config);
        File.WriteAllText(config.ConfigPath, file.ToString());
    }

    /// <summary>
    /// Reads the config's section into a new config of its type and merges that into the config; a
    /// missing file or section leaves the config as it is.
    /// </summary>
    public static void Load(this IConfig config)
    {
        if (!File.Exists(config.ConfigPath)) return;
        var section = JObject.Parse(File.ReadAllText(config.ConfigPath))[config.Key];
        if (section == null) return;
        config.Merge((IConfig)section.ToObject(config.GetType())!);
    }
}
