namespace S3LocalServer.Storage.Rennono;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Rennono document keywords: base64(SHA512(word + privateKey)). Words of a <c>text/plain</c> or <c>text/csv</c>
/// body come first, lower-cased and split on non-word characters, leaving room for the deduplicated filename
/// words, which follow, up to <see cref="MostWords"/> in total.
/// </summary>
public static partial class RennonoKeywords
{
    public const int TextCap = 20_971_520;
    public const int MostWords = 100_000;
    public static bool IndexesContent(string contentType)
    {
        // Drops parameters and case, so "Text/CSV; charset=utf-8" gives "text/csv". A null type
        // gives false.
        string mime = (contentType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        return mime is "text/plain" or "text/csv";
    }

    /// <summary>The structured <c>tags</c> array for a document: base64(SHA512(word + privateKey)) per kept word.</summary>
    public static string[] For(string name, string contentType, byte[] content, string privateKey)
    {
        string[] nameWords = Words(name).Distinct().ToArray();
        // Reserves room for every distinct name word so body words cannot crowd them out.
        int capacity = MostWords - nameWords.Length;
        HashSet<string> seen = new HashSet<string>();
        List<string> kept = new List<string>();

        // Text body — only for text/plain and text/csv.
        if (content != null && IndexesContent(contentType))
        {
            foreach (string word in Words(Decode(content)))
            {
                if (kept.Count >= capacity)
                    break;
                // A name word also found in the body is kept once, at its body position.
                if (seen.Add(word))
                    kept.Add(word);
            }
        }

        foreach (string word in nameWords)
            if (seen.Add(word))
                kept.Add(word);

        // The same word and key always give the same tag. Each tag is 88 base64 characters from
        // the 64-byte hash.
        return kept.Select(w => Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(w + privateKey)))).ToArray();
    }

    /// <summary>
    /// Only ASCII letters, digits and underscore form words, so "Q3-Report.csv" gives q3, report
    /// and csv.
    /// </summary>
    private static IEnumerable<string> Words(string text) =>
        WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value);

    /// <summary>
    /// UTF-16 BOM → UTF-16 (big-endian for FE FF); interleaved null bytes → UTF-16 (cheap null-byte probe); otherwise UTF-8.
    /// </summary>
    private static string Decode(byte[] bytes)
    {
        // Invalid UTF-8 bytes are replaced rather than throwing.
        return (bytes is [0xFE, 0xFF, ..] ? Encoding.BigEndianUnicode : LooksLikeUtf16(bytes) ? Encoding.Unicode : new UTF8Encoding(false, false)).GetString(bytes);
    }

    private static bool LooksLikeUtf16(byte[] bytes)
    {
        // An odd length cannot be UTF-16.
        if (bytes.Length < 2 || bytes.Length % 2 != 0)
            return false;
        if (bytes[0] == 0xFF && bytes[1] == 0xFE)
            return true;   // LE BOM
        int zeros = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] == 0x00)
            {
                if (i % 2 == 0)
                    return false;   // a zero on an even offset means LE UTF-16 can't hold it
                zeros++;
            }
        }
        // More than a quarter of the bytes must be zero, so 8 bytes need at least 3 zeros.
        return zeros > bytes.Length / 4.0;
    }

    [GeneratedRegex("[A-Za-z0-9_]+")]
    private static partial Regex WordPattern();
}
