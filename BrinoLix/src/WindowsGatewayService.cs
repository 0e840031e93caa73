using S3LocalServer.Infrastructure;
using S3LocalServer.Store.Rennono;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;

namespace BrinoLix;

[SupportedOSPlatform("windows")]
public sealed class WindowsGatewayService : IGatewayService
{
    /// The real service is a separate program, so that the windows can come and go without
    /// taking the running service with them
    private static string Program => Path.Combine(AppContext.BaseDirectory, "S3LocalServer.exe");

    /// <summary>
    /// False unless S3LocalServer.exe sits next to this program.
    /// </summary>
    public bool Available => File.Exists(Program);

    /// Whether this copy runs from a folder the service can be installed from
    public bool RunsWhereTheServiceCan => WindowsService.RunsFromInstallFolder(WindowGateway.Product.Descriptor);

    /// Can this copy of the program write in the folder it is running from?
    public bool FolderIsWritable
    {
        get
        {
            try
            {
                // A fresh Guid name with CreateNew never overwrites an existing file, and
                // DeleteOnClose removes the probe once it is disposed.
                using (new FileStream(
                           Path.Combine(AppContext.BaseDirectory, $".rennono-write-check-{Guid.NewGuid():N}"),
                           FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    return true;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                // Only access and IO failures mean "not writable"; any other exception still
                // propagates.
                return false;
            }
        }
    }

    public bool AccountIsAdministrator
    {
        get
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);

            // A filtered token still counts: the Administrators group is there as deny-only
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)
                || identity.Claims.Any(c => c.Type is "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/denyonlysid" && c.Value == "S-1-5-32-544");
        }
    }

    public ServiceStatus Status()
    {
        try
        {
            return WindowsService.Status(WindowGateway.Product.Descriptor);
        }
        catch
        {
            // Any failure to read the status is shown as no service at all, instead of an error.
            return ServiceStatus.None;
        }
    }

    public Task<string?> InstallAsync(int port)
    {
        // The name is taken before elevation, because the elevated process may run under a
        // different administrator account.
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var who = identity.Name;

        return RunAsAdministratorAsync($"install-service --user \"{who}\" --port {port}", who);
    }

    public Task<string?> RemoveAsync()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return RunAsAdministratorAsync("remove-service", identity.Name);
    }

    /// Runs the service program with administrator rights and turns its exit code into a message for the user
    private static async Task<string?> RunAsAdministratorAsync(string arguments, string user)
    {
        var info = new ProcessStartInfo
        {
            FileName = Program,
            Arguments = arguments,
            UseShellExecute = true,          // ShellExecute is what asks for administrator rights
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = AppContext.BaseDirectory     // found from the folder it is running from
        };

        try
        {
            using var process = Process.Start(info);

            // With ShellExecute, Start can return null instead of a process.
            if (process == null)
                return "Windows did not start the service setup.";

            // Waiting for the exit is what makes ExitCode meaningful for the message.
            await process.WaitForExitAsync();

            return ServiceOutcome.Said(process.ExitCode, user, WindowGateway.Product.Descriptor);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == ServiceOutcome.Cancelled)
        {
            // Code 1223 in the filter is Windows' "operation cancelled", raised when the user
            // declines the administrator prompt. Other Win32 errors still propagate.
            return "Cancelled: Windows did not give administrator rights, so nothing changed.";
        }
    }
}
