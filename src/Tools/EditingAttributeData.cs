/*
 * Holds one shared editing-attribute notifier per kernel, kept in DTM data storage under a fixed
 * id. A creator that builds a new empty instance is passed along when the notifier is requested.
 * Code that starts or ends editing an attribute calls the Notify methods, which invoke the
 * subscribed handlers synchronously on the calling thread. Subscribing and unsubscribing lock on
 * the instance.
 */
using System;
using System.Globalization;

using ParametersManager.Valorizations.Attributes;

using log4net;

using ArchitectureLayer.Architecture;

using ATV71Dtm.Services.Common.Common.DtmStorage;
using ATV71Dtm.Services.Common.Common.DataStorageTools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    public class EditingAttributeData
    {
        // ==============================================================
        // Constantes
        private const String _FunctionNameGetEditingAttributeData = "_GetEditingAttributeData";

        private const String _ErrorMsgCanNotGetEditingAttributeData = "{0}-{1} : can not get EditingAttributeData instance.";

        // debug logger Id
        public const String _DtmDriveCommonToolsDebugLoggerId = "Dtm.Drive.Common.Tools";

        readonly ILog CommonToolsDebugLogger = LogManager.GetLogger(_DtmDriveCommonToolsDebugLoggerId);
        private const String _StorageId = "EditingAttributeData";
        // ==============================================================
        // Delegates
        public delegate void AttributeEditingStartDelegate(IAttribute editingAttribute);

        public delegate void AttributeEditingEndDelegate(IAttribute editingAttribute);

        // ==============================================================
        // Events
        private AttributeEditingStartDelegate attributeEditingStartHandler;
        public event AttributeEditingStartDelegate attributeEditingStart
        {
            // Adding and removing lock on the instance, so concurrent subscribers do not lose each
            // other's delegates.
            add { lock (this) { attributeEditingStartHandler += value; } }
            remove { lock (this) { attributeEditingStartHandler -= value; } }
        }
        private AttributeEditingEndDelegate attributeEditingEndHandler;
        public event AttributeEditingEndDelegate attributeEditingEnd
        {
            add { lock (this) { attributeEditingEndHandler += value; } }
            remove { lock (this) { attributeEditingEndHandler -= value; } }
        }
        // ==============================================================
        public void NotifyAttributeEditingStart(IAttribute editedAttribute)
        {
            // The field is read once, so another thread removing the last handler meanwhile
            // cannot leave a null delegate to call.
            AttributeEditingStartDelegate handler = attributeEditingStartHandler;
            if (handler != null)
            {
                handler(editedAttribute);
            }
        }
        public void NotifyAttributeEditingEnd(IAttribute editedAttribute)
        {
            // Handlers run in subscription order on the caller's thread. If one throws, the
            // remaining handlers are not called and the exception reaches the caller.
            AttributeEditingEndDelegate handler = attributeEditingEndHandler;
            if (handler != null)
            {
                handler(editedAttribute);
            }
        }

        public static EditingAttributeData _GetEditingAttributeData(IKernel kernel)
        {
            // Storage gets the id and a creator that returns a new instance. The as cast yields
            // null when the result is null or of another type.
            EditingAttributeData editingAttributeData = DataStorageTools._GetDtmDataWithCreate(kernel, _StorageId, _EditingAttributeDataCreator) as EditingAttributeData;

            // A null result is only logged at error level and is then returned, so callers must
            // check for it.
            if (editingAttributeData == null)
            {
                ILog debugLogger = LogManager.GetLogger(_DtmDriveCommonToolsDebugLoggerId);
                if ((debugLogger != null) &&
                    (debugLogger.IsErrorEnabled))
                {
                    String strMessage = String.Format(CultureInfo.InvariantCulture,
                        _ErrorMsgCanNotGetEditingAttributeData,
                        typeof(EditingAttributeData).FullName, _FunctionNameGetEditingAttributeData);
                    debugLogger.Error(strMessage);
                }
            }

            return editingAttributeData;
        }

        /// <summary>
        /// Static and shared, so every request passes the same creator object.
        /// </summary>
        private static IDataParameterLessCreator _EditingAttributeDataCreator = new DataParameterLessCreatorDefault(new DataParameterLessCreatorDefault.CreateDataDelegate(_CreateEditingAttributeData));

        private static Object _CreateEditingAttributeData()
        {
            return new EditingAttributeData();
        }
    }
}
