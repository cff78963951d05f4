using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace midaLio
{
    public sealed partial class OnboardingWindow : System.Windows.Window
    {
        private readonly CommissioningViewModel activationService;

        public OnboardingWindow(CommissioningViewModel service)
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

        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            await this.activationService.InitializeAsync();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            this.activationService.Dispose();
        }
    }
}
