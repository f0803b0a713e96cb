/*
 * Writes a ready flag to a PLC bit every 500 ms once SetReady is first called; the timer starts
 * dormant, and write errors are ignored.
 */
namespace Connection.S7.component;

public class SysReady
{
    private readonly Timer? _timer;
    private bool _ready;

    public SysReady(S7PlcNode node, S7Plc plc)
    {
        _timer = new Timer(_ =>
            {
                try
                {
                    if (!plc.IsConnected) return;
                    plc.UseBlock(node.Db).WriteBool(node.Offset, _ready);
                }
                catch
                {
                    // ignored
                }
            }
            , null, Timeout.Infinite, Timeout.Infinite);
    }

    public void SetReady(bool r = true)
    {
        _ready = r;
        // A later call updates the flag and restarts the timer with an immediate write.
        _timer.Change(0, 500);
    }
}
