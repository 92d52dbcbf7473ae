using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Every group this install belongs to, plus which of them is open in the chat window.
///
/// A member can be in any number of groups at once. Each group is its own island: its own code, its
/// own member list, its own pending requests.
///
/// The list is kept in a field of its own and the on-disk file is rewritten every time it changes.
/// </summary>
public sealed class GroupRegistry
{
    private readonly Identity _identity;
    private readonly SettingsStore _settings;
    private readonly AppPaths _paths;
    /// <summary>
    /// "" means no group is open. Active looks the id up again on every read, so an id whose group
    /// has been left reads as null.
    /// </summary>
    private string _activeGroupId = "";

    /// <summary>
    /// The sealing key this device publishes on its own card in every group it creates or joins.
    /// </summary>
    public string SealingKey { get; set; } = "";

    /// <summary>
    /// Every group this install has joined, in the order it joined them. ObservableCollection so the
    /// group strip can be a thin binding instead of being rebuilt by hand every time a group is
    /// added or removed.
    /// </summary>
    public ObservableCollection<GroupProfile> Groups { get; } = [];

    /// <summary>
    /// The peer id this install went by when the registry was loaded.
    /// </summary>
    public string MyPeerId { get; private set; } = "";

    /// <summary>
    /// Nothing is read here. Load sets MyPeerId, and until it runs every permission check below
    /// looks up an empty peer id.
    /// </summary>
    public GroupRegistry(Identity identity, SettingsStore settings, AppPaths paths)
    {
        _identity = identity;
        _settings = settings;
        _paths = paths;
    }

    /// <summary>
    /// The base-64 signing key this member is known by, in every group alike.
    /// </summary>
    public string MyPublicKey => _identity.PublicKeyText;

    /// <summary>
    /// Raised whenever anything the window is showing could have changed: a group added, removed,
    /// selected, or any group's membership edited.
    ///
    /// May be invoked from a network thread as well as from the UI thread. A subscriber that
    /// touches a control should pass the call on with InvokeAsync.
    /// </summary>
    public event Action? Changed;

    /// <summary>True once at least one group has been joined or created.</summary>
    public bool HasAnyGroup => Groups.Count > 0;

    /// <summary>The open group, or null when none is open.</summary>
    public GroupProfile? Active
        => !string.IsNullOrEmpty(_activeGroupId)
            ? Groups.FirstOrDefault(g => g.GroupId == _activeGroupId)
            : null;

    /// <summary>True when there is no open group.</summary>
    public bool NoGroup => Active is null;

    /// <summary>Id of the open group, or "" when nothing is open.</summary>
    public string ActiveGroupId => Active?.GroupId ?? "";

    /// <summary>Name of the open group, or "No group".</summary>
    public string ActiveName => Active?.Name ?? "No group";

    /// <summary>Ids of every group joined.</summary>
    public IEnumerable<string> MyGroupIds
        => Groups.Select(static g => g.GroupId);

    /// <summary>
    /// The open group's record of me.
    /// </summary>
    public GroupMember? Me => Active?.Find(MyPeerId);

    /// <summary>True when the open group has admitted me.</summary>
    public bool IAmApproved => Me?.IsApproved ?? false;

    /// <summary>True when the open group has made me an admin (or its owner).</summary>
    public bool IAmAdmin => Me?.CanAdminister ?? false;

    public bool IAmOwner => Active?.IsOwner(MyPeerId) ?? false;

    /// <summary>
    /// How many requests are waiting, summed over every group this member administers - not just the
    /// open one.
    /// </summary>
    public int PendingCount => Groups.Sum(g => g.CanAdminister(MyPeerId) ? g.PendingCount : 0);

    /// <summary>
    /// Asks whoever is listening to reconsider what there is to show.
    /// </summary>
    public void Refresh() => Changed?.Invoke();

