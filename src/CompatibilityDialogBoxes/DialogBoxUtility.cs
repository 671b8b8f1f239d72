/*
 * Declares two enumerations, one of dialog results and one of button combinations, with no
 * behaviour of its own.
 */
using System.Windows.Forms;

namespace ATV71Dtm.Drive.DeviceServices.Common.src.CompatibilityDialogBoxes
{
	public static class DialogBoxUtility
	{
		#region Enums

		public enum DialogBoxResult
		{
			Cancel,
			Continue,
			/// <summary>
			/// Ignore and OK share this one value, so a caller cannot tell them apart.
			/// </summary>
			IgnoreOrOK,
			Help,
		}

		public enum DialogBoxStyle
		{
			OK,
			OKHelp,
			IgnoreCancel,
			IgnoreCancelHelp,
			ContinueIgnoreCancel,
			ContinueIgnoreCancelHelp,
		}

		#endregion

	}
}
