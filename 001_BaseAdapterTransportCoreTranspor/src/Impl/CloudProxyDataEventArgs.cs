using System;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	public class CloudProxyDataEventArgs
		: EventArgs
	{
		public string IdSn { get; internal set; }

		/// <summary>
		/// Setters are internal, so only this assembly fills the serial number and payload.
		/// </summary>
		public byte[] Data { get; internal set; }
	}
}
