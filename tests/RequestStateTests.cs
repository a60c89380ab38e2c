/*
 * Checks RequestState.CopyData: calls with counts 2 and 1 append bytes 1, 2 and then 3 from Offset
 * 0. A 2-byte copy past the 4-byte buffer throws and sets Error, but leaves Offset and the buffer
 * unchanged.
 */
using System;
using FwUtils;
using Xunit;

namespace Tests
{
	public class RequestStateTests
	{
		[Fact]
		public void CopyDataAppendsAtOffsetAndRecordsAnOverflow()
		{
			var state = new RequestState(4, null);

			state.CopyData(new byte[] { 1, 2, 9 }, 2);
			state.CopyData(new byte[] { 3 }, 1);

			Assert.Equal(3, state.Offset);
			Assert.Equal(new byte[] { 1, 2, 3, 0 }, state.AllBufferRead);
			Assert.Equal(string.Empty, state.Error);

			Assert.ThrowsAny<ArgumentException>(() => state.CopyData(new byte[] { 4, 5 }, 2));

			Assert.NotEmpty(state.Error);
			Assert.Equal(3, state.Offset);
			Assert.Equal(new byte[] { 1, 2, 3, 0 }, state.AllBufferRead);
		}
	}
}
