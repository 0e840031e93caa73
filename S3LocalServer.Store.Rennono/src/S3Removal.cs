namespace S3LocalServer.Storage.Rennono;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>A node-id removal event — only the opaque <see cref="Digest"/>.</summary>
public sealed class S3Removal
{
    public string Digest { get; set; }

    /// <summary>
    /// Hashes the hyphenated lower-case "D" text of the Guid, giving 64 lower-case hex characters.
    /// </summary>
    public static string DigestOf(Guid id) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id.ToString("D")))).ToLowerInvariant();
}
