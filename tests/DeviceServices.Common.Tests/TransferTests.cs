/*
 * Runs the Upload, Download and UploadInBasicMode device services against a simulated drive and
 * checks where the values land, either in the RAM configuration of the drive parameters manager or
 * in drive registers. Helpers build attribute paths, run a service synchronously through the drive
 * device and collect OnProgress payloads from the kernel. The cases are a plain transfer, a
 * downgraded parameter-by-parameter transfer, multi-configuration upload, failures, a transfer
 * after the end of the synchronized mode is requested, and basic mode. Throughout, 30 is the ACC
 * value before any upload and 50 the drive's Conf0 value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ATV71Dtm.Drive.DeviceServices.Common.Connect;
using DriveStandIn;
using ParametersManager.Valorizations.Attributes;
using Ps2ParametersManager;
using Xunit;
using ConfigurationId = ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools.ConfigurationId;

namespace DeviceServices.Common.Tests
{
    public class TransferTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a fresh host.
        /// </summary>
        private readonly DriveHost host = new DriveHost();

        private IAttribute Value(string parameterId)
        {
            // For example "ACC" gives the path "MDL#DeviceParameters|CFG#RAM|PRM#ACC|ATB#Value".
            return host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#" + parameterId + "|ATB#Value");
        }

        private IAttribute ConnexionStatus()
        {
            return host.EnvironmentParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#ConnexionStatus|ATB#value");
        }

        private object[] Run(string serviceId)
        {
            return host.DriveDevice.ExecuteSynchronousDeviceService(serviceId);
        }

        private List<string> ProgressEvents()
        {
            List<string> progress = new List<string>();
            // The handler stays attached for the host's lifetime, so this must be called before
            // the service runs; each payload is cast to string.
            host.Kernel.EventNotified += (name, payload) => { if (name == "OnProgress") progress.Add((string)payload); };
            return progress;
        }

        [Fact]
        public void UploadsAndDownloadsTheConfiguration()
        {
            List<string> progress = ProgressEvents();
            Assert.Equal(new object[] { true }, Run("Upload"));
            Assert.Equal((ushort)50, Value("ACC").AsObject());
            Assert.Equal((ushort)600, Value("HSP").AsObject());
            Assert.Equal((ushort)8, Value("OB1P2").AsObject());
            // The last progress event must report 100 percent.
            Assert.EndsWith("percent=\"100\" />", progress.Last());
            // The test expects the connexion status back at 0 once the transfer is over.
            Assert.Equal(0u, ConnexionStatus().AsObject());

            Value("DEC").ChangeFrom(this, (ushort)77);
            // Set by its text; after download the drive holds 3 in register 8401 for "IO".
            Value("CHCF").ChangeFromString(this, "IO");
            Assert.Equal(new object[] { true }, Run("Download"));
            Assert.Equal(77, host.Drive.GetRegister(9002));
            Assert.Equal(3, host.Drive.GetRegister(8401));
            // Download must release the drive lock and leave the tools disconnected.
            Assert.Null(host.Drive.LockId);
            Assert.False(host.ServiceTools.IsConnected);
        }

        [Fact]
        public void TransfersParameterByParameterWhenTheCommunicationIsDowngraded()
        {
            // With DowngradedCom on and the MOTION and CONTROL files removed, the transfer must go
            // register by register and still succeed; "SEP" is written as 2.
            host.EnvironmentParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#CommunicationMode|PRM#DowngradedCom|ATB#value").ChangeFrom(this, true);
            host.Drive.RemoveFile("MOTION");
            host.Drive.RemoveFile("CONTROL");
            Value("DEC").ChangeFrom(this, (ushort)66);
            Value("CHCF").ChangeFromString(this, "SEP");

            Assert.Equal(new object[] { true }, Run("Download"));
            Assert.Equal(66, host.Drive.GetRegister(9002));
            Assert.Equal(2, host.Drive.GetRegister(8401));

            // The reverse direction: register values written on the drive must come back through
            // upload, 3 being read as "IO".
            host.Drive.SetRegister(9001, 44);
            host.Drive.SetRegister(8401, 3);
            Assert.Equal(new object[] { true }, Run("Upload"));
            Assert.Equal((ushort)44, Value("ACC").AsObject());
            Assert.Equal("IO", Value("CHCF").AsString());
        }

        [Fact]
        public void TransfersEachConfigurationInMultiConfigurationMode()
        {
            // With CNF1 at 1, upload is expected to read each configuration, so each one gets its
            // own ACC: 51 in Conf1, 52 in Conf2, 50 in Conf0.
            Value("CNF1").ChangeFrom(this, (ushort)1);
            host.Drive.SwitchConfiguration(ConfigurationId.Conf1);
            host.Drive.SetRegister(9001, 51);
            host.Drive.SwitchConfiguration(ConfigurationId.Conf2);
            host.Drive.SetRegister(9001, 52);
            host.Drive.SwitchConfiguration(ConfigurationId.Conf0);
            List<string> progress = ProgressEvents();

            Assert.Equal(new object[] { true }, Run("Upload"));
            Assert.EndsWith("percent=\"100\" />", progress.Last());
            // Upload leaves the drive in Conf2, and the manager shows that configuration until
            // another is selected.
            Assert.Equal(ConfigurationId.Conf2, host.Drive.ActiveConfiguration);
            Assert.Equal((ushort)52, Value("ACC").AsObject());
            host.DriveParametersManager.SetActiveConfiguration(Ps2ParametersManagerBrick.eConfId.Conf1);
            Assert.Equal((ushort)51, Value("ACC").AsObject());
            host.DriveParametersManager.SetActiveConfiguration(Ps2ParametersManagerBrick.eConfId.Conf0);
            Assert.Equal((ushort)50, Value("ACC").AsObject());
        }

        [Fact]
        public void FailsForAMissingFileOrAnUnreachableDrive()
        {
            // Without register 14005 both uploads fail; it is put back as 0 so the next case tests
            // only the missing file.
            host.Drive.RemoveRegister(14005);
            Assert.Equal(new object[] { false }, Run("Upload"));
            Assert.Equal(new object[] { false }, Run("UploadInBasicMode"));
            host.Drive.SetRegister(14005, 0);

            host.Drive.RemoveFile("CONTROL");
            Assert.Equal(new object[] { false }, Run("Upload"));
            Assert.Equal(new object[] { false }, Run("UploadInBasicMode"));
            // A failed upload must still release the drive lock.
            Assert.Null(host.Drive.LockId);

            host.Drive.IsReachable = false;
            Assert.Equal(new object[] { false }, Run("Upload"));
            // An unreachable drive reports the UPLOAD_FAILED text as an error and still resets the
            // connexion status for both services.
            Assert.Contains(host.Kernel.NotifiedErrors, error => error.Value == StatesSynchronizationTests.ResourceText("UPLOAD_FAILED"));
            Assert.Equal(0u, ConnexionStatus().AsObject());
            Assert.Equal(new object[] { false }, Run("UploadInBasicMode"));
            Assert.Equal(0u, ConnexionStatus().AsObject());
        }

        [Fact]
        public void MovesNoConfigurationOnceTheEndOfTheSynchronizedModeIsRequested()
        {
            host.StartSynchronizedMode();
            DrivePollingService polling = new DrivePollingService(host.DriveDevice, host.CreateServiceTools(null));
            polling.Start();
            // The fixed sleep lets the loop start; the loop below then waits for the end request
            // as WaitFor would.
            Thread.Sleep(100);
            polling.Stop();
            SynchronizedModeManager manager = SynchronizedModeManager._GetSynchronizedModeManager(host.Kernel);
            for (int i = 0; i < 100 && !manager.IsStopSynchronizedModeRequested; i++)
            {
                Thread.Sleep(20);
            }

            // The result is not checked; ACC staying at 30 shows that no configuration was moved.
            Run("Upload");
            Assert.Equal((ushort)30, Value("ACC").AsObject());
        }

        [Fact]
        public void UploadsTheDriveActiveConfigurationInBasicMode()
        {
            host.Drive.SwitchConfiguration(ConfigurationId.Conf1);
            host.Drive.SetRegister(9001, 61);

            // Basic mode reads only the drive's active configuration: the manager switches to
            // Conf1 with 61, and Conf0 keeps 30 because it was never read.
            Assert.Equal(new object[] { true }, Run("UploadInBasicMode"));
            Assert.Equal(Ps2ParametersManagerBrick.eConfId.Conf1, host.DriveParametersManager.ActiveGPId);
            Assert.Equal((ushort)61, Value("ACC").AsObject());
            host.DriveParametersManager.SetActiveConfiguration(Ps2ParametersManagerBrick.eConfId.Conf0);
            Assert.Equal((ushort)30, Value("ACC").AsObject());
        }
    }
}
