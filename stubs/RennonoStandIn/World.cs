// Part of the stand-in for Rennono: a small working replacement used for development and tests, not Rennono itself.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using S3LocalServer.Storage.Rennono;

namespace RennonoStandIn;

/// <summary>
/// Everything the stand-in holds, in memory behind one lock, and the rules it answers by. Every public method takes
/// the lock; a rule that fails throws a <see cref="Refusal"/>.
/// </summary>
internal sealed class World
{
    /// <summary>The role of a document's owner: full rights.</summary>
    public const string OwnerRole = "00000000-0000-0000-0011-000000000006";

    public const string WrongCredential = "wrongCredential";

    public const string CredentialExpired = "credentialExpired";

    public const string HubClosed = "hubClosed";

    private const string ClaimLabel = "rennono/gateway/token-claim/v1";

    private readonly object _gate = new();

    private readonly Dictionary<string, Guid> _scanTickets = new(StringComparer.Ordinal);

    private readonly List<Scan> _scans = [];
    private readonly TimeSpan _credentialLife;
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, Hub> _hubs = [];
    private readonly Dictionary<Guid, Ticket> _tickets = [];
    private readonly List<Token> _tokens = [];
    private readonly Dictionary<Guid, Doc> _docs = [];
    private readonly Dictionary<Guid, Physical> _physicals = [];
    private readonly List<Removal> _removals = [];
    private readonly Dictionary<Guid, RennonoCrypto> _guestLinks = [];
    private long _seq;
    private DateTime _stamp = DateTime.MinValue;

    public World(TimeSpan credentialLife)
    {
        _credentialLife = credentialLife;
        Seed.Plant(this);
    }

    // ---- Seeding and /dev ----

    public void AddAccount(string id)
    {
        lock (_gate) _accounts.Add(id, new Account(id));
    }

    /// <summary>A seeded hub; a fusion hub gets a tenant key pair and a hub key wrapped for <paramref name="tenantFor"/>.</summary>
    public void AddHub(string name, bool fusion, string[] members, string[] central, string[]? tenantFor = null)
    {
        lock (_gate)
        {
            var hub = fusion
                ? new Hub(Guid.NewGuid(), name, "fusion") { TenantId = Guid.NewGuid(), Tenant = Account.NewKey(), HubKey = RennonoCrypto.Random(32) }
                : new Hub(Guid.NewGuid(), name, "standard");
            hub.Members.UnionWith(members);
            hub.Central.AddRange(central);
            foreach (var id in tenantFor ?? [])
                hub.TenantWraps[id] = hub.Tenant!.WrapKey(_accounts[id].X, _accounts[id].Y, hub.HubKey!, RennonoCrypto.Random(12));
            _hubs.Add(hub.Id, hub);
        }
    }

    /// <summary>A ticket string, <c>dev-1:</c> then base64 of the id's big-endian bytes and the 32-byte key.</summary>
    public string MintTicket(DevTicket asked)
    {
        lock (_gate)
        {
            var account = asked.Account is not null && _accounts.TryGetValue(asked.Account, out var a)
                ? a : throw NotFound($"There is no account '{asked.Account}'.");
            Hub? hub = null;
            if (asked.Hub is not null)
                hub = _hubs.Values.FirstOrDefault(h => h.Name == asked.Hub) ?? throw NotFound($"There is no hub '{asked.Hub}'.");
            // A folder may be named by its path in the hub instead of its id.
            var folderId = asked.Folder;
            foreach (var segment in hub is null ? [] : (asked.FolderPath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries))
                folderId = _docs.Values.FirstOrDefault(d => d is { Live: true, IsFolder: true } && d.HubId == hub.Id &&
                    d.ParentId == folderId && d.PlainName == segment)?.Id ?? throw NotFound($"There is no folder '{asked.FolderPath}'.");
            if (folderId is { } scoped)
            {
                var folder = _docs.GetValueOrDefault(scoped);
                if (folder is not { Live: true, IsFolder: true }) throw NotFound("There is no such folder.");
                if (hub is not null && folder.HubId != hub.Id) throw Bad("That folder is not in that hub.");
                hub = _hubs[folder.HubId];
            }
            var ticket = new Ticket(Guid.NewGuid(), RandomNumberGenerator.GetBytes(32), account.Id,
                asked.Name ?? account.Id + "-token", hub?.Id, folderId, asked.AllowUpload ?? true, asked.AllowDelete ?? true,
                DateTime.UtcNow.AddSeconds(asked.CollectSeconds ?? 600));
            _tickets.Add(ticket.Id, ticket);
            return "dev-1:" + Convert.ToBase64String([.. ticket.Id.ToByteArray(bigEndian: true), .. ticket.Key]);
        }
    }

