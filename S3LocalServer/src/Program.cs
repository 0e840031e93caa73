using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using S3LocalServer;
using S3LocalServer.Infrastructure;
using System.Reflection;
using System.Runtime.Versioning;
using System.ServiceProcess;

public class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Exactly one store must sit beside the program. ChooseProduct has already written why
        // when it returns null, so only the exit code is left to give.
        var product = ChooseProduct();
        if (product is null) return 70;

        // Set before any command or host runs, so every later use of the tokens folder sees the
        // product's entropy.
        GatewayTokens.Entropy = product.Descriptor.TokensEntropy;

        // Install and remove happen before the host is built: there is
        // nothing to serve in a command that only wrote a service and left.
        if (args.Length >= 1 && args[0] is "install-service" or "remove-service")
        {
            int result;
            if (!OperatingSystem.IsWindows())
                result = 2;
            else if (args[0] == "remove-service")
                result = WindowsService.Remove(product.Descriptor);
            else
            {
                var user = Argument(args, "--user");
                // A missing --user, a port that does not parse, or a port outside 1 to 65535 gives
                // 64 without calling Install.
                result = user is null || !int.TryParse(Argument(args, "--port"), out var port) || port is < 1 or > ushort.MaxValue
                    ? 64
                    : WindowsService.Install(product.Descriptor, user, port);
            }

            // remove-service takes no --user, so the message falls back to a generic name for the
            // account.
            var name = Argument(args, "--user") ?? "this account";
            if (ServiceOutcome.Said(result, name, product.Descriptor) is { } said)
                await Console.Error.WriteLineAsync(said);
            return result;
        }

        // Run as the service: the port comes with the arguments, or else from
        // the gateway's folder. A service starts beside the program rather
        // than in its folder, so the content root comes with it.
        var service = args.Contains("--service");
        if (service)
        {
            var at = Array.IndexOf(args, "--port");
            int? port = at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var p) ? p : null;
            // The host reads leftover arguments as configuration, so --service and the --port pair
            // are taken out before it sees them.
            args = args.Where((a, i) => a != "--service" && (at < 0 || (i != at && i != at + 1))).ToArray();
            if (!args.Contains("--contentRoot"))
                args = [.. args, "--contentRoot", AppContext.BaseDirectory];
            port ??= GatewayPort.Keep(GatewayTokens.Folder(AppContext.BaseDirectory, product.GatewayCache()), product.Descriptor.FirstPort, out _);
            if (port is null)
            {
                await Console.Error.WriteLineAsync("The service has no port to serve on: set it up again from the gateway's window.");
                return 2;
            }
            // Bound to this machine alone: another computer on the network
            // has no business reaching it.
            args = [.. args, "--urls", $"http://127.0.0.1:{port}"];
        }

        var console = args.Contains("--console");
        // --console is this program's own switch and is kept out of the host's configuration.
        args = [.. args.Where(a => a != "--console")];

        // Adding a token: a sub-command, so the host is built only to read
        // its configuration and is never run.
        var adding = args.Length >= 2 && args[0] == "add-token" ? args[1] : null;
        // Drops the sub-command and its ticket, leaving only arguments meant for the host.
        if (adding is not null) args = args[2..];

        var builder = GatewayHost.CreateBuilder(args);

        // Only under `--service`, and only on Windows: on a console no
        // service control manager will start it.
        if (service && OperatingSystem.IsWindows())
        {
            builder.Host.UseWindowsService(o => o.ServiceName = product.Descriptor.ServiceName);
            // The service writes to Windows' Event Viewer under its own name, where ServiceOutcome sends people to look.
            builder.Services.Configure<Microsoft.Extensions.Logging.EventLog.EventLogSettings>(s => s.SourceName = product.Descriptor.ServiceName);
        }

        if (adding is not null)
        {
            var added = await GatewayHost.AddTokenAsync(builder, product, adding);
            if (added.Token is null)
            {
                await Console.Error.WriteLineAsync(added.Refusal);
                return added.ExitCode;
            }

            var token = added.Token;
            // No upload reads as read-only, whatever delete says. Upload without delete reads as
            // no delete. When both are allowed, no label is added.
            Console.WriteLine($"\n  {token.Name} added{(!token.AllowUpload ? "  (read-only)" : token.AllowDelete ? string.Empty : "  (no delete)")}, until {token.ExpiresUtc:u}.");
            Console.WriteLine("  For " + added.Account + " at " + added.RennonoUrl);
            if (added.Note is not null)
                Console.WriteLine("  " + added.Note);
            Console.WriteLine("\n  AccessKeyId     = " + token.AccessKeyId);
            Console.WriteLine("  SecretAccessKey = " + token.SecretAccessKey + "\n");
            return 0;
        }

        var app = GatewayHost.Build(builder, product);
        if (app is null)
        {
            await Console.Error.WriteLineAsync("No token has been added, so there is nothing to serve: add one with add-token, then start the gateway.");
            return 2;
        }

        if (console || service)
        {
            product.Watch(app.Services);
        }

        app.Run();
        return 0;
    }

    private static IGatewayProduct? ChooseProduct()
    {
        // None or several store DLLs stop here; only exactly one is served.
        var stores = Directory.GetFiles(AppContext.BaseDirectory, "S3LocalServer.Store.*.dll");
        if (stores.Length != 1)
        {
            Console.Error.WriteLine(stores.Length != 0
                ? $"{stores.Length} stores are beside this program ({string.Join(", ", stores.Select(s => Path.GetFileName(s)).Order())}), and it serves one. Run it from the gateway's own folder."
                : "No store is beside this program, so it has nothing to serve. Run it from the gateway's own folder.");
            return null;
        }

        // Single throws unless the store holds exactly one concrete IGatewayProduct.
        // CreateInstance also needs that type to have a public parameterless constructor.
        return (IGatewayProduct)Activator.CreateInstance(Assembly.LoadFrom(stores[0]).GetTypes()
            .Single(t => typeof(IGatewayProduct).IsAssignableFrom(t) && !t.IsAbstract))!;
    }

    /// <summary>
    /// Gives the value after the first occurrence of name. It is null when the name is absent or is
    /// the last argument.
    /// </summary>
    private static string? Argument(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        return at < 0 || at + 1 >= args.Length ? null : args[at + 1];
    }
}
