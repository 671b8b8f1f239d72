/*
 * Runs six demonstrations in a fixed order and prints what each library call returns. Each
 * demonstration uses a DriveHost, which holds a kernel, three parameter models loaded from Data/,
 * and a simulated drive. The first three demonstrations share one host, so a register written or a
 * synchronized mode manager stored by one is still there for the next. The last three each get a
 * new host, with its own kernel and drive, so they start from the loaded data. Inside a
 * demonstration, the order of the steps is part of what it shows: connect before reading, start
 * the synchronized mode before polling, change the model before downloading.
 */
using System;
using System.Collections.Generic;

using ATV71Dtm.Drive.DeviceServices.Common.Connect;
using ATV71Dtm.Drive.DeviceServices.Common.src.CompatibilityDialogBoxes;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using DriveStandIn;
using ParametersManager.Valorizations.Attributes;

namespace DriveExample
{
    /// <summary>
    /// The start: does the host's part (the stand-in host with a simulated drive) and runs each
    /// job of the library, printing what it returned.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Always returns 0, whatever the printed results are, because no call's result is checked.
        /// </summary>
        public static int Main(string[] args)
        {
            DriveHost host = new DriveHost();
            ShowParameterModel(host);
            UseTheDriveLink(host);
            RunTheSynchronizedMode(host);
            // A new DriveHost builds a new Kernel and SimulatedDrive, so this section does not see
            // the ACC write or the ended synchronized mode of the sections before it.
            SynchronizeTheDriveStates(new DriveHost());
            TransferTheConfiguration(new DriveHost());
            ApplyAndReadControlParameters(new DriveHost());
            return 0;
        }

        private static void ShowParameterModel(DriveHost host)
        {
            Console.WriteLine("== Parameter model tools");
            ParametersManagerTools tools = new ParametersManagerTools(host.Kernel);
            foreach (string parameterId in new[] { "ACC", "SPD", "NSP", "CHCF" })
            {
                // Builds the path of a RAM parameter, for example the RAM full path followed by
                // "|PRM#ACC".
                string fullPath = ConstantValues._DriveParametersRamFullPath + "|PRM#" + parameterId;
                // The result is used without a null check, so every id in the list must be present
                // in the parameter model the host loaded.
                IAttribute value = ParametersManagerTools._GetParameterDefaultValueAttribute(tools.GetParameter(fullPath));
                // The byte size and the signedness come only from the attribute's data type, not
                // from its value.
                Console.WriteLine("{0}: value {1}, {2} bytes, {3}", fullPath, value.AsString(),
                    ParametersManagerTools._GetDataByteSize(value.DataType),
                    ParametersManagerTools._IsSignedData(value.DataType) ? "signed" : "unsigned");
            }
        }

        private static void UseTheDriveLink(DriveHost host)
        {
            Console.WriteLine("== Drive link");
            ServiceTools tools = host.ServiceTools;
            // Both of these lines are read before any connection is opened in this section.
            Console.WriteLine("drive active configuration: {0}", ConfigurationTools._GetDriveActiveConfiguration(tools, tools.ParametersManager));
            Console.WriteLine("drive configuration mode: {0}", ConfigurationTools._GetDriveConfigurationMode(tools, tools.ParametersManager));

            // The session is asked for the WriteParameters lock state; its Connect result shows
            // whether the connection and the lock were obtained.
            ServiceTools.ConnectionManagerTool session = new ServiceTools.ConnectionManagerTool(tools, LockStates.WriteParameters);
            Console.WriteLine("connect and lock: {0}", session.Connect());
            // A group path in the same MDL#…|CFG#… form as the other paths here; ReadFunctions and
            // WriteFunctions look the ids up inside it.
            string ram = "MDL#" + ConstantValues._DriveParametersModelId + "|CFG#" + ConstantValues._DriveParametersRamConfigurationId;
            Console.WriteLine("read ACC: {0}", tools.ReadFunctions(new List<string> { "ACC" }, ram)["ACC"]);
            // Ids and values are matched by position, so the list of ids and the list of ushort
            // values must be the same length.
            Console.WriteLine("write ACC 75: {0}", tools.WriteFunctions(new List<string> { "ACC" }, new List<ushort> { 75 }, ram));
            // Reading ACC again after the write shows whether the value 75 reached the drive.
            Console.WriteLine("read ACC back: {0}", tools.ReadFunctions(new List<string> { "ACC" }, ram)["ACC"]);
            Console.WriteLine("disconnect: {0}", session.Disconnect());
            // The save runs after the session has been disconnected.
            Console.WriteLine("save configuration in EEPROM: {0}", ConfigurationTools._SaveCurrentConfigurationInEeprom(tools, tools.ParametersManager));
        }

