using System.Text.Json.Serialization;
using System.Windows;
using VideoPhonePeer.Models;

namespace VideoPhonePeer;

/// <summary>One person in the Members panel, already shaped for how it is shown: who is an admin, who is
/// yours, and the colours that go with each state so the view can just bind.</summary>
public sealed class PersonRow
{
    /// <summary>
    /// Set through the initializer; the rest of the row reads it without a null check.
    /// </summary>
    public GroupMember Member { get; init; } = null!;

    /// <summary>Null while they are not reachable now; that is a real state, not an error.</summary>
    public PeerInfo? Peer { get; init; }

    public bool IAmAdmin { get; init; }
    public bool IsMe { get; init; }

    /// <summary>Everybody <paramref name="group"/> should show: all it lists, bar any that have left.</summary>
    public static IEnumerable<GroupMember> Listed(GroupProfile group) =>
        group.Members.Where(m => m.Status != MemberStatus.Declined);

    /// <summary>
    /// Name is also what ToString and MemberNode show.
    /// </summary>
    public string Name => IsMe ? $"{Member.DisplayName} (you)" : Member.DisplayName;

    /// <summary>"Owner" for the owner, "Member" for everybody else.</summary>
    public string RoleText => Member.Role == MemberRole.Owner ? "Owner" : "Member";

    private static Visibility Show(bool yes) => yes ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Letting somebody in, which belongs only on a person that is actually asking.</summary>
    public Visibility ApproveVisibility => Show(Member.IsPending && IAmAdmin && !IsMe);

    /// <summary>Taking a person off the list, which is for an applicant being declined, a member having their
    /// knock rejected, or a member being kicked: all the same act from the owner's side. The owner is not
    /// somebody who can be removed, and an admin has no button for themselves.</summary>
    public Visibility RemoveVisibility => Show(IAmAdmin && !IsMe && Member.Role != MemberRole.Owner);

    /// <summary>Kicking an approved member out is the same one act as taking them off the list, kept as its
    /// own button so the label can say what is meant: a declined applicant is not a member being kicked.</summary>
    public Visibility RemoveMemberVisibility =>
        Show(IAmAdmin && !IsMe && Member.IsApproved && Member.Role != MemberRole.Owner);

    /// <summary>
    /// Unlike messaging, calling also needs them reachable right now.
    /// </summary>
    public bool CanCall => !IsMe && Member.IsApproved && Peer is not null;
    public Visibility CallVisibility => Show(CanCall);

    /// <summary>Messaging needs only being let in, so sending never depends on the person being reachable now.</summary>
    public bool CanMessage => !IsMe && Member.IsApproved;
    public Visibility SayVisibility => Show(CanMessage);

    /// <summary>
    /// Pending comes first, so your own row also reads "waiting to be let in" until you are
    /// approved. Your own row never shows online or offline.
    /// </summary>
    public string StatusText => Member.IsPending ? "waiting to be let in"
        : IsMe ? RoleText
        : $"{RoleText} - {(Peer is not null ? "online" : "offline")}";

    public override string ToString() => Name;
}

/// <summary>One member shown under their group. The dot is the accent colour while they wait to be let in,
/// and otherwise shows whether they are reachable right now.</summary>
public sealed class MemberNode
{
    private MemberNode(string name, string status, System.Windows.Media.Brush dot)
    {
        Name = name;
        Status = status;
        Dot = dot;
    }

    public static MemberNode For(PersonRow row)
    {
        // Pending is tested first, so someone waiting gets the accent dot even when reachable.
        // Your own row always gets the reachable colour, whatever Peer holds.
        string key = row.Member.IsPending ? "AccentBrush" : row.IsMe || row.Peer is not null ? "GoodBrush" : "TextMutedBrush";
        // TryFindResource gives null when the key is missing, and the cast gives null for a
        // non-brush, so Dot falls back to gray and is never null.
        System.Windows.Media.Brush dot = System.Windows.Application.Current.TryFindResource(key)
                                              as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        return new MemberNode(row.Name, row.StatusText, dot);
    }

    public string Name { get; }
    public string Status { get; }
    public System.Windows.Media.Brush Dot { get; }
    public bool IsExpanded { get; set; }
}
