/*
 * Changes default to an empty array; Next is a string, HasMore a flag.
 */
namespace S3LocalServer.Storage.Rennono;

public sealed class S3ChangesResult
{
    public S3Change[] Changes { get; set; } = [];
    public string Next { get; set; }
    public bool HasMore { get; set; }
}