    public void ExpireToken(string name)
    {
        lock (_gate) foreach (var token in Named(name)) token.ExpiresUtc = DateTime.UtcNow;
    }

    public void RevokeToken(string name)
    {
        lock (_gate) foreach (var token in Named(name)) token.Revoked = true;
    }

    public void CloseHub(string name)
    {
        lock (_gate)
            (_hubs.Values.FirstOrDefault(h => h.Name == name) ?? throw NotFound($"There is no hub '{name}'.")).Closed = true;
    }

    /// <summary>A ticket a scanner fetches a document's content with, and the tenant of its hub.</summary>
    public (string Token, Guid? Tenant) ScanTicket(Token t, Guid id)
    {
        lock (_gate)
        {
            var doc = Document(t, id);
            var token = NewCredential();
            _scanTickets[token] = doc.Id;
            return (token, _hubs[doc.HubId].TenantId);
        }
    }

    public void Scanned(ScanAsked asked)
    {
        lock (_gate)
            _scans.Add(new Scan(asked.Document, asked.Physical,
                asked.Token is not null && _scanTickets.GetValueOrDefault(asked.Token) == asked.Document));
    }

    public List<Scan> Scans()
    {
        lock (_gate) return [.. _scans];
    }

    /// <summary>What the content of the document at a path in a hub was sealed with: its validation and keywords.</summary>
    public object Carried(string hub, string path)
    {
        lock (_gate)
        {
            var hubId = _hubs.Values.FirstOrDefault(h => h.Name == hub)?.Id ?? throw NotFound($"There is no hub '{hub}'.");
            Doc? doc = null;
            foreach (var segment in path.Split('/'))
                doc = _docs.Values.FirstOrDefault(d => d.Live && d.HubId == hubId && d.ParentId == doc?.Id && d.PlainName == segment)
                    ?? throw NotFound($"There is nothing at '{path}'.");
            var physical = doc!.PhysicalId is { } id ? _physicals.GetValueOrDefault(id) : null;
            return new { physical?.Validation, physical?.Keywords };
        }
    }

    public RennonoCrypto AddGuestLink(Guid folder)
    {
        lock (_gate)
        {
            if (_docs.GetValueOrDefault(folder) is not { Live: true, IsFolder: true }) throw NotFound("There is no such folder.");
            return _guestLinks[folder] = Account.NewKey();
        }
    }

    private List<Token> Named(string name)
    {
        var named = _tokens.Where(t => t.Name == name).ToList();
        return named.Count > 0 ? named : throw NotFound($"There is no token '{name}'.");
    }

    // ---- Tickets and credentials ----

    public (Guid? Hub, Guid? Folder) Peek(TicketProof proof)
    {
        lock (_gate)
        {
            var ticket = Proven(proof);
            return (ticket.HubId, ticket.FolderId);
        }
    }

    /// <summary>Spends a ticket: makes its token, and hands the account's private key over sealed with the ticket key.</summary>
    public Claimed Claim(TicketProof proof)
    {
        lock (_gate)
        {
            var ticket = Proven(proof);
            if (ticket.Claimed) throw Conflict("That ticket was already claimed.");
            if (DateTime.UtcNow > ticket.CollectBy) throw new Refusal(410, "That ticket was not collected in time.");
            ticket.Claimed = true;
            var token = new Token
            {
                Name = ticket.Name, Account = ticket.Account, Credential = NewCredential(),
                ExpiresUtc = DateTime.UtcNow + _credentialLife, AllowUpload = ticket.AllowUpload,
                AllowDelete = ticket.AllowDelete, HubId = ticket.HubId, FolderId = ticket.FolderId,
            };
            _tokens.Add(token);
            var account = _accounts[ticket.Account];
            var payload = RennonoCrypto.EncryptPacked(ticket.Key,
                JsonSerializer.Serialize(new { privateKey = account.Crypto.PrivateKeyHex }));
            return new Claimed(payload, token.Name, token.Credential, token.AllowUpload, token.AllowDelete,
                token.HubId, token.FolderId, token.ExpiresUtc, account.Id, account.Email);
        }
    }

