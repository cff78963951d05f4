/*
 * A WPF user control whose constructor only loads the layout declared in its XAML markup.
 */
using System.Windows.Controls;

namespace midaLio;

public sealed partial class ContentPanel : UserControl
{
    public ContentPanel()
    {
        InitializeComponent();
    }
}
