using System.Text;

namespace S3LocalServer.Storage;

/// <summary>
/// S3's listing rules, applied to the keys a store holds: the prefix, the
/// delimiter's roll-up into common prefixes, where the page starts, and how
/// many keys it takes.
/// </summary>
public static class ObjectListing
{
    /// <summary>
    /// One page of <paramref name="objects"/>: the keys under <paramref name="prefix"/> after
    /// <paramref name="startAfter"/> (or after where <paramref name="continuationToken"/> left
    /// off), in ordinal order, each key or common prefix counting once towards
    /// <paramref name="maxKeys"/>.
    /// </summary>
    public static ListPage Page(IEnumerable<ObjectInfo> objects, string? prefix, string? delimiter,
        string? startAfter, string? continuationToken, int maxKeys)
    {
        prefix ??= string.Empty;
        // The token, when there is one, names the last entry of the page before, and wins over
        // start-after.
        var after = string.IsNullOrEmpty(continuationToken) ? startAfter : Resume(continuationToken);

        var page = new List<ObjectInfo>();
        var prefixes = new List<string>();
        string? last = null;
        var truncated = false;
        foreach (var item in objects
                     .Where(o => o.Key.StartsWith(prefix, StringComparison.Ordinal))
                     .DistinctBy(o => o.Key)
                     .OrderBy(o => o.Key, StringComparer.Ordinal))
        {
            if (!string.IsNullOrEmpty(after) && string.CompareOrdinal(item.Key, after) <= 0)
                continue;

            // A key with the delimiter past the prefix rolls up to everything up to and including
            // that delimiter; the common prefix stands in the listing where it sorts.
            var at = string.IsNullOrEmpty(delimiter) ? -1 : item.Key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
            var entry = at < 0 ? item.Key : item.Key[..(at + delimiter!.Length)];
            if (entry == last || (at >= 0 && !string.IsNullOrEmpty(after) && string.CompareOrdinal(entry, after) <= 0))
                continue;

            if (page.Count + prefixes.Count >= maxKeys)
            {
                truncated = page.Count + prefixes.Count > 0;
                break;
            }

            if (at < 0) page.Add(item);
            else prefixes.Add(entry);
            last = entry;
        }

        return new ListPage
        {
            Objects = page,
            CommonPrefixes = prefixes,
            IsTruncated = truncated,
            NextMarker = truncated ? last : null,
            NextContinuationToken = truncated ? Convert.ToBase64String(Encoding.UTF8.GetBytes(last!)) : null
        };
    }

    /// <summary>The entry a continuation token names; a token that is not one of ours is read as a key.</summary>
    private static string Resume(string token)
    {
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(token));
        }
        catch (FormatException)
        {
            return token;
        }
    }
}

/// <summary>What one segment of a key, between two slashes, may be.</summary>
public static class KeySegment
{
    /// <summary>
    /// Whether <paramref name="name"/> can stand as one segment of a key: not empty, no slash,
    /// and not <c>.</c> or <c>..</c>, which a path would read as a step.
    /// </summary>
    public static bool Addressable(string? name) =>
        !string.IsNullOrEmpty(name) && !name.Contains('/') && name is not "." and not "..";
}