    private Ticket Proven(TicketProof proof)
    {
        var unknown = NotFound("There is no such ticket, or the proof is wrong.");
        if (!_tickets.TryGetValue(proof.TicketId, out var ticket)) throw unknown;
        byte[] given;
        try { given = Convert.FromBase64String(proof.Proof ?? ""); }
        catch (FormatException) { throw unknown; }
        var expected = HKDF.DeriveKey(HashAlgorithmName.SHA256, ticket.Key, 32, null, Encoding.UTF8.GetBytes(ClaimLabel));
        return CryptographicOperations.FixedTimeEquals(given, expected) ? ticket : throw unknown;
    }

    /// <summary>The token a credential belongs to, when it is current, not revoked and not expired.</summary>
    public Token Authenticate(string? credential)
    {
        lock (_gate)
        {
            var token = Current(credential);
            return DateTime.UtcNow < token.ExpiresUtc
                ? token
                : throw new Refusal(401, "This credential has expired; renew it.", CredentialExpired);
        }
    }

    /// <summary>A new credential for the token whose current credential this is, expired or not.</summary>
    public (string Credential, DateTime ExpiresUtc) Renew(string? credential)
    {
        lock (_gate)
        {
            var token = Current(credential);
            token.Credential = NewCredential();
            token.ExpiresUtc = DateTime.UtcNow + _credentialLife;
            return (token.Credential, token.ExpiresUtc);
        }
    }

    private Token Current(string? credential) =>
        _tokens.FirstOrDefault(t => credential is not null && t.Credential == credential && !t.Revoked)
        ?? throw new Refusal(401, "This credential is not one Rennono knows.", WrongCredential);

    private static string NewCredential() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    // ---- Hubs ----

    public List<BucketInfo> Buckets(Token t)
    {
        lock (_gate)
            return _hubs.Values.Where(h => h.Members.Contains(t.Account) && (t.HubId is null || t.HubId == h.Id))
                .OrderBy(h => h.Name, StringComparer.Ordinal).Select(Info).ToList();
    }

    public BucketInfo CreateHub(Token t, string? name)
    {
        lock (_gate)
        {
            MayUpload(t);
            Unscoped(t);
            if (string.IsNullOrWhiteSpace(name)) throw Bad("A hub needs a name.");
            if (_hubs.Values.Any(h => h.Name == name)) throw Conflict($"A hub named '{name}' already exists.");
            var hub = new Hub(Guid.NewGuid(), name, "standard");
            hub.Members.Add(t.Account);
            hub.Central.Add(t.Account);
            _hubs.Add(hub.Id, hub);
            return Info(hub);
        }
    }

    public void DeleteHub(Token t, Guid id)
    {
        lock (_gate)
        {
            MayDelete(t);
            Unscoped(t);
            var hub = HubById(t, id);
            if (_docs.Values.Any(d => d.Live && d.HubId == hub.Id)) throw Conflict("That hub still holds documents or folders.");
            _hubs.Remove(hub.Id);
        }
    }

    public List<KeyHolder> CentralAccounts(Token t, string alias)
    {
        lock (_gate)
            return HubByAlias(t, alias).Central.Select(id => _accounts[id]).Select(a => new KeyHolder(a.Id, a.X, a.Y)).ToList();
    }

    public (string KeyDataSecurity, string KeyX, string KeyY) TenantKey(Token t, string idOrAlias)
    {
        lock (_gate)
        {
            var hub = HubByAlias(t, idOrAlias);
            return hub.Tenant is not null && hub.TenantWraps.TryGetValue(t.Account, out var wrapped)
                ? (wrapped, hub.Tenant.PublicKeyX!, hub.Tenant.PublicKeyY!)
                : throw NotFound("No tenant key of that hub is wrapped for this account.");
        }
    }

    private static BucketInfo Info(Hub h) => new(h.Id, h.Name, h.Name, h.Alias, h.Kind, h.TenantId);

    private Hub HubById(Token t, Guid id) => Reach(t, _hubs.GetValueOrDefault(id));

