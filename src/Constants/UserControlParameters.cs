using System;

namespace ATV71Dtm.Common.Constants.DeviceService
{
    /// <summary>
    /// The result of applying one user control parameter, as published in the UserControlParameters
    /// XML: its code, the value applied, the last error and its message, and its lock status.
    /// </summary>
    public class UserControlParameters
    {
        /// <summary>The codes of lastError.</summary>
        public static class LastErrorCodes
        {
            public const string ParameterIsReadOnly = "ParameterIsReadOnly";
            public const string ParameterDoesNotExists = "ParameterDoesNotExists";
            public const string ParameterValueisOutOfRange = "ParameterValueisOutOfRange";
        }

        public string ParameterCode { get; set; }

        public string ParameterValue { get; set; }

        public string LastError { get; set; }

        public string LastErrorMessage { get; set; }

        /// <summary>The lock status: the text given with the parameter, or a boolean.</summary>
        public object ParameterLockStatus { get; set; }
    }
}
