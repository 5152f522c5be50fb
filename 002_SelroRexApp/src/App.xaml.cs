/*
 * Starts the program. With --register-host or --unregister-host it only sets up or removes the
 * browser connector and exits with the result, opening no window. Otherwise it creates the shared
 * services and shows the main window; closing that window stops the download list, saving running
 * downloads so they continue at the next start.
 */
using System.Windows;
using SelroRex.Core;

namespace SelroRex.App;

public partial class App : Application
{
    private AppServices? _services;

    /// <summary>The running application, typed so windows can reach <see cref="OnMainClosed"/>.</summary>
    public static new App Current => (App)Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--register-host"))
        {
            Shutdown(NativeHostRegistration.RegisterCli());
            return;
        }
        if (e.Args.Contains("--unregister-host"))
        {
            Shutdown(NativeHostRegistration.UnregisterCli());
            return;
        }

        _services = new AppServices();
        MainWindow = new MainWindow(_services);
        MainWindow.Show();
    }

    /// <summary>Called by the main window as it closes.</summary>
    public void OnMainClosed()
    {
        _services?.Manager.Shutdown();
        Shutdown();
    }
}
