// Stand-in for the host's setup of a drive device type manager: it builds the kernel of domain
// "ATV71", registers the DtmStorage service and loads the parameter models from Data/.
using System.IO;

using ArchitectureLayer.Architecture;
using ParametersManager.Architecture;

using ATV71Dtm.Services.Common.Common.DtmStorage;

namespace DriveStandIn
{
    public class DriveHost
    {
        public const string DomainId = "ATV71";
        public const string DriveParametersManagerId = DomainId + "#DEV#Drive#DeviceModule.CD.ParameterModel";
        public const string EnvironmentParametersManagerId = DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";

        public readonly Kernel Kernel = new Kernel(DomainId);
        public readonly ParametersManagerBrick DriveParametersManager;
        public readonly ParametersManagerBrick EnvironmentParametersManager;

        public DriveHost()
        {
            Kernel.RegisterSynchronousService(DtmStorage._ServiceId, new DtmStorage());
            DriveParametersManager = LoadParametersManager(new ParametersManagerBrick(DriveParametersManagerId), "DriveParameters.txt");
            EnvironmentParametersManager = LoadParametersManager(new ParametersManagerBrick(EnvironmentParametersManagerId), "Environment.txt");
        }

        private T LoadParametersManager<T>(T parametersManager, string dataFileName) where T : ParametersManagerBrick
        {
            string dataPath = Path.Combine(Path.GetDirectoryName(typeof(DriveHost).Assembly.Location), "Data", dataFileName);
            using (StreamReader reader = new StreamReader(dataPath))
            {
                parametersManager.Load(reader);
            }
            Kernel.RegisterElement(parametersManager.Id, parametersManager);
            return parametersManager;
        }
    }
}
