using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace midaLio
{
    public sealed class ActivationWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        private readonly ActivationService activationService;
        private bool contentLoaded;

        public ActivationWindow(ActivationService service)
        {
            InitializeComponent();
            this.activationService = service;
            base.DataContext = service;
            base.Loaded += new RoutedEventHandler(this.OnLoaded);
            base.Closed += new EventHandler(this.OnClosed);
        }

        private void OnCloseClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            base.Close();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.3.0")]
        public void InitializeComponent()
        {
            if (this.contentLoaded)
                return;
            this.contentLoaded = true;
            var resourceLocator = new System.Uri(midaLio.StringDecoder.Decode(""), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.3.0")]
        internal Delegate CreateHandler(Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.3.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int num, object target)
        {
            if (num == 1)
                ((System.Windows.Controls.Primitives.ButtonBase)(Button)target).Click += new RoutedEventHandler(this.OnCloseClicked);
            else
                this.contentLoaded = true;
        }

        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            await this.activationService.f();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            this.activationService.Dispose();
        }
    }
}
