// Stands in for the Dorrorel platform library (Dorrorel_Core), the maker's, which can't be had here:
// only the members that the Tascam driver and the console host use.
namespace Dorrorel_Core.Interfaces.Communications;

public enum CommunicationsType { SerialPort, EthernetClient, EthernetServer }

public enum StatusCodes { NotConnected, UnAuthenticatedSerialPort }

public class DataReceivedEventArgs : EventArgs
{
    public string String { get; set; }
    public byte[] ByteArray { get; set; }
}

public class ConnectionChangedEventArgs : EventArgs
{
    public bool IsConnected { get; set; }
}

public class CommunicationStatusEventArgs : EventArgs
{
    public StatusCodes Status { get; set; }
}

public class MessageResponse
{
    public bool IsSuccess { get; set; }
    public string ResponseMessage { get; set; }
}

public interface IDorrorelCommunication
{
    CommunicationsType CommunicationsType { get; }
    bool IsConnected { get; }
    void Connect();
    Task ConnectAsync();
    void Disconnect();
    Task DisconnectAsync();
    Task SendAsync(string message);
    event EventHandler<DataReceivedEventArgs> DataReceived;
    event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
    event EventHandler<CommunicationStatusEventArgs> StatusChanged;
}
