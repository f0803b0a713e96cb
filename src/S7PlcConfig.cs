/*
 * Holds the settings of one S7 PLC (name, CPU type text, IP, rack, slot, description, enabled
 * flag) and its list of nodes, and each setter raises a property-change notification only when the
 * value really changes. Equality and hashing use only name, type, IP, rack and slot. GetPlc relies
 * on that: it keeps a cloned snapshot of those settings and reuses the cached S7Plc while they
 * still match, otherwise it disposes the old one and builds a new one. Nodes are identified by
 * title, compared ignoring case, in Merge, GetNode, UpdateNode, AddNode and RemoveNode.
 */
using System.Collections.ObjectModel;
using System.Net;
using Newtonsoft.Json;
using Config;
using Config.JSON;

namespace Connection.S7;

/// <summary>
/// 有效; Effective;
/// </summary>
public class S7PlcConfig : BaseConfig
{
    private string _name = "plc";
    private string _type = "S7-1500";
    private string _ip = "192.168.0.1";
    private short _rack;
    private short _slot = 1;
    private string? _description;
    private bool _enabled = true;
    private S7Plc? _plc;
    private S7PlcConfig? _cachedConfig;

    /// <summary>
    /// Combines the same five fields that Equals compares, so configs that Equals treats as equal
    /// get the same hash code; description, enabled flag and nodes are left out of both.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Name, Type, Ip, Rack, Slot);
    }

    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            OnPropertyChanged();
        }
    }

    public string Type
    {
        get => _type;
        set
        {
            if (_type == value) return;
            _type = value;
            OnPropertyChanged();
        }
    }

    public string Ip
    {
        get => _ip;
        set
        {
            if (_ip == value) return;
            _ip = value;
            OnPropertyChanged();
        }
    }

    public short Rack
    {
        get => _rack;
        set
        {
            if (_rack == value) return;
            _rack = value;
            OnPropertyChanged();
        }
    }

    public short Slot
    {
        get => _slot;
        set
        {
            if (_slot == value) return;
            _slot = value;
            OnPropertyChanged();
        }
    }

    public string? Description
    {
        get => _description;
        set
        {
            if (_description == value) return;
            _description = value;
            OnPropertyChanged();
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            OnPropertyChanged();
        }
    }
    public override string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "s7.config.json");
    public override string Key { get; set; } = "s7";
    private ObservableCollection<S7PlcNode> _nodes = new();

    public ObservableCollection<S7PlcNode> Nodes
    {
        get => _nodes;
        set
        {
            // A null assignment becomes an empty collection, so Nodes is not left null by this
            // setter. Count is notified as well because it is derived from the collection.
            _nodes = value ?? [];
            OnPropertyChanged();
            OnPropertyChanged(nameof(Count));
        }
    }
    
    /// <summary>
    /// Derived from Nodes and excluded by Newtonsoft from JSON, so it is neither written to nor
    /// read from the config file.
    /// </summary>
    [JsonIgnore]
    public int Count=> Nodes.Count;
    public S7PlcConfig()
    {
    }

    public S7PlcConfig(S7PlcConfig source)
    {
        Name = source.Name;
        Type = source.Type;
        Ip = source.Ip;
        Rack = source.Rack;
        Slot = source.Slot;
        Description = source.Description;
        Enabled = source.Enabled;
        // Each node is cloned, so editing the copy's nodes leaves the source's untouched. The
        // cached PLC and the snapshot are not assigned here, so a copy starts with no connection
        // object of its own.
        Nodes = new ObservableCollection<S7PlcNode>(source.Nodes.Select(node => node.Clone() as S7PlcNode)!);
    }

    /// <summary>
    /// 深克隆
    /// </summary>
    /// <returns></returns>
    public override S7PlcConfig Clone()
    {
        return new S7PlcConfig(this);
    }

    public override void Merge(IConfig other)
    {
        if (other is not S7PlcConfig otherConfig)
        {
            throw new ArgumentException("Merge operation requires an S7PlcConfig instance.", nameof(other));
        }

        // Text fields are taken from other only when non-blank, and rack and slot only when
        // non-zero, so a blank or zero in other keeps this object's value.
        Name = !string.IsNullOrWhiteSpace(otherConfig.Name) ? otherConfig.Name : Name;
        Type = !string.IsNullOrWhiteSpace(otherConfig.Type) ? otherConfig.Type : Type;
        Ip = !string.IsNullOrWhiteSpace(otherConfig.Ip) ? otherConfig.Ip : Ip;
        Rack = otherConfig.Rack != 0 ? otherConfig.Rack : Rack;
        Slot = otherConfig.Slot != 0 ? otherConfig.Slot : Slot;
        Description = !string.IsNullOrWhiteSpace(otherConfig.Description) ? otherConfig.Description : Description;
        // Enabled has no unset state, so other's flag is copied as it is.
        Enabled = otherConfig.Enabled;

        // A node from other replaces the same-titled node at its index, which keeps its position,
        // or is appended; the node objects from other are inserted themselves, not clones, and
        // nodes found only here stay.
        foreach (var newNode in otherConfig.Nodes)
        {
            var existingNode = Nodes.FirstOrDefault(n => string.Equals(n.Title, newNode.Title, StringComparison.OrdinalIgnoreCase));

            if (existingNode != null)
            {
                // 如果节点已存在，替换该节点
                Nodes[Nodes.IndexOf(existingNode)] = newNode;
            }
            else
            {
                // 如果节点不存在，添加到集合
                Nodes.Add(newNode);
            }
        }
    }

    public IPAddress GetIp()
    {
        // An address that does not parse gives IPAddress.None instead of an exception, so callers
        // must check for that value.
        return IPAddress.TryParse(Ip, out var ip) ? ip : IPAddress.None;
    }

    public override string ToString()
    {
        return $"{Name} {Type} {Ip} {Rack} {Slot}";
    }

    public override bool Equals(object? obj)
    {
        // Compares only the five connection fields; configs that differ only in description,
        // enabled flag or nodes are equal. GetPlc uses this to decide whether the cached PLC can
        // stay.
        return obj is S7PlcConfig other && (
            Name == other.Name &&
            Type == other.Type &&
            Ip == other.Ip &&
            Rack == other.Rack &&
            Slot == other.Slot);
    }

    /// <summary>
    /// Checks only that IP, type and name are non-blank; the IP text is not parsed, and rack, slot
    /// and nodes are not checked.
    /// </summary>
    public override bool IsValid()
    {
        // Ip 不为空
        if (string.IsNullOrWhiteSpace(_ip))
        {
            return false;
        }
        // Type 不为空
        if (string.IsNullOrWhiteSpace(_type))
        {
            return false;
        }
        // Name 不为空
        if (string.IsNullOrWhiteSpace(_name))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// 获取S7Plc实例，如果PLC配置改变或首次访问，则重新创建
    /// </summary>
    /// <returns>S7Plc实例</returns>

    public S7Plc GetPlc()
    {
        // On the first call _cachedConfig is null, so this is false and a PLC is built below.
        // Later it is true while the five connection fields match the snapshot, and the existing
        // PLC is returned, or created again if DisposePlc cleared it.
        if (Equals(_cachedConfig))
        {
            return _plc ??= new S7Plc(
                DeviceCpuMapping.GetCpuTypeFromDeviceName(Type),
                Ip,
                Rack,
                Slot,
                Name
            );
        }

        // The settings changed since the snapshot, for example the IP was edited, so the old
        // connection object is disposed before a new one replaces it.
        _plc?.Dispose(); // 释放当前 S7Plc 对象占用的资源

        // The clone records the settings the new PLC is built from; it serves only for the
        // comparison above and must not own a connection of its own.
        _cachedConfig = Clone();
        _cachedConfig.DisposePlc();
        return _plc = new S7Plc(
            DeviceCpuMapping.GetCpuTypeFromDeviceName(Type),
            Ip,
            Rack,
            Slot,
            Name
        );
    }

    /// <summary>
    /// Clearing the field makes the next GetPlc call with unchanged settings build a fresh PLC.
    /// </summary>
    public void DisposePlc()
    {
        _plc?.Dispose();
        _plc = null;
    }

    public S7PlcNode? GetNode(string nodeTitle)
    {
        // Returns the first node whose title matches ignoring case, or null when none does.
        return Nodes.FirstOrDefault(node => string.Equals(node.Title, nodeTitle, StringComparison.OrdinalIgnoreCase));
    }


    public void RemoveNode(string nodeTitle)
    {
        // Removes only the first node with that title; a title that is not present does nothing.
        if (Nodes.Any(node => string.Equals(node.Title, nodeTitle, StringComparison.OrdinalIgnoreCase)))
        {
            Nodes.Remove(Nodes.First(node => string.Equals(node.Title, nodeTitle, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public void UpdateNode(S7PlcNode node)
    {
        // Replaces the first same-titled node at its index, so its position is kept, or appends
        // the node when no title matches.
        if (Nodes.Any(n => string.Equals(n.Title, node.Title, StringComparison.OrdinalIgnoreCase)))
        {
            var find = Nodes.First(n => string.Equals(n.Title, node.Title, StringComparison.OrdinalIgnoreCase));
            var index = Nodes.IndexOf(find);
            Nodes[index] = node;
            return;
        }

        Nodes.Add(node);
    }

    public void AddNode(S7PlcNode node)
    {
        // A title already present in any casing makes this a no-op; UpdateNode is the call that
        // replaces.
        if (Nodes.Any(n => string.Equals(n.Title, node.Title, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        Nodes.Add(node);
    }
}
