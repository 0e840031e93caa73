/*
 * Mutable data holder for one bucket's identity, names, kind and optional tenant, with no logic.
 */
namespace S3LocalServer.Storage.Rennono;

using System;

public sealed class S3BucketInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Alias { get; set; }
    public string Kind { get; set; }
    public Guid? TenantId { get; set; }
}
