using System;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	/// <summary>
	/// Аргументы события "Получены данные из облака"
	/// </summary>
	public class CloudProxyDataEventArgs
		: EventArgs
	{
		/// <summary>
		/// ИД-код О.У., от лица которого получены данные
		/// </summary>
		public string IdSn { get; internal set; }

		/// <summary>
		/// Данные. Setters are internal, so only this assembly fills the serial number and payload.
		/// </summary>
		public byte[] Data { get; internal set; }
	}
}
