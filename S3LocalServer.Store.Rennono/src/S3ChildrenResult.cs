/*
 * Children default to an empty array; Next is a nullable Guid.
 */
namespace S3LocalServer.Storage.Rennono;

using System;

public sealed class S3ChildrenResult
{
    public S3Change[] Children { get; set; } = [];
    public Guid? Next { get; set; }
    public bool HasMore { get; set; }
}
