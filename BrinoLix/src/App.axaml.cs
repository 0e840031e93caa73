using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System.Reflection;
using S3LocalServer.Store.Rennono;

namespace BrinoLix;

public class App : Application
{
    internal static System.Threading.EventWaitHandle? Raise { get; set; }

    private WindowGateway? _gateway;
    private TokensWindow? _window;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The double-clicked copy is the one that runs at sign-in, so the one the user sees
            // is always the one that comes back - whether that follows a Downloads folder, a
            // versioned install folder, or wherever else they have run it from
            Autostart.Allowed = true;
            // Allowed must be set first: every Autostart method checks Available, so without it
            // this call would return without touching the sign-in entry.
            Autostart.FollowThisCopy();

            _gateway = new WindowGateway(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? new WindowsGatewayService() : null);
            _window = new TokensWindow(_gateway, async () =>
            {
                // The gateway is disposed before Shutdown, so it is stopped before the app exits.
                await _gateway.DisposeAsync();
                desktop.Shutdown();
            });

            // Close keeps it in the tray
            _window.KeepInTray = true;

            // Always in the tray: the app keeps running after the window is closed,
            // and this is how you reach it again.
            var icon = new TrayIcon
            {
                Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
                    new Uri("avares://" + typeof(App).Assembly.GetName().Name + "/Assets/s3gateway.ico"))),
                ToolTipText = BuildInfo.Title,
            };
            icon.Clicked += (_, _) => ShowTokens();

            TrayIcon.SetIcons(this, new TrayIcons { icon });

            // A second copy of the app asks this one to wake up: bring the window to the front
            if (Raise != null)
            {
                // Copied to a local so the thread keeps waiting on the handle that existed now,
                // even if the property is changed later.
                var raise = Raise;
                new System.Threading.Thread(() =>
                {
                    // Each signal is handed to the UI thread with Post, because the window may
                    // only be touched from there.
                    while (raise.WaitOne())
                        Avalonia.Threading.Dispatcher.UIThread.Post(ShowTokens);
                })
                { IsBackground = true, Name = "Raise" }.Start();
            }

            // Posted, not awaited, because this method is not async. The gateway starts on the UI
            // thread once initialization has returned.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                await _gateway.StartAsync();

                // Nothing to do has no token; a problem (the port is taken) must be said too
                if (_gateway.Tokens().Count == 0 || _gateway.Problem != null)
                    ShowTokens();
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ShowTokens()
    {
        // Refresh comes before Show, so the window never shows stale tokens.
        _window!.Refresh();
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }
}
