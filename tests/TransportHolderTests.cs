/*
 * Opens a WebPort to an echoing device through TransportHolder, with a 2500 ms inactivity timeout
 * checked every 100 ms. Seven write and read rounds 500 ms apart span 3500 ms and keep the link
 * open, so each round counts as activity. Left idle, the link closes within 5 seconds and can open
 * again.
 */
using System;
using System.Threading;
using BaseAdapterTransport.Core.Transport.Impl;
using CloudStandIn;
using Xunit;

namespace Tests
{
	public class TransportHolderTests
	{
		[Fact]
		public void ClosesAnIdleLinkAndCountsWriteAndReadAsActivity()
		{
			using var device = new StandInServer(Array.Empty<string>());
			device.Start(0, 0);
			using var holder = new TransportHolder(
				new WebPort(new Uri($"tcp://127.0.0.1:{device.DevicePort}")),
				inactivityTimeout: 2500,
				checkActivityPeriod: 100);

			Assert.True(holder.Open(CancellationToken.None, true));
			for (var i = 0; i < 7; i++)
			{
				Thread.Sleep(500);
				Assert.True(holder.Write(new byte[] { 9 }));
				Assert.Equal(new byte[] { 9 }, holder.Read());
			}

			Assert.True(holder.IsOpen);
			Assert.True(SpinWait.SpinUntil(() => !holder.IsOpen, 5000));
			Assert.True(holder.Open(CancellationToken.None, true));
		}
	}
}
