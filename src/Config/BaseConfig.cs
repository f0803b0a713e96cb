using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Config;

/// <summary>
/// Base of the configs: where they are stored, copying, merging and change notification.
/// </summary>
public abstract class BaseConfig : IConfig, INotifyPropertyChanged
{
    [JsonIgnore]
    public abstract string ConfigPath { get; set; }

    [JsonIgnore]
    public abstract string Key { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public abstract BaseConfig Clone();

    public abstract void Merge(IConfig other);

    public abstract bool IsValid();

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
