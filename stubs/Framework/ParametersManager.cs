// Stand-in for the DTM framework's parameters manager: a parameter model (models,
// configurations, groups, parameters and typed attributes addressed by element paths), its
// data types, and a loader that fills a model from a plain text description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ArchitectureLayer.Architecture;
using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Descriptors.DataTypes.Enums;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace ParametersManager.Descriptors.DataTypes
{
    /// <summary>Type of an attribute's value: converts what it receives to its own type.</summary>
    public interface IDataType
    {
        Type ValueType { get; }
        object Convert(object value);
        object Parse(string text);
        string Format(object value);
    }

    public class DataType<T> : IDataType
    {
        public Type ValueType { get { return typeof(T); } }

        public virtual object Convert(object value)
        {
            if (value is string)
            {
                return Parse((string)value);
            }
            return System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public virtual object Parse(string text)
        {
            return System.Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
        }

        public virtual string Format(object value)
        {
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class UInt16Type : DataType<UInt16> { }
    public class Int16Type : DataType<Int16> { }
    public class UInt32Type : DataType<UInt32> { }
    public class Int32Type : DataType<Int32> { }
    public class RegisterDataTypeTemplate<T> : DataType<T> { }

    public static class Mixed
    {
        public class MixedType<T> : DataType<T> { }
    }

    public class TextType : DataType<string>
    {
        public override object Convert(object value)
        {
            return value == null ? null : Format(value);
        }

        public override object Parse(string text)
        {
            return text;
        }
    }

    public class BooleanType : DataType<bool>
    {
        public override object Parse(string text)
        {
            string trimmed = text.Trim();
            return trimmed == "1" || String.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase);
        }

        public override string Format(object value)
        {
            return (bool)value ? "true" : "false";
        }
    }

    /// <summary>Holds any object as it is given (lists, documents).</summary>
    public class ObjectType : DataType<object>
    {
        public override object Convert(object value)
        {
            return value;
        }

        public override object Parse(string text)
        {
            return text;
        }
    }
}

namespace ParametersManager.Descriptors.DataTypes.Enums
{
    public abstract class AbstractEnumType : IDataType
    {
        public abstract IDataType GetInternalType();
        public abstract Type ValueType { get; }
        public abstract object Convert(object value);
        public abstract object Parse(string text);
        public abstract string Format(object value);
    }

    /// <summary>Numeric values of internal type <typeparamref name="T"/> named by codes.</summary>
    public class EnumType<T> : AbstractEnumType where T : IComparable
    {
        private readonly DataType<T> internalType = (DataType<T>)(typeof(T) == typeof(UInt16) ? new UInt16Type()
            : typeof(T) == typeof(Int16) ? new Int16Type()
            : typeof(T) == typeof(UInt32) ? new UInt32Type()
            : typeof(T) == typeof(Int32) ? (object)new Int32Type() : new DataType<T>());
        private readonly List<KeyValuePair<string, T>> possibleValues = new List<KeyValuePair<string, T>>();

        public EnumType(IEnumerable<KeyValuePair<string, T>> possibleValues)
        {
            this.possibleValues.AddRange(possibleValues);
        }

        public override IDataType GetInternalType() { return internalType; }
        public override Type ValueType { get { return typeof(T); } }

        public string GetCodeFromPossibleValue(T value)
        {
            foreach (KeyValuePair<string, T> possibleValue in possibleValues)
            {
                if (possibleValue.Value.CompareTo(value) == 0)
                {
                    return possibleValue.Key;
                }
            }
            return null;
        }

        public override object Convert(object value)
        {
            return value is string ? Parse((string)value) : internalType.Convert(value);
        }

        public override object Parse(string text)
        {
            foreach (KeyValuePair<string, T> possibleValue in possibleValues)
            {
                if (possibleValue.Key == text.Trim())
                {
                    return possibleValue.Value;
                }
            }
            return internalType.Parse(text);
        }

        public override string Format(object value)
        {
            return GetCodeFromPossibleValue((T)value) ?? internalType.Format(value);
        }
    }
}

namespace ParametersManager.Valorizations
{
    public interface IElement
    {
        string Id { get; }
        /// <summary>Path inside the parameters manager, without its id.</summary>
        string Path { get; }
        /// <summary>Id of the parameters manager holding the element.</summary>
        string PMId { get; }
        IElement Parent { get; }
    }

    /// <summary>A node of the model tree: "TYPE#id", below its parent.</summary>
    public abstract class Element : IElement
    {
        private readonly List<Element> children = new List<Element>();
        private readonly Element parent;

        protected Element(string nodeType, string id, Element parent, string pmId)
        {
            NodeType = nodeType;
            Id = id;
            this.parent = parent;
            PMId = pmId;
        }

        public string NodeType { get; private set; }
        public string Id { get; private set; }
        public string PMId { get; private set; }
        public IElement Parent { get { return parent; } }

        public string Path
        {
            get
            {
                string node = ElementPath._CreateNode(NodeType, Id);
                return parent == null ? node : parent.Path + ElementPath._Separator + node;
            }
        }

        public Element FindChild(string nodeType, string id)
        {
            lock (children)
            {
                return children.FirstOrDefault(child => child.NodeType == nodeType && child.Id == id);
            }
        }

        public IList<TChild> ChildrenOf<TChild>(string nodeType) where TChild : class
        {
            lock (children)
            {
                return children.Where(child => child.NodeType == nodeType).Select(child => child as TChild).ToList();
            }
        }

        public Element GetOrAddChild(string nodeType, string id)
        {
            lock (children)
            {
                Element child = FindChild(nodeType, id);
                if (child == null)
                {
                    child = CreateChild(nodeType, id);
                    children.Add(child);
                }
                return child;
            }
        }

        private Element CreateChild(string nodeType, string id)
        {
            switch (nodeType)
            {
                case ElementPath._ConfigurationNode: return new Configuration(id, this, PMId);
                case ElementPath._GroupNode: return new Group(id, this, PMId);
                case ElementPath._ParameterNode: return new Parameter(id, this, PMId);
                case ElementPath._AttributeNode: return new ValueAttribute(id, this, PMId);
            }
            throw new ArgumentException("unknown node type " + nodeType);
        }

        /// <summary>Adds (or redefines) an attribute of the class its data type calls for.</summary>
        public ValueAttribute AddAttribute(string id, IDataType dataType, object value)
        {
            lock (children)
            {
                ValueAttribute attribute = FindChild(ElementPath._AttributeNode, id) as ValueAttribute;
                if (attribute == null)
                {
                    attribute = dataType is AbstractEnumType ? new ParametersManager.Valorizations.Attributes.Enum.EnumValueAttribute(id, this, PMId)
                        : dataType is Mixed.MixedType<UInt16> ? new ParametersManager.Valorizations.Attributes.Mixed.UInt16MixedAttribute(id, this, PMId)
                        : dataType is Mixed.MixedType<Int16> ? new ParametersManager.Valorizations.Attributes.Mixed.Int16MixedAttribute(id, this, PMId)
                        : new ValueAttribute(id, this, PMId);
                    children.Add(attribute);
                }
                attribute.Define(dataType, value);
                return attribute;
            }
        }

        public IExtendedAttribute GetAttribute(string id)
        {
            return FindChild(ElementPath._AttributeNode, id) as IExtendedAttribute;
        }

        public IDictionary<string, IExtendedAttribute> GetAttributes()
        {
            return ChildrenOf<IExtendedAttribute>(ElementPath._AttributeNode).ToDictionary(attribute => attribute.Id);
        }
    }

    /// <summary>Builds and splits element paths: nodes "TYPE#id" joined by '|'.</summary>
    public static class ElementPath
    {
        public const string _Separator = "|";
        public const string _ModelNode = "MDL", _ConfigurationNode = "CFG", _GroupNode = "GRP", _ParameterNode = "PRM", _AttributeNode = "ATB";

        public static string _CreateNode(string nodeType, string id)
        {
            return nodeType + "#" + id;
        }

        public static string _CreatePathFromNodes(params string[] nodes)
        {
            return String.Join(_Separator, nodes.Where(node => !String.IsNullOrEmpty(node)));
        }

        public static string _ConcatenatePaths(string path, string otherPath)
        {
            return _CreatePathFromNodes(path, otherPath);
        }

        public static string _GetFirstNode(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return null;
            }
            int separator = path.IndexOf(_Separator, StringComparison.Ordinal);
            return separator < 0 ? path : path.Substring(0, separator);
        }

        public static string _RemoveFirstNode(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return null;
            }
            int separator = path.IndexOf(_Separator, StringComparison.Ordinal);
            return separator < 0 ? String.Empty : path.Substring(separator + 1);
        }

        /// <summary>Resolves a full path (parameters manager id first) through the kernel's elements.</summary>
        public static IElement GetElement(string fullPath, IKernel kernel)
        {
            string parametersManagerId = _GetFirstNode(fullPath);
            ParametersManager.Architecture.ParametersManagerBrick parametersManager = kernel == null ? null
                : kernel.ElementsProvider.GetElement(parametersManagerId ?? String.Empty) as ParametersManager.Architecture.ParametersManagerBrick;
            return parametersManager == null ? null : parametersManager.GetElement(_RemoveFirstNode(fullPath));
        }

        public static IAttribute GetExistingAttribute(string fullPath, IKernel kernel)
        {
            return GetElement(fullPath, kernel) as IAttribute;
        }

        public static IAttribute GetAttribute(string fullPath, IKernel kernel)
        {
            return GetExistingAttribute(fullPath, kernel);
        }
    }
}

