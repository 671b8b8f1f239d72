/*
 * Runs the fault synchronization services against a simulated drive. The current-faults service
 * derives each fault's Status attribute from drive register bits, and the history service copies
 * past faults into the HistoryFaults configurations. Both need their parameters manager id set,
 * then InitializeComputation and StartComputing, and then a connection with a read lock before
 * UpdateStates can read the drive.
 */
using ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DriveStandIn;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using Xunit;

namespace DeviceServices.Common.Tests
{
    public class FaultsTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a fresh simulated
        /// drive.
        /// </summary>
        private readonly DriveHost host = new DriveHost();

        private IAttribute Attribute(string path)
        {
            return host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|" + path);
        }

        private void ConnectAndLock()
        {
            // Opening a connection with a Read lock must succeed, because the update calls read
            // through it.
            Assert.True(new ServiceTools.ConnectionManagerTool(host.ServiceTools, LockStates.Read).Connect());
        }

        [Fact]
        public void ComputesCurrentFaultsFromTheirRegisterBits()
        {
            CurrentFaultsSynchronizationServiceATV71 faults = new CurrentFaultsSynchronizationServiceATV71(host.Kernel, host.ServiceTools);
            faults.FaultsParametersManagerId = DriveHost.DriveParametersManagerId;
            faults.InitializeComputation();
            faults.StartComputing();
            ConnectAndLock();
            Attribute("CFG#Faults|PRM#OLF|ATB#Status").ChangeFrom(null, (ushort)1);

            // The first update returns true but reports no changes. The computed statuses land
            // only on the second call, which is why each later step calls UpdateStates twice.
            Assert.True(faults.UpdateStates());
            Assert.Empty(faults.ChangedStateIds);
            Assert.True(faults.UpdateStates());
            Assert.Equal((ushort)1, Attribute("CFG#Faults|PRM#OHF|ATB#Status").AsObject());
            // OLF was set to 1 by hand above, and the computed value 0 overwrites it. The changed
            // ids list OHF and OLF in that order.
            Assert.Equal((ushort)0, Attribute("CFG#Faults|PRM#OLF|ATB#Status").AsObject());
            Assert.Equal((ushort)0, Attribute("CFG#Faults|PRM#OSF|ATB#Status").AsObject());
            Assert.Equal(new[] { "OHF", "OLF" }, faults.ChangedStateIds);

            // Setting register 3252 to 1 raises OSF, and only OSF is reported as changed after the
            // next pair of updates.
            host.Drive.SetRegister(3252, 1);
            faults.UpdateStates();
            faults.UpdateStates();
            Assert.Equal(new[] { "OSF" }, faults.ChangedStateIds);
            Assert.Equal((ushort)1, Attribute("CFG#Faults|PRM#OSF|ATB#Status").AsObject());

            // Clearing OHF from outside is undone: the next computation puts back 1 from the
            // register bits and reports OHF as changed again.
            Attribute("CFG#Faults|PRM#OHF|ATB#Status").ChangeFrom(this, (ushort)0);
            faults.UpdateStates();
            faults.UpdateStates();
            Assert.Equal(new[] { "OHF" }, faults.ChangedStateIds);
            Assert.Equal((ushort)1, Attribute("CFG#Faults|PRM#OHF|ATB#Status").AsObject());

            // With the drive unreachable, the second update returns false and OLF's status becomes
            // 2.
            host.Drive.IsReachable = false;
            faults.UpdateStates();
            Assert.False(faults.UpdateStates());
            Assert.Equal((ushort)2, Attribute("CFG#Faults|PRM#OLF|ATB#Status").AsObject());
            faults.EndComputing();
        }

        [Fact]
        public void AFaultWithAnUnknownSourceIsNotFilled()
        {
            Assert.True(Attribute("CFG#Faults|PRM#OHF|ATB#SourcePath").ChangeFromString(null, "NOPE"));
            IParameter ohf = host.DriveParametersManager.GetElement("MDL#DeviceParameters|CFG#Faults|PRM#OHF") as IParameter;

            // The source path NOPE names no known parameter, so filling the descriptor's data
            // fails and returns false.
            Assert.False(StateComputationManager._FillDatas(new CurrentFaultsSynchronizationServiceATV71.StateDescriptorFaultAndUnsignedShortValueDefault("OHF"), ohf,
                new CurrentFaultsSynchronizationServiceATV71.StateSetterFaultSourceParameterRetriever(host.Kernel), new CurrentFaultsSynchronizationServiceATV71.StateSetterFaultBitNumberRetriever(), null));
        }

        [Fact]
        public void CopiesTheFaultHistory()
        {
            HistoryFaultsSynchronizationServiceATV71 history = new HistoryFaultsSynchronizationServiceATV71(host.Kernel, host.ServiceTools);
            history.FaultsParametersManagerId = DriveHost.DriveParametersManagerId;
            history.InitializeComputation();
            history.StartComputing();
            ConnectAndLock();

            Assert.True(history.UpdateStates());
            ushort[] expected = { 16, 23, 0, 5, 16, 9, 0, 42 };
            for (int i = 1; i <= 8; i++)
            {
                Assert.Equal(expected[i - 1], Attribute("CFG#HistoryFaults-" + i + "|PRM#PastFault" + i + "|ATB#Value").AsObject());
            }
            // Six ids change for eight copied values, and two of the expected entries are 0.
            Assert.Equal(6, history.ChangedStateIds.Count);
        }
    }
}
