using System.Windows.Controls;

namespace Zenvatix.Apps.ZenvatixCommissioningTool.Views
{
    public partial class MatterView : UserControl
    {
        public MatterView()
        {
            InitializeComponent();
        }
    }
}
