// Stands in for the Dorrorel platform library (Dorrorel_Core), the maker's, which can't be had here:
// only the members that the Tascam driver uses.
namespace Dorrorel_Core.Interfaces.Global;

public interface IDorrorelLogger
{
    Serilog.ILogger ClassLogger { get; set; }
}

public interface IDorrorelRegistration
{
    void Register();
    void Unregister();
}
