/*
 * Declares the PLC lifecycle events for connecting, connected, disconnected, running, stopped,
 * status byte changes and errors, each with a protected virtual method that raises it with this as
 * sender. A raiser does nothing while its event has no subscribers, and derived classes can
 * override one to add work around the raise.
 */
namespace Connection.S7;

public class S7PlcEvents
{
    public event EventHandler? OnDisconnected;
    public event EventHandler? OnConnected;
    public event EventHandler? OnStoped;
    public event EventHandler? OnRunning;
    public event EventHandler<Exception>? OnError;
    public event EventHandler? BeforeConnecting;
    public event EventHandler<bool>? AfterConnecting;
    public event EventHandler<byte>? OnStatusChanged;

    protected virtual void OnDisconnectedHandler(EventArgs e)
    {
        OnDisconnected?.Invoke(this, e);
    }

    protected virtual void OnConnectedHandler(EventArgs e)
    {
        OnConnected?.Invoke(this, e);
    }

    /// <summary>
    /// The new status byte is passed as the event argument.
    /// </summary>
    protected virtual void OnStatusChangedHandler(byte newStatus)
    {
        OnStatusChanged?.Invoke(this, newStatus);
    }

    protected virtual void OnStopedHandler(EventArgs e)
    {
        OnStoped?.Invoke(this, e);
    }

    protected virtual void OnErrorHandler(Exception e)
    {
        OnError?.Invoke(this, e);
    }

    protected virtual void OnRunningHandler(EventArgs e)
    {
        OnRunning?.Invoke(this, e);
    }

    protected virtual void BeforeConnectingHandler(EventArgs e)
    {
        BeforeConnecting?.Invoke(this, e);
    }

    protected virtual void AfterConnectingHandler(bool e)
    {
        AfterConnecting?.Invoke(this, e);
    }
}