    private Hub HubByAlias(Token t, string? alias) =>
        Reach(t, _hubs.Values.FirstOrDefault(h => h.Alias == alias)
            ?? (Guid.TryParse(alias, out var id) ? _hubs.GetValueOrDefault(id) : null));

    /// <summary>The hub, when it exists, is open, the account is a member and the token reaches it.</summary>
    private Hub Reach(Token t, Hub? hub)
    {
        if (hub is null || !hub.Members.Contains(t.Account)) throw NotFound("There is no such hub.");
        Open(hub.Id);
        if (t.HubId is { } scope && scope != hub.Id) throw Forbidden("This token reaches only its own hub.");
        return hub;
    }

    private void Open(Guid hubId)
    {
        if (_hubs.GetValueOrDefault(hubId) is { Closed: true } hub)
            throw new Refusal(403, $"The hub '{hub.Name}' has been closed by its administrator.", HubClosed);
    }

    // ---- Documents ----

    public Guid PostDocument(Token t, DocumentBody b)
    {
        lock (_gate)
        {
            MayUpload(t);
            var hub = HubByAlias(t, b.DomainAlias);
            var parent = Folder(t, hub, b.Folder);
            var me = _accounts[t.Account];
            var owner = Owner(b.Owner, me);
            var plain = OpenName(hub, owner, me, b.Name, b.NameSecurity);
            Clash(hub.Id, parent, b.IsFolder, plain, null);
            Content(me, b.PhysicalDocument, b.Size, null);
            var doc = new Doc { Id = Guid.NewGuid(), HubId = hub.Id, ParentId = parent, IsFolder = b.IsFolder };
            Fill(doc, b, me, owner, plain);
            Touch(doc);
            doc.Created = doc.LastTouch;
            _docs.Add(doc.Id, doc);
            return doc.Id;
        }
    }

    public Guid PutDocument(Token t, Guid id, DocumentBody b)
    {
        lock (_gate)
        {
            MayUpload(t);
            var doc = Document(t, id);
            if (b.DomainAlias is not null && HubByAlias(t, b.DomainAlias).Id != doc.HubId)
                throw Bad("That document is not in that hub.");
            if (b.LastTouch is { } seen && Utc(seen) != doc.LastTouch)
                throw Conflict("The document was written after that lastTouch; read it again.");
            var me = _accounts[t.Account];
            var owner = Owner(b.Owner, me);
            var plain = OpenName(_hubs[doc.HubId], owner, me, b.Name, b.NameSecurity);
            Clash(doc.HubId, doc.ParentId, doc.IsFolder, plain, doc.Id);
            Content(me, b.PhysicalDocument, b.Size, doc.PhysicalId);
            var before = Viewers(doc);
            var was = doc.PhysicalId;
            Fill(doc, b, me, owner, plain);
            Touch(doc);
            Leave(doc, before.Except(Viewers(doc)));
            Sweep(was);
            return doc.Id;
        }
    }

    /// <summary>A new document in the target hub over the source's physical document, wrapped first for the caller.</summary>
    public Guid Copy(Token t, Guid id, DocumentBody b)
    {
        lock (_gate)
        {
            MayUpload(t);
            var source = Document(t, id);
            if (source.IsFolder) throw Bad("A folder is not copied.");
            var hub = HubByAlias(t, b.DomainAlias);
            var parent = Folder(t, hub, b.Folder);
            if (b.LastTouch is { } seen && Utc(seen) != source.LastTouch)
                throw Conflict("The source was written after that lastTouch; read it again.");
            var me = _accounts[t.Account];
            var plain = OpenName(hub, me, me, b.Name, b.NameSecurity);
            Clash(hub.Id, parent, false, plain, null);
            var doc = new Doc { Id = Guid.NewGuid(), HubId = hub.Id, ParentId = parent };
            Fill(doc, b with
            {
                Owner = null, Size = source.Size, PhysicalDocument = source.PhysicalId,
                MimeType = source.MimeType, Metadata = source.Metadata,
            }, me, me, plain);
            Touch(doc);
            doc.Created = doc.LastTouch;
            _docs.Add(doc.Id, doc);
            return doc.Id;
        }
    }

