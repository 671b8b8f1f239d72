/*
 * Drives DriveStatesSynchronizationService against a simulated drive in synchronized mode. Each
 * Execute reads the drive, writes device states such as MotorRunning and Velocity into the
 * environment parameters manager, runs the fault managers and returns a single success flag.
 * Execute(true) is the first pass, which also runs the firmware compatibility check. When that
 * check fails, the service shows a dialog, stops the motor, disconnects and ends synchronized
 * mode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ATV71Dtm.Drive.DeviceServices.Common.src.CompatibilityDialogBoxes;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DriveStandIn;
using ParametersManager.Valorizations.Attributes;
using Xunit;

namespace DeviceServices.Common.Tests
{
    public class StatesSynchronizationTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own host and a service that
        /// the constructor has already initialized in synchronized mode.
        /// </summary>
        private readonly DriveHost host = new DriveHost();
        private readonly DriveStatesSynchronizationService states;

        public StatesSynchronizationTests()
        {
            host.StartSynchronizedMode();
            states = new DriveStatesSynchronizationService(host);
            Assert.True(states.InitializeSynchronization());
        }

        private object State(string id)
        {
            return host.EnvironmentParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#DeviceStates|PRM#" + id + "|ATB#value").AsObject();
        }

        /// <summary>
        /// Reads a string from the service assembly's Resource class by reflection, including
        /// non-public static properties, so the dialog text can be compared with the resource.
        /// </summary>
        internal static string ResourceText(string name)
        {
            return (string)typeof(ServiceTools).Assembly.GetType("ATV71Dtm.Drive.DeviceServices.Common.Properties.Resource")
                .GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        }

        [Fact]
        public void WritesTheDriveStatesAndRunsTheFaultsManagers()
        {
            host.RunMotor(300);
            // The first pass writes MotorRunning and Velocity, and RunningForward only appears
            // after a second Execute.
            Assert.Equal(new object[] { true }, states.Execute(true));
            Assert.Equal(true, State("MotorRunning"));
            Assert.Equal(300, State("Velocity"));
            Assert.Equal(new object[] { true }, states.Execute());
            Assert.Equal(true, State("RunningForward"));
            Assert.Equal((ushort)1, host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#Faults|PRM#OHF|ATB#Status").AsObject());
            // The pass also ran both fault managers: OHF is raised and the last history entry is
            // copied.
            Assert.Equal((ushort)42, host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#HistoryFaults-8|PRM#PastFault8|ATB#Value").AsObject());

            // The stop command halts the simulated motor at once, but two more passes are needed
            // before all three states read false.
            host.CommandPanel("Command_Stop").ChangeFrom(this, true);
            Assert.False(host.Drive.MotorRuns);
            states.Execute();
            states.Execute();
            Assert.Equal(false, State("MotorRunning"));
            Assert.Equal(0, State("Velocity"));
            Assert.Equal(false, State("RunningForward"));
            // After the stop, the service is disconnected, the drive lock is released and no
            // dialog was requested.
            Assert.False(host.ServiceTools.IsConnected);
            Assert.Null(host.Drive.LockId);
            Assert.Empty(host.FunctionsManager.DialogRequests);
            states.EndExecute();
        }

        private class WithAStateOfNoSource : DriveStatesSynchronizationService
        {
            public WithAStateOfNoSource(DriveHost host) : base(host)
            {
            }

            protected override bool SetStateDescriptors()
            {
                // Adds an And state whose source path is empty, so with no source to read, the
                // state is computed from the value 0.
                return base.SetStateDescriptors() && AddStateDescriptor(new StateDescriptorUIn16And("CurrentInjection", "", GetStateAttributeDefaultFullPath("CurrentInjection"), 1, 0, true, Kernel));
            }
        }

        [Fact]
        public void AnAndStateWithNoSourceIsComputedFromZero()
        {
            WithAStateOfNoSource withNoSource = new WithAStateOfNoSource(host);
            Assert.True(withNoSource.InitializeSynchronization());
            Assert.Equal(new object[] { true }, withNoSource.Execute(true));
            Assert.Equal(true, State("CurrentInjection"));
        }

        [Fact]
        public void OpensNoConnectionDuringACommunicationLoss()
        {
            states.Execute(true);
            host.Drive.IsReachable = false;
            // When the drive stops answering, Execute returns false and a global communication
            // loss is flagged.
            Assert.Equal(new object[] { false }, states.Execute());
            Assert.True(host.ServiceTools.HasGlobalCommunicationLoss);

            host.Drive.IsReachable = true;
            host.RunMotor(100);
            // Even with the drive back and the motor running, no new connection is opened while
            // the loss stands, so MotorRunning keeps its old false.
            Assert.Equal(new object[] { false }, states.Execute());
            Assert.Equal(false, State("MotorRunning"));
        }

        [Fact]
        public void AnEndRequestStopsReadingWithoutFailing()
        {
            states.Execute(true);
            host.RunMotor(100);
            // A separate polling service with its own ServiceTools runs for about 100 ms, and
            // stopping it requests the end of synchronized mode.
            DrivePollingService polling = new DrivePollingService(host.DriveDevice, host.CreateServiceTools(null));
            polling.Start();
            Thread.Sleep(100);
            polling.Stop();
            // Waits up to 100 × 20 ms = 2 s for the stop request to be seen, since it is raised
            // from another thread.
            for (int i = 0; i < 100 && !ATV71Dtm.Drive.DeviceServices.Common.Connect.SynchronizedModeManager._GetSynchronizedModeManager(host.Kernel).IsStopSynchronizedModeRequested; i++)
            {
                Thread.Sleep(20);
            }
            // With the end requested, Execute stops reading yet still returns true, so
            // MotorRunning keeps the false written before the motor started.
            Assert.Equal(new object[] { true }, states.Execute());
            Assert.Equal(false, State("MotorRunning"));
        }

        [Fact]
        public void ANewerDriveFirmwareShowsTheDialogAndDisconnects()
        {
            // These values in registers 3050 and 3051 make the first pass fail the firmware check.
            host.Drive.SetRegister(3050, 262);
            host.Drive.SetRegister(3051, 262);
            host.RunMotor(200);
            states.Execute(true);

            var request = Assert.Single(host.FunctionsManager.DialogRequests);
            Assert.Equal("FirmwareIncompatibilityDialogBox", request.Key);
            Assert.Equal(ResourceText("FWC_STMT_CONNECTED_INCONSISTENT"), request.Value[0]);
            // The failed check stops the motor, drops the connected state, leaves running allowed
            // and sets the warning state for inactive commands.
            Assert.False(host.Drive.MotorRuns);
            Assert.False(host.CommandPanel("State_IsConnected").AsBoolean());
            Assert.True(host.CommandPanel("State_RunAllowed").AsBoolean());
            Assert.True(host.EnvironmentParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#WarningStates|PRM#InactiveCommandInFirmwareInCompatibleMode|ATB#value").AsBoolean());
            // The disconnect runs as the Disconnect function, and the kernel is notified with
            // OnReadyToReleaseProtocol. Synchronized mode ends asynchronously, so the test polls
            // for up to 2 s.
            Assert.Contains("Disconnect", host.FunctionsManager.ExecutedFunctionIds);
            Assert.Contains(host.Kernel.NotifiedEvents, e => e.Key == "OnReadyToReleaseProtocol");
            for (int i = 0; i < 100 && host.SystemDevice.IsInSynchroMode; i++)
            {
                Thread.Sleep(20);
            }
            Assert.False(host.SystemDevice.IsInSynchroMode);
            Assert.False(host.ServiceTools.IsConnected);
        }

        [Fact]
        public void TheFirmwareCheckDisconnectsOnlyOnceTheDriveHasDecelerated()
        {
            host.Drive.SetRegister(3050, 262);
            host.Drive.SetRegister(3051, 262);
            host.RunMotor(200);
            List<string> events = new List<string>();
            // Once the motor reports stopped, the handler holds HMIS at 6, and this thread sets it
            // to HmisReady after two seconds. The recorded order checks that the disconnect comes
            // only after that.
            Thread decelerating = new Thread(() =>
            {
                Thread.Sleep(2000);
                lock (events) { events.Add("HMIS left DEC"); }
                host.Drive.SetRegister(SimulatedDrive.HmisAddress, SimulatedDrive.HmisReady);
            });
            host.CommandPanel("State_Running").ValueChanged += (sender, running) =>
            {
                if (!running.AsBoolean())
                {
                    host.Drive.SetRegister(SimulatedDrive.HmisAddress, 6);
                    decelerating.Start();
                }
            };
            host.CommandPanel("State_IsConnected").ValueChanged += (sender, connected) =>
            {
                lock (events) { events.Add(connected.AsBoolean() ? "connected" : "disconnected"); }
            };

            states.Execute(true);
            decelerating.Join();

            Assert.Equal(new[] { "HMIS left DEC", "disconnected" }, events);
        }

        [Fact]
        public void TheFirmwareCheckStopsWaitingForADisconnectThatNeverComes()
        {
            host.Drive.SetRegister(3050, 262);
            host.Drive.SetRegister(3051, 262);
            // Every change of State_IsConnected is forced back to true, so the disconnect is never
            // observed. The check runs on a background thread and must still end within 30 s,
            // having called Disconnect.
            host.CommandPanel("State_IsConnected").ValueChanged += (sender, connected) => connected.ChangeFrom(this, true);
            Thread check = new Thread(() => states.Execute(true)) { IsBackground = true };
            check.Start();

            Assert.True(check.Join(30000));
            Assert.Contains("Disconnect", host.FunctionsManager.ExecutedFunctionIds);
        }

        [Fact]
        public void AFailedReadOrAnOlderVfdShowsNothing()
        {
            // Without register 3051 the read fails, and the check shows nothing.
            host.Drive.SetRegister(3050, 262);
            host.Drive.RemoveRegister(3051);
            Assert.Equal(new object[] { true }, states.Execute(true));
            host.Drive.SetRegister(3051, 262);
            // With the register restored but VFD set to 300, the check again shows nothing and the
            // drive stays connected.
            host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#VFD|ATB#Value").ChangeFrom(this, (ushort)300);
            Assert.Equal(new object[] { true }, states.Execute());
            Assert.Empty(host.FunctionsManager.DialogRequests);
            Assert.True(host.CommandPanel("State_IsConnected").AsBoolean());
        }

        [Fact]
        public void TheDialogShowsItsImageAndText()
        {
            using (FirmwareInCompatibilityModeDialog dialog = new FirmwareInCompatibilityModeDialog())
            {
                // The first argument becomes the label text checked below.
                dialog.SetUserData("The firmware differs.", "ignored");
                dialog.Show();
                // DoEvents lets the shown form process its pending messages before its controls
                // are read.
                Application.DoEvents();
                Control label = dialog.Controls.Find("lblFirmwareIncompatibility", false).Single();
                PictureBox picture = (PictureBox)dialog.Controls.Find("resultPictureBox", false).Single();
                Assert.Equal("The firmware differs.", label.Text);
                Assert.NotNull(picture.Image);
                Assert.True(dialog.Visible);
                dialog.Close();
            }
        }
    }
}