        private static void RunTheSynchronizedMode(DriveHost host)
        {
            Console.WriteLine("== Synchronized mode");
            // A second ServiceTools on the same device, with the default external context. It is
            // never connected: only its HasToStopDataTransfer flag is printed, before and after
            // the mode ends.
            ServiceTools transferTools = host.CreateServiceTools(new ServiceToolsExternalContextDefault(host.Kernel));
            // Arguments are evaluated left to right, so _IsSynchronized reads the state after
            // StartSynchronizedMode has run.
            Console.WriteLine("start synchronized mode: {0}, synchronized: {1}", host.StartSynchronizedMode(), SynchronizedModeTools._IsSynchronized(host.Kernel));
            // StartSynchronizedMode stores a new manager in the kernel's DtmStorage when it finds
            // none, so this lookup gets the manager that is running.
            SynchronizedModeManager manager = SynchronizedModeManager._GetSynchronizedModeManager(host.Kernel);
            // The handler is attached after the mode has started, so an end request raised before
            // this line prints nothing.
            manager.SynchronizedModeEndRequested += () => Console.WriteLine("event: end of the synchronized mode requested");
            DrivePollingService polling = new DrivePollingService(host.DriveDevice, host.ServiceTools);
            polling.Start();
            // Start returns at once; the 200 ms pause gives polling time to run before
            // LastStatusWord is read.
            System.Threading.Thread.Sleep(200);
            Console.WriteLine("polling the drive, last status word: {0}", polling.LastStatusWord);
            polling.Stop();
            // Waits at most 100 × 20 ms, about 2 s, and stops early as soon as the manager reports
            // an end request.
            for (int i = 0; i < 100 && !manager.IsStopSynchronizedModeRequested; i++)
            {
                System.Threading.Thread.Sleep(20);
            }
            Console.WriteLine("loop stopped; end requested: {0}; a data transfer would stop: {1}", manager.IsStopSynchronizedModeRequested, transferTools.HasToStopDataTransfer);
            // EndSynchronizedMode runs before the two values after it are read, so they show the
            // state once the mode has ended.
            Console.WriteLine("end synchronized mode: {0}, synchronized: {1}, a data transfer would stop: {2}", host.EndSynchronizedMode(), SynchronizedModeTools._IsSynchronized(host.Kernel), transferTools.HasToStopDataTransfer);
        }