    /// <summary>
    /// Reads every joined group and which of them was open.
    /// </summary>
    public void Load()
    {
        // Set before the early returns, so MyPeerId is filled even when there is no file or it
        // cannot be read.
        MyPeerId = _identity.PeerId;
        try
        {
            if (!File.Exists(_paths.GroupFile))
            {
                return;
            }
            // A file holding the JSON literal null deserializes to a null document, which is
            // caught on the next line.
            var document = JsonSerializer.Deserialize<BandRegistryDocument>(File.ReadAllText(_paths.GroupFile), AppPaths.Json);
            if (document is null)
            {
                return;
            }
            foreach (GroupProfile group in document.Groups)
            {
                // Each group is rebuilt before it enters Groups, so a subscriber to the collection
                // only ever sees rebuilt groups.
                group.Rebuild();
                Groups.Add(group);
            }
            // A saved active id that names none of the loaded groups falls back to "" rather than
            // pointing at nothing.
            _activeGroupId = Groups.Any(g => g.GroupId == document.ActiveGroupId) ? document.ActiveGroupId : "";
        }
        catch (Exception ex)
        {
            // Groups added before the failure stay in the list. The next Save rewrites the file
            // from whatever is in memory.
            Log.Warn("Could not read the group list: " + ex.Message);
        }
    }

