/*
 * Runs CloudProxy against a StandInServer that knows only serial AB123. The constructor starts the
 * server on free ports and points the TelvanorDevCloudAddress environment variable, which
 * Configuration reads, at the server's cloud port. Dispose stops the server.
 */
using System;
using System.Threading;
using BaseAdapterTransport.Core.Transport.Impl;
using CloudStandIn;
using Telvanor.DevCloud.DevCloudClient;
using Xunit;

namespace Tests
{
	/// <summary> CloudProxy through stubs/DevCloudClient to the cloud stand-in </summary>
	public class CloudProxyTests : IDisposable
	{
		private readonly StandInServer cloud = new StandInServer(new[] { "AB123" });

		public CloudProxyTests()
		{
			this.cloud.Start(0, 0);
			Environment.SetEnvironmentVariable("TelvanorDevCloudAddress", $"tcp://127.0.0.1:{this.cloud.CloudPort}");
		}

		public void Dispose()
		{
			this.cloud.Dispose();
		}

		[Fact]
		public void ExchangesFramesAndValuesAndClosesWhenTheCloudStops()
		{
			// The assertion below expects "ab 12-3" to open as AB123, so the serial is expected to
			// lose its spaces and dashes and be upper-cased.
			using var proxy = new CloudProxy("ab 12-3");

			Assert.True(proxy.Open(CancellationToken.None, true));
			Assert.True(proxy.IsOpen);
			Assert.Equal("TelvanorDevCloud: AB123", proxy.ChannelIdent);
			Assert.True(proxy.Write(new byte[] { 0x10, 0x20 }));
			// StandInServer answers each SEND by pushing the same frame back as DATA from that
			// serial, so the read returns the two bytes that were written.
			Assert.Equal(new byte[] { 0x10, 0x20 }, proxy.Read(5000));
			Assert.Equal(DevCloudClientErrors.Ok, proxy.Set("AB123", "mode", "night shift"));
			Assert.Equal(DevCloudClientErrors.Ok, proxy.TryGet("AB123", "mode", out var value));
			Assert.Equal("night shift", value);

			// Disposing the server drops the cloud connection, so the client raises Error; the
			// test then expects IsOpen to turn false within 5 seconds and Read to return null.
			this.cloud.Dispose();

			Assert.True(SpinWait.SpinUntil(() => !proxy.IsOpen, 5000));
			Assert.Null(proxy.Read(5000));
		}

		[Fact]
		public void CloseClosesTheProxyInTheCloud()
		{
			using var proxy = new CloudProxy("AB123");
			Assert.True(proxy.Open(CancellationToken.None, true));
			Assert.True(this.cloud.HasProxy("AB123"));

			proxy.Close();

			Assert.False(this.cloud.HasProxy("AB123"));
		}

		[Fact]
		public void UnknownSerialDoesNotOpen()
		{
			using var proxy = new CloudProxy("zz-9");

			Assert.False(proxy.Open(CancellationToken.None, true));

			Assert.False(proxy.IsOpen);
			var error = Assert.Single(proxy.OpenErrors);
			Assert.Equal("@+OpenAdapter.Cloud.InvalidSerialNumber", error.FormatString);
			// The single parameter is the serial normalised the same way, so "zz-9" becomes ZZ9.
			Assert.Equal(new object[] { "ZZ9" }, error.Parameters);
		}

		[Fact]
		public void UnreachableCloudReportsItsHost()
		{
			// Nothing listens on a port from WebPortTests.FreePort, so the connection fails and
			// the error carries the host of the address.
			Environment.SetEnvironmentVariable("TelvanorDevCloudAddress", $"tcp://127.0.0.1:{WebPortTests.FreePort()}");
			using var proxy = new CloudProxy("AB123");

			Assert.False(proxy.Open(CancellationToken.None, true));

			var error = Assert.Single(proxy.OpenErrors);
			Assert.Equal("@+OpenAdapter.Cloud.Unavailable", error.FormatString);
			Assert.Equal(new object[] { "127.0.0.1" }, error.Parameters);
		}
	}
}
