// Part of the stand-in for Rennono: a small working replacement used for development and tests, not Rennono itself.
using System.Security.Cryptography;
using System.Text.Json;
using S3LocalServer.Storage.Rennono;

namespace RennonoStandIn;

/// <summary>A refusal: its status, the sentence said with it and, for credentials and closed hubs, the refusal header's value.</summary>
internal sealed class Refusal(int status, string sentence, string? code = null) : Exception(sentence)
{
    public int Status { get; } = status;

    public string? Code { get; } = code;
}

/// <summary>An account with its secp384r1 key pair, held unlocked.</summary>
internal sealed class Account(string id)
{
    public string Id { get; } = id;

    public RennonoCrypto Crypto { get; } = NewKey();

    public string X => Crypto.PublicKeyX!;

    public string Y => Crypto.PublicKeyY!;

    public string Email => Id + "@standin.test";

    /// <summary>A fresh key pair: a random scalar below the curve order, unlocked in a RennonoCrypto.</summary>
    public static RennonoCrypto NewKey()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384);
        var crypto = new RennonoCrypto();
        crypto.UnlockWith(Convert.ToHexString(ecdh.ExportParameters(true).D!));
        return crypto;
    }
}

/// <summary>A hub; a fusion hub also has a tenant key pair, a hub key and that key wrapped per account.</summary>
internal sealed class Hub(Guid id, string name, string kind)
{
    public Guid Id { get; } = id;

    public string Name { get; } = name;

    public string Alias => Name;

    public string Kind { get; } = kind;

    public Guid? TenantId { get; init; }

    public RennonoCrypto? Tenant { get; init; }

    public byte[]? HubKey { get; init; }

    public Dictionary<string, string> TenantWraps { get; } = new(StringComparer.Ordinal);

    public HashSet<string> Members { get; } = new(StringComparer.Ordinal);

    public List<string> Central { get; } = [];

    public bool Closed { get; set; }
}

/// <summary>A ticket made by /dev/tickets, waiting to be claimed.</summary>
internal sealed record Ticket(Guid Id, byte[] Key, string Account, string Name, Guid? HubId, Guid? FolderId,
    bool AllowUpload, bool AllowDelete, DateTime CollectBy)
{
    public bool Claimed { get; set; }
}

/// <summary>A gateway token: its current credential, rights and reach.</summary>
internal sealed class Token
{
    public required string Name { get; init; }

    public required string Account { get; init; }

    public required string Credential { get; set; }

    public DateTime ExpiresUtc { get; set; }

    public bool AllowUpload { get; init; }

    public bool AllowDelete { get; init; }

    public Guid? HubId { get; init; }

    public Guid? FolderId { get; init; }

    public bool Revoked { get; set; }
}

/// <summary>One account's wrap of a document, made by the writer whose public key it carries.</summary>
internal sealed record Wrap(string? NameSecurity, string? ContentSecurity, string? NoteSecurity, string KeyX, string KeyY, string Role);

/// <summary>A document or folder as stored; a deleted one stays, not live, so removals can still be placed.</summary>
internal sealed class Doc
{
    public Guid Id { get; init; }

    public Guid HubId { get; init; }

    public Guid? ParentId { get; init; }

    public bool IsFolder { get; init; }

    public string Name { get; set; } = "";

    /// <summary>The name as the stand-in opened it, for name conflicts.</summary>
    public string PlainName { get; set; } = "";

    /// <summary>Written without nameSecurity: its name is packed under the hub key.</summary>
    public bool HubKeyForm { get; set; }

    public long Size { get; set; }

    public Guid? PhysicalId { get; set; }

    public string? MimeType { get; set; }

    public string? Metadata { get; set; }

    public DateTime Created { get; set; }

    public DateTime LastTouch { get; set; }

    public string Owner { get; set; } = "";

    public string WriterX { get; set; } = "";

    public string WriterY { get; set; } = "";

    public Dictionary<string, Wrap> Wraps { get; set; } = new(StringComparer.Ordinal);

    public JsonElement? PublicUser { get; set; }

    public long Seq { get; set; }

    public bool Live { get; set; } = true;
}

/// <summary>A physical document: the sealed chunks a document's content is made of.</summary>
internal sealed class Physical(Guid id, Guid hubId, string maker, Token makerToken)
{
    public Guid Id { get; } = id;

