using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// The gateway's Windows service: set up for one account and port, removed,
/// and looked at. Windows only: elsewhere there is no service to find.
/// </summary>
public static class WindowsService
{
    /// <summary>The program the service runs: the one beside this copy.</summary>
    private static string Program => Path.Combine(AppContext.BaseDirectory, "S3LocalServer.exe");

    /// <summary>How long the service is given to start, answer or stop.</summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Sets the service up to sign in as <paramref name="user"/> and serve on <paramref name="port"/>, and starts it;
    /// a <see cref="ServiceOutcome"/> code. Run elevated (the window runs it through "runas"); the account's password
    /// is asked for in Windows' own credential prompt, as the window tells the person beforehand.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int Install(ProductDescriptor product, string user, int port)
    {
        if (!Elevated()) return ServiceOutcome.NotElevated;
        if (Sid(user) is not { } sid) return ServiceOutcome.UnknownAccount;
        if (!File.Exists(Program)) return ServiceOutcome.ProgramMissing;
        if (!RunsFromInstallFolder(product)) return ServiceOutcome.NotInProgramFiles;
        var found = Found(product, sid);
        if (found.State == ServiceState.CannotInstall) return ServiceOutcome.MarkedForDeletion;
        if (found.State == ServiceState.Other) return ServiceOutcome.OtherAccountsService;

        // The name Windows keeps for the account: COMPUTER\name for a local one.
        var account = sid.Translate(typeof(NTAccount)).Value;
        var (password, asked) = AskPassword(product, account, sid);
        if (password is null) return asked;
        if (SignIn(account, sid, password) is var signIn and not ServiceOutcome.Done) return signIn;

        // This account's service already there is stopped, then set up anew on this port.
        if (found.State != ServiceState.None && !Stop(product)) return ServiceOutcome.DidNotStop;
        if (Register(product, account, password, CommandLine(Program, port), found.State != ServiceState.None) is var registered
            and not ServiceOutcome.Done) return registered;

        // The source the service logs under, which only an administrator can make: ServiceOutcome.StartedThenStopped
        // sends the person to it.
        try
        {
            if (!EventLog.SourceExists(product.ServiceName)) EventLog.CreateEventSource(product.ServiceName, "Application");
        }
        catch (SystemException)
        {
            // The service runs without it; only its log is lost.
        }

        return Start(product, port);
    }

    /// <summary>
    /// Stops and removes the service; a <see cref="ServiceOutcome"/> code. Run elevated, often as another account
    /// than the person's, so the account it is removed for is the one signed in to this Windows session.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int Remove(ProductDescriptor product)
    {
        if (!Elevated()) return ServiceOutcome.NotElevated;
        using var self = WindowsIdentity.GetCurrent();
        var found = Found(product, SessionUser() ?? self.User);
        // Nothing set up, or Windows is removing it already.
        if (found.State is ServiceState.None or ServiceState.CannotInstall) return ServiceOutcome.Done;
        if (found.State == ServiceState.Other) return ServiceOutcome.OtherAccountsService;
        if (!Stop(product)) return ServiceOutcome.DidNotStop;

        var manager = OpenSCManager(null, null, ScManagerConnect);
        var service = manager == IntPtr.Zero ? IntPtr.Zero : OpenService(manager, product.ServiceName, DeleteAccess);
        try
        {
            // Marked for deletion is removed too: Windows finishes once nothing holds the service open.
            return service != IntPtr.Zero && DeleteService(service)
                   || Marshal.GetLastPInvokeError() == ErrorServiceMarkedForDelete
                ? ServiceOutcome.Done
                : ServiceOutcome.NotRemoved;
        }
        finally
        {
            CloseServiceHandle(service);
            CloseServiceHandle(manager);
        }
    }

    /// <summary>What is found of the service, seen from the account this runs as; <see cref="ServiceStatus.None"/> off Windows.</summary>
    public static ServiceStatus Status(ProductDescriptor product)
    {
        if (!OperatingSystem.IsWindows()) return ServiceStatus.None;
        using var self = WindowsIdentity.GetCurrent();
        return Found(product, self.User);
    }