    /// <summary>Deletes a document, or an empty folder; <paramref name="folderOnly"/> for the folder call.</summary>
    public void Delete(Token t, Guid id, string? alias, bool folderOnly)
    {
        lock (_gate)
        {
            MayDelete(t);
            var doc = Document(t, id);
            if (alias is not null && HubByAlias(t, alias).Id != doc.HubId) throw NotFound("There is no such document in that hub.");
            if (folderOnly && !doc.IsFolder) throw NotFound("There is no such folder.");
            if (doc.IsFolder && _docs.Values.Any(d => d.Live && d.ParentId == doc.Id)) throw Conflict("That folder is not empty.");
            var viewers = Viewers(doc);
            doc.Live = false;
            doc.Seq = ++_seq;
            Leave(doc, viewers);
            Sweep(doc.PhysicalId);
        }
    }

    public List<Recipient> Recipients(Token t, Guid id)
    {
        lock (_gate)
        {
            var doc = Document(t, id);
            return doc.Wraps.OrderByDescending(w => w.Key == doc.Owner)
                .Select(w => (Account: _accounts[w.Key], Wrap: w.Value))
                .Select(w => new Recipient(w.Account.Id, w.Account.X, w.Account.Y, w.Wrap.Role, w.Account.Id == doc.Owner, w.Account.Id == t.Account))
                .ToList();
        }
    }

    /// <summary>The guest link key of the document or folder, or of a folder above either; null when none.</summary>
    public RennonoCrypto? GuestLink(Token t, Guid? document, Guid? folder)
    {
        lock (_gate)
        {
            foreach (var id in new[] { document, folder })
            {
                if (id is not { } start || start == Guid.Empty) continue;
                for (var at = start == t.FolderId ? _docs.GetValueOrDefault(start) : Document(t, start); at is not null;
                     at = at.ParentId is { } up ? _docs.GetValueOrDefault(up) : null)
                    if (_guestLinks.TryGetValue(at.Id, out var key)) return key;
            }
            return null;
        }
    }

    /// <summary>
    /// The live document, when its hub is open, the token reaches it and the account sees it. For a folder token the
    /// scope folder itself is its root and not a document it reaches.
    /// </summary>
    private Doc Document(Token t, Guid id)
    {
        if (_docs.GetValueOrDefault(id) is not { Live: true } doc) throw NotFound("There is no such document.");
        Open(doc.HubId);
        if (!InScope(t, doc)) throw Forbidden("That document is outside this token's reach.");
        return Sees(t.Account, doc) ? doc : throw NotFound("There is no such document.");
    }

    /// <summary>The folder a write goes into: null or the scope folder is the token's root.</summary>
    private Guid? Folder(Token t, Hub hub, Guid? folder)
    {
        if (folder is null || folder == Guid.Empty || folder == t.FolderId) return t.FolderId;
        if (_docs.GetValueOrDefault(folder.Value) is not { Live: true, IsFolder: true } found || found.HubId != hub.Id ||
            !Sees(t.Account, found))
            throw NotFound("There is no such folder in that hub.");
        return InScope(t, found) ? found.Id : throw Forbidden("That folder is outside this token's reach.");
    }

    private Account Owner(string? owner, Account me) =>
        owner is null ? me : _accounts.GetValueOrDefault(owner) ?? throw Bad($"There is no account '{owner}'.");

    /// <summary>
    /// The plain name: with nameSecurity, opened by the primary wrap's account with the writer's public key to
    /// {"name","mimeType"}; without, unpacked with the hub key.
    /// </summary>
    private static string OpenName(Hub hub, Account holder, Account writer, string? name, string? nameSecurity)
    {
        if (string.IsNullOrEmpty(name)) throw Bad("A document needs a name.");
        if (string.IsNullOrEmpty(nameSecurity))
            return (hub.HubKey is null ? null : RennonoCrypto.DecryptPacked(hub.HubKey, name))
                ?? throw Bad("A name without nameSecurity must be packed under the hub key of a fusion hub, and this one does not open.");
        var json = holder.Crypto.DecryptPayload(writer.X, writer.Y, name, nameSecurity);
        try
        {
            using var opened = JsonDocument.Parse(json!);
            return opened.RootElement.GetProperty("name").GetString() ?? "";
        }
        catch (Exception error) when (error is JsonException or ArgumentNullException or KeyNotFoundException or InvalidOperationException)
        {
            throw Bad($"The name does not open for '{holder.Id}' as a JSON document with a name.");
        }
    }

