using System.Windows;

namespace welvanix.core.configuration.iis.ui;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public sealed partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
    }
}
