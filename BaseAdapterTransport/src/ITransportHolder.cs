using System;
using Core.Adapters;

namespace BaseAdapterTransport.Core.Transport
{
    /// <summary> transport channel interface + enabled transport type </summary>
    public interface ITransportHolder : ITransportChannel, IDisposable
    {
        /// <summary>
        /// Transport type the holder has enabled; the channel members act on that transport only.
        /// </summary>
        TransportType EnabledTransport { get; }
    }
}
