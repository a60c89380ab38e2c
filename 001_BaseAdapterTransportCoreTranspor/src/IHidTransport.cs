namespace BaseAdapterTransport.Core.Transport
{
	using System;

	public interface IHidInformation
	{
		/// <summary>Gets the product string.</summary>
		/// <value>The product string.</value>
		string ProductString { get; }

		/// <summary>Gets the vendor id.</summary>
		/// <value>The vendor id.</value>
		int VendorId { get; }

		/// <summary>Gets the product id.</summary>
		/// <value>The product id.</value>
		int ProductId { get; }

		/// <summary>Gets the version.</summary>
		/// <value>The version.</value>
		int Version { get; }
	}

	/// <summary>
	/// Implementers expose both the channel operations and the identity values from IHidInformation
	/// through one reference.
	/// </summary>
	public interface IHidTransport : ITransportChannel, IDisposable, IHidInformation
	{
		event EventHandler Inserted;
		event EventHandler Removed;
	}
}
