namespace S3LocalServer.Infrastructure;

/// <summary>
/// What a service-registration action reports: the small integer codes
/// it ends with, and the sentence each of them is reported with.
/// </summary>
public static class ServiceOutcome
{
    /// <summary>What the service was set up to do, and did.</summary>
    public const int Done = 0;
    /// <summary>A Windows service is Windows-only, and this is another system.</summary>
    public const int NotWindows = 2;
    /// <summary>Administrator rights were needed and not given.</summary>
    public const int NotElevated = 3;
    /// <summary>Windows does not know the account.</summary>
    public const int UnknownAccount = 4;
    /// <summary>S3LocalServer.exe is missing beside the gateway, so there is nothing to run.</summary>
    public const int ProgramMissing = 5;
    /// <summary>The account given is not the one whose tokens these are.</summary>
    public const int WrongAccount = 6;
    /// <summary>Windows rejected the password given.</summary>
    public const int WrongPassword = 7;
    /// <summary>Windows would not grant the account the right to sign in as a service.</summary>
    public const int RightNotGranted = 8;
    /// <summary>The account may not sign in as a service.</summary>
    public const int SignInRefused = 9;
    /// <summary>The service manager did not set the service up.</summary>
    public const int NotSetUp = 11;
    /// <summary>The service was set up, started, and then found stopped.</summary>
    public const int StartedThenStopped = 12;
    /// <summary>The service was set up and did not start.</summary>
    public const int DidNotStart = 13;
    /// <summary>The service did not stop.</summary>
    public const int DidNotStop = 14;
    /// <summary>The service manager did not remove the service.</summary>
    public const int NotRemoved = 15;
    /// <summary>The service serves another Windows account.</summary>
    public const int OtherAccountsService = 16;
    /// <summary>Windows has not finished removing the earlier service.</summary>
    public const int MarkedForDeletion = 17;
    /// <summary>The account is an administrator, which a service may not sign in as.</summary>
    public const int AdministratorAccount = 18;
    /// <summary>The gateway is not in its folder under Program Files.</summary>
    public const int NotInProgramFiles = 19;

    /// <summary>The setup was started with arguments it does not understand.</summary>
    public const int BadArguments = 64;

    /// <summary>Cancelled at the elevation prompt.</summary>
    public const int Cancelled = 1223;

    /// <summary>The sentence a code is reported with, named after the account and the service.</summary>
    /// <remarks>
    /// Done has no sentence and yields null. Any code not listed gets the generic sentence with its
    /// number.
    /// </remarks>
    public static string Said(int code, string user, ProductDescriptor product) =>
        code switch
        {
            Done => null!,
            NotWindows =>
                "A Windows service is for Windows only.",
            NotElevated =>
                "Setting up the service needs administrator rights, and Windows did not give them.",
            UnknownAccount =>
                $"Windows does not know the account {user}, so nothing was set up.",
            ProgramMissing =>
            "S3LocalServer.exe is missing beside the gateway, so there is nothing for the "
            + "service to run. Unzip the gateway again, whole.",
            WrongAccount =>
                $"That was not {user}, so nothing was set up. The service has to sign in as "
                + "the Windows account whose tokens these are.",
            WrongPassword =>
                $"Windows did not accept the password of {user}, so nothing was set up.",
            RightNotGranted =>
                "Windows did not grant the right to sign in as a service, so nothing was set up.",
            SignInRefused =>
                $"Windows did not let {user} sign in as a service, so nothing was set up. "
                + "Your organisation may not allow it: ask your IT team.",
            NotSetUp =>
                "Windows' service manager did not set the service up.",
            StartedThenStopped =>
                $"The service was set up, then stopped. Windows' Event Viewer says why, "
                + $"under Windows Logs, Application, source {product.ServiceName}.",
            DidNotStart =>
                $"The service was set up and did not start. Start {product.ServiceDisplayName} "
                + "in Windows' Services, or clear this box and tick it again.",

            DidNotStop =>
                $"The service did not stop, so nothing was changed. Stop {product.ServiceDisplayName} "
                + "in Windows' Services, then try again.",
            NotRemoved =>
                "Windows' service manager did not remove the service.",
            OtherAccountsService =>
                "The Windows service on this computer serves another Windows account's "
                + "tokens, so nothing was changed. It serves one account; that account has to "
                + "clear its box first.",
            AdministratorAccount =>
                $"The service has to sign in as a standard Windows account, and {user} is an "
                + "administrator, so nothing was set up. An administrator's service has full "
                + "administrator rights, which any program running as that account could reach. "
                + "Make a standard account for the gateway, add its token there, and tick this "
                + "box from that account.",
            NotInProgramFiles =>
                $"To run as a Windows service, the gateway has to be in C:\\Program Files\\{product.ServiceDisplayName}, "
                + $"where only administrators can change it, so nothing was set up. Copy the gateway's folder there, start {product.ServiceName}.exe from there, "
                + "and tick this box.",

            MarkedForDeletion =>
                "Windows has not finished removing the earlier service. Close Windows' "
                + "Services window, then tick the box again.",
            BadArguments =>
                "The service setup was started wrongly, so nothing was done.",
            Cancelled =>
                "Cancelled: the service was not set up, and this window serves your tokens as before.",
            _ => $"The service setup ended with code {code}, and nothing is known to have changed.",
        };
}
