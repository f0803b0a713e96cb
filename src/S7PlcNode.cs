/*
 * Describes one PLC variable by data block, offset and TIA type name, and carries its live Value,
 * enable flag, feedback settings and batch address range. Every setter goes through SetProperty,
 * which raises PropertyChanged only on a real change. Title and FeedbackNodeKey share a rule: a
 * blank key defaults to Title plus ".feedback". Equality and hashing cover the address and
 * settings but not Value or Items.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Connection.S7;

[Serializable]
public class S7PlcNode : INotifyPropertyChanged, ICloneable, IEquatable<S7PlcNode>
{
    /// <summary>
    ///     写入成功后触发
    /// </summary>
    public event WriteSuccessHandler WriteSucceeded;

    public event WriteFailedHandler WriteFailed;
    
    /// <summary>
    /// Only code in this assembly can raise the write events, through these two methods; with no
    /// subscriber the call does nothing.
    /// </summary>
    internal void RaiseWriteSucceeded(object writtenValue) => WriteSucceeded?.Invoke(this, writtenValue);
    internal void RaiseWriteFailed(object attemptedValue, Exception exception) => WriteFailed?.Invoke(this, attemptedValue, exception);
    
    private int _db;

    private string _description;
    private bool _needFeedback;
    private object _value;

    /// <summary>
    ///     值，用于读取和更新变量值
    /// </summary>
    [JsonIgnore]
    public object Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    /// <summary>
    ///     变量的类型 {String, Real, LReal, DInt, DWord, Int, Word, SInt, Bool, Byte}
    /// </summary>
    private string _type = string.Empty;

    public string Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }

    /// <summary>
    ///     数据块号
    /// </summary>
    public int Db
    {
        get => _db;
        set => SetProperty(ref _db, value);
    }

    /// <summary>
    ///     变量的偏移量
    /// </summary>
    private string _offset = string.Empty;

    [JsonRequired]
    public string Offset
    {
        get => _offset;
        set => SetProperty(ref _offset, value);
    }

    /// <summary>
    ///     bool转数组有字节长度限制
    /// </summary>
    private int _bitLength = 255;

    public int BitLength
    {
        get => _bitLength;
        set => SetProperty(ref _bitLength, value);
    }

    /// <summary>
    ///     描述信息
    /// </summary>
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    /// <summary>
    ///     节点名称
    /// </summary>
    private string _title = string.Empty;

    public string Title
    {
        get => _title;
        set
        {
            SetProperty(ref _title, value);
            // Seeds the key only while it is blank, writing the field directly so no
            // PropertyChanged fires for FeedbackNodeKey. Setting Title to "Pump1" on a fresh node
            // gives "Pump1.feedback"; renaming it to "Pump2" later keeps "Pump1.feedback".
            if (string.IsNullOrWhiteSpace(_feedbackNodeKey)) _feedbackNodeKey = value + ".feedback";
        }
    }

    /// <summary>
    ///     设置后需要回写确认
    /// </summary>
    public bool NeedFeedback
    {
        get => _needFeedback;
        set => SetProperty(ref _needFeedback, value);
    }

    /// <summary>
    ///     点位回执的 Key
    /// </summary>
    private string _feedbackNodeKey = string.Empty;

    public string FeedbackNodeKey
    {
        get
        {
            // Any stored key is hidden while NeedFeedback is false, so nodes that need no
            // confirmation always report an empty key.
            if (!NeedFeedback) return string.Empty;
            if (!string.IsNullOrWhiteSpace(_feedbackNodeKey)) return _feedbackNodeKey;
            return !string.IsNullOrWhiteSpace(Title) ? Title + ".feedback" : string.Empty;
        }
        // A blank value is replaced by the Title-derived default, or by empty when Title is blank
        // too, so the field ends up blank only when no Title exists.
        set => SetProperty(ref _feedbackNodeKey, string.IsNullOrWhiteSpace(value) ? 
                                                    string.IsNullOrWhiteSpace(Title) ? string.Empty
                                                    : Title + ".feedback" : value);
    }

    /// <summary>
    ///     是否启用
    /// </summary>
    private bool _enabled = true;

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    /// <summary>
    ///     字符串数组
    /// </summary>
    private List<string> _items;

    public List<string> Items
    {
        get => _items;
        // SetProperty compares lists by reference, so adding to or removing from the current list
        // raises no PropertyChanged; only assigning another list does.
        set => SetProperty(ref _items, value);
    }

    /// <summary>
    ///     批量读取起始地址
    /// </summary>
    private int _startAddress;

    public int StartAddress
    {
        get => _startAddress;
        set => SetProperty(ref _startAddress, value);
    }

    /// <summary>
    ///     批量读取结束地址
    /// </summary>
    private int _endAddress;

    public int EndAddress
    {
        get => _endAddress;
        set => SetProperty(ref _endAddress, value);
    }

    public Type GetNodeDataType()
    {
            // Resolves through TypeHelper's map case-insensitively: a null Type gives null, the
            // default empty Type makes the helper throw ArgumentException, and a name not in the
            // map gives typeof(object).
            return TypeHelper.ConvertTiaTypeToCSharpType(Type);
    }

    #region Property Change (属性更改)

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 设置属性值的辅助方法，如果值发生改变则触发OnPropertyChanged。
    /// </summary>
    /// <typeparam name="T">属性的类型</typeparam>
    /// <param name="backingStore">属性的支持字段</param>
    /// <param name="value">新值</param>
    /// <param name="propertyName">属性名 (由编译器自动填充)</param>
    /// <returns>如果值发生改变则为true，否则为false</returns>
    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = null)
    {
        // Default equality compares strings by value and lists by reference; an equal value
        // returns false without notifying.
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion

    #region ICloneable and IEquatable Implementation (ICloneable和IEquatable实现)

    /// <summary>
    /// 创建当前对象的浅拷贝。
    /// </summary>
    /// <returns>一个新对象，它是此实例的浅表副本。</returns>
    public object Clone()
    {
        // MemberwiseClone创建一个新对象，然后将当前对象的非静态字段复制到该新对象。
        // The copy starts without the subscribers of this node's events.
        var clone = (S7PlcNode)MemberwiseClone();
        // Items and Value still point to the same objects as the original, so changing the list
        // through either node affects both.
        clone.WriteSucceeded = null; clone.WriteFailed = null; clone.PropertyChanged = null;
        return clone;
    }

    /// <summary>
    /// 确定当前对象是否等于另一个同类型的对象。
    /// </summary>
    /// <param name="other">要与当前对象比较的对象。</param>
    /// <returns>如果当前对象等于 <paramref name="other"/> 参数，则为true；否则为false。</returns>
    public bool Equals(S7PlcNode other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;

        // Value and Items are left out, so nodes with the same address and settings are equal even
        // when their read values differ.
        return _type == other._type &&
               _db == other._db &&
               _offset == other._offset &&
               _bitLength == other._bitLength &&
               _description == other._description &&
               _title == other._title &&
               _needFeedback == other._needFeedback &&
               _feedbackNodeKey == other._feedbackNodeKey &&
               _enabled == other._enabled &&
               _startAddress == other._startAddress &&
               _endAddress == other._endAddress;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as S7PlcNode);
    }

    public override int GetHashCode()
    {
        // HashCode.Combine accepts at most eight values, so the eleven fields used by Equals are
        // hashed in four groups and then combined.
        return HashCode.Combine(
            HashCode.Combine(_type, _db, _offset, _bitLength),
            HashCode.Combine(_description ?? string.Empty, _title, _needFeedback),
            HashCode.Combine(_feedbackNodeKey ?? string.Empty, _enabled),
            HashCode.Combine(_startAddress, _endAddress)
        );
    }

    #endregion

    #region Static Factories and Validation (静态工厂和验证)

    public static S7PlcNode Create(string title, string type, int db, string offset)
    {
        // Assigns through the property setters, so Title seeds FeedbackNodeKey; the other
        // properties keep their defaults, such as Enabled true and BitLength 255.
        return new S7PlcNode()
        {
            Title = title,
            Type = type,
            Db = db,
            Offset = offset,
            
        };
    }

    
    public bool Validate()
    {
        return !string.IsNullOrWhiteSpace(Title) &&
               !string.IsNullOrWhiteSpace(Type) &&
               !string.IsNullOrWhiteSpace(Offset);
    }

    #endregion
   
    #region Serialization and Deserialization (序列化和反序列化)

    [OnSerializing]
    internal void OnSerializingMethod(StreamingContext context)
    {
    }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
        // Fills a key that is still blank after loading from Title, directly and without
        // PropertyChanged, matching the default the Title setter gives.
        if (string.IsNullOrWhiteSpace(_feedbackNodeKey) && !string.IsNullOrWhiteSpace(Title))
        {
            _feedbackNodeKey = Title + ".feedback";
        }
    }

    #endregion
}
