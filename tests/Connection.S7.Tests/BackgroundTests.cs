using System.Collections.Concurrent;
using Connection.S7;
using Connection.S7.component;

namespace Connection.S7.Tests;

/// <summary>
/// Watching, heartbeat and ready bits, which run on timers.
/// </summary>
public class BackgroundTests : PlcTestBase
{
    private readonly ConcurrentQueue<object> _seen = new();

    /// <summary>
    /// For example, Bit(40, 0) is true when the lowest bit of byte 40 is set.
    /// </summary>
    private bool Bit(int offset, int bit) => (Db1[offset] >> bit & 1) == 1;

    /// <summary>
    /// Writes the short big-endian, so -7 becomes FF F9. The lock stops a read served from the same
    /// array from seeing one new byte and one old.
    /// </summary>
    private void SetInt(int offset, short value)
    {
        lock (Db1)
        {
            Db1[offset] = (byte)(value >> 8);
            Db1[offset + 1] = (byte)value;
        }
    }

    private void Stop()
    {
        StandIn.Status = 0x04;
        WaitFor(() => !Plc.IsRunning);
        // lets a timer tick that began while running finish
        Thread.Sleep(200);
    }

    [Fact]
    public void Watch_TwoCallbacksOnOneNode_EachGetsEveryChange()
    {
        var node = S7PlcNode.Create("Level", "Int", 1, "10");
        var second = new ConcurrentQueue<object>();
        WaitFor(() => Plc.IsRunning);

        Plc.Watch(node, v => _seen.Enqueue(v));
        Plc.Watch(node, v => second.Enqueue(v));
        WaitFor(() => !_seen.IsEmpty);
        SetInt(10, 5);
        WaitFor(() => _seen.Count == 2 && second.Contains((short)5));
        // Gives later ticks time to run, so an extra or repeated value would show up in the
        // asserts.
        Thread.Sleep(300);

        // The first read may come before the second callback is added; changes reach both.
        Assert.Equal([(short)0, (short)5], _seen);
        Assert.Equal((short)5, second.Last());

        // Only the node is passed, and the check on _seen shows that its callback stops too.
        Plc.UnWatch(node);
        Thread.Sleep(300);
        SetInt(10, 6);
        Thread.Sleep(300);
        Assert.DoesNotContain((short)6, _seen);
    }

    [Fact]
    public void Watch_GoesOnThroughAnOutage_WithAutoReconnection()
    {
        Plc.UseAutoReconnection(true, TimeSpan.FromMilliseconds(200));
        WaitFor(() => Plc.IsRunning);

        // ticks more often than the status poll, so a read is first to meet the dropped link
        Plc.DB(1).Watch(new WatchModel("92", "Int", v => _seen.Enqueue(v)) { Interval = 10 });
        // This callback always throws, and the watch on 92 still has to reach 9 after the outage.
        Plc.Watch(S7PlcNode.Create("Level", "Int", 1, "94"), _ => throw new InvalidOperationException("callback"));
        WaitFor(() => _seen.Count == 1);
        StandIn.SwitchOff();
        WaitFor(() => !Plc.IsConnected);
        StandIn.SwitchOn();
        WaitFor(() => Plc.IsConnected);
        // Set only after reconnecting, so seeing 9 proves the watch read again over the new
        // connection.
        SetInt(92, 9);

        WaitFor(() => _seen.Contains((short)9));
    }

    [Fact]
    public void DbWatch_FiresOnChangesWhileRunningOnly_AndStopsAfterUnWatch()
    {
        var model = new WatchModel("20.1", "Bool", v => _seen.Enqueue(v));
        WaitFor(() => Plc.IsRunning);

        Plc.DB(1).Watch(model);
        WaitFor(() => _seen.Count == 1);
        Stop();
        // 0b10 sets bit 1 of byte 20, the watched address 20.1, while the PLC is stopped.
        Db1[20] = 0b10;
        Thread.Sleep(300);
        Assert.Single(_seen);

        StandIn.Status = 0x08;
        WaitFor(() => _seen.Count == 2);
        // The change made during STOP is reported only once RUN is back.
        Assert.Equal([false, true], _seen);

        Plc.DB(1).UnWatch(model);
        Thread.Sleep(300);
        Db1[20] = 0;
        Thread.Sleep(300);
        // Clearing the bit after UnWatch would have queued false past the first two values.
        Assert.DoesNotContain(false, _seen.Skip(2));
    }

    [Fact]
    public void DbWatch_OfANode_CallsBackWithTheNewValue()
    {
        WaitFor(() => Plc.IsRunning);

        Plc.DB(1).Watch(S7PlcNode.Create("Speed", "Int", 1, "30"), v => _seen.Enqueue(v));
        WaitFor(() => _seen.Count == 1);
        SetInt(30, -7);

        WaitFor(() => _seen.Count == 2);
        Assert.Equal([(short)0, (short)-7], _seen);
    }

