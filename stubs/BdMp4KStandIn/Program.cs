// Stands in for a Tascam BD-MP4K Blu-ray player, a device, which isn't rebuilt here: listens on 127.0.0.1.
using TascamStandIn;

if (args.Length != 4 || args[3] is not ("network" or "serial"))
{
    Console.Error.WriteLine("usage: BdMp4KStandIn <tcp-port> <udp-port> <mac> <network|serial>");
    return 2;
}

using var player = new Bdmp4KStandIn(int.Parse(args[0]), int.Parse(args[1]), args[2], args[3] == "serial");
Console.WriteLine($"Stand-in BD-MP4K, {args[3]} mode, on 127.0.0.1: TCP {player.TcpPort}, Wake-on-LAN UDP {player.UdpPort}, MAC {args[2]}");
await Task.Delay(Timeout.Infinite);
return 0;
