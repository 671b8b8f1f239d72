/*
 * Holds shared constants: the global communication data id, a list's first index and empty count,
 * and two attribute names.
 */
using System;

namespace ATV71Dtm.Drive.DeviceServices.Common.Communication
{
    public class ConstantValues
    {
        public const string _GlobalCommunicationDataId = "GlobalCommunicationData";
        public const Int32 _ListFirstIndex = 0, _ListEmptyCount = 0;

        public const string _ValueAttributeName = "Value";
        public const string _IsEditingAttributeName = "editing";
    }
}
