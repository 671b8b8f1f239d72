// Stand-in for the framework's GUI library: a plain Windows Forms dialog base with the property objects its designer files set.
using System.Windows.Forms;

namespace GUILibraryInterfaces.Common.PropertyModel
{
    /// <summary>How a widget property is bound to a parameter model attribute.</summary>
    public enum OperationValue
    {
        None,
        Equal,
        NotEqual
    }

    /// <summary>A widget property bound to a parameter model attribute (only kept, not evaluated).</summary>
    public class PropertyBinding
    {
        public string AttributeName { get; set; }
        public string AttributeType { get; set; }
        public OperationValue Operation { get; set; }
    }
}

namespace GUILibraryInterfaces.DialogBox
{
    using GUILibraryInterfaces.Common.PropertyModel;

    public enum DialogBoxStyle
    {
        OK,
        OKCancel,
        YesNo
    }

    /// <summary>Plain Windows Forms dialog base: keeps the user data and the style, closes with OK.</summary>
    public class PSDialogBoxStandard : Form
    {
        private readonly PropertyBinding psBackColor = new PropertyBinding();
        private readonly PropertyBinding psVisible = new PropertyBinding();
        private readonly PropertyBinding psWidgetIdentifer = new PropertyBinding();

        public PSDialogBoxStandard()
        {
            Button okButton = new Button();
            okButton.Name = "okButton";
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            okButton.Dock = DockStyle.Bottom;
            okButton.Click += (sender, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(okButton);
            AcceptButton = okButton;
        }

        public object[] UserData { get; private set; }

        public DialogBoxStyle DialogBoxStyle { get; set; }

        public PropertyBinding PSBackColor { get { return psBackColor; } }

        public PropertyBinding PSVisible { get { return psVisible; } }

        public PropertyBinding PSWidgetIdentifer { get { return psWidgetIdentifer; } }

        public virtual void SetUserData(params object[] userData)
        {
            UserData = userData;
        }
    }
}
