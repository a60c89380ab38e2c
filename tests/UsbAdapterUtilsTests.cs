/*
 * Tests HidUtils.UsbAdapterUtils against the TelvanorUsbDevUtil table. For VID 1240 with PID 63
 * and for VID 11193 with PID 0, the product string picks the subtype. Pairs that are not in the
 * table give no descriptor, and GetKnownProductIDs returns PIDs by type and subtype.
 */
using FwCore;
using HidUtils;
using Xunit;

namespace Tests
{
	public class UsbAdapterUtilsTests
	{
		[Theory]
		[InlineData("RR-PRO", (int)DevSubTypeEnum.FireFighter_RR_Pro)]
		[InlineData("RR-PRO2", -1)]
		public void Vid1240Pid63IsTheRrProByItsProductString(string productString, int subType)
		{
			var descriptor = Assert.Single(UsbAdapterUtils.TryGetDevTypeAndSubtypeForUSBVidPid(1240, 63, productString));

			Assert.Equal((int)DevTypeEnum.Forteresse, descriptor.Type);
			Assert.Equal(subType, descriptor.SubType);
			Assert.Equal(new[] { 63 }, descriptor.PiDs);
		}

		[Theory]
		[InlineData("RR-PROisp.UMT", (int)DevSubTypeEnum.TOSI_FlatScreen)]
		[InlineData("X Tablo-RR-PRO 2", (int)DevSubTypeEnum.DSP_FlatScreen)]
		[InlineData("Other", (int)DevSubTypeEnum.Invalid)]
		public void Vid11193Pid0IsToldByItsProductString(string productString, int subType)
		{
			var descriptor = Assert.Single(UsbAdapterUtils.TryGetDevTypeAndSubtypeForUSBVidPid(11193, 0, productString));

			Assert.Equal((int)DevTypeEnum.Forteresse, descriptor.Type);
			Assert.Equal(subType, descriptor.SubType);
		}

		[Fact]
		public void OtherIdsAreLookedUpInTheTable()
		{
			// Pairs missing from the table, such as PID 64 under VID 1240, yield an empty result.
			Assert.Empty(UsbAdapterUtils.TryGetDevTypeAndSubtypeForUSBVidPid(1240, 64, "RR-PRO"));
			Assert.Empty(UsbAdapterUtils.TryGetDevTypeAndSubtypeForUSBVidPid(11193, 63, "RR-PRO"));
		}

		[Fact]
		public void KnownProductIdsComeFromTheTableByTypeAndSubtype()
		{
			Assert.Equal(new[] { 63 }, UsbAdapterUtils.GetKnownProductIDs((int)DevTypeEnum.Forteresse, (int)DevSubTypeEnum.FireFighter_RR_Pro));
			Assert.Equal(new[] { 0 }, UsbAdapterUtils.GetKnownProductIDs((int)DevTypeEnum.Forteresse, (int)DevSubTypeEnum.DSP_FlatScreen));
			// No table entry has the Invalid subtype, so it has no PIDs.
			Assert.Empty(UsbAdapterUtils.GetKnownProductIDs((int)DevTypeEnum.Forteresse, (int)DevSubTypeEnum.Invalid));
		}
	}
}
