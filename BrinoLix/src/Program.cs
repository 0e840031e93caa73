using Avalonia;
using Avalonia.Controls;
using S3LocalServer.Store.Rennono;

namespace BrinoLix;

/// <summary>
/// Starts the window, once per session: a second launch asks the first
/// instance to show its window and leaves.
/// </summary>
internal static class Program
{
    /// <summary>
    /// What <c>AllowSetForegroundWindow</c> takes when any process may take
    /// the foreground.
    /// </summary>
    private const int AnyProcess = -1;

    // Lets the first instance bring its window to the front when a second
    // launch asks for it.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [STAThread]
    public static void Main(string[] args)
    {
        var product = WindowGateway.Product.Descriptor;

        // The tokens file is protected with the product's own entropy.
        S3LocalServer.Infrastructure.GatewayTokens.Entropy = product.TokensEntropy;

        // A second instance opens nothing: the first holds the mutex and the
        // window.
        System.Threading.Mutex? instance = null;
        if (OperatingSystem.IsWindows())
        {
            // With initiallyOwned set, first is true only for the process that created the mutex,
            // and that process owns it. Local\ scopes it to this session.
            instance = new System.Threading.Mutex(true, @"Local\" + product.ServiceName, out var first);

            // The second instance asks for the window, so the reader who
            // launches the app again sees the settings appear instead of
            // silence.
            var raise = new System.Threading.EventWaitHandle(
                false, System.Threading.EventResetMode.AutoReset, @"Local\" + product.ServiceName + ".Raise");
            if (!first)
            {
                // Lets the first instance, woken just below, bring its window to the front despite
                // Windows' foreground rules.
                AllowSetForegroundWindow(AnyProcess);
                // Auto-reset: one waiting instance is woken, and the signal clears itself.
                raise.Set();

                return;
            }

            App.Raise = raise;
        }

        try
        {
            // With OnExplicitShutdown, closing the window does not end the process; the app has to
            // shut itself down.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        finally
        {
            // Released on the same thread that took it. Off Windows there is no mutex to release.
            instance?.ReleaseMutex();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
