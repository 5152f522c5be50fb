/*
 * Starts the program. With --register-host or --unregister-host it only sets up or removes the
 * browser connector and exits with the result, opening no window. Otherwise it creates the shared
 * services, starts listening to the browser connector and shows the main window; closing that
 * window stops both, saving running downloads so they continue at the next start.
 */
using System.Windows;
using SelroRex.Core;

namespace SelroRex.App;

/// <summary>The desktop program: the connector's command line, or the main window.</summary>
public partial class App : Application
{
    private AppServices? _services;
    private IpcServer? _ipc;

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
        _ipc = new IpcServer(new BrowserMessageHandler(_services, ShowOfferAsync).HandleAsync);
        _ipc.Start();
        MainWindow = new MainWindow(_services);
        MainWindow.Show();
    }

    /// <summary>Called by the main window as it closes.</summary>
    public void OnMainClosed()
    {
        _ipc?.Stop();
        _services?.Manager.Shutdown();
        Shutdown();
    }

    /// <summary>Opens an offer window on the UI thread; its decision arrives when it closes, and it
    /// closes as Cancel when the connector goes away first.</summary>
    private Task<OfferDecision> ShowOfferAsync(OfferRequest request, Func<DownloadItem, Task<string?>> check, CancellationToken gone) =>
        Dispatcher.InvokeAsync(() =>
        {
            var done = new TaskCompletionSource<OfferDecision>();
            var window = new OfferWindow(_services!, request, check);
            var closeWhenGone = gone.Register(() => window.Dispatcher.BeginInvoke(window.Close));
            window.Closed += (_, _) =>
            {
                closeWhenGone.Dispose();
                done.TrySetResult(window.Decision);
            };
            window.Show();
            window.Activate();
            return done.Task;
        }).Task.Unwrap();
}
