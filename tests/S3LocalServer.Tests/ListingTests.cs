/*
 * Runs ObjectListing.Page over a fixed set of keys in memory. It checks that a prefix and
 * delimiter roll keys up into common prefixes, and that max-keys, a marker and a continuation
 * token page through the entries.
 */
using S3LocalServer.Storage;

namespace S3LocalServer.Tests;

public sealed class ListingTests
{
    /// <summary>
    /// The keys are deliberately out of order, and the ObjectInfo entries carry only a key.
    /// </summary>
    private static readonly ObjectInfo[] Keys = new[] { "a.txt", "photos/2024/jan.jpg", "photos/2024/feb.jpg", "photos/2025/mar.jpg", "photos/cover.jpg", "videos/x.mp4", "z.txt" }
        .Select(k => new ObjectInfo { Key = k }).ToArray();

    /// <summary>
    /// Objects and common prefixes are merged and sorted ordinally, so the checks do not depend on
    /// how a page splits or orders them.
    /// </summary>
    private static string[] Entries(ListPage page) => page.Objects.Select(o => o.Key).Concat(page.CommonPrefixes).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void A_prefix_and_a_delimiter_roll_keys_up_into_common_prefixes()
    {
        // The arguments are the prefix, the delimiter, the marker (or start-after key), the
        // continuation token and max-keys.
        var top = ObjectListing.Page(Keys, null, "/", null, null, 1000);
        Assert.Equal(["a.txt", "z.txt"], top.Objects.Select(o => o.Key));
        Assert.Equal(["photos/", "videos/"], top.CommonPrefixes);

        var photos = ObjectListing.Page(Keys, "photos/", "/", null, null, 1000);
        Assert.Equal(["photos/cover.jpg"], photos.Objects.Select(o => o.Key));
        Assert.Equal(["photos/2024/", "photos/2025/"], photos.CommonPrefixes);
        Assert.False(photos.IsTruncated);
    }

    [Fact]
    public void Max_keys_pages_and_the_marker_or_token_goes_on_where_the_page_stopped()
    {
        // With max-keys 2, the top level (a.txt, photos/, videos/, z.txt) stops after a.txt and
        // photos/. The rolled-up prefix counts as one entry.
        var first = ObjectListing.Page(Keys, null, "/", null, null, 2);
        Assert.Equal(["a.txt", "photos/"], Entries(first));
        Assert.True(first.IsTruncated);
        Assert.Equal("photos/", first.NextMarker);

        // A marker that is a common prefix skips everything rolled up under it.
        var byMarker = ObjectListing.Page(Keys, null, "/", first.NextMarker, null, 2);
        Assert.Equal(["videos/", "z.txt"], Entries(byMarker));
        Assert.False(byMarker.IsTruncated);

        // The token from the first page wins over the "zzz" start-after key, which on its own
        // would skip everything. With no delimiter, the listing goes on after "photos/": feb, jan
        // and mar in ordinal order, with three more keys left, so the page is truncated.
        var byToken = ObjectListing.Page(Keys, null, null, "zzz", first.NextContinuationToken, 3);
        Assert.Equal(["photos/2024/feb.jpg", "photos/2024/jan.jpg", "photos/2025/mar.jpg"], Entries(byToken));
        Assert.True(byToken.IsTruncated);

        // Max-keys 0 yields no entries.
        Assert.Empty(Entries(ObjectListing.Page(Keys, null, null, null, null, 0)));
    }
}
