using System;

using ArchitectureLayer.Architecture;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Services.Common.Common
{
    /// <summary>The ServiceTools that the drive DTM keeps in the DTM storage of its kernel for every tool of it.</summary>
    public static class GlobalServiceToolsAccessor
    {
        /// <summary>Storage id under which the drive DTM stores its global ServiceTools.</summary>
        public const string _GlobalServiceToolsDataId = "GlobalServiceTools";

        public static ServiceTools _GetGlobalServiceTools(IKernel kernel)
        {
            return DataStorageTools.DataStorageTools._GetDtmData(kernel, _GlobalServiceToolsDataId) as ServiceTools;
        }
    }
}