    private void Clash(Guid hubId, Guid? parent, bool isFolder, string plain, Guid? self)
    {
        if (_docs.Values.Any(d => d.Live && d.HubId == hubId && d.ParentId == parent && d.IsFolder == isFolder &&
                                  d.Id != self && d.PlainName == plain))
            throw Conflict($"A {(isFolder ? "folder" : "document")} of that name is already there.");
    }

    /// <summary>Checks a physical document a write points at: sealed, made by this account (unless kept), of that size.</summary>
    private void Content(Account me, Guid? physical, long size, Guid? kept)
    {
        if (physical is not { } id) return;
        if (_physicals.GetValueOrDefault(id) is not { } p || (id != kept && p.Maker != me.Id))
            throw NotFound("There is no such physical document of this account.");
        if (!p.Sealed) throw Bad("That physical document is not sealed.");
        if (p.Size != size) throw Bad($"The size {size} is not the physical document's size {p.Size}.");
    }

    private void Fill(Doc doc, DocumentBody b, Account me, Account owner, string plain)
    {
        doc.Name = b.Name!;
        doc.PlainName = plain;
        doc.HubKeyForm = string.IsNullOrEmpty(b.NameSecurity);
        doc.Size = b.Size;
        doc.PhysicalId = b.PhysicalDocument;
        doc.MimeType = b.MimeType;
        doc.Metadata = b.Metadata;
        doc.Owner = owner.Id;
        doc.WriterX = me.X;
        doc.WriterY = me.Y;
        doc.PublicUser = b.PublicUser?.Clone();
        var wraps = new Dictionary<string, Wrap>(StringComparer.Ordinal)
        {
            [owner.Id] = new(b.NameSecurity, b.ContentSecurity, b.NoteSecurity, me.X, me.Y, OwnerRole),
        };
        foreach (var share in b.ShareForUsers ?? [])
        {
            if (share.Id is null || !_accounts.ContainsKey(share.Id)) throw Bad($"There is no account '{share.Id}' to share with.");
            wraps.TryAdd(share.Id, new(share.NameSecurity, share.ContentSecurity, share.NoteSecurity, me.X, me.Y, share.Role ?? OwnerRole));
        }
        doc.Wraps = wraps;
    }

    /// <summary>Stamps a write: lastTouch now (strictly later than before) and the next sequence number.</summary>
    private void Touch(Doc doc)
    {
        var now = DateTime.UtcNow;
        doc.LastTouch = now > doc.LastTouch ? now : doc.LastTouch.AddTicks(1);
        doc.Seq = ++_seq;
    }

    private bool Sees(string account, Doc doc) =>
        doc.Wraps.ContainsKey(account) ||
        (doc.HubKeyForm && _hubs.GetValueOrDefault(doc.HubId)?.TenantWraps.ContainsKey(account) == true);

    private List<string> Viewers(Doc doc) => _accounts.Keys.Where(a => Sees(a, doc)).ToList();

    /// <summary>Within the token's hub, and for a folder token strictly below its folder.</summary>
    private bool InScope(Token t, Doc doc)
    {
        if (t.HubId is { } hub && hub != doc.HubId) return false;
        if (t.FolderId is not { } folder) return true;
        for (var up = doc.ParentId; up is { } at; up = _docs.GetValueOrDefault(at)?.ParentId)
            if (at == folder) return true;
        return false;
    }

    private void Leave(Doc doc, IEnumerable<string> accounts)
    {
        foreach (var account in accounts) _removals.Add(new Removal(Guid.NewGuid(), Stamp(), account, doc.HubId, doc.Id));
    }

    /// <summary>A removal time, strictly later than every one handed out before.</summary>
    private DateTime Stamp()
    {
        var now = DateTime.UtcNow;
        return _stamp = now > _stamp ? now : _stamp.AddTicks(1);
    }

    private static DateTime Utc(DateTime time) => time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;

    // ---- Listing ----

