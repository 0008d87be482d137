using System.Windows.Controls;

namespace Launcher.Theme
{
    /// <summary>
    /// Interaction logic for GearsControl.xaml
    /// </summary>
    public partial class GearsControl : UserControl
    {
        /// <summary>
        /// Only loads the control's markup; no properties or handlers of its own.
        /// </summary>
        public GearsControl()
        {
            InitializeComponent();
        }
    }
}
