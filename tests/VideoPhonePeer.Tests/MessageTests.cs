using System.Security.Cryptography;
using VideoPhonePeer.Models;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Tests;

public class MessageTests
{
    [Fact]
    public async Task A_text_message_reaches_the_member_and_opens_there()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        var id = Family.Create(ann);
        await Family.Join(ann, ben, id);

        // One message is expected to be made for this single addressee.
        Assert.Equal(1, ann.On(() => ann.Messages.Say("Back at six", id, ben.Identity.PeerId)));

        await Node.Eventually(ben, () => ben.Messages.Received.Any(m => m is { Text: "Back at six", FromName: "Ann" }), "Ben reads it");
        // Ann's outgoing copy goes away once it has been delivered.
        await Node.Eventually(ann, () => ann.Messages.Outgoing.Count == 0, "Ann's copy is done with");
    }

    [Fact]
    public async Task A_voice_message_recorded_through_the_microphone_is_delivered_and_plays()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        var id = Family.Create(ann);
        await Family.Join(ann, ben, id);
        // 320 * 60 = 19200 samples of a 440 Hz sine at 16000 samples a second, about 1.2 s at
        // amplitude 8000.
        var tone = Enumerable.Range(0, 320 * 60).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 16000))).ToArray();

        ann.On(() => Assert.True(ann.Messages.StartRecording()));
        ann.Devices.Microphone!.Say(tone);
        var benAtAnn = ben.SeenBy(ann);
        var message = ann.On(() => ann.Messages.StopRecording(benAtAnn, id));
        Assert.NotNull(message);
        // Delivery is awaited and succeeds, so Ben's Received already holds the message and Single
        // needs no waiting.
        Assert.True(await ann.OnAsync(() => ann.Messages.DeliverAsync(message)));

        var received = ben.On(() => ben.Messages.Received.Single());
        Assert.Equal(MessageKind.Voice, received.Kind);
        Assert.True(ben.On(() => ben.Messages.Play(received)));
        // Compared with the tone after encoding and decoding, not the raw tone, so whatever the
        // codec changes is allowed for.
        Assert.Equal(VoiceCodec.Decode(VoiceCodec.Encode(tone, tone.Length)), ben.Devices.Player!.Samples);
    }

    [Fact]
    public async Task A_message_for_an_absent_member_is_carried_by_another_and_handed_over_when_they_meet()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        using var cat = new Node("Cat");
        var id = Family.Create(ann);
        await Family.Join(ann, ben, id);
        await Family.Join(ann, cat, id);
        // Cat is stopped only after Ben has her as an approved member.
        await Node.Eventually(ben, () => ben.Groups.IsApprovedPeer(id, cat.Identity.PeerId), "Ben knows Cat is in");

        // Cat stops listening, so messages cannot reach her directly.
        cat.On(() => cat.Peers.Stop());
        Assert.Equal(1, ann.On(() => ann.Messages.Say("Feed the cat", id, cat.Identity.PeerId)));
        Assert.Equal(1, ann.On(() => ann.Messages.Say("Water the plants", id, cat.Identity.PeerId)));
        await Node.Eventually(ben, () => ben.Messages.Carrying.Count == 2, "Ben carries both");

        // A carried message that is deleted is no longer carried.
        var plants = ann.On(() => ann.Messages.Outgoing.Single(m => m.Text == "Water the plants").Id);
        Assert.False(ben.On(() =>
        {
            ben.Messages.Remove(ben.Messages.Carrying.Single(m => m.Id == plants));
            return ben.Messages.Carrying.Any(m => m.Id == plants);
        }));

        // Cat comes back without discovery, so Family.Meet is what lets her and Ben find each
        // other.
        cat.On(() => cat.Peers.Start(discover: false));
        await Family.Meet(cat, ben);
        await Node.Eventually(cat, () => cat.Messages.Received.Any(m => m.Text == "Feed the cat"), "Cat gets it from Ben");
        // Only "Feed the cat" was still carried, and handing it over empties Ben's load.
        await Node.Eventually(ben, () => ben.Messages.Carrying.Count == 0, "Ben has handed it over");
    }

    /// <summary>
    /// Seals nothing, and fails every read the way a key protector does when it is not available
    /// yet.
    /// </summary>
    sealed class ProtectorNotThereYet : IKeyProtector
    {
        public byte[] Protect(byte[] secret) => secret;
        public byte[] Unprotect(byte[] sealedBytes) => throw new CryptographicException("The key protector is not there yet.");
    }

    [Fact]
    public void A_sealing_key_that_cannot_be_read_for_now_is_moved_aside_not_written_over()
    {
        var paths = new AppPaths(Directory.CreateTempSubdirectory("vpp-").FullName);
        // The first load creates the key file; Protect hands the bytes through unchanged.
        SealingKeyStore.LoadOrCreate(paths, new ProtectorNotThereYet()).Dispose();
        var old = File.ReadAllBytes(paths.SealingFile);

        // This load cannot read the key, so the old file must be kept under a broken-* name with
        // its bytes intact.
        SealingKeyStore.LoadOrCreate(paths, new ProtectorNotThereYet()).Dispose();
        Assert.Contains(Directory.GetFiles(paths.DataFolder, "sealing.key.broken-*"), f => File.ReadAllBytes(f).SequenceEqual(old));
        Directory.Delete(paths.DataFolder, recursive: true);
    }
}
