namespace S3LocalServer.Storage;

/// <summary>
/// The condition a write or a delete is made under: <c>If-Match</c> (<see cref="Match"/>, one or
/// more tags) and <c>If-None-Match: *</c> (<see cref="Absent"/>).
/// </summary>
public sealed class WriteCondition
{
    public static readonly WriteCondition None = new();

    /// <summary>The If-Match value as sent: tags, comma-separated, or <c>*</c>.</summary>
    public string? Match { get; init; }

    /// <summary>Nothing may be at the key.</summary>
    public bool Absent { get; init; }

    public bool IsNone => Match is null && !Absent;

    /// <summary>
    /// Checks a write against the object at the key: <paramref name="tags"/> are the ETags it is
    /// known by, null when nothing is there. Throws <see cref="StorePreconditionFailedException"/>
    /// when the condition fails.
    /// </summary>
    public void Check(IReadOnlyCollection<string>? tags)
    {
        if (Absent && tags is not null)
            throw new StorePreconditionFailedException("An object is already at this key.");
        if (Match is not null && !Matches(tags))
            throw new StorePreconditionFailedException("The object at this key does not have the ETag the condition names.")
            { Missing = tags is null };
    }

    /// <summary>
    /// Checks a delete: only <see cref="Match"/> applies, and a missing object fails it with
    /// <see cref="StorePreconditionFailedException.Missing"/> set.
    /// </summary>
    public void CheckDelete(IReadOnlyCollection<string>? tags)
    {
        if (Match is not null && !Matches(tags))
            throw new StorePreconditionFailedException(tags is null
                ? "There is no object at this key."
                : "The object at this key does not have the ETag the condition names.")
            { Missing = tags is null };
    }

    private bool Matches(IReadOnlyCollection<string>? tags) =>
        tags is not null && Match!.Split(',').Select(Bare).Any(m => m == "*" || tags.Any(t => Bare(t) == m));

    private static string Bare(string tag)
    {
        var t = tag.Trim();
        return (t.StartsWith("W/", StringComparison.Ordinal) ? t[2..] : t).Trim('"');
    }
}
