/*
 * Lists the two Renesas programmer models that the code distinguishes.
 */
namespace RenesasManager.Enums
{
    public enum DeviceType
    {
        FP5,
        FP6
    }
}
