/*
 * Tests that one master reaches registers through an in-memory link: a gateway's own register, a
 * sub-device behind the gateway's interface, and a second device sharing the link. Slave clients
 * push every register update into one shared queue, which tests poll to see that a master write
 * arrived. Dispose releases the master first, then every slave and gateway.
 */
using System.Collections.Concurrent;
using CalsaLix.Clients;
using CalsaLix.Devices;
using CalsaLix.Enums;
using CalsaLix.EventArguments;
using Stubs.Devices;

namespace Tests.CalsaLix
{
	public class FRAPRoutingTests : IDisposable
	{
		private readonly FCOCMemoryLink m_oLink = new();
		private readonly FCOCRAPDevice m_oMaster;
		/// <summary>
		/// Filled by Slave and GatewayWithSubDevice so that Dispose releases them after the master.
		/// </summary>
		private readonly List<IDisposable> m_oDisposables = [];
		/// <summary>
		/// Event handlers add to this queue while the test thread polls it, hence the concurrent
		/// type.
		/// </summary>
		private readonly ConcurrentQueue<FCOCLocalRegisterUpdatedEventArgs> m_oUpdates = new();

		public FRAPRoutingTests()
		{
			m_oMaster = new FCOCRAPDevice(20, 128, m_oLink.MasterEnd, 1, 85, 0, false, 50);
		}

		public void Dispose()
		{
			m_oMaster.Dispose();
			m_oDisposables.ForEach(o => o.Dispose());
		}

		/// <summary>
		/// Builds a client at nAddress with one 2-byte RW UINT register holding ulValue, forwards
		/// its updates to m_oUpdates and keeps it for disposal.
		/// </summary>
		private FCOCFRAPClient Slave(FCOCMemoryPort oEnd, int nAddress, string szRegister, int nRegisterAddress, ulong ulValue)
		{
			FCOCFRAPClient oSlave = new(20, 256, oEnd, nAddress);
			oSlave.AddRegister(szRegister, nRegisterAddress, 2, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, ulValue);
			oSlave.RegisterUpdatedEvent += (_, e) => m_oUpdates.Enqueue(e);
			m_oDisposables.Add(oSlave);
			return oSlave;
		}

		/// <summary>
		/// Triggers GetValue and returns the Data of the first answer for szName; with no answer
		/// within nTimeout ms, TestWait fails with a TrueException.
		/// </summary>
		private static object? Read(FCOCDevice oDevice, string szName, int nTimeout = 5000) =>
			TestWait.For<FCOCDataDevEventArgs>(h => oDevice.DataDevEvtOccured += h, e => e.RegisterName == szName,
				() => oDevice.GetValue(szName, true), nTimeout).Data;

		private FCOCDevice GatewayWithSubDevice()
		{
			// Gateway at 85 owns "Own" (address 4, value 11); the slave at 5 behind its interface
			// 2 holds "Sub" (address 6, value 22).
			FCOCGatewayDevice oGateway = new(m_oLink.SlaveEnd, 85);
			m_oDisposables.Add(oGateway);
			oGateway.Client.AddRegister("Own", 4, 2, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, 11UL);
			Slave(oGateway.AddInterface(2).SlaveEnd, 5, "Sub", 6, 22UL);
			// Each master-side register uses the same address and size as its slave-side twin, so
			// requests match.
			m_oMaster.AddRegister("Own", 4, 2, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, false);
			FCOCDevice oSub = m_oMaster.AddSubDevice("sub", 5, 10, 2);
			oSub.AddRegister("Sub", 6, 2, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, false);
			return oSub;
		}

		[Fact]
		public void NestedRegistersAreReachedThroughTheGateway()
		{
			FCOCDevice oSub = GatewayWithSubDevice();
			// Collects every com state the master reports, so the end can check that none is an
			// error or timeout.
			ConcurrentBag<FCOEComState> oStates = [];
			m_oMaster.ComDevEvtOccured += (_, e) => oStates.Add(e.ComState);
			Assert.True(m_oMaster.IsSubDevicePresent(oSub));
			Assert.Equal(22UL, Read(oSub, "Sub"));
			oSub.SetValue("Sub", 33UL);
			// The write completes asynchronously, so the test waits for the slave to report 33
			// before reading it back.
			TestWait.Until(() => m_oUpdates.Any(e => e.RegisterName == "Sub" && (ulong)e.Value == 33UL));
			Assert.Equal(33UL, Read(oSub, "Sub"));
			Assert.Equal(11UL, Read(m_oMaster, "Own"));
			Assert.Empty(oStates.Where(e => e is FCOEComState.UnknownError or FCOEComState.FrameDataError or FCOEComState.Timeout));
		}

		[Fact]
		public void RemovedSubDeviceHasNoMoreTraffic()
		{
			FCOCDevice oSub = GatewayWithSubDevice();
			Assert.Equal(22UL, Read(oSub, "Sub"));
			m_oMaster.RemoveSubDevice("sub");
			Assert.False(m_oMaster.IsSubDevicePresent(oSub));
			// The name is already gone, so a second removal throws.
			Assert.Throws<ArgumentException>(() => m_oMaster.RemoveSubDevice("sub"));
			// No answer arrives within 1500 ms, so Read's wait fails.
			Assert.Throws<Xunit.Sdk.TrueException>(() => Read(oSub, "Sub", 1500));
			// The gateway itself keeps answering after its sub-device is removed.
			Assert.Equal(11UL, Read(m_oMaster, "Own"));
		}

		[Fact]
		public void OtherDeviceOnTheSharedLinkIsServedByTheSameMaster()
		{
			Slave(m_oLink.SlaveEnd, 85, "Main", 4, 1UL);
			// A second slave end on the same link answers at 86.
			Slave(m_oLink.AddSlaveEnd(), 86, "Other", 4, 2UL);
			m_oMaster.AddRegister("Main", 4, 2, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, false);
			FCOCDevice oOther = m_oMaster.AddOtherDevice("other", 86, 10);
			oOther.AddRegister("Other", 4, 2, FCOERegisterAccessType.RW, FCOERegisterDataType.UINT, false);

			Assert.Equal(2UL, Read(oOther, "Other"));
			oOther.SetValue("Other", 5UL);
			TestWait.Until(() => m_oUpdates.Any(e => e.RegisterName == "Other" && (ulong)e.Value == 5UL));
			Assert.Equal(1UL, Read(m_oMaster, "Main"));
			// The write to "Other" must not reach the slave at 85.
			Assert.DoesNotContain(m_oUpdates, e => e.RegisterName == "Main");
		}
	}
}
