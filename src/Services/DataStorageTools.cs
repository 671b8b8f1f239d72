using System;

using ArchitectureLayer.Architecture;

using ATV71Dtm.Services.Common.Common.DtmStorage;

namespace ATV71Dtm.Services.Common.Common.DataStorageTools
{
    /// <summary>Reads the DTM data of a kernel through its DtmStorage service.</summary>
    public static class DataStorageTools
    {
        private const int _ResultIndex = 0;

        /// <summary>The data stored under dataId, or null when there is none or no kernel.</summary>
        public static object _GetDtmData(IKernel kernel, string dataId)
        {
            return _Execute(kernel, TransferType.Get, dataId);
        }

        /// <summary>The data stored under dataId, created and stored through dataCreator when absent.</summary>
        public static object _GetDtmDataWithCreate(IKernel kernel, string dataId, IDataParameterLessCreator dataCreator)
        {
            return _Execute(kernel, TransferType.GetWithCreate, dataId, dataCreator);
        }

        private static object _Execute(IKernel kernel, TransferType transferType, string dataId, params object[] arguments)
        {
            object data = null;
            if (kernel != null)
            {
                object[] serviceArguments = new object[arguments.Length + 2];
                serviceArguments[0] = transferType;
                serviceArguments[1] = dataId;
                arguments.CopyTo(serviceArguments, 2);
                object[] results = kernel.ServicesManager.ExecuteInternalService(DtmStorage.DtmStorage._ServiceId, serviceArguments);
                if ((results != null) && (results.Length > _ResultIndex))
                {
                    data = results[_ResultIndex];
                }
            }
            return data;
        }
    }

    /// <summary>A creator that calls the delegate it is given.</summary>
    public class DataParameterLessCreatorDefault : IDataParameterLessCreator
    {
        public delegate object CreateDataDelegate();

        private readonly CreateDataDelegate createData;

        public DataParameterLessCreatorDefault(CreateDataDelegate createData)
        {
            this.createData = createData;
        }

        public object CreateData()
        {
            return createData();
        }
    }
}
