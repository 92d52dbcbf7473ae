/*
 * Runs peers against local rendezvous, STUN and router servers that StandIns starts once for the
 * whole class and stops when the class is done. InitializeAsync also points the static
 * Stun.Servers list and PortMapping.SsdpEndpoint at those servers. The tests cover a ring that
 * only the rendezvous can carry, finding a group by its code alone, the reflexive address a call
 * offers, and forwarding the call port on the router.
 */
using System.Net;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;
using VideoPhonePeer.Stubs;

namespace VideoPhonePeer.Tests;

/// <summary>The rendezvous, STUN and router stand-ins on 127.0.0.1, and the core pointed at them.</summary>
public sealed class StandIns : IAsyncLifetime
{
    /// <summary>
    /// These fields are assigned in InitializeAsync, which xUnit runs before any test in the class;
    /// null! only silences the nullable warning until then.
    /// </summary>
    public RendezvousServer Rendezvous = null!;
    public StunServer Stun = null!;
    public Router Router = null!;

    public async Task InitializeAsync()
    {
        Rendezvous = await RendezvousServer.StartAsync();
        Stun = new StunServer();
        Router = await Router.StartAsync();
        // Both settings are static, so they apply to everything running in the process, not only
        // to this class.
        Services.Stun.Servers = [("127.0.0.1", Stun.Port)];
        PortMapping.SsdpEndpoint = Router.SearchEndpoint;
    }

    public async Task DisposeAsync()
    {
        await Rendezvous.DisposeAsync();
        Stun.Dispose();
        await Router.DisposeAsync();
    }
}

/// <summary>
/// Through IClassFixture, xUnit creates one StandIns and hands the same instance to every test in
/// this class.
/// </summary>
public class ReachTests(StandIns standIns) : IClassFixture<StandIns>
{
    [Fact]
    public async Task A_ring_reaches_a_member_only_the_rendezvous_can_reach_and_a_strangers_ring_is_dropped()
    {
        var url = standIns.Rendezvous.Url;
        using var ann = new Node("Ann", url);
        using var ben = new Node("Ben", url);
        var id = Family.Create(ann);
        await Family.Join(ann, ben, id);
        var benAtAnn = ben.SeenBy(ann);
        // Ann forgets her direct entry for Ben, kept in benAtAnn, so her later call has no direct
        // address to use.
        ann.On(() => ann.Peers.Forget(benAtAnn));

        // A stranger outside the group signs a well-formed Offer for Ben, and the rendezvous
        // accepts it for delivery.
        var stranger = Identity.CreateEphemeral();
        using (var relay = new RendezvousClient(url, stranger, () => new List<string>()))
        {
            var ring = new CallSignal
            {
                CallId = "x", Kind = CallSignalKind.Offer, ToPeerId = ben.Identity.PeerId, GroupId = id,
                FromKey = stranger.PublicKeyText, FromName = "Stranger", Participants = [stranger.PeerId, ben.Identity.PeerId],
            };
            ring.Signature = Convert.ToBase64String(stranger.Sign(ring.SignedBytes()));
            Assert.True(await relay.SendSignalAsync(ring));
        }

        // The call is started but not awaited; the test waits on Ben's state and ends the call
        // itself with HangUp.
        _ = ann.OnAsync(() => ann.Calls.CallAsync(benAtAnn));
        await Node.Eventually(ben, () => ben.Calls.State == CallState.Incoming, "Ann's ring comes through the rendezvous");
        // The ringing call must be Ann's, which shows the stranger's earlier offer was dropped and
        // did not ring Ben.
        Assert.Equal("Ann", ben.On(() => ben.Calls.WithName));
        ann.On(() => ann.Calls.HangUp());
    }

    [Fact]
    public async Task A_group_is_found_by_its_code_alone_and_a_code_nobody_placed_finds_nothing()
    {
        var url = standIns.Rendezvous.Url;
        // Only Ann is made reachable from the internet, and her host is set to loopback before
        // PlaceAsync places her group at the rendezvous.
        using var ann = new Node("Ann", url, s => s.ReachableFromInternet = true);
        using var ben = new Node("Ben", url);
        ann.Finder.HostOverride = "127.0.0.1";
        var id = Family.Create(ann);
        await ann.OnAsync(() => ann.Finder.PlaceAsync());

        var code = ann.Group(id).Code;
        // With an empty address list and typedOnly false, the rendezvous is the only way Ben can
        // find Ann's group.
        var joined = await ben.OnAsync(() => ben.Joiner.JoinAsync(code, [], typedOnly: false, _ => { }));
        Assert.True(joined.Ok, joined.Message);
        // Ok means only that the request got through; Ben's membership waits on Ann as pending.
        await Node.Eventually(ann, () => ann.Group(id).Find(ben.Identity.PeerId)?.IsPending == true, "Ben's request waits on Ann");

        // A freshly generated code was placed by nobody, so the lookup finds nothing.
        var nothing = await ben.OnAsync(() => ben.Joiner.JoinAsync(InviteCode.Generate(), [], typedOnly: false, _ => { }));
        Assert.False(nothing.Ok);
        Assert.StartsWith("No group with that code is online right now", nothing.Message);
    }

    [Fact]
    public async Task A_call_offers_the_address_stun_saw_it_at()
    {
        // GatherAsync asks the local STUN server, which sees the request come from loopback, so a
        // Reflexive candidate at that address shows the STUN answer was used.
        using var link = await CallLink.GatherAsync(Identity.CreateEphemeral(), "call", CancellationToken.None);

        Assert.Contains(link.Candidates, c => c.Kind == CandidateKind.Reflexive && c.Address == IPAddress.Loopback.ToString());
    }

    [Fact]
    public async Task The_router_forwards_the_port_while_running_and_a_forward_left_behind_is_taken_away()
    {
        var router = standIns.Router;
        // Being reachable from the start opens a forward on the local router for the call port,
        // under the name VideoPhonePeer, and saves that port in the settings.
        using var ann = new Node("Ann", configure: s => s.ReachableFromInternet = true);
        await Node.Eventually(ann, () => ann.Store.Current.ForwardedPort == ann.Port, "the forward is saved");
        Assert.Equal("VideoPhonePeer", router.Forwards[ann.Port]);

        // Stop removes the forward right away, with no Eventually, and sets the saved port back to
        // 0.
        ann.On(() => ann.Peers.Stop());
        Assert.False(router.Forwards.ContainsKey(ann.Port));
        Assert.Equal(0, ann.On(() => ann.Store.Current.ForwardedPort));

        // This imitates a forward left behind: the router holds it and the settings name it, but
        // the peer is no longer set reachable, so Start must remove it and clear the saved port.
        var left = Node.FreePort();
        router.Forwards[left] = "VideoPhonePeer";
        ann.On(() =>
        {
            ann.Store.Current.ForwardedPort = left;
            ann.Store.Current.ReachableFromInternet = false;
            ann.Peers.Start(discover: false);
        });
        await Node.Eventually(ann, () => ann.Store.Current.ForwardedPort == 0, "the leftover is forgotten");
        Assert.False(router.Forwards.ContainsKey(left));
    }
}
