// Replacement of the host framework's common models: only the members the plug-in uses.
namespace IDEA.CommonModels
{
    public enum HardwareDeviceType
    {
        Renesas,
        FP6
    }
}

namespace IDEA.CommonModels.Connection
{
    public class Rs232ConnectionDescriptor
    {
        public string COMPort { get; set; }
        public int Baudrate { get; set; }
    }
}

namespace IDEA.CommonModels.Interfaces
{
    /// <summary>
    /// A device entry as the host's configuration stores it.
    /// </summary>
    public interface IHardwareSerializableDescriptor
    {
        int Id { get; }
        string Name { get; }
        bool Enabled { get; }
        HardwareDeviceType DeviceType { get; }
        Connection.Rs232ConnectionDescriptor Connection { get; }
    }
}
