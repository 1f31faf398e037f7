// Stands in for the Dorrorel platform library's communication adapter (Dorrorel_Core), the maker's, which can't be
// had here: IDorrorelCommunication over TCP, to a device's own network port (EthernetClient) or to a serial line
// through a network serial adapter (SerialPort).
using System.Net.Sockets;
using System.Text;
using Dorrorel_Core.Interfaces.Communications;

namespace Dorrorel_Core.Communications;

public class TcpCommunication : IDorrorelCommunication
{
    private readonly string _host;
    private readonly int _port;
    private readonly object _lock = new object();
    private TcpClient _client;
    private CancellationTokenSource _trying;
    private TaskCompletionSource _connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    public TcpCommunication(string host, int port, CommunicationsType communicationsType)
    {
        _host = host;
        _port = port;
        CommunicationsType = communicationsType;
    }

    public CommunicationsType CommunicationsType { get; }
    public bool IsConnected { get; private set; }
    public event EventHandler<DataReceivedEventArgs> DataReceived;
    public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
    public event EventHandler<CommunicationStatusEventArgs> StatusChanged;

    public void Connect() => _ = ConnectAsync();

    // Tries at once, then about once a second until connected or until Disconnect is called.
    public Task ConnectAsync()
    {
        lock (_lock)
        {
            if (IsConnected)
                return Task.CompletedTask;
            if (_trying == null)
            {
                _trying = new CancellationTokenSource();
                _ = KeepTrying(_trying.Token);
            }
            return _connected.Task;
        }
    }

    private async Task KeepTrying(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(_host, _port, token);
                lock (_lock)
                {
                    token.ThrowIfCancellationRequested();
                    _client = client;
                    _trying = null;
                    IsConnected = true;
                }
                ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs { IsConnected = true });
                _connected.TrySetResult();
                _ = ReadLoop(client);
                return;
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                client.Dispose();
                StatusChanged?.Invoke(this, new CommunicationStatusEventArgs { Status = StatusCodes.NotConnected });
                await Task.Delay(1000, token).ContinueWith(_ => { });
            }
            catch (Exception)
            {
                client.Dispose();
            }
        }
    }

    private async Task ReadLoop(TcpClient client)
    {
        var buffer = new byte[4096];
        try
        {
            int read;
            while ((read = await client.GetStream().ReadAsync(buffer)) > 0)
            {
                var bytes = buffer[..read];
                DataReceived?.Invoke(this, new DataReceivedEventArgs { ByteArray = bytes, String = Encoding.Latin1.GetString(bytes) });
            }
        }
        catch (Exception)
        {
            // the socket was closed
        }
        Close(client);
    }

    private void Close(TcpClient client)
    {
        lock (_lock)
        {
            if (client == null || client != _client)
                return;
            _client = null;
            IsConnected = false;
            _connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        client.Dispose();
        ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs { IsConnected = false });
    }

    public void Disconnect()
    {
        TcpClient client;
        lock (_lock)
        {
            _trying?.Cancel();
            _trying = null;
            client = _client;
        }
        Close(client);
    }

    public Task DisconnectAsync()
    {
        Disconnect();
        return Task.CompletedTask;
    }

    public async Task SendAsync(string message)
    {
        var client = _client ?? throw new InvalidOperationException("Not connected");
        await client.GetStream().WriteAsync(Encoding.Latin1.GetBytes(message));
    }
}
