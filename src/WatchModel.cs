/*
 * Extends a PLC node with watch settings: a single callback, a list of callbacks, an interval and
 * an IgnoreSame flag, none of which this class itself reads.
 */
namespace Connection.S7;

public class WatchModel : S7PlcNode
{
    public delegate void WatchCallbackDelegate<T>(T o);

    /// <summary>
    ///     校验死区
    /// </summary>
    public bool IgnoreSame { get; set; } = true;

    public WatchCallbackDelegate<object> Callback;

    /// <summary>
    ///     S7Plc.Watch 为同一节点登记的全部回调
    /// </summary>
    public List<WatchCallbackDelegate<object>> Callbacks { get; set; } = [];

    public int Interval { get; set; } = 100;

    /// <summary>
    /// Sets only Type and Offset, so Title and FeedbackNodeKey stay empty.
    /// </summary>
    public WatchModel(string offset, string type, WatchCallbackDelegate<object> cb)
    {
        Type = type;
        Offset = offset;
        Callback = cb;
    }

    public WatchModel()
    {
    }
}
