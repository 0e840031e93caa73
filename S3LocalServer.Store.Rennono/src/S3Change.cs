/*
 * Mutable data holder for one tree node, either a folder or a document, carrying its parent link,
 * security strings, key parts, size, chunk figures and timestamps, with no logic.
 */
namespace S3LocalServer.Storage.Rennono;

using System;

public sealed class S3Change
{
    public Guid Id { get; set; }
    public Guid DomainId { get; set; }
    /// <summary>
    /// Nullable, so a node may carry no parent id.
    /// </summary>
    public Guid? ParentId { get; set; }
    public bool IsFolder { get; set; }
    public string Name { get; set; }
    public string NameSecurity { get; set; }
    public string ContentSecurity { get; set; }
    public string NoteSecurity { get; set; }
    public string KeyX { get; set; }
    public string KeyY { get; set; }
    public long Size { get; set; }
    public Guid? PhysicalDocumentId { get; set; }
    public string MimeType { get; set; }
    public DateTime LastTouch { get; set; }
    public string Metadata { get; set; }
    public long ChunkSize { get; set; }
    public long FileChunkSize { get; set; }
    public int ChunkCount { get; set; }
    /// <summary>
    /// Nullable, unlike LastTouch.
    /// </summary>
    public DateTime? Created { get; set; }
}
