namespace ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager
{
	/// <summary>
	/// Type des sécurisations.
	/// </summary>
	public enum ParameterSafetyType
	{
		/// <summary>
		/// No conversion has been done.
		/// Sorte du paramètre inconnue.
		/// </summary>
		Unknown,

		/// <summary>
		/// Monitoring parameter.
		/// Sorte du paramètre de surveillance.
		/// </summary>
		Monitoring,

		/// <summary>
		/// Setting parameter.
		/// Sorte du paramètre de réglage.
		/// </summary>
		Setting,

		/// <summary>
		/// Configuration parameter.
		/// Sorte du paramètre de configuration.
		/// </summary>
		Configuration,

		/// <summary>
		/// Command parameter.
		/// Sorte du paramètre de commande.
		/// </summary>
		Command,

		/// <summary>
		/// Identification parameter.
		/// Sorte du paramètre d'identification.
		/// </summary>
		Identification,
	}
}
