/*
 * Checks the signatures and refusals the peer's protocol rests on: requests sent over a
 * PeerChannel, the channel handshake, reading keys and signatures, membership grants, and signed
 * messages and call signals. Send dials a node as any chosen identity, writes one envelope and
 * reads one reply, so a test can pair any envelope with any sender. Each refusal is checked
 * through its reply text or through a method's return value.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Tests;

/// <summary>The checks the jobs rest on: who signed what, and what is refused when nobody did.</summary>
public class RulesTests
{
    /// <summary>
    /// A new channel for each call, so every envelope arrives on its own connection; the
    /// five-second timeout keeps a stuck dial from hanging the test.
    /// </summary>
    static async Task<PeerResponse?> Send(Node to, Identity channelOwner, SignedEnvelope envelope)
    {
        using var channel = await PeerChannel.DialAsync("127.0.0.1", to.Port, channelOwner, timeout: TimeSpan.FromSeconds(5));
        await channel.WriteAsync(envelope);
        return await channel.ReadAsync<PeerResponse>();
    }

    [Fact]
    public async Task A_request_that_is_forged_replayed_or_carried_by_someone_else_is_refused()
    {
        using var ann = new Node("Ann");
        var ben = Identity.CreateEphemeral();
        // Hello is signed by Ben and names a group Ann does not have, so even a genuine one gets
        // the group refusal rather than the signature one.
        SignedEnvelope Hello() => SignedEnvelope.Wrap(new PeerRequest { Op = "hello", GroupId = "none" }, ben, AppPaths.Json);

        var genuine = Hello();
        Assert.Equal("No group of mine by that id", (await Send(ann, ben, genuine))!.Message);
        // Sending the same envelope a second time is refused as unreadable, so an envelope is
        // answered only once.
        Assert.Equal("Unreadable request", (await Send(ann, ben, genuine))!.Message);

        var forged = Hello();
        // Editing the payload after signing leaves the signature covering the old text.
        forged.Payload = forged.Payload.Replace("none", "some");
        Assert.Equal("Unreadable request", (await Send(ann, ben, forged))!.Message);

        // A correctly signed envelope is refused when the channel was opened by a different
        // identity.
        Assert.Equal("Unreadable request", (await Send(ann, Identity.CreateEphemeral(), Hello()))!.Message);
    }

    [Fact]
    public async Task A_handshake_whose_signature_does_not_verify_ends_the_connection()
    {
        // A plain TCP pair on loopback, with port 0 picking a free port, lets the test write raw
        // bytes to the accepting side.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var dialler = new TcpClient();
        await dialler.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var accepted = await listener.AcceptTcpClientAsync();

        var someone = Identity.CreateEphemeral();
        var hello = new Handshake { Key = someone.PublicKeyText, Ephemeral = someone.PublicKeyText, Nonce = "AAAA" };
        // Key and Ephemeral belong to someone, but ClientPart is signed by a different identity,
        // so the signature cannot verify against Key.
        hello.Signature = Convert.ToBase64String(Identity.CreateEphemeral().Sign(Handshake.ClientPart(hello)));
        var body = JsonSerializer.SerializeToUtf8Bytes(hello, AppPaths.Json);
        var length = new byte[4];
        // The frame is a 4-byte big-endian length followed by the JSON body.
        BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        await dialler.GetStream().WriteAsync(length.Concat(body).ToArray());

        // AcceptAsync has to fail with an IOException rather than return a channel.
        await Assert.ThrowsAsync<IOException>(() => PeerChannel.AcceptAsync(accepted, Identity.CreateEphemeral(), CancellationToken.None));
        accepted.Dispose();
        listener.Stop();
    }

    [Fact]
    public void A_key_or_signature_that_cannot_be_read_names_nobody_and_verifies_nothing()
    {
        var someone = Identity.CreateEphemeral();
        var data = "words"u8.ToArray();
        var signature = Convert.ToBase64String(someone.Sign(data));

        Assert.Equal(someone.PeerId, Identity.PeerIdFor(someone.PublicKeyText));
        Assert.True(Identity.Verify(someone.PublicKeyText, data, signature));
        // Unreadable text makes PeerIdFor and Verify fail quietly, as asserted here, instead of
        // throwing.
        Assert.Equal("", Identity.PeerIdFor("not a key!"));
        Assert.False(Identity.Verify("not a key!", data, signature));
        Assert.False(Identity.Verify(someone.PublicKeyText, data, "not a signature!"));
        // A valid signature checked against a different key fails.
        Assert.False(Identity.Verify(Identity.CreateEphemeral().PublicKeyText, data, signature));
    }

    /// <summary>
    /// Signs the grant's canonical bytes with the issuer's key, so a field changed after this
    /// breaks the signature.
    /// </summary>
    static MemberGrant Grant(GroupProfile group, Identity issuer, Identity subject, MemberRole role)
    {
        var grant = new MemberGrant
        {
            GroupId = group.GroupId, SubjectKey = subject.PublicKeyText, DisplayName = "x",
            Role = role, Status = MemberStatus.Approved, IssuerKey = issuer.PublicKeyText,
        };
        grant.Signature = Convert.ToBase64String(issuer.Sign(grant.CanonicalBytes()));
        return grant;
    }

    [Fact]
    public void A_grant_that_is_forged_or_given_by_someone_who_cannot_administer_lets_nobody_in()
    {
        var (owner, member, stranger) = (Identity.CreateEphemeral(), Identity.CreateEphemeral(), Identity.CreateEphemeral());
        var nonce = Convert.ToBase64String(new byte[16]);
        // The group id is derived from the owner's key and the nonce with DeriveGroupId.
        var group = new GroupProfile { OwnerKey = owner.PublicKeyText, Nonce = nonce, GroupId = GrantVerifier.DeriveGroupId(owner.PublicKeyText, nonce) };
        // The owner first grants himself the Owner role, and his Member grant for the member then
        // makes that member approved.
        group.AddGrant(Grant(group, owner, owner, MemberRole.Owner));
        group.AddGrant(Grant(group, owner, member, MemberRole.Member));
        Assert.True(group.IsApproved(member.PeerId));
        Assert.Equal(member.PublicKeyText, group.Find(member.PeerId)!.Clone().PublicKey);

        var forged = Grant(group, owner, stranger, MemberRole.Member);
        // Role is changed after signing, so the grant no longer verifies and AddGrant leaves the
        // stranger unknown.
        forged.Role = MemberRole.Admin;
        group.AddGrant(forged);
        Assert.Null(group.Find(stranger.PeerId));

        var incoming = group.Clone();
        // Here the grant is signed by an ordinary member and arrives through Merge; because a
        // member cannot administer, the stranger is still not added.
        incoming.Grants.Add(Grant(group, member, stranger, MemberRole.Member));
        group.Merge(incoming);
        Assert.Null(group.Find(stranger.PeerId));
    }

    [Fact]
    public async Task A_message_or_call_signal_not_signed_by_who_it_names_is_refused()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        var id = Family.Create(ann);
        await Family.Join(ann, ben, id);

        // The text is sealed for Ben once and shared, so the two notes differ only in who signed
        // them.
        var sealedWords = SealedBox.Seal(ben.Groups.SealingKeyFor(id, ben.Identity.PeerId), "Hello"u8.ToArray())!;
        // Builds a text message that claims to come from Ann and is signed by whichever identity
        // is passed in.
        Message Note(Identity signer)
        {
            var message = new Message { Kind = MessageKind.Text, GroupId = id, FromPeerId = ann.Identity.PeerId, ToPeerId = ben.Identity.PeerId, Payload = sealedWords };
            message.Signature = Convert.ToBase64String(signer.Sign(message.SignedPart(sealedWords)));
            return message;
        }
        Assert.False(ben.On(() => ben.Messages.Accept(Note(Identity.CreateEphemeral()), ann.Identity.PeerId, "Ann")));
        Assert.True(ben.On(() => ben.Messages.Accept(Note(ann.Identity), ann.Identity.PeerId, "Ann")));

        var signal = new CallSignal { CallId = "c", Kind = CallSignalKind.Offer, ToPeerId = ann.Identity.PeerId, GroupId = id, FromKey = ben.Identity.PublicKeyText };
        signal.Signature = Convert.ToBase64String(ben.Identity.Sign(signal.SignedBytes()));
        // Reason is set after signing, and Ann refusing the signal shows that the signature covers
        // it.
        signal.Reason = "changed on the way";
        var answer = await ben.OnAsync(() => ben.Peers.SendAsync("127.0.0.1", ann.Port, new PeerRequest { Op = "call", GroupId = id, Signal = signal }));
        Assert.False(answer.Ok);
        Assert.Equal("That signal did not check out", answer.Message);
    }
}
