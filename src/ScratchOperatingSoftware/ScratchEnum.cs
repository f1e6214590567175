/*
 * Enumerations shared with the serial code: reply outcomes, limit-switch bits, sensor indexes,
 * controller addresses and safety modes.
 */
namespace ScratchOperatingSoftware
{

    public enum ControllerResponse
    {
        ACK,
        NAK,
        CommandComplete,
        CommandInProgress,
        HeadCrash,
        GeneratorCrash,
        LoadLimitExceeded,
        ParseError,
        TimeOut,
        EmergencyHalt,
        Data,
        CommandError,
        TimeOutFinally,
        ShortPacket,
        ApplicationExit,
        EnclosureHalt
    }

    /// <summary>
    /// Each value is a single bit, so values can be combined as masks; MachineOn and Interlock both
    /// name bit 32.
    /// </summary>
    public enum LimitSwitch : int
    {
        HeadLeft = 1,
        HeadRight = 2,
        GeneratorHigh = 4,
        GeneratorLow = 8,
        Puncture = 16,
        MachineOn = 32,
        Interlock = 32,
        DIO7 = 64,
        DIO8 = 128
    }

    public enum Sensors : int
    {
        XLoad = 0,
        XPosition = 2,
        ZLoad = 1,
        ZPosition = 3
    }

    public enum Controllers
    {
        HeadXMotion = 0x10,
        LoadGenerator = 0x11
    }

    public enum SafetyMode
    {
        None = 0,
        Keyboard = 1,
        Enclosure = 2
    };
}
