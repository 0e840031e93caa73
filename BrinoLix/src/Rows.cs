using S3LocalServer.Infrastructure;

namespace BrinoLix;

/// <summary>A token in the window's list: its name, what it may do, and the token itself.</summary>
public sealed record TokenRow(string Name, string Description, GatewayToken Token);

/// <summary>A connection detail: its label, how it is shown, and what Copy puts on the clipboard, if anything.</summary>
public sealed record SettingRow(string Label, string Display, string? Value = null);
