namespace S3LocalServer.Infrastructure;

/// <summary>
/// What was found of the gateway's Windows service: its state, the
/// account it signs in as, and the port it listens on.
/// </summary>
public sealed record ServiceStatus(
    ServiceState State, string? Account, int? Port
) {
    /// <summary>
    /// One shared value for when no service is found: no account and no port.
    /// </summary>
    public static readonly ServiceStatus None = new(ServiceState.None, null, null);

    /// <summary>Whether the service is in one of the states that count as this gateway's.</summary>
    public bool Ours => State is ServiceState.Serving or
        ServiceState.Expedite or ServiceState.ReadingOther;
}
