//------------------------------------------------------------------------------
// Strongly typed access to the library's own strings (src/Properties/Resource.resx),
// written in the form of a Visual Studio generated resource class.
//------------------------------------------------------------------------------

namespace ATV71Dtm.Drive.DeviceServices.Common.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// A strongly typed resource class for looking up the library's localized strings.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Runtime.CompilerServices.CompilerGenerated]
    internal static class Resource
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        /// <summary>The cached ResourceManager instance used by this class.</summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new ResourceManager(
                        "ATV71Dtm.Drive.DeviceServices.Common.Properties.Resource",
                        typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>Overrides the current thread's CurrentUICulture for all lookups through this class.</summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>Header of a parameter configuration confirmation.</summary>
        internal static string ADC_PARAM_CONFIG_HEADER
        {
            get { return ResourceManager.GetString("ADC_PARAM_CONFIG_HEADER", resourceCulture); }
        }

        /// <summary>Continuous DC injection will be disabled.</summary>
        internal static string DCINJECTION_DISABLE
        {
            get { return ResourceManager.GetString("DCINJECTION_DISABLE", resourceCulture); }
        }

        /// <summary>Continuous motor fluxing will be disabled.</summary>
        internal static string FLU_DISABLE
        {
            get { return ResourceManager.GetString("FLU_DISABLE", resourceCulture); }
        }

        /// <summary>The drive's firmware does not match the device configuration; the drive will be disconnected.</summary>
        internal static string FWC_STMT_CONNECTED_INCONSISTENT
        {
            get { return ResourceManager.GetString("FWC_STMT_CONNECTED_INCONSISTENT", resourceCulture); }
        }

        /// <summary>The upload from the drive failed.</summary>
        internal static string UPLOAD_FAILED
        {
            get { return ResourceManager.GetString("UPLOAD_FAILED", resourceCulture); }
        }
    }
}
