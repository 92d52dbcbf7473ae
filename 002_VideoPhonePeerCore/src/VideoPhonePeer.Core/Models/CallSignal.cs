/*
 * Defines one call handshake message and the exact bytes its signature covers. SignedBytes writes
 * a preamble, then one "name=value" line per field in a fixed order, then one line per candidate,
 * participant and gone entry, and encodes the result as UTF-8. The Signature is stored alongside
 * these bytes and is not part of them. IsFresh bounds how old or how early a signal may be.
 * Candidates are written out through Wire.
 */
using System.Text.Json.Serialization;

namespace VideoPhonePeer.Models;

/// <summary>One signed message in the call handshake</summary>
public sealed class CallSignal
{
    public string CallId { get; set; } = "";
    public CallSignalKind Kind { get; set; }
    public string FromKey { get; set; } = "";
    public string ToPeerId { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string FromName { get; set; } = "";
    public List<CallCandidate> Candidates { get; set; } = new();
    public bool Video { get; set; } = true;
    public string Reason { get; set; } = "";

    /// <summary>The members the caller can see, on Offer and Update</summary>
    public List<string> Participants { get; set; } = new();

    /// <summary>Peers pulling out of a call that is continuing</summary>
    public List<string> Gone { get; set; } = new();

    public DateTimeOffset SentUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Protocol { get; set; } = CallProtocol.Version;

    /// <summary>
    /// Checks both directions, so a signal stamped in the future also fails once it is SignalWindow
    /// or more ahead of now.
    /// </summary>
    [JsonIgnore]
    public bool IsFresh => DateTimeOffset.UtcNow - SentUtc < CallProtocol.SignalWindow
                        && SentUtc - DateTimeOffset.UtcNow < CallProtocol.SignalWindow;

    /// <summary>The sender's signature over <see cref="SignedBytes"/></summary>
    public string Signature { get; set; } = "";

    public byte[] SignedBytes()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(CallProtocol.SignalPreamble).Append('\n');
        sb.Append("call=").Append(CallId).Append('\n');
        // The enum is written by name, so renaming a kind changes the signed bytes.
        sb.Append("kind=").Append(Kind).Append('\n');
        sb.Append("from=").Append(FromKey).Append('\n');
        sb.Append("to=").Append(ToPeerId).Append('\n');
        sb.Append("group=").Append(GroupId).Append('\n');
        sb.Append("video=").Append(Video ? "1" : "0").Append('\n');
        sb.Append("reason=").Append(Reason).Append('\n');
        // Converting to UTC before the round-trip format means one instant always gives the same
        // text. For example, 10:00+02:00 becomes 08:00:00.0000000+00:00.
        sb.Append("sent=").Append(SentUtc.ToUniversalTime()
                                         .ToString("O", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        // The lists are written in their stored order, so reordering any of them changes the bytes
        // and the signature no longer matches.
        foreach (var c in Candidates)
            sb.Append("candidate=").Append(c.Wire()).Append('\n');
        foreach (var p in Participants)
            sb.Append("participant=").Append(p).Append('\n');
        foreach (var g in Gone)
            sb.Append("gone=").Append(g).Append('\n');
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }
}

public sealed class CallCandidate
{
    public CandidateKind Kind { get; set; }
    public string Address { get; set; } = "";
    public int Port { get; set; }

    /// <summary>Host paths first, then reflexive ones, then anything else</summary>
    [JsonIgnore]
    public int Priority => Kind switch
    {
        CandidateKind.Host => 300,
        CandidateKind.Reflexive => 200,
        _ => 100
    };

    public string Wire() => $"{Kind}:{Address}:{Port}";
    public override string ToString() => Wire();
}