namespace ParametersManager.Valorizations.Attributes
{
    public delegate void AttributeValueChangedHandler(object sender, IAttribute attribute);

    public interface IAttribute : IElement
    {
        IDataType DataType { get; }
        event AttributeValueChangedHandler ValueChanged;
        object AsObject();
        string AsString();
        bool AsBoolean();
        string AsDisplayedValue();
        string AsHexString();
        bool ChangeFrom(object sender, object value);
        bool ChangeFromString(object sender, string value);
        bool ChangeFromHexString(object sender, string value);
    }

    /// <summary>An attribute of a parameter; its properties are the parameter's other attributes.</summary>
    public interface IExtendedAttribute : IAttribute
    {
        IAttribute GetProperty(string propertyName);
    }

    public class ValueAttribute : Element, IExtendedAttribute
    {
        private readonly object valueLock = new object();
        private object value;

        public ValueAttribute(string id, Element parent, string pmId)
            : base(ElementPath._AttributeNode, id, parent, pmId)
        {
            DataType = new ObjectType();
        }

        public IDataType DataType { get; private set; }
        public event AttributeValueChangedHandler ValueChanged;

        internal void Define(IDataType dataType, object initialValue)
        {
            DataType = dataType;
            value = initialValue;
        }

        public object AsObject()
        {
            lock (valueLock) { return value; }
        }

