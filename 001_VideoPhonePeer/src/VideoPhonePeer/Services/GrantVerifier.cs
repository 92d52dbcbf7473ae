using System.Security.Cryptography;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// The pure rules for who belongs in a group.
///
/// None of this touches a disk or a socket.
/// </summary>
public static class GrantVerifier
{
    /// <summary>
    /// The one place a group's identifier is worked out: the first sixteen bytes of the hash
    /// of its owner's key and nonce, or empty when either is not valid base64.
    /// </summary>
    public static string DeriveGroupId(string ownerKeyBase64, string nonceBase64)
    {
        try
        {
            var owner = Convert.FromBase64String(ownerKeyBase64);
            var nonce = Convert.FromBase64String(nonceBase64);
            // The owner's key comes first and the nonce after it, so swapping them gives a
            // different identifier.
            var material = new byte[owner.Length + nonce.Length];
            Buffer.BlockCopy(owner, 0, material, 0, owner.Length);
            Buffer.BlockCopy(nonce, 0, material, owner.Length, nonce.Length);
            // SHA-256 gives 32 bytes, or 64 hex characters, and the first 32 characters are the
            // first 16 bytes. Lower case keeps the ordinal comparison in GroupIdValid from failing
            // on case alone.
            return Convert.ToHexString(SHA256.HashData(material))[..32].ToLowerInvariant();
        }
        catch (FormatException)
        {
            // An empty result can never equal a group's identifier, because GroupIdValid refuses
            // an empty one first.
            return "";
        }
    }

    /// <summary>
    /// That a group's identifier really is the hash of its own key and nonce, and so was
    /// never chosen rather than worked out.
    ///
    /// Neither value can be believed on its own, so the hash is worked out again from both
    /// and compared against what the group says it is.
    /// </summary>
    public static bool GroupIdValid(GroupProfile group)
        => group.GroupId.Length > 0 && group.OwnerKey.Length > 0
                          && string.Equals(group.GroupId, DeriveGroupId(group.OwnerKey, group.Nonce),
                                            StringComparison.Ordinal);

    /// <summary>
    /// That this signal was signed by the person it claims.
    ///
    /// Refused when it is addressed to someone else, no longer fresh, or carried by a peer
    /// other than its signer.
    /// </summary>
    public static bool SignalIsSound(CallSignal signal, string fromPeerId, string myPeerId)
    {
        if (signal.FromKey.Length == 0 || signal.Signature.Length == 0) return false;
        // Case is ignored here, so peer identifiers differing only in case count as the same peer.
        if (!string.Equals(signal.ToPeerId, myPeerId, StringComparison.OrdinalIgnoreCase)) return false;
        if (!signal.IsFresh) return false;

        // The sender's identifier is worked out from its key, and has to match whoever
        // passed the signal on whenever that is known.
        var senderPeerId = Identity.PeerIdFor(signal.FromKey);
        if (senderPeerId.Length == 0) return false;
        // An empty fromPeerId means the carrier is not known, and only then is the carrier check
        // skipped.
        if (fromPeerId.Length > 0
            && !string.Equals(senderPeerId, fromPeerId, StringComparison.OrdinalIgnoreCase))
            return false;

        // The signature is checked last, after the cheaper refusals.
        return Identity.Verify(signal.FromKey, signal.SignedBytes(), signal.Signature);
    }

    /// <summary>
    /// Who belongs in the group, and in what standing.
    /// </summary>
    public static List<GroupMember> Rebuild(GroupProfile group)
    {
        var members = new List<GroupMember>();
        // A group whose identifier does not match its key and nonce has no members at all, not
        // even its owner.
        if (!GroupIdValid(group)) return members;

        // A grant copied in from another group, or with a bad signature, counts for nothing in any
        // later step.
        var grants = group.Grants.Where(g => string.Equals(g.GroupId, group.GroupId, StringComparison.Ordinal)
                                          && g.SignatureValid()).ToList();

        // The group must still hold its owner's own approved, self-issued owner grant.
        var ownerAssignment = grants
            .Where(g => g.Role == MemberRole.Owner
                       && g.Status == MemberStatus.Approved
                       && g.SelfIssued
                       && string.Equals(g.IssuerKey, group.OwnerKey, StringComparison.Ordinal))
            .OrderByDescending(g => g.IssuedUtc)
            .FirstOrDefault();
        // Without this grant nobody belongs, whatever else the owner signed.
        if (ownerAssignment == null) return members;

        // The latest grant the owner signed for each subject.
        var ownerSigned = grants
            .Where(g => string.Equals(g.IssuerKey, group.OwnerKey, StringComparison.Ordinal))
            .GroupBy(g => g.SubjectKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.IssuedUtc).First(),
                          StringComparer.Ordinal);