    /// <summary>Whether this copy runs from the folder the service is installed from, C:\Program Files\{ServiceDisplayName}; never off Windows.</summary>
    public static bool RunsFromInstallFolder(ProductDescriptor product) =>
        OperatingSystem.IsWindows() && string.Equals(
            Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), product.ServiceDisplayName),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The command line the service is registered with, which <c>Program.Main</c> reads under <c>--service</c>.</summary>
    internal static string CommandLine(string program, int port) => $"\"{program}\" --service --port {port}";

    /// <summary>The port a registered command line names, or null.</summary>
    internal static int? PortOf(string? commandLine) =>
        commandLine is not null && Regex.Match(commandLine, @"(?:^|\s)--port\s+(\d{1,5})(?:\s|$)") is { Success: true } match
        && int.Parse(match.Groups[1].Value) is var port and >= 1 and <= ushort.MaxValue
            ? port
            : null;

    /// <summary>The program a registered command line runs: its quoted first part, or its first word.</summary>
    internal static string? ProgramOf(string? commandLine) =>
        commandLine is null ? null
        : commandLine.StartsWith('"') ? commandLine[1..Math.Max(1, commandLine.IndexOf('"', 1))]
        : commandLine.Split(' ')[0];

    /// <summary>
    /// The service as Windows keeps it (its registry key is readable by every account), in the terms of
    /// <paramref name="me"/>: whose it is, whether it is being removed, and how it runs.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static ServiceStatus Found(ProductDescriptor product, SecurityIdentifier? me)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{product.ServiceName}");
        if (key is null) return ServiceStatus.None;
        var line = key.GetValue("ImagePath") as string;
        var account = key.GetValue("ObjectName") as string;
        var port = PortOf(line);
        if (key.GetValue("DeleteFlag") is int and not 0) return new(ServiceState.CannotInstall, account, port);
        if (me is null || account is null || Sid(account) != me) return new(ServiceState.Other, account, port);
        try
        {
            using var service = new ServiceController(product.ServiceName);
            return new(service.Status switch
            {
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.Running => string.Equals(ProgramOf(line), Program, StringComparison.OrdinalIgnoreCase)
                    ? ServiceState.Serving
                    : ServiceState.ReadingOther,
                _ => ServiceState.Expedite,
            }, account, port);
        }
        catch (InvalidOperationException)
        {
            // The key outlived the service.
            return ServiceStatus.None;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool Elevated()
    {
        using var self = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(self).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The account a name stands for (".\name" is this computer's), or null when Windows does not know it.</summary>
    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier? Sid(string name)
    {
        try
        {
            return (SecurityIdentifier)new NTAccount(name.StartsWith(@".\", StringComparison.Ordinal) ? Environment.MachineName + name[1..] : name)
                .Translate(typeof(SecurityIdentifier));
        }
        catch (SystemException)
        {
            return null;
        }
    }

    /// <summary>The account signed in to this Windows session, whoever this elevated process runs as.</summary>
    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier? SessionUser()
    {
        static string? Ask(int what)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, WtsCurrentSession, what, out var text, out _)) return null;
            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                WTSFreeMemory(text);
            }
        }

        return Ask(WtsUserName) is { Length: > 0 } name ? Sid($@"{Ask(WtsDomainName)}\{name}") : null;
    }

    /// <summary>
    /// Windows' credential prompt, filled with the account's name: the password, or null with
    /// <see cref="ServiceOutcome.Cancelled"/>, or <see cref="ServiceOutcome.WrongAccount"/> when another account was signed in with.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static (string? Password, int Code) AskPassword(ProductDescriptor product, string account, SecurityIdentifier sid)
    {
        var info = new CredUiInfo
        {
            Size = Marshal.SizeOf<CredUiInfo>(),
            Caption = product.ServiceDisplayName,
            Message = $"The password of {account}. The service signs in as this account, so that it can open its tokens.",
        };
        var size = 0;
        CredPackAuthenticationBuffer(0, account, string.Empty, IntPtr.Zero, ref size);
        var filled = Marshal.AllocCoTaskMem(size);
        try
        {
            if (!CredPackAuthenticationBuffer(0, account, string.Empty, filled, ref size)) size = 0;
            uint package = 0;
            var save = false;
            // Cancelled, or no prompt could be shown in this session: nothing is set up either way.
            if (CredUIPromptForWindowsCredentials(ref info, 0, ref package, size == 0 ? IntPtr.Zero : filled, size, out var answer, out var length, ref save,
                    CredUiWinGeneric) != 0) return (null, ServiceOutcome.Cancelled);
            try
            {
                var name = new StringBuilder(514);
                var password = new StringBuilder(257);
                int nameLength = name.Capacity, passwordLength = password.Capacity;
                if (!CredUnPackAuthenticationBuffer(0, answer, length, name, ref nameLength, IntPtr.Zero, IntPtr.Zero, password,
                        ref passwordLength)) return (null, ServiceOutcome.Cancelled);
                return Sid(name.ToString()) == sid ? (password.ToString(), ServiceOutcome.Done) : (null, ServiceOutcome.WrongAccount);
            }
            finally
            {
                Marshal.Copy(new byte[length], 0, answer, (int)length);
                Marshal.FreeCoTaskMem(answer);
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(filled);
        }
    }

    /// <summary>
    /// Signs the account in as a service, as the service manager will: the password is checked first, the right to
    /// sign in as a service granted when it lacks it, and an administrator refused (keeping no right given here).
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static int SignIn(string account, SecurityIdentifier sid, string password)
    {
        var parts = account.Split('\\', 2);
        for (var granted = false; ; granted = true)
        {
            if (LogonUser(parts[^1], parts.Length == 2 ? parts[0] : null, password, LogonService, 0, out var token))
            {
                using (token)
                using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                {
                    if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                        && !identity.Claims.Any(c => c.Type == ClaimTypes.DenyOnlySid && c.Value == "S-1-5-32-544"))
                        return ServiceOutcome.Done;
                }

                if (granted) ServiceLogonRight(sid, add: false);
                return ServiceOutcome.AdministratorAccount;
            }

            // Windows checks the password before the kind of sign-in, so a right missing means the password was right.
            var error = Marshal.GetLastPInvokeError();
            if (error != ErrorLogonTypeNotGranted)
                return error is ErrorLogonFailure or ErrorAccountRestriction or ErrorPasswordExpired or ErrorPasswordMustChange
                    ? ServiceOutcome.WrongPassword
                    : ServiceOutcome.SignInRefused;
            // Granted and still refused: a policy denies it.
            if (granted) return ServiceOutcome.SignInRefused;
            if (!ServiceLogonRight(sid, add: true)) return ServiceOutcome.RightNotGranted;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool ServiceLogonRight(SecurityIdentifier sid, bool add)
    {
        var attributes = default(LsaObjectAttributes);
        if (LsaOpenPolicy(IntPtr.Zero, ref attributes, PolicyCreateAccount | PolicyLookupNames, out var policy) != 0) return false;
        try
        {
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            var right = new LsaUnicodeString { Length = 38, MaximumLength = 40, Buffer = "SeServiceLogonRight" };
            return (add ? LsaAddAccountRights(policy, bytes, ref right, 1) : LsaRemoveAccountRights(policy, bytes, false, ref right, 1)) == 0;
        }
        finally
        {
            LsaClose(policy);
        }
    }

    /// <summary>Creates the service, or sets this account's one anew; Done, NotSetUp or MarkedForDeletion.</summary>
    [SupportedOSPlatform("windows")]
    private static int Register(ProductDescriptor product, string account, string password, string commandLine, bool exists)
    {
        var manager = OpenSCManager(null, null, ScManagerConnect | ScManagerCreateService);
        if (manager == IntPtr.Zero) return ServiceOutcome.NotSetUp;
        try
        {
            var service = exists
                ? OpenService(manager, product.ServiceName, ServiceAllAccess)
                : CreateService(manager, product.ServiceName, product.ServiceDisplayName, ServiceAllAccess, ServiceWin32OwnProcess,
                    ServiceAutoStart, ServiceErrorNormal, commandLine, null, IntPtr.Zero, null, account, password);
            if (service == IntPtr.Zero) return Failed();
            try
            {
                if (exists && !ChangeServiceConfig(service, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, commandLine,
                        null, IntPtr.Zero, null, account, password, product.ServiceDisplayName)) return Failed();
                // Only what Windows' Services shows: the service runs without it.
                var description = new Described { Text = product.Summary };
                ChangeServiceConfig2(service, ServiceConfigDescription, ref description);
                return ServiceOutcome.Done;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }

        static int Failed() => Marshal.GetLastPInvokeError() == ErrorServiceMarkedForDelete
            ? ServiceOutcome.MarkedForDeletion
            : ServiceOutcome.NotSetUp;
    }

    /// <summary>Starts the service and waits until it answers on its port, or stops, or the patience runs out.</summary>
    [SupportedOSPlatform("windows")]
    private static int Start(ProductDescriptor product, int port)
    {
        using var service = new ServiceController(product.ServiceName);
        try
        {
            service.Start();
        }
        catch (InvalidOperationException)
        {
            return ServiceOutcome.DidNotStart;
        }

        for (var clock = Stopwatch.StartNew(); clock.Elapsed < Patience; Thread.Sleep(250))
        {
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Stopped) return ServiceOutcome.StartedThenStopped;
            if (service.Status == ServiceControllerStatus.Running && Answers(port)) return ServiceOutcome.Done;
        }

        return ServiceOutcome.DidNotStart;
    }

    private static bool Answers(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>Stops the service unless it is stopped; false when it did not stop.</summary>
    [SupportedOSPlatform("windows")]
    private static bool Stop(ProductDescriptor product)
    {
        using var service = new ServiceController(product.ServiceName);
        try
        {
            if (service.Status == ServiceControllerStatus.Stopped) return true;
            if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, Patience);
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            return false;
        }
    }

    private const uint ScManagerConnect = 0x1, ScManagerCreateService = 0x2, ServiceAllAccess = 0xF01FF, DeleteAccess = 0x10000;
    private const uint ServiceWin32OwnProcess = 0x10, ServiceAutoStart = 2, ServiceErrorNormal = 1, ServiceConfigDescription = 1;
    private const uint CredUiWinGeneric = 0x1, PolicyCreateAccount = 0x10, PolicyLookupNames = 0x800;
    private const int LogonService = 5, WtsCurrentSession = -1, WtsUserName = 5, WtsDomainName = 7;
    private const int ErrorLogonFailure = 1326, ErrorAccountRestriction = 1327, ErrorPasswordExpired = 1330;
    private const int ErrorPasswordMustChange = 1907, ErrorLogonTypeNotGranted = 1385, ErrorServiceMarkedForDelete = 1072;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CredUiInfo
    {
        public int Size;
        public IntPtr Parent;
        public string Message;
        public string Caption;
        public IntPtr Banner;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Described
    {
        public string Text;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory, ObjectName;
        public int Attributes;
        public IntPtr SecurityDescriptor, SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LsaUnicodeString
    {
        public ushort Length, MaximumLength;
        public string Buffer;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr manager, string name, string displayName, uint access, uint type, uint start,
        uint error, string commandLine, string? group, IntPtr tag, string? dependencies, string account, string password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error, string commandLine,
        string? group, IntPtr tag, string? dependencies, string account, string password, string displayName);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref Described info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string user, string? domain, string password, int type, int provider,
        out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll")]
    private static extern uint LsaOpenPolicy(IntPtr system, ref LsaObjectAttributes attributes, uint access, out IntPtr policy);

    [DllImport("advapi32.dll")]
    private static extern uint LsaAddAccountRights(IntPtr policy, byte[] sid, ref LsaUnicodeString rights, uint count);

    [DllImport("advapi32.dll")]
    private static extern uint LsaRemoveAccountRights(IntPtr policy, byte[] sid, [MarshalAs(UnmanagedType.U1)] bool all,
        ref LsaUnicodeString rights, uint count);

    [DllImport("advapi32.dll")]
    private static extern uint LsaClose(IntPtr policy);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredPackAuthenticationBuffer(uint flags, string user, string password, IntPtr packed, ref int size);

    [DllImport("credui.dll", CharSet = CharSet.Unicode)]
    private static extern int CredUIPromptForWindowsCredentials(ref CredUiInfo info, int error, ref uint package, IntPtr filled,
        int filledSize, out IntPtr answer, out uint answerSize, ref bool save, uint flags);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredUnPackAuthenticationBuffer(uint flags, IntPtr buffer, uint size, StringBuilder user,
        ref int userLength, IntPtr domain, IntPtr domainLength, StringBuilder password, ref int passwordLength);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int what, out IntPtr text, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
