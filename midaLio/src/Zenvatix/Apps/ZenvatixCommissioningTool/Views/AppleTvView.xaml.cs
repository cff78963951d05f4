using System.Windows.Controls;

namespace Zenvatix.Apps.ZenvatixCommissioningTool.Views
{
    /// <summary>
    /// Interaction logic for AppleTvView.xaml
    /// </summary>
    public partial class AppleTvView : UserControl
    {
        /// <summary>
        /// Builds the controls declared in AppleTvView.xaml; the control defines no behaviour of
        /// its own.
        /// </summary>
        public AppleTvView()
        {
            InitializeComponent();
        }
    }
}
