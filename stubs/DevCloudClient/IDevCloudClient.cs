// Stand-in: the public surface of the cloud client library (Telvanor.DevCloud.DevCloudClient) that
// CloudProxy calls, and nothing more. DevCloudClient.cs beside it implements it over TCP.
namespace Telvanor.DevCloud.DevCloudClient
{
	using System;

	/// <summary> Result of a cloud request </summary>
	public enum DevCloudClientErrors
	{
		Ok = 0,
		NoConnectionToServer,
		DeviceDisconnectedOrDidNotRegister,
	}

	/// <summary> A frame that the device with serial IdSn sent through the cloud </summary>
	public class ProxyDataEventArgs : EventArgs
	{
		public ProxyDataEventArgs(string idSn, byte[] data)
		{
			this.IdSn = idSn;
			this.Data = data;
		}

		public string IdSn { get; }

		public byte[] Data { get; }
	}

	/// <summary> An error of the connection to the cloud (IdSn null) or of one device's proxy </summary>
	public class ErrorEventArgs : EventArgs
	{
		public ErrorEventArgs(string idSn, DevCloudClientErrors clientError)
		{
			this.IdSn = idSn;
			this.ClientError = clientError;
		}

		public string IdSn { get; }

		public DevCloudClientErrors ClientError { get; }
	}

	/// <summary> Client of the device cloud: one connection, a proxy per device serial </summary>
	public interface IDevCloudClient : IDisposable
	{
		event EventHandler<ProxyDataEventArgs> ProxyData;

		event EventHandler<ErrorEventArgs> Error;

		bool IsConnected();

		bool Open(int timeout);

		void Close();

		DevCloudClientErrors CreateProxy(string sn);

		DevCloudClientErrors CreateWaitProxy(string sn);

		DevCloudClientErrors CloseProxy(string sn);

		DevCloudClientErrors SendData(string sn, byte[] data);

		DevCloudClientErrors Set(string sn, string key, string data);

		DevCloudClientErrors TryGet(string sn, string key, out string data);
	}
}
