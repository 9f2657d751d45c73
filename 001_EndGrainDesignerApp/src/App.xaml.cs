using System.Windows;

namespace EndGrainDesigner.App;

public partial class App : Application
{
    private void App_OnStartup(object sender, StartupEventArgs e) => new MainWindow().Show();
}
