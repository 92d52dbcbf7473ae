using System.Text.Json;

namespace VideoPhonePeer.Models;

/// <summary>
/// Constants of the call wire protocol. Anything that changes a value here changes
/// what every other install on the wire expects.
/// </summary>
public static class CallProtocol
{
    // The historic value: renaming this would break every deployed install, and the
    // wire VALUE is all that matters.
    public const string Version = "bpcall-2";

    /// <summary>Most people on one call.</summary>
    public const int MaxParticipants = 4;

    /// <summary>A signed call message must carry this reason exactly.</summary>
    public const string JoiningReason = "is adding you to their call";

    /// <summary>Preamble an invitation or acceptance is signed under.</summary>
    public const string HandshakePreamble = "videophonepeer-call-v1";

    /// <summary>
    /// Preamble a later signal (leave, drop out, answer: "call" operation) is
    /// signed under. Deliberately DIFFERENT from HandshakePreamble, so a signed
    /// later signal can never be passed off as an invitation.
    /// </summary>
    public const string SignalPreamble = "videophonepeer-call-signal-v1";

    /// <summary>The CallSignal op a registered app uses for a later call signal.</summary>
    public const string OpSignal = "call";

    /// <summary>How long a joining invitation may take to be answered.</summary>
    public static readonly TimeSpan JoiningWindow = TimeSpan.FromSeconds(20);

    /// <summary>How long the outgoing tone plays before the ring is given up.</summary>
    public static readonly TimeSpan RingTime = TimeSpan.FromSeconds(45);

    /// <summary>
    /// How long a later call signal (leave / drop out / answer) stays in date.
    /// </summary>
    public static readonly TimeSpan SignalWindow = TimeSpan.FromSeconds(30);

}
