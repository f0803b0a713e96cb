using Connection.S7;
using S7PlcStandIn;

namespace Connection.S7.Tests;

/// <summary>
/// Starts a stand-in PLC on a loopback address of its own (DB1 of 1024 bytes, DB2 of 256) and an
/// S7Plc from an S7PlcConfig pointed at it, connected unless asked otherwise.
/// </summary>
public abstract class PlcTestBase : IDisposable
{
    private static int _addresses;

    static PlcTestBase()
    {
        // Each test runs a PLC whose poll, watch and heartbeat timers block pool threads on I/O, many
        // tests side by side; more threads from the start keep them from waiting on one another.
        ThreadPool.SetMinThreads(32, 32);
    }

    protected readonly S7PlcConfig Config;
    protected readonly StandInPlc StandIn;
    protected readonly S7Plc Plc;

    protected PlcTestBase(bool connect = true)
    {
        Config = new S7PlcConfig { Ip = NextAddress() };
        StandIn = new StandInPlc(Config.Ip, (1, 1024), (2, 256));
        StandIn.SwitchOn();
        Plc = Config.GetPlc();
        if (connect) Plc.ConnectAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// 127.0.0.2, 127.0.0.3, ...: one address for each test, so tests may run side by side.
    /// </summary>
    protected static string NextAddress()
    {
        var n = Interlocked.Increment(ref _addresses);
        return $"127.0.{n / 250}.{n % 250 + 2}";
    }

    protected byte[] Db1 => StandIn.Db(1);

    protected static void WaitFor(Func<bool> condition, int milliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(condition());
    }

    public void Dispose()
    {
        // Disconnected first, so the heartbeat, ready and watch timers that outlive the S7Plc idle.
        Plc.Disconnect();
        Config.DisposePlc();
        StandIn.Dispose();
    }
}
