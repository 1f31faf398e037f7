using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dorrorel_Core.Communications;
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Sources;
using TascamStandIn;
using Xunit;

namespace ElviZa.Tests;

// The driver joined as the console host joins it: the real TCP adapter over loopback, to the stand-in player.
public abstract class DriverTestBase : IDisposable
{
    protected const string MAC = "00:11:22:33:44:55";
    protected Bdmp4KStandIn Player;
    protected TcpCommunication Adapter;
    protected readonly ConcurrentQueue<PowerStatus> Powers = new ConcurrentQueue<PowerStatus>();
    protected readonly ConcurrentQueue<StatusEventArgs> Statuses = new ConcurrentQueue<StatusEventArgs>();

    protected TascamBdmp4KBluRayDriver Driver(int port, CommunicationsType type)
    {
        Adapter = new TcpCommunication("127.0.0.1", port, type);
        var driver = new TascamBdmp4KBluRayDriver(Adapter)
        {
            WakeOnLanMacAddress = MAC,
            WakeOnLanEndPoint = new IPEndPoint(IPAddress.Loopback, Player?.UdpPort ?? 9)
        };
        driver.Register();
        driver.PowerStatusChanged += (_, e) => Powers.Enqueue(e.PowerStatus);
        driver.StatusChanged += (_, e) => Statuses.Enqueue(e);
        return driver;
    }

    protected async Task<TascamBdmp4KBluRayDriver> Connected(bool serial)
    {
        Player = new Bdmp4KStandIn(0, 0, MAC, serial);
        var driver = Driver(Player.TcpPort, serial ? CommunicationsType.SerialPort : CommunicationsType.EthernetClient);
        await Until(() => driver.PowerStatus == PowerStatus.On && (serial || !Statuses.IsEmpty));
        return driver;
    }

    protected static async Task Until(Func<bool> condition, int seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(20);
        }
    }

    protected async Task PressAndWait(params (Action Press, string Body)[] keys)
    {
        foreach (var (press, body) in keys)
        {
            press();
            await Until(() => Player.Received.Contains(body));
        }
    }

    public void Dispose()
    {
        Player?.Dispose();
        Adapter?.Disconnect();
    }
}

public class DriverJobTests : DriverTestBase
{
    [Fact]
    public async Task NetworkConnect_GivesOnAndOneStatusReadFromThePlayer()
    {
        await Connected(serial: false);

        var status = Assert.Single(Statuses);
        Assert.Equal(("Home Menu", "Disc Inserted", 1, 12, 1, 3),
            (status.TransportStatus, status.MediaStatus, (int)status.ChapterCurrent, (int)status.ChapterCount, (int)status.TitleCurrent, (int)status.TitleCount));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // the player answers "Normal Standby": Off, with the status cleared
    public async Task SerialConnect_AsksPower_GivesOnOrOffInStandby(bool standby)
    {
        Player = new Bdmp4KStandIn(0, 0, MAC, serial: true);
        if (standby)
            Player.Answer("!7PWR00");
        var driver = Driver(Player.TcpPort, CommunicationsType.SerialPort);

        await Until(() => Player.Received.Contains("!7?PWR"));
        if (standby)
            await Until(() => driver.PowerStatus == PowerStatus.Off && Statuses.Any(s => s.TransportStatus == ""));
        else
            await Until(() => driver.PowerStatus == PowerStatus.On);
    }

    [Fact]
    public async Task TransportAndTray_ReachThePlayer_AndShowInTheNextSnapshot()
    {
        var driver = await Connected(serial: false);

        await PressAndWait((driver.PressPlay, "!7PLY"), (driver.PressPause, "!7PAS"), (driver.PressTrackNext, "!7SKPNX"), (driver.PressOpenTray, "!7OPCOP"));
        await driver.RequestStatusSnapshot();

        Assert.Equal(("Pause", "Tray Open", 2), (driver.TransportStatus, driver.MediaStatus, (int)driver.ChapterCurrent));
    }

    /// <summary>
    /// Answer logs each command before checking it, so this tests only the bodies the driver sends,
    /// not whether the player accepts them.
    /// </summary>
    [Fact]
    public async Task RemoteKeys_ArriveAsTheirBodies()
    {
        var driver = await Connected(serial: false);

        await PressAndWait((((IDorrorelDPad)driver).PressUpArrow, "!7OSD3"), (((IDorrorelSystemNav)driver).PressHome, "!7HOM"),
            (((IDorrorelColorFunctions)driver).PressRed, "!7CBC1"), (((IDorrorelNumPad)driver).Press5, "!7NUM5"));
    }

    [Fact]
    public async Task NetworkPower_OffClosesTheConnection_OnWakesThePlayerAndReconnects()
    {
        var driver = await Connected(serial: false);
        Powers.Clear();

        driver.PowerOff();
        await Until(() => driver.PowerStatus == PowerStatus.Off && !Adapter.IsConnected);
        Assert.Equal(PowerStatus.PoweringOff, Powers.First());
        await Until(() => !Player.IsOn);

        driver.PowerOn();
        await Until(() => driver.PowerStatus == PowerStatus.On, 15);
        Assert.Equal(1, Player.MagicPackets);
        Assert.True(Adapter.IsConnected);
    }

    [Fact]
    public async Task SerialPower_OffClearsTheStatus_OnSendsPwr01()
    {
        var driver = await Connected(serial: true);
        await driver.RequestStatusSnapshot();

        driver.PowerOff();
        // Checked with no wait, so PowerOff is expected to set Off and clear the status before it
        // returns.
        Assert.Equal((PowerStatus.Off, "", 0), (driver.PowerStatus, driver.TransportStatus, (int)driver.ChapterCount));
        await Until(() => !Player.IsOn);

        driver.PowerOn();
        await Until(() => driver.PowerStatus == PowerStatus.On && Player.IsOn);
        Assert.Contains("!7PWR01", Player.Received);
    }

    [Fact]
    public async Task ElapsedTimePolling_BringsTheTimeWhilePlaying_AndStopsWhenTurnedOff()
    {
        var driver = await Connected(serial: false);
        await PressAndWait((driver.PressPlay, "!7PLY"));
        driver.EnableElapsedTimePolling = true;
        await driver.RequestStatusSnapshot();
        Statuses.Clear();

        await Until(() => Statuses.Any(s => s.TimeElapsed > TimeSpan.Zero), 8);
        driver.EnableElapsedTimePolling = false;
        var asked = Player.Received.Count(c => c == "!7?SET");
        await Task.Delay(5500); // the poll's period, and then some: no event tells that nothing is asked
        Assert.Equal(asked, Player.Received.Count(c => c == "!7?SET"));
    }
}

public class DriverRuleTests : DriverTestBase
{
    private static TcpListener FarEnd()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    [Fact]
    public async Task SeveralFramesInOneRead_AreAllApplied_AndUnknownCodesShow()
    {
        using var listener = FarEnd();
        var driver = Driver(((IPEndPoint)listener.LocalEndpoint).Port, CommunicationsType.SerialPort);
        using var farEnd = await listener.AcceptTcpClientAsync();

        // Three unasked frames in one write; waiting for chapter 7, the last, then checking ZZ and
        // QQ shows that all three were applied from the one read.
        await farEnd.GetStream().WriteAsync("!7SSTZZ\r!7MSTQQ\r!7TN007\r"u8.ToArray());

        await Until(() => driver.ChapterCurrent == 7);
        Assert.Equal(("Unknown(ZZ)", "Unknown(QQ)"), (driver.TransportStatus, driver.MediaStatus));
    }

