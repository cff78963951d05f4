using System.Windows;
using System.Windows.Controls;

namespace midaLio
{
    /// <summary>
    /// Interaction logic for PageView.xaml
    /// </summary>
    public sealed partial class PageView : UserControl
    {
        public PageView()
        {
            InitializeComponent();
        }
    }
}
