namespace Connection.S7;

public class WatchModel : S7PlcNode
{
    public delegate void WatchCallbackDelegate<T>(T o);

    /// <summary>
    ///     校验死区
    /// </summary>
    public bool IgnoreSame { get; set; } = true;

    public WatchCallbackDelegate<object> Callback;

    public int Interval { get; set; } = 100;

    /// <summary>
    /// Title stays empty here, so no feedback key is derived until Title is assigned.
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