        private static void SynchronizeTheDriveStates(DriveHost host)
        {
            Console.WriteLine("== Drive states synchronization");
            // This only registers a factory under the dialog's key; the dialog is built when the
            // library requests it.
            host.FunctionsManager.RegisterDialog("FirmwareIncompatibilityDialogBox", () =>
            {
                // Closes itself after a few seconds, so that the example runs unattended.
                FirmwareInCompatibilityModeDialog dialog = new FirmwareInCompatibilityModeDialog();
                // A Windows Forms timer raises Tick through the message loop of the showing
                // thread. The 3000 ms only start counting when Shown fires, not when the dialog is
                // created.
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 3000 };
                // The timer is stopped before Close, so Close is called only once.
                closer.Tick += (sender, e) => { closer.Stop(); dialog.Close(); };
                dialog.Shown += (sender, e) => { Console.WriteLine("dialog shown: {0}", dialog.UserData[0]); closer.Start(); };
                return dialog;
            });
            // Sets the environment's Synchronized state, IsInSynchroMode and State_IsConnected,
            // which the final checks expect to find changed.
            host.StartSynchronizedMode();
            DriveStatesSynchronizationService states = new DriveStatesSynchronizationService(host);
            Console.WriteLine("initialize: {0}", states.InitializeSynchronization());
            // Starts the drive's motor at 250 and sets State_Running to true.
            host.RunMotor(250);
            for (int pass = 1; pass <= 3; pass++)
            {
                // Before the third pass only, Command_Stop is set to true. The host's handler for
                // it stops the motor, clears State_Running and resets the command to false, so
                // this pass sees a stopped motor.
                if (pass == 3)
                {
                    host.CommandPanel("Command_Stop").ChangeFrom(null, true);
                }
                // Only the first pass passes true; only the first item of each result is printed.
                object[] result = pass == 1 ? states.Execute(true) : states.Execute();
                // Device states come from the Environment model, while faults and the last past
                // fault come from the drive's parameter model.
                Console.WriteLine("pass {0}: {1}; MotorRunning {2}, Velocity {3}, RunningForward {4}; faults OHF {5}, OLF {6}, OSF {7}; last fault {8}",
                    pass, result[0], State(host, "MotorRunning"), State(host, "Velocity"), State(host, "RunningForward"),
                    Fault(host, "OHF"), Fault(host, "OLF"), Fault(host, "OSF"),
                    host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#HistoryFaults-1|PRM#PastFault1|ATB#Value").AsString());
            }

            Console.WriteLine("the drive gets a newer firmware (VGP and VFD 262), the motor runs");
            // Registers 3050 and 3051 both get 262; the message above names them as the VGP and
            // VFD firmware versions.
            host.Drive.SetRegister(3050, 262);
            host.Drive.SetRegister(3051, 262);
            host.RunMotor(250);
            object[] last = states.Execute();
            // Waits 500 ms before checking dialog requests, motor state and connection.
            System.Threading.Thread.Sleep(500);
            // Prints the key of the first dialog request, or "none" when the list is empty.
            Console.WriteLine("pass: {0}; dialog requested: {1}; motor runs: {2}; connected: {3}; synchronized: {4}",
                last[0], host.FunctionsManager.DialogRequests.Count > 0 ? host.FunctionsManager.DialogRequests[0].Key : "none",
                host.Drive.MotorRuns, host.CommandPanel("State_IsConnected").AsBoolean(), host.SystemDevice.IsInSynchroMode);
            // True only when State_IsConnected is cleared and ServiceTools is disconnected. The
            // host's Disconnect does both; it runs from the Command_Disconnect handler or from the
            // system device's "Disconnect" service.
            Console.WriteLine("the drive was disconnected: {0}", !host.CommandPanel("State_IsConnected").AsBoolean() && !host.ServiceTools.IsConnected);
            // Ends the service after the last pass.
            states.EndExecute();
        }

        /// <summary>
        /// A state is read from its lower-case "value" attribute in the Environment model.
        /// </summary>
        private static string State(DriveHost host, string id)
        {
            return host.EnvironmentParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#DeviceStates|PRM#" + id + "|ATB#value").AsString();
        }

        /// <summary>
        /// A fault is read from its "Status" attribute, not from its value.
        /// </summary>
        private static string Fault(DriveHost host, string id)
        {
            return host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#Faults|PRM#" + id + "|ATB#Status").AsString();
        }

