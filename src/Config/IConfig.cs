namespace Config;

/// <summary>
/// A config that is kept under <see cref="Key"/> in the file at <see cref="ConfigPath"/>.
/// </summary>
public interface IConfig
{
    string ConfigPath { get; }

    string Key { get; }

    /// <summary>
    /// Takes the values of another config of the same type into this one.
    /// </summary>
    void Merge(IConfig other);

    bool IsValid();
}
