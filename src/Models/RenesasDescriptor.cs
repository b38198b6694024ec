/*
 * Describes a Renesas device reached over RS-232. It is built either from a serialized hardware
 * descriptor or from a serial connection tagged with HardwareDeviceType.Renesas.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;

namespace RenesasManager.Models
{
	public class RenesasDescriptor : Rs232DeviceDescriptor
	{
		public RenesasDescriptor(IHardwareSerializableDescriptor devDesc) : base(devDesc)
		{
		}

		public RenesasDescriptor(Rs232ConnectionDescriptor connection) : base(connection, HardwareDeviceType.Renesas)
		{
		}
	}
}