    public (List<Row> Rows, Guid? Next, bool HasMore) Children(Token t, Guid domain, Guid? parent, Guid? after, int? limit)
    {
        lock (_gate)
        {
            var hub = HubById(t, domain);
            var level = parent is null || parent == Guid.Empty || parent == t.FolderId ? t.FolderId : parent;
            if (level is { } folder && level != t.FolderId && _docs.GetValueOrDefault(folder) is { } f && f.HubId == hub.Id && !InScope(t, f))
                throw Forbidden("That folder is outside this token's reach.");
            var (rows, more) = Page(Visible(t, hub.Id).Where(d => d.ParentId == level && (after is null || d.Id.CompareTo(after.Value) > 0))
                .OrderBy(d => d.Id), limit);
            return (rows.Select(d => Row(t, d)).ToList(), rows.Count > 0 ? rows[^1].Id : null, more);
        }
    }

    public (List<Row> Rows, string Next, bool HasMore) Changes(Token t, Guid domain, string? since, int? limit)
    {
        lock (_gate)
        {
            var hub = HubById(t, domain);
            var from = 0L;
            if (since is not null && !long.TryParse(since, NumberStyles.None, CultureInfo.InvariantCulture, out from))
                throw Bad("That is not a cursor this feed gave out.");
            var (rows, more) = Page(Visible(t, hub.Id).Where(d => d.Seq > from).OrderBy(d => d.Seq), limit);
            return (rows.Select(d => Row(t, d)).ToList(), rows.Count > 0 ? rows[^1].Seq.ToString(CultureInfo.InvariantCulture) : since ?? "0", more);
        }
    }

    public (List<Guid> Ids, Guid? Next, bool HasMore) Ids(Token t, Guid domain, Guid? after, int? limit)
    {
        lock (_gate)
        {
            var hub = HubById(t, domain);
            var (rows, more) = Page(Visible(t, hub.Id).Where(d => after is null || d.Id.CompareTo(after.Value) > 0).OrderBy(d => d.Id), limit);
            return (rows.Select(d => d.Id).ToList(), rows.Count > 0 ? rows[^1].Id : null, more);
        }
    }

    /// <summary>The documents that left this account's view in the hub, oldest first, after (since, afterId).</summary>
    public (List<string> Digests, bool HasMore, DateTime? Since, Guid? AfterId) Removals(Token t, Guid domain, string? since,
        Guid? afterId, int? limit, bool latest)
    {
        lock (_gate)
        {
            var hub = HubById(t, domain);
            var mine = _removals.Where(r => r.Account == t.Account && r.HubId == hub.Id && InScope(t, _docs[r.DocId]));
            if (latest)
            {
                var last = mine.LastOrDefault();
                return ([], false, last?.At ?? Stamp(), last?.RowId);
            }
            DateTime? from = null;
            if (since is not null)
                from = DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                    ? Utc(parsed) : throw Bad("That since is not an ISO-8601 time.");
            var (rows, more) = Page(mine.Where(r => from is null || r.At > from ||
                (r.At == from && afterId is { } a && r.RowId.CompareTo(a) > 0)), limit);
            return (rows.Select(r => S3Removal.DigestOf(r.DocId)).ToList(), more,
                rows.Count > 0 ? rows[^1].At : from, rows.Count > 0 ? rows[^1].RowId : afterId);
        }
    }

    private IEnumerable<Doc> Visible(Token t, Guid hubId) =>
        _docs.Values.Where(d => d.Live && d.HubId == hubId && Sees(t.Account, d) && InScope(t, d));

    private static (List<T> Rows, bool More) Page<T>(IEnumerable<T> all, int? limit)
    {
        var take = Math.Clamp(limit ?? 1000, 1, 10000);
        var rows = all.Take(take + 1).ToList();
        var more = rows.Count > take;
        if (more) rows.RemoveAt(take);
        return (rows, more);
    }

    /// <summary>A document as the token's account sees it; a folder token's folder reads as the root (parentId null).</summary>
    private Row Row(Token t, Doc d)
    {
        var physical = d.PhysicalId is { } id ? _physicals.GetValueOrDefault(id) : null;
        var wrap = d.Wraps.GetValueOrDefault(t.Account) ?? new Wrap(null, null, null, d.WriterX, d.WriterY, OwnerRole);
        return new Row(d.Id, d.HubId, d.ParentId == t.FolderId ? null : d.ParentId, d.IsFolder, d.Name, wrap.NameSecurity,
            wrap.ContentSecurity, wrap.NoteSecurity, wrap.KeyX, wrap.KeyY, d.Size, d.PhysicalId, d.MimeType, d.LastTouch,
            d.Metadata, physical?.ChunkSize ?? 0, physical?.FileChunkSize ?? 0, physical?.ChunkCount ?? 0, d.Created);
    }

