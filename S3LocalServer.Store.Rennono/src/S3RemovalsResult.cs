/*
 * Removals default to an empty array; there is no Next, only optional Since and AfterId.
 */
namespace S3LocalServer.Storage.Rennono;

using System;

public sealed class S3RemovalsResult
{
    public S3Removal[] Removals { get; set; } = [];
    public bool HasMore { get; set; }

    public DateTime? Since { get; set; }
    public Guid? AfterId { get; set; }
    public string Status { get; set; }
}
