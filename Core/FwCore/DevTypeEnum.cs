namespace FwCore
{
    /// <summary>
    /// Тип устройства.
    /// </summary>
    public enum DevTypeEnum
    {
        Forteresse = 1,
    }
}
