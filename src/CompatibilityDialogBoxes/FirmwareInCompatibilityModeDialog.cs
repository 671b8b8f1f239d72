/*
 * Dialog box showing a firmware incompatibility message, whose text is passed in through
 * SetUserData after the designer code has built the label and icon.
 */
using System;
using System.Windows.Forms;

using GUILibraryInterfaces.DialogBox;


namespace ATV71Dtm.Drive.DeviceServices.Common.src.CompatibilityDialogBoxes
{
    public partial class FirmwareInCompatibilityModeDialog : PSDialogBoxStandard
    {
        public FirmwareInCompatibilityModeDialog()
        {
            InitializeComponent();
        }

        public override void SetUserData(params Object[] userData)
        {
            base.SetUserData(userData);
            if (userData != null)
            {
                if (userData.Length > 0)
                {
                    // Only the first argument is displayed; any further arguments still reach the
                    // base class but are not used here.
                    lblFirmwareIncompatibility.Text = userData[0].ToString();
                }
            }
        }
    }
}
