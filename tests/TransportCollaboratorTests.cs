/*
 * Tests TransportCollaborator over WebPort links to two StandInServer device ports, which echo
 * every frame, and over a channel that refuses every open. The tests cover the order in which
 * added transports are tried, the OpenAdapterException thrown when none opens, and how an invalid
 * password error is rewritten with the failed transport's address or serial.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BaseAdapter.Exceptions;
using BaseAdapterTransport.Core.Transport;
using BaseAdapterTransport.Core.Transport.Impl;
using CloudStandIn;
using Core;
using Xunit;

namespace Tests
{
	public class TransportCollaboratorTests : IDisposable
	{
		/// <summary>
		/// Both servers know no serials; only their echoing device ports are used.
		/// </summary>
		private readonly StandInServer first = new StandInServer(Array.Empty<string>());

		private readonly StandInServer second = new StandInServer(Array.Empty<string>());

		public TransportCollaboratorTests()
		{
			this.first.Start(0, 0);
			this.second.Start(0, 0);
		}

		public void Dispose()
		{
			this.first.Dispose();
			this.second.Dispose();
		}

		private static WebPort Port(int port) => new WebPort(new Uri($"tcp://127.0.0.1:{port}"));

		[Fact]
		public void TriesTheLastAddedFirstAndFallsThroughAFailingOne()
		{
			using var collaborator = new TransportCollaborator(new CancellationTokenSource());
			var firstAdded = Port(this.first.DevicePort);
			var secondAdded = Port(this.second.DevicePort);
			// No server listens on this port, so this transport fails to open.
			var down = Port(WebPortTests.FreePort());
			collaborator.AddTransport(firstAdded);
			collaborator.AddTransport(secondAdded);
			// Added last, so it is tried first; its failure is the single open error checked
			// below.
			collaborator.AddTransport(down);
			var opened = 0;
			collaborator.Opened += (sender, args) => opened++;

			Assert.True(collaborator.Open(CancellationToken.None, true));

			// The second added transport opens next, so the first added one is never tried and
			// stays closed, and Opened is raised once.
			Assert.Equal(secondAdded.ChannelIdent, collaborator.ChannelIdent);
			Assert.False(firstAdded.IsOpen);
			Assert.Equal(1, opened);
			Assert.Equal("@+OpenAdapter.DirectIP.Unavailable", Assert.Single(collaborator.OpenErrors).FormatString);
			Assert.True(collaborator.Write(new byte[] { 7 }));
			// The write and read go through the open transport to the echoing device, so the same
			// byte comes back.
			Assert.Equal(new byte[] { 7 }, collaborator.Read());
		}

		[Fact]
		public void ThrowsWhenNoTransportOpens()
		{
			using var collaborator = new TransportCollaborator(new CancellationTokenSource());
			// With no transport added at all, Open throws as well.
			Assert.Throws<OpenAdapterException>(() => collaborator.Open(CancellationToken.None, true));

			collaborator.AddTransport(Port(WebPortTests.FreePort()));

			Assert.Throws<OpenAdapterException>(() => collaborator.Open(CancellationToken.None, true));
			// After a failed open no transport is active, and ChannelIdent returns this fixed
			// text.
			Assert.Equal("<нет активного транспорта>", collaborator.ChannelIdent);
			Assert.Single(collaborator.OpenErrors);
		}

		/// <summary>
		/// The ChannelIdent prefix picks the rewritten key: "IP: " gives the IP key and the
		/// CloudProxy ID prefix gives the cloud key. The text after the prefix becomes the only
		/// parameter.
		/// </summary>
		[Theory]
		[InlineData("IP: h:p", "h:p", "@+OpenAdapter.InvalidPassword_IP")]
		[InlineData(CloudProxy.ID + ": AB123", "AB123", "@+OpenAdapter.InvalidPassword_Cloud")]
		public void InvalidPasswordIsRewrittenForTheTransport(string channelIdent, string parameter, string formatString)
		{
			var child = new RefusingChannel(channelIdent);
			using var collaborator = new TransportCollaborator(new CancellationTokenSource());
			collaborator.AddTransport(child);

			Assert.Throws<OpenAdapterException>(() => collaborator.Open(CancellationToken.None, true));

			var error = Assert.Single(collaborator.OpenErrors);
			Assert.Equal(formatString, error.FormatString);
			Assert.Equal(new object[] { parameter }, error.Parameters);
		}

		/// <summary> A device that answers every open with a wrong password </summary>
		private sealed class RefusingChannel : ITransportChannel
		{
			public RefusingChannel(string channelIdent)
			{
				this.ChannelIdent = channelIdent;
			}

			public event EventHandler Opened
			{
				add { }
				remove { }
			}

			public string ChannelIdent { get; }

			public bool IsOpen => false;

			public ICollection<ErrorDescription> OpenErrors { get; } = new List<ErrorDescription>();

			public bool Open(CancellationToken cancel, bool fastOpen = false)
			{
				// Clearing first keeps each open at one error, the generic password key that the
				// collaborator then rewrites.
				this.OpenErrors.Clear();
				this.OpenErrors.Add(new ErrorDescription { FormatString = "@+OpenAdapter.InvalidPassword" });
				return false;
			}

			public void Close()
			{
			}

			public bool Write(byte[] buffer, int timeout = 0) => false;

			public byte[] Read(int timeout = 0) => null;

			public void CancelIo()
			{
			}

			public Task<bool> WriteAsync(byte[] buffer, CancellationToken token) => Task.FromResult(false);

			public Task<byte[]> ReadAsync(CancellationToken token) => Task.FromResult<byte[]>(null);

			public void Dispose()
			{
			}
		}
	}
}