    /// <summary>
    /// The far end answers "nack" to each read that is exactly "!7PWR00\r" and "ack" to anything
    /// else; five sends and then Off are expected.
    /// </summary>
    [Fact]
    public async Task NetworkPowerOffAnsweredNack_IsSentFiveTimesAtMost_AndEndsOff()
    {
        using var listener = FarEnd();
        var driver = Driver(((IPEndPoint)listener.LocalEndpoint).Port, CommunicationsType.EthernetClient);
        var powerOffs = 0;
        _ = Task.Run(async () =>
        {
            using var farEnd = await listener.AcceptTcpClientAsync();
            var buffer = new byte[1024];
            int read;
            while ((read = await farEnd.GetStream().ReadAsync(buffer)) > 0)
            {
                var isPowerOff = Encoding.ASCII.GetString(buffer, 0, read) == "!7PWR00\r";
                powerOffs += isPowerOff ? 1 : 0;
                await farEnd.GetStream().WriteAsync(isPowerOff ? "nack"u8.ToArray() : "ack"u8.ToArray());
            }
        });
        await Until(() => driver.PowerStatus == PowerStatus.On && !Statuses.IsEmpty);

        driver.PowerOff();

        await Until(() => driver.PowerStatus == PowerStatus.Off);
        Assert.Equal(5, powerOffs);
    }

    // The platform's adapter may end a connect at once when the player refuses it or can't be reached.
    private class RefusingAdapter : IDorrorelCommunication
    {
        public int Connects;
        public CommunicationsType CommunicationsType => CommunicationsType.EthernetClient;
        public bool IsConnected => false;
        public void Connect() => ConnectAsync();
        public Task ConnectAsync() => Task.FromResult(Interlocked.Increment(ref Connects));
        public void Disconnect() { }
        public Task DisconnectAsync() => Task.CompletedTask;
        public Task SendAsync(string message) => Task.CompletedTask;
        public event EventHandler<DataReceivedEventArgs> DataReceived { add { } remove { } }
        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged { add { } remove { } }
        public event EventHandler<CommunicationStatusEventArgs> StatusChanged { add { } remove { } }
    }

    /// <summary>
    /// The constructor alone makes the first connect. After PowerOn, one second must hold exactly
    /// one more, with the state still PoweringOn because this adapter never connects.
    /// </summary>
    [Fact]
    public async Task NetworkPowerOn_ConnectRefusedAtOnce_TriesOnceInEachAttemptsTime()
    {
        var adapter = new RefusingAdapter();
        var driver = new TascamBdmp4KBluRayDriver(adapter) { WakeOnLanMacAddress = MAC, WakeOnLanEndPoint = new IPEndPoint(IPAddress.Loopback, 9) };
        await Until(() => adapter.Connects == 1);

        driver.PowerOn();

        await Task.Delay(1000);
        Assert.Equal((2, PowerStatus.PoweringOn), (adapter.Connects, driver.PowerStatus));
    }

    [Fact]
    public async Task FarEndClosing_GivesOff()
    {
        var driver = await Connected(serial: false);

        Player.Answer("!7PWR00"); // switched off at its front panel: it closes its port

        await Until(() => driver.PowerStatus == PowerStatus.Off);
    }

    /// <summary>
    /// No PoweringOn may be raised while On, and the PowerOn during powering off must send no magic
    /// packet.
    /// </summary>
    [Fact]
    public async Task PowerOn_WhileOnOrPoweringOff_SendsNothing()
    {
        var driver = await Connected(serial: false);

        driver.PowerOn();
        driver.PowerOff();
        driver.PowerOn();

        await Until(() => driver.PowerStatus == PowerStatus.Off && !Player.IsOn);
        Assert.DoesNotContain(PowerStatus.PoweringOn, Powers);
        Assert.Equal(0, Player.MagicPackets);
    }
}
