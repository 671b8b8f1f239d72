using System.Collections.Generic;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
	/// <summary>
	/// Représente un gestionnaire de calcul des états du variateur courant.
	/// </summary>
	public interface IStateComputationManager
	{
		/// <summary>
		/// Obtient l'id du gestionnaire de calcul des états du variateur.
		/// </summary>
		string Id
		{
			get;
		}

		/// <summary>
		/// Obtient un état indiquant si le calcul est le premier.
		/// </summary>
		bool IsFirstUpdate
		{
			get;
		}

		/// <summary>
		/// Obtient la liste des ids des états ayant évolués.
		/// </summary>
		IList<string> ChangedStateIds
		{
			get;
		}

		/// <summary>
		/// Initialise le calcul des états.
		/// </summary>
		void InitializeComputation();

		/// <summary>
		/// Démarre le calcul de l'état.
		/// </summary>
		void StartComputing();

		/// <summary>
		/// Termine le calcul de l'état.
		/// </summary>
		void EndComputing();

		/// <summary>
		/// Effectue les opérations avant de mettre à jour des états de l'appareil courant.
		/// </summary>
		void BeforeUpdate();

		/// <summary>
		/// Effectue les opérations après l'actualisation des états du variateur.
		/// </summary>
		void AfterUpdate();

		/// <summary>
		/// Obtient un état indiquant si il est possible d'effectuer la mise à jour d'un des états du
		/// variateur de l'application.
		/// </summary>
		bool CanUpdate
		{
			get;
		}

		/// <summary>
		/// Mets à jour l'un des états du variateur de l'application.
		/// </summary>
		/// <returns><see langword="true"/> si un état a été modifié, <see langword="false"/> sinon.</returns>
		bool UpdateStates();
	}
}
