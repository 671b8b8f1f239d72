using System;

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
        public static int Main(string[] args)
        {
            DriveHost host = new DriveHost();
            ShowParameterModel(host);
            return 0;
        }

        private static void ShowParameterModel(DriveHost host)
        {
            Console.WriteLine("== Parameter model tools");
            ParametersManagerTools tools = new ParametersManagerTools(host.Kernel);
            foreach (string parameterId in new[] { "ACC", "SPD", "NSP", "CHCF" })
            {
                string fullPath = ConstantValues._DriveParametersRamFullPath + "|PRM#" + parameterId;
                IAttribute value = ParametersManagerTools._GetParameterDefaultValueAttribute(tools.GetParameter(fullPath));
                Console.WriteLine("{0}: value {1}, {2} bytes, {3}", fullPath, value.AsString(),
                    ParametersManagerTools._GetDataByteSize(value.DataType),
                    ParametersManagerTools._IsSignedData(value.DataType) ? "signed" : "unsigned");
            }
        }
    }
}
