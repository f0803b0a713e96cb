/*
 * Tests connecting and disconnecting, the status poll that drives the running, stopped and status
 * events, and reconnection after the link drops. StandIn serves the connection, and a test changes
 * what it reports through Status or SwitchOff and SwitchOn. Each test then waits with WaitFor for
 * the S7Plc state to follow. Because the poll runs on its own, event checks allow for timing:
 * order is compared only where it is fixed, and short sleeps show that nothing more arrives.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Connection.S7;
using S7.Net;

namespace Connection.S7.Tests;

/// <summary>
/// Connecting, the status poll and reconnection.
/// </summary>
public class ConnectionTests() : PlcTestBase(connect: false)
{
    /// <summary>
    /// A ConcurrentQueue, because handlers can run on the poll's threads while the test thread
    /// reads the queue.
    /// </summary>
    private readonly ConcurrentQueue<string> _events = new();

    private void Record()
    {
        Plc.BeforeConnecting += (_, _) => _events.Enqueue("before");
        Plc.AfterConnecting += (_, ok) => _events.Enqueue($"after {ok}");
        Plc.OnConnected += (_, _) => _events.Enqueue("connected");
        Plc.OnDisconnected += (_, _) => _events.Enqueue("disconnected");
        Plc.OnRunning += (_, _) => _events.Enqueue("running");
        Plc.OnStoped += (_, _) => _events.Enqueue("stopped");
        Plc.OnStatusChanged += (_, status) => _events.Enqueue($"status {status}");
    }

    [Fact]
    public async Task ConnectAsync_ConnectsAndThePollSeesTheCpuRunning()
    {
        Record();

        await Plc.ConnectAsync();

        Assert.True(Plc.IsConnected);
        WaitFor(() => Plc.IsRunning);
        Assert.Equal("before", _events.First());
        // Only "before" is sure to come first. The other events can arrive in any order, so they
        // are sorted before comparing, and status 8 goes with running.
        Assert.Equal(["after True", "connected", "running", "status 8"], _events.Skip(1).Order());

        await Plc.DisconnectAsync();
        Assert.False(Plc.IsConnected);
        Assert.False(Plc.IsRunning);
    }

    [Fact]
    public void Connect_AndDisconnect_OpenAndCloseTheLink()
    {
        Record();

        Plc.Connect();
        Assert.True(Plc.IsConnected);
        Assert.Contains("connected", _events);

        Plc.Disconnect();
        Assert.False(Plc.IsConnected);
        Assert.False(Plc.GetPlc().IsConnected);
    }

    [Fact]
    public async Task ConnectAsync_WhereNothingListens_ThrowsAndReportsFailure()
    {
        using var plc = new S7PlcConfig { Ip = NextAddress() }.GetPlc();
        var results = new List<bool>();
        plc.AfterConnecting += (_, connected) => results.Add(connected);

        // The failure is thrown as a plain Exception with the S7.Net PlcException inside, after
        // AfterConnecting has reported false once.
        var ex = await Assert.ThrowsAsync<Exception>(() => plc.ConnectAsync());

        Assert.IsType<PlcException>(ex.InnerException);
        Assert.Equal([false], results);
        Assert.False(plc.IsConnected);
    }

    [Fact]
    public async Task ConnectAsync_PeerThatNeverAnswers_TimesOut()
    {
        var address = NextAddress();
        // The listener accepts TCP on port 102 but never answers, so the connect must give up with
        // a TimeoutException rather than a PlcException.
        var silent = new TcpListener(IPAddress.Parse(address), 102);
        silent.Start();
        try
        {
            using var plc = new S7PlcConfig { Ip = address }.GetPlc();
            await Assert.ThrowsAsync<TimeoutException>(() => plc.ConnectAsync(1));
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void GetPlc_AfterAnIpChange_DisposesTheOldPlc_AndEndsItsTimers()
    {
        var beats = new ConcurrentQueue<bool>();
        Plc.Connect();
        WaitFor(() => Plc.IsRunning);
        Plc.UseHeartbeat(S7PlcNode.Create("Heartbeat", "Bool", 1, "0.0"), beats.Enqueue);
        Plc.UseReadyStatus(S7PlcNode.Create("Ready", "Bool", 1, "0.1"));
        WaitFor(() => beats.Contains(true));

        // Changing Ip makes the next GetPlc build a new PLC and dispose the old one, which closes
        // its link.
        Config.Ip = NextAddress();
        Assert.NotSame(Plc, Config.GetPlc());

        Assert.False(Plc.IsConnected);
        Assert.False(Plc.GetPlc().IsConnected);
        // lets a tick that began before the Dispose finish
        Thread.Sleep(200);
        var count = beats.Count;
        // If the heartbeat timer still ran, more beats would arrive during this wait.
        Thread.Sleep(700);
        Assert.Equal(count, beats.Count);
    }

    [Fact]
    public async Task StatusChanges_RaiseTheirEventsOnEveryChangeOnly()
    {
        Record();
        await Plc.ConnectAsync();
        WaitFor(() => Plc.IsRunning);

        // Status 4 is followed by stopped and status 8 by running. Each change gives one event of
        // each kind.
        StandIn.Status = 0x04;
        WaitFor(() => !Plc.IsRunning);
        StandIn.Status = 0x08;
        WaitFor(() => Plc.IsRunning);
        // Leaves time for further polls, so any repeated event would show up in the list.
        Thread.Sleep(300);

        Assert.Equal(["running", "status 8", "stopped", "status 4", "running", "status 8"],
            _events.Where(e => e is "running" or "stopped" || e.StartsWith("status")));
    }

    [Fact]
    public async Task Status15_ClosesTheLink()
    {
        Record();
        await Plc.ConnectAsync();

        // Status 15 makes the poll close the link and raise OnDisconnected.
        StandIn.Status = 15;

        WaitFor(() => !Plc.IsConnected);
        Assert.Contains("status 15", _events);
        Assert.Contains("disconnected", _events);
    }

    [Fact]
    public async Task AutoReconnection_ReconnectsOnceThePlcIsBack()
    {
        Record();
        // Reconnection is tried every 200 ms while the link is down.
        Plc.UseAutoReconnection(true, TimeSpan.FromMilliseconds(200));
        await Plc.ConnectAsync();

        StandIn.SwitchOff();
        WaitFor(() => !Plc.IsConnected);
        Thread.Sleep(300);
        StandIn.SwitchOn();

        WaitFor(() => Plc.IsConnected);
        // One drop gives one disconnected and two connected events, the first connect included,
        // and a read afterwards still works.
        Assert.Single(_events, "disconnected");
        Assert.Equal(2, _events.Count(e => e == "connected"));
        Assert.True(Plc.ReadNodes([S7PlcNode.Create("N", "int", 1, "0")]).ContainsKey("N"));
    }

    [Fact]
    public async Task WithoutAutoReconnection_TheLinkStaysDown()
    {
        await Plc.ConnectAsync();

        StandIn.SwitchOff();
        WaitFor(() => !Plc.IsConnected);
        StandIn.SwitchOn();
        // With no reconnection set up, the link stays closed after StandIn is back.
        Thread.Sleep(500);

        Assert.False(Plc.IsConnected);
        Assert.False(Plc.GetPlc().IsConnected);
    }
}