    /// <summary>
    /// Persists the group list and which group is open, and raises Changed.
    /// </summary>
    public void Save()
    {
        try
        {
            // Groups is copied into an array, so serialization works from a snapshot rather than
            // the live collection.
            var doc = new BandRegistryDocument { Groups = [.. Groups], ActiveGroupId = _activeGroupId };
            _paths.WriteAtomic(_paths.GroupFile, JsonSerializer.Serialize(doc, AppPaths.Json));
            // Changed is raised only after a successful write. A failed write logs a warning and
            // raises nothing.
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warn("Could not save the group list: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the named group, or closes the open one when the id is empty. An id that names no
    /// joined group is ignored.
    /// </summary>
    public void SetActive(string groupId)
    {
        // Re-selecting the open group, or closing when none is open, does not save or raise
        // Changed.
        if (_activeGroupId == groupId)
        {
            return;
        }
        // Only a non-empty id must name a joined group. "" always passes and closes the open
        // group.
        if (groupId.Length > 0 && FindById(groupId) is null)
        {
            return;
        }
        _activeGroupId = groupId;
        Save();
    }

    /// <summary>
    /// Ordinal match: ids that differ only in case name different groups.
    /// </summary>
    public GroupProfile? FindById(string groupId)
        => Groups.FirstOrDefault(g => string.Equals(g.GroupId, groupId, StringComparison.Ordinal));

    /// <summary>
    /// Finds which of our groups an incoming datagram belongs to:
    ///
    /// * A datagram that names a group we belong to and carries its code is taken at face value.
    /// * One that names a group we do not belong to but carries a matching code is matched by
    ///   that code.
    /// * One that names a group we do belong to but whose code is missing or wrong is only
    ///   accepted when the sender is an approved member of that group.
    /// </summary>
    public GroupProfile? Resolve(string? groupId, string? code, string senderPeerId = "")
    {
        // A null id is passed through as is. It matches no joined group, so the lookup falls
        // through to the code.
        GroupProfile? byId = FindById(groupId!);
        if (byId is not null)
        {
            // Ordinal match, so the code must be exact, case included.
            if (string.Equals(byId.Code, code, StringComparison.Ordinal))
            {
                return byId;
            }
            // The default empty sender never gets this fallback.
            if (senderPeerId.Length > 0 && byId.IsApproved(senderPeerId))
            {
                return byId;
            }
            return null;
        }
        // An unknown id with an empty code is rejected. Otherwise the first group in join order
        // whose code matches wins.
        if (!string.IsNullOrEmpty(code))
        {
            return Groups.FirstOrDefault(b => string.Equals(b.Code, code, StringComparison.Ordinal));
        }
        return null;
    }

    /// <summary>
    /// True when the named group holds this peer as an approved member.
    /// </summary>
    public bool IsApprovedPeer(string? groupId, string peerId)
        => FindById(groupId!)?.IsApproved(peerId) ?? false;

    /// <summary>
    /// True when at least one of our groups holds this peer as an approved member.
    /// </summary>
    public bool SharesAnyGroup(string peerId) => Groups.Any(b => b.IsApproved(peerId));

    /// <summary>
    /// Every one of our groups that holds this peer as an approved member.
    /// </summary>
    public IEnumerable<GroupProfile> GroupsWith(string peerId)
        => Groups.Where(b => b.IsApproved(peerId));

    /// <summary>
    /// Creates a new group owned by this device, and opens it.
    /// </summary>
    public GroupProfile Create(string groupName, string logoPng, string photoPng, string code, string myName)
    {
        // 16 random bytes, which is 24 base-64 characters. The id is derived from the owner key
        // plus this nonce, so every group one owner creates gets a fresh id.
        string nonce = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var group = new GroupProfile
        {
            OwnerKey = _identity.PublicKeyText,
            Nonce = nonce,
            GroupId = GrantVerifier.DeriveGroupId(_identity.PublicKeyText, nonce),
            Name = groupName,
            Code = code,
            LogoPng = logoPng,
            PhotoPng = photoPng,
            PhotoUpdatedUtc = photoPng.Length > 0 ? DateTimeOffset.UtcNow : default
        };
        // The owner's own grant is the group's first, and it is signed by the owner's own key.
        group.AddGrant(Sign(group, _identity.PublicKeyText, myName, MemberRole.Owner, MemberStatus.Approved, myName));
        Groups.Add(group);
        // The group is opened directly instead of through SetActive, so everything is written with
        // the single Save below.
        _activeGroupId = group.GroupId;
        // The owner's own card is in place before any other member has heard of the group.
        PublishCard(group, SealingKey);
        Save();
        return group;
    }

    /// <summary>
    /// Records a join request for a group whose invite code was just entered: adopts what is known
    /// of the remote group, and records this device's own pending request on top of it.
    /// </summary>
    public GroupProfile JoinPending(GroupProfile remote, string code, string myName)
    {
        GroupProfile? existing = FindById(remote.GroupId);
        if (existing is null)
        {
            existing = remote.Clone();
            existing.Code = code;
            Groups.Add(existing);
        }
        else
        {
            existing.Merge(remote);
            // The code just typed in replaces whatever code the merge brought along.
            existing.Code = code;
        }
        existing.AddRequest(MakeJoinRequest(existing, myName));
        _activeGroupId = existing.GroupId;
        PublishCard(existing, SealingKey);
        Save();
        return existing;
    }

    /// <summary>
    /// A join request signed by this device, subject key included so the receiving owner can verify
    /// it and learn who is asking.
    /// </summary>
    public JoinRequest MakeJoinRequest(GroupProfile group, string myName) => MakeJoinRequestFor(group.GroupId, myName);

    /// <summary>
    /// Stores a join request received for one of our groups.
    /// </summary>
    public void ReceiveRequest(GroupProfile group, JoinRequest request)
    {
        group.AddRequest(request);
        Save();
    }

    /// <summary>
    /// A join request for the group with this id, signed by this device.
    /// </summary>
    public JoinRequest MakeJoinRequestFor(string groupId, string myName)
    {
        var request = new JoinRequest { GroupId = groupId, SubjectKey = _identity.PublicKeyText, DisplayName = myName, RequestedUtc = DateTimeOffset.UtcNow };
        // The signature is set last. It covers CanonicalBytes as they stand once every other field
        // is filled in.
        request.Signature = Convert.ToBase64String(_identity.Sign(request.CanonicalBytes()));
        return request;
    }

    /// <summary>
    /// The issuer key is always this device's. Only the issuer name is supplied by the caller.
    /// </summary>
    private MemberGrant Sign(GroupProfile group, string subjectKey, string subjectName, MemberRole role, MemberStatus status, string issuerName)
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
        grant.Signature = Convert.ToBase64String(_identity.Sign(grant.CanonicalBytes()));
        return grant;
    }

    /// <summary>
    /// Leaves a group: drops it from the list and, when it was the open group, closes it.
    /// </summary>
    public void Leave(GroupProfile group)
    {
        // The group must be the instance held in Groups; a removal that matches nothing still
        // falls through to Save.
        Groups.Remove(group);

        // A group that was not open leaves the open one untouched.
        if (_activeGroupId == group.GroupId)
        {
            _activeGroupId = "";
        }
        Save();
    }

    /// <summary>
    /// Publishes this device's identity card in a group, unless one with the same sealing key and
    /// the same display name is already in place.
    /// </summary>
    public void PublishCard(GroupProfile group, string sealingKey)
    {
        MemberCard? own = group.Cards.FirstOrDefault(c => string.Equals(c.SubjectKey, _identity.PublicKeyText, StringComparison.Ordinal));
        // Line breaks collapse to single spaces. For example "Ann\r\nLee" becomes "Ann Lee", so
        // the card always carries one line.
        string name = string.Join(" ", _settings.Current.DisplayName.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // An unchanged card is not re-signed, so no save and no Changed event follow.
        if (own is not null && string.Equals(own.SealingKey, sealingKey, StringComparison.Ordinal) && string.Equals(own.DisplayName, name, StringComparison.Ordinal))
        {
            return;
        }
        var card = new MemberCard { GroupId = group.GroupId, SubjectKey = _identity.PublicKeyText, SealingKey = sealingKey, DisplayName = name, UpdatedUtc = DateTimeOffset.UtcNow };
        card.Signature = Convert.ToBase64String(_identity.Sign(card.CanonicalBytes()));
        // Saves only when the group reports that the card changed something.
        if (group.AddCard(card))
        {
            Save();
        }
    }

    /// <summary>
    /// Publishes this device's card in every group it is in, see <see cref="PublishCard"/>.
    /// </summary>
    public void PublishCards(string sealingKey)
    {
        // A copy is walked, so a Changed handler that adds or removes a group during Save does not
        // break the loop.
        foreach (GroupProfile group in Groups.ToList())
        {
            PublishCard(group, sealingKey);
        }
    }

    /// <summary>
    /// The sealing key a member has published in a group, "" while unknown.
    /// </summary>
    public string SealingKeyFor(string groupId, string peerId)
        => FindById(groupId)?.Find(peerId)?.SealingKey ?? "";

    /// <summary>
    /// Changes a group's name, logo and description. Bumps its updated time so other devices adopt
    /// the change.
    /// </summary>
    public void UpdateProfile(GroupProfile group, string groupName, string logoPng, string description)
    {
        group.Name = groupName;
        group.LogoPng = logoPng;
        group.Description = description;
        // The fresh UpdatedUtc is what lets other devices prefer this profile over their own copy.
        group.UpdatedUtc = DateTimeOffset.UtcNow;
        Save();
    }

    /// <summary>
    /// Changes a group's photo and stamps when. Returns false when this device does not administer
    /// the group.
    /// </summary>
    public bool SetPhoto(GroupProfile group, string photoPng)
    {
        if (!group.CanAdminister(MyPeerId))
        {
            return false;
        }
        group.PhotoPng = photoPng;
        group.PhotoUpdatedUtc = DateTimeOffset.UtcNow;
        Save();
        return true;
    }

    /// <summary>
    /// Changes a group's invite code with a signed code change. Returns false when the caller is not
    /// an administrator, when the new value is empty or whitespace, when it is unchanged, or when the
    /// group does not take the change.
    /// </summary>
    public bool ChangeCode(GroupProfile group, string newCode, string myName)
    {
        if (!group.CanAdminister(MyPeerId))
        {
            return false;
        }
        // A null code counts as empty. Trimming makes " amber-anchor " equal to "amber-anchor",
        // which is then rejected as unchanged.
        string normalized = (newCode ?? "").Trim();
        if (normalized.Length == 0)
        {
            return false;
        }
        if (string.Equals(normalized, group.Code, StringComparison.Ordinal))
        {
            return false;
        }
        var change = new CodeChange
        {
            GroupId = group.GroupId,
            Code = normalized,
            IssuedUtc = DateTimeOffset.UtcNow,
            IssuerKey = _identity.PublicKeyText,
            IssuerName = myName
        };
        change.Signature = Convert.ToBase64String(_identity.Sign(change.CanonicalBytes()));
        // The group gets the final say. Logging and saving happen only once it accepts the change.
        if (!group.AbsorbCode(change))
        {
            return false;
        }
        Log.Info($"The code for {group.Name} was changed - family will pick it up as they sync.");
        Save();
        return true;
    }

    /// <summary>
    /// Applies a code change received for the named group. Returns false when the group is unknown
    /// here or the group does not take the change.
    /// </summary>
    public bool AbsorbCode(string groupId, CodeChange change)
    {
        // An unknown group and a refused change both return false without saving.
        if (FindById(groupId) is not { } group || !group.AbsorbCode(change))
        {
            return false;
        }
        Log.Info($"{change.IssuerName} changed the code for {group.Name}.");
        Save();
        return true;
    }

    /// <summary>
    /// Changes a group's accent colour. hex is a colour Theme.Parse understands, or "" to clear it.
    /// Returns false, leaving the colour untouched, when the value does not parse and is not empty,
    /// or when this device does not administer the group.
    /// </summary>
    public bool SetAccent(GroupProfile group, string hex)
    {
        if (!group.CanAdminister(MyPeerId))
        {
            return false;
        }
        // "" clears the colour without being parsed. Any other value must parse or nothing
        // changes.
        if (hex.Length > 0 && Theme.Parse(hex) is null)
        {
            return false;
        }
        group.AccentColor = hex;
        group.UpdatedUtc = DateTimeOffset.UtcNow;
        Save();
        return true;
    }

    /// <summary>
    /// GroupProfile.MergeGrants in the group that bears the incoming id. Saves and returns true only
    /// when something changed.
    /// </summary>
    public bool MergeGrants(GroupProfile incoming)
    {
        if (incoming is null || string.IsNullOrEmpty(incoming.GroupId))
        {
            return false;
        }
        GroupProfile? group = FindById(incoming.GroupId);
        if (group is null || !group.MergeGrants(incoming))
        {
            return false;
        }
        Save();
        return true;
    }

    /// <summary>
    /// GroupProfile.Merge in the named group. No group -> false: the declaration names a group
    /// this device is not part of.
    /// </summary>
    public bool Merge(GroupProfile incoming)
    {
        if (incoming is null || string.IsNullOrEmpty(incoming.GroupId))
        {
            return false;
        }
        GroupProfile? group = FindById(incoming.GroupId);
        // Only merges into a group already joined; an incoming profile never adds a group.
        if (group is null || !group.Merge(incoming))
        {
            return false;
        }
        Save();
        return true;
    }

    /// <summary>
    /// Approves or declines a pending member request, issuing a grant signed by this device.
    /// </summary>
    public bool Approve(GroupProfile group, GroupMember member, string byName)
        => Decide(group, member, MemberRole.Member, MemberStatus.Approved, byName);

    public bool Decline(GroupProfile group, GroupMember member, string byName)
        => Decide(group, member, MemberRole.Member, MemberStatus.Declined, byName);

    /// <summary>
    /// Shared body of Approve and Decline. The only thing on which it differs is what grant is
    /// signed.
    ///
    /// An administrator may pass judgement on an ordinary member. Only the owner may pass
    /// judgement on an administrator or an owner.
    /// </summary>
    private bool Decide(GroupProfile group, GroupMember member, MemberRole role, MemberStatus status, string byName)
    {
        // A grant names its subject by key, so a member with no key cannot be judged.
        if (!group.CanAdminister(MyPeerId) || member.PublicKey.Length == 0)
        {
            return false;
        }
        // An administrator who is not the owner may decide only on ordinary members.
        if (!group.IsOwner(MyPeerId) && (member.Role == MemberRole.Administrator || member.Role == MemberRole.Owner))
        {
            return false;
        }
        group.AddGrant(Sign(group, member.PublicKey, member.DisplayName, role, status, byName));
        Save();
        return true;
    }

    /// <summary>
    /// Gives a member a new role. Returns false when the caller is not the group's owner, when the
    /// target is the owner, when the requested role is owner, or when the member has no key.
    /// </summary>
    public bool SetRole(GroupProfile group, GroupMember member, MemberRole role)
    {
        // Ownership can neither be given nor taken away through a role change.
        if (!group.IsOwner(MyPeerId)
            || member.Role == MemberRole.Owner || role == MemberRole.Owner)
        {
            return false;
        }
        if (member.PublicKey.Length == 0)
        {
            return false;
        }
        // When this device has no record in the group, the grant is signed with an empty issuer
        // name.
        string myName = group.Find(MyPeerId)?.DisplayName ?? "";
        group.AddGrant(Sign(group, member.PublicKey, member.DisplayName, role, MemberStatus.Approved, myName));
        Save();
        return true;
    }

    /// <summary>
    /// Removes a member from a group: an owner or administrator signs a grant with declined status.
    /// </summary>
    public bool Remove(GroupProfile group, GroupMember member)
    {
        // Neither the owner nor this device itself can be removed this way.
        if (member.Role == MemberRole.Owner || member.PeerId == MyPeerId)
        {
            // Everything else, including who may remove whom, is left to Decide's checks.
            return false;
        }
        return Decide(group, member, MemberRole.Member, MemberStatus.Declined, group.Find(MyPeerId)?.DisplayName ?? "");
    }
}
