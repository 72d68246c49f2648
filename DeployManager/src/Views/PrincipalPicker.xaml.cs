using System.Windows;
using System.Windows.Controls;

namespace DeployManager.Views
{
    /// <summary>
    /// Interaction logic for PrincipalPicker.xaml
    /// </summary>
    public partial class PrincipalPicker : UserControl
    {
        /// <summary>
        /// Loads the controls and bindings declared in the XAML half of this partial class.
        /// </summary>
        public PrincipalPicker()
        {
            InitializeComponent();
        }
    }
}