    // ---- Physical documents ----

    public Guid NewPhysical(Token t, string? alias)
    {
        lock (_gate)
        {
            MayUpload(t);
            var hub = HubByAlias(t, alias);
            var physical = new Physical(Guid.NewGuid(), hub.Id, t.Account, t);
            _physicals.Add(physical.Id, physical);
            return physical.Id;
        }
    }

    public void PutChunk(Token t, Guid id, int num, byte[] bytes)
    {
        lock (_gate)
        {
            if (num < 0) throw Bad("A chunk number is 0 or more.");
            Making(t, id).Chunks[num] = bytes;
        }
    }

    public void Seal(Token t, Guid id, SealBody s)
    {
        lock (_gate)
        {
            var physical = Making(t, id);
            if (s.ChunkCount < 0 || s.Size < 0) throw Bad("A size and a chunk count are 0 or more.");
            var missing = Enumerable.Range(0, s.ChunkCount).Where(n => !physical.Chunks.ContainsKey(n)).ToList();
            if (missing.Count > 0) throw Bad($"Chunks {string.Join(", ", missing)} were not sent.");
            foreach (var extra in physical.Chunks.Keys.Where(n => n >= s.ChunkCount).ToList()) physical.Chunks.Remove(extra);
            physical.Size = s.Size;
            physical.ChunkCount = s.ChunkCount;
            physical.ChunkSize = s.ChunkSize;
            physical.FileChunkSize = s.FileChunkSize;
            physical.Validation = s.Validation?.Clone();
            physical.Keywords = s.Keywords?.Clone();
            physical.Sealed = true;
        }
    }

    public void GiveUp(Token t, Guid id)
    {
        lock (_gate)
        {
            if (_physicals.GetValueOrDefault(id) is not { } physical) throw NotFound("There is no such physical document.");
            Open(physical.HubId);
            if (physical.Maker != t.Account) throw Forbidden("Only the account that made a physical document gives it up.");
            physical.GivenUp = true;
            Sweep(id);
        }
    }

    /// <summary>A chunk, for the physical document's maker or an account that sees a document pointing at it.</summary>
    public byte[] Chunk(Token t, Guid id, int num)
    {
        lock (_gate)
        {
            if (_physicals.GetValueOrDefault(id) is not { } physical) throw NotFound("There is no such physical document.");
            Open(physical.HubId);
            var mine = physical.Maker == t.Account && (t.HubId is null || t.HubId == physical.HubId);
            if (!mine && !_docs.Values.Any(d => d.Live && d.PhysicalId == id && Sees(t.Account, d) && InScope(t, d)))
                throw NotFound("There is no such physical document.");
            return physical.Chunks.TryGetValue(num, out var bytes) ? bytes : throw NotFound($"There is no chunk {num}.");
        }
    }

    private Physical Making(Token t, Guid id)
    {
        if (_physicals.GetValueOrDefault(id) is not { } physical) throw NotFound("There is no such physical document.");
        Open(physical.HubId);
        if (physical.MakerToken != t) throw Forbidden("Only the token that began this physical document sends its chunks.");
        return physical.Sealed ? throw Conflict("That physical document is already sealed.") : physical;
    }

    /// <summary>Drops a given-up physical document once no live document points at it.</summary>
    private void Sweep(Guid? id)
    {
        if (id is { } gone && _physicals.GetValueOrDefault(gone) is { GivenUp: true } &&
            !_docs.Values.Any(d => d.Live && d.PhysicalId == gone))
            _physicals.Remove(gone);
    }

    // ---- Rights ----

    private static void MayUpload(Token t)
    {
        if (!t.AllowUpload) throw Forbidden("This token may not upload.");
    }

    private static void MayDelete(Token t)
    {
        if (!t.AllowDelete) throw Forbidden("This token may not delete.");
    }

    private static void Unscoped(Token t)
    {
        if (t.HubId is not null) throw Forbidden("Only a token for every hub creates or deletes hubs.");
    }

    private static Refusal Bad(string sentence) => new(400, sentence);

    private static Refusal Forbidden(string sentence) => new(403, sentence);

    private static Refusal NotFound(string sentence) => new(404, sentence);

    private static Refusal Conflict(string sentence) => new(409, sentence);
}
