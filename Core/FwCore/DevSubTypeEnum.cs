/*
 * Subtype codes that the USB product table casts to int for UsbDescriptor.SubType.
 */
namespace FwCore
{
    /// <summary>
    /// Подтип устройства.
    /// </summary>
    public enum DevSubTypeEnum
    {
        Invalid = 0,
        FireFighter_RR_Pro = 1,
        TOSI_FlatScreen = 2,
        DSP_FlatScreen = 3,
    }
}
