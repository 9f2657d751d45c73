using System.Windows;
using System.Windows.Threading;

namespace EndGrainDesigner.App;

public partial class App : Application
{
    private void App_OnStartup(object sender, StartupEventArgs e) => new MainWindow().Show();

    /// <summary>
    /// An error the window did not catch goes to logs/crash.log, and the window stays open.
    /// </summary>
    private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MainWindowViewModel.LogExceptionForDiagnostics(e.Exception, (MainWindow?.DataContext as MainWindowViewModel)?.Project.RepeatBlock);
        e.Handled = true;
    }
}
