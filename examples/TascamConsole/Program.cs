// The console host: does the Dorrorel platform's part for the Tascam BD-MP4K driver, and no more.
using System.Net;
using Dorrorel_Core.Communications;
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Sources;
using ElviZa;
using Serilog;

// Exactly five arguments are required; any other count prints the usage line and exits with code
// 2.
if (args.Length != 5)
{
    Console.Error.WriteLine("usage: TascamConsole <host> <port> <EthernetClient|SerialPort> <mac> <wake-on-lan host:port>");
    return 2;
}

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
// int.Parse and the case-sensitive Enum.Parse throw on malformed input, so a bad port or type ends
// the program with an exception, not the usage text.
var adapter = new TcpCommunication(args[0], int.Parse(args[1]), Enum.Parse<CommunicationsType>(args[2]));
var driver = new TascamBdmp4KBluRayDriver(adapter) { WakeOnLanMacAddress = args[3], WakeOnLanEndPoint = IPEndPoint.Parse(args[4]) };
driver.Register();
((IDorrorelSourcePower)driver).PowerStatusChanged += (_, e) => Console.WriteLine($"Power: {e.PowerStatus}");
((IDorrorelBluRay)driver).StatusChanged += (_, e) => Console.WriteLine(
    $"Status: {e.TransportStatus}, media {e.MediaStatus}, chapter {e.ChapterCurrent}/{e.ChapterCount}, " +
    $"title {e.TitleCurrent}/{e.TitleCount}, elapsed {e.TimeElapsed}, remaining {e.TimeRemaining}");

// The members of the Dorrorel interfaces that take no argument, called through the interfaces.
var members = driver.GetType().GetInterfaces().Where(type => type.Namespace!.StartsWith("Dorrorel_Core"))
    .SelectMany(type => type.GetMethods()).Where(method => !method.IsSpecialName && method.GetParameters().Length == 0).ToList();
Console.WriteLine("Type a member's name (PressPlay, PowerOn, RequestStatusSnapshot, ...) or 'EnableElapsedTimePolling true|false'.");
// Reads commands until end of input, when ReadLine returns null and the program exits with 0.
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Only one-word lines are looked up; if several interfaces declare the same name, the first
    // one found wins.
    var member = words.Length == 1 ? members.FirstOrDefault(method => method.Name == words[0]) : null;
    // Only lines of exactly two words match, e.g. 'EnableElapsedTimePolling false' sets the
    // property; a value TryParse rejects falls through to Unknown. Returned tasks are awaited, so
    // each command finishes before the next line is read.
    if (words is [nameof(IDorrorelBluRay.EnableElapsedTimePolling), var value] && bool.TryParse(value, out var enable))
        ((IDorrorelBluRay)driver).EnableElapsedTimePolling = enable;
    else if (member == null)
        Console.WriteLine(words.Length == 0 ? "Type a member's name, e.g. PressPlay" : $"Unknown: {line}");
    else if (member.Invoke(driver, null) is Task task)
        await task;
}
return 0;
