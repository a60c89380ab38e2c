using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BaseAdapterTransport.Core.Transport.Impl;
using CloudStandIn;
using Xunit;

namespace Tests
{
	public class WebPortTests : IDisposable
	{
		private readonly StandInServer device = new StandInServer(Array.Empty<string>());

		public WebPortTests()
		{
			this.device.Start(0, 0);
		}

		public void Dispose()
		{
			this.device.Dispose();
		}

		/// <summary> A loopback port where nothing listens </summary>
		internal static int FreePort()
		{
			// Port 0 makes the OS pick a free port; stopping the listener at once leaves that port
			// with nothing listening.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Fact]
		public async Task EchoesFramesThroughSyncAndAsyncCalls()
		{
			using var port = new WebPort(new Uri($"tcp://127.0.0.1:{this.device.DevicePort}"));

			// The device echoes each written frame, so every Read must return exactly the bytes of
			// the preceding Write.
			Assert.True(port.Open(CancellationToken.None, true));
			Assert.True(port.IsOpen);
			Assert.Equal($"IP: 127.0.0.1:{this.device.DevicePort}", port.ChannelIdent);
			Assert.True(port.Write(new byte[] { 1, 2, 3 }));
			Assert.Equal(new byte[] { 1, 2, 3 }, port.Read());
			Assert.True(await port.WriteAsync(new byte[] { 4, 5 }, CancellationToken.None));
			Assert.Equal(new byte[] { 4, 5 }, await port.ReadAsync(CancellationToken.None));
		}

		[Fact]
		public void OpenWhereNothingListensReportsHostAndPort()
		{
			var free = FreePort();
			using var port = new WebPort(new Uri($"tcp://127.0.0.1:{free}"));

			Assert.False(port.Open(CancellationToken.None, true));

			Assert.False(port.IsOpen);
			var error = Assert.Single(port.OpenErrors);
			Assert.Equal("@+OpenAdapter.DirectIP.Unavailable", error.FormatString);
			Assert.Equal(new object[] { "127.0.0.1", free }, error.Parameters);
		}

		[Fact]
		public void CancelledOpenThrowsAndRecordsTheCancellation()
		{
			using var port = new WebPort(new Uri($"tcp://127.0.0.1:{this.device.DevicePort}"));

			// A token that is already cancelled makes Open throw, but the cancellation is still
			// logged as the only open error.
			Assert.Throws<OperationCanceledException>(() => port.Open(new CancellationToken(true)));

			Assert.Equal("@+Отмена", Assert.Single(port.OpenErrors).FormatString);
		}

		[Fact]
		public void ReadAfterThePeerClosesGivesNullAndCloses()
		{
			using var port = new WebPort(new Uri($"tcp://127.0.0.1:{this.device.DevicePort}"));
			Assert.True(port.Open(CancellationToken.None, true));

			this.device.Dispose();

			// With the device gone, Read yields null instead of throwing and marks the port
			// closed, so a later Write fails too.
			Assert.Null(port.Read());
			Assert.False(port.IsOpen);
			Assert.False(port.Write(new byte[] { 1 }));
		}

		[Fact]
		public void ReopenAfterAFailedWriteReleasesTheOldSocket()
		{
			using var port = new WebPort(new Uri($"tcp://127.0.0.1:{this.device.DevicePort}"));
			Assert.True(port.Open(CancellationToken.None, true));
			// The inode is taken while the link is established, because it vanishes from the
			// kernel's table once the peer closes.
			var socket = ConnectedSocketInode(this.device.DevicePort);

			this.device.Dispose();
			// A write can still succeed until the closed peer's reset arrives, so it is retried
			// for up to 5000 ms until one fails.
			Assert.True(SpinWait.SpinUntil(() => !port.Write(new byte[] { 1 }), 5000));
			Assert.False(port.Open(CancellationToken.None, true));

			// Each /proc/self/fd entry links to "socket:[inode]" for sockets, so the old inode
			// must be gone from that list.
			Assert.DoesNotContain($"socket:[{socket}]", Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
		}

		[Fact]
		public void AConnectThatTimesOutDoesNotOpenTheLinkLater()
		{
			// The listener's one place in its backlog is taken, so the next connect waits like a
			// device that does not answer in time, until the place is freed.
			using var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start(0);
			var address = (IPEndPoint)listener.LocalEndpoint;
			using var first = new TcpClient();
			first.Connect(address);
			using var port = new WebPort(new Uri($"tcp://127.0.0.1:{address.Port}"));

			Assert.False(port.Open(CancellationToken.None, true));
			// Accepting frees the backlog place, which would let the stalled connect finish if the
			// port still tracked it.
			listener.AcceptTcpClient().Dispose();

			Assert.False(SpinWait.SpinUntil(() => port.IsOpen, 4000));
		}

		/// <summary> The inode of the established TCP socket whose remote end is the loopback port, from the kernel's tables </summary>
		private static string ConnectedSocketInode(int port)
		{
			// Field 2 is the remote address with a hex port, field 3 "01" is the established state
			// and field 9 is the inode; port 5000 matches ":1388".
			return File.ReadLines("/proc/net/tcp").Concat(File.ReadLines("/proc/net/tcp6"))
				.Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				.Single(fields => fields[2].EndsWith($":{port:X4}") && fields[3] == "01")[9];
		}
	}
}
