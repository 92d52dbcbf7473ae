using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace VideoPhonePeer.Models;

/// <summary>
/// One row of the member list as shown. The computed properties have no setter of their own, so the
/// setters they depend on announce them.
/// </summary>
public sealed class GroupMember : INotifyPropertyChanged
{
    public string PeerId { get; set; } = "";
    public string PublicKey { get; set; } = "";

    private string _displayName = "";
    public string DisplayName { get => _displayName; set => Set(ref _displayName, value); }

    private MemberRole _role;
    /// <summary>
    /// RoleText is worked out from Role, so it is announced only when Role actually changes.
    /// </summary>
    public MemberRole Role { get => _role; set { if (Set(ref _role, value)) Raise(nameof(RoleText)); } }

    private MemberStatus _status;
    /// <summary>
    /// IsPending and StatusText are worked out from Status, so they are announced only when Status
    /// actually changes.
    /// </summary>
    public MemberStatus Status { get => _status; set { if (Set(ref _status, value)) { Raise(nameof(IsPending)); Raise(nameof(StatusText)); } } }

    public DateTimeOffset RequestedUtc { get; set; } = DateTimeOffset.UtcNow;
    private DateTimeOffset _updatedUtc = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get => _updatedUtc; set => Set(ref _updatedUtc, value); }

    private string _sealingKey = "";

    public string SealingKey { get => _sealingKey; set => Set(ref _sealingKey, value); }

    [JsonIgnore]
    public string DecidedByName { get; set; } = "";

    [JsonIgnore] public bool IsPending => Status == MemberStatus.Pending;
    [JsonIgnore] public bool IsApproved => Status == MemberStatus.Approved;
    /// <summary>
    /// Both conditions are needed: a pending or declined Owner cannot administer.
    /// </summary>
    [JsonIgnore] public bool CanAdminister => IsApproved && Role == MemberRole.Owner;
    [JsonIgnore] public string RoleText => Role == MemberRole.Owner ? "Owner" : "Member";
    /// <summary>
    /// Every status other than Approved or Declined, Pending included, reads as waiting.
    /// </summary>
    [JsonIgnore] public string StatusText => Status switch
    {
        MemberStatus.Approved => "in the group",
        MemberStatus.Declined => "declined",
        _ => "waiting for approval"
    };

    public GroupMember Clone() => new()
    {
        PeerId = PeerId, PublicKey = PublicKey, DisplayName = DisplayName, Role = Role,
        Status = Status, RequestedUtc = RequestedUtc, UpdatedUtc = UpdatedUtc, DecidedByName = DecidedByName,
        SealingKey = SealingKey
    };

    /// <summary>Brings an existing row up to date without replacing it,
    /// which is what keeps the open page where it is</summary>
    public void CopyFrom(GroupMember other)
    {
        // PeerId and PublicKey are left alone because they identify the row being brought up to
        // date.
        DisplayName = other.DisplayName;
        Role = other.Role;
        Status = other.Status;
        RequestedUtc = other.RequestedUtc;
        UpdatedUtc = other.UpdatedUtc;
        DecidedByName = other.DecidedByName;
        SealingKey = other.SealingKey;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false when the value is unchanged. No event is raised then, and callers use the
    /// result to skip their dependent announcements.
    /// </summary>
    bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    void Raise(string? name) => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>
/// Grants, Requests and Cards are the stored record. Members is worked out from them and is never
/// serialized.
/// </summary>
public sealed class GroupProfile : INotifyPropertyChanged
{
    public string GroupId { get; set; } = "";
    public string OwnerKey { get; set; } = "";
    public string Nonce { get; set; } = "";

    private string _name = "";
    public string Name { get => _name; set { if (_name != value) { _name = value; Raise(); } } }

    public string Code { get; set; } = "";

    /// <summary>The signed change the current code arrived with</summary>
    public CodeChange? CodeSetBy { get; set; }

    private string _description = "";
    public string Description { get => _description; set { if (_description != value) { _description = value; Raise(); } } }

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The record of who is in: who decided it, and over what.
    /// Everything shown is worked out from it by
    /// <see cref="VideoPhonePeer.Services.GrantVerifier"/>.</summary>
    public List<MemberGrant> Grants { get; set; } = new();
    public List<JoinRequest> Requests { get; set; } = new();

    /// <summary>What each person chose to show about themselves, signed.
    /// One to a person, and the newer one wins.</summary>
    public List<MemberCard> Cards { get; set; } = new();

    /// <summary>
    /// Empty after loading until Rebuild runs.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<GroupMember> Members { get; } = new();

    /// <summary>
    /// Ordinal and case-sensitive. Null when nobody with that id is listed.
    /// </summary>
    public GroupMember? Find(string peerId)
        => Members.FirstOrDefault(m => string.Equals(m.PeerId, peerId, StringComparison.Ordinal));

    [JsonIgnore]
    public int PendingCount => Members.Count(m => m.IsPending);

    public bool IsApproved(string peerId) => Find(peerId)?.IsApproved == true;
    public bool CanAdminister(string peerId) => Find(peerId)?.CanAdminister == true;
    public bool IsOwner(string peerId) => Find(peerId) is { IsApproved: true, Role: MemberRole.Owner };

    /// <summary>Works out who is in from the record rather than being told.
    /// The rule lives in <see cref="VideoPhonePeer.Services.GrantVerifier"/>.</summary>
    public void Rebuild()
    {
        // Pruning first means the verifier only ever sees the newest grant per issuer and subject.
        Prune();
        var rebuilt = VideoPhonePeer.Services.GrantVerifier.Rebuild(this);

        // The rows are replaced, not updated. Pending members come first, then higher Role values,
        // then names in current-culture order ignoring case.
        Members.Clear();
        foreach (var m in rebuilt
                     .OrderByDescending(m => m.IsPending)
                     .ThenByDescending(m => m.Role)
                     .ThenBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            Members.Add(m);
    }

    /// <summary>Throws away every grant that a later one from the same issuer about the same
    /// person has superseded; only what actually determines the current state is kept</summary>
    void Prune()
    {
        // Nothing to supersede.
        if (Grants.Count < 2)
            return;

        // Keeps one grant per (subject, issuer). The newest IssuedUtc wins. On a tie, the
        // signature that sorts first ordinally wins, so every copy keeps the same grant.
        var latest = Grants
            .GroupBy(g => (g.SubjectKey, g.IssuerKey))
            .Select(g => g.OrderByDescending(x => x.IssuedUtc)
                          .ThenBy(x => x.Signature, StringComparer.Ordinal)
                          .First())
            .ToList();

        // Same count means nothing was superseded, so the list and its order are left as they
        // were.
        if (latest.Count == Grants.Count)
            return;

        Grants.Clear();
        Grants.AddRange(latest);
    }

    public void AddGrant(MemberGrant grant)
    {
        // A grant whose signature does not verify is dropped without a word.
        if (!grant.SignatureValid())
            return;

        // Re-adding a grant with the same signature replaces it instead of duplicating it.
        Grants.RemoveAll(g => string.Equals(g.Signature, grant.Signature, StringComparison.Ordinal));
        Grants.Add(grant);
        Rebuild();
    }

    public void AddRequest(JoinRequest request)
    {
        if (!request.SignatureValid())
            return;

        // One request per subject key. The one added last replaces the held one whatever its
        // RequestedUtc.
        Requests.RemoveAll(r => string.Equals(r.SubjectKey, request.SubjectKey, StringComparison.Ordinal));
        Requests.Add(request);
        Rebuild();
    }

    /// <summary>Takes in a card someone chose to publish, if it belongs to this
    /// group, verifies, and is newer than the one already held</summary>
    public bool AddCard(MemberCard card)
    {
        if (!AddCardQuietly(card))
            return false;
        Rebuild();
        return true;
    }

    /// <summary>Takes in a new code if it comes from someone who can still
    /// administer and is newer than the one already held</summary>
    public bool AbsorbCode(CodeChange? change)
    {
        if (change is null) return false;
        if (!string.Equals(change.GroupId, GroupId, StringComparison.Ordinal)) return false;
        if (string.IsNullOrEmpty(change.Code)) return false;
        if (!change.SignatureValid()) return false;
        // Reads Members, so the answer reflects the last Rebuild.
        if (!CanAdminister(change.IssuerPeerId)) return false;

        if (CodeSetBy is not null)
        {
            if (change.IssuedUtc < CodeSetBy.IssuedUtc) return false;

            // Equal times: only the owner's change replaces one that is not
            // the owner's; otherwise the one held stays.
            if (change.IssuedUtc == CodeSetBy.IssuedUtc)
            {
                bool changeIsOwners = string.Equals(change.IssuerKey, OwnerKey, StringComparison.Ordinal);
                bool heldIsOwners = string.Equals(CodeSetBy.IssuerKey, OwnerKey, StringComparison.Ordinal);
                if (!changeIsOwners || heldIsOwners)
                    return false;
            }
        }

        // The same code is still taken when CodeSetBy is null, so that the held code gains a
        // signed source.
        if (string.Equals(Code, change.Code, StringComparison.Ordinal) && CodeSetBy is not null)
            return false;

        Code = change.Code;
        CodeSetBy = change;
        return true;
    }

    public bool Merge(GroupProfile incoming)
    {
        if (!string.Equals(incoming.GroupId, GroupId, StringComparison.Ordinal)) return false;

        bool changed = false;

        // Name and Description move together. The later UpdatedUtc wins, and on equal times the
        // local values stay.
        if (incoming.UpdatedUtc > UpdatedUtc)
        {
            Name = incoming.Name;
            Description = incoming.Description;
            UpdatedUtc = incoming.UpdatedUtc;
            changed = true;
        }

        changed |= AbsorbGrants(incoming, ownerOnly: true);

        // The owner's grants have to be in the member list before the rest are
        // weighed, since a grant from anyone else is kept only if its issuer
        // already shows up as able to administer.
        if (changed)
            Rebuild();

        changed |= AbsorbGrants(incoming, ownerOnly: false);

        changed |= AbsorbCards(incoming);

        foreach (var request in incoming.Requests)
        {
            if (!string.Equals(request.GroupId, GroupId, StringComparison.Ordinal)) continue;
            if (!request.SignatureValid()) continue;

            var existing = Requests.FirstOrDefault(r => string.Equals(r.SubjectKey, request.SubjectKey, StringComparison.Ordinal));
            // Only a strictly newer request for the same subject replaces the held one.
            if (existing is not null && existing.RequestedUtc >= request.RequestedUtc) continue;

            if (existing is not null)
                Requests.Remove(existing);
            Requests.Add(request);
            changed = true;
        }

        // This rebuild covers everything taken after the owner's pass: other grants, cards and
        // requests.
        if (changed)
            Rebuild();

        return changed;
    }

    /// <summary>Takes the other copy's record of who is in, and nothing else</summary>
    public bool MergeGrants(GroupProfile incoming)
    {
        if (!string.Equals(incoming.GroupId, GroupId, StringComparison.Ordinal)) return false;

        // Same two passes as Merge, rebuilding in between so the second pass sees admins made by
        // the owner's grants.
        bool changed = AbsorbGrants(incoming, ownerOnly: true);
        if (changed)
            Rebuild();

        changed |= AbsorbGrants(incoming, ownerOnly: false);
        if (changed)
            Rebuild();

        return changed;
    }

    bool AbsorbCards(GroupProfile incoming)
    {
        bool changed = false;
        foreach (var card in incoming.Cards)
            // No Rebuild here: the caller rebuilds once for the whole merge.
            changed |= AddCardQuietly(card);
        return changed;
    }

    /// <summary>Takes a card only if it belongs to this group, verifies, and is
    /// newer than the one already held for that person</summary>
    bool AddCardQuietly(MemberCard card)
    {
        if (!string.Equals(card.GroupId, GroupId, StringComparison.Ordinal)) return false;
        if (!card.SignatureValid()) return false;

        var held = Cards.FirstOrDefault(
            b => string.Equals(b.SubjectKey, card.SubjectKey, StringComparison.Ordinal));

        // On equal UpdatedUtc the held card stays.
        if (held is not null && held.UpdatedUtc >= card.UpdatedUtc) return false;

        if (held is not null)
            Cards.Remove(held);
        Cards.Add(card);
        return true;
    }

    /// <summary>Takes the incoming copy's grants; one pass for the owner's own grants
    /// and one for the rest, because a grant from anyone else is only kept if whoever
    /// gave it shows up as able to administer, and that answer depends on the owner's.</summary>
    bool AbsorbGrants(GroupProfile incoming, bool ownerOnly)
    {
        bool changed = false;

        foreach (var grant in incoming.Grants)
        {
            if (!string.Equals(grant.GroupId, GroupId, StringComparison.Ordinal)) continue;

            // Ownership is decided by key, not by the Owner role in Members.
            bool byOwner = string.Equals(grant.IssuerKey, OwnerKey, StringComparison.Ordinal);
            if (ownerOnly != byOwner) continue;

            // A grant about someone leaving who is already known here is taken
            // whoever issued it.
            bool leavingMember = grant.IsLeaving && Find(grant.SubjectPeerId) is not null;

            // Only the owner's grants, and leave grants about known members, skip the issuer
            // check.
            if (!byOwner && !leavingMember)
            {
                // Anyone else's grant counts only if its issuer can administer here.
                var issuer = Find(Services.Identity.PeerIdFor(grant.IssuerKey));
                // The issuer is looked up by the peer id derived from its key. An unlisted issuer,
                // or one who cannot administer, is skipped.
                if (issuer is not { CanAdminister: true }) continue;
            }

            // An exact copy has nothing more to say.
            if (!grant.SignatureValid())
                continue;
            if (Grants.Any(g => string.Equals(g.Signature, grant.Signature, StringComparison.Ordinal)))
                continue;

            // Only a newer grant from the same issuer about the same person is taken.
            var held = Grants.FirstOrDefault(g =>
                string.Equals(g.SubjectKey, grant.SubjectKey, StringComparison.Ordinal)
                && string.Equals(g.IssuerKey, grant.IssuerKey, StringComparison.Ordinal));

            // The older held grant is not removed here. Prune drops it during the next Rebuild.
            if (held is not null && held.IssuedUtc >= grant.IssuedUtc)
                continue;

            Grants.Add(grant);
            changed = true;
        }

        return changed;
    }

    public GroupProfile Clone()
    {
        // The lists are new, so adding to or removing from the copy does not change this profile's
        // lists.
        var copy = new GroupProfile
        {
            GroupId = GroupId,
            OwnerKey = OwnerKey,
            Nonce = Nonce,
            Name = Name,
            Code = Code,
            CodeSetBy = CodeSetBy,
            Description = Description,
            CreatedUtc = CreatedUtc,
            UpdatedUtc = UpdatedUtc,
            Grants = Grants.ToList(),
            Requests = Requests.ToList(),
            Cards = Cards.ToList()
        };
        // Members is not copied, so the copy works it out for itself.
        copy.Rebuild();
        return copy;
    }
    /// <summary>A copy to send, which never carries the group's code, and carries
    /// the membership record only when asked to</summary>
    public GroupProfile ForWire(bool includeMembers)
    {
        var copy = Clone();
        // The code and its signed change never leave in a copy made for sending.
        copy.Code = "";
        copy.CodeSetBy = null;

        if (!includeMembers)
        {
            copy.Grants = new();
            copy.Requests = new();
            copy.Cards = new();
            copy.Members.Clear();
        }

        return copy;
    }

    /// <summary>A copy for one prospective member: the grants about them, and the
    /// owner's grants for whoever made each of those decisions. Nothing else about
    /// the rest of the group.</summary>
    public GroupProfile ForSubject(string peerId)
    {
        var copy = ForWire(false);

        // Matched by the peer id derived from each grant's subject key.
        var mine = Grants.Where(g => string.Equals(
            Services.Identity.PeerIdFor(g.SubjectKey), peerId, StringComparison.Ordinal)).ToList();

        var deciders = mine.Select(g => g.IssuerKey).ToHashSet(StringComparer.Ordinal);
        // The owner is always a decider, so the owner's grants about the owner are always
        // included.
        deciders.Add(OwnerKey);

        var owners = Grants.Where(g => string.Equals(g.IssuerKey, OwnerKey, StringComparison.Ordinal)
                                        && deciders.Contains(g.SubjectKey));

        // A grant picked up by both queries is kept once.
        copy.Grants = mine.Concat(owners).Distinct().ToList();
        return copy;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
