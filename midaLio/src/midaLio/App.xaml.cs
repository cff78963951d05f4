using System.IO;
using System.Windows;
using Serilog;

namespace midaLio
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // the log file that MainViewModel.SaveLogsCommand reads, named by the same expressions
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.Decode("/49gOxeotOnFjTQZFaSt6dmQfTUUoK7nird7NRY="), StringDecoder.Decode("xoxzKQ=="));
            string logName = StringDecoder.Decode("xoxzdw==") + DateTime.Now.ToString(StringDecoder.Decode("05ptIzeEpOQ=")) + StringDecoder.Decode("");
            Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(appDataPath, logName)).CreateLogger();
            MainWindow = new MainWindow { DataContext = new MainViewModel() };
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