        // Admins, and only when the owner says so.
        var admins = ownerSigned.Values
            .Where(g => g != null && g.Role == MemberRole.Admin && g.Status == MemberStatus.Approved)
            .Select(g => g.SubjectKey)
            .ToHashSet(StringComparer.Ordinal);

        // Member grants signed by an admin - never for the owner, and never over an owner's
        // grant of a higher role.
        var counterSigned = grants
            .Where(g => admins.Contains(g.IssuerKey) && g.Role == MemberRole.Member &&
                        !string.Equals(g.SubjectKey, group.OwnerKey, StringComparison.Ordinal))
            .Where(g => !ownerSigned.TryGetValue(g.SubjectKey, out var on) ||
                        on.Role == MemberRole.Member)
            .GroupBy(g => g.SubjectKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.IssuedUtc).First(),
                          StringComparer.Ordinal);

        foreach (var subject in ownerSigned.Keys.Concat(counterSigned.Keys).Distinct(StringComparer.Ordinal))
        {
            ownerSigned.TryGetValue(subject, out var ownerGrant);
            counterSigned.TryGetValue(subject, out var otherGrant);
            // The newer of the two grants wins. When both carry the same time, the owner's grant
            // wins.
            var g = ownerGrant == null ? otherGrant
                  : otherGrant == null ? ownerGrant
                  : otherGrant.IssuedUtc > ownerGrant.IssuedUtc ? otherGrant : ownerGrant;
            if (g == null) continue;
            // A member's own signed word that they have left stands over any older decision about them.
            var left = grants.Any(l => l.IsLeaving && l.SubjectKey == subject && l.IssuedUtc > g.IssuedUtc);
            members.Add(new GroupMember
            {
                PeerId = g.SubjectPeerId, PublicKey = g.SubjectKey, DisplayName = g.DisplayName,
                Role = g.Role, Status = left ? MemberStatus.Declined : g.Status, RequestedUtc = g.IssuedUtc,
                UpdatedUtc = g.IssuedUtc, DecidedByName = g.IssuerName
            });
        }

        // A signed join request only fills in somebody who has no grant yet.
        foreach (var request in group.Requests.Where(r => r.SignatureValid()))
        {
            if (!string.Equals(request.GroupId, group.GroupId, StringComparison.Ordinal)) continue;
            // Anyone already listed keeps their place, even when declined or gone, so a fresh
            // request does not turn them back into pending.
            if (members.Any(m => string.Equals(m.PublicKey, request.SubjectKey, StringComparison.Ordinal))) continue;
            members.Add(new GroupMember
            {
                PeerId = request.SubjectPeerId, PublicKey = request.SubjectKey,
                DisplayName = request.DisplayName, Role = MemberRole.Member,
                Status = MemberStatus.Pending, RequestedUtc = request.RequestedUtc,
                UpdatedUtc = request.RequestedUtc
            });
        }

        // A sealing key and name carried by a signed card. Latest card per key wins.
        var cards = group.Cards
            .Where(c => string.Equals(c.GroupId, group.GroupId, StringComparison.Ordinal) && c.SignatureValid())
            .GroupBy(c => c.SubjectKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.UpdatedUtc).First(), StringComparer.Ordinal);
        foreach (var member in members)
        {
            // Cards are matched by public key, and a card with no name keeps the name from the
            // grant.
            if (!cards.TryGetValue(member.PublicKey, out var card)) continue;
            member.SealingKey = card.SealingKey;
            if (card.DisplayName.Length > 0) member.DisplayName = card.DisplayName;
        }

        return members;
    }
}
