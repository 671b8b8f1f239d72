/*
 * Helpers for reading and writing elements held by parameters managers that are registered in a
 * kernel. They cover data-type size and signedness, typed reads and writes of attribute values,
 * lookup of elements, attributes and parameters by full path, building full paths from relative
 * ones, and access to a parameter's Value, Function, FunctionIndex, readonly and Mnemo attributes.
 * Lookups come in pairs: an instance method using the constructor's kernel and a static one taking
 * the kernel as an argument; both let the first path node pick the parameters manager and pass the
 * rest to it. Typed readers return 0 or null on missing input or failed conversion and log through
 * the named log4net logger instead of throwing.
 */
using System;
using System.Globalization;

using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Descriptors.DataTypes.Enums;
using ParametersManager.Architecture;

using ArchitectureLayer.Architecture;
using log4net;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager
{
    /// <summary>
    /// Holds one kernel for the instance lookups; every other helper is static and needs no
    /// instance.
    /// </summary>
    public class ParametersManagerTools
    {
        #region Constants

        // Byte count a data requires
        public const Int32 _DataByteSizeUnknown = -1;
        /// <summary>
        /// _GetDataByteSize only yields the long, short or unknown size; a one-byte size would
        /// still map to one word in _GetDataWordSize.
        /// </summary>
        public const Int32 _DataByteSizeLong = 4;
        public const Int32 _DataByteSizeShort = 2;
        public const Int32 _DataByteSizeByte = 1;

        // Shifts to convert from byte count to word count (number of UINT16 req)
        public const Int32 _ByteToWordShift = 1;

        // Function ids
        private const String _FunctionNameGetDataByteSize = "_GetDataByteSize";
        /// <summary>
        /// Each function id fills the {1} slot of the messages below, so a log line tells which
        /// helper produced it.
        /// </summary>
        private const String _FunctionNameIsSignedData = "_IsSignedData";
        private const String _FunctionNameGetExistingElement = "_GetExistingElement";
        private const String _FunctionNameGetElement = "_GetElement";
        private const String _FunctionNameGetAttributeUShortValue = "_GetAttributeUShortValue";
        private const String _FunctionNameSetAttributeUShortValue = "_SetAttributeUShortValue";
        private const String _FunctionNameGetAttributeShortValue = "_GetAttributeShortValue";
        private const String _FunctionNameGetAttributeUIntValue = "_GetAttributeUIntValue";
        private const String _FunctionNameGetAttributeIntValue = "_GetAttributeIntValue";
        private const String _FunctionNameGetParameterSafetyType = "GetParameterSafetyType";
        private const String _FunctionNameGetParameterFunction = "_GetParameterFunction";
        private const String _FunctionNameGetParameterFunctionIndex = "_GetParameterFunctionIndex";

        // Parameter ids        
        private const String _ParameterNameValueDataType = "valueDataType";
        private const String _ParameterNameKernel = "kernel";

        // Error Message
        private const String _ErrorMsgParameterCanNotBeNull = "{0}-{1} : error : parameter \"{2}\" can not be null.";
        /// <summary>
        /// Every message takes the full type name in {0} and the reporting function id in {1}; the
        /// later slots carry a path, type name or value and are filled by String.Format with the
        /// invariant culture.
        /// </summary>
        private const String _ErrorMsgCanNotRetrieveElementFromFullPath = "{0}-{1} : error : can not retrieve the element with full path \"{2}\".";
        private const String _ErrorMsgCanNotRetrieveElementRelativePathFromFullPath = "{0}-{1} : error : can not retrieve the attribute relative path from full path \"{2}\".";
        private const String _ErrorMsgCanNotRetrieveParametersManagerFromId = "{0}-{1} : error : can not retrieve the parameters manager with id \"{2}\".";
        private const String _ErrorMsgCanNotRetrieveParametersManagerFromPath = "{0}-{1} : error : can not retrieve the parameters manager from attribute path \"{2}\".";
        private const String _ErrorMsgCanNotRetrieveTypedValueFromAttribute = "{0}-{1} : error : can not retrieve a \"{2}\" type value from attribute \"{3}\".";
        private const String _ErrorMsgCanNotSetTypedValueToAttribute = "{0}-{1} : error : can not set a \"{2}\" type value to attribute \"{3}\".";
        private const String _ErrorMsgCanNotRetrieveDataSizeFromAttribute = "{0}-{1} : error : can not retrieve data size of the datat type \"{2}\".";
        private const String _ErrorMsgCanNotGetSafetyTypeFromParameter = "{0}-{1} : error : unknwon safety type \"{2}\" from attribute \"{3}\".";
        private const String _ErrorMsgCanNotConvertAttributeValueToType = "{0}-{1} : error : can not convert attribute \"{2}\" value \"{3}\" to type \"{4}\".";
        /// <summary>
        /// Used when a Function or FunctionIndex attribute is absent; {2} gets the attribute id and
        /// {3} the parameter path, which is null when the parameter itself is null.
        /// </summary>
        private const String _WarningMsgCanNotGetParameterAttribute = "{0}-{1} : error : can not get attribute \"{2}\" from parameter \"{3}\".";

        // Function attribute identifier
        private const String _FunctionAttributeId = "Function";
        
        // Null Function value
        private const UInt16 _NullFunctionValue = 0;

        // FunctionIndex attribute identifier
        private const String _FunctionIndexAttributeId = "FunctionIndex";

        // Null FunctionIndex value
        private const UInt16 _NullFunctionIndexValue = 0;

        // SafetyType attribute identifier
        private const String _SafetyTypeAttributeId = "SafetyType";

        // Readonly attribute identifier
        private const String _ReadOnlyAttributeId = "readonly";

        // Mnemo attribute id
        private const String _MnemoAttributeId = "Mnemo";

        // Default values
        private const UInt16 _UShortDefaultValue = 0;

        // Logger debug:
        public const String _DtmDriveParametersManagerDebugLoggerId = "Dtm.Drive.ParametersManager";

        #endregion
        #region Private members

        /// <summary>
        /// Kernel whose elements provider holds the parameters managers; set once by the
        /// constructor and read by every instance lookup.
        /// </summary>
        private readonly IKernel kernel = null;
        /// <summary>
        /// Obtained once per instance under the shared debug logger id; the static helpers fetch
        /// the same named logger through LogManager at each failure instead of using this field.
        /// </summary>
        private readonly ILog debugLogger = LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId);

        #endregion
        #region Public enumerators

        /// <summary>
        /// Tells _GetFullPath where to anchor a relative path: at the reference attribute's parent,
        /// at its grandparent, directly under its parameters manager, or nowhere when the path is
        /// already full.
        /// </summary>
        public enum PathType
        {
            ParameterRelative, 
            ConfigurationRelative, 
            ParametersManagerRelative,
            FullPath
        }

        #endregion
        #region Constructors

        /// <summary>
        /// The kernel is stored as given; GetElement and the instance lookups built on it need it
        /// to be non-null, while GetExistingElement returns null for a null kernel.
        /// </summary>
        public ParametersManagerTools(IKernel kernel)
        {
            this.kernel = kernel;
        }

        #endregion
        #region Accesseurs

        /// <summary>
        /// Exposes the per-instance logger to derived classes.
        /// </summary>
        protected ILog DebugLogger
        {
            get
            {
                return debugLogger;
            }
        }
        #endregion
        #region Tool functions

        /// <summary>
        /// Maps a data type to the bytes its value occupies. An enum type is first replaced by its
        /// internal type, so an enum over UInt16 sizes as 2. Plain, register-template and mixed
        /// forms of 32-bit integers give 4, those of 16-bit integers give 2, and a null argument or
        /// any other type keeps _DataByteSizeUnknown (-1).
        /// </summary>
        public static Int32 _GetDataByteSize(IDataType valueDataType)
        {
            Int32    dataByteSize = _DataByteSizeUnknown;
            if (valueDataType != null)
            {
                if (valueDataType is AbstractEnumType)
                {
                      valueDataType = (valueDataType as AbstractEnumType).GetInternalType();
                }

                // Signed and unsigned forms share a size; whether a value is signed is decided
                // separately by _IsSignedData.
                if ((valueDataType is UInt32Type) ||
                    (valueDataType is Int32Type) ||
                    (valueDataType is RegisterDataTypeTemplate<UInt32>) ||
                    (valueDataType is RegisterDataTypeTemplate<Int32>) ||
                    (valueDataType is Mixed.MixedType<UInt32>) ||
                    (valueDataType is Mixed.MixedType<Int32>))
                {
                    dataByteSize = _DataByteSizeLong;
                }
                else if ((valueDataType is UInt16Type) ||
                         (valueDataType is Int16Type) ||
                         (valueDataType is RegisterDataTypeTemplate<UInt16>) ||
                         (valueDataType is RegisterDataTypeTemplate<Int16>) ||
                         (valueDataType is Mixed.MixedType<UInt16>) ||
                         (valueDataType is Mixed.MixedType<Int16>))
                {
                    dataByteSize = _DataByteSizeShort;
                }
                else
                {
                    // An unrecognized type leaves the result at -1 and nothing is thrown.
                    String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveDataSizeFromAttribute,
                                                                typeof(ParametersManagerTools).FullName,
                                                                _FunctionNameGetDataByteSize,
                                                                valueDataType.GetType().FullName);
                }
            }
            return dataByteSize;
        }

        /// <summary>
        /// Converts the byte size into whole 16-bit words: 4 gives (4+1)&gt;&gt;1 = 2, 2 gives
        /// 3&gt;&gt;1 = 1, and the unknown size -1 gives 0&gt;&gt;1 = 0, so an unsupported type
        /// comes back as 0 words.
        /// </summary>
        public static Int32 _GetDataWordSize(IDataType valueDataType)
        {
            Int32 dataWordSize = _GetDataByteSize(valueDataType);
            // Adding one before the shift rounds an odd byte count up; one byte gives (1+1)>>1 = 1
            // word instead of 0.
            dataWordSize += _ByteToWordShift; // Plus one for truncated division
            dataWordSize >>= _ByteToWordShift;            
            return dataWordSize;
        }

        /// <summary>
        /// Reports whether a data type holds a signed integer. A null type, or an enum whose
        /// internal type is null, gives true; the Int32 and Int16 forms give true; every other
        /// non-null type, unsigned or not an integer, gives false.
        /// </summary>
        public static Boolean _IsSignedData(IDataType valueDataType)
        {
            // Starts as signed, so a missing type sends _GetAttributeUShortValue down its signed
            // path.
            Boolean signedData = true;
            if (valueDataType != null)
            {
                if (valueDataType is AbstractEnumType)
                {
                    valueDataType = (valueDataType as AbstractEnumType).GetInternalType();
                }
                // Checked again because the enum's internal type can be null, in which case the
                // default of true stays.
                if (valueDataType != null)
                {
                    // Only the signed forms of the same patterns used for sizing count; UInt32 and
                    // UInt16 forms give false.
                    signedData = ((valueDataType is Int32Type) ||
                                  (valueDataType is RegisterDataTypeTemplate<Int32>) ||
                                  (valueDataType is Mixed.MixedType<Int32>) ||
                                  (valueDataType is Int16Type) ||
                                  (valueDataType is RegisterDataTypeTemplate<Int16>) ||
                                  (valueDataType is Mixed.MixedType<Int16>));
                }
            }
            return signedData;
        }

        /// <summary>
        /// Reads an attribute value as a 16-bit word. For a signed type the value is read as Int32;
        /// inside Int16 range a cast keeps the low 16 bits (in the default unchecked context), so
        /// -1 becomes 65535. Outside that range Convert.ToUInt16 applies: 40000 stays 40000, while
        /// -40000 or 70000 throws and leaves 0. Unsigned types convert directly. A null attribute
        /// returns 0 without logging.
        /// </summary>
        public static UInt16 _GetAttributeUShortValue(IAttribute attribute)
        {           
            UInt16 result = _UShortDefaultValue;
            if (attribute != null)
            {
                // AsObject runs before the try, so an exception it raises is not caught by this
                // method.
                Object valueAsObject = attribute.AsObject();
                try
                {
                    if (_IsSignedData(attribute.DataType))
                    {
                        Int32 signedValue = Convert.ToInt32(valueAsObject, CultureInfo.InvariantCulture);
                        if ((signedValue < Int16.MinValue) ||
                            (signedValue > Int16.MaxValue))
                        {
                            // Reached only outside Int16 range; Convert.ToUInt16 accepts 32768 to
                            // 65535 and throws for any negative value or anything above 65535.
                            result = Convert.ToUInt16(signedValue, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // A negative Int16 value maps into 32768..65535 by two's complement,
                            // e.g. -32768 gives 32768.
                            result = (UInt16)signedValue;
                        }
                    }
                    else
                    {
                        result = Convert.ToUInt16(valueAsObject, CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception exception)
                {
                    // As in the other readers, the error is logged and the default of 0 is
                    // returned after a failure.
                    String error = String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveTypedValueFromAttribute,
                                                                typeof(ParametersManagerTools).FullName,
                                                                _FunctionNameGetAttributeUShortValue,
                                                                typeof(UInt16).FullName,
                                                                attribute.Path);
                    // The method is static and has no instance logger, so the named logger is
                    // fetched here.
                    LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId).Error(error);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes a UInt16 through the attribute's ChangeFrom with a null first argument and
        /// returns its success flag. A null attribute returns false, and an exception from
        /// ChangeFrom is swallowed and also yields false.
        /// </summary>
        public static Boolean _SetAttributeUShortValue(IAttribute attribute, UInt16 value)
        {           
            Boolean result = false;
            if (attribute != null)
            {
                try
                {
                    result = attribute.ChangeFrom(null, value);
                }
                catch (Exception exception)
                {
                    String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotSetTypedValueToAttribute,
                                                                typeof(ParametersManagerTools).FullName,
                                                                _FunctionNameSetAttributeUShortValue,
                                                                typeof(UInt16).FullName,
                                                                attribute.Path);
                }
            }
            return result;
        }
        
        /// <summary>
        /// Reads an attribute value as Int16; a null attribute returns 0 without logging, and a
        /// failed conversion is logged as an error and returns 0.
        /// </summary>
        public static Int16 _GetAttributeShortValue(IAttribute attribute)
        {            
            Int16 result = (Int16)_UShortDefaultValue;
            if (attribute != null)
            {
                Object valueAsObject = attribute.AsObject();
                try
                {
                    // Convert accepts any boxed numeric type whose value fits in Int16; a value
                    // out of range throws and the result stays 0.
                    result = Convert.ToInt16(valueAsObject, CultureInfo.InvariantCulture);
                }
                catch (Exception exception)
                {
                    String error = String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveTypedValueFromAttribute,
                                                                typeof(ParametersManagerTools).FullName,
                                                                _FunctionNameGetAttributeShortValue,
                                                                typeof(Int16).FullName,
                                                                attribute.Path);
                    LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId).Error(error);
                }
            }
            return result;
        }   

        /// <summary>
        /// Reads an attribute value as UInt32; a null attribute returns 0 silently and a failed
        /// conversion returns 0 with an error logged. The default is the UShort default widened, so
        /// every reader here falls back to 0.
        /// </summary>
        public static UInt32 _GetAttributeUIntValue(IAttribute attribute)
        {            
            UInt32 result = (UInt32)_UShortDefaultValue;
            if (attribute != null)
            {
                Object valueAsObject  = attribute.AsObject();
                try
                {
                    // Convert accepts a boxed UInt16 or Int32 as well when the value fits; a
                    // negative value throws and the result stays 0.
                    result = Convert.ToUInt32(valueAsObject, CultureInfo.InvariantCulture);
                }
                catch (Exception exception)
                {
                    String error = String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveTypedValueFromAttribute,
                                                                typeof(ParametersManagerTools).FullName,
                                                                _FunctionNameGetAttributeUIntValue,
                                                                typeof(UInt32).FullName,
                                                                attribute.Path);
                    LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId).Error(error);
                }
            }
            return result;
        }
        
        /// <summary>
        /// Reads an attribute value as Int32; an unsigned value above Int32.MaxValue, such as
        /// 3000000000, throws inside Convert and yields 0 with an error logged.
        /// </summary>
        public static Int32 _GetAttributeIntValue(IAttribute attribute)
        {          
            Int32 result = (Int32)_UShortDefaultValue;
            if (attribute != null)
            {
                Object valueAsObject = attribute.AsObject();
                try
                {
                    // Convert accepts any boxed numeric type whose value fits in Int32; a value
                    // out of range throws and the result stays 0.
                    result = Convert.ToInt32(valueAsObject, CultureInfo.InvariantCulture);
                }
                catch (Exception exception)
                {
                    String error = String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveTypedValueFromAttribute,
                                                                typeof(ParametersManagerTools).FullName,
                                                                _FunctionNameGetAttributeIntValue,
                                                                typeof(Int32).FullName,
                                                                attribute.Path);
                    LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId).Error(error);
                }
            }
            return result;                    
        }

        #endregion
        #region Kernel functions
  
        /// <summary>
        /// Instance form of _GetExistingElement that uses the stored kernel; a null kernel gives
        /// null.
        /// </summary>
        public IElement GetExistingElement(String elementFullPath)
        {            
            return _GetExistingElement(this.kernel, elementFullPath);
        }

        /// <summary>
        /// Resolves a full path in two steps: the first node is the id under which a
        /// ParametersManagerBrick is registered in the kernel's elements provider, and the rest of
        /// the path goes to that manager's GetElement. Null results from a null kernel, an empty
        /// first node, an unregistered id, a null manager or a one-node path. Unlike _GetElement it
        /// fetches the manager through the generic GetElement overload.
        /// </summary>
        public static IElement _GetExistingElement(IKernel kernel, String elementFullPath)
        {
            IElement result = null;
            if (kernel != null)
            {
                String parametersManagerId = ElementPath._GetFirstNode(elementFullPath);
                if (!String.IsNullOrEmpty(parametersManagerId))
                {
                    // Membership is tested first, so fetching an unregistered id is never
                    // attempted.
                    bool containsParametersManager = kernel.ElementsProvider.ContainsElement(parametersManagerId);                 
                    if (containsParametersManager)
                    {
                        ParametersManagerBrick parametersManager = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(parametersManagerId);
                        if (parametersManager != null)
                        {
                            String relativeElementPath = ElementPath._RemoveFirstNode(elementFullPath);
                            // A path made only of the manager id leaves an empty remainder and
                            // returns null, not the manager itself.
                            if (!String.IsNullOrEmpty(relativeElementPath))
                            {
                                result = parametersManager.GetElement(relativeElementPath);                        
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same resolution as _GetElement with the stored kernel; it reads kernel.ElementsProvider
        /// without a null test, so it needs the constructor to have received a kernel.
        /// </summary>
        public IElement GetElement(String elementFullPath)
        {
            IElement result = null;

            String parametersManagerId = ElementPath._GetFirstNode(elementFullPath);
            if (!String.IsNullOrEmpty(parametersManagerId))
            {
                bool containsParametersManager = kernel.ElementsProvider.ContainsElement(parametersManagerId);
                if (containsParametersManager)
                {
                    // The as-cast turns an element of another type registered under that id into
                    // null instead of an exception.
                    ParametersManagerBrick parametersManager = kernel.ElementsProvider.GetElement(parametersManagerId) as ParametersManagerBrick;
                    if (parametersManager != null)
                    {
                        String relativeElementPath = ElementPath._RemoveFirstNode(elementFullPath);
                        if (!String.IsNullOrEmpty(relativeElementPath))
                        {
                            result = parametersManager.GetElement(relativeElementPath);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Static path lookup that returns null for a null kernel; it differs from
        /// _GetExistingElement only in fetching the manager with the non-generic GetElement and an
        /// as-cast.
        /// </summary>
        public static IElement _GetElement(IKernel kernel, String elementFullPath)
        {
            IElement result = null;
            if (kernel != null)
            {
                String parametersManagerId = ElementPath._GetFirstNode(elementFullPath);
                if (!String.IsNullOrEmpty(parametersManagerId))
                {
                    bool containsParametersManager = kernel.ElementsProvider.ContainsElement(parametersManagerId);
                    if (containsParametersManager)
                    {
                        ParametersManagerBrick parametersManager = kernel.ElementsProvider.GetElement(parametersManagerId) as ParametersManagerBrick;
                        if (parametersManager != null)
                        {
                            String relativeElementPath = ElementPath._RemoveFirstNode(elementFullPath);
                            if (!String.IsNullOrEmpty(relativeElementPath))
                            {
                                result = parametersManager.GetElement(relativeElementPath);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The as-cast yields null both when nothing is found and when the path names an element
        /// that is not an attribute, so callers get the same null in both cases.
        /// </summary>
        public IAttribute GetExistingAttribute(String attributeFullPath)
        {
            IElement element = GetExistingElement(attributeFullPath);
            IAttribute result = element as IAttribute;
            return result;
        }

        /// <summary>
        /// Static counterpart of GetExistingAttribute, built on _GetExistingElement and taking the
        /// kernel as an argument.
        /// </summary>
        public static IAttribute _GetExistingAttribute(IKernel kernel, String attributeFullPath)
        {
            IElement element = _GetExistingElement(kernel, attributeFullPath);
            IAttribute result = element as IAttribute;
            return result;
        }

        /// <summary>
        /// Attribute lookup over GetElement, with the same null result for a missing or
        /// non-attribute element.
        /// </summary>
        public IAttribute GetAttribute(String attributeFullPath)
        {
            IElement element = GetElement(attributeFullPath);
            IAttribute result = element as IAttribute;
            return result;
        }

        public static IAttribute _GetAttribute(IKernel kernel, String attributeFullPath)
        {
            IElement element = _GetElement(kernel, attributeFullPath);
            IAttribute result = element as IAttribute;
            return result;
        }

        /// <summary>
        /// Same pattern for parameters: null when the element is missing or is not an IParameter.
        /// </summary>
        public IParameter GetExistingParameter(String parameterFullPath)
        {
            IElement element = GetExistingElement(parameterFullPath);            
            IParameter result = element as IParameter; 
            return result;
        }

        public static IParameter _GetExistingParameter(IKernel kernel, String parameterFullPath)
        {
            IElement element = _GetExistingElement(kernel, parameterFullPath);            
            IParameter result = element as IParameter; 
            return result;
        }

        /// <summary>
        /// Parameter lookup over GetElement, so it also needs the stored kernel to be non-null.
        /// </summary>
        public IParameter GetParameter(String parameterFullPath)
        {
            IElement element = GetElement(parameterFullPath);
            IParameter result = element as IParameter;
            return result;
        }

        public static IParameter _GetParameter(IKernel kernel, String parameterFullPath)
        {
            IElement element = _GetElement(kernel, parameterFullPath);
            IParameter result = element as IParameter;
            return result;
        }

        /// <summary>
        /// Looks up the parameter and returns its attribute named Value; a missing path or a
        /// non-parameter element gives null.
        /// </summary>
        public IAttribute GetParameterDefaultValueAttribute(String parameterFullPath)
        {
            IParameter parameter = GetParameter(parameterFullPath);
            return _GetParameterDefaultValueAttribute(parameter);
        }

        /// <summary>
        /// Reads the attribute named Value from the parameter; a null parameter gives null.
        /// </summary>
        public static IAttribute _GetParameterDefaultValueAttribute(IParameter parameter)
        {
            IAttribute result = null;
            if (parameter != null)
            {
                result = parameter.GetAttribute("Value");
            }
            return result;
        }
        
        /// <summary>
        /// Reads the Value attribute with the rules of _GetAttributeUShortValue, so a signed -1
        /// comes back as 65535; a null parameter or a missing Value attribute gives 0.
        /// </summary>
        public static UInt16 _GetParameterDefaultUShortValue(IParameter parameter)
        {
            UInt16 result = _UShortDefaultValue;
            if (parameter != null)
            {
                IAttribute valueAttribute = parameter.GetAttribute("Value");
                if (valueAttribute != null)
                {
                    result = _GetAttributeUShortValue(valueAttribute);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the Value attribute through _SetAttributeUShortValue; false means the parameter
        /// or its Value attribute was missing, or the write was refused or threw.
        /// </summary>
        public static Boolean _SetParameterDefaultUShortValue(IParameter parameter, UInt16 value)
        {
            Boolean result = false;
            if (parameter != null)
            {
                IAttribute valueAttribute = parameter.GetAttribute("Value");
                if (valueAttribute != null)
                {
                    result = _SetAttributeUShortValue(valueAttribute, value);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the code text for a numeric value in the enum type of the parameter's Value
        /// attribute. A null parameter gives null, and a missing Value attribute also ends in null
        /// through the attribute helper.
        /// </summary>
        public static String _GetCodeOfEnumParameterValue<ValueType>(IParameter parameter, ValueType numericValue)
                                                                     where ValueType : IComparable
        {
            IAttribute valueAttribute = null;
            String result = null;
            // When ValueType is a value type the argument is boxed, so this null test always
            // passes; it only filters a null reference-type argument.
            if ((parameter != null) && (numericValue != null))
            {
                valueAttribute = parameter.GetAttribute("Value");
                result = _GetCodeOfEnumAttributeValue<ValueType>(valueAttribute, numericValue);
            }
            return result;
        }

        public static String _GetCodeOfEnumAttributeValue<ValueType>(IAttribute attribute, ValueType numericValue)
                                                                     where ValueType : IComparable
        {
            String result = null;
            if ((attribute != null) && (numericValue != null))
            {
                IDataType valueAttributeType = attribute.DataType;
                // The cast needs the attribute's data type to be EnumType<ValueType> with the very
                // same ValueType: querying with an Int32 when the type is EnumType<UInt16> throws
                // InvalidCastException, which reaches the caller.
                EnumType<ValueType> enumType = (EnumType<ValueType>)valueAttributeType;
                result = enumType.GetCodeFromPossibleValue(numericValue);
            }
            return result;
        }

        /// <summary>
        /// Builds a full path from a path relative to a reference element. For the three relative
        /// kinds the reference must be an attribute: its parameters manager id comes first, then
        /// its parent's path (ParameterRelative) or its grandparent's path (ConfigurationRelative),
        /// then the relative path. FullPath returns the input unchanged. An empty relative path, a
        /// non-attribute reference or an unlisted PathType gives null.
        /// </summary>
        public static String _GetFullPath(IElement referenceElement, String relativePath, PathType pathType)
        {
            String result = null;
            if (!String.IsNullOrEmpty(relativePath))
            {
                switch (pathType)
                {
                    case PathType.ParameterRelative:
                        if (referenceElement is IAttribute) // Just in case
                        {                            
                            result = ElementPath._CreatePathFromNodes(referenceElement.PMId,
                                                                      referenceElement.Parent.Path,
                                                                      relativePath);
                        }
                        break;
                    case PathType.ConfigurationRelative:
                        if (referenceElement is IAttribute) // Just in case
                        {                            
                            // Climbs two levels, so the reference attribute must have a
                            // grandparent or Parent.Parent fails.
                            result = ElementPath._CreatePathFromNodes(referenceElement.PMId,
                                                                      referenceElement.Parent.Parent.Path,
                                                                      relativePath);
                        }                        
                        break;
                    case PathType.ParametersManagerRelative:
                        if (referenceElement is IAttribute) // Just in case
                        {                            
                            // Anchors directly under the manager id and ignores where the
                            // reference sits.
                            result = ElementPath._CreatePathFromNodes(referenceElement.PMId, relativePath);
                        }                        
                        break;
                    case PathType.FullPath:
                        // The reference element is not read here and may be null.
                        result = relativePath;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the attribute named Function, or null for a null parameter.
        /// </summary>
        public static IAttribute _GetParameterFunctionAttribute(IParameter parameter)
        {
            IAttribute result = null;
            if (parameter != null)
            {
                result = parameter.GetAttribute(_FunctionAttributeId);
            }
            return result;
        }

        /// <summary>
        /// Reads the Function attribute as a UInt16, returning _NullFunctionValue (0) when it
        /// can't. The cast is an unboxing, so the stored object must be a boxed UInt16: a boxed
        /// Int32 holding 5 throws InvalidCastException and yields 0, not 5. Both caught exceptions
        /// log the same error with the attribute path and its string value; a missing attribute
        /// logs a warning instead.
        /// </summary>
        public static UInt16 _GetParameterFunction(IParameter parameter)
        {
            UInt16 result = _NullFunctionValue;
            IAttribute attribute = _GetParameterFunctionAttribute(parameter);
            if (attribute != null)
            {
                try
                {
                    result = (UInt16)attribute.AsObject();
                }
                catch (OverflowException Exception)
                {
                    // Guarded by IsErrorEnabled so the message is formatted only when it will be
                    // written.
                    ILog logger = LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId);
                    if (logger.IsErrorEnabled)
                    {
                        String error = String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertAttributeValueToType,
                                                                                      typeof(ParametersManagerTools).FullName,
                                                                                      _FunctionNameGetParameterFunction,
                                                                                      attribute.Path,
                                                                                      attribute.AsString(),
                                                                                      typeof(UInt16).FullName);
                        logger.Error(error);
                    }
                }
                catch (InvalidCastException Exception)
                {
                    ILog logger = LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId);
                    if (logger.IsErrorEnabled)
                    {
                        String error = String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertAttributeValueToType,
                                                                                      typeof(ParametersManagerTools).FullName,
                                                                                      _FunctionNameGetParameterFunction,
                                                                                      attribute.Path,
                                                                                      attribute.AsString(),
                                                                                      typeof(UInt16).FullName);
                        logger.Error(error);
                    }
                }
            }
            else
            {
                // A missing attribute is reported at warning level and the result stays 0.
                ILog logger = LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId);
                if (logger.IsWarnEnabled)
                {
                    // The attribute is also null when the parameter itself is null, which
                    // then gives no path.
                    String error = String.Format(CultureInfo.InvariantCulture, _WarningMsgCanNotGetParameterAttribute,
                                                                                typeof(ParametersManagerTools).FullName,
                                                                                _FunctionNameGetParameterFunction,
                                                                                _FunctionAttributeId,
                                                                                (parameter != null) ? parameter.Path : null);
                    logger.Warn(error);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the attribute named FunctionIndex, or null for a null parameter.
        /// </summary>
        public static IAttribute _GetParameterFunctionIndexAttribute(IParameter parameter)
        {
            IAttribute result = null;
            if (parameter != null)
            {
                result = parameter.GetAttribute(_FunctionIndexAttributeId);
            }
            return result;
        }

        /// <summary>
        /// Applies the rules of _GetParameterFunction to FunctionIndex: only a boxed UInt16 is
        /// accepted, failures log an error and return _NullFunctionIndexValue (0), and a missing
        /// attribute logs a warning carrying the parameter path, or null when the parameter itself
        /// is null.
        /// </summary>
        public static UInt16 _GetParameterFunctionIndex(IParameter parameter)
        {
            UInt16 result = _NullFunctionIndexValue;
            IAttribute attribute = _GetParameterFunctionIndexAttribute(parameter);
            if (attribute != null)
            {
                try
                {
                    result = (UInt16)attribute.AsObject();
                }
                catch (OverflowException Exception)
                {
                    ILog logger = LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId);
                    if (logger.IsErrorEnabled)
                    {
                        String error = String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertAttributeValueToType,
                                                                                      typeof(ParametersManagerTools).FullName,
                                                                                      _FunctionNameGetParameterFunctionIndex,
                                                                                      attribute.Path,
                                                                                      attribute.AsString(),
                                                                                      typeof(UInt16).FullName);
                        logger.Error(error);
                    }
                }
                catch (InvalidCastException Exception)
                {
                    ILog logger = LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId);
                    if (logger.IsErrorEnabled)
                    {
                        String error = String.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertAttributeValueToType,
                                                                                      typeof(ParametersManagerTools).FullName,
                                                                                      _FunctionNameGetParameterFunctionIndex,
                                                                                      attribute.Path,
                                                                                      attribute.AsString(),
                                                                                      typeof(UInt16).FullName);
                        logger.Error(error);
                    }
                }
            }
            else
            {
                ILog logger = LogManager.GetLogger(_DtmDriveParametersManagerDebugLoggerId);
                if (logger.IsWarnEnabled)
                {
                    String error = String.Format(CultureInfo.InvariantCulture, _WarningMsgCanNotGetParameterAttribute,
                                                                                typeof(ParametersManagerTools).FullName,
                                                                                _FunctionNameGetParameterFunctionIndex,
                                                                                _FunctionIndexAttributeId,
                                                                                (parameter != null) ? parameter.Path : null);
                    logger.Warn(error);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the attribute whose id is the lowercase readonly, or null for a null parameter;
        /// its value is not read here.
        /// </summary>
        public static IAttribute _GetParameterReadOnlyAttribute(IParameter parameter)
        {
            IAttribute result = null;
            if (parameter != null)
            {
                result = parameter.GetAttribute(_ReadOnlyAttributeId);
            }
            return result;
        }

        /// <summary>
        /// Returns the attribute named Mnemo, or null for a null parameter.
        /// </summary>
        public static IAttribute _GetParameterMnemoAttribute(IParameter parameter)
        {
            IAttribute result = null;
            if (parameter != null)
            {
                result = parameter.GetAttribute(_MnemoAttributeId);
            }
            return result;
        }

        /// <summary>
        /// Returns the Mnemo attribute's text through AsString, or null when the parameter or its
        /// Mnemo attribute is missing.
        /// </summary>
        public static String _GetParameterMnemo(IParameter parameter)
        {
            String result = null;
            IAttribute attribute = _GetParameterMnemoAttribute(parameter);
            if (attribute != null)
            {
                result = attribute.AsString();
            }            
            return result;
        }

        #endregion
    }
}