        public string AsString()
        {
            object current = AsObject();
            return current == null ? null : DataType.Format(current);
        }

        public string AsDisplayedValue()
        {
            return AsString();
        }

        public bool AsBoolean()
        {
            object current = AsObject();
            if (current is bool)
            {
                return (bool)current;
            }
            if (current is string)
            {
                return (bool)new BooleanType().Parse((string)current);
            }
            return current != null && System.Convert.ToInt64(current, CultureInfo.InvariantCulture) != 0;
        }

        /// <summary>The value's bit pattern, in hexadecimal.</summary>
        public string AsHexString()
        {
            object current = AsObject();
            if (current == null)
            {
                return null;
            }
            switch (Type.GetTypeCode(current.GetType()))
            {
                case TypeCode.Int16: return ((UInt16)(Int16)current).ToString("X", CultureInfo.InvariantCulture);
                case TypeCode.Int32: return ((UInt32)(Int32)current).ToString("X", CultureInfo.InvariantCulture);
                case TypeCode.Boolean: return (bool)current ? "1" : "0";
                default: return System.Convert.ToUInt64(current, CultureInfo.InvariantCulture).ToString("X", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Converts the value to the attribute's type and keeps it: true when accepted. ValueChanged
        /// is raised, with the sender, only when the kept value differs from the former one.
        /// </summary>
        public bool ChangeFrom(object sender, object newValue)
        {
            object converted;
            try
            {
                converted = newValue == null ? null : DataType.Convert(newValue);
            }
            catch (Exception exception)
            {
                if (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
                {
                    return false;
                }
                throw;
            }
            bool changed;
            lock (valueLock)
            {
                changed = !Equals(value, converted);
                value = converted;
            }
            AttributeValueChangedHandler handler = ValueChanged;
            if (changed && handler != null)
            {
                handler(sender, this);
            }
            return true;
        }

        public bool ChangeFromString(object sender, string text)
        {
            return ChangeFrom(sender, text);
        }

        /// <summary>Takes the hexadecimal bit pattern of a value of the attribute's type.</summary>
        public bool ChangeFromHexString(object sender, string hexText)
        {
            UInt64 pattern;
            if (!UInt64.TryParse(hexText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pattern))
            {
                return false;
            }
            Type valueType = DataType.ValueType;
            object typed;
            if (valueType == typeof(Int16)) typed = unchecked((Int16)pattern);
            else if (valueType == typeof(Int32)) typed = unchecked((Int32)pattern);
            else if (valueType == typeof(bool)) typed = pattern != 0;
            else typed = pattern;
            return ChangeFrom(sender, typed);
        }

        public IAttribute GetProperty(string propertyName)
        {
            Element owner = Parent as Element;
            return owner == null ? null : owner.GetAttribute(propertyName);
        }
    }
}

namespace ParametersManager.Valorizations.Attributes.Enum
{
    /// <summary>An attribute whose values are named by codes.</summary>
    public interface IEnumerableAttribute : IAttribute
    {
    }

    public class EnumValueAttribute : ValueAttribute, IEnumerableAttribute
    {
        public EnumValueAttribute(string id, Element parent, string pmId)
            : base(id, parent, pmId)
        {
        }
    }
}

namespace ParametersManager.Valorizations.Attributes.Mixed
{
    /// <summary>Attributes of mixed data types, 16 bits unsigned and signed.</summary>
    public class UInt16MixedAttribute : ValueAttribute
    {
        public UInt16MixedAttribute(string id, Element parent, string pmId)
            : base(id, parent, pmId)
        {
        }
    }

    public class Int16MixedAttribute : ValueAttribute
    {
        public Int16MixedAttribute(string id, Element parent, string pmId)
            : base(id, parent, pmId)
        {
        }
    }
}

namespace ParametersManager.Valorizations.Parameters
{
    public interface IParameter : IElement
    {
        IExtendedAttribute GetAttribute(string attributeId);
        IDictionary<string, IExtendedAttribute> GetAttributes();
    }

    public class Parameter : Element, IParameter
    {
        public Parameter(string id, Element parent, string pmId)
            : base(ElementPath._ParameterNode, id, parent, pmId)
        {
        }
    }
}

namespace ParametersManager.Valorizations.Groups
{
    public interface IGroup : IElement
    {
        IExtendedAttribute GetAttribute(string attributeId);
        IList<IParameter> GetParameters();
        IList<IGroup> GetSubgroups();
    }

    public class Group : Element, IGroup
    {
        public Group(string id, Element parent, string pmId)
            : base(ElementPath._GroupNode, id, parent, pmId)
        {
        }

        private readonly List<IParameter> members = new List<IParameter>();

        /// <summary>The group's parameters: its own, then the members it names from its configuration.</summary>
        public IList<IParameter> GetParameters()
        {
            List<IParameter> parameters = ChildrenOf<IParameter>(ElementPath._ParameterNode).ToList();
            lock (members) { parameters.AddRange(members); }
            return parameters;
        }

        public void AddMember(IParameter parameter)
        {
            lock (members) { members.Add(parameter); }
        }

        public IList<IGroup> GetSubgroups()
        {
            return ChildrenOf<IGroup>(ElementPath._GroupNode);
        }
    }
}

namespace ParametersManager.Valorizations.Configurations
{
    public interface IConfiguration : IElement
    {
        IExtendedAttribute GetAttribute(string attributeId);
        IParameter GetParameter(string parameterId);
        IList<IParameter> GetParameters();
        IConfiguration GetSubConfiguration(string configurationId);
        IGroup GetGroup(string groupId);
    }

    public class Configuration : Element, IConfiguration
    {
        public Configuration(string id, Element parent, string pmId)
            : base(ElementPath._ConfigurationNode, id, parent, pmId)
        {
        }

        public IParameter GetParameter(string parameterId)
        {
            return FindChild(ElementPath._ParameterNode, parameterId) as IParameter;
        }

        public IList<IParameter> GetParameters()
        {
            return ChildrenOf<IParameter>(ElementPath._ParameterNode);
        }

        public IConfiguration GetSubConfiguration(string configurationId)
        {
            return FindChild(ElementPath._ConfigurationNode, configurationId) as IConfiguration;
        }

        public IGroup GetGroup(string groupId)
        {
            return FindChild(ElementPath._GroupNode, groupId) as IGroup;
        }
    }
}

namespace ParametersManager.Valorizations.Model
{
    public interface IModel : IElement
    {
        IConfiguration GetConfiguration(string configurationId);
        IList<IConfiguration> GetConfigurations();
        /// <summary>A group of the model, searched in its configurations.</summary>
        IGroup GetGroup(string groupId);
    }

    public class Model : Element, IModel
    {
        public Model(string id, string pmId)
            : base(ElementPath._ModelNode, id, null, pmId)
        {
        }

        public IConfiguration GetConfiguration(string configurationId)
        {
            return FindChild(ElementPath._ConfigurationNode, configurationId) as IConfiguration;
        }

        public IList<IConfiguration> GetConfigurations()
        {
            return ChildrenOf<IConfiguration>(ElementPath._ConfigurationNode);
        }

        public IGroup GetGroup(string groupId)
        {
            return GetConfigurations().Select(configuration => configuration.GetGroup(groupId)).FirstOrDefault(group => group != null);
        }
    }
}

namespace ParametersManager.Architecture
{
    /// <summary>What a device sees of its parameters manager.</summary>
    public interface IParametersManagerPort
    {
        IElement GetElement(string relativePath);
        IAttribute GetAttribute(string relativePath);
        IModel GetModel(string modelId);
        IList<IModel> GetModels();
    }

    /// <summary>
    /// A parameters manager: its models, reached by paths relative to it. <see cref="Load"/> fills
    /// them from lines "path [name:type=value ...]", where path is relative
    /// ("MDL#m|CFG#c|PRM#p"), missing nodes are created, and type is UInt16, Int16, UInt32, Int32,
    /// Register&lt;T&gt;, Mixed&lt;T&gt;, Text, Boolean, Object or Enum&lt;T&gt;(CODE=n,...);
    /// a value may be quoted. On a group, "members=A,B" adds the parameters A and B of its
    /// configuration to it. Empty lines and lines starting with "//" are skipped.
    /// </summary>
    public class ParametersManagerBrick : IParametersManagerPort
    {
        private const string _MembersToken = "members=";
        /// <summary>The port handed to devices: the brick itself, unless a derived brick has its own.</summary>
        public IParametersManagerPort parameterManagerPort;

        private readonly List<Model> models = new List<Model>();

        public ParametersManagerBrick(string id)
        {
            Id = id;
            parameterManagerPort = this;
        }

        public string Id { get; private set; }

        public IModel GetModel(string modelId)
        {
            lock (models) { return models.FirstOrDefault(model => model.Id == modelId); }
        }

        public IList<IModel> GetModels()
        {
            lock (models) { return models.Cast<IModel>().ToList(); }
        }

        public IElement GetElement(string relativePath)
        {
            if (String.IsNullOrEmpty(relativePath))
            {
                return null;
            }
            Element element = null;
            foreach (string node in relativePath.Split(ElementPath._Separator[0]))
            {
                string[] parts = node.Split(new[] { '#' }, 2);
                if (parts.Length != 2)
                {
                    return null;
                }
                element = element == null
                    ? (parts[0] == ElementPath._ModelNode ? GetModel(parts[1]) as Element : null)
                    : element.FindChild(parts[0], parts[1]);
                if (element == null)
                {
                    return null;
                }
            }
            return element;
        }

        public IAttribute GetAttribute(string relativePath)
        {
            return GetElement(relativePath) as IAttribute;
        }

        public void Load(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal))
                {
                    continue;
                }
                List<string> tokens = Tokenize(line);
                Element element = GetOrAddElement(tokens[0]);
                foreach (string token in tokens.Skip(1))
                {
                    if (token.StartsWith(_MembersToken, StringComparison.Ordinal))
                    {
                        IElement configuration = element;
                        while (!(configuration is IConfiguration))
                        {
                            configuration = configuration.Parent;
                        }
                        foreach (string parameterId in token.Substring(_MembersToken.Length).Split(','))
                        {
                            ((Group)element).AddMember(((IConfiguration)configuration).GetParameter(parameterId));
                        }
                        continue;
                    }
                    int colon = token.IndexOf(':');
                    int equal = token.IndexOf('=', Math.Max(colon, token.IndexOf(')')) + 1);
                    IDataType dataType = ParseDataType(token.Substring(colon + 1, equal - colon - 1));
                    element.AddAttribute(token.Substring(0, colon), dataType, dataType.Parse(token.Substring(equal + 1)));
                }
            }
        }

        private Element GetOrAddElement(string relativePath)
        {
            Element element = null;
            foreach (string node in relativePath.Split(ElementPath._Separator[0]))
            {
                string[] parts = node.Split(new[] { '#' }, 2);
                if (element == null)
                {
                    element = GetModel(parts[1]) as Element;
                    if (element == null)
                    {
                        Model model = new Model(parts[1], Id);
                        lock (models) { models.Add(model); }
                        element = model;
                    }
                }
                else
                {
                    element = element.GetOrAddChild(parts[0], parts[1]);
                }
            }
            return element;
        }

        private static List<string> Tokenize(string line)
        {
            List<string> tokens = new List<string>();
            StringBuilder token = new StringBuilder();
            bool quoted = false;
            foreach (char character in line)
            {
                if (character == '"')
                {
                    quoted = !quoted;
                }
                else if (char.IsWhiteSpace(character) && !quoted)
                {
                    if (token.Length > 0)
                    {
                        tokens.Add(token.ToString());
                        token.Clear();
                    }
                }
                else
                {
                    token.Append(character);
                }
            }
            if (token.Length > 0)
            {
                tokens.Add(token.ToString());
            }
            return tokens;
        }

        private static IDataType ParseDataType(string name)
        {
            switch (name)
            {
                case "UInt16": return new UInt16Type();
                case "Int16": return new Int16Type();
                case "UInt32": return new UInt32Type();
                case "Int32": return new Int32Type();
                case "Register<UInt16>": return new RegisterDataTypeTemplate<UInt16>();
                case "Register<Int16>": return new RegisterDataTypeTemplate<Int16>();
                case "Register<UInt32>": return new RegisterDataTypeTemplate<UInt32>();
                case "Register<Int32>": return new RegisterDataTypeTemplate<Int32>();
                case "Mixed<UInt16>": return new Mixed.MixedType<UInt16>();
                case "Mixed<Int16>": return new Mixed.MixedType<Int16>();
                case "Mixed<UInt32>": return new Mixed.MixedType<UInt32>();
                case "Mixed<Int32>": return new Mixed.MixedType<Int32>();
                case "Text": return new TextType();
                case "Boolean": return new BooleanType();
                case "Object": return new ObjectType();
            }
            if (name.StartsWith("Enum<", StringComparison.Ordinal))
            {
                int close = name.IndexOf('>');
                string internalType = name.Substring(5, close - 5);
                IEnumerable<string[]> codes = name.Substring(close + 2, name.Length - close - 3).Split(',').Select(code => code.Split('='));
                switch (internalType)
                {
                    case "UInt16": return new EnumType<UInt16>(codes.Select(code => new KeyValuePair<string, UInt16>(code[0], UInt16.Parse(code[1], CultureInfo.InvariantCulture))));
                    case "Int16": return new EnumType<Int16>(codes.Select(code => new KeyValuePair<string, Int16>(code[0], Int16.Parse(code[1], CultureInfo.InvariantCulture))));
                    case "Int32": return new EnumType<Int32>(codes.Select(code => new KeyValuePair<string, Int32>(code[0], Int32.Parse(code[1], CultureInfo.InvariantCulture))));
                }
            }
            throw new FormatException("unknown data type " + name);
        }
    }
}
