using System;
using System.Collections.Generic;

using ArchitectureLayer.Architecture;

namespace ATV71Dtm.Services.Common.Common.DtmStorage
{
    /// <summary>
    /// Operations of the DtmStorage service. Each is run as
    /// ExecuteInternalService("DtmStorage", operation, dataId, ...) and answers object[] { data }.
    /// </summary>
    public enum TransferType
    {
        /// <summary>Arguments: dataId, data, isReadOnly. Answers the data now stored.</summary>
        Store,
        /// <summary>Arguments: dataId. Answers the stored data, or null.</summary>
        Get,
        /// <summary>Arguments: dataId, data. Stores data only when dataId is absent; answers the stored data.</summary>
        GetWithStore,
        /// <summary>Arguments: dataId, creator. Creates the data only when dataId is absent; answers the stored data.</summary>
        GetWithCreate,
    }

    /// <summary>Creates the data to store when a "get with create" finds none.</summary>
    public interface IDataParameterLessCreator
    {
        object CreateData();
    }

    /// <summary>
    /// The DTM data storage: one store for the kernel it is registered in, shared by every
    /// caller of that kernel. A read-only entry is never replaced.
    /// </summary>
    public class DtmStorage : ISynchronousInternalService
    {
        public const string _ServiceId = "DtmStorage";

        private readonly Dictionary<string, object> datas = new Dictionary<string, object>();
        private readonly HashSet<string> readOnlyDataIds = new HashSet<string>();

        public object[] Execute(params object[] args)
        {
            TransferType transferType = (TransferType)args[0];
            string dataId = (string)args[1];
            object data;
            lock (datas)
            {
                bool found = datas.TryGetValue(dataId, out data);
                switch (transferType)
                {
                    case TransferType.Store:
                        if (!readOnlyDataIds.Contains(dataId))
                        {
                            data = args[2];
                            datas[dataId] = data;
                            if ((args.Length > 3) && (bool)args[3])
                            {
                                readOnlyDataIds.Add(dataId);
                            }
                        }
                        break;
                    case TransferType.GetWithStore:
                        if (!found)
                        {
                            data = args[2];
                            datas[dataId] = data;
                        }
                        break;
                    case TransferType.GetWithCreate:
                        if (!found)
                        {
                            data = ((IDataParameterLessCreator)args[2]).CreateData();
                            datas[dataId] = data;
                        }
                        break;
                }
            }
            return new object[] { data };
        }
    }
}
