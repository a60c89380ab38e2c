namespace FwCore
{
    /// <summary>
    /// Тип USB-устройства; для Invalid устройство опознаётся по VID и PID без номера продукта в имени.
    /// </summary>
    public enum UsbTypeEnum
    {
        Invalid = 0,
    }
}
