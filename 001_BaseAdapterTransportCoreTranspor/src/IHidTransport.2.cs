using System;
using Core;

namespace BaseAdapterTransport.Core.Transport
{
    /// <summary> transport HID device connect/disconnect event </summary>
    public interface IHidTransport: ITransportChannel, IDisposable, IHidInformation
    {
        /// <summary> transport HID device connect event </summary>
        event EventHandler Inserted;
        /// <summary> transport HID device disconnect event </summary>
        event EventHandler Removed;
    }
}
