using BaseAdapter.Adapters.Base;
using BaseAdapterTransport.Core.Transport.Impl;
using Core.Adapters;

namespace BaseAdapterTransport.Core.Transport
{
    /// <summary> transport channel construction </summary>
    public interface ITransportChannelFactory
    {
        /// <summary>
        /// construct transport channel holder
        /// </summary>
        ITransportHolder CreateTransportChannel(string adapterName, AdapterDescription description, out IHidInformation hidInformation);
    }
}