    [Fact]
    public void UseHeartbeat_AlternatesTheBit_AndReportsFalseWhileStopped()
    {
        var node = S7PlcNode.Create("Heartbeat", "Bool", 1, "40.0");
        var bits = new ConcurrentQueue<bool>();
        WaitFor(() => Plc.IsRunning);

        Plc.UseHeartbeat(node, value =>
        {
            _seen.Enqueue(value);
            bits.Enqueue(Bit(40, 0));
        });
        WaitFor(() => _seen.Count >= 3);

        var values = _seen.Cast<bool>().Take(3).ToArray();
        Assert.Equal([values[0], !values[0], values[0]], values);
        // At each callback the stored bit is the opposite of the value passed in.
        Assert.Equal(values.Select(v => !v), bits.Take(3));

        Stop();
        _seen.Clear();
        var bit = Bit(40, 0);
        WaitFor(() => _seen.Count >= 2);
        // While stopped, each callback gets false and the bit in memory stays as it was.
        Assert.All(_seen, v => Assert.Equal(false, v));
        Assert.Equal(bit, Bit(40, 0));

        // a second call takes the place of the first
        var second = new ConcurrentQueue<bool>();
        Plc.UseHeartbeat(node, second.Enqueue);
        Thread.Sleep(100);
        var count = _seen.Count;
        WaitFor(() => second.Count >= 2);
        // The first callback got nothing more once the second call replaced it.
        Assert.Equal(count, _seen.Count);
    }

    [Fact]
    public void HeartBeat_TogglesWhileRunningOnly_AndStops()
    {
        var heartBeat = new HeartBeat(S7PlcNode.Create("Heartbeat", "Bool", 1, "50.1"), Plc);
        // Enqueues true when the stored bit is the opposite of the reported status.
        heartBeat.StatusChanged += status => _seen.Enqueue(Bit(50, 1) == !status);
        WaitFor(() => Plc.IsRunning);

        heartBeat.Start();
        WaitFor(() => _seen.Count >= 2);
        Assert.All(_seen, v => Assert.Equal(true, v));

        Stop();
        var count = _seen.Count;
        Thread.Sleep(700);
        Assert.Equal(count, _seen.Count);

        StandIn.Status = 0x08;
        WaitFor(() => _seen.Count > count);
        heartBeat.Stop();
        Thread.Sleep(100);
        count = _seen.Count;
        Thread.Sleep(700);
        Assert.Equal(count, _seen.Count);
    }

    [Fact]
    public void ReadyStatus_HoldsTheBitAtTheSetLevel()
    {
        var ready = S7PlcNode.Create("Ready", "Bool", 1, "60.2");
        var other = S7PlcNode.Create("Other", "Bool", 1, "61.0");

        Plc.UseReadyStatus(ready);
        WaitFor(() => Bit(60, 2));
        Assert.True(Plc.GetReadyStatus(ready));
        // Clearing the byte checks that the timer writes the ready bit again.
        Db1[60] = 0;
        WaitFor(() => Bit(60, 2));

        Plc.SetReadyStatus(false);
        WaitFor(() => !Bit(60, 2));
        Assert.False(Plc.GetReadyStatus(ready));

        Plc.SetReadyStatus(other);
        // Asserted without waiting, so this call writes the bit at once.
        Assert.True(Bit(61, 0));

        // a second call takes the place of the first
        Plc.UseReadyStatus(other);
        Thread.Sleep(100);
        Db1[60] = 0;
        Thread.Sleep(700);
        // The first node's bit is no longer restored after the switch to the other node.
        Assert.False(Bit(60, 2));
    }

    [Fact]
    public void SysReady_HoldsTheBitAtTheSetLevel()
    {
        var sysReady = new SysReady(S7PlcNode.Create("Ready", "Bool", 1, "70.3"), Plc);

        sysReady.SetReady();
        WaitFor(() => Bit(70, 3));
        Db1[70] = 0;
        WaitFor(() => Bit(70, 3));

        sysReady.SetReady(false);
        WaitFor(() => !Bit(70, 3));
        // Setting every bit checks that bit 3 is driven back to false.
        Db1[70] = 0xFF;
        WaitFor(() => !Bit(70, 3));
    }

    [Fact]
    public void Disconnected_TimersIdle_AndReadyReadsFalse()
    {
        var ready = S7PlcNode.Create("Ready", "Bool", 1, "80.0");
        var heartbeats = new ConcurrentQueue<bool>();
        Db1[80] = 1;
        Plc.Disconnect();

        // Byte 80 holds 1, yet the status reads false while disconnected.
        Assert.False(Plc.GetReadyStatus(ready));
        Plc.SetReadyStatus(S7PlcNode.Create("Other", "Bool", 1, "81.0"));
        Plc.UseReadyStatus(ready, false);
        Plc.UseHeartbeat(S7PlcNode.Create("Heartbeat", "Bool", 1, "82.0"), heartbeats.Enqueue);
        Plc.Watch(S7PlcNode.Create("Level", "Int", 1, "84"), v => _seen.Enqueue(v));
        WaitFor(() => heartbeats.Count >= 2);

        Assert.All(heartbeats, Assert.False);
        // Bytes 80 to 82 keep the values they had before disconnecting, so no timer wrote to them.
        Assert.Equal(new byte[] { 1, 0, 0 }, Db1[80..83]);
        Assert.Empty(_seen);
    }
}
