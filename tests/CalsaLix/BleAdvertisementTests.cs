using CalsaLix.Types;

namespace Tests.CalsaLix
{
	public class BleAdvertisementTests
	{
		private class CTestAdvertisement : FCOCBleAdvertisementAbstract
		{
			public CTestAdvertisement(FCOCBleAdvertisementType oAdvType, byte[] aucMessage, byte[] aucCompanyID) : base(oAdvType, aucMessage, aucCompanyID) { }		}

		private static readonly List<FCOCBleAdvertisementType> ms_oTypes = [new(1, 0x00C1_0002, typeof(CTestAdvertisement))];

		/// <summary>
		/// Company ID, then [version | length][model][type][specific data][short UUID][checksum].
		/// </summary>
		private static byte[] Message(ushort usType, int nChecksumShift = 0)
		{
			byte[] aucPayload = [(1 << 5) | 9, 0x02, 0x00, (byte)usType, (byte)(usType >> 8), 0xAA, 0xBB, 0x12, 0x34, 0];
			aucPayload[^1] = (byte)(aucPayload.Sum(b => b) + nChecksumShift);
			return [0x0E, 0x07, .. aucPayload];
		}

		[Fact]
		public void ManufacturerDataDecodesIntoTheRegisteredType()
		{
			var oAdvertisement = Assert.IsType<CTestAdvertisement>(FCOCBleAdvertisementAbstract.CreateInstanceBinder(ms_oTypes, Message(0xC1)));
			Assert.Equal(0x00C1_0002u, oAdvertisement.TypeModel);
			Assert.Equal(new byte[] { 0x12, 0x34 }, oAdvertisement.ShortUUID);
			Assert.Equal(new byte[] { 0x0E, 0x07 }, oAdvertisement.CompanyID);
		}

		[Fact]
		public void BadChecksumThrowsAndUnknownTypeOrCompanyGivesNull()
		{
			Assert.Throws<Exception>(() => FCOCBleAdvertisementAbstract.CreateInstanceBinder(ms_oTypes, Message(0xC1, 1)));
			Assert.Null(FCOCBleAdvertisementAbstract.CreateInstanceBinder(ms_oTypes, Message(0xC2)));
			Assert.Null(FCOCBleAdvertisementAbstract.CreateInstanceBinder(ms_oTypes, Message(0xC1), [[0x59, 0x00]]));
		}
	}
}
