/*
 * Tests how the synchronized mode reacts to loop services on a simulated drive host. It covers
 * starting and ending the mode, and a polling service whose stop raises exactly one end request
 * and sets the stop-transfer flag seen by service tools. It also covers watching a still-running
 * loop again after a restart, a communication loss, and the kernel conditions _IsSynchronized
 * needs. Effects that arrive on background threads are awaited through WaitFor, not asserted at
 * once.
 */
using System.Threading;
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Connect;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DriveStandIn;
using ParametersManager.Architecture;
using Xunit;

namespace DeviceServices.Common.Tests
{
    public class SynchronizedModeTests
    {
        /// <summary>
        /// Polls every 20 ms for at most 100 rounds, about two seconds, so a test fails on a false
        /// result instead of hanging when a background effect never arrives.
        /// </summary>
        private static bool WaitFor(System.Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
            // Checks once more after the loop, so a condition that turned true during the last
            // sleep still counts.
            return condition();
        }

        [Fact]
        public void StoppingALoopServiceRequestsTheEndOfTheMode()
        {
            DriveHost host = new DriveHost();
            // These tools are made before the mode starts, yet the test expects them to follow
            // HasToStopDataTransfer as the mode changes.
            ServiceTools transferTools = host.CreateServiceTools(new ServiceToolsExternalContextDefault(host.Kernel));
            Assert.False(SynchronizedModeTools._IsSynchronized(host.Kernel));
            Assert.True(host.StartSynchronizedMode());
            Assert.True(SynchronizedModeTools._IsSynchronized(host.Kernel));
            SynchronizedModeManager manager = new SynchronizedModeTools(host.Kernel).SynchronizedModeManager;
            int endRequests = 0;
            // Counting the event proves that stopping the loop raises it once and that ending the
            // mode later raises no second one.
            manager.SynchronizedModeEndRequested += () => endRequests++;

            DrivePollingService polling = new DrivePollingService(host.DriveDevice, host.ServiceTools);
            polling.Start();
            // A read status word shows the loop is really running before its stop is tested.
            Assert.True(WaitFor(() => polling.LastStatusWord != null));
            Assert.False(manager.IsStopSynchronizedModeRequested);
            Assert.False(transferTools.HasToStopDataTransfer);

            // The end request comes from stopping the loop service, not from the host.
            polling.Stop();
            Assert.True(WaitFor(() => manager.IsStopSynchronizedModeRequested));
            Assert.Equal(1, endRequests);
            Assert.True(transferTools.HasToStopDataTransfer);
            Assert.Equal(new object[] { true }, polling.Result);

            // Ending the mode clears management and the stop-transfer flag, while the counter
            // stays at one.
            Assert.True(host.EndSynchronizedMode());
            Assert.False(manager.IsManaging);
            Assert.False(transferTools.HasToStopDataTransfer);
            Assert.False(SynchronizedModeTools._IsSynchronized(host.Kernel));
            Assert.Equal(1, endRequests);
        }

        [Fact]
        public void ALoopServiceStillRunningAtARestartIsWatchedAgain()
        {
            DriveHost host = new DriveHost();
            host.StartSynchronizedMode();
            DrivePollingService polling = new DrivePollingService(host.DriveDevice, host.ServiceTools);
            polling.Start();
            Assert.True(WaitFor(() => polling.LastStatusWord != null));
            // The polling loop keeps running across the end and restart, so the new management
            // must pick it up again for its later stop to request the end.
            Assert.True(host.EndSynchronizedMode());
            Assert.True(host.StartSynchronizedMode());

            polling.Stop();
            Assert.True(WaitFor(() => SynchronizedModeManager._GetSynchronizedModeManager(host.Kernel).IsStopSynchronizedModeRequested));
            host.EndSynchronizedMode();
        }

        [Fact]
        public void WithoutAManagerNoEndIsRequested()
        {
            DriveHost host = new DriveHost();
            // No synchronized mode is started, so no manager exists; the states service still runs
            // and copies the drive velocity of 120 into the environment attribute.
            DriveStatesSynchronizationService states = new DriveStatesSynchronizationService(host);
            Assert.True(states.InitializeSynchronization());
            host.RunMotor(120);
            Assert.Equal(new object[] { true }, states.Execute(true));
            Assert.Equal(120, host.EnvironmentParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#DeviceStates|PRM#Velocity|ATB#value").AsObject());
        }

        [Fact]
        public void ACommunicationLossStopsTheLoopAndTheModeStaysManagedUntilEnded()
        {
            DriveHost host = new DriveHost();
            host.StartSynchronizedMode();
            SynchronizedModeManager manager = SynchronizedModeManager._GetSynchronizedModeManager(host.Kernel);
            DrivePollingService polling = new DrivePollingService(host.DriveDevice, host.ServiceTools);
            polling.Start();
            Assert.True(WaitFor(() => polling.LastStatusWord != null));

            // Making the drive unreachable ends the polling loop on its own, with no Stop call.
            host.Drive.IsReachable = false;
            Assert.True(WaitFor(() => !polling.IsRunning));
            Assert.True(new SynchronizedModeTools(host.Kernel).HasGlobalCommunicationLoss);
            // While the global loss is flagged, management cannot start again, but the mode stays
            // managed: the first end succeeds and a second finds nothing to end.
            Assert.False(manager.StartSynchronizedModeManagement());
            Assert.True(host.EndSynchronizedMode());
            Assert.False(host.EndSynchronizedMode());
        }

        [Fact]
        public void IsNotSynchronizedWithoutTheStateAttribute()
        {
            Kernel kernel = new Kernel("ATV71");
            Assert.False(SynchronizedModeTools._IsSynchronized(kernel));
            // Registering the parameter model brick alone does not make the kernel synchronized,
            // and a null kernel yields false instead of throwing.
            kernel.RegisterElement("ATV71#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel", new ParametersManagerBrick("ATV71#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel"));
            Assert.False(SynchronizedModeTools._IsSynchronized(kernel));
            Assert.False(SynchronizedModeTools._IsSynchronized(null));
        }
    }
}