    public Guid HubId { get; } = hubId;

    public string Maker { get; } = maker;

    public Token MakerToken { get; } = makerToken;

    public Dictionary<int, byte[]> Chunks { get; } = [];

    public bool Sealed { get; set; }

    public bool GivenUp { get; set; }

    public long Size { get; set; }

    public int ChunkCount { get; set; }

    public long ChunkSize { get; set; }

    public long FileChunkSize { get; set; }

    public JsonElement? Validation { get; set; }

    public JsonElement? Keywords { get; set; }
}

/// <summary>A document leaving one account's view.</summary>
internal sealed record Removal(Guid RowId, DateTime At, string Account, Guid HubId, Guid DocId);

/// <summary>The body of tokens/peek and tokens/claim.</summary>
internal sealed record TicketProof(Guid TicketId, string? Proof, bool Collect);

/// <summary>The body of POST buckets.</summary>
internal sealed record NewHub(string? Name);

/// <summary>The body of POST physical.</summary>
internal sealed record NewPhysical(string? DomainAlias);

/// <summary>The body of POST physical/{id}/seal.</summary>
internal sealed record SealBody(long Size, int ChunkCount, long ChunkSize, long FileChunkSize, JsonElement? Validation, JsonElement? Keywords);

/// <summary>One shareForUsers entry: a wrap for account Id.</summary>
internal sealed record Share(string? Id, string? Role, string? NameSecurity, string? ContentSecurity, string? NoteSecurity);

/// <summary>The body of POST/PUT documents and of copy.</summary>
internal sealed record DocumentBody
{
    public string? DomainAlias { get; init; }

    public Guid? Folder { get; init; }

    public bool IsFolder { get; init; }

    public string? Name { get; init; }

    public string? NameSecurity { get; init; }

    public string? ContentSecurity { get; init; }

    public string? NoteSecurity { get; init; }

    public DateTime? LastTouch { get; init; }

    public Guid? PhysicalDocument { get; init; }

    public long Size { get; init; }

    public List<Share>? ShareForUsers { get; init; }

    public JsonElement? PublicUser { get; init; }

    public string? Owner { get; init; }

    public string? Metadata { get; init; }

    public string? MimeType { get; init; }
}

/// <summary>The body of POST /dev/tickets.</summary>
internal sealed record DevTicket(string? Account, string? Name = null, string? Hub = null, Guid? Folder = null,
    bool? AllowUpload = null, bool? AllowDelete = null, int? CollectSeconds = null, string? FolderPath = null);

/// <summary>What the scanner is asked to scan: the document, its content, and the ticket Rennono gave for it.</summary>
internal sealed record ScanAsked(string? Token, Guid Document, Guid Physical);

/// <summary>One scan the scanner was asked for, and whether its ticket was one Rennono gave for that document.</summary>
internal sealed record Scan(Guid Document, Guid Physical, bool Ticketed);

/// <summary>The body of POST /dev/guest-links.</summary>
internal sealed record DevGuestLink(Guid Folder);

/// <summary>The answer to a claim.</summary>
internal sealed record Claimed(string Payload, string Name, string Credential, bool AllowUpload, bool AllowDelete,
    Guid? HubId, Guid? FolderId, DateTime ExpiresUtc, string UserId, string Email);

/// <summary>A hub as buckets lists it.</summary>
internal sealed record BucketInfo(Guid Id, string Name, string DisplayName, string Alias, string Kind, Guid? TenantId);

/// <summary>A public key with the account it belongs to.</summary>
internal sealed record KeyHolder(string Id, string KeyX, string KeyY);

/// <summary>One holder of a wrap of a document.</summary>
internal sealed record Recipient(string Id, string KeyX, string KeyY, string Role, bool IsOwner, bool IsMe);

/// <summary>A document as one account sees it (the client's S3Change).</summary>
internal sealed record Row(Guid Id, Guid DomainId, Guid? ParentId, bool IsFolder, string Name, string? NameSecurity,
    string? ContentSecurity, string? NoteSecurity, string KeyX, string KeyY, long Size, Guid? PhysicalDocumentId,
    string? MimeType, DateTime LastTouch, string? Metadata, long ChunkSize, long FileChunkSize, int ChunkCount,
    DateTime Created);
