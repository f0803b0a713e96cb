using Connection.S7;

namespace Connection.S7.Tests;

public class ConnectionTests() : PlcTestBase(connect: false)
{
    [Fact]
    public async Task ConnectAsync_ConnectsAndThePollSeesTheCpuRunning()
    {
        await Plc.ConnectAsync();

        Assert.True(Plc.IsConnected);
        WaitFor(() => Plc.IsRunning);
    }

    [Fact]
    public async Task ConnectAsync_WhereNothingListens_ThrowsAndReportsFailure()
    {
        using var plc = new S7PlcConfig { Ip = NextAddress() }.GetPlc();
        var results = new List<bool>();
        plc.AfterConnecting += (_, connected) => results.Add(connected);

        await Assert.ThrowsAnyAsync<Exception>(() => plc.ConnectAsync());

        Assert.Equal([false], results);
        Assert.False(plc.IsConnected);
    }
}
