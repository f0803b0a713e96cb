/*
 * Toggles a boolean in the PLC every 500 ms as a heartbeat, driven by a timer that Start and Stop
 * control, and reports each written state through StatusChanged.
 */
using System.Timers;

namespace Connection.S7.component;

// PLC 心跳
public class HeartBeat
{
    private readonly S7PlcNode _node;

    private readonly System.Timers.Timer _timer;

    private bool _status;
    
    public S7Plc Plc { get; set; }

    private const int Interval = 500; // 心跳间隔时间，单位为毫秒
    
    public bool Status => _status;

    public event Action<bool> StatusChanged;

    public HeartBeat(S7PlcNode node, S7Plc plc)
    {
        _node = node;
        _timer = new System.Timers.Timer();
        _timer.Interval = Interval;
        Plc = plc;
    }

    public void Start()
    {
        // Removing the handler before adding it keeps repeated Start calls from subscribing twice.
        _timer.Elapsed -= _timer_Elapsed;
        _timer.Elapsed += _timer_Elapsed;
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    /// <summary>
    ///     写一个相反的值到PLC,心跳
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void _timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        if (Plc == null)
            return;
        if (!Plc.IsConnected)
            return;
        if (!Plc.IsRunning)
            return;

        // The status flips before the write, and its inverse is written, so the PLC receives the
        // previous status: from false the status becomes true and false is written. A failed write
        // keeps the flip but skips StatusChanged.
        _status = !_status;
        try
        {
            Plc.UseBlock(_node.Db).WriteBool(_node.Offset, !_status);
            // 触发事件，通知状态变化
            StatusChanged?.Invoke(_status);
        }
        catch
        {
            Console.WriteLine("心跳异常");
        }
    }
}
