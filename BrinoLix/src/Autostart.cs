using Microsoft.Win32;
using System.Runtime.Versioning;
using WindowGateway = S3LocalServer.Store.Rennono.WindowGateway;

namespace BrinoLix;

/// Starting the windows when the computer starts. The choice is remembered with the
/// person, not with the copy, so a new version does not ask it all again.
public static class Autostart
{
    /// The key Windows reads at sign-in
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string Value => WindowGateway.Product.Descriptor.ServiceDisplayName;
    private static string ChoiceKey => WindowGateway.Product.Descriptor.ChoiceKey;

    /// May this instance change the sign-in entry at all?
    public static bool Allowed { get; set; }

    /// Only Windows has a sign-in list this program can write to; elsewhere there is nothing to do
    public static bool Available => Allowed && OperatingSystem.IsWindows();

    public static bool IsOn()
    {
        // The second check is what lets the Windows-only registry calls pass the platform
        // analyzer; Available alone is not seen as a guard.
        if (!Available || !OperatingSystem.IsWindows())
            return false;

        using var key = Registry.CurrentUser.OpenSubKey(RunKey);

        // Any string counts as on, even one that points at another copy.
        return key?.GetValue(Value) is string;
    }

    /// The person's answer: put it where they made it
    public static void Choose(bool on)
    {
        if (!Available || !OperatingSystem.IsWindows())
            return;

        Set(on);

        using var choice = Registry.CurrentUser.CreateSubKey(ChoiceKey);
        // Written after Set, even for "off", so OnByDefault finds a choice and leaves it alone. A
        // DWord reads back as int, which is what OnByDefault tests for.
        choice.SetValue("StartWithWindowsChosen", 1, RegistryValueKind.DWord);
    }

    /// Started from a new copy of the app. If it is on, this copy's path is put in the
    /// `Run` entry, so the newest copy still opens at sign-in - without asking again or
    /// changing what was chosen. A copy at the same path does nothing at all.
    public static void FollowThisCopy()
    {
        if (!Available || !OperatingSystem.IsWindows() || !IsOn())
            return;

        using var key = Registry.CurrentUser.OpenSubKey(RunKey);

        if (key?.GetValue(Value) is not string current)
            return;

        var ours = Environment.ProcessPath;

        // Set stores the path in quotes, so the quotes are added before comparing. Windows paths
        // ignore case. A null ProcessPath leaves the entry as it is.
        if (ours != null && !string.Equals(current, "\"" + ours + "\"", StringComparison.OrdinalIgnoreCase))
            Set(true);
    }

    /// The first time this runs, it is turned on for the person. A choice made before,
    /// even "no", is never changed here.
    public static void OnByDefault()
    {
        if (!Available || !OperatingSystem.IsWindows())
            return;

        using var key = Registry.CurrentUser.OpenSubKey(ChoiceKey);

        // Only a missing or non-int value counts as never chosen.
        if (key?.GetValue("StartWithWindowsChosen") is not int)
            Set(true);
    }

    [SupportedOSPlatform("windows")]
    private static void Set(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);

        // Only a copy that has windows behind it may be the one that runs at sign-in.
        // From dotnet this would open a terminal instead, so it is not written, and an entry
        // a real copy wrote stays as it is.
        var exe = Environment.ProcessPath;

        // With false, DeleteValue does not throw when there is no value to remove.
        if (on && exe != null && !Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            key.SetValue(Value, "\"" + exe + "\"");
        else if (!on)
            key.DeleteValue(Value, false);
    }
}
