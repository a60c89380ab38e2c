namespace BaseAdapterTransport.Core.Transport
{
	using System;

	/// <summary>
	/// Implementers expose both the channel operations and the identity values from IHidInformation
	/// through one reference.
	/// </summary>
	public interface IHidTransport : ITransportChannel, IDisposable, IHidInformation
	{
		/// <summary> transport HID device connect event </summary>
		event EventHandler Inserted;
		/// <summary> transport HID device disconnect event </summary>
		event EventHandler Removed;
	}
}
