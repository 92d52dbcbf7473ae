using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// The networks this phone belongs to, and its single view of them.
///
/// Several groups on one phone is the whole point of having a code and a name:
/// they run side by side, each with its own name and its own people.
///
/// The registry is the only thing that should change the active group. Everything
/// downstream watches <see cref="Changed"/>.
/// </summary>
public sealed class GroupRegistry
{
    private readonly Identity _identity;
    private readonly SettingsStore _settings;
    private readonly AppPaths _paths;
    /// <summary>
    /// Empty means no active group. It is set only in Load, SetActive, Create, JoinPending and
    /// Leave.
    /// </summary>
    private string _activeGroupId = "";

    public GroupRegistry(Identity identity, SettingsStore settings, AppPaths paths)
    {
        _identity = identity;
        _settings = settings;
        _paths = paths;
    }

    /// <summary>The networks this phone belongs to - one or several.</summary>
    public ObservableCollection<GroupProfile> Groups { get; } = new();

    /// <summary>This phone's sealing key, published on its card in each group.</summary>
    public string SealingKey { get; set; } = "";

    /// <summary>This phone's own ID, taken from its identity when the registry loads.</summary>
    public string MyPeerId { get; private set; } = "";

    /// <summary>This phone's public key, as text.</summary>
    public string MyPublicKey => _identity.PublicKeyText;

    /// <summary>
    /// Raised after every successful save and on Refresh. A save that throws raises nothing, though
    /// the change stays in memory.
    /// </summary>
    public event Action? Changed;

    // ---- Summaries ---------------------------------------------------------

    public bool HasAnyGroup => Groups.Count > 0;

