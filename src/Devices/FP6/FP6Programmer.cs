/*
 * Sets up the shared Renesas programmer as an FP6, as both its hardware device type and its
 * Renesas device type.
 */
using IDEA.CommonModels;

namespace RenesasManager.Devices.FP6
{
    public class FP6Programmer : RenesasProgrammer
    {
        public override HardwareDeviceType DeviceType => HardwareDeviceType.FP6;

        public FP6Programmer() : base()
        {
            RenesasDeviceType = Enums.DeviceType.FP6;
        }
    }
}
