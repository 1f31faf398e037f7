/*
 * Controls a disc player through an injected communication adapter using a text protocol in which
 * every command and status frame begins with "!7" and commands end with a carriage return. Button
 * and transport methods build a command and queue it on a background task, and
 * SendMessageWithResponse serialises all traffic so only one command waits for its ack or nack at
 * a time. Incoming text is buffered by CommunicationDriverOnDataReceived, cut into frames, and
 * routed by ProcessFrame either to the pending command's ack handler or to ParseStatusFrame, which
 * updates the status properties and raises StatusChanged. Power state follows the connection: on
 * Ethernet, power-on sends Wake-on-LAN packets and reconnects and power-off sends the command then
 * disconnects, while losing the connection clears all status and cancels queued waits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Dorrorel_Core.Functions;
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Global;
using Dorrorel_Core.Interfaces.Sources;
using Serilog;
using TextFunctions =  Dorrorel_Core.Functions.TextFunctions;
// ReSharper disable UnusedMember.Global

// ReSharper disable PossibleUnintendedReferenceComparison

// ReSharper disable AccessToModifiedClosure

namespace ElviZa;

public class TascamBdmp4KBluRayDriver : IDorrorelBluRay, IDorrorelLogger, IDorrorelRegistration, IDorrorelColorFunctions, IDorrorelDPad, IDorrorelSystemNav, IDorrorelTransport, IDorrorelNumPad, IDorrorelSourcePower
{
    /// <summary>
    /// Fires every 5 seconds until stopped; it runs only while polling is enabled and the transport
    /// reports Play, as ProcessTransportStatus and EnableElapsedTimePolling decide.
    /// </summary>
    private readonly System.Timers.Timer _elapsedTimePoll = new System.Timers.Timer(5000) { AutoReset = true };
    private bool _enableElapsedTimePolling;
    /// <summary>
    /// Prefix of every outgoing command and of every frame ParseStatusFrame accepts; the ack and
    /// nack tokens are matched case-insensitively and may arrive without a carriage return, so the
    /// receive loop also searches for them inside the buffer.
    /// </summary>
    private const string DEVICE_PREFIX = "!7";
    private const string ACK_TOKEN = "ack";
    private const string NACK_TOKEN = "nack";

    #region Private Variables

    private bool _registered;
    private Serilog.ILogger _classLogger = Log.Logger.ForContext<TascamBdmp4KBluRayDriver>();
    /// <summary>
    /// Holds received text that has not yet formed a complete frame; the receive path touches it
    /// only under _receiveProcessLock.
    /// </summary>
    private readonly ThreadSafeStringBuilder _buffer = new ThreadSafeStringBuilder();
    private readonly object _receiveProcessLock = new object();
    /// <summary>
    /// One slot: at most one command is on the wire awaiting its reply, and others wait in
    /// SendMessageWithResponse until it is released after the reply and the 50 ms gap, or after a
    /// failure or timeout.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _messageInProgress = new System.Threading.SemaphoreSlim(1,1);
    /// <summary>
    /// Cancelled and replaced when the link drops or five consecutive replies time out, which makes
    /// commands still waiting on the semaphore or in the post-reply pause give up.
    /// </summary>
    private System.Threading.CancellationTokenSource _cancelActivities = new System.Threading.CancellationTokenSource();
    /// <summary>
    /// Milliseconds paused after a successful reply before the next queued command may send.
    /// </summary>
    private const ushort WAIT_BETWEEN_MESSAGES = 50;
    /// <summary>
    /// Counts consecutive response timeouts; any ack or nack resets it, and reaching 5 triggers a
    /// full reset of the link.
    /// </summary>
    private int _timeOutCounter = 0;
    /// <summary>
    /// Guards the status properties while a frame is applied and while Snapshot copies them, so a
    /// StatusChanged event never carries a half-updated set.
    /// </summary>
    private readonly object _statusLock = new object();
    private PowerStatus _powerStatus;

    #endregion

    /// <summary>
    /// The handler runs as an async lambda on the Elapsed event, so a slow request does not block
    /// the timer; with AutoReset a new tick can start while earlier requests are still queued on
    /// the semaphore.
    /// </summary>
    private void SetupElapsedTimePoll()
    {
        _elapsedTimePoll.Elapsed += async (sender, args) =>
        {
            await RequestElapsedTime();
        };
    }

    public bool EnableElapsedTimePolling
    {
        get => _enableElapsedTimePolling;
        // Enabling starts the timer only if playback is already running; otherwise the next "Play"
        // transport frame starts it. Disabling stops it at once whatever the transport state.
        set
        {
            _enableElapsedTimePolling = value;

            if (value)
            {
                if (TransportStatus.Equals("Play"))
                {
                    _elapsedTimePoll.Start();
                }
            }
            else
            {
                _elapsedTimePoll.Stop();
            }
        }
    }

    /// <summary>
    /// While true, ParseStatusFrame skips raising StatusChanged per frame so a batch of queries
    /// produces one event at the end; RequestElapsedTime and RequestStatusSnapshot both set it.
    /// </summary>
    private bool _isRequestingStatusSnapshot;

    /// <summary>
    /// Queries elapsed and remaining time as one batch; each RequestStatus awaits its ack before
    /// the next is sent, and the replies arrive as "!7SET" and "!7SRT" frames that update
    /// TimeElapsed and TimeRemaining.
    /// </summary>
    private async Task RequestElapsedTime()
    {
        _isRequestingStatusSnapshot = true;
        await RequestStatus("SET");
        await RequestStatus("SRT");
        _isRequestingStatusSnapshot = false;
        RaiseStatusChanged();
    }

    #region Device Commands

    /// <summary>
    /// Each button sends one fire-and-forget command, e.g. PressRed sends "!7CBC1\r"; the method
    /// returns before the player acknowledges, so failures show only in the log.
    /// </summary>
    public void PressRed() => SendDeviceCommand("CBC1");
    public void PressGreen() => SendDeviceCommand("CBC2");
    public void PressBlue() => SendDeviceCommand("CBC3");
    public void PressYellow() => SendDeviceCommand("CBC4");
    public void PressDownArrow() => SendDeviceCommand("OSD4");
    public void PressLeftArrow() => SendDeviceCommand("OSD1");
    public void PressRightArrow() => SendDeviceCommand("OSD2");
    public void PressUpArrow() => SendDeviceCommand("OSD3");
    public void PressOk() => SendDeviceCommand("ENT");
    public void PressPageDown() => SendDeviceCommand("GSKNX");
    public void PressPageUp() => SendDeviceCommand("GSKPV");
    public void PressBack() => SendDeviceCommand("RET");
    public void PressExit() => SendDeviceCommand("CLR");
    public void PressGuide() => SendDeviceCommand("TMN");
    public void PressHome() => SendDeviceCommand("HOM");
    public void PressInfo() => SendDeviceCommand("DSP");
    public void PressMenu() => SendDeviceCommand("SMN");
    public void PressOptionMenu() => SendDeviceCommand("OMN");
    public void Press0() => SendDeviceCommand("NUM0");
    public void Press1() => SendDeviceCommand("NUM1");
    public void Press2() => SendDeviceCommand("NUM2");
    public void Press3() => SendDeviceCommand("NUM3");
    public void Press4() => SendDeviceCommand("NUM4");
    public void Press5() => SendDeviceCommand("NUM5");
    public void Press6() => SendDeviceCommand("NUM6");
    public void Press7() => SendDeviceCommand("NUM7");
    public void Press8() => SendDeviceCommand("NUM8");
    public void Press9() => SendDeviceCommand("NUM9");

    /// <summary>
    /// Ignored while powering off or already on, so a repeated press cannot start a second wake
    /// sequence.
    /// </summary>
    public void PowerOn()
    {
        if (PowerStatus == PowerStatus.PoweringOff)
        {
            _classLogger.Debug("PowerOn called but player is currently powering off. Ignoring command");
            return;
        }

        if (PowerStatus == PowerStatus.On)
        {
            _classLogger.Debug("PowerOn called but player is already on. Ignoring command");
            return;
        }
        
        // On Ethernet the player is reached again through Wake-on-LAN and a reconnect on a
        // background task; PowerOn itself returns at once and PowerStatus moves to PoweringOn from
        // that task.
        if (IsEthernetCommunication())
        {
            Task.Run(async () =>
            {   PowerStatus = PowerStatus.PoweringOn;
                int attempts = 0;
                // Up to 5 rounds, each capped at 10 seconds: if ConnectAsync has not finished by
                // then the attempt is abandoned with a disconnect, and if it finished without
                // connecting the rest of the 10 seconds is waited out so packets are spaced
                // evenly. The worst case is about 50 seconds before falling back to Off.
                do
                {
                    SendWakeOnLanPacket();
                    ClassLogger.Verbose("[{Device}]: Sent Wake-on-LAN packet. Attempt {Attempt}", this, attempts);
                    
                    var connectTask = _communicationDriver.ConnectAsync();
                    var attemptTime = Task.Delay(10000);
                    if (await Task.WhenAny(connectTask, attemptTime) != connectTask)
                    {
                        await _communicationDriver.DisconnectAsync();
                    }
                    else if (_communicationDriver.IsConnected == false)
                    {
                        await attemptTime;
                    }
                    attempts++;
                } while (_communicationDriver.IsConnected == false && attempts < 5);
                
                if (_communicationDriver.IsConnected)
                {
                    // A fresh token source is needed because a disconnect cancels the old one, and
                    // a cancelled token would make every later command return false while queuing.
                    _cancelActivities = new System.Threading.CancellationTokenSource();
                    PowerStatus = PowerStatus.On;
                    return;
                }

                ClassLogger.Warning("[{Device}]: Failed to connect after sending Wake-on-LAN packets. 10 times ", this);
                PowerStatus = PowerStatus.Off;
            });
        }
        else
        {
             // On serial the power command is sent directly; PowerStatus changes only when a
             // "!7PWR" frame or a connection event reports it.
             _communicationDriver.Connect();
            SendDeviceCommand("PWR01");
        }
    }

    public void PowerOff()
    {
        // On Ethernet the power-off command is retried up to 5 times until acknowledged, then
        // PowerStatus is set to Off and the link is closed whether or not the player confirmed.
        if (IsEthernetCommunication())
        {
            PowerStatus = PowerStatus.PoweringOff;
            Task.Run(async () =>
            {
                int attempts = 0;
                bool result;
                do
                {
                    result = await SendMessageWithResponse("!7PWR00\r");
                    attempts++;
                } while (!result && attempts < 5);

                PowerStatus = PowerStatus.Off;
                await _communicationDriver.DisconnectAsync();
            });
        }
        else
        {
            // Serial sends without waiting, and the status is cleared immediately rather than
            // after a reply.
            SendDeviceCommand("PWR00");
            SetToPowerOffStatus();
        }
    }

    /// <summary>
    /// Transport commands follow the same fire-and-forget path; the resulting playback state is
    /// seen only when an "!7SST" frame is parsed.
    /// </summary>
    public void PressFastForward() => SendDeviceCommand("SCNFf");
    public void PressPause() => SendDeviceCommand("PAS");
    public void PressPlay() => SendDeviceCommand("PLY");
    public void PressStop() => SendDeviceCommand("STP");
    public void PressFastRewind() => SendDeviceCommand("SCNRf");
    public void PressTrackNext() => SendDeviceCommand("SKPNX");
    public void PressTrackPrevious() => SendDeviceCommand("SKPPV");
    public void PressOpenTray() => SendDeviceCommand("OPCOP");
    public void PressCloseTray() => SendDeviceCommand("OPCCL");

    #endregion

    #region Device Parsers

    /// <summary>
    /// A result of ExtractDigits that is not a valid ushort, such as an empty string or a value
    /// above 65535, becomes 0.
    /// </summary>
    private void ProcessChapterCountStatus(string frame)
    {
        ChapterCount = ushort.TryParse(frame.ExtractDigits(), out var value) ? value : (ushort)0;
        ClassLogger.Debug("[{Device}]: Total Chapters status: [{TotalChapters}]", this, ChapterCount);
    }

    private void ProcessChapterCurrentStatus(string frame)
    {
        ChapterCurrent = ushort.TryParse(frame.ExtractDigits(), out var value) ? value : (ushort)0;
        ClassLogger.Debug("[{Device}]: Current chapter status: [{CurrentChapter}]", this, ChapterCurrent);
    }

    private void ProcessTimeElapsedStatus(string frame)
    {
        TimeElapsed = ParseTime(frame);
        ClassLogger.Debug("[{Device}]: Elapsed time status: [{TimeElapsed}]", this, TimeElapsed);
    }

    private void ProcessMediaStatus(string frame)
    {
        MediaStatus = DecodeMediaStatus(frame);
        ClassLogger.Debug("[{Device}]: Disc/Media status: [{MediaStatus}]", this, MediaStatus);
    }

    /// <summary>
    /// Unlisted codes stay visible as "Unknown(code)", e.g. "XX" becomes "Unknown(XX)".
    /// </summary>
    private static string DecodeMediaStatus(string code) => code switch
    {
        "NC" => "No Disc",
        "CI" => "Disc Inserted",
        "UF" => "Unknown Disc",
        "TO" => "Tray Open",
        "TC" => "Tray Closed",
        "TE" => "Tray Error",
        _ => $"Unknown({code})"
    };

    /// <summary>
    /// Where prefixes overlap the longer one is tried first, so "!7TNM" comes before "!7TN" and
    /// "!7TTN" before "!7TT"; the shorter form would otherwise match and leave the extra letter at
    /// the start of the value. The matched prefix is cut before decoding, e.g. "!7SSTPL" passes
    /// "PL". A frame with no matching prefix changes nothing but still raises StatusChanged.
    /// </summary>
    private void ParseStatusFrame(string frame)
    {
        ClassLogger.Debug("[{Device}]: Parsing status frame [{Frame}]", this, frame);
        lock (_statusLock)
        {
            if (frame.StartsWith("!7SST", StringComparison.OrdinalIgnoreCase))
                ProcessTransportStatus(frame.Remove(0, 5));
            else if (frame.StartsWith("!7MST", StringComparison.OrdinalIgnoreCase))
                ProcessMediaStatus(frame.Remove(0, 5));
            else if (frame.StartsWith("!7TNM", StringComparison.OrdinalIgnoreCase))
                ProcessChapterCurrentStatus(frame.Remove(0, 5));
            else if (frame.StartsWith("!7TN", StringComparison.OrdinalIgnoreCase))
                ProcessChapterCurrentStatus(frame.Remove(0, 4));
            else if (frame.StartsWith("!7TTN", StringComparison.OrdinalIgnoreCase))
                ProcessChapterCountStatus(frame.Remove(0, 5));
            else if (frame.StartsWith("!7TT", StringComparison.OrdinalIgnoreCase))
                ProcessChapterCountStatus(frame.Remove(0, 4));
            else if (frame.StartsWith("!7GNM", StringComparison.OrdinalIgnoreCase))
                ProcessTitleCurrentStatus(frame.Remove(0, 5));
            else if (frame.StartsWith("!7TGN", StringComparison.OrdinalIgnoreCase))
                ProcessTitleCountStatus(frame.Remove(0, 5));
            else if (frame.StartsWith("!7SET", StringComparison.OrdinalIgnoreCase))
                ProcessTimeElapsedStatus(frame.Remove(0, 5));
            else if (frame.StartsWith("!7SRT", StringComparison.OrdinalIgnoreCase))
                 ProcessTimeRemainingStatus(frame.Remove(0, 5));
            else if (frame.StartsWith("!7PWR", StringComparison.OrdinalIgnoreCase))
                ProcessPowerStatus(frame.Remove(0, 5));
        }
        // Outside a batched request every status frame raises its own event; this happens after
        // the lock is released, and Snapshot takes the lock again to copy the values.
        if (_isRequestingStatusSnapshot == false)
            RaiseStatusChanged();
    }

    /// <summary>
    /// Only "00" and "01" are recognised and any other code leaves PowerStatus unchanged; "00" goes
    /// through SetToPowerOffStatus so the playback fields are cleared as well.
    /// </summary>
    private void ProcessPowerStatus(string powerStatus)
    {
        switch (powerStatus)
        {
            case "00":
                SetToPowerOffStatus();
                break;
            case "01":
                PowerStatus = PowerStatus.On;
                break;
        }
        ClassLogger.Debug("[{Device}]: Power status: {Status}", this, PowerStatus);
    }

    /// <summary>
    /// Expects exactly seven digits laid out as three hour digits, two minute digits and two second
    /// digits: "0012345" gives 1:23:45. Any other length or a non-numeric part gives TimeSpan.Zero,
    /// and the TimeSpan constructor carries minutes or seconds above 59 into the next unit.
    /// </summary>
    private static TimeSpan ParseTime(string raw)
    {
        TimeSpan result = TimeSpan.Zero;
        if (raw.Length != 7)
            return result;

        var ok = int.TryParse(raw.Substring(0, 3), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var hours);
        ok &= int.TryParse(raw.Substring(3, 2), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var minutes);
        ok &= int.TryParse(raw.Substring(5, 2), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var seconds);

        return ok ? new TimeSpan(hours, minutes, seconds) : result;
    }

    private void ProcessTimeRemainingStatus(string frame)
    {
        TimeRemaining = ParseTime(frame);
        ClassLogger.Debug("[{Device}]: Remaining time status: [{RemainingTime}]", this, TimeRemaining);
    }

    private void ProcessTitleCountStatus(string frame)
    {
        TitleCount = ushort.TryParse(frame.ExtractDigits(), out var value) ? value : (ushort)0;
        ClassLogger.Debug("[{Device}]: Total titles count status: [{TotalGroups}]", this, TitleCount);
    }

    private void ProcessTitleCurrentStatus(string frame)
    {
        TitleCurrent = ushort.TryParse(frame.ExtractDigits(), out var value) ? value : (ushort)0;
        ClassLogger.Debug("[{Device}]: Current title status: [{CurrentTitle}]", this, TitleCurrent);
    }

    /// <summary>
    /// Compares against the decoded text "Play", so the poll timer starts on a "PL" frame only when
    /// polling is enabled, and every other transport state stops it.
    /// </summary>
    private void ProcessTransportStatus(string frame)
    {
        TransportStatus = DecodeTransportStatus(frame);
        ClassLogger.Debug("[{Device}]: Transport status: [{TransportStatus}]", this, TransportStatus);

        if (TransportStatus == "Play" && EnableElapsedTimePolling)
            _elapsedTimePoll.Start();
        else
            _elapsedTimePoll.Stop();
    }

    /// <summary>
    /// Unlisted codes become "Unknown(code)", which counts as not playing and so also stops
    /// elapsed-time polling.
    /// </summary>
    private static string DecodeTransportStatus(string code) => code switch
    {
        "PL" => "Play",
        "PP" => "Pause",
        "DVSF" => "Slow Forward",
        "DVSR" => "Slow Reverse",
        "DVFF" => "Search Forward",
        "DVFR" => "Search Reverse",
        "DVSU" => "Setup Mode",
        "DVMC" => "Media Mode",
        "DVTR" => "Track Menu",
        "DVHM" => "Home Menu",
        _ => $"Unknown({code})"
    };
    #endregion

    #region Logger

    /// <summary>
    /// The setter tags the supplied logger with this class as source context, so callers can pass a
    /// plain logger.
    /// </summary>
    public Serilog.ILogger ClassLogger
    {
        get => _classLogger;
        set => _classLogger = value.ForContext<TascamBdmp4KBluRayDriver>();
    }

    #endregion

    #region Communications

    /// <summary>
    /// "PLY" becomes "!7PLY\r"; RequestStatus inserts "?", so "SET" becomes "!7?SET\r".
    /// </summary>
    private static string BuildCommand(string body) => $"{DEVICE_PREFIX}{body}\r";

    private void SendDeviceCommand(string body) => SendMessage(BuildCommand(body));

    /// <summary>
    /// Awaits only the ack or nack and discards its success flag; the requested value comes back
    /// separately as a frame handled by ParseStatusFrame.
    /// </summary>
    private async Task RequestStatus(string body) => await SendMessageWithResponse(BuildCommand($"?{body}"));

    private bool IsEthernetCommunication() =>
        _communicationDriver.CommunicationsType is CommunicationsType.EthernetClient or CommunicationsType.EthernetServer;

    /// <summary>
    /// Without a usable MAC address the plain power command is sent instead, which
    /// SendMessageWithResponse drops unless the adapter is already connected.
    /// </summary>
    private void SendWakeOnLanPacket()
    {
        if (!TryGetMacAddress(out var macAddress))
        {
            ClassLogger.Warning("[{Device}]: Ethernet power on requested but MAC address is unavailable. Falling back to PWR command", this);
            SendDeviceCommand("PWR01");
            return;
        }

        var packet = BuildMagicPacket(macAddress);

        // A new UDP client per packet, with broadcast enabled because the default endpoint is the
        // broadcast address.
        using (var udpClient = new UdpClient())
        {
            udpClient.EnableBroadcast = true;
            udpClient.Send(packet, packet.Length, WakeOnLanEndPoint);
        }

        ClassLogger.Debug("[{Device}]: Wake-on-LAN packet sent", this);
    }

    /// <summary>
    /// Wake-on-LAN magic packet: 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC, 102 bytes
    /// in all, with copy n starting at offset 6n. BlockCopy copies macAddress.Length bytes, which
    /// TryParseMacAddress makes 6.
    /// </summary>
    private static byte[] BuildMagicPacket(byte[] macAddress)
    {
        var packet = new byte[6 + (16 * 6)];
        for (var i = 0; i < 6; i++)
            packet[i] = 0xFF;

        for (var repetition = 1; repetition <= 16; repetition++)
            Buffer.BlockCopy(macAddress, 0, packet, repetition * 6, macAddress.Length);

        return packet;
    }

    public string WakeOnLanMacAddress { get; set; }

    /// <summary>
    /// Defaults to the broadcast address on UDP port 9.
    /// </summary>
    public IPEndPoint WakeOnLanEndPoint { get; set; } = new IPEndPoint(IPAddress.Broadcast, 9);

    /// <summary>
    /// The provider's value is tried before the WakeOnLanMacAddress property and blank values are
    /// skipped; the first one that parses wins, so an unparseable provider value falls back to the
    /// property.
    /// </summary>
    private bool TryGetMacAddress(out byte[] macAddress)
    {
        macAddress = Array.Empty<byte>();
        var candidate = _wakeOnLanMacAddressProvider?.Invoke();

        foreach (var value in new[]
                 {
                     candidate,
                     WakeOnLanMacAddress
                 }.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            if (TryParseMacAddress(value!, out macAddress))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Colons and dashes are removed and exactly 12 characters must remain, so "AA-BB-CC-DD-EE-FF"
    /// and "aabbccddeeff" both give the bytes 0xAA through 0xFF. A pair that is not hex makes
    /// Convert.ToByte throw, which is reported as false.
    /// </summary>
    private static bool TryParseMacAddress(string macAddress, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(macAddress))
            return false;

        var normalized = macAddress.Replace(":", string.Empty).Replace("-", string.Empty).Trim();
        if (normalized.Length != 12)
            return false;

        try
        {
            bytes = Enumerable.Range(0, 6)
                .Select(index => Convert.ToByte(normalized.Substring(index * 2, 2), 16))
                .ToArray();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private readonly IDorrorelCommunication _communicationDriver;
    /// <summary>
    /// Invoked on each Wake-on-LAN attempt, so the address it returns can change at run time.
    /// </summary>
    private readonly Func<string> _wakeOnLanMacAddressProvider;
    /// <summary>
    /// Raised for each ack, nack or BUSY frame; SendMessageWithResponse attaches a one-shot handler
    /// for the command in flight.
    /// </summary>
    private event EventHandler<MessageResponse> AckFunctionReceived;

    /// <summary>
    /// Splits the stream into frames in priority order: text up to a carriage return, a "Normal
    /// Standby" message anywhere (power off, buffer discarded), a leading ack or nack token, then
    /// text before an embedded nack or ack. For example "!7SSTPL\rack" yields "!7SSTPL" and then
    /// "ack". Text with no boundary is processed as one frame and the buffer emptied, so each pass
    /// shrinks the buffer and the loop ends.
    /// </summary>
    private void CommunicationDriverOnDataReceived(object sender, DataReceivedEventArgs dataReceived)
    {
        ClassLogger.Debug("[{Device}]: Received [{MessageLength}] bytes", this, dataReceived.String.Length);
        ClassLogger.Verbose("[{Device}]: R: -->[{MessageToProcess}]", this, TextFunctions.ByteArrayToMixAscii(dataReceived.ByteArray));

        lock (_receiveProcessLock)
        {
            var incoming = dataReceived.String;
            if (string.IsNullOrWhiteSpace(incoming))
                return;

            _buffer.Append(incoming);

            while (_buffer.Length > 0)
            {
                var text = _buffer.ToString();
                var terminal = text.IndexOf('\r');
                if (terminal > 0)
                {
                    var frame = text.Substring(0, terminal).Trim();
                    _buffer.Remove(0, terminal + 1);
                    ProcessFrame(frame);
                    continue;
                }

                if (text.IndexOf("Normal Standby", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ProcessPowerStatus("00");
                    _buffer.Clear();
                    continue;
                }

                if (text.StartsWith(ACK_TOKEN, StringComparison.OrdinalIgnoreCase))
                {
                    _buffer.Remove(0, ACK_TOKEN.Length);
                    ProcessFrame(ACK_TOKEN);
                    continue;
                }

                if (text.StartsWith(NACK_TOKEN, StringComparison.OrdinalIgnoreCase))
                {
                    _buffer.Remove(0, NACK_TOKEN.Length);
                    ProcessFrame(NACK_TOKEN);
                    continue;
                }

                // The search starts at index 1 because a token at index 0 was handled above;
                // "!7PWR01nack" is split into "!7PWR01" and then "nack".
                var nackStart = text.IndexOf(NACK_TOKEN, 1, StringComparison.OrdinalIgnoreCase);
                if (nackStart > 0)
                {
                    var frame = text.Substring(0, nackStart);
                    _buffer.Remove(0, nackStart);
                    ProcessFrame(frame);
                    continue;
                }

                // Searched after nack because "ack" also occurs inside "nack" and would otherwise
                // cut one character too late.
                var ackStart = text.IndexOf(ACK_TOKEN, 1, StringComparison.OrdinalIgnoreCase);
                if (ackStart > 0)
                {
                    var frame = text.Substring(0, ackStart);
                    _buffer.Remove(0, ackStart);
                    ProcessFrame(frame);
                    continue;
                }

                _buffer.Clear();
                ProcessFrame(text);
            }
        }
    }

    /// <summary>
    /// Recursive: a frame joined by "+" is split and the parts handled in reverse order, so
    /// "!7SSTPL+!7MSTCI" handles the media part first; a frame holding several "!" is split at each
    /// one and the "!" put back. A single frame then goes to the ack handler (ack is success, nack
    /// or anything containing BUSY is failure) or to ParseStatusFrame when it starts with "!7".
    /// </summary>
    private void ProcessFrame(string frame)
    {
        ClassLogger.Verbose("[{Device}]: Processing frame [{Frame}]", this, TextFunctions.ByteArrayToMixAscii(Encoding.GetEncoding("ISO-8859-1").GetBytes(frame)));
        if (string.IsNullOrWhiteSpace(frame))
            return;

        if (frame.IndexOf("+", StringComparison.Ordinal) >= 0)
        {
            foreach (var subFrame in frame.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Reverse())
                ProcessFrame(subFrame.Trim());
            return;
        }

        if (frame.Count(f => f == '!') > 1)
        {
            foreach (var subFrame in frame.Split(new[] { '!' }, StringSplitOptions.RemoveEmptyEntries))
                ProcessFrame(("!" + subFrame).Trim());
            return;
        }

        if (frame.Equals(ACK_TOKEN, StringComparison.OrdinalIgnoreCase))
        {
            ClassLogger.Verbose("[{Device}]: Received ACK", this);
            AckFunctionReceived?.Invoke(this, new MessageResponse { IsSuccess = true, ResponseMessage = frame });
            return;
        }

        if (frame.Equals(NACK_TOKEN, StringComparison.OrdinalIgnoreCase) || frame.IndexOf("BUSY", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ClassLogger.Warning("[{Device}]: Received NACK or BUSY response [{Frame}]", this, frame);
            AckFunctionReceived?.Invoke(this, new MessageResponse { IsSuccess = false, ResponseMessage = frame });
            return;
        }

        if (frame.StartsWith(DEVICE_PREFIX, StringComparison.Ordinal))
        {
            ClassLogger.Verbose("[{Device}]: Received status frame [{Frame}", this, frame);
            ParseStatusFrame(frame);
            return;
        }

        ClassLogger.Warning("[{Device}]: Received non-protocol frame [{Frame}]", this, frame);
    }

    #endregion

    #region Registration

    /// <summary>
    /// A repeated call returns early; Unregister only clears the flag.
    /// </summary>
    public void Register()
    {
        if (_registered)
            return;
        _registered = true;
    }

    public void Unregister()
    {
        _registered = false;
    }


    #endregion

    #region Driver

    /// <summary>
    /// Fire-and-forget: the task and its success flag are discarded, and the command waits its turn
    /// on the semaphore in the background.
    /// </summary>
    private void SendMessage(string message)
    {
        Task.Run(async () => await SendMessageWithResponse(message));
    }

    /// <summary>
    /// Returns true only when the player acks within responseTimeout milliseconds (10 seconds by
    /// default). It returns false without sending when disconnected or when cancelled while queued,
    /// and false after sending on a send error, timeout, nack or BUSY. The semaphore is held
    /// through the reply and the 50 ms gap, so commands reach the device strictly one at a time.
    /// </summary>
    private async Task<bool> SendMessageWithResponse(string message, int responseTimeout = 10000)
    {
        if (_communicationDriver.IsConnected == false)
        {
            ClassLogger.Warning("[{Device}]: Not Connected. Message: [{Message}] not sent", this, message);
            return false;
        }
        
        try
        {
            await _messageInProgress.WaitAsync(_cancelActivities.Token);
        }
        catch (OperationCanceledException)
        {
            ClassLogger.Warning("[{Device}]: Operation Cancelled: [{Message}] not sent", this, message);
            return false;
        }

        try
        {
            // The reply handler is attached before SendAsync so a reply that arrives immediately
            // still completes this command's task.
            var getMessageTask = new TaskCompletionSource<bool>(_cancelActivities.Token);
            var timeoutToken = new CancellationTokenSource(responseTimeout);
            var timeout = new TaskCompletionSource<bool>();
            // The timer-based token completes a separate timeout task, which is raced against the
            // reply below.
            timeoutToken.Token.Register(() => { timeout.SetResult(true); });
            
            AckFunctionReceived += OnAckFunctionReceived;
            var messageTask = getMessageTask.Task;

            void OnAckFunctionReceived(object sender, MessageResponse response)
            {
                // Any reply, even a nack, resets the timeout count; the handler detaches itself
                // after the first reply it sees.
                _timeOutCounter = 0;
                ClassLogger.Verbose("[{Device}]: Received response for message {Message}. Response: {Response}", this, response.IsSuccess, response.ResponseMessage);
                getMessageTask.TrySetResult(response.IsSuccess);
                AckFunctionReceived -= OnAckFunctionReceived;
            }

            try
            {
                ClassLogger.Debug("[{Device}]: Sending [{MessageLength}] bytes", this, message.Length);
                ClassLogger.Verbose("[{Device}]: S: -->[{MessageToProcess}]", this, TextFunctions.ByteArrayToMixAscii(Encoding.ASCII.GetBytes(message)));
                await _communicationDriver.SendAsync(message);
            }
            catch (Exception ex)
            {
                // A send failure during a reset returns false without logging the error.
                if (_cancelActivities.IsCancellationRequested)
                    return false;
                    
                ClassLogger.Debug("[{Device}]: Error while sending message {Error}", this, ex.Message);
                return false;
            }

            if (await Task.WhenAny(messageTask, timeout.Task) == timeout.Task)
            {
                // Clearing the buffer drops any partial reply so it cannot join the next frame.
                // After 5 consecutive timeouts the player is marked off, the link closed, and the
                // token source cancelled so queued commands give up instead of each waiting
                // another full timeout.
                _timeOutCounter++;
                ClassLogger.Warning("[{Device}] Timed Out waiting for response on message {Message}", this, message);
                _buffer.Clear();
                if (_timeOutCounter >= 5)
                {
                    ClassLogger.Warning("[{Device}] Timed Out waiting for response on message {Message} 5 times. Cancelling activities and resetting driver", this, message);
                    SetToPowerOffStatus();
                    await _communicationDriver.DisconnectAsync();
                    _cancelActivities.Cancel();
                    _cancelActivities = new CancellationTokenSource();
                    _timeOutCounter = 0;
                }
                return false;
            }
            
            // A nack or BUSY completes the task with false.
            if (messageTask.Result == false)
            {
                ClassLogger.Warning("[{Device}]: Bad Command was sent", this);
                return false;
            }
            
            try
            {
                // Spacing between commands; a cancellation during the pause returns false even
                // though the command was acknowledged.
                await Task.Delay(WAIT_BETWEEN_MESSAGES, _cancelActivities.Token);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            return true;
        }
        finally
        {
            _messageInProgress.Release();
        }
    }

    public event EventHandler<PowerStatusChangedEventArgs> PowerStatusChanged;
    /// <summary>
    /// The setter raises PowerStatusChanged on every assignment, including when the value is
    /// unchanged.
    /// </summary>
    public PowerStatus PowerStatus
    {
        get => _powerStatus;
        private set
        {
            _powerStatus = value;
            PowerStatusChanged?.Invoke(this,new PowerStatusChangedEventArgs{PowerStatus = value});
        }
    }

    public event EventHandler<StatusEventArgs> StatusChanged;
    /// <summary>
    /// Reads "Unknown" until the first frame; SetToPowerOffStatus sets the strings to empty
    /// instead.
    /// </summary>
    public string TransportStatus { get; private set; } = "Unknown";
    public string MediaStatus { get; private set; } = "Unknown";
    public ushort ChapterCurrent { get; private set; }
    public ushort ChapterCount { get; private set; }
    public ushort TitleCurrent { get; private set; }
    public ushort TitleCount { get; private set; }
    public TimeSpan TimeElapsed { get; private set; } = TimeSpan.Zero;
    public TimeSpan TimeRemaining { get; private set; } = TimeSpan.Zero;

    /// <summary>
    /// Sends six queries in order, each waiting for its ack; a failed or timed-out query does not
    /// stop the sequence, and one StatusChanged with the combined result is raised at the end.
    /// </summary>
    public async Task RequestStatusSnapshot()
    {
        _isRequestingStatusSnapshot = true;
        await RequestStatus("MST");
        await RequestStatus("SST");
        await RequestStatus("STT");
        await RequestStatus("STC");
        await RequestStatus("STG");
        await RequestStatus("SGN");
        _isRequestingStatusSnapshot = false;
        RaiseStatusChanged();
    }

    private void RaiseStatusChanged() => StatusChanged?.Invoke(this, Snapshot());

    /// <summary>
    /// Copies every field under the status lock into a new args object, so handlers get a
    /// consistent set while frames keep arriving.
    /// </summary>
    private StatusEventArgs Snapshot()
    {
        lock (_statusLock)
        {
            return new StatusEventArgs
            {
                TransportStatus = TransportStatus,
                MediaStatus = MediaStatus,
                ChapterCurrent = ChapterCurrent,
                ChapterCount = ChapterCount,
                TitleCurrent = TitleCurrent,
                TitleCount = TitleCount,
                TimeElapsed = TimeElapsed,
                TimeRemaining = TimeRemaining
            };
        }
    }
    /// <summary>
    /// Stops the poll timer so no further ticks request time, resets every field, and raises one
    /// StatusChanged; PowerStatusChanged is raised separately by the PowerStatus setter.
    /// </summary>
    private void SetToPowerOffStatus()
    {
        _elapsedTimePoll.Stop();
        PowerStatus = PowerStatus.Off;
        TransportStatus = "";
        MediaStatus = "";
        ChapterCurrent = 0;
        ChapterCount = 0;
        TitleCurrent = 0;
        TitleCount = 0;
        TimeElapsed = TimeSpan.Zero;
        TimeRemaining = TimeSpan.Zero;
        RaiseStatusChanged();
    }

    public bool IsBluRay => true;

    #endregion

    /// <summary>
    /// Subscribes to the adapter's data, connection and status events, then after a 1-second delay
    /// marks the player Off and connects on a background task; the first real power state comes
    /// from the ConnectionChanged handler.
    /// </summary>
    public TascamBdmp4KBluRayDriver(IDorrorelCommunication communicationDriver, Func<string> wakeOnLanMacAddressProvider = null)
    {
        ClassLogger.Debug("[{Device}]: Constructing Tascam BD-MP4K driver", this);
        SetupElapsedTimePoll();
        _communicationDriver = communicationDriver;
        _wakeOnLanMacAddressProvider = wakeOnLanMacAddressProvider;
        _communicationDriver.DataReceived += CommunicationDriverOnDataReceived;
        _communicationDriver.ConnectionChanged += async (sender, args) =>
        {
            ClassLogger.Debug("[{Device}]: Connection To Communications Adapter Changed to [{ConnectionStatus}]", this, args.IsConnected);
            // On disconnect all status is cleared and the token source is cancelled and replaced,
            // releasing commands waiting for the semaphore or in the post-reply pause.
            if (args.IsConnected == false)
            {
                SetToPowerOffStatus();
                _cancelActivities.Cancel();
                _cancelActivities = new CancellationTokenSource();
                return;
            }
            // On serial, power is inferred from whether a power query is acknowledged within the
            // timeout, after a 500 ms pause. On Ethernet a connection means the player is awake,
            // so it is marked On and a full snapshot is requested.
            if (_communicationDriver.CommunicationsType == CommunicationsType.SerialPort)
            {
                ClassLogger.Debug("[{Device}]: Serial Connection Established. Requesting initial power status update", this);
                await Task.Delay(500);
                var result = await SendMessageWithResponse("!7?PWR\r");
                ClassLogger.Verbose("[{Device}]: Initial power status request response received. Result: [{Result}]", this, result);
                PowerStatus = result ? PowerStatus.On : PowerStatus.Off;
            }
            else
            {
                PowerStatus = PowerStatus.On;
                ClassLogger.Debug("[{Device}]: Network Connection Established. Requesting initial status update", this);
                await RequestStatusSnapshot();
            }
        };
        _communicationDriver.StatusChanged += (sender, args) =>
        {
            ClassLogger.Verbose("[{Device}]: Communication Driver Status Changed to [{Status}] while player is [{PowerStatus}]", this, args.Status, PowerStatus);
            // Only acts when the player is already off; assigning Off again still raises
            // PowerStatusChanged.
            if (args.Status is StatusCodes.UnAuthenticatedSerialPort or StatusCodes.NotConnected)
            {
                if (PowerStatus == PowerStatus.Off)
                {
                    ClassLogger.Debug("[{Device}]: Communication Driver Status Changed to [{Status}] while player is off. Disconnect from adapter to avoid retrying", this, args.Status);
                    PowerStatus = PowerStatus.Off;
                    _communicationDriver.Disconnect();
                }
            }
        };

        Task.Run(async () =>
        {
            await Task.Delay(1000);
            PowerStatus = PowerStatus.Off;
            _communicationDriver.Connect();
        });
    }

    /// <summary>
    /// Fixed text shown wherever the driver is logged as {Device}.
    /// </summary>
    public override string ToString() => "BlueRay Player";
}
