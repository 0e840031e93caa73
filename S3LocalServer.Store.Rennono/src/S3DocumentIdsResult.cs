/*
 * Ids default to an empty array; Next is a nullable Guid.
 */
namespace S3LocalServer.Storage.Rennono;

using System;

public sealed class S3DocumentIdsResult
{
    public Guid[] Ids { get; set; } = [];
    public Guid? Next { get; set; }
    public bool HasMore { get; set; }
}
