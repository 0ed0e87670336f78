using CalsaLix.Types;

namespace Tests.CalsaLix
{
	/// <summary>
	/// The smallest advertisement subclass: the application's side of a manufacturer advertisement.
	/// </summary>
	public class CTestAdvertisement : FCOCBleAdvertisementAbstract
	{
		public CTestAdvertisement(FCOCBleAdvertisementType oAdvType, byte[] aucMessage, byte[] aucCompanyID) : base(oAdvType, aucMessage, aucCompanyID) { }

		public static readonly List<FCOCBleAdvertisementType> ms_oTypes = [new(1, 0x00C1_0002, typeof(CTestAdvertisement))];

		/// <summary>
		/// Company ID, then [version | length][model][type][specific data][short UUID][checksum].
		/// </summary>
		public static byte[] Message(ushort usType, int nChecksumShift = 0, ushort usModel = 2)
		{
			byte[] aucPayload = [(1 << 5) | 9, (byte)usModel, (byte)(usModel >> 8), (byte)usType, (byte)(usType >> 8), 0xAA, 0xBB, 0x12, 0x34, 0];
			aucPayload[^1] = (byte)(aucPayload.Sum(b => b) + nChecksumShift);
			return [0x0E, 0x07, .. aucPayload];
		}
	}

	public class BleAdvertisementTests
	{
		private static readonly List<FCOCBleAdvertisementType> ms_oTypes = CTestAdvertisement.ms_oTypes;

		private static byte[] Message(ushort usType, int nChecksumShift = 0) => CTestAdvertisement.Message(usType, nChecksumShift);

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
