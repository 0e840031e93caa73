using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using S3LocalServer;
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Store.Rennono;

/// <summary>
/// Lets the window speak to the one gateway running inside it, whether it
/// serves because someone turned it on here (<see cref="StartAsync" />) or
/// because the same executable is serving as the service
/// (<see cref="Program.Main" />). One is all there is, so the handler and
/// the token list speak about the same process.
/// </summary>
/// <param name="contentRoot">The same content root the serving host uses, so the
/// token list it reads is the one the host watches.</param>
public sealed class WindowGateway(string contentRoot, IGatewayService? service = null) : IAsyncDisposable
{
    internal const string Web = "Rennono";
    internal const string? Mark = null;

    /// <summary>The product the gateway serves: its host, its token list and its option section.</summary>
    internal static readonly IGatewayProduct Product = new S3LocalServer.Storage.Rennono.RennonoProduct();

    /// <summary>Where the tokens are kept in the settings: "Settings &gt; Account &gt; S3 gateway".</summary>
    internal static readonly string[] TokenPage =
    [
        "Settings",
        "Account",
        "S3 gateway",
    ];

    private readonly string _contentRoot = contentRoot;
    private WebApplication? _app;
    private string? _problem;
    /// <summary>
    /// Set only when the window found the service serving. It is what lets FollowServiceAsync hand
    /// the gateway back to the window once that service leaves.
    /// </summary>
    private bool _servedElsewhere;

    /// <summary>The machine-level service the host keeps the gateway running as, held to follow it.</summary>
    public IGatewayService? Service { get; } = service;

    /// <summary>The loopback port the gateway listens on, or <c>null</c> while it does not serve.</summary>
    public int? Port { get; private set; }
    /// <summary>True while this window's host is serving.</summary>
    public bool Serving => _app is not null;
    /// <summary>True while the window is setting the service up or taking it down.</summary>
    public bool Switching { get; private set; }

    /// <summary>Why nothing is served right now, or <c>null</c> when things are as the reader chose.</summary>
    public string? Problem
    {
        get
        {
            var service = ServiceStatus;
            // While the service is ours, the stored reason is ignored: only a stopped service
            // counts as a problem.
            if (service is { Ours: true })
            {
                if (service.State == ServiceState.Stopped)
                {
                    return "The Windows service for your tokens is set up but not running, so nothing serves them. " +
                           "Windows starts it with the computer; if it stays like this, start " +
                           Product.Descriptor.ServiceDisplayName + " in Windows' Services.";
                }

                // Serving, followed by the window's timer: the one-shot attempt that
                // failed at launch says nothing about what holds now.
                return null;
            }

            // Any other state is what the reader chose, and an attempt to serve
            // anyway leaves the reason behind.
            return _problem;
        }
        private set => _problem = value;
    }

    /// <summary>The state of the machine-level service, or none when there is no service.</summary>
    public ServiceStatus ServiceStatus => Service?.Status() ?? ServiceStatus.None;

    private string Folder => GatewayTokens.Folder(_contentRoot, Product.GatewayCache());

    /// <summary>The folder the gateway holds.</summary>
    public string TokensFolder => Folder;

    /// <summary>
    /// The antivirus this machine is set up for: the one the scan host name is
    /// pointed at, or <c>null</c> when no host is set up at all.
    /// </summary>
    public string? DefaultScanner =>
        new ConfigurationBuilder()
            .SetBasePath(_contentRoot)
            .AddJsonFile("appsettings.json", optional: true)
            .Build()
            .GetValue<string>("S3Gateway:Antivirus:Hosts:*");

    /// <summary>The tokens the gateway holds, from the folder the gateway reads.</summary>
    public IReadOnlyList<GatewayToken> Tokens()
    {
        // Read under the folder lock so a write going on elsewhere is never seen half done. No
        // list reads as no tokens, not as a failure.
        using (GatewayTokens.Lock(Folder))
        {
            return GatewayTokens.Load(Folder, NullLogger.Instance)?.Tokens.ToArray() ?? [];
        }
    }

