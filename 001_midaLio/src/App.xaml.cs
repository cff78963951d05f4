using System.Windows;

namespace midaLio
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new MainWindow2 { DataContext = new MainViewModel() };
            MainWindow.Show();
        }
    }
}
