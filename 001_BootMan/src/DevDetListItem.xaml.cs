using System.Windows.Controls;

namespace BootMan
{
    /// <summary>
    /// One name/value row of an identity block or preset profile.
    /// </summary>
    public partial class DevDetListItem : UserControl
    {
        public DevDetListItem(string name, string value)
        {
            this.InitializeComponent();
            detName.Text = name;
            detValue.Text = value;
        }

        public void setValueString(string value)
        {
            detValue.Text = value;
        }
    }
}
