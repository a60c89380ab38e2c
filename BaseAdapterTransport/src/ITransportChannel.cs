using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BaseAdapter.Adapters.Base;
using Core;

namespace BaseAdapterTransport.Core.Transport
{
    /// <summary> transport channel generic interface </summary>
    public interface ITransportChannel : IDisposable
    {
        /// <summary>
        /// Raised when the channel opens; handlers should not assume which thread raises it.
        /// </summary>
        event EventHandler Opened;
        /// <summary>
        /// transport channel ident string (USB:03eb/2407/121, COM65)
        /// </summary>
        string ChannelIdent { get; }
        /// <summary>
        /// Callers should check this before Write or Read, since they report failure only through
        /// their return values.
        /// </summary>
        bool IsOpen { get; }
        /// <summary>
        /// get open errors, error codes specific to each transport
        /// </summary>
        ICollection<ErrorDescription> OpenErrors { get; }

        /// <summary>
        /// open the transport
        /// </summary>
        /// <param name="cancel"></param>
        /// <returns></returns>
        bool Open(CancellationToken cancel, bool fastOpen = false);
        /// <summary>
        /// closes transport, processes all pending data
        /// </summary>
        void Close();
        /// <summary>
        /// write to device - pass raw data buffer
        /// </summary>
        bool Write(byte[] buffer, int timeout = 0);
        /// <summary>
        /// Read data from device - read raw data to buffer
        /// </summary>
        byte[] Read(int timeout = 0);
        /// <summary> cancel pending reads </summary>
        void CancelIo();
        /// <summary>
        /// write to device - pass raw data buffer
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        Task<bool> WriteAsync(byte[] buffer, CancellationToken token);
        /// <summary>
        /// Read data from device - read raw data to buffer
        /// </summary>
        /// <param name="token"></param>
        /// <returns>bytes read</returns>
        Task<byte[]> ReadAsync(CancellationToken token);
    }
}
