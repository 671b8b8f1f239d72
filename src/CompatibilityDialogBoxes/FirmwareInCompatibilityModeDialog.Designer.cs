namespace ATV71Dtm.Drive.DeviceServices.Common.src.CompatibilityDialogBoxes
{
    partial class FirmwareInCompatibilityModeDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FirmwareInCompatibilityModeDialog));
            this.lblFirmwareIncompatibility = new System.Windows.Forms.Label();
            this.resultPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.resultPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // lblFirmwareIncompatibility
            // 
            this.lblFirmwareIncompatibility.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFirmwareIncompatibility.Location = new System.Drawing.Point(70, 12);
            this.lblFirmwareIncompatibility.Name = "lblFirmwareIncompatibility";
            this.lblFirmwareIncompatibility.Size = new System.Drawing.Size(361, 113);
            this.lblFirmwareIncompatibility.TabIndex = 1;
            this.lblFirmwareIncompatibility.Tag = "";
            // 
            // resultPictureBox
            // 
            this.resultPictureBox.AccessibleName = "";
            this.resultPictureBox.BackColor = System.Drawing.Color.Transparent;
            this.resultPictureBox.ErrorImage = null;
            this.resultPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("resultPictureBox.Image")));
            this.resultPictureBox.Location = new System.Drawing.Point(15, 12);
            this.resultPictureBox.Name = "resultPictureBox";
            this.resultPictureBox.Size = new System.Drawing.Size(49, 50);
            this.resultPictureBox.TabIndex = 1;
            this.resultPictureBox.TabStop = false;
            this.resultPictureBox.Tag = "";
            // 
            // FirmwareInCompatibilityModeDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.resultPictureBox);
            this.Controls.Add(this.lblFirmwareIncompatibility);
            this.DialogBoxStyle = default(GUILibraryInterfaces.DialogBox.DialogBoxStyle);
            this.Name = "FirmwareInCompatibilityModeDialog";
            this.PSBackColor.AttributeName = "";
            this.PSBackColor.AttributeType = "";
            this.PSBackColor.Operation = default(GUILibraryInterfaces.Common.PropertyModel.OperationValue);
            this.PSVisible.AttributeName = "";
            this.PSVisible.AttributeType = "";
            this.PSVisible.Operation = default(GUILibraryInterfaces.Common.PropertyModel.OperationValue);
            this.PSWidgetIdentifer.AttributeName = "";
            this.PSWidgetIdentifer.AttributeType = "";
            this.PSWidgetIdentifer.Operation = default(GUILibraryInterfaces.Common.PropertyModel.OperationValue);
            this.Size = new System.Drawing.Size(437, 175);
            this.Controls.SetChildIndex(this.lblFirmwareIncompatibility, 0);
            this.Controls.SetChildIndex(this.resultPictureBox, 0);
            ((System.ComponentModel.ISupportInitialize)(this.resultPictureBox)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label lblFirmwareIncompatibility;
        private System.Windows.Forms.PictureBox resultPictureBox;
    }
}