    /// <summary>
    /// Takes the gateway running here: the same host, the same folder and the
    /// same port walk as the installed service, so both speak of one gateway.
    /// Does nothing when a host already serves, wherever it is serving.
    /// </summary>
    public async Task StartAsync()
    {
        // Switching keeps a timer tick or a click from binding the port while UseServiceAsync is
        // handing the gateway between the window and the service.
        if (_app is not null || Switching)
        {
            return;
        }

        // The service serving already takes the gateway's place.
        var service = ServiceStatus;
        // The window never binds a port of its own while the service is ours, so two hosts never
        // serve the one folder.
        if (service.Ours)
        {
            StartedElsewhere(service);

            return;
        }

        var port = GatewayPort.Keep(Folder, Product.Descriptor.FirstPort, out var reason);
        if (port is null)
        {
            Problem = reason;

            return;
        }

        string[] args = ["--contentRoot", _contentRoot, "--urls", $"http://127.0.0.1:{port}"];
        var builder = GatewayHost.CreateBuilder(args);
        var app = GatewayHost.Build(builder, Product);
        if (app is null)
        {
            // A host answers no without writing a word, which leaves the window
            // saying nothing and nothing served: say what it was, holding no token.
            Problem = "This computer holds no token, so there is nothing to serve: add one first.";

            return;
        }

        try
        {
            await app.StartAsync();
        }
        catch (IOException ex)
        {
            // Something else holds the port the gateway wants: another gateway's
            // service or a program of its own. The clients would reach that
            // program, not this one.
            await app.DisposeAsync();
            Problem =
                $"Port {port} is held by another program, so the gateway cannot serve, and the clients set up for it would reach that program instead. " +
                $"Free the port, then quit and start the gateway again. {ex.Message}";

            return;
        }

        // The host is kept only once it has started, so after any failure above Serving stays
        // false and Port keeps its old value.
        _app = app;
        Port = port;
        Problem = null;
        _servedElsewhere = false;
    }

    /// <summary>Sees the gateway as running elsewhere and keeps the port it listens on.</summary>
    private void StartedElsewhere(ServiceStatus service)
    {
        // The port the service listens on, but only while tokens stand: a
        // service still listening with the store gone behind it is no serving.
        if (service.Port is { } running && Tokens().Count > 0)
        {
            GatewayPort.KeepIfNone(Folder, running);
            Port = running;
        }
        else
        {
            // With no tokens or no known port, nothing counts as served, even while the service
            // runs.
            Port = null;
        }

        Problem = null;

        // What it found is recorded: coming off the service later is what
        // brings the gateway back to this window.
        _servedElsewhere = true;
    }

    /// <summary>
    /// Sees the machine go on being served: when the service serves and this
    /// window does not, the window follows that serving, and when the service
    /// that was followed leaves, the window serves again. Does nothing on a
    /// timer tick while the window is busy.
    /// </summary>
    public async Task FollowServiceAsync()
    {
        if (Switching)
        {
            return;
        }

        var service = ServiceStatus;
        if (service.Ours)
        {
            if (_app is null)
            {
                // A launch that found nothing leaves its problem up until
                // something answers: the service coming to serve is the
                // answer.
                StartedElsewhere(service);
            }

            return;
        }

        // The flag is cleared before starting, so a start that fails here is not retried on every
        // tick. Problem says why instead.
        if (_servedElsewhere && _app is null)
        {
            // The service that was followed is gone: take the gateway back to
            // the window.
            _servedElsewhere = false;
            await StartAsync();
        }
    }

    /// <summary>Adds a token and shows it, starting the gateway if nothing is serving.</summary>
    public async Task<AddedToken> AddAsync(string copied)
    {
        // A fresh builder on the same content root, so the token lands in the folder the running
        // host reads. Surrounding spaces from the paste are dropped.
        var added = await GatewayHost.AddTokenAsync(
            GatewayHost.CreateBuilder(["--contentRoot", _contentRoot]),
            Product, copied.Trim());

        // No token means nothing was added, and the gateway is left as it was.
        if (added.Token is null)
        {
            return added;
        }

        // A running host takes in the new list. With none running, this may be the first token, so
        // the window tries to serve.
        if (_app is not null)
        {
            Product.TakeIn(_app.Services);
        }
        else
        {
            await StartAsync();
        }

        return added;
    }