        private static void TransferTheConfiguration(DriveHost host)
        {
            Console.WriteLine("== Configuration upload and download");
            // Only "OnProgress" notifications are printed, with their payload as given; other
            // event names are ignored.
            host.Kernel.EventNotified += (name, payload) => { if (name == "OnProgress") Console.WriteLine("progress: {0}", payload); };
            // Runs the upload service registered on the drive device; only the first result item
            // is printed.
            Console.WriteLine("upload: {0}", host.DriveDevice.ExecuteSynchronousDeviceService("Upload")[0]);
            foreach (string parameterId in new[] { "ACC", "DEC", "HSP", "CHCF", "OB1P1" })
            {
                Console.WriteLine("model {0}: {1}", parameterId, DriveValue(host, parameterId).AsString());
            }
            // DEC is changed in the local model, as a ushort. Register 9002, which the message
            // labels as DEC, is read only after the Download.
            DriveValue(host, "DEC").ChangeFrom(null, (ushort)90);
            Console.WriteLine("model DEC changed to 90; download: {0}", host.DriveDevice.ExecuteSynchronousDeviceService("Download")[0]);
            Console.WriteLine("drive register of DEC (9002): {0}", host.Drive.GetRegister(9002));

            // The register is written after the switch; the message labels 9001 as ACC in Conf1,
            // with the value 120.
            host.Drive.SwitchConfiguration(ConfigurationTools.ConfigurationId.Conf1);
            host.Drive.SetRegister(9001, 120);
            Console.WriteLine("the drive switches to Conf1 (ACC 120 there); upload in basic mode: {0}", host.DriveDevice.ExecuteSynchronousDeviceService("UploadInBasicMode")[0]);
            // Shows the local active configuration and the ACC the model holds after the
            // basic-mode upload.
            Console.WriteLine("local active configuration: {0}, model ACC: {1}", host.DriveParametersManager.ActiveGPId, DriveValue(host, "ACC").AsString());
        }

        private static ParametersManager.Valorizations.Attributes.IAttribute DriveValue(DriveHost host, string parameterId)
        {
            // The path of a parameter's Value attribute in the RAM configuration of the drive's
            // model.
            return host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#" + parameterId + "|ATB#Value");
        }

        private static void ApplyAndReadControlParameters(DriveHost host)
        {
            Console.WriteLine("== Control parameters");
            // Each group and each parameter carries its own lockedForChanges flag. The attributes
            // use single quotes, which XML allows.
            string controlParameters =
                "<CetControlParameters>" +
                "<ParameterGroup id='EthernetParameters' lockedForChanges='false'>" +
                "<Parameter id='IPAddress' value='127.0.0.2' lockedForChanges='true'/>" +
                "<Parameter id='GatewayAddress' value='127.0.0.1' lockedForChanges='false'/>" +
                "<Parameter id='Subnet' value='255.0.0.0' lockedForChanges='false'/>" +
                "<Parameter id='DHCPEnabled' value='false' lockedForChanges='false'/>" +
                "<Parameter id='DeviceName' value='Axis-1' lockedForChanges='false'/>" +
                "</ParameterGroup>" +
                "<ParameterGroup id='ParameterList' lockedForChanges='false'>" +
                "<Parameter id='ACC' value='45' lockedForChanges='true'/>" +
                "<Parameter id='XYZ' value='1' lockedForChanges='false'/>" +
                "</ParameterGroup>" +
                "</CetControlParameters>";
            // The control parameters are passed as a single string argument to the device service;
            // only its first result item is printed.
            Console.WriteLine("apply: {0}", host.DriveDevice.ExecuteSynchronousDeviceService("SetCurrentControlParameters", controlParameters)[0]);
            foreach (string parameterId in new[] { "IPC1", "IPC2", "IPC3", "IPC4", "IPG4", "IPM1", "IPM", "PAN0", "PAN1", "PAN2", "ACC" })
            {
                // A parameter may have no "readonly" attribute; that gives null here, which the
                // print step checks before calling AsBoolean.
                ParametersManager.Valorizations.Attributes.IAttribute locked = host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#" + parameterId + "|ATB#readonly");
                Console.WriteLine("{0}: {1}{2}", parameterId, DriveValue(host, parameterId).AsString(), locked != null && locked.AsBoolean() ? " (locked)" : "");
            }
            // Reads the control parameters back after applying them, to compare with what was
            // sent.
            Console.WriteLine("read back: {0}", host.DriveDevice.ExecuteSynchronousDeviceService("GetCurrentControlParameters")[0]);
        }
    }
}
