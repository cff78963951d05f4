using System;
using System.Windows;
using System.Windows.Controls;

namespace midaLio
{
    public sealed class PasswordWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        private bool contentLoaded;

        public PasswordWindow()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (base.DataContext != null)
                ((SshSettings)base.DataContext).Password = ((System.Windows.Controls.PasswordBox)sender).Password;
        }

        private void OnOkClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            base.DialogResult = true;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.3.0")]
        public void InitializeComponent()
        {
            if (this.contentLoaded)
                return;
            this.contentLoaded = true;
            var resourceLocator = new System.Uri(midaLio.StringDecoder.Decode(""), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.3.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int i, object target)
        {
            switch (i)
            {
                case 1:
                    ((System.Windows.Controls.PasswordBox)target).PasswordChanged += new RoutedEventHandler(this.OnPasswordChanged);
                    break;
                case 2:
                    ((System.Windows.Controls.Primitives.ButtonBase)(System.Windows.Controls.Button)target).Click += new RoutedEventHandler(this.OnOkClicked);
                    break;
                default:
                    this.contentLoaded = true;
                    break;
            }
        }
    }
}