    /// <summary>True when the name is already taken by another of this phone's groups
    /// - two groups need to be told apart at a glance.</summary>
    public bool NameTaken(string name, string exceptGroupId = "") =>
        Groups.Any(g => g.GroupId != exceptGroupId &&
            string.Equals(g.Name.Trim(), name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>The group everything works with. Several can be here; one is active.</summary>
    public GroupProfile? Active =>
        string.IsNullOrEmpty(_activeGroupId) ? null : Groups.FirstOrDefault(g => g.GroupId == _activeGroupId);

    /// <summary>
    /// Active is null both when the ID is empty and when no group carries that ID.
    /// </summary>
    public bool NoGroup => Active is null;

    public string ActiveGroupId => Active?.GroupId ?? "";

    /// <summary>The active group's name, for the headings that say which network you are on.</summary>
    public string ActiveName => Active?.Name ?? "No group";

    /// <summary>IDs of every group this phone belongs to.</summary>
    public IEnumerable<string> MyGroupIds => Groups.Select(g => g.GroupId);

    /// <summary>
    /// Me and the rights below look at the active group only. PendingCount spans every group this
    /// phone can administer.
    /// </summary>
    public GroupMember? Me => Active?.Find(MyPeerId);
    public bool IAmApproved => Me?.IsApproved ?? false;
    public bool IAmAdmin => Me?.CanAdminister ?? false;
    public bool IAmOwner => Active?.IsOwner(MyPeerId) ?? false;

    /// <summary>Requests waiting across all of this phone's groups - the settings page shows one figure.</summary>
    public int PendingCount => Groups.Sum(g => g.CanAdminister(MyPeerId) ? g.PendingCount : 0);

    /// <summary>The group has just changed shape - say so without it having changed on disk.</summary>
    public void Refresh() => Changed?.Invoke();

    // ---- Persistence -------------------------------------------------------

    public void Load()
    {
        // Set before the file is touched, so MyPeerId is known even with no file or a file that
        // fails to parse.
        MyPeerId = _identity.PeerId;
        try
        {
            // No file means an empty list and no active group.
            if (!File.Exists(_paths.GroupFile)) return;

            var loaded = JsonSerializer.Deserialize<BandRegistryDocument>(File.ReadAllText(_paths.GroupFile), AppPaths.Json);
            if (loaded is null) return;

            foreach (var group in loaded.Groups)
            {
                group.Rebuild();
                Groups.Add(group);
            }
            // A stored active ID that names no loaded group is dropped, so Active never points at
            // nothing.
            _activeGroupId = Groups.Any(g => g.GroupId == loaded.ActiveGroupId) ? loaded.ActiveGroupId : "";
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read the group list: {ex.Message}");
            // Kept aside, since the next save writes over it with what was read.
            Identity.TryArchive(_paths.GroupFile);
        }
    }

    public void Save()
    {
        try
        {
            var document = new BandRegistryDocument
            {
                Groups = Groups.ToList(),
                ActiveGroupId = _activeGroupId
            };
            _paths.WriteAtomic(_paths.GroupFile, JsonSerializer.Serialize(document, AppPaths.Json));
            // Listeners hear of a change only once the write has gone through.
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not save the group list: {ex.Message}");
        }
    }

    // ---- Switching ---------------------------------------------------------

    public void SetActive(string groupId)
    {
        // Choosing the current group again writes nothing and raises no Changed.
        if (_activeGroupId == groupId) return;
        // An empty ID is allowed and clears the active group. An unknown non-empty ID is ignored.
        if (groupId.Length > 0 && FindById(groupId) is null) return;

        _activeGroupId = groupId;
        Save();
    }

    // ---- Finding -----------------------------------------------------------

    public GroupProfile? FindById(string groupId) =>
        Groups.FirstOrDefault(g => string.Equals(g.GroupId, groupId, StringComparison.Ordinal));

    /// <summary>
    /// The group an incoming message is about.
    ///
    /// A known group is returned when the code agrees, or when the sender is an
    /// approved member of it. An unknown ID is matched by code alone.
    /// </summary>
    public GroupProfile? Resolve(string groupId, string code, string senderPeerId = "")
    {
        var group = FindById(groupId);
        if (group is not null)
        {
            // IDs and codes are compared ordinally, so case matters.
            if (string.Equals(group.Code, code, StringComparison.Ordinal)) return group;
            // An approved sender is matched even when its code differs, for example one still
            // holding a code from before a change.
            if (senderPeerId.Length > 0 && group.IsApproved(senderPeerId)) return group;
            // A known ID with a wrong code from anyone else is refused outright, never retried by
            // code.
            return null;
        }

        // No group with that ID: fall back to the one whose code matches.
        if (!string.IsNullOrEmpty(code))
            return Groups.FirstOrDefault(g => string.Equals(g.Code, code, StringComparison.Ordinal));

        return null;
    }

    /// <summary>True when the sender is approved in this exact group.</summary>
    public bool IsApprovedPeer(string groupId, string peerId) =>
        FindById(groupId)?.IsApproved(peerId) ?? false;

    /// <summary>True when the peer belongs to any group this phone is in.</summary>
    public bool SharesAnyGroup(string peerId) =>
        Groups.Any(g => g.IsApproved(peerId));

    /// <summary>Every one of this phone's groups the peer belongs to.</summary>
    public IEnumerable<GroupProfile> GroupsWith(string peerId) =>
        Groups.Where(g => g.IsApproved(peerId));

    // ---- Changing it -------------------------------------------------------

    /// <summary>Create a group. This phone is the only one to sign it - that is what makes it the owner.</summary>
    public GroupProfile Create(string groupName, string code, string myName)
    {
        // One random number, fixed for the lifetime of the group: GroupId is derived
        // from OwnerKey and Nonce.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var group = new GroupProfile
        {
            OwnerKey = _identity.PublicKeyText,
            Nonce = nonce,
            GroupId = GrantVerifier.DeriveGroupId(_identity.PublicKeyText, nonce),
            Name = groupName,
            Code = code
        };

        // The owner grant is self-issued: subject and issuer are both this phone's key.
        group.AddGrant(Sign(group, _identity.PublicKeyText, myName, MemberRole.Owner, MemberStatus.Approved, myName));
        Groups.Add(group);
        // A new group becomes the active one at once.
        _activeGroupId = group.GroupId;
        // PublishCard may already save on its own. The Save below still writes the active ID.
        PublishCard(group, SealingKey);
        Save();
        return group;
    }

    /// <summary>
    /// The group as it will be once the owner approves this phone.
    ///
    /// Kept locally until then, together with the code that was used to join it,
    /// and made the active group.
    /// </summary>
    public GroupProfile JoinPending(GroupProfile remote, string code, string myName)
    {
        var existing = FindById(remote.GroupId);
        if (existing is null)
        {
            existing = remote.Clone();
            existing.Code = code;
            Groups.Add(existing);
        }
        else
        {
            existing.Merge(remote);
            // The code used to join replaces the stored one, also for a group already held.
            existing.Code = code;
        }

        // A fresh request is added on every call, also when rejoining a group already held.
        existing.AddRequest(MakeJoinRequest(existing, myName));
        _activeGroupId = existing.GroupId;
        PublishCard(existing, SealingKey);
        Save();
        return existing;
    }

    /// <summary>Sign a request, but do not store it - for sending to the owner's phone.</summary>
    public JoinRequest MakeJoinRequest(GroupProfile group, string myName) =>
        MakeJoinRequestFor(group.GroupId, myName);

    /// <summary>Take in a join request onto a group this phone holds. Does not send anything.</summary>
    public void ReceiveRequest(GroupProfile group, JoinRequest request)
    {
        group.AddRequest(request);
        Save();
    }

    public JoinRequest MakeJoinRequestFor(string groupId, string myName)
    {
        var request = new JoinRequest
        {
            GroupId = groupId,
            SubjectKey = _identity.PublicKeyText,
            DisplayName = myName,
            RequestedUtc = DateTimeOffset.UtcNow
        };
        // Set last, since the signature covers the canonical bytes of the other fields. Changing
        // any of them afterwards breaks verification.
        request.Signature = Convert.ToBase64String(_identity.Sign(request.CanonicalBytes()));
        return request;
    }

    private MemberGrant Sign(
        GroupProfile group,
        string subjectKey,
        string subjectName,
        MemberRole role,
        MemberStatus status,
        string issuerName)
    {
        var grant = new MemberGrant
        {
            GroupId = group.GroupId,
            SubjectKey = subjectKey,
            DisplayName = subjectName,
            Role = role,
            Status = status,
            IssuedUtc = DateTimeOffset.UtcNow,
            IssuerKey = _identity.PublicKeyText,
            IssuerName = issuerName
        };
        // Signed last for the same reason: the signature covers every field set above.
        grant.Signature = Convert.ToBase64String(_identity.Sign(grant.CanonicalBytes()));
        return grant;
    }

    /// <summary>Everyone approved or pending in the group, except this phone.</summary>
    public int OthersIn(GroupProfile group) => group.Members.Count(m => m.PeerId != MyPeerId && (m.IsApproved || m.IsPending));

    /// <summary>The owner may leave only when nobody else is in the group.</summary>
    public bool CanLeave(GroupProfile group) => !group.IsOwner(MyPeerId) || OthersIn(group) == 0;

    /// <summary>
    /// Say this phone is leaving, before the rest is wiped. The grant is signed by
    /// this phone's own key - nothing is sent to the owner here.
    /// </summary>
    public void SignLeaving(GroupProfile group)
    {
        // The owner signs no leaving grant. Whether it may go at all is CanLeave's rule.
        if (group.IsOwner(MyPeerId)) return;

        // Falls back to the settings name when this phone is not listed in the group.
        var myName = group.Find(MyPeerId)?.DisplayName ?? _settings.Current.DisplayName;
        // Leaving is recorded as a Declined grant about this phone's own key, issued by itself.
        group.AddGrant(Sign(group, _identity.PublicKeyText, myName, MemberRole.Member, MemberStatus.Declined, myName));
        Save();
    }

    public bool Leave(GroupProfile group)
    {
        if (!CanLeave(group)) return false;

        // Nothing is signed here. SignLeaving is a separate call, made before this one.
        Groups.Remove(group);
        // No other group is picked to take its place.
        if (_activeGroupId == group.GroupId)
            _activeGroupId = "";

        Save();
        return true;
    }

    /// <summary>
    /// Put this phone's own sealing key and display name on the group if it is
    /// missing or out of date.
    /// </summary>
    public void PublishCard(GroupProfile group, string sealingKey)
    {
        // The card is matched by public key, not by peer ID.
        var existing = group.Cards.FirstOrDefault(c => string.Equals(c.SubjectKey, _identity.PublicKeyText, StringComparison.Ordinal));
        // A display name cannot carry a line break.
        var displayName = string.Join(" ", _settings.Current.DisplayName.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // An unchanged key and name mean no new signature and no save, so PublishCards can run as
        // often as wanted.
        if (existing is not null &&
            string.Equals(existing.SealingKey, sealingKey, StringComparison.Ordinal) &&
            string.Equals(existing.DisplayName, displayName, StringComparison.Ordinal))
            return;

        var card = new MemberCard
        {
            GroupId = group.GroupId,
            SubjectKey = _identity.PublicKeyText,
            SealingKey = sealingKey,
            DisplayName = displayName,
            UpdatedUtc = DateTimeOffset.UtcNow
        };
        // Signed last; the signature covers the canonical bytes of the fields above.
        card.Signature = Convert.ToBase64String(_identity.Sign(card.CanonicalBytes()));
        // Saved only when the group accepted the card.
        if (group.AddCard(card)) Save();
    }

    /// <summary>Refresh the card on every group this phone is in - after the settings page chooses a sealing key or a name.</summary>
    public void PublishCards(string sealingKey)
    {
        foreach (var group in Groups.ToList())
            PublishCard(group, sealingKey);
    }

    /// <summary>The sealing key this phone has for a member of a group.</summary>
    public string SealingKeyFor(string groupId, string peerId) =>
        FindById(groupId)?.Find(peerId)?.SealingKey ?? "";

    /// <summary>Rename the group, or change what it is for.</summary>
    public void UpdateProfile(GroupProfile group, string groupName, string description)
    {
        group.Name = groupName;
        group.Description = description;
        group.UpdatedUtc = DateTimeOffset.UtcNow;
        Save();
    }

    /// <summary>
    /// Change the group's code. Only somebody who can administer the group may do this.
    ///
    /// The change is an event this phone signs, which is then carried to the other
    /// phones as they sync.
    /// </summary>
    public bool ChangeCode(GroupProfile group, string newCode, string myName)
    {
        // Rights are checked in the group being changed, not in the active one.
        if (!group.CanAdminister(MyPeerId)) return false;

        // A null code becomes empty, and surrounding spaces are dropped: " red fox " becomes "red
        // fox".
        var trimmed = (newCode ?? "").Trim();
        if (trimmed.Length == 0) return false;
        // The same code again returns false, so nothing is signed.
        if (string.Equals(trimmed, group.Code, StringComparison.Ordinal)) return false;

        var change = new CodeChange
        {
            GroupId = group.GroupId,
            Code = trimmed,
            IssuedUtc = DateTimeOffset.UtcNow,
            IssuerKey = _identity.PublicKeyText,
            IssuerName = myName
        };
        // Signed last; the signature covers the canonical bytes of the fields above.
        change.Signature = Convert.ToBase64String(_identity.Sign(change.CanonicalBytes()));

        // Applied through the group's AbsorbCode, the same path as changes arriving from other
        // phones.
        if (!group.AbsorbCode(change)) return false;

        Log.Info($"The code for {group.Name} was changed - everyone in the house picks it up as they sync.");
        Save();
        return true;
    }

    /// <summary>Take in a code change taken off another phone. Returns true if the code actually moved.</summary>
    public bool AbsorbCode(string groupId, CodeChange change)
    {
        // A change for a group this phone does not hold is dropped.
        var group = FindById(groupId);
        if (group is null || !group.AbsorbCode(change)) return false;

        Log.Info($"{change.IssuerName} changed the code for {group.Name}.");
        Save();
        return true;
    }

    /// <summary>Take another phone's grants in for a group this phone already holds.</summary>
    public bool MergeGrants(GroupProfile? incoming)
    {
        if (incoming is null || string.IsNullOrEmpty(incoming.GroupId)) return false;

        var group = FindById(incoming.GroupId);
        if (group is null) return false;

        // Saved only when the merge actually changed something.
        if (!group.MergeGrants(incoming)) return false;

        Save();
        return true;
    }

    /// <summary>
    /// Only groups already held are merged. An unknown group is never added this way.
    /// </summary>
    public bool Merge(GroupProfile? incoming)
    {
        if (incoming is null || string.IsNullOrEmpty(incoming.GroupId)) return false;

        var group = FindById(incoming.GroupId);
        if (group is null) return false;

        if (!group.Merge(incoming)) return false;

        Save();
        return true;
    }

    // ---- Decisions ---------------------------------------------------------

    /// <summary>Let a requester in. Only someone who may administer the group is allowed to sign this.</summary>
    public bool Approve(GroupProfile group, GroupMember member, string byName) =>
        Decide(group, member, MemberRole.Member, MemberStatus.Approved, byName);

    public bool Decline(GroupProfile group, GroupMember member, string byName) =>
        Decide(group, member, MemberRole.Member, MemberStatus.Declined, byName);

    private bool Decide(GroupProfile group, GroupMember member, MemberRole role, MemberStatus status, string byName)
    {
        // Checked against this phone's own rights in the given group.
        if (!group.CanAdminister(MyPeerId)) return false;
        // The owner is never the subject of a decision.
        if (member.PublicKey.Length == 0 || member.Role == MemberRole.Owner) return false;

        // The grant names the member by public key. This phone is the issuer.
        group.AddGrant(Sign(group, member.PublicKey, member.DisplayName, role, status, byName));
        Save();
        return true;
    }

    public bool Remove(GroupProfile group, GroupMember member)
    {
        // Neither the owner nor this phone itself can be removed. A removal is the same Declined
        // grant as Decline.
        if (member.Role == MemberRole.Owner || member.PeerId == MyPeerId)
            return false;
        // The issuer name is this phone's name in the group, or empty when it is not listed.
        return Decide(group, member, MemberRole.Member, MemberStatus.Declined, group.Find(MyPeerId)?.DisplayName ?? "");
    }
}
