using ParametersManager.Valorizations;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager
{
    /// <summary>
    /// Class defining static constants used to identify ATV71 drive parameters model and data element path.
    /// </summary>
    public class ConstantValues
    {
        /// <summary>
        /// Identifier of the <see cref="ParametersManager.Data.IParametersManager"/> managing drive parameters.
        /// </summary>
        public const string _DriveParametersParametersManagerId = "ATV71#DEV#Drive#DeviceModule.CD.ParameterModel";

        /// <summary>
        /// Identifier of the <see cref="ParametersManager.Valorizations.Models.IModel"/> item containing the drive parameters.
        /// </summary>
        public const string _DriveParametersModelId = "DeviceParameters";

        /// <summary>
        /// Identifier of the <see cref="ParametersManager.Valorizations.Models.Configurations.IConfiguration"/> item containing the drive parameters RAM configuration.
        /// </summary>
        public const string _DriveParametersRamConfigurationId = "RAM";

        /// <summary>
        /// Path to the <see cref="ParametersManager.Valorizations.IData"/> set containing the drive parameters RAM configuration.
        /// </summary>
        public readonly static string _DriveParametersRamFullPath;

        /// <summary>
        /// Runs once before first use of the type. The consts are inlined where used, but this
        /// readonly path is computed here from the three ids, so changing any id changes the path.
        /// </summary>
        static ConstantValues()
        {
            // The MDL and CFG nodes repeat the ids written literally in
            // StateSetterFaultSourceParameterRetriever's path format. Changing the ids here does
            // not update that literal.
            _DriveParametersRamFullPath = ElementPath._CreatePathFromNodes(_DriveParametersParametersManagerId, ElementPath._CreateNode("MDL", _DriveParametersModelId), ElementPath._CreateNode("CFG", _DriveParametersRamConfigurationId));
        }
    }
}
