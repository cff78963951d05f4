/*
 * Code-behind for the startup user control; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zenvatix.Apps.ZenvatixCommissioningTool.Views
{
    public partial class StartupView : UserControl
    {
        public StartupView()
        {
            InitializeComponent();
        }
    }
}
