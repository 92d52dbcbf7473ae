namespace VideoPhonePeer.Models;

public static class RendezvousProtocol
{
    public const string AnnouncePath = "/announce";
    public const string SignalPath = "/signal";
    public const string PollPath = "/poll";

    /// <summary>How often a peer re-announces presence and pulls mail</summary>
    public static readonly TimeSpan AnnounceEvery = TimeSpan.FromMinutes(2);

    /// <summary>How long the server asks a poll to hold the connection open</summary>
    public static readonly TimeSpan HoldFor = TimeSpan.FromSeconds(60);

    /// <summary>How long a peer's own poll request may take before it gives up and pulls again</summary>
    public static readonly TimeSpan PollWindow = TimeSpan.FromSeconds(30);

    public const string PollPreamble = "videophonepeer-poll-v1";
}

/// <summary>A peer saying what it can be reached as and which groups it is in</summary>
public sealed class AnnounceRequest
{
    public string PeerId { get; set; } = "";
    public string InstallKey { get; set; } = "";
    public List<string> GroupIds { get; set; } = new();
    public DateTimeOffset SentUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Signed with InstallKey, which is what stops anyone announcing as you</summary>
    public string Signature { get; set; } = "";

    /// <summary>
    /// GroupIds are joined with commas in list order, so the same groups in another order sign
    /// differently. The time is UTC, round-trip format.
    /// </summary>
    public byte[] SignedBytes()
        => System.Text.Encoding.UTF8.GetBytes(
            $"videophonepeer-announce-v1\npeer={PeerId}\nkey={InstallKey}\ngroups={string.Join(",", GroupIds)}\n" +
            $"sent={SentUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)}\n");
}

/// <summary>What the rendezvous server saw, so a peer can learn its own public address</summary>
public sealed class AnnounceReply
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// This is the address and port the server saw the request come from, which may differ from the
    /// peer's own local address.
    /// </summary>
    public string SeenAddress { get; set; } = "";
    public int SeenPort { get; set; }
}

/// <summary>A signal to be held for a peer that is not listening at this moment</summary>
public sealed class RelayRequest
{
    public CallSignal Signal { get; set; } = new();
}

public sealed class RelayReply
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";

    /// <summary>Whether the peer was listening and got it now, or someone will collect it</summary>
    public bool Delivered { get; set; }
}

/// <summary>Everything held for one peer, handed over when it asks</summary>
public sealed class PollReply
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public List<CallSignal> Signals { get; set; } = new();
}
