using System.Text.RegularExpressions;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// Which Rennono cloud (region) an API key's ticket string was made on, and the address that cloud calls its API
/// at. A ticket string is the Rennono name, then a colon, then a token that is only meaningful on that name's cloud:
/// <c>au-1:4407415c-d42f-1fse-6sc85fc3a11</c>. The name is <b>lowercase, hyphen, digits</b> (<c>au-1</c>,
/// <c>us-1</c>, <c>ca-1</c>, <c>dev-1</c>).
/// <para>
/// A request is authorized against the cloud the string names, and a string for one cloud is never offered to
/// another.
/// </para>
/// </summary>
public static class RennonoClouds
{
    /// <summary>
    /// The name a string with no name of its own gets when a Dev address is given, and the only name that
    /// address answers to.
    /// </summary>
    public const string Dev = "dev-1";

    /// <summary>
    /// The answer for a ticket string whose name is missing and that has no Dev address to go to: without the name
    /// there is no cloud to address, so it is refused before anything is sent.
    /// </summary>
    public const string Unnamed = "That token string is missing its first part, the name of its Rennono (such as " +
        "au-1:). Copy it again from the web, whole. Nothing was sent, and the token is not used up.";

    /// <summary>
    /// The clouds this build addresses, by name, each with the address its API sits at. The Dev cloud's address
    /// may be replaced by the Dev address a caller gives.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Addresses = new Dictionary<string, string>(
        StringComparer.Ordinal)
    {
        [Dev] = "https://dev-core-be.rennono.io/",
        ["au-1"] = "https://au-be-lb.rennono.io/",
        ["us-1"] = "https://us-lb.rennono.io/",
        ["ca-1"] = "https://ca-be-lb.rennono.io/",
    };

    /// <summary>
    /// A Rennono name: lowercase, one hyphen, digits after it ("au-1"). Lowercase <b>only</b> and a fixed shape, so a
    /// name that is not one of these is a malformed ticket, not a name to try.
    /// </summary>
    private static readonly Regex Name = new("^[a-z]{2,8}-[0-9]{1,3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// What a copied ticket string means, for the cloud it was made on: the gateway's address there, and the token
    /// to offer it. When the string is refused (no name, an unknown one, a malformed one) <see cref="Refusal"/> is
    /// the one thing the gateway says: what was wrong with the string, and that nothing was sent.
    /// </summary>
    public sealed record Named(string Cloud, string? Url, string Ticket, string? Refusal);

    /// <summary>
    /// What <paramref name="copied"/> means. Only the colon is read: the name before it picks the cloud, and what
    /// is after it is the token, whose shape is not checked here.
    /// <para>
    /// A string with no name goes to <paramref name="devAddress"/> as a Dev string; with no Dev address it is
    /// refused with <see cref="Unnamed"/>. A name of the wrong shape, or one with no address here, is refused too.
    /// </para>
    /// </summary>
    public static Named Resolve(string copied, string? devAddress)
    {
        var s = copied.Trim();
        // Only the first colon splits, so any later colon stays in the token.
        var colon = s.IndexOf(':');
        if (colon < 0)
        {
            // A blank or whitespace-only Dev address counts as none.
            if (!string.IsNullOrWhiteSpace(devAddress))
                return At(Dev, s, devAddress);

            // No name and no Dev address: there is no cloud to aim it at, so it is refused before anything is sent.
            return new Named(Dev, null, s, Unnamed);
        }

        // The name is lowercased before the shape check, so "AU-1:..." is read as au-1. An empty
        // name, as in ":abc", fails the shape check and gets this refusal, not Unnamed.
        var cloud = s[..colon].Trim().ToLowerInvariant();
        var ticket = s[(colon + 1)..].Trim();
        if (!Name.IsMatch(cloud))
            return new Named(cloud, null, ticket, "That is not a token string: copy it again from the web, whole.");

        // A well-formed name this build has no address for is refused: there is nowhere to send it.
        if (!Addresses.ContainsKey(cloud))
            return new Named(cloud, null, ticket, $"That token was made on a Rennono this gateway does not know " +
                $"({cloud}), so nothing was sent and the token is not used up. Get the newest gateway and add the " +
                "same string there.");

        return At(cloud, ticket, devAddress);
    }

    /// <summary>
    /// The Dev address replaces the table's address only for dev-1, trimmed. Every other cloud
    /// keeps its table address even when a Dev address is given.
    /// </summary>
    private static Named At(string cloud, string ticket, string? devAddress)
        => new(cloud, cloud == Dev && !string.IsNullOrWhiteSpace(devAddress) ? devAddress.Trim() : Addresses[cloud],
            ticket, null);
}
