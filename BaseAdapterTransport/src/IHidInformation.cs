using System.Security.AccessControl;

namespace BaseAdapterTransport.Core.Transport
{
    /// <summary>
    /// Identity of a USB HID device; vendor and product codes are plain ints, so no range is
    /// enforced here.
    /// </summary>
    public interface IHidInformation
    {
        /// <summary> product string - name of device </summary>
        string ProductString { get; }
        /// <summary> vendor code </summary>
        int VendorId { get; }
        /// <summary> product code </summary>
        int ProductId { get; }
        /// <summary>
        /// Device version number as reported alongside vendor and product codes.
        /// </summary>
        int Version { get; }
    }
}
