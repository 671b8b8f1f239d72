using System;
using System.Collections.Generic;
using System.Globalization;

using ArchitectureLayer.Architecture;

using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;

using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// Describe a manager for the computation of states.
    /// </summary>
    public abstract class StateComputationManager : IStateComputationManager
    {
        /// <summary>
        /// Represent the default equality comparer for <see cref="IParameter"/>.
        /// </summary>
        public class DefaultParameterEqualityComparer : IEqualityComparer<IParameter>
        {
            /// <summary>
            /// Determines whether the specified parameter is equal to another specified parameter.
            /// </summary>
            /// <param name="x">The first parameter to compare.</param>
            /// <param name="y">The second parameter to compare.</param>
            /// <returns>true if the specified parameters are equal, otherwise false.</returns>
            public virtual bool Equals(IParameter x, IParameter y)
            {
                // Reference equality on the interface: two distinct instances describing the same
                // parameter are unequal, so source values are shared only between identical
                // instances unless a derived comparer overrides this.
                return (x == y);
            }

            /// <summary>
            /// Returns a hash code for the specified object.
            /// </summary>
            /// <param name="obj">The IParameter for which a hash code is to be returned.</param>
            /// <returns>A hash code for the specified value.</returns>
            public virtual int GetHashCode(IParameter obj)
            {
                // Consistent with the reference comparison above only while IParameter keeps the
                // default object hash; a derived Equals must override this too, or dictionary
                // lookups will miss.
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Represent a base class for state setters data retrievers.
        /// </summary>
        public abstract class StateSetterDataRetrieverBase : IStateSetterDataRetriever
        {
            private IParameter stateDescriptionParameter = null;

            /// <summary>
            /// See <see cref="IStateSetterDataRetriever"/>.
            /// </summary>
            public IParameter StateDescriptionParameter
            {
                get
                {
                    return stateDescriptionParameter;
                }
                set
                {
                    stateDescriptionParameter = value;
                }
            }

            /// <summary>
            /// See <see cref="IStateSetterDataRetriever"/>.
            /// </summary>
            public abstract IStateSetterRetrievedData IsDataDescriptor(IAttribute attribute);
        }

        /// <summary>
        /// Represent default retrieved data of a state setter.
        /// </summary>
        public class StateSetterRetrievedDataDefault : IStateSetterRetrievedData
        {
            private object dataValue = null;
            private string dataId = null;

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="dataId">Id of the data.</param>
            /// <param name="dataValue">Value of the data.</param>
            public StateSetterRetrievedDataDefault(string dataId, object dataValue)
            {
                this.dataId = dataId;
                this.dataValue = dataValue;
            }

            /// <summary>
            /// See <see cref="IStateSetterRetrievedData"/>.
            /// </summary>
            public object DataValue
            {
                get
                {
                    return dataValue;
                }
                set
                {
                    dataValue = value;
                }
            }

            /// <summary>
            /// See <see cref="IStateSetterRetrievedData"/>.
            /// </summary>
            public string DataId
            {
                get
                {
                    return dataId;
                }
                set
                {
                    dataId = value;
                }
            }
        }

        /// <summary>
        /// Represent a <see cref="IStateSetterDataRetriever"/> on a description parameter and its components.
        /// </summary>
        public class StateSetterBaseDataRetriever : StateSetterDataRetrieverBase
        {
            /// <summary>
            /// Function name of <see cref="RegisterComponentDescriptor"/>.
            /// </summary>
            private const string _FunctionNameRegisterComponentDescriptor = "RegisterComponentDescriptor";

            /// <summary>
            /// Error message component already registered.
            /// </summary>
            private const string _ErrorMsgComponentAlreadyRegistered = "{0}-{1} : a component with the id \"{2}\" is already registered.";

            /// <summary>
            /// Represent default component separator.
            /// </summary>
            private const string _DefaultComponentSeparator = ".";

            /// <summary>
            /// Always set through ComponentSeparator so the single string and the split array stay
            /// in step.
            /// </summary>
            private string componentSeparator = null;
            private string[] componentSeparators = null;

            /// <summary>
            /// Represent an internal component descriptor.
            /// </summary>
            public interface IComponentDescriptor
            {
                /// <summary>
                /// Id of the component descriptor.
                /// </summary>
                string Id { get; }

                /// <summary>
                /// Get if the component descriptor is compatible with a specified component.
                /// </summary>
                /// <param name="component">The component to use.</param>
                /// <returns>true if the component is compatible with this descriptor.</returns>
                bool IsComponent(string component);

                /// <summary>
                /// Get data of a specified component.
                /// </summary>
                /// <param name="component">The component to use.</param>
                /// <returns>The data of the component.</returns>
                object GetComponentData(string component);
            }

            /// <summary>
            /// Represent a base class for component descriptors.
            /// </summary>
            public abstract class ComponentDescriptorBase : IComponentDescriptor
            {
                private readonly string id = null;

                /// <summary>
                /// Initialize a new instance.
                /// </summary>
                /// <param name="id">The id.</param>
                protected ComponentDescriptorBase(string id)
                {
                    this.id = id;
                }

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public string Id
                {
                    get
                    {
                        return id;
                    }
                }

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public abstract bool IsComponent(string component);

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public abstract object GetComponentData(string component);
            }

            /// <summary>
            /// Represent a component descriptor using an id.
            /// </summary>
            public class IdComponentDescriptor : ComponentDescriptorBase
            {
                private readonly string componentId = null;
                private readonly string componentData = null;

                /// <summary>
                /// Initialize a new instance without data.
                /// </summary>
                /// <param name="descriptorId">The id of the descriptor.</param>
                /// <param name="componentId">The id of the component.</param>
                public IdComponentDescriptor(string descriptorId, string componentId)
                    :
                    base(descriptorId)
                {
                    this.componentId = componentId;
                }

                /// <summary>
                /// Initialize a new instance.
                /// </summary>
                /// <param name="descriptorId">The id of the descriptor.</param>
                /// <param name="componentId">The id of the component.</param>
                /// <param name="componentData">The data of the component.</param>
                public IdComponentDescriptor(string descriptorId, string componentId, string componentData)
                    :
                    base(descriptorId)
                {
                    this.componentId = componentId;
                    this.componentData = componentData;
                }

                /// <summary>
                /// Id of the component.
                /// </summary>
                public string ComponentId
                {
                    get
                    {
                        return componentId;
                    }
                }

                /// <summary>
                /// Data of the component.
                /// </summary>
                public string ComponentData
                {
                    get
                    {
                        return componentData;
                    }
                }

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public override bool IsComponent(string component)
                {
                    bool isComponent = false;

                    if (! string.IsNullOrEmpty(componentId))
                    {
                        isComponent = componentId.Equals(component);
                    }

                    return isComponent;
                }

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public override object GetComponentData(string component)
                {
                    object theComponentData = component;

                    if (ComponentData != null)
                    {
                        theComponentData = ComponentData;
                    }

                    return theComponentData;
                }
            }

            /// <summary>
            /// Represent a component descriptor using an index that will give the data of the component.
            /// </summary>
            public class IndexComponentDescriptor : ComponentDescriptorBase
            {
                /// <summary>
                /// Overwritten by the only constructor; these initial values are never observed.
                /// </summary>
                private readonly int minimumValue = 1;
                private readonly int maximumValue = 2;

                /// <summary>
                /// Initialize a new instance.
                /// </summary>
                /// <param name="descriptorId">The id of the descriptor.</param>
                /// <param name="minimumValue">The minimum value of the component.</param>
                /// <param name="maximumValue">The maximum value of the component.</param>
                public IndexComponentDescriptor(string descriptorId, int minimumValue, int maximumValue)
                    :
                    base(descriptorId)
                {
                    this.minimumValue = minimumValue;
                    this.maximumValue = maximumValue;
                }

                /// <summary>
                /// The minimum value of the component.
                /// </summary>
                public int MinimumValue
                {
                    get
                    {
                        return minimumValue;
                    }
                }

                /// <summary>
                /// The maximum value of the component.
                /// </summary>
                public int MaximumValue
                {
                    get
                    {
                        return maximumValue;
                    }
                }

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public override bool IsComponent(string component)
                {
                    int value = 0;

                    // AllowTrailingSign accepts forms such as "3-" (parsed as -3) but rejects
                    // leading signs and whitespace; a negative result still fails the range check
                    // below.
                    bool isComponent = int.TryParse(component, NumberStyles.AllowTrailingSign, CultureInfo.InvariantCulture, out value);
                    if (isComponent)
                    {
                        // The range is inclusive at both ends: with 1 and 2, "1" and "2" match,
                        // "0" and "3" do not.
                        if (value < MinimumValue || value > MaximumValue)
                        {
                            isComponent = false;
                        }
                    }

                    return isComponent;
                }

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public override object GetComponentData(string component)
                {
                    // Only called after IsComponent returned true, so the parse succeeds with the
                    // same number style.
                    return int.Parse(component, NumberStyles.AllowTrailingSign, CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Represent a component descriptor using an element path from a parameter.
            /// </summary>
            public class ElementPathComponentDescriptor : ComponentDescriptorBase
            {
                /// <summary>
                /// Id of the id for path type PathType.ParameterRelative.
                /// </summary>
                private const string parameterRelativePathIdDefault = "ParameterRelativePath";

                /// <summary>
                /// Id of the id for path type PathType.ConfigurationRelative.
                /// </summary>
                private const string configurationRelativePathIdDefault = "ConfigurationRelativePath";

                /// <summary>
                /// Id of the id for path type PathType.ParameterManagerRelative.
                /// </summary>
                private const string parametersManagerRelativePathIdDefault = "ParametersManagerRelativePath";

                /// <summary>
                /// Id of the id for path type PathType.FullPath.
                /// </summary>
                private const string fullPathIdDefault = "FullPath";

                /// <summary>
                /// One slot per PathType value; indexing by (int)pathType assumes the enum values
                /// run 0..n-1 without gaps.
                /// </summary>
                private readonly string[] pathTypeIds = new string[Enum.GetValues(typeof(ParametersManagerTools.PathType)).Length];
                private readonly Dictionary<string, ParametersManagerTools.PathType> pathIdTypes = new Dictionary<string, ParametersManagerTools.PathType>();

                /// <summary>
                /// Initialize a new instance.
                /// </summary>
                /// <param name="descriptorId">The id of the descriptor.</param>
                public ElementPathComponentDescriptor(string descriptorId)
                    :
                    base(descriptorId)
                {
                    SetPathTypeId(ParametersManagerTools.PathType.ParameterRelative, parameterRelativePathIdDefault);
                    SetPathTypeId(ParametersManagerTools.PathType.ConfigurationRelative, configurationRelativePathIdDefault);
                    SetPathTypeId(ParametersManagerTools.PathType.ParametersManagerRelative, parametersManagerRelativePathIdDefault);
                    SetPathTypeId(ParametersManagerTools.PathType.FullPath, fullPathIdDefault);
                }

                /// <summary>
                /// Get a specified path type id.
                /// </summary>
                /// <param name="pathType">The type of the desired id.</param>
                /// <returns>The desired id.</returns>
                public string GetPathTypeId(ParametersManagerTools.PathType pathType)
                {
                    return pathTypeIds[(int)pathType];
                }

                /// <summary>
                /// Set a specified path type id.
                /// </summary>
                /// <param name="pathType">The type of the id.</param>
                /// <param name="id">The id to be set.</param>
                public void SetPathTypeId(ParametersManagerTools.PathType pathType, string id)
                {
                    // Drop the previous reverse mapping first so the old id no longer resolves to
                    // this path type.
                    if (! string.IsNullOrEmpty(pathTypeIds[(int)pathType]))
                    {
                        pathIdTypes.Remove(pathTypeIds[(int)pathType]);
                    }
                    pathTypeIds[(int)pathType] = id;
                    // Add throws ArgumentException if the id is already mapped to another path
                    // type, leaving pathTypeIds already updated for this one.
                    pathIdTypes.Add(id, pathType);
                }

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public override bool IsComponent(string component)
                {
                    return pathIdTypes.ContainsKey(component);
                }

                /// <summary>
                /// See <see cref="IComponentDescriptor"/>.
                /// </summary>
                public override object GetComponentData(string component)
                {
                    // Throws KeyNotFoundException for unknown ids; callers check IsComponent
                    // first.
                    return pathIdTypes[component];
                }
            }

            /// <summary>
            /// Represent a state computation data id decoder.
            /// </summary>
            public interface IStateComputationDataIdDescriptor
            {
                /// <summary>
                /// Get the id of retrieved data.
                /// </summary>
                /// <param name="attribute">The attribute to use.</param>
                /// <param name="componentDatas">The components to use.</param>
                /// <returns>The id.</returns>
                string GetDataId(IAttribute attribute, Dictionary<string, object> componentDatas);
            }

            /// <summary>
            /// Represent a single id decoder using internal id plus component id path type part.
            /// </summary>
            public class StateComputationDataSingleIdDescriptor : IStateComputationDataIdDescriptor
            {
                private readonly string defaultId;
                private readonly string idComponentId;

                /// <summary>
                /// Initialize a new instance.
                /// </summary>
                /// <param name="defaultId">The default id for sources.</param>
                public StateComputationDataSingleIdDescriptor(string defaultId)
                {
                    this.defaultId = defaultId;
                }

                /// <summary>
                /// Initialize a new instance.
                /// </summary>
                /// <param name="defaultId">The default id for sources.</param>
                /// <param name="idComponentId">Id of the component descriptor.</param>
                public StateComputationDataSingleIdDescriptor(string defaultId, string idComponentId)
                {
                    this.defaultId = defaultId;
                    this.idComponentId = idComponentId;
                }

                /// <summary>
                /// The default id for sources.
                /// </summary>
                public string DefaultId
                {
                    get
                    {
                        return defaultId;
                    }
                }

                /// <summary>
                /// Id of the component descriptor.
                /// </summary>
                public string IdComponentId
                {
                    get
                    {
                        return idComponentId;
                    }
                }

                /// <summary>
                /// See <see cref="IStateComputationDataIdDescriptor"/>.
                /// </summary>
                public virtual string GetDataId(IAttribute attribute, Dictionary<string, object> componentDatas)
                {
                    // The default id is used when no id component is configured, the component is
                    // absent, or its data is null.
                    string theId = DefaultId;
                    if (! string.IsNullOrEmpty(IdComponentId))
                    {
                        if (componentDatas.ContainsKey(IdComponentId))
                        {
                            object theData = componentDatas[IdComponentId];
                            if (theData != null)
                            {
                                theId = theData.ToString();
                            }
                        }
                    }

                    return theId;
                }
            }

            /// <summary>
            /// Represent a state computation data value decoder.
            /// </summary>
            public interface IStateComputationDataValueDescriptor
            {
                /// <summary>
                /// Get the value of retrieved data.
                /// </summary>
                /// <param name="attribute">The attribute to use.</param>
                /// <param name="componentDatas">The components to use.</param>
                /// <returns>The value.</returns>
                object GetDataValue(IAttribute attribute, Dictionary<string, object> componentDatas);
            }

            /// <summary>
            /// Represent a element path value decoder using <see cref="ParametersManagerTools.PathType"/>.
            /// </summary>
            public class StateComputationDataElementPathValueDescriptor : IStateComputationDataValueDescriptor
            {
                /// <summary>
                /// Function name of <see cref="GetDataValue"/>.
                /// </summary>
                private const string _FunctionNameGetDataValue = "GetDataValue";

                /// <summary>
                /// Error message can not get value type from component data.
                /// </summary>
                private const string _ErrorMsgCanNotGetValueTypeFromComponentData = "{0}-{1} : can not get a value of type \"{2}\" from component data with id \"{3}\" and type \"{4}\".";

                private readonly ParametersManagerTools.PathType defaultPathType = ParametersManagerTools.PathType.FullPath;
                private readonly string pathTypeComponentId;

                private readonly IKernel kernel;
                /// <summary>
                /// Must contain a "{0}" placeholder to include the attribute string; without it
                /// every attribute maps to the same path.
                /// </summary>
                private string pathFormat = "{0}";

                private ParametersManagerTools parametersManagerTools = null;

                /// <summary>
                /// Initialize a new instance.
                /// </summary>
                /// <param name="defaultPathType">The default path type.</param>
                /// <param name="kernel">The application kernel.</param>
                public StateComputationDataElementPathValueDescriptor(ParametersManagerTools.PathType defaultPathType, IKernel kernel)
                {
                    this.defaultPathType = defaultPathType;
                    this.kernel = kernel;
                    parametersManagerTools = new ParametersManagerTools(kernel);
                }

                /// <summary>
                /// Initialize a new instance.
                /// </summary>
                /// <param name="defaultPathType">The default path type.</param>
                /// <param name="pathTypeComponentId">Id of the component descriptor representing a <see cref="ParametersManagerTools.PathType"/> component.</param>
                /// <param name="kernel">The application kernel.</param>
                public StateComputationDataElementPathValueDescriptor(ParametersManagerTools.PathType defaultPathType, string pathTypeComponentId, IKernel kernel)
                {
                    this.defaultPathType = defaultPathType;
                    this.pathTypeComponentId = pathTypeComponentId;
                    this.kernel = kernel;
                    parametersManagerTools = new ParametersManagerTools(kernel);
                }

                /// <summary>
                /// Type of the path for retrieved data.
                /// </summary>
                public ParametersManagerTools.PathType DefaultPathType
                {
                    get
                    {
                        return defaultPathType;
                    }
                }

                /// <summary>
                /// Id of the component descriptor representing a <see cref="ParametersManagerTools.PathType"/> component.
                /// </summary>
                public string PathTypeComponentId
                {
                    get
                    {
                        return pathTypeComponentId;
                    }
                }

                /// <summary>
                /// The format to use when retrieving data path. 
                /// </summary>
                public string PathFormat
                {
                    get
                    {
                        return pathFormat;
                    }

                    set
                    {
                        pathFormat = value;
                    }
                }

                /// <summary>
                /// Get the data path.
                /// </summary>
                /// <param name="attribute">The attribute to use.</param>
                /// <param name="componentDatas">The components to use.</param>
                /// <returns>The value.</returns>
                protected virtual string GetDataPath(IAttribute attribute, Dictionary<string, object> componentDatas)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                                         PathFormat,
                                         attribute.AsString());
                }

                /// <summary>
                /// See <see cref="IStateComputationDataValueDescriptor"/>.
                /// </summary>
                public virtual object GetDataValue(IAttribute attribute, Dictionary<string, object> componentDatas)
                {
                    object theValue = null;

                    if (attribute != null)
                    {
                        string theDataPath = GetDataPath(attribute, componentDatas);
                        if (! string.IsNullOrEmpty(theDataPath))
                        {
                            ParametersManagerTools.PathType thePathType = DefaultPathType;
                            if (! string.IsNullOrEmpty(PathTypeComponentId))
                            {
                                if (componentDatas.ContainsKey(PathTypeComponentId))
                                {
                                    object theComponentDataPathType = componentDatas[PathTypeComponentId];
                                    if (theComponentDataPathType != null)
                                    {
                                        try
                                        {
                                            // Unboxing only succeeds when the boxed value is
                                            // exactly the PathType enum (as produced by
                                            // ElementPathComponentDescriptor); a boxed int throws
                                            // and the default path type is kept.
                                            thePathType = (ParametersManagerTools.PathType) theComponentDataPathType;
                                        }
                                        catch (InvalidCastException)
                                        {
                                            // The formatted message is discarded; on a cast
                                            // failure the default path type is used silently.
                                            string.Format(CultureInfo.InvariantCulture,
                                                          _ErrorMsgCanNotGetValueTypeFromComponentData,
                                                          GetType().FullName, _FunctionNameGetDataValue, typeof(ParametersManagerTools.PathType).FullName, PathTypeComponentId, theComponentDataPathType.GetType().FullName);
                                        }
                                    }
                                }
                            }

                            // The attribute is passed along so relative path types can be resolved
                            // against it.
                            string thePartialDataPath = ParametersManagerTools._GetFullPath(attribute, theDataPath, thePathType);
                            if (! string.IsNullOrEmpty(thePartialDataPath))
                            {
                                theValue = parametersManagerTools.GetExistingElement(thePartialDataPath);
                            }
                        }
                    }

                    return theValue;
                }
            }

            /// <summary>
            /// Represent a constant value decoder.
            /// </summary>
            public class StateComputationDataConstantValueDescriptor : IStateComputationDataValueDescriptor
            {
                /// <summary>
                /// See <see cref="IStateComputationDataValueDescriptor"/>.
                /// </summary>
                public virtual object GetDataValue(IAttribute attribute, Dictionary<string, object> componentDatas)
                {
                    object theValue = null;

                    if (attribute != null)
                    {
                        theValue = attribute.AsObject();
                    }

                    return theValue;
                }
            }

            /// <summary>
            /// Reused on every IsDataDescriptor call and cleared first, so the dictionary passed to
            /// the id and value descriptors is only valid until the next call.
            /// </summary>
            private readonly Dictionary<string, object> componentDatas = new Dictionary<string, object>();
            private readonly List<IComponentDescriptor> componentDescriptors = new List<IComponentDescriptor>();
            private string searchedComponentId = null;
            private IStateComputationDataIdDescriptor stateComputationDataIdDescriptor = null;
            private IStateComputationDataValueDescriptor stateComputationDataValueDescriptor = null;

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            public StateSetterBaseDataRetriever()
            {
                ComponentSeparator = _DefaultComponentSeparator;
            }

            /// <summary>
            /// Predicate for List.Exists; it reads searchedComponentId, which must be set just
            /// before the call. This is not reentrant.
            /// </summary>
            private bool SearchedComponentIdMatches(IComponentDescriptor componentDescriptor)
            {
                return componentDescriptor.Id.Equals(searchedComponentId);
            }

            /// <summary>
            /// Add a component descriptor.
            /// </summary>
            /// <param name="componentDescriptor">The component descriptor to add.</param>
            public void RegisterComponentDescriptor(IComponentDescriptor componentDescriptor)
            {
                if (componentDescriptor != null)
                {
                    if (! string.IsNullOrEmpty(componentDescriptor.Id))
                    {
                        searchedComponentId = componentDescriptor.Id;
                        // Ids must be unique: a second descriptor with an existing id is ignored,
                        // not replaced.
                        if (! componentDescriptors.Exists(SearchedComponentIdMatches))
                        {
                            // Only reachable when no registered descriptor has this id, so a
                            // reference match here would need a descriptor whose Id changed after
                            // registration.
                            if (! componentDescriptors.Contains(componentDescriptor))
                            {
                                componentDescriptors.Add(componentDescriptor);
                            }
                            else
                            {
                                // The message is only formatted, never raised; a rejected
                                // registration has no visible effect.
                                string.Format(CultureInfo.InvariantCulture,
                                              _ErrorMsgComponentAlreadyRegistered,
                                              GetType().FullName, _FunctionNameRegisterComponentDescriptor, componentDescriptor.Id);
                            }
                        }
                        else
                        {
                            string.Format(CultureInfo.InvariantCulture,
                                          _ErrorMsgComponentAlreadyRegistered,
                                          GetType().FullName, _FunctionNameRegisterComponentDescriptor, componentDescriptor.Id);
                        }
                    }
                }
            }

            /// <summary>
            /// Id descriptor (if null, <see cref="IStateComputationDataIdDescriptor"/> is considered as not found).
            /// </summary>
            public IStateComputationDataIdDescriptor StateComputationDataIdDescriptor
            {
                get
                {
                    return stateComputationDataIdDescriptor;
                }

                set
                {
                    stateComputationDataIdDescriptor = value;
                }
            }

            /// <summary>
            /// Value decoder (if null, <see cref="IStateComputationDataValueDescriptor"/> is considered as not found).
            /// </summary>
            public IStateComputationDataValueDescriptor StateComputationDataValueDescriptor
            {
                get
                {
                    return stateComputationDataValueDescriptor;
                }
                set
                {
                    stateComputationDataValueDescriptor = value;
                }
            }

            /// <summary>
            /// The component separator to use when parsing id of descriptors.
            /// </summary>
            public string ComponentSeparator
            {
                get
                {
                    return componentSeparator;
                }
                set
                {
                    componentSeparator = value;
                    // The array form is what string.Split needs; a null separator here makes the
                    // split below fall back to splitting on white space.
                    componentSeparators = new string[] { componentSeparator };
                }
            }

            /// <summary>
            /// See <see cref="StateSetterDataRetrieverBase "/>.
            /// </summary>
            public override IStateSetterRetrievedData IsDataDescriptor(IAttribute attribute)
            {
                IStateSetterRetrievedData   stateSetterRetrievedData = null;

                if (attribute != null)
                {
                    if (StateComputationDataIdDescriptor != null)
                    {
                        if (StateComputationDataValueDescriptor != null)
                        {
                            int theComponentDescriptorCount = componentDescriptors.Count;
                            if (theComponentDescriptorCount > 0)
                            {
                                // The attribute id must split into exactly one part per registered
                                // descriptor, in registration order; with ".", "Src.1.FullPath"
                                // gives three parts for three descriptors.
                                string  []  theComponents = attribute.Id.Split(componentSeparators, StringSplitOptions.None);
                                if (theComponents.Length == theComponentDescriptorCount)
                                {
                                    // Cleared before filling; a duplicate descriptor id cannot
                                    // happen because RegisterComponentDescriptor rejects one.
                                    componentDatas.Clear();

                                    bool areComponentsValid = true;
                                    for (int i = 0; i < theComponentDescriptorCount; ++ i)
                                    {
                                        IComponentDescriptor componentDescriptor = componentDescriptors[i];

                                        if (componentDescriptor.IsComponent(theComponents[i]))
                                        {
                                            object  componentData = componentDescriptor.GetComponentData(theComponents[i]);
                                            componentDatas.Add(componentDescriptor.Id, componentData);
                                        }
                                        else
                                        {
                                            areComponentsValid = false;
                                            // Stop at the first part that fails: the attribute is
                                            // not a data descriptor and null is returned.
                                            break;
                                        }
                                    }

                                    if (areComponentsValid)
                                    {
                                        string  theDataId = StateComputationDataIdDescriptor.GetDataId(attribute, componentDatas);
                                        // An empty id means "not found", so the value is not
                                        // computed.
                                        if (! string.IsNullOrEmpty(theDataId))
                                        {
                                            object  theDataValue = StateComputationDataValueDescriptor.GetDataValue(attribute, componentDatas);
                                            stateSetterRetrievedData = new StateSetterRetrievedDataDefault(theDataId, theDataValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return stateSetterRetrievedData;
            }
        }

        #region StateInternalDescriptor
        /// <summary>
        /// Represent a state internal descriptor.
        /// </summary>
        private class StateInternalDescriptor
        {
            /// <summary>
            /// Function name of <see cref="ComputeState"/>.
            /// </summary>
            private const string _FunctionNameComputeState = "ComputeState";

            /// <summary>
            /// Error message can not convert a value for state.
            /// </summary>
            private const string _ErrorMsgCanNotConvertValueForState = "{0}-{1} : can not convert a value for state \"{2}\".";

            /// <summary>
            /// Error message bad key in retrieving source value for state.
            /// </summary>
            private const string _ErrorMsgBadKeyInRetrievingSourceValue = "{0}-{1} : bad key in retrieving source value for state \"{2}\".";

            /// <summary>
            /// Error message shift overflow for state.
            /// </summary>
            private const string _ErrorMsgOverflowWhenComputingState = "{0}-{1} : overflow error when computing state \"{2}\".";

            /// <summary>
            /// Error message attribute not updated with value.
            /// </summary>
            private const string _ErrorMsgAttributeNotUpdatedWithValue = "{0}-{1} : attribute \"{2}\" update has failed with value \"{3}\".";

            private readonly IStateDescriptor userStateDescriptor = null;

            private bool stateHasChangedInternal = false;
            private bool stateHasChangedExternal = false;
            private readonly Dictionary<string, object> sourceValues = new Dictionary<string, object>();
            private readonly List<string> sourceValueIds = new List<string>();
            private readonly Dictionary<string, IParameter> sourceLinks = new Dictionary<string, IParameter>();

            /// <summary>
            /// False means the external change flag has not yet been consumed since the last
            /// ComputeState.
            /// </summary>
            private bool stateHasChangedExternalReseted = false;
            private IAttribute staticStateAttribute = null;

            /// <summary>
            /// Guards the change flags, which the ValueChanged handler can set from another thread.
            /// </summary>
            private object stateAttributeLockObject = new object();

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="userStateDescriptor">The description of the state.</param>
            public StateInternalDescriptor(IStateDescriptor userStateDescriptor)
            {
                this.userStateDescriptor = userStateDescriptor;

                // Snapshot of the source ids at construction; source parameters added to the user
                // descriptor afterwards are not copied into sourceValues.
                IDictionary<string, IParameter> theSourceParameters = UserStateDescriptor.SourceParameters;
                foreach (KeyValuePair<string, IParameter> aSourceParameter in theSourceParameters)
                {
                    sourceValues.Add(aSourceParameter.Key, null);
                    sourceValueIds.Add(aSourceParameter.Key);
                }
            }

            /// <summary>
            /// User state descriptor.
            /// </summary>
            public IStateDescriptor UserStateDescriptor
            {
                get
                {
                    return userStateDescriptor;
                }
            }

            /// <summary>
            /// Id of the state.
            /// </summary>
            public string Id
            {
                get
                {
                    return UserStateDescriptor.Id;
                }
            }

            /// <summary>
            /// Indicate if state has changed.
            /// </summary>
            public bool StateHasChanged
            {
                get
                {
                    bool stateHasChanged = false;
                    lock (stateAttributeLockObject)
                    {
                        stateHasChanged = (stateHasChangedInternal || stateHasChangedExternal);

                        // The external flag is reported once per compute cycle: the first read
                        // after ComputeState clears it, and later reads in the same cycle see only
                        // the internal flag.
                        if (! stateHasChangedExternalReseted)
                        {
                            stateHasChangedExternal = false;
                            stateHasChangedExternalReseted = true;
                        }
                    }
                    return stateHasChanged;
                }
            }

            /// <summary>
            /// Link identified source value to a parameter.
            /// </summary>
            /// <param name="sourceId">The parameter id (search key).</param>
            /// <param name="parameter">The parameter.</param>
            public void LinkSource(string sourceId, IParameter parameter)
            {
                // Indexer assignment: relinking the same source id replaces the parameter.
                sourceLinks[sourceId] = parameter;
            }

            /// <summary>
            /// Set value of parameters to NULL.
            /// </summary>
            public void InitializeForComputing()
            {
                UserStateDescriptor.InitializeForComputing();
                staticStateAttribute = UserStateDescriptor.StaticStateAttribute;
            }

            /// <summary>
            /// Start of several computing.
            /// </summary>
            public void StartComputing()
            {
                UserStateDescriptor.StartComputing();

                if (staticStateAttribute != null)
                {
                    // Subscribed for the whole computing session; EndComputing removes it. Calling
                    // StartComputing twice without EndComputing subscribes twice.
                    staticStateAttribute.ValueChanged += StateAttributeValueChangedHandler;
                }
            }

            /// <summary>
            /// End of several computing.
            /// </summary>
            public void EndComputing()
            {
                if (staticStateAttribute != null)
                {
                    staticStateAttribute.ValueChanged -= StateAttributeValueChangedHandler;
                }

                UserStateDescriptor.EndComputing();
            }

            /// <summary>
            /// Source parameters to use.
            /// </summary>
            public IDictionary<string, IParameter> SourceParameters
            {
                get
                {
                    return UserStateDescriptor.SourceParameters;
                }
            }

            /// <summary>
            /// Compute the state, fill the attribute if any.
            /// </summary>
            /// <returns>true if successful, false otherwise.</returns>
            public bool ComputeState(IDictionary<IParameter, object> globalSourceValues)
            {
                bool isComputeStateSuccessful = true;

                // Fill first so the user descriptor sees this cycle's values and knows whether any
                // is missing.
                bool theAllValueRetrieved = FillSourceValues(globalSourceValues);
                object state = null;

                try
                {
                    state = UserStateDescriptor.ComputeState(theAllValueRetrieved, sourceValues);
                }
                catch (InvalidCastException)
                {
                    string.Format(_ErrorMsgCanNotConvertValueForState,
                                  GetType().FullName, _FunctionNameComputeState, userStateDescriptor.Id);
                    isComputeStateSuccessful = false;
                }
                catch (KeyNotFoundException)
                {
                    string.Format(_ErrorMsgBadKeyInRetrievingSourceValue,
                                  GetType().FullName, _FunctionNameComputeState, userStateDescriptor.Id);
                    isComputeStateSuccessful = false;
                }
                catch (OverflowException)
                {
                    string.Format(_ErrorMsgOverflowWhenComputingState,
                                  GetType().FullName, _FunctionNameComputeState, userStateDescriptor.Id);
                    isComputeStateSuccessful = false;
                }

                // Reset before writing the attribute so the handler raised by ChangeFrom sets the
                // flags for this cycle only.
                lock (stateAttributeLockObject)
                {
                    stateHasChangedInternal = false;
                    stateHasChangedExternalReseted = false;
                }

                if (state != null)
                {
                    IAttribute theStateAttribute = staticStateAttribute;
                    if (theStateAttribute == null)
                    {
                        theStateAttribute = UserStateDescriptor.DynamicStateAttribute;
                        // Dynamic attributes get a temporary subscription only around ChangeFrom;
                        // the static one is subscribed for the whole session.
                        if (theStateAttribute != staticStateAttribute)
                        {
                            theStateAttribute.ValueChanged += StateAttributeValueChangedHandler;
                        }
                    }

                    if (theStateAttribute != null)
                    {
                        // Passing this as sender lets the handler tell its own writes (internal
                        // change) from writes by others (external).
                        bool attributeChanged = theStateAttribute.ChangeFrom(this, state);
                        if (theStateAttribute != staticStateAttribute)
                        {
                            theStateAttribute.ValueChanged -= StateAttributeValueChangedHandler;
                        }
                        if (! attributeChanged)
                        {
                            // The message is discarded; only the returned false reports the
                            // failure.
                            string.Format(CultureInfo.InvariantCulture,
                                          _ErrorMsgAttributeNotUpdatedWithValue,
                                          GetType().FullName, _FunctionNameComputeState, theStateAttribute.Id, state);
                            isComputeStateSuccessful = false;
                        }
                    }
                    else
                    {
                        lock (stateAttributeLockObject)
                        {
                            // With no attribute to write, the change flag comes from the user
                            // descriptor itself.
                            stateHasChangedInternal = UserStateDescriptor.StateHasChanged;
                        }
                    }
                }
                else
                {
                    lock (stateAttributeLockObject)
                    {
                        stateHasChangedInternal = UserStateDescriptor.StateHasChanged;
                    }
                }

                return isComputeStateSuccessful;
            }

            private bool FillSourceValues(IDictionary<IParameter, object> globalSourceValues)
            {
                bool   allValueRetrieved = true;
                foreach (string theSourceParameterId in sourceValueIds)
                {
                    // Both lookups throw KeyNotFoundException if a source id was never linked or
                    // its parameter has no global entry, which is the case for null parameters
                    // skipped in GetSourceParameters; this call runs outside the try in
                    // ComputeState.
                    IParameter sourceParameter = sourceLinks[theSourceParameterId];
                    object     sourceValue = globalSourceValues[sourceParameter];
                    // A null value marks the cycle incomplete, but the null is still stored so a
                    // stale value is not reused.
                    if (sourceValue == null)
                    {
                        allValueRetrieved = false;
                    }
                    sourceValues[theSourceParameterId] = sourceValue;
                }

                return allValueRetrieved;
            }

            private void StateAttributeValueChangedHandler(object sender, IAttribute attribute)
            {
                lock (stateAttributeLockObject)
                {
                    // Reference comparison with this, matching the sender passed to ChangeFrom.
                    if (sender == this)
                    {
                        stateHasChangedInternal = true;
                    }
                    else
                    {
                        stateHasChangedExternal = true;
                    }
                }
            }
        }
        #endregion

        #region IStateDescriptor
        /// <summary>
        /// Represent the description of a state.
        /// </summary>
        public interface IStateDescriptor
        {
            /// <summary>
            /// Id of the state.
            /// </summary>
            string Id { get; }

            /// <summary>
            /// Set value of parameters to NULL.
            /// </summary>
            void InitializeForComputing();

            /// <summary>
            /// Start of several computing.
            /// </summary>
            void StartComputing();

            /// <summary>
            /// End of several computing.
            /// </summary>
            void EndComputing();

            /// <summary>
            /// Source parameters to use.
            /// </summary>
            IDictionary<string, IParameter> SourceParameters { get; }

            /// <summary>
            /// Compute the state and return object representing the state.
            /// </summary>
            /// <param name="allValuesRetrieved">If true, all value are retrieved.</param>
            /// <param name="untypedValues">The raw source parameter, key being id of the source parameter.</param>
            /// <returns>The state, null if no state.</returns>
            object ComputeState(bool allValuesRetrieved, IDictionary<string, object> untypedValues);

            /// <summary>
            /// Indicate if state has changed.
            /// </summary>
            bool StateHasChanged { get; }

            /// <summary>
            /// The attribute that receptakes the state value (overriding <see cref="DynamicStateAttribute"/>).
            /// </summary>
            global::ParametersManager.Valorizations.Attributes.IAttribute StaticStateAttribute { get; }

            /// <summary>
            /// The attribute that receptakes the state value (overridden by <see cref="StaticStateAttribute"/>).
            /// </summary>
            global::ParametersManager.Valorizations.Attributes.IAttribute DynamicStateAttribute { get; }
        }
        #endregion

        #region StateDescriptorGenericBase
        /// <summary>
        /// Represent a generic base class for state descriptors.
        /// </summary>
        public abstract class StateDescriptorGenericBase :
            IStateDescriptor, IStateSetter
        {
            /// <summary>
            /// Function name of the constructor <see cref="StateDescriptorGenericBase"/>.
            /// </summary>
            private const string _FunctionNameStateDescriptorGenericBase = "StateDescriptorGenericBase";

            /// <summary>
            /// Function name of the method <see cref="AddSourceParameter"/>.
            /// </summary>
            private const string _FunctionNameAddSourceParameter = "AddSourceParameter";

            /// <summary>
            /// Function name of the method <see cref="AddConstant"/>.
            /// </summary>
            private const string _FunctionNameAddConstant = "AddConstant";

            /// <summary>
            /// Parameter name for id.
            /// </summary>
            private const string _ParameterNameId = "id";

            /// <summary>
            /// Error message parameter can not be null or empty.
            /// </summary>
            private const string _ErrorMsgParameterCanNotBeNullOrEmpty = "{0}-{1} : parameter \"{2}\" can not be null or empty.";

            /// <summary>
            /// Error message can not add source parameter.
            /// </summary>
            private const string _ErrorMsgCanNotAddSourceParameter = "{0}-{1} : can not add source parameter \"{2}\" with id \"{3}\".";

            /// <summary>
            /// Error message can not add constant.
            /// </summary>
            private const string _ErrorMsgCanNotAddConstant = "{0}-{1} : can not add constant \"{2}\" with id \"{3}\".";

            private readonly string id = null;
            private readonly Dictionary<string, IParameter> sourceParameters = new Dictionary<string, IParameter>();
            private readonly Dictionary<string, object> constants = new Dictionary<string, object>();
            private IAttribute staticStateAttribute = null;
            private IAttribute dynamicStateAttribute = null;

            private bool allValuesRetrieved = false;
            private bool stateHasChanged = false;

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            protected StateDescriptorGenericBase(string id)
            {
                this.id = id;
            }

            /// <summary>
            /// Set value of parameters to NULL.
            /// </summary>
            public abstract void InitializeForComputing();

            /// <summary>
            /// Start of several computing.
            /// </summary>
            public virtual void StartComputing()
            {
            }

            /// <summary>
            /// End of several computing.
            /// </summary>
            public virtual void EndComputing()
            {
            }

            /// <summary>
            /// Compute the state and return object representing the state.
            /// </summary>
            /// <param name="allValuesRetrieved">If true, all value are retrieved.</param>
            /// <param name="untypedValues">The raw source parameter, key being id of the source parameter.</param>
            /// <returns>The state, null if no state.</returns>
            public abstract object ComputeState(bool allValuesRetrieved, IDictionary<string, object> untypedValues);

            /// <summary>
            /// See <see cref="IStateDescriptor"/>.
            /// </summary>
            public string Id
            {
                get
                {
                    return id;
                }
            }

            /// <summary>
            /// See <see cref="IStateDescriptor"/>.
            /// </summary>
            public bool StateHasChanged
            {
                get
                {
                    return stateHasChanged;
                }
                protected set
                {
                    stateHasChanged = value;
                }
            }

            /// <summary>
            /// Indicate if can add a source parameter with specified id.
            /// </summary>
            /// <param name="id">Id of parameter to add.</param>
            /// <param name="parameter">The parameter to add.</param>
            /// <returns>true if can add.</returns>
            protected virtual bool CanAddSourceParameter(string id, IParameter parameter)
            {
                bool   canAdd = true;

                // A duplicate id is refused here, so the overwrite branch in AddSourceParameter
                // runs only when a subclass allows replacing.
                if (SourceParameters.ContainsKey(id))
                {
                    canAdd = false;
                }

                return canAdd;
            }

            /// <summary>
            /// Add a source parameter to the state.
            /// </summary>
            /// <param name="id">Id of parameter to add.</param>
            /// <param name="parameter">The parameter to add.</param>
            /// <returns>true if successful, false otherwise.</returns>
            public virtual bool AddSourceParameter(string id, IParameter parameter)
            {
                bool isSourceParameterAdded = false;

                if (! string.IsNullOrEmpty(id))
                {
                    if (parameter != null)
                    {
                        if (CanAddSourceParameter(id, parameter))
                        {
                            if (SourceParameters.ContainsKey(id))
                            {
                                SourceParameters[id] = parameter;
                            }
                            else
                            {
                                SourceParameters.Add(id, parameter);
                            }
                            isSourceParameterAdded = true;
                        }
                        else
                        {
                            // The message is only formatted; the caller learns of the refusal from
                            // the false return.
                            string.Format(CultureInfo.InvariantCulture,
                                          _ErrorMsgCanNotAddSourceParameter,
                                          GetType().FullName, _FunctionNameAddSourceParameter, parameter.Path, id);
                        }
                    }
                }

                return isSourceParameterAdded;
            }

            /// <summary>
            /// Indicate if can add a constant with specified id.
            /// </summary>
            /// <param name="id">Id of parameter to add.</param>
            /// <param name="untypedConstant">The constant to add.</param>
            /// <returns>true if can add.</returns>
            protected virtual bool CanAddConstant(string id, object untypedConstant)
            {
                bool   canAdd = true;

                // Same duplicate rule for constants as for source parameters.
                if (Constants.ContainsKey(id))
                {
                    canAdd = false;
                }

                return canAdd;
            }

            /// <summary>
            /// Add a constant to the state.
            /// </summary>
            /// <param name="id">Id of the constant to add.</param>
            /// <param name="untypedConstant">The constant to add.</param>
            /// <returns>true if successful, false otherwise.</returns>
            public virtual bool AddConstant(string id, object untypedConstant)
            {
                bool isConstantAdded = false;

                if (! string.IsNullOrEmpty(id))
                {
                    if (untypedConstant != null)
                    {
                        if (CanAddConstant(id, untypedConstant))
                        {
                            if (Constants.ContainsKey(id))
                            {
                                Constants[id] = untypedConstant;
                            }
                            else
                            {
                                Constants.Add(id, untypedConstant);
                            }
                            isConstantAdded = true;
                        }
                        else
                        {
                            string.Format(CultureInfo.InvariantCulture,
                                          _ErrorMsgCanNotAddConstant,
                                          GetType().FullName, _FunctionNameAddConstant, untypedConstant, id);
                        }
                    }
                }

                return isConstantAdded;
            }

            /// <summary>
            /// See <see cref="IStateDescriptor"/>.
            /// </summary>
            public IDictionary<string, IParameter> SourceParameters
            {
                get
                {
                    return sourceParameters;
                }
            }

            /// <summary>
            /// Constants.
            /// </summary>
            protected Dictionary<string, object> Constants
            {
                get
                {
                    return constants;
                }
            }

            /// <summary>
            /// See <see cref="IStateDescriptor"/>.
            /// </summary>
            public IAttribute StaticStateAttribute
            {
                get
                {
                    return staticStateAttribute;
                }

                set
                {
                    staticStateAttribute = value;
                }
            }

            /// <summary>
            /// See <see cref="IStateDescriptor"/>.
            /// </summary>
            public IAttribute DynamicStateAttribute
            {
                get
                {
                    return dynamicStateAttribute;
                }

                set
                {
                    dynamicStateAttribute = value;
                }
            }

            /// <summary>
            /// Indicate if all values required to compute state are retrieved.
            /// </summary>
            protected bool AllValuesRetrieved
            {
                get
                {
                    return allValuesRetrieved;
                }

                set
                {
                    allValuesRetrieved = value;
                }
            }
        }

        /// <summary>
        /// Represent a generic base class for state descriptors involving and and value settings.
        /// </summary>
        public abstract class StateDescriptorAndValueBase<ValueType, ResultType> : StateDescriptorGenericBase
            where ValueType : struct
        {
            /// <summary>
            /// Function name of the method <see cref="SetMaskBit"/>.
            /// </summary>
            private const string _FunctionNameSetMaskBit = "SetMaskBit";

            /// <summary>
            /// Function name of the method <see cref="ResetMaskBit"/>.
            /// </summary>
            private const string _FunctionNameResetMaskBit = "ResetMaskBit";

            /// <summary>
            /// Function name of the method <see cref="ComputeAnd"/>.
            /// </summary>
            private const string _FunctionNameComputeAnd = "ComputeAnd";

            /// <summary>
            /// Function name of the method <see cref="InitializeForComputing"/>.
            /// </summary>
            private const string _FunctionNameInitializeForComputing = "InitializeForComputing";

            /// <summary>
            /// Error message cannot cast type from/to type.
            /// </summary>
            private const string _ErrorMsgCanNotCastTypeFromToType = "{0}-{1} : can not cast type \"{2}\" from/to type \"{3}\".";

            /// <summary>
            /// Error message out of range bit index for type.
            /// </summary>
            private const string _ErrorMsgOutOfRangeBitIndexForType = "{0}-{1} : out of range bit index \"{2}\" for type \"{3}\".";

            /// <summary>
            /// Error message overflow when casting to type.
            /// </summary>
            private const string _ErrorMsgOverflowWhenCastingToType = "{0}-{1} : overflow when casting value \"{2}\" from type \"{3}\" to type \"{4}\".";

            /// <summary>
            /// Error message no value to get the bit number from.
            /// </summary>
            private const string _ErrorMsgNoValueToGetBitNumberFrom = "{0}-{1} : no value to get the bit number from.";

            /// <summary>
            /// Error message can not get value of type from.
            /// </summary>
            private const string _ErrorMsgCanNotGetValueOfTypeFrom = "{0}-{1} : can not get value of type \"{2}\" from \"{3}\".";

            /// <summary>
            /// Bitshift base value type.
            /// </summary>
            private const ulong maskShiftBaseValue = 1;

            /// <summary>
            /// Default normalized value type.
            /// </summary>
            private const ulong defaultNormalizedValue = 0;

            /// <summary>
            /// Default bit number.
            /// </summary>
            private const int _DefaultBitNumber = 0;

            /// <summary>
            /// Default struct value, so the mask is zero until set by the constructor, SetMaskBit
            /// or the bit number constant.
            /// </summary>
            private ValueType maskValue = new ValueType();
            private ValueType validationValue = new ValueType();
            private ResultType validationMatchingValue = default(ResultType);
            private ResultType validationUnmatchingValue = default(ResultType);
            private ResultType validationErrorValue = default(ResultType);

            private string sourceParameterId = "SourceParameter";
            private string bitNumberId = "BitNumber";
            private string maskValueId = "MaskValue";
            private string validationValueId = "ValidationValue";
            private string validationMatchingValueId = "ValidationMatchingValue";
            private string validationUnmatchingValueId = "ValidationUnmatchingValue";
            private string validationErrorValueId = "ValidationErrorValue";

            /// <summary>
            /// Method to give the good normalized value to the destination type.
            /// </summary>
            /// <param name="normalizedValue">The normalized value to type.</param>
            /// <returns>The value typed.</returns>
            protected abstract ValueType TypeValue(ulong normalizedValue);

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorAndValueBase(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="maskValue">The mask value.</param>
            /// <param name="validationValue">The valid value.</param>
            /// <param name="validationMatchingValue">The value if mask/source values are equals.</param>
            /// <param name="validationUnmatchingValue">The value if mask/source values are different.</param>
            /// <param name="validationErrorValue">The value when no computation has been done.</param>
            public StateDescriptorAndValueBase(string id, ValueType maskValue, ValueType validationValue,
                                        ResultType validationMatchingValue, ResultType validationUnmatchingValue,  ResultType validationErrorValue)
                :
                base(id)
            {
                MaskValue = maskValue;
                ValidationValue = validationValue;
                ValidationMatchingValue = validationMatchingValue;
                ValidationUnmatchingValue = validationUnmatchingValue;
                ValidationErrorValue = validationErrorValue;
            }

            /// <summary>
            /// Id of the source parameter.
            /// </summary>
            public string SourceParameterId
            {
                get
                {
                    return sourceParameterId;
                }
                set
                {
                    sourceParameterId = value;
                }
            }

            /// <summary>
            /// Id of the bitnumber constant.
            /// </summary>
            public string BitNumberId
            {
                get
                {
                    return bitNumberId;
                }
                set
                {
                    bitNumberId = value;
                }
            }

            /// <summary>
            /// Id of the mask value constant.
            /// </summary>
            public string MaskValueId
            {
                get
                {
                    return maskValueId;
                }
                set
                {
                    maskValueId = value;
                }
            }

            /// <summary>
            /// Id of the validation value constant.
            /// </summary>
            public string ValidationValueId
            {
                get
                {
                    return validationValueId;
                }
                set
                {
                    validationValueId = value;
                }
            }

            /// <summary>
            /// Id of the validation matching value constant.
            /// </summary>
            public string ValidationMatchingValueId
            {
                get
                {
                    return validationMatchingValueId;
                }
                set
                {
                    validationMatchingValueId = value;
                }
            }

            /// <summary>
            /// Id of the validation unmatching value constant.
            /// </summary>
            public string ValidationUnmatchingValueId
            {
                get
                {
                    return validationUnmatchingValueId;
                }
                set
                {
                    validationUnmatchingValueId = value;
                }
            }

            /// <summary>
            /// Id of the validation error value constant.
            /// </summary>
            public string ValidationErrorValueId
            {
                get
                {
                    return validationErrorValueId;
                }
                set
                {
                    validationErrorValueId = value;
                }
            }

            /// <summary>
            /// Set the source parameter.
            /// </summary>
            /// <param name="parameter">The parameter to set.</param>
            /// <returns>true if successful.</returns>
            public bool SetSourceParameter(IParameter parameter)
            {
                return AddSourceParameter(sourceParameterId, parameter);
            }

            /// <summary>
            /// Set bit mask.
            /// </summary>
            /// <param name="bitIndex">Bit index to set.</param>
            /// <returns>true if successful.</returns>
            public virtual bool SetMaskBit(int bitIndex)
            {
                bool isSuccessful = false;

                // C# masks a ulong shift count to its low 6 bits, so bitIndex 64 acts as 0 and
                // negative values wrap (-1 gives bit 63); the overflow catch below cannot catch
                // this.
                ulong bit = maskShiftBaseValue << bitIndex;
                try
                {
                    ulong theMaskValue = NormalizeValue(MaskValue);
                    theMaskValue |= bit;
                    // The narrowing casts in TypeValue are unchecked, so a bit above the value
                    // type's width is silently dropped: bit 9 on a byte mask leaves the mask
                    // unchanged and still returns true.
                    MaskValue = TypeValue(theMaskValue);
                    isSuccessful = true;
                }
                catch (InvalidCastException)
                {
                    string.Format(CultureInfo.InvariantCulture,
                                  _ErrorMsgCanNotCastTypeFromToType,
                                  GetType().FullName, _FunctionNameSetMaskBit, typeof(ValueType).FullName, typeof(ulong).FullName);
                }
                catch (OverflowException)
                {
                    string.Format(CultureInfo.InvariantCulture,
                                  _ErrorMsgOutOfRangeBitIndexForType,
                                  GetType().FullName, _FunctionNameSetMaskBit, bitIndex, typeof(ValueType).FullName);
                }

                return isSuccessful;
            }

            /// <summary>
            /// Reset bit mask.
            /// </summary>
            /// <param name="bitIndex">Bit index to reset.</param>
            /// <returns>true if successful.</returns>
            public virtual bool ResetMaskBit(int bitIndex)
            {
                bool isSuccessful = false;

                ulong bit = maskShiftBaseValue << bitIndex;
                try
                {
                    ulong theMaskValue = NormalizeValue(MaskValue);
                    // Clear the bit: mask 0b1010 with bitIndex 1 gives 0b1000.
                    theMaskValue &= ~bit;
                    MaskValue = TypeValue(theMaskValue);
                    isSuccessful = true;
                }
                catch (InvalidCastException)
                {
                    string.Format(CultureInfo.InvariantCulture,
                                  _ErrorMsgCanNotCastTypeFromToType,
                                  GetType().FullName, _FunctionNameResetMaskBit, typeof(ValueType).FullName, typeof(ulong).FullName);
                }
                catch (OverflowException)
                {
                    string.Format(CultureInfo.InvariantCulture,
                                  _ErrorMsgOutOfRangeBitIndexForType,
                                  GetType().FullName, _FunctionNameResetMaskBit, bitIndex, typeof(ValueType).FullName);
                }

                return isSuccessful;
            }

            /// <summary>
            /// The mask value.
            /// </summary>
            public ValueType MaskValue
            {
                get
                {
                    return maskValue;
                }
                set
                {
                    maskValue = value;
                }
            }

            /// <summary>
            /// The verification value.
            /// </summary>
            public ValueType ValidationValue
            {
                get
                {
                    return validationValue;
                }
                set
                {
                    validationValue = value;
                }
            }

            /// <summary>
            /// The value to return for state in case mask value and source value are matching.
            /// </summary>
            public ResultType ValidationMatchingValue
            {
                get
                {
                    return validationMatchingValue;
                }
                set
                {
                    validationMatchingValue = value;
                }
            }

            /// <summary>
            /// The value to return for state in case mask value and source value are not matching.
            /// </summary>
            public ResultType ValidationUnmatchingValue
            {
                get
                {
                    return validationUnmatchingValue;
                }
                set
                {
                    validationUnmatchingValue = value;
                }
            }

            /// <summary>
            /// The value to return for state in case no valid computation has been done (for example, if a value is missing).
            /// </summary>
            public ResultType ValidationErrorValue
            {
                get
                {
                    return validationErrorValue;
                }
                set
                {
                    validationErrorValue = value;
                }
            }

            /// <summary>
            /// Mask source value with the mask value.
            /// Comparaison with the valid value will define if the value of the state
            /// is <see cref="ValidationMatchingValue"/> if valid or <see cref="ValidationUnmatchingValue"/> in other case. 
            /// </summary>
            /// <param name="sourceValue">The source value</param>
            /// <returns>The value of the state depending on whether the mask value and source value are matching.</returns>
            protected virtual ResultType ComputeAnd(ValueType sourceValue)
            {
                // Stays at the error value when not all source values were retrieved.
                ResultType theState = ValidationErrorValue;

                if (AllValuesRetrieved)
                {
                    // Each operand falls back to 0 on a conversion error, so the comparison still
                    // runs and can report a match on defaulted values.
                    ulong   normalizedSourceValue = defaultNormalizedValue;
                    try
                    {
                        normalizedSourceValue = NormalizeValue(sourceValue);
                    }
                    catch (InvalidCastException)
                    {
                        string.Format(CultureInfo.InvariantCulture,
                                      _ErrorMsgCanNotCastTypeFromToType,
                                      GetType().FullName, _FunctionNameComputeAnd, typeof(ulong).FullName, sourceValue.GetType().FullName);
                    }
                    catch (OverflowException)
                    {
                        string.Format(CultureInfo.InvariantCulture,
                                      _ErrorMsgOverflowWhenCastingToType,
                                      GetType().FullName, _FunctionNameComputeAnd, sourceValue, sourceValue.GetType().FullName, typeof(ulong).FullName);
                    }

                    ulong   normalizedMaskValue = defaultNormalizedValue;
                    try
                    {
                        normalizedMaskValue = NormalizeValue(MaskValue);
                    }
                    catch (InvalidCastException)
                    {
                        string.Format(CultureInfo.InvariantCulture,
                                      _ErrorMsgCanNotCastTypeFromToType,
                                      GetType().FullName, _FunctionNameComputeAnd, typeof(ulong).FullName, MaskValue.GetType().FullName);
                    }
                    catch (OverflowException)
                    {
                        string.Format(CultureInfo.InvariantCulture,
                                      _ErrorMsgOverflowWhenCastingToType,
                                      GetType().FullName, _FunctionNameComputeAnd, MaskValue, MaskValue.GetType().FullName, typeof(ulong).FullName);
                    }

                    ulong   normalizedVerificationValue = defaultNormalizedValue;
                    try
                    {
                        normalizedVerificationValue = NormalizeValue(ValidationValue);
                    }
                    catch (InvalidCastException)
                    {
                        string.Format(CultureInfo.InvariantCulture,
                                      _ErrorMsgCanNotCastTypeFromToType,
                                      GetType().FullName, _FunctionNameComputeAnd, typeof(ulong).FullName, ValidationValue.GetType().FullName);
                    }
                    catch (OverflowException)
                    {
                        string.Format(CultureInfo.InvariantCulture,
                                      _ErrorMsgOverflowWhenCastingToType,
                                      GetType().FullName, _FunctionNameComputeAnd, ValidationValue, ValidationValue.GetType().FullName, typeof(ulong).FullName);
                    }

                    // Example: source 0x36, mask 0x06, validation 0x06: 0x36 & 0x06 = 0x06, so the
                    // matching value is returned.
                    ulong   theAndResultValue = normalizedSourceValue & normalizedMaskValue;
                    if (theAndResultValue == normalizedVerificationValue)
                    {
                        theState = ValidationMatchingValue;
                    }
                    else
                    {
                        theState = ValidationUnmatchingValue;
                    }
                }

                return theState;
            }

            /// <summary>
            /// Convert the value in the case of state computation.
            /// </summary>
            /// <param name="value">The value to convert.</param>
            /// <returns>The converted value.</returns>
            protected virtual ulong NormalizeValue(ValueType value)
            {
                // Convert.ToUInt64 throws OverflowException for negative signed values; the
                // unsigned subclasses never hit this.
                return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.InitializeForComputing"/>.
            /// </summary>
            public override void InitializeForComputing()
            {
                if (Constants.ContainsKey(BitNumberId))
                {
                    object bitNumberSource = Constants[BitNumberId];
                    if (bitNumberSource != null)
                    {
                        int bitNumber = _DefaultBitNumber;
                        try
                        {
                            // Parsing ToString() accepts a constant stored as a string or as any
                            // boxed integer.
                            bitNumber = int.Parse(bitNumberSource.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                        }
                        catch (ArgumentNullException)
                        {
                            string.Format(CultureInfo.InvariantCulture,
                                          _ErrorMsgNoValueToGetBitNumberFrom,
                                          GetType().FullName, _FunctionNameInitializeForComputing);
                        }
                        catch (FormatException)
                        {
                            string.Format(CultureInfo.InvariantCulture,
                                          _ErrorMsgCanNotGetValueOfTypeFrom,
                                          GetType().FullName, _FunctionNameInitializeForComputing, typeof(int).FullName, bitNumberSource);
                        }
                        catch (OverflowException)
                        {
                            string.Format(CultureInfo.InvariantCulture,
                                          _ErrorMsgOverflowWhenCastingToType,
                                          GetType().FullName, _FunctionNameInitializeForComputing, bitNumberSource, bitNumberSource.GetType().FullName, typeof(int).FullName);
                        }
                        // Runs even after a parse failure, so a bad bit number sets bit 0 of the
                        // mask.
                        SetMaskBit(bitNumber);
                    }
                }
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.StartComputing"/>.
            /// </summary>
            public override void StartComputing()
            {
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.EndComputing"/>.
            /// </summary>
            public override void EndComputing()
            {
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.CanAddSourceParameter"/>.
            /// </summary>
            protected override bool CanAddSourceParameter(string id, IParameter parameter)
            {
                bool   canAdd = true;

                // Only one source parameter is allowed: once one is set, only the same id can be
                // replaced.
                if (SourceParameters.Count > 0)
                {
                    canAdd = SourceParameters.ContainsKey(id);
                }

                return canAdd;
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.ComputeState"/>.
            /// </summary>
            public override object ComputeState(bool allValuesRetrieved, IDictionary<string, object> untypedValues)
            {
                ResultType theState = ValidationErrorValue;

                AllValuesRetrieved = allValuesRetrieved;
                if (AllValuesRetrieved)
                {
                    if (untypedValues.ContainsKey(SourceParameterId))
                    {
                        // Unboxing needs the exact boxed type; a boxed int for a byte descriptor
                        // throws InvalidCastException, which StateInternalDescriptor.ComputeState
                        // catches.
                        ValueType sourceValue = (ValueType) untypedValues[SourceParameterId];
                        theState = ComputeAnd(sourceValue);
                    }
                }

                return theState;
            }
        }

        /// <summary>
        /// Represent a state descriptor and the result is of an unsigned byte.
        /// </summary>
        public class StateDescriptorAndUnsignedByteValueBase<ResultType> : StateDescriptorAndValueBase<byte, ResultType>
        {
            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorAndUnsignedByteValueBase(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="maskValue">The mask value.</param>
            /// <param name="validationValue">The valid value.</param>
            /// <param name="validationMatchingValue">The value if mask/source values are equals.</param>
            /// <param name="validationUnmatchingValue">The value if mask/source values are different.</param>
            /// <param name="validationErrorValue">The value when no computation has been done.</param>
            public StateDescriptorAndUnsignedByteValueBase(string id, byte maskValue, byte validationValue,
                                        ResultType validationMatchingValue, ResultType validationUnmatchingValue, ResultType validationErrorValue)
                :
                base(id, maskValue, validationValue, validationMatchingValue, validationUnmatchingValue, validationErrorValue)
            {}

            /// <summary>
            /// Direct typed arithmetic instead of the ulong normalization path in the base class.
            /// </summary>
            protected override ResultType ComputeAnd(byte sourceValue)
            {
                ResultType theState = ValidationErrorValue;

                if (AllValuesRetrieved)
                {
                    // Operands are promoted to int by C#; the cast back to byte cannot lose bits
                    // since both were bytes.
                    byte   theAndResultValue = (byte) (sourceValue & MaskValue);
                    if (theAndResultValue == ValidationValue)
                    {
                        theState = ValidationMatchingValue;
                    }
                    else
                    {
                        theState = ValidationUnmatchingValue;
                    }
                }

                return theState;
            }

            protected override byte TypeValue(ulong normalizedValue)
            {
                // Unchecked narrowing: only the low 8 bits are kept, so this never throws
                // OverflowException.
                return (byte) normalizedValue;
            }
        }

        /// <summary>
        /// Represent a state descriptor and the result is of an unsigned short.
        /// </summary>
        public class StateDescriptorAndUnsignedShortValueBase<ResultType> : StateDescriptorAndValueBase<ushort, ResultType>
        {
            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorAndUnsignedShortValueBase(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="maskValue">The mask value.</param>
            /// <param name="validationValue">The valid value.</param>
            /// <param name="validationMatchingValue">The value if mask/source values are equals.</param>
            /// <param name="validationUnmatchingValue">The value if mask/source values are different.</param>
            /// <param name="validationErrorValue">The value when no computation has been done.</param>
            public StateDescriptorAndUnsignedShortValueBase(string id, ushort maskValue, ushort validationValue,
                                        ResultType validationMatchingValue, ResultType validationUnmatchingValue, ResultType validationErrorValue)
                :
                base(id, maskValue, validationValue, validationMatchingValue, validationUnmatchingValue, validationErrorValue)
            {}

            protected override ResultType ComputeAnd(ushort sourceValue)
            {
                ResultType theState = ValidationErrorValue;

                if (AllValuesRetrieved)
                {
                    ushort   theAndResultValue = (ushort) (sourceValue & MaskValue);
                    if (theAndResultValue == ValidationValue)
                    {
                        theState = ValidationMatchingValue;
                    }
                    else
                    {
                        theState = ValidationUnmatchingValue;
                    }
                }

                return theState;
            }

            protected override ushort TypeValue(ulong normalizedValue)
            {
                // Unchecked narrowing: only the low 16 bits are kept.
                return (ushort) normalizedValue;
            }
        }

        /// <summary>
        /// Represent a state descriptor and the result is of an unsigned integer.
        /// </summary>
        public class StateDescriptorAndUnsignedIntegerValueBase<ResultType> : StateDescriptorAndValueBase<uint, ResultType>
        {
            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorAndUnsignedIntegerValueBase(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="maskValue">The mask value.</param>
            /// <param name="validationValue">The valid value.</param>
            /// <param name="validationMatchingValue">The value if mask/source values are equals.</param>
            /// <param name="validationUnmatchingValue">The value if mask/source values are different.</param>
            /// <param name="validationErrorValue">The value when no computation has been done.</param>
            public StateDescriptorAndUnsignedIntegerValueBase(string id, uint maskValue, uint validationValue,
                                        ResultType validationMatchingValue, ResultType validationUnmatchingValue, ResultType validationErrorValue)
                :
                base(id, maskValue, validationValue, validationMatchingValue, validationUnmatchingValue, validationErrorValue)
            {}

            protected override ResultType ComputeAnd(uint sourceValue)
            {
                ResultType theState = ValidationErrorValue;

                if (AllValuesRetrieved)
                {
                    uint   theAndResultValue = sourceValue & MaskValue;
                    if (theAndResultValue == ValidationValue)
                    {
                        theState = ValidationMatchingValue;
                    }
                    else
                    {
                        theState = ValidationUnmatchingValue;
                    }
                }

                return theState;
            }

            protected override uint TypeValue(ulong normalizedValue)
            {
                // Unchecked narrowing: only the low 32 bits are kept.
                return (uint) normalizedValue;
            }
        }

        /// <summary>
        /// Represent a state descriptor and the result is of an unsigned long.
        /// </summary>
        public class StateDescriptorAndUnsignedLongValueBase<ResultType> : StateDescriptorAndValueBase<ulong, ResultType>
        {
            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorAndUnsignedLongValueBase(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="maskValue">The mask value.</param>
            /// <param name="validationValue">The valid value.</param>
            /// <param name="validationMatchingValue">The value if mask/source values are equals.</param>
            /// <param name="validationUnmatchingValue">The value if mask/source values are different.</param>
            /// <param name="validationErrorValue">The value when no computation has been done.</param>
            public StateDescriptorAndUnsignedLongValueBase(string id, ulong maskValue, ulong validationValue,
                                        ResultType validationMatchingValue, ResultType validationUnmatchingValue, ResultType validationErrorValue)
                :
                base(id, maskValue, validationValue, validationMatchingValue, validationUnmatchingValue, validationErrorValue)
            {}

            protected override ResultType ComputeAnd(ulong sourceValue)
            {
                ResultType theState = ValidationErrorValue;

                if (AllValuesRetrieved)
                {
                    ulong   theAndResultValue = sourceValue & MaskValue;
                    if (theAndResultValue == ValidationValue)
                    {
                        theState = ValidationMatchingValue;
                    }
                    else
                    {
                        theState = ValidationUnmatchingValue;
                    }
                }

                return theState;
            }

            protected override ulong TypeValue(ulong normalizedValue)
            {
                return normalizedValue;
            }
        }
        #endregion

        #region StateDescriptorUploadValueBase
        /// <summary>
        /// Represent a generic base class for state descriptors that uploads source value.
        /// </summary>
        public class StateDescriptorUploadValueBase<ValueType> : StateDescriptorGenericBase
            where ValueType : struct
        {
            private ValueType uploadErrorValue = new ValueType();

            private string sourceParameterId = "SourceParameter";
            private string uploadErrorValueId = "UploadErrorValue";

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorUploadValueBase(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="uploadErrorValue">The value to use in case of error (in this case, AllValueRetrieved will be set to false).</param>
            public StateDescriptorUploadValueBase(string id, ValueType uploadErrorValue)
                :
                base(id)
            {
                UploadErrorValue = uploadErrorValue;
            }

            /// <summary>
            /// Id of the source parameter.
            /// </summary>
            public string SourceParameterId
            {
                get
                {
                    return sourceParameterId;
                }
                set
                {
                    sourceParameterId = value;
                }
            }

            /// <summary>
            /// Id of the upload error value.
            /// </summary>
            public string UploadErrorValueId
            {
                get
                {
                    return uploadErrorValueId;
                }
                set
                {
                    uploadErrorValueId = value;
                }
            }

            /// <summary>
            /// Set the source parameter.
            /// </summary>
            /// <param name="parameter">The parameter to set.</param>
            /// <returns>true if successful.</returns>
            public bool SetSourceParameter(IParameter parameter)
            {
                return AddSourceParameter(sourceParameterId, parameter);
            }

            /// <summary>
            /// Retrieved value in case of error.
            /// If set, <see cref="StateDescriptorGenericBase.AllValuesRetrieved"/> is set to false.
            /// </summary>
            public ValueType UploadErrorValue
            {
                get
                {
                    return uploadErrorValue;
                }
                set
                {
                    uploadErrorValue = value;
                }
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.CanAddSourceParameter"/>.
            /// </summary>
            protected override bool CanAddSourceParameter(string id, IParameter parameter)
            {
                bool   canAdd = true;

                // Single source parameter rule, as in the mask-based descriptors.
                if (SourceParameters.Count > 0)
                {
                    canAdd = SourceParameters.ContainsKey(id);
                }

                return canAdd;
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.InitializeForComputing"/>.
            /// </summary>
            public override void InitializeForComputing()
            {
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.StartComputing"/>.
            /// </summary>
            public virtual void StartComputing()
            {
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.EndComputing"/>.
            /// </summary>
            public virtual void EndComputing()
            {
            }

            /// <summary>
            /// See <see cref="StateDescriptorGenericBase.ComputeState"/>.
            /// </summary>
            public override object ComputeState(bool allValuesRetrieved, IDictionary<string, object> untypedValues)
            {
                ValueType theState = UploadErrorValue;

                AllValuesRetrieved = allValuesRetrieved;
                if (AllValuesRetrieved)
                {
                    if (untypedValues.ContainsKey(SourceParameterId))
                    {
                        // The state is the raw source value, returned as is; the same exact-type
                        // unboxing rule applies.
                        theState = (ValueType) untypedValues[SourceParameterId];
                    }
                }

                return theState;
            }
        }

        /// <summary>
        /// Represent a down state descriptor of a unsigned byte source value.
        /// </summary>
        public class StateDescriptorUploadUnsignedByteValueDefault : StateDescriptorUploadValueBase<byte>
        {
            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorUploadUnsignedByteValueDefault(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="uploadErrorValue">The value to use in case of error (in this case, AllValueRetrieved will be set to false).</param>
            public StateDescriptorUploadUnsignedByteValueDefault(string id, byte uploadErrorValue)
                :
                base(id, uploadErrorValue)
            {}
        }

        /// <summary>
        /// Represent a down state descriptor of a unsigned short source value.
        /// </summary>
        public class StateDescriptorUploadUnsignedShortValueDefault : StateDescriptorUploadValueBase<ushort>
        {
            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorUploadUnsignedShortValueDefault(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="uploadErrorValue">The value to use in case of error (in this case, AllValueRetrieved will be set to false).</param>
            public StateDescriptorUploadUnsignedShortValueDefault(string id, ushort uploadErrorValue)
                :
                base(id, uploadErrorValue)
            {}
        }

        /// <summary>
        /// Represent a down state descriptor of a unsigned integer source value.
        /// </summary>
        public class StateDescriptorUploadUnsignedIntegerValueDefault : StateDescriptorUploadValueBase<uint>
        {
            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorUploadUnsignedIntegerValueDefault(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="uploadErrorValue">The value to use in case of error (in this case, AllValueRetrieved will be set to false).</param>
            public StateDescriptorUploadUnsignedIntegerValueDefault(string id, uint uploadErrorValue)
                :
                base(id, uploadErrorValue)
            {}
        }

        /// <summary>
        /// Represent a down state descriptor of a unsigned long source value.
        /// </summary>
        public class StateDescriptorUploadUnsignedLongValueDefault : StateDescriptorUploadValueBase<ulong>
        {
            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            public StateDescriptorUploadUnsignedLongValueDefault(string id)
                :
                base(id)
            {}

            /// <summary>
            /// Initialize a new instance.
            /// </summary>
            /// <param name="id">The state id.</param>
            /// <param name="uploadErrorValue">The value to use in case of error (in this case, AllValueRetrieved will be set to false).</param>
            public StateDescriptorUploadUnsignedLongValueDefault(string id, ulong uploadErrorValue)
                :
                base(id, uploadErrorValue)
            {}
        }
        #endregion

        #region IStateSetterDataRetriever
        /// <summary>
        /// Represent a state setter data retriever.
        /// </summary>
        public interface IStateSetterDataRetriever
        {
            /// <summary>
            /// Description parameter used.
            /// </summary>
            IParameter StateDescriptionParameter { get; set; }

            /// <summary>
            /// Retrieve data descriptor data.
            /// </summary>
            /// <param name="attribute">Attribute with values.</param>
            /// <returns>Object with data.</returns>
            IStateSetterRetrievedData IsDataDescriptor(IAttribute attribute);
        }
        #endregion

        #region IStateSetterRetrievedData
        /// <summary>
        /// Represent a state retrieved data.
        /// </summary>
        public interface IStateSetterRetrievedData
        {
            /// <summary>
            /// Value of the retrieved data.
            /// </summary>
            object DataValue { get; }

            /// <summary>
            /// ID of the retrieved data.
            /// </summary>
            string DataId { get; }
        }
        #endregion

        #region IStateSetter
        /// <summary>
        /// Represent an object interface able to set sources values for a state.
        /// </summary>
        public interface IStateSetter
        {
            /// <summary>
            /// Set a source parameter.
            /// </summary>
            /// <param name="id">The source id for the state computing.</param>
            /// <param name="parameter">The parameter.</param>
            /// <returns>true if added, otherwise false.</returns>
            bool AddSourceParameter(string id, IParameter parameter);

            /// <summary>
            /// Set a constant.
            /// </summary>
            /// <param name="id">The source id for the state computing.</param>
            /// <param name="untypedConstant">The constant.</param>
            /// <returns>true if set, otherwise false.</returns>
            bool AddConstant(string id, object untypedConstant);

            /// <summary>
            /// The attribute that receptakes the state value (overriding <see cref="IStateDescriptor.DynamicStateAttribute"/>).
            /// </summary>
            global::ParametersManager.Valorizations.Attributes.IAttribute StaticStateAttribute { set; }
        }
        #endregion

        /// <summary>
        /// Reset value of the update step counter.
        /// </summary>
        private const uint              _UpdateStepResetCount = 1;

        /// <summary>
        /// Represent the step to update states accordingly to the update cycle (1 means always).
        /// </summary>
        protected const uint            _UpdateStepAlways = 1;

        private readonly Dictionary<string, StateInternalDescriptor> stateDescriptors = new Dictionary<string, StateInternalDescriptor>();
        private readonly Dictionary<IParameter, object> sourceValues;
        private readonly List<IParameter> sourceValueParameters = new List<IParameter>();
        private readonly List<string> changedStateIds = new List<string>();

        /// <summary>
        /// Starts at 1 so with UpdateStep 1 every UpdateStates call computes.
        /// </summary>
        private uint updateStepCount = _UpdateStepResetCount;
        private uint updateStep = _UpdateStepAlways;
        private bool canUpdate = true;
        private bool isFirstUpdate = true;
        private string stateManagerId = string.Empty;

        /// <summary>
        /// Initialize a new instance.
        /// </summary>
        protected StateComputationManager()
        {
            sourceValues = new Dictionary<IParameter, object>(new DefaultParameterEqualityComparer());
        }

        /// <summary>
        /// Initialize a new instance.
        /// </summary>
        /// <param name="parameterEqualityComparer">The parameter equality comparer to pass to source values.</param>
        protected StateComputationManager(IEqualityComparer<IParameter> parameterEqualityComparer)
        {
            sourceValues = new Dictionary<IParameter, object>(parameterEqualityComparer);
        }

        /// <summary>
        /// Get get a source values dictionary from source parameter Ids, key being the Id.
        /// </summary>
        /// <param name="sourceParameterIds">Ids (key search) of source parameters to get.</param>
        /// <returns>The values, key being parameter Id.</returns>
        protected abstract IDictionary<string, object> GetSourceValues(IList<string> sourceParameterIds);

        /// <summary>
        /// Time to update.
        /// </summary>
        protected uint UpdateStep
        {
            get
            {
                return updateStep;
            }
            set
            {
                updateStep = value;
            }
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public string Id
        {
            get
            {
                return stateManagerId;
            }
            protected set
            {
                stateManagerId = value;
            }
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public IList<string> ChangedStateIds
        {
            get
            {
                return changedStateIds.AsReadOnly();
            }
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public bool CanUpdate
        {
            get
            {
                return canUpdate;
            }

            set
            {
                // Toggling CanUpdate restarts the step counter so the next compute waits a full
                // period.
                if (value != canUpdate)
                {
                    updateStepCount = _UpdateStepResetCount;
                    canUpdate = value;
                }
            }
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public bool IsFirstUpdate
        {
            get
            {
                return isFirstUpdate;
            }
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public virtual void BeforeUpdate()
        {
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public virtual void AfterUpdate()
        {
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public virtual void InitializeComputation()
        {
            foreach (StateInternalDescriptor theStateDescriptor in stateDescriptors.Values)
            {
                theStateDescriptor.InitializeForComputing();
            }

            GetSourceParameters();
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public void StartComputing()
        {
            isFirstUpdate = true;
            foreach (StateInternalDescriptor theStateDescriptor in stateDescriptors.Values)
            {
                theStateDescriptor.StartComputing();
            }
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public void EndComputing()
        {
            foreach (StateInternalDescriptor theStateDescriptor in stateDescriptors.Values)
            {
                theStateDescriptor.EndComputing();
            }
        }

        /// <summary>
        /// See <see cref="IStateComputationManager"/>
        /// </summary>
        public virtual bool UpdateStates()
        {
            bool stateUpdated = true;
            if (CanUpdate)
            {
                // Example: UpdateStep 3 computes on every third call: the counter goes 1, 2, 3,
                // computes, then resets to 1.
                if (updateStepCount >= UpdateStep)
                {
                    bool allSourceValueRetrieved = GetSourceValues();
                    bool isComputeSuccessful = ComputeStates();
                    // Both steps always run; a missing source value still lets states compute with
                    // their error values.
                    stateUpdated = (allSourceValueRetrieved && isComputeSuccessful);
                    updateStepCount = _UpdateStepResetCount;
                    isFirstUpdate = false;
                }
                else
                {
                    ++ updateStepCount;
                }
            }
            // True when updating is disabled or the cycle is skipped, so false only reports a
            // failed compute cycle.
            return stateUpdated;
        }

        /// <summary>
        /// Add a state descriptor and associated link descriptor.
        /// </summary>
        /// <param name="stateDescriptor">The state descriptor.</param>
        /// <returns>true if added.</returns>
        public bool AddStateDescriptor(IStateDescriptor stateDescriptor)
        {
            bool   isAdded = false;

            if (stateDescriptor != null)
            {
                if (! string.IsNullOrEmpty(stateDescriptor.Id))
                {
                    // Built before the duplicate check because both branches need it; its
                    // constructor reads SourceParameters now.
                    StateInternalDescriptor theStateDescriptor = new StateInternalDescriptor(stateDescriptor);

                    if (! stateDescriptors.ContainsKey(stateDescriptor.Id))
                    {
                        stateDescriptors.Add(stateDescriptor.Id, theStateDescriptor);
                        isAdded = true;
                    }
                    else
                    {
                        // Same id replaces the earlier descriptor, which is then no longer
                        // computed.
                        stateDescriptors[stateDescriptor.Id] = theStateDescriptor;
                        isAdded = true;
                    }
                }
            }

            return isAdded;
        }

        private void GetSourceParameters()
        {
            // Rebuilt from scratch so sources of replaced or re-initialized descriptors do not
            // linger.
            sourceValues.Clear();
            sourceValueParameters.Clear();

            foreach (StateInternalDescriptor aStateDescriptor in stateDescriptors.Values)
            {
                IDictionary<string, IParameter> theSourceParameters = aStateDescriptor.SourceParameters;
                foreach (KeyValuePair<string, IParameter> aSourceParameter in theSourceParameters)
                {
                    // Null parameters are skipped and never linked, which makes FillSourceValues
                    // throw for that source id.
                    if (aSourceParameter.Value != null)
                    {
                        IParameter sourceParameter = aSourceParameter.Value;

                        // New source
                        if (! sourceValues.ContainsKey(sourceParameter))
                        {
                            sourceValues.Add(sourceParameter, null);
                            sourceValueParameters.Add(sourceParameter);

                            // Each state links its own source key to the shared parameter, so one
                            // read serves every state that uses it.
                            aStateDescriptor.LinkSource(aSourceParameter.Key, sourceParameter);
                        }

                        // Already added sources with different parameter instance but same parameter
                        else
                        {
                            // Link to the stored key instance rather than the new one, so later
                            // lookups use the parameter whose value is refreshed each cycle.
                            IEqualityComparer<IParameter>  parameterEqualityComparer = sourceValues.Comparer;
                            foreach (IParameter storedSourceParameter in sourceValues.Keys)
                            {
                                if (parameterEqualityComparer.Equals(storedSourceParameter, sourceParameter))
                                {
                                    aStateDescriptor.LinkSource(aSourceParameter.Key, storedSourceParameter);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        private bool GetSourceValues()
        {
            bool   allSourceValuesRetrieved = true;

            List<string>  sourceParameterIds = new List<string>();
            foreach (IParameter aSourceValueParameter in sourceValueParameters)
            {
                sourceParameterIds.Add(aSourceValueParameter.Id);
            }
            IDictionary<string, object> untypedSourceValues = GetSourceValues(sourceParameterIds);
            if (untypedSourceValues != null)
            {
                foreach (IParameter aSourceValueParameter in sourceValueParameters)
                {
                    // The indexer throws KeyNotFoundException if the implementation omits a
                    // requested id; it must return an entry (possibly null) for every id.
                    object  untypedValue = untypedSourceValues[aSourceValueParameter.Id];
                    sourceValues[aSourceValueParameter] = untypedValue;
                    if (untypedValue == null)
                    {
                        allSourceValuesRetrieved = false;
                    }
                }
            }

            // A null dictionary from the implementation counts as success and leaves the previous
            // values in place.
            return allSourceValuesRetrieved;
        }

        private bool ComputeStates()
        {
            bool   isComputeSuccessful = true;

            // Only this cycle's changes are reported.
            changedStateIds.Clear();
            foreach (StateInternalDescriptor aStateDescriptor in stateDescriptors.Values)
            {
                bool isSuccessful = aStateDescriptor.ComputeState(sourceValues);
                isComputeSuccessful = (isComputeSuccessful && isSuccessful);
                // Read right after this state's compute so the external flag is consumed in the
                // same cycle.
                if (aStateDescriptor.StateHasChanged)
                {
                    changedStateIds.Add(aStateDescriptor.Id);
                }
            }

            return isComputeSuccessful;
        }

        /// <summary>
        /// Fill a state descriptor with datas using state setter data retriever.
        /// </summary>
        /// <param name="stateSetter">State descriptor to fill.</param>
        /// <param name="descriptionParameter">Description parameter which id will be parsed.</param>
        /// <param name="sourceDataRetriever">Source data retriever.</param>
        /// <param name="constantDataRetriever">Constant data retriever.</param>
        /// <param name="targetDataRetriever">Target (report to) data retriever.</param>
        /// <returns>true if successful.</returns>
        public static bool _FillDatas(IStateSetter stateSetter, IParameter descriptionParameter,
                                           IStateSetterDataRetriever sourceDataRetriever, IStateSetterDataRetriever constantDataRetriever, IStateSetterDataRetriever targetDataRetriever)
        {
            bool   isSuccessful = false;

            if (stateSetter != null)
            {
                if (descriptionParameter != null)
                {
                    if (sourceDataRetriever != null)
                    {
                        sourceDataRetriever.StateDescriptionParameter = descriptionParameter;
                    }
                    if (constantDataRetriever != null)
                    {
                        constantDataRetriever.StateDescriptionParameter = descriptionParameter;
                    }
                    if (targetDataRetriever != null)
                    {
                        targetDataRetriever.StateDescriptionParameter = descriptionParameter;
                    }

                    // Success by default; any failing attribute below sets it to false, and a
                    // later success keeps that failure.
                    isSuccessful = true;

                    IDictionary<string, IExtendedAttribute> theAttributes = descriptionParameter.GetAttributes();
                    if (theAttributes != null)
                    {
                        // Each attribute is tried as source, then constant, then target; the first
                        // retriever that recognises it wins.
                        foreach (IExtendedAttribute   aAttribute in theAttributes.Values)
                        {
                            bool   stop = false;

                            // Is the attribute a source parameter attribute
                            if (sourceDataRetriever != null)
                            {
                                IStateSetterRetrievedData  stateSetterRetrievedData = sourceDataRetriever.IsDataDescriptor(aAttribute);
                                if (stateSetterRetrievedData != null)
                                {
                                    if (! string.IsNullOrEmpty(stateSetterRetrievedData.DataId))
                                    {
                                        IParameter  sourceParameter = stateSetterRetrievedData.DataValue as IParameter;
                                        if (sourceParameter != null)
                                        {
                                            isSuccessful &= stateSetter.AddSourceParameter(stateSetterRetrievedData.DataId, sourceParameter);
                                        }
                                        else
                                        {
                                            isSuccessful = false;
                                        }
                                    }
                                    else
                                    {
                                        isSuccessful = false;
                                    }
                                    stop = true;
                                }
                            }

                            // Is the attribute a constant attribute
                            if (! stop)
                            {
                                if (constantDataRetriever != null)
                                {
                                    IStateSetterRetrievedData  stateSetterRetrievedData = constantDataRetriever.IsDataDescriptor(aAttribute);
                                    if (stateSetterRetrievedData != null)
                                    {
                                        if (! string.IsNullOrEmpty(stateSetterRetrievedData.DataId))
                                        {
                                            if (stateSetterRetrievedData.DataValue != null)
                                            {
                                                isSuccessful &= stateSetter.AddConstant(stateSetterRetrievedData.DataId, stateSetterRetrievedData.DataValue);
                                            }
                                            else
                                            {
                                                isSuccessful = false;
                                            }
                                        }
                                        else
                                        {
                                            isSuccessful = false;
                                        }
                                        stop = true;
                                    }
                                }
                            }

                            // Is the attribute the state attribute
                            if (! stop)
                            {
                                if (targetDataRetriever != null)
                                {
                                    IStateSetterRetrievedData  stateSetterRetrievedData = targetDataRetriever.IsDataDescriptor(aAttribute);
                                    if (stateSetterRetrievedData != null)
                                    {
                                        if (! string.IsNullOrEmpty(stateSetterRetrievedData.DataId))
                                        {
                                            IAttribute targetAttribute = stateSetterRetrievedData.DataValue as IAttribute;
                                            if (targetAttribute != null)
                                            {
                                                // A target is assigned without changing
                                                // isSuccessful, so an earlier failure stays.
                                                stateSetter.StaticStateAttribute = targetAttribute;
                                            }
                                            else
                                            {
                                                isSuccessful = false;
                                            }
                                        }
                                        else
                                        {
                                            isSuccessful = false;
                                        }
                                        stop = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return isSuccessful;
        }
    }
}