    /// <summary>
    /// Removes a token from the folder the gateway holds and takes it out of
    /// the running gateway as well, then checks that it is gone from the file.
    /// </summary>
    public async Task RemoveAsync(GatewayToken token)
    {
        // Where no running gateway took it out, the file forgets it directly.
        if (_app is null || !Product.Remove(_app.Services, token.AccessKeyId))
        {
            // Reached when no host runs here, or the running host did not take the token out.
            GatewayTokens? held;
            using (GatewayTokens.Lock(Folder))
            {
                held = GatewayTokens.Load(Folder, NullLogger.Instance);
            }

            var remembered = held?.Tokens.FirstOrDefault(t => t.AccessKeyId == token.AccessKeyId);
            if (remembered is not null)
            {
                // held cannot be null here, since the token was found in it.
                held!.Forget(remembered, Folder, NullLogger.Instance, true);
            }
        }

        GatewayToken[]? remaining;
        using (GatewayTokens.Lock(Folder))
        {
            var file = GatewayTokens.Load(Folder, NullLogger.Instance, out var damaged);
            // && binds before ||: the removal fails on a damaged file, or on a list that still
            // holds the key.
            if (damaged || file is not null && file.Tokens.Any(t => t.AccessKeyId == token.AccessKeyId))
            {
                // The truth is unknown: the list must not take the token out,
                // when no one has.
                throw new IOException("Local token removal could not be confirmed.");
            }

            remaining = file?.Tokens.ToArray();
        }

        if (remaining is null)
        {
            // That was the last token: nothing left to serve.
            await DisposeAsync();
            // DisposeAsync clears Port only when this window hosted. A port followed from the
            // service is cleared here as well.
            Port = null;
        }
        else if (_app is not null)
        {
            Product.TakeIn(_app.Services);
        }
    }

    /// <summary>
    /// Turns the Windows service on or off and reports the outcome in the
    /// voice of the rest of the settings. A service that uses this program's
    /// own executable takes the gateway over, so this window stops serving
    /// rather than running a second copy; turning the service off gives the
    /// gateway back to this window.
    /// </summary>
    public async Task<string> UseServiceAsync(bool on)
    {
        if (Service is null)
        {
            return "This computer has no Windows service for the gateway.";
        }

        if (Switching)
        {
            return "The Windows service is being set up already.";
        }

        if (on && ServiceStatus.State == ServiceState.CannotInstall)
        {
            return ServiceOutcome.Said(
                Account.ServiceCannotInstall, string.Empty, Product.Descriptor);
        }

        // Set before the first await, so StartAsync and FollowServiceAsync calls made during the
        // switch return at once.
        Switching = true;
        string outcome;
        try
        {
            if (on)
            {
                // One port walk serves both sides: the one the file holds when
                // it is still free, else the first one that is.
                var port = GatewayPort.Keep(Folder, Product.Descriptor.FirstPort, out var reason);
                if (port is null)
                {
                    // The window's own host is still running at this point, because it is disposed
                    // only below. The finally block still clears Switching, but the StartAsync at
                    // the end is skipped.
                    return reason ?? "Add a token first: the service serves the tokens this computer holds.";
                }

                // This window stops serving before the service takes the gateway over.
                await DisposeAsync();

                // The service gets the port that the walk above kept and that the window has just
                // released.
                outcome = await Service.InstallAsync(port.Value);
            }
            else
            {
                outcome = await Service.RemoveAsync();
            }
        }
        catch (Exception ex)
        {
            // Nothing above this spoke: a failed attempt reads as finished, and
            // the user presses the button again with nothing changed.
            outcome =
                "The service setup could not be started, so nothing changed: " +
                ex.Message;
        }
        finally
        {
            // Cleared before the StartAsync below, which would return at once while Switching
            // holds.
            Switching = false;
        }

        // Either way the window looks again: a service that took over is
        // followed, and without one the gateway serves here.
        await StartAsync();

        return outcome;
    }

    /// <summary>Stops the gateway if this window is serving it.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_app is null)
        {
            return;
        }

        // The host is stopped before it is disposed. _app and Port are cleared only after that, so
        // Serving stays true until the host is gone.
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
        Port = null;
    }
}
