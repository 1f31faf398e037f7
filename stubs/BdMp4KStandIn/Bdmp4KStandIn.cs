// Stands in for a Tascam BD-MP4K Blu-ray player, a device, which isn't rebuilt here. It answers the "!7" protocol
// as the Tascam driver reads it, from state that it keeps, and prints each command and each change of its state.
// In network mode its TCP port closes in standby until a Wake-on-LAN magic packet with its MAC reaches its UDP port;
// in serial mode the port stays open, PWR01 wakes it, and anything else is answered "Normal Standby".
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TascamStandIn;

public class Bdmp4KStandIn : IDisposable
{
    private static readonly HashSet<string> Commands = new HashSet<string>(
        ("CBC1 CBC2 CBC3 CBC4 OSD1 OSD2 OSD3 OSD4 ENT GSKNX GSKPV RET CLR TMN HOM DSP SMN OMN NUM0 NUM1 NUM2 NUM3 NUM4 " +
         "NUM5 NUM6 NUM7 NUM8 NUM9 PWR00 PWR01 SCNFf PAS PLY STP SCNRf SKPNX SKPPV OPCOP OPCCL").Split(' '));
    private static readonly TimeSpan DiscLength = new TimeSpan(2, 15, 0);
    private const int CHAPTER_COUNT = 12;
    private const int TITLE_COUNT = 3;

    private readonly byte[] _mac;
    private readonly bool _serial;
    private readonly UdpClient _udp;
    private readonly List<TcpClient> _clients = new List<TcpClient>();
    private readonly object _lock = new object();
    private TcpListener _listener;
    private string _transport = "DVHM";
    private string _media = "CI";
    private int _chapter = 1;
    private TimeSpan _elapsed;
    private DateTime? _playingSince;

    public Bdmp4KStandIn(int tcpPort, int udpPort, string mac, bool serial)
    {
        _mac = Convert.FromHexString(mac.Replace(":", "").Replace("-", ""));
        _serial = serial;
        TcpPort = tcpPort;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        UdpPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        Listen();
        _ = ReceiveMagicPackets();
    }

    public int TcpPort { get; private set; }
    public int UdpPort { get; }
    public bool IsOn { get; private set; } = true;
    public int MagicPackets { get; private set; }
    public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

    private TimeSpan Elapsed => _playingSince is { } since ? Min(_elapsed + (DateTime.UtcNow - since), DiscLength) : _elapsed;
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    private string State => $"power {(IsOn ? "on" : "standby")}, transport {_transport}, media {_media}, chapter {_chapter}/{CHAPTER_COUNT}";

    // The reply to one command (without its CR).
    public string Answer(string command)
    {
        Console.WriteLine($"Stand-in received: {command}");
        Received.Enqueue(command);
        lock (_lock)
        {
            var before = State;
            var reply = Reply(command);
            if (State != before)
                Console.WriteLine($"Stand-in state: {State}");
            return reply;
        }
    }

    private string Reply(string command)
    {
        if (!IsOn)
        {
            if (command != "!7PWR01")
                return "Normal Standby";
            Wake();
            return "ack+!7PWR01\r";
        }
        if (!command.StartsWith("!7"))
            return "nack";
        var body = command[2..];
        if (body.StartsWith('?'))
            return Status(body[1..]) is { } frame ? $"ack+!7{frame}\r" : "nack";
        if (!Commands.Contains(body))
            return "nack";
        Apply(body);
        return "ack";
    }

    private string Status(string query) => query switch
    {
        "PWR" => "PWR01",
        "SST" => "SST" + _transport,
        "MST" => "MST" + _media,
        "STT" => $"TT{CHAPTER_COUNT:D3}",
        "STC" => $"TN{_chapter:D3}",
        "STG" => $"TGN{TITLE_COUNT:D3}",
        "SGN" => "GNM001",
        "SET" => "SET" + Hhhmmss(Elapsed),
        "SRT" => "SRT" + Hhhmmss(DiscLength - Elapsed),
        _ => null
    };

    private static string Hhhmmss(TimeSpan time) => $"{(int)time.TotalHours:D3}{time.Minutes:D2}{time.Seconds:D2}";

    private void Apply(string body)
    {
        switch (body)
        {
            case "PLY": SetTransport("PL"); break;
            case "PAS": SetTransport("PP"); break;
            case "STP": SetTransport("DVHM"); _elapsed = TimeSpan.Zero; break;
            case "SCNFf": SetTransport("DVFF"); break;
            case "SCNRf": SetTransport("DVFR"); break;
            case "SKPNX": _chapter = Math.Min(_chapter + 1, CHAPTER_COUNT); break;
            case "SKPPV": _chapter = Math.Max(_chapter - 1, 1); break;
            case "OPCOP": _media = "TO"; break;
            case "OPCCL": _media = "CI"; break;
            case "PWR00": Standby(); break;
        }
    }

    private void SetTransport(string code)
    {
        _elapsed = Elapsed;
        _playingSince = code == "PL" ? DateTime.UtcNow : null;
        _transport = code;
    }

    private void Standby()
    {
        SetTransport("DVHM");
        IsOn = false;
        if (_serial)
            return;
        _listener.Stop();
        var clients = _clients.ToList();
        _clients.Clear();
        Task.Delay(200).ContinueWith(_ => clients.ForEach(client => client.Dispose())); // a moment to shut down
    }

    private void Wake()
    {
        IsOn = true;
        if (!_serial)
            Listen();
    }

    private void Listen()
    {
        _listener = new TcpListener(IPAddress.Loopback, TcpPort);
        _listener.Start();
        TcpPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Accept(_listener);
    }

    private async Task Accept(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (_lock)
                    _clients.Add(client);
                _ = Serve(client);
            }
        }
        catch (Exception)
        {
            // the listener was stopped
        }
    }

    private async Task Serve(TcpClient client)
    {
        var stream = client.GetStream();
        var buffer = new byte[1024];
        var pending = "";
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                pending += Encoding.Latin1.GetString(buffer, 0, read);
                for (int end; (end = pending.IndexOf('\r')) >= 0; pending = pending[(end + 1)..])
                    await stream.WriteAsync(Encoding.Latin1.GetBytes(Answer(pending[..end])));
            }
        }
        catch (Exception)
        {
            // the connection was closed
        }
        client.Dispose();
    }

    private async Task ReceiveMagicPackets()
    {
        try
        {
            while (true)
            {
                var packet = (await _udp.ReceiveAsync()).Buffer;
                Console.WriteLine($"Stand-in received a UDP packet: {Convert.ToHexString(packet)}");
                if (packet.Length != 102 || packet[..6].Any(b => b != 0xFF) ||
                    Enumerable.Range(1, 16).Any(i => !packet.AsSpan(i * 6, 6).SequenceEqual(_mac)))
                    continue;
                MagicPackets++;
                lock (_lock)
                {
                    Console.WriteLine(IsOn ? "Stand-in: magic packet with its MAC, already on" : "Stand-in: magic packet with its MAC, waking");
                    if (!IsOn)
                        Wake();
                }
            }
        }
        catch (Exception)
        {
            // the stand-in was disposed
        }
    }

    public void Dispose()
    {
        _udp.Dispose();
        lock (_lock)
        {
            _listener.Stop();
            _clients.ForEach(client => client.Dispose());
        }
    }
}
