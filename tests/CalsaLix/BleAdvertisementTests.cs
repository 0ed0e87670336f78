/*
 * These tests check that FCOCBleAdvertisementAbstract.CreateInstanceBinder turns manufacturer data
 * into an instance of the type registered for it. CTestAdvertisement registers one type and builds
 * the sensor stub's manufacturer data for a given type number, with model 2 in the low half. The
 * last byte of that data is the checksum, which can optionally be shifted. The tests feed these
 * bytes to the binder and expect the decoded fields, a throw on a bad checksum, and null for an
 * unregistered type or for a company list without the message's company.
 */
using CalsaLix.Types;
using Stubs.Devices;

namespace Tests.CalsaLix
{
	/// <summary>
	/// The smallest advertisement subclass: the application's side of a manufacturer advertisement.
	/// </summary>
	public class CTestAdvertisement : FCOCBleAdvertisementAbstract
	{
		public CTestAdvertisement(FCOCBleAdvertisementType oAdvType, byte[] aucMessage, byte[] aucCompanyID) : base(oAdvType, aucMessage, aucCompanyID) { }

		/// <summary>
		/// The entry binds 1 and 0x00C1_0002 to CTestAdvertisement. Message(0xC1) produces that
		/// type-model; Message(0xC2) does not.
		/// </summary>
		public static readonly List<FCOCBleAdvertisementType> ms_oTypes = [new(1, 0x00C1_0002, typeof(CTestAdvertisement))];

		/// <summary>
		/// The sensor's manufacturer data for this type (model 2), its checksum shifted by nChecksumShift.
		/// </summary>
		public static byte[] Message(ushort usType, int nChecksumShift = 0)
		{
			// The type goes in the upper 16 bits and model 2 in the lower ones, so 0xC1 gives
			// 0x00C1_0002.
			byte[] aucMessage = FCOCSensorDevice.ManufacturerData(((uint)usType << 16) | 2);
			// The addition wraps at 256. For example, a shift of 1 on a last byte of 0xFF leaves
			// 0x00.
			aucMessage[^1] += (byte)nChecksumShift;
			return aucMessage;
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
			// Assert.Throws accepts exactly Exception and not a subclass, so the bad checksum must
			// raise a plain Exception.
			Assert.Throws<Exception>(() => FCOCBleAdvertisementAbstract.CreateInstanceBinder(ms_oTypes, Message(0xC1, 1)));
			// 0xC2 gives 0x00C2_0002, which no registered type has.
			Assert.Null(FCOCBleAdvertisementAbstract.CreateInstanceBinder(ms_oTypes, Message(0xC2)));
			// The message itself is valid, but the allowed company list holds only 59 00, not the
			// message's 0E 07.
			Assert.Null(FCOCBleAdvertisementAbstract.CreateInstanceBinder(ms_oTypes, Message(0xC1), [[0x59, 0x00]]));
		}
	}
}
