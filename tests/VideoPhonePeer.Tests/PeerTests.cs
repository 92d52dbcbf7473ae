/*
 * Runs in-process peers through finding one another, joining a group by its invite code, changing
 * that code, leaving, and being removed, and checks each peer's lists, settings and status text.
 * Family.Create makes a group owned by one node and Family.Join brings a second node into it; five
 * of the six tests start from that pair. Work on a node goes through On or OnAsync. Results that
 * arrive over the network later are waited for with Node.Eventually rather than asserted at once.
 */
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Tests;

public class PeerTests
{
    [Fact]
    public async Task A_peer_added_by_address_is_found_listed_and_remembered()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        // Whoever hears of a peer being listed (the postbox) may dial it there and then.
        var listedAt = new List<string>();
        // The handler is attached before the join so it records every peer added to Ben's list
        // during it; NewItems is null for removals and resets, and the ?? [] turns that into no
        // entries.
        ben.Peers.Peers.CollectionChanged += (_, e) => listedAt.AddRange(e.NewItems?.Cast<PeerInfo>().Select(p => p.Address) ?? []);
        await Family.Join(ann, ben, Family.Create(ann));
        // Exactly one listing, at Ann's address, is expected, so the join must not list Ann twice
        // or at any other address.
        Assert.Equal([ann.Address], listedAt);

        // Adding by host and port reports its outcome as text, and Ann's entry for Ben is then
        // marked manual.
        Assert.Equal("Found Ben.", await ann.OnAsync(() => ann.Peers.AddManualPeerAsync(ben.Address)));
        Assert.True(ben.SeenBy(ann).IsManual);
        // A fresh SettingsStore over Ann's paths reads back what was saved, so this checks that
        // the manual peer persists, not only that it is in memory.
        var saved = new SettingsStore(ann.Paths);
        saved.Load();
        Assert.Contains(ben.Address, saved.Current.ManualPeers);

        // Text that does not parse as a host and port is refused with a message rather than an
        // exception.
        Assert.Equal("That is not a host and port.", await ann.OnAsync(() => ann.Peers.AddManualPeerAsync("nonsense")));
    }

    [Fact]
    public async Task A_peer_heard_at_a_new_address_is_listed_there_only_once_it_proves_who_it_is()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        using var impostor = new Node("Cat");
        await Family.Join(ann, ben, Family.Create(ann));
        var oldPort = ben.Port;

        // Something else answers at the address the beacon gives for Ben.
        ann.On(() => ann.Peers.Heard(new PeerDescriptor { PeerId = ben.Identity.PeerId, Name = "Ben", Port = impostor.Port }, "127.0.0.1"));
        await Task.Delay(3500);   // the proof has been tried and a new one may be
        // Whatever answered at Cat's port could not prove it was Ben, so Ann still lists Ben at
        // his old port.
        Assert.Equal(oldPort, ben.SeenBy(ann).Port);

        // Ben gets a new call port in his settings, and the Restart makes him listen on it.
        ben.Store.Current.CallPort = Node.FreePort();
        ben.On(() => ben.Peers.Restart());
        ann.On(() => ann.Peers.Heard(new PeerDescriptor { PeerId = ben.Identity.PeerId, Name = "Ben", Port = ben.Port }, "127.0.0.1"));
        // This time the heard port really is Ben's, so once the proof succeeds Ann moves her entry
        // to it; Eventually allows for the check finishing later.
        await Node.Eventually(ann, () => ben.SeenBy(ann).Port == ben.Port, "Ben is listed at the address he proved");
    }

    [Fact]
    public async Task A_group_is_joined_by_its_code_once_the_owner_lets_the_joiner_in()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        var id = Family.Create(ann);

        await Family.Join(ann, ben, id);

        // After the join, Ben has the group active and sees Ann as its owner, and Ann holds Ben's
        // membership as Approved.
        Assert.Equal(id, ben.On(() => ben.Groups.ActiveGroupId));
        Assert.True(ben.On(() => ben.Group(id).IsOwner(ann.Identity.PeerId)));
        Assert.Equal(MemberStatus.Approved, ann.On(() => ann.Group(id).Find(ben.Identity.PeerId)!.Status));
    }

    [Fact]
    public async Task Wrong_invite_codes_are_refused_and_too_many_shut_the_address_out()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        var code = ann.Group(Family.Create(ann)).Code;
        // Try dials only Ann's address, with typedOnly set, and ignores progress reports through
        // the empty callback.
        Task<GroupJoiner.Outcome> Try(string c) => ben.OnAsync(() => ben.Joiner.JoinAsync(c, [("127.0.0.1", ann.Port)], typedOnly: true, _ => { }));

        var wrong = await Try("not-the-code");
        Assert.False(wrong.Ok);
        Assert.Equal("No group of mine has that code", wrong.Message);

        // Four more wrong codes make five from this address; after that even the correct code is
        // turned away, and Ben ends up with no group.
        for (var i = 0; i < 4; i++) await Try("still-not-the-code-" + i);
        var right = await Try(code);
        Assert.False(right.Ok);
        Assert.StartsWith("Too many wrong invite codes", right.Message);
        Assert.Empty(ben.On(() => ben.Groups.Groups.ToList()));
    }

    [Fact]
    public async Task A_removed_member_can_no_longer_ring_the_group()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        var id = Family.Create(ann);
        await Family.Join(ann, ben, id);

        // Ben is removed only on Ann's side; he still holds Ann's entry and the group, so he still
        // rings her.
        ann.On(() => Assert.True(ann.Groups.Remove(ann.Group(id), ann.Group(id).Find(ben.Identity.PeerId)!)));
        var annAtBen = ann.SeenBy(ben);
        await ben.OnAsync(() => ben.Calls.CallAsync(annAtBen));

        // Ann refuses the ring, so Ben reports her unreachable and Ann never leaves Idle.
        Assert.Equal("Ann could not be reached.", ben.On(() => ben.Calls.Status));
        Assert.Equal(CallState.Idle, ann.On(() => ann.Calls.State));
    }

    [Fact]
    public async Task A_new_code_reaches_a_member_and_a_member_who_leaves_is_shown_as_gone()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        var id = Family.Create(ann);
        await Family.Join(ann, ben, id);

        var code = InviteCode.Generate();
        ann.On(() =>
        {
            Assert.True(ann.Groups.ChangeCode(ann.Group(id), code, "Ann"));
            ann.Peers.AnnounceToGroup(ann.Group(id));
        });
        // Ann announces the group after changing its code, and Ben's copy is polled until it
        // carries the new code.
        await Node.Eventually(ben, () => ben.Group(id).Code == code, "the new code reaches Ben");

        await ben.OnAsync(async () =>
        {
            var group = ben.Group(id);
            // Ben signs his leaving and sends it to the group before Leave removes his own copy.
            ben.Groups.SignLeaving(group);
            await ben.Peers.TellGroupAsync(group);
            Assert.True(ben.Groups.Leave(group));
        });
        Assert.Null(ben.On(() => ben.Groups.FindById(id)));
        // Ann keeps Ben in the group with the status Declined instead of deleting him.
        await Node.Eventually(ann, () => ann.Group(id).Find(ben.Identity.PeerId)?.Status == MemberStatus.Declined, "Ann sees Ben has left");
    }
}
