// Replacement of the host framework's hardware layer: device descriptors, the device base class
// and the service that opens and kills the devices of one kind.
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;

namespace IDEA.Hardware.Descriptors
{
    public class Rs232DeviceDescriptor : IHardwareSerializableDescriptor
    {
        public Rs232DeviceDescriptor(IHardwareSerializableDescriptor devDesc) : this(devDesc.Connection, devDesc.DeviceType)
        {
            Id = devDesc.Id;
            Name = devDesc.Name;
            Enabled = devDesc.Enabled;
        }

        public Rs232DeviceDescriptor(Rs232ConnectionDescriptor connection, HardwareDeviceType deviceType)
        {
            Connection = connection;
            DeviceType = deviceType;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public HardwareDeviceType DeviceType { get; }
        public Rs232ConnectionDescriptor Connection { get; }
    }
}

namespace IDEA.Hardware.Devices
{
    public abstract class Device
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsConnected { get; protected set; }
        public abstract HardwareDeviceType DeviceType { get; }
    }
}

namespace IDEA.Hardware.Services
{
    /// <summary>
    /// Holds the devices of one kind, indexed by nest in the order their descriptors were given.
    /// </summary>
    public abstract class DeviceService<TDevice, TDescriptor> where TDevice : Device
    {
        public abstract HardwareDeviceType DeviceType { get; }
        public abstract event EventHandler? OnDeviceConnected;
        public abstract event EventHandler? OnDeviceDisconnected;
        public abstract event EventHandler? OnDeviceOpenError;
        public abstract event EventHandler? OnDeviceCloseError;

        public List<TDevice> DevCollection { get; } = [];
        public int DevCount => DevCollection.Count;

        public abstract void OnOpeningAllDevices();
        public abstract void OnAllDevicesOpened();
        public abstract void OnAllDevicesKilled();
        protected abstract TDevice OpenDevice(TDescriptor device);
        protected abstract void KillDevice(TDevice device);

        public void OpenAllDevices(IEnumerable<TDescriptor> descriptors)
        {
            OnOpeningAllDevices();
            foreach (TDescriptor descriptor in descriptors)
            {
                DevCollection.Add(OpenDevice(descriptor));
            }
            OnAllDevicesOpened();
        }

        public void KillAllDevices()
        {
            DevCollection.ForEach(KillDevice);
            DevCollection.Clear();
            OnAllDevicesKilled();
        }
    }
}
