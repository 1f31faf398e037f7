// Stands in for the Dorrorel platform library (Dorrorel_Core), the maker's, which can't be had here:
// the source interfaces declare the Tascam driver's public members, so that a host drives a player through them.
namespace Dorrorel_Core.Interfaces.Sources;

public enum PowerStatus { Off, On, PoweringOn, PoweringOff }

public class PowerStatusChangedEventArgs : EventArgs
{
    public PowerStatus PowerStatus { get; set; }
}

public class StatusEventArgs : EventArgs
{
    public string TransportStatus { get; set; }
    public string MediaStatus { get; set; }
    public ushort ChapterCurrent { get; set; }
    public ushort ChapterCount { get; set; }
    public ushort TitleCurrent { get; set; }
    public ushort TitleCount { get; set; }
    public TimeSpan TimeElapsed { get; set; }
    public TimeSpan TimeRemaining { get; set; }
}

public interface IDorrorelSourcePower
{
    void PowerOn();
    void PowerOff();
    PowerStatus PowerStatus { get; }
    event EventHandler<PowerStatusChangedEventArgs> PowerStatusChanged;
}

public interface IDorrorelTransport
{
    void PressPlay();
    void PressPause();
    void PressStop();
    void PressFastForward();
    void PressFastRewind();
    void PressTrackNext();
    void PressTrackPrevious();
}

public interface IDorrorelDPad
{
    void PressUpArrow();
    void PressDownArrow();
    void PressLeftArrow();
    void PressRightArrow();
    void PressOk();
}

public interface IDorrorelSystemNav
{
    void PressBack();
    void PressExit();
    void PressGuide();
    void PressHome();
    void PressInfo();
    void PressMenu();
    void PressOptionMenu();
    void PressPageUp();
    void PressPageDown();
}

public interface IDorrorelColorFunctions
{
    void PressRed();
    void PressGreen();
    void PressBlue();
    void PressYellow();
}

public interface IDorrorelNumPad
{
    void Press0();
    void Press1();
    void Press2();
    void Press3();
    void Press4();
    void Press5();
    void Press6();
    void Press7();
    void Press8();
    void Press9();
}

public interface IDorrorelBluRay
{
    bool IsBluRay { get; }
    void PressOpenTray();
    void PressCloseTray();
    event EventHandler<StatusEventArgs> StatusChanged;
    Task RequestStatusSnapshot();
    bool EnableElapsedTimePolling { get; set; }
}
