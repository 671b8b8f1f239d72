// Stand-in for the framework's multi-configuration parameters manager: the drive parameters of
// the RAM configuration hold the values of the active configuration (Conf0 to Conf2); switching
// the active configuration keeps the values of the former one and brings back those of the new.
using System;
using System.Collections.Generic;
using System.Linq;
using ParametersManager.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Model;

namespace Ps2ParametersManager
{
    public interface IPs2ParametersManagerPort : IParametersManagerPort
    {
        bool SetActiveConfiguration(Ps2ParametersManagerBrick.eConfId configurationId);
        Ps2ParametersManagerBrick.eConfId GetActiveConfiguration();
        /// <summary>Keeps the values of the named configuration (RAM) as those of the active configuration.</summary>
        void UpdateRAMParameterValuesToActiveGp(string configurationId);
        /// <summary>Brings the kept values of the active configuration back into RAM.</summary>
        void UpdateOperateSettingsRAMParameter();
    }

    /// <summary>Tells the parameters manager whether a value change comes from an upload, and for which configuration.</summary>
    public interface IGPInhibateGPUpdate
    {
        bool InhibateGPUpdate { get; }
        Ps2ParametersManagerBrick.eConfId? ConfId { get; }
    }

    /// <summary>The port of a multi-configuration parameters manager, as devices see it.</summary>
    public class Ps2ParametersManagerPort : IPs2ParametersManagerPort
    {
        private readonly Ps2ParametersManagerBrick brick;

        public Ps2ParametersManagerPort(Ps2ParametersManagerBrick brick)
        {
            this.brick = brick;
        }

        public IElement GetElement(string relativePath) { return brick.GetElement(relativePath); }
        public IAttribute GetAttribute(string relativePath) { return brick.GetAttribute(relativePath); }
        public IModel GetModel(string modelId) { return brick.GetModel(modelId); }
        public IList<IModel> GetModels() { return brick.GetModels(); }
        public bool SetActiveConfiguration(Ps2ParametersManagerBrick.eConfId configurationId) { return brick.SetActiveConfiguration(configurationId); }
        public Ps2ParametersManagerBrick.eConfId GetActiveConfiguration() { return brick.GetActiveConfiguration(); }
        public void UpdateRAMParameterValuesToActiveGp(string configurationId) { brick.UpdateRAMParameterValuesToActiveGp(configurationId); }
        public void UpdateOperateSettingsRAMParameter() { brick.UpdateOperateSettingsRAMParameter(); }
    }

    public class Ps2ParametersManagerBrick : ParametersManagerBrick, IPs2ParametersManagerPort
    {
        public enum eConfId
        {
            Conf0 = 0,
            Conf1 = 1,
            Conf2 = 2,
            RAM = 3,
        }

        private const string _ValuesModelId = "DeviceParameters", _ValuesConfigurationId = "RAM", _ValueAttributeId = "Value";
        private readonly Dictionary<eConfId, Dictionary<string, object>> storedValues = new Dictionary<eConfId, Dictionary<string, object>>();
        private eConfId activeGPId = eConfId.Conf0;

        public Ps2ParametersManagerBrick(string id)
            : base(id)
        {
            parameterManagerPort = new Ps2ParametersManagerPort(this);
        }

        public eConfId ActiveGPId
        {
            get { lock (storedValues) { return activeGPId; } }
        }

        public eConfId GetActiveConfiguration()
        {
            return ActiveGPId;
        }

        /// <summary>Keeps the values of the active configuration and shows those of the new one (RAM shows them as they are).</summary>
        public bool SetActiveConfiguration(eConfId configurationId)
        {
            lock (storedValues)
            {
                if (configurationId == activeGPId || configurationId == eConfId.RAM)
                {
                    return true;
                }
                UpdateRAMParameterValuesToActiveGp(_ValuesConfigurationId);
                activeGPId = configurationId;
                UpdateOperateSettingsRAMParameter();
                return true;
            }
        }

        public void UpdateRAMParameterValuesToActiveGp(string configurationId)
        {
            lock (storedValues)
            {
                storedValues[activeGPId] = ValueAttributes().ToDictionary(attribute => attribute.Parent.Id, attribute => attribute.AsObject());
            }
        }

        public void UpdateOperateSettingsRAMParameter()
        {
            lock (storedValues)
            {
                Dictionary<string, object> values;
                if (storedValues.TryGetValue(activeGPId, out values))
                {
                    foreach (IAttribute attribute in ValueAttributes())
                    {
                        object value;
                        if (values.TryGetValue(attribute.Parent.Id, out value))
                        {
                            attribute.ChangeFrom(this, value);
                        }
                    }
                }
            }
        }

        private IEnumerable<IAttribute> ValueAttributes()
        {
            IModel model = GetModel(_ValuesModelId);
            IConfiguration configuration = model == null ? null : model.GetConfiguration(_ValuesConfigurationId);
            return configuration == null ? Enumerable.Empty<IAttribute>()
                : configuration.GetParameters().Select(parameter => (IAttribute)parameter.GetAttribute(_ValueAttributeId)).Where(attribute => attribute != null).ToList();
        }
    }
}
