// Stand-in for the temperature/humidity sensor: a simulated BLE peripheral advertising an accepted type and model, whose
// FRAP slave holds the sensor's register map. It stores what is written and answers what it holds; a call register does
// nothing beyond being accepted. It also answers the interface-info request through its flash registers, and can be told
// to stop answering.
using System.Collections.Concurrent;
using CalsaLix.Enums;

namespace Stubs.Devices
{
	public class FCOCSensorDevice : FCOCBleFRAPPeripheral
	{
		public static readonly byte[] COMPANYID = [0x0E, 0x07];
		private const byte GETINFO = 5, GETINFOFINISHED = 37, SUBMENUGETINTERFACEINFO = 2;

		private readonly ConcurrentDictionary<string, object> m_oValues = new();

		public FCOCSensorDevice(ulong ulAddress, string szName, uint unTypeModel, ushort usMaxPacketSize = 244)
			: base(ulAddress, szName, ManufacturerData(unTypeModel))
		{
			byte[] aucName = new byte[16];
			System.Text.Encoding.UTF8.GetBytes(szName).CopyTo(aucName, 0);
			Add("Type", 0, 4, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, (ulong)unTypeModel);
			Add("Version", 1, 4, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, 0x0103UL);
			Add("ComOptions", 16, 4, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, 0UL);
			Add("Name", 21, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, aucName);
			Add("DeviceUUID", 17, 6, FCOERegisterAccessType.R, FCOERegisterDataType.ARRAY, BitConverter.GetBytes(ulAddress)[..6]);
			Add("UniversalKeyID", 100, 4, FCOERegisterAccessType.R, FCOERegisterDataType.INT, 7L);
			Add("UserConfig", 103, 8, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, new byte[8]);
			Add("Permissions", 104, 8, FCOERegisterAccessType.R, FCOERegisterDataType.ARRAY, new byte[8]);
			Add("DefaultUserConfiguration", 123, 8, FCOERegisterAccessType.R, FCOERegisterDataType.ARRAY, new byte[8]);
			Add("DeviceLockStatus", 102, 1, FCOERegisterAccessType.R, FCOERegisterDataType.UINT, 1UL);
			Add("BLEFrapAddress", 18, 1, FCOERegisterAccessType.RW, FCOERegisterDataType.INT, 85L);
			Add("OwnershipToken", 96, 16, FCOERegisterAccessType.R, FCOERegisterDataType.ARRAY, new byte[16]);
			Add("OwnershipCode", 97, 16, FCOERegisterAccessType.W, FCOERegisterDataType.ARRAY, new byte[16]);
			Add("LockCode", 98, 8, FCOERegisterAccessType.R, FCOERegisterDataType.ARRAY, new byte[8]);
			Add("LockToken", 99, 24, FCOERegisterAccessType.W, FCOERegisterDataType.ARRAY, new byte[24]);
			Add("Password", 101, 16, FCOERegisterAccessType.W, FCOERegisterDataType.ARRAY, new byte[16]);
			Add("ServerConfigurationToken", 119, 24, FCOERegisterAccessType.W, FCOERegisterDataType.ARRAY, new byte[24]);
			Add("ServerPermissionToken", 120, 24, FCOERegisterAccessType.W, FCOERegisterDataType.ARRAY, new byte[24]);
			foreach (var (szCall, nAddress) in new[] { ("Reset", 2), ("SaveParameters", 3), ("RestoreParameters", 4), ("RestoreFactoryParameters", 5), ("SaveDefaultUserConfigurations", 122) })
			{
				Add(szCall, nAddress, 0, FCOERegisterAccessType.FCT, FCOERegisterDataType.INT, 0L);
			}
			Add("FlashPointer", 0x1C, 6, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, new byte[6]);
			Add("ForceDataFlash", 0x1D, 0, FCOERegisterAccessType.FCT, FCOERegisterDataType.ARRAY, Array.Empty<byte>());
			// Interface info: version 0, length, submenu, then one BLE interface in use speaking FRAP at this address.
			Add("FlashData0", 0x18, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY,
				new byte[] { 0, 8, SUBMENUGETINTERFACEINFO, 0x44, 0x03, 85, (byte)usMaxPacketSize, (byte)(usMaxPacketSize >> 8), 0, 0, 0, 0, 0, 0, 0, 0 });
			for (int i = 1; i < 4; i++) Add("FlashData" + i, 0x18 + i, 16, FCOERegisterAccessType.RW, FCOERegisterDataType.ARRAY, new byte[16]);
			Client.RegisterUpdatedEvent += (_, e) =>
			{
				m_oValues[e.RegisterName] = e.Value;
				Writes.Enqueue((e.RegisterName, e.Value));
				byte[] aucPointer = (byte[])m_oValues["FlashPointer"];
				if (e.RegisterName == "ForceDataFlash" && aucPointer[0] == GETINFO && aucPointer[1] == SUBMENUGETINTERFACEINFO)
				{
					m_oValues["FlashPointer"] = new byte[] { GETINFOFINISHED, SUBMENUGETINTERFACEINFO, 0, 0, 0, 0 };
				}
			};
		}

		/// <summary>
		/// What the register holds: written by the central, or set here.
		/// </summary>
		public object this[string szRegister]
		{
			get => m_oValues[szRegister];
			set => m_oValues[szRegister] = value;
		}

		/// <summary>
		/// Every write and call, in order.
		/// </summary>
		public ConcurrentQueue<(string szRegister, object oValue)> Writes { get; } = new();

		/// <summary>
		/// How many times each register was read.
		/// </summary>
		public ConcurrentDictionary<string, int> Reads { get; } = new();

		/// <summary>
		/// A sensor that stops answering keeps receiving but sends nothing.
		/// </summary>
		public bool IsAnswering
		{
			get => !Port.IsMuted;
			set => Port.IsMuted = !value;
		}

		/// <summary>
		/// Manufacturer data of the sensor's advertisement: company ID, then [version 1 | length][model][type]
		/// [specific data][short UUID][checksum of the bytes before it].
		/// </summary>
		public static byte[] ManufacturerData(uint unTypeModel)
		{
			byte[] aucPayload = [(1 << 5) | 9, (byte)unTypeModel, (byte)(unTypeModel >> 8), (byte)(unTypeModel >> 16), (byte)(unTypeModel >> 24), 0, 0, 0x12, 0x34, 0];
			aucPayload[^1] = (byte)aucPayload.Sum(b => b);
			return [.. COMPANYID, .. aucPayload];
		}

		private void Add(string szName, int nAddress, int nSize, FCOERegisterAccessType eAccess, FCOERegisterDataType eType, object oValue)
		{
			m_oValues[szName] = oValue;
			Client.AddRegister(szName, nAddress, nSize, eAccess, eType, oValue, () =>
			{
				Reads.AddOrUpdate(szName, 1, (_, n) => n + 1);
				return m_oValues[szName];
			});
		}
	}
}
