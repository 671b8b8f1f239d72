/*
 * Tests the drive-link helpers against the drive exposed by DriveHost, whose registers,
 * reachability, lock and EEPROM timing the tests set directly. Covered are hexadecimal conversion,
 * reading and writing parameters through ServiceTools, and lock sessions that restore an earlier
 * lock. Also covered are the communication-loss flag shared per kernel, active configuration and
 * configuration-mode detection, per-kernel EEPROM exclusivity, saving to EEPROM, and progress
 * reporting. Each test gets a fresh DriveHost, so drive registers start at their defaults.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DriveStandIn;
using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;
using Xunit;
using ConfigurationId = ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools.ConfigurationId;
using ConfigurationMode = ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools.ConfigurationMode;

namespace DeviceServices.Common.Tests
{
    public class DriveLinkTests
    {
        private const string Ram = "MDL#DeviceParameters|CFG#RAM";
        private readonly DriveHost host = new DriveHost();

        /// <summary>
        /// Looks up the parameter element itself, not one of its attributes, in the RAM
        /// configuration.
        /// </summary>
        private IParameter Parameter(string id)
        {
            return (IParameter)host.DriveParametersManager.GetElement(Ram + "|PRM#" + id);
        }

        [Fact]
        public void ConvertsHexadecimalValues()
        {
            // UInt16 pads to four hex digits: 10 is 0xA, giving "000A".
            Assert.Equal("000A", ServiceTools._ConvertValueToHexadecimalString(10, new UInt16Type()));
            // A negative Int16 comes back as eight digits of two's complement, not four.
            Assert.Equal("FFFFFFFF", ServiceTools._ConvertValueToHexadecimalString(-1, new Int16Type()));
            // 70000 is 0x11170, padded to eight digits for UInt32.
            Assert.Equal("00011170", ServiceTools._ConvertValueToHexadecimalString(70000, new UInt32Type()));
            // A negative value cannot be shown as an unsigned type, so the result is null.
            Assert.Null(ServiceTools._ConvertValueToHexadecimalString(-1, new UInt16Type()));
            // The same "FFFF" reads as -1 for Int16 and as 65535 for UInt16.
            Assert.Equal("-1", ServiceTools._ConvertHexadecimalToDecimalValueString("FFFF", new Int16Type()));
            Assert.Equal("65535", ServiceTools._ConvertHexadecimalToDecimalValueString("FFFF", new UInt16Type()));
            Assert.Equal("-2", ServiceTools._ConvertHexadecimalToDecimalValueString("FFFFFFFE", new Int32Type()));
            // Five digits overflow UInt16 and give null, as does text that is not hexadecimal.
            Assert.Null(ServiceTools._ConvertHexadecimalToDecimalValueString("12345", new UInt16Type()));
            Assert.Null(ServiceTools._ConvertHexadecimalToDecimalValueString("xyz", new UInt32Type()));
            // Reverses byte pairs: 12 34 56 78 becomes 78 56 34 12.
            Assert.Equal("78563412", ServiceTools._SwitchEndian("12345678"));
            Assert.Equal("23", ServiceTools._SwitchEndian("123"));
        }

        [Fact]
        public void ReadsAndWritesDriveParameters()
        {
            ServiceTools tools = host.ServiceTools;
            // The session takes a WriteParameters lock on top of the connection.
            ServiceTools.ConnectionManagerTool session = new ServiceTools.ConnectionManagerTool(tools, LockStates.WriteParameters);
            Assert.True(session.Connect());

            // Defaults of the drive are ACC 50 and DEC 40, returned as ushort.
            IDictionary<string, object> values = tools.ReadFunctions(new List<string> { "ACC", "DEC" }, Ram);
            Assert.Equal((ushort)50, values["ACC"]);
            Assert.Equal((ushort)40, values["DEC"]);
            // One unknown code makes the whole read return null, not a partial dictionary.
            Assert.Null(tools.ReadFunctions(new List<string> { "ACC", "NOPE" }, Ram));

            // A write that names an unknown code fails, and register 9001, which holds ACC, keeps
            // 50, so nothing is written.
            Assert.False(tools.WriteFunctions(new List<string> { "ACC", "NOPE" }, new List<ushort> { 1, 2 }, Ram));
            Assert.Equal(50, host.Drive.GetRegister(9001));
            Assert.True(tools.WriteFunctions(new List<string> { "ACC", "DEC" }, new List<ushort> { 11, 12 }, Ram));
            Assert.Equal(11, host.Drive.GetRegister(9001));
            Assert.Equal(12, host.Drive.GetRegister(9002));

            // Upload copies the drive value into the local Value with the parameter's own type: a
            // signed 16-bit -25 for SPD and a 32-bit -70000 for OPR.
            Assert.True(tools.UploadParameter(Parameter("SPD")));
            Assert.Equal((short)-25, Parameter("SPD").GetAttribute("Value").AsObject());
            Assert.True(tools.UploadParameter(Parameter("OPR")));
            Assert.Equal(-70000, Parameter("OPR").GetAttribute("Value").AsObject());

            // 70000 = 1 × 65536 + 4464, so the download puts the high word 1 in register 3213 and
            // the low word 4464 in 3214.
            Parameter("NSP").GetAttribute("Value").ChangeFrom(null, 70000u);
            Assert.True(tools.DownloadParameter(Parameter("NSP")));
            Assert.Equal(1, host.Drive.GetRegister(3213));
            Assert.Equal(4464, host.Drive.GetRegister(3214));

            // Writes the current local HSP value, expected 500, to register 3104.
            Assert.True(tools.WriteFunction(Parameter("HSP")));
            Assert.Equal(500, host.Drive.GetRegister(3104));
            Assert.True(session.Disconnect());
            Assert.False(tools.IsConnected);
            // Once disconnected, reading returns a dictionary with a null value instead of a null
            // result.
            Assert.Null(tools.ReadFunctions(new List<string> { "ACC" }, Ram)["ACC"]);
        }

        [Fact]
        public void ConnectionSessionsRestoreTheEarlierLock()
        {
            ServiceTools tools = host.ServiceTools;
            // A session created without a configuration locks Conf0.
            ServiceTools.ConnectionManagerTool own = new ServiceTools.ConnectionManagerTool(tools, LockStates.Read);
            Assert.True(own.Connect());
            Assert.True(tools.IsConnected && tools.DeviceIsLocked);
            Assert.Equal(ConfigurationId.Conf0, own.LockedConfigurationId);
            // The session opened the connection itself, so disconnecting releases the lock and
            // closes the connection.
            Assert.True(own.Disconnect());
            Assert.Null(host.Drive.LockId);
            Assert.False(tools.IsConnected);

            // Here the connection and a Read lock on Conf1 exist before the session starts.
            Assert.True(tools.Connect());
            Assert.True(tools.LockDevice(LockStates.Read, ConfigurationId.Conf1));
            object earlierLock = tools.UntypedLockId;
            // This nested session re-locks as WriteParameters on Conf2. On Disconnect it must put
            // back the earlier lock id, state and configuration and keep the connection open.
            ServiceTools.ConnectionManagerTool nested = new ServiceTools.ConnectionManagerTool(tools, LockStates.WriteParameters, ConfigurationId.Conf2);
            Assert.True(nested.Connect());
            Assert.Equal(LockStates.WriteParameters, host.Drive.LockStates);
            Assert.Equal(ConfigurationId.Conf2, host.Drive.LockedConfiguration);
            Assert.True(nested.Disconnect());
            Assert.Equal(earlierLock, host.Drive.LockId);
            Assert.Equal(LockStates.Read, host.Drive.LockStates);
            Assert.Equal(ConfigurationId.Conf1, host.Drive.LockedConfiguration);
            Assert.True(tools.IsConnected);
        }

        [Fact]
        public void CommunicationLossIsSharedAndDisconnects()
        {
            // A second ServiceTools on the same kernel, used to show that the loss flag is shared.
            DriveServiceTools other = host.CreateServiceTools(null);
            int lossesSeen = 0;
            // Counts how many times the kernel announces a loss.
            ServiceTools._SubscribeToGlobalCommunicationLoss(host.Kernel, () => lossesSeen++);
            // Set so that a loss also disconnects and unlocks this instance.
            other.GlobalCommunicationLossAutoDisconnect = true;
            Assert.True(other.Connect() && other.LockDevice(LockStates.Read));
            Assert.NotNull(host.ConnectionTools.Connect("owner"));

            host.Drive.IsReachable = false;
            // A failed connect on one instance raises the loss for the whole kernel, exactly once.
            Assert.False(host.ServiceTools.Connect());

            Assert.Equal(1, lossesSeen);
            Assert.True(ServiceTools._GetGlobalCommunicationLoss(host.Kernel));
            Assert.True(other.HasGlobalCommunicationLoss);
            Assert.False(other.IsConnected);
            Assert.False(other.DeviceIsLocked);
            // While the loss is flagged, ConnectionTools refuses new owners.
            Assert.Null(host.ConnectionTools.Connect("another owner"));

            host.Drive.IsReachable = true;
            // Resetting through one instance clears the flag for every instance on the kernel.
            other.ResetGlobalCommunicationLoss();
            Assert.False(host.ServiceTools.HasGlobalCommunicationLoss);
            Assert.NotNull(host.ConnectionTools.Connect("another owner"));
            host.Drive.IsReachable = false;
            // A closed-connection check against an unreachable drive raises the loss again.
            Assert.False(host.ConnectionTools.CheckConnectionClosed());
            Assert.True(ServiceTools._GetGlobalCommunicationLoss(host.Kernel));
        }

        [Fact]
        public void ReadsLocalAndDriveConfigurations()
        {
            // The port overload returns a ConfigurationId, and the manager overload returns the
            // manager's eConfId.
            Assert.Equal(ConfigurationId.Conf0, ConfigurationTools._GetLocalActiveConfiguration(host.DriveParametersManager.parameterManagerPort));
            Assert.Equal(Ps2ParametersManagerBrick.eConfId.Conf0, ConfigurationTools._GetLocalActiveConfiguration(host.DriveParametersManager));
            host.Drive.SwitchConfiguration(ConfigurationId.Conf2);
            // Reading the active configuration from the drive must not leave a lock behind.
            Assert.Equal(ConfigurationId.Conf2, ConfigurationTools._GetDriveActiveConfiguration(host.ServiceTools, host.DriveDevice.ParametersManager));
            Assert.Null(host.Drive.LockId);

            Assert.Equal(ConfigurationMode.MonoConf, ConfigurationTools._GetLocalConfigurationMode(host.DriveDevice.ParametersManager));
            Assert.Equal(ConfigurationMode.MonoConf, ConfigurationTools._GetDriveConfigurationMode(host.ServiceTools, host.DriveDevice.ParametersManager));
            // With register 8406 at 2 the mode reads MultiConf. With register 8407 also at 1 it
            // reads MultiMotor.
            host.Drive.SetRegister(8406, 2);
            Assert.Equal(ConfigurationMode.MultiConf, ConfigurationTools._GetDriveConfigurationMode(host.ServiceTools, host.DriveDevice.ParametersManager));
            host.Drive.SetRegister(8407, 1);
            Assert.Equal(ConfigurationMode.MultiMotor, ConfigurationTools._GetDriveConfigurationMode(host.ServiceTools, host.DriveDevice.ParametersManager));
            // Number of configurations per mode: MultiMotor 3, MonoConf 1, Unknown 0.
            Assert.Equal(3u, ConfigurationTools._GetNbConf(ConfigurationMode.MultiMotor));
            Assert.Equal(1u, ConfigurationTools._GetNbConf(ConfigurationMode.MonoConf));
            Assert.Equal(0u, ConfigurationTools._GetNbConf(ConfigurationMode.Unknown));

            Assert.Equal(ConfigurationId.Conf0, ConfigurationTools._GetActiveConfiguration((ushort)9));
            Assert.Equal(ConfigurationId.Conf0, ConfigurationTools._ConvertNumberToDriveConfiguration(0));
            // 4 maps to No.
            Assert.Equal(ConfigurationId.No, ConfigurationTools._ConvertNumberToDriveConfiguration(4));
            Assert.Equal(0u, ConfigurationTools._ConvertDriveToNumberConfiguration(ConfigurationId.Option0));
            Assert.Equal(1u, ConfigurationTools._ConvertDriveToNumberConfiguration(ConfigurationId.RAM));
            Assert.Equal(3u, ConfigurationTools._ConvertPmToNumberConfiguration(Ps2ParametersManagerBrick.eConfId.Conf2));
            Assert.Equal(Ps2ParametersManagerBrick.eConfId.Conf1, ConfigurationTools._ConvertDriveToPmConfiguration(ConfigurationId.Conf1));
            Assert.Equal(ConfigurationId.RAM, ConfigurationTools._ConvertPmToDriveConfiguration(Ps2ParametersManagerBrick.eConfId.RAM));

            // When the drive is unreachable, the drive queries fall back to No and Unknown instead
            // of failing.
            host.Drive.IsReachable = false;
            Assert.Equal(ConfigurationId.No, ConfigurationTools._GetDriveActiveConfiguration(host.ServiceTools, host.DriveDevice.ParametersManager));
            Assert.Equal(ConfigurationMode.Unknown, ConfigurationTools._GetDriveConfigurationMode(host.ServiceTools, host.DriveDevice.ParametersManager));
        }

        [Fact]
        public void EepromAccessIsExclusivePerKernel()
        {
            // The test thread takes the kernel's EEPROM access and keeps it until the release
            // below.
            Assert.True(DriveStatesTools._GetEepromAccess(host.Kernel));
            // otherThreadGotIt starts true so that a false afterwards proves the attempt really
            // failed.
            bool otherThreadGotIt = true, otherKernelGotIt = false;
            Thread other = new Thread(() =>
            {
                // Another thread on the same kernel gives up after the given timeout of 10, while
                // a different kernel's access is independent.
                otherThreadGotIt = new DriveStatesTools(host.Kernel).GetEepromAccess(10);
                otherKernelGotIt = DriveStatesTools._GetEepromAccess(new DriveHost().Kernel);
            });
            other.Start();
            other.Join();
            Assert.False(otherThreadGotIt);
            Assert.True(otherKernelGotIt);
            DriveStatesTools._ReleaseEepromAccess(host.Kernel);

            // After the release, another thread obtains the access and gives it back.
            other = new Thread(() => { otherThreadGotIt = DriveStatesTools._GetEepromAccess(host.Kernel, 10); DriveStatesTools._ReleaseEepromAccess(host.Kernel); });
            other.Start();
            other.Join();
            Assert.True(otherThreadGotIt);
        }

        [Fact]
        public void SavesTheConfigurationInEeprom()
        {
            Assert.False(DriveStatesTools._HasEepromAccessRunning(host.ServiceTools, host.DriveDevice.ParametersManager));
            // A save finishes with register 8504 back at 0 and no lock left on the drive.
            Assert.True(ConfigurationTools._SaveCurrentConfigurationInEeprom(host.ServiceTools, host.DriveDevice.ParametersManager));
            Assert.Equal(0, host.Drive.GetRegister(8504));
            Assert.Null(host.Drive.LockId);

            // When the drive's EEPROM access takes 10 seconds, the save returns false and the
            // access is reported as still running.
            host.Drive.EepromAccessDuration = TimeSpan.FromSeconds(10);
            Assert.False(ConfigurationTools._SaveCurrentConfigurationInEeprom(host.ServiceTools, host.DriveDevice.ParametersManager));
            Assert.True(DriveStatesTools._HasEepromAccessRunning(host.ServiceTools, host.DriveDevice.ParametersManager));
            host.Drive.IsReachable = false;
            // An unreachable drive still reports the access as running.
            Assert.True(DriveStatesTools._HasEepromAccessRunning(host.ServiceTools, host.DriveDevice.ParametersManager));
        }

        [Fact]
        public void ReportsTransferProgress()
        {
            List<string> progress = new List<string>();
            host.Kernel.EventNotified += (name, payload) => { if (name == "OnProgress") progress.Add((string)payload); };

            // With a count of 1, constructing the indicator reports 0, and each of the two steps
            // adds 50, reaching 100.
            ServiceTools.ProgressIndicator indicator = new ServiceTools.ProgressIndicator(host.DriveDevice, "Transfer", 1, true, true, "Upload");
            indicator.MoveOneStep();
            indicator.MoveOneStep();

            Assert.Equal(new[] { "<OnProgress title=\"Upload\" percent=\"0\" />", "<OnProgress title=\"Upload\" percent=\"50\" />", "<OnProgress title=\"Upload\" percent=\"100\" />" }, progress);

            // With a count of 2 and the fifth argument false, progress is read from the status-bar
            // attribute: one step gives 25.
            ServiceTools.ProgressIndicator statusBar = new ServiceTools.ProgressIndicator(host.DriveDevice, "Transfer", 2, true, false, "Download");
            statusBar.MoveOneStep();
            Assert.Equal((ushort)25, host.EnvironmentParametersManager.GetAttribute("MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value").AsObject());
            // Hiding the bar resets its value to 0.
            ServiceTools.ProgressIndicator._HideStatusProgressBar(host.Kernel);
            Assert.Equal((ushort)0, host.EnvironmentParametersManager.GetAttribute("MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value").AsObject());
        }
    }
}
