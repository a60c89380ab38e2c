/*
 * Maps the cloud client library's result codes onto CloudClientErrors with one switch: Ok stays
 * Ok, a lost server connection becomes Closed, an unregistered or disconnected device becomes
 * ClientOffline, and any other code becomes UnknownError.
 */
using Telvanor.DevCloud.DevCloudClient;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	/// <summary>
	/// Translates the cloud client library's error codes into <see cref="CloudClientErrors"/>.
	/// </summary>
	public static class CloudClientErrorsConverter
	{
		public static CloudClientErrors ToCloudClientError(DevCloudClientErrors error)
		{
			switch (error)
			{
				case DevCloudClientErrors.Ok:
					return CloudClientErrors.Ok;
				case DevCloudClientErrors.NoConnectionToServer:
					return CloudClientErrors.Closed;
				case DevCloudClientErrors.DeviceDisconnectedOrDidNotRegister:
					return CloudClientErrors.ClientOffline;
				default:
					return CloudClientErrors.UnknownError;
			}
		}
	}
}
