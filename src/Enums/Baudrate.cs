/*
 * Enumerations for the programmer's link speed (five serial rates and two USB modes) and its
 * checksum areas.
 */
namespace RenesasManager.Enums
{
    public enum Baudrate
    {
        br9600,
        br19200,
        br38400,
        br57600,
        br115200,
        UsbFS,
        UsbHS
    }

    /// <summary>
    /// Flag values combine, for example CodeFlash | DataFlash = 5; both checksum readers reject
    /// None.
    /// </summary>
    [Flags]
    public enum ChecksumType
    {
        None = 0,
        CodeFlash = 1,
        UserBootArea = 2,
        DataFlash = 4,
        Global = 8
    }
}
