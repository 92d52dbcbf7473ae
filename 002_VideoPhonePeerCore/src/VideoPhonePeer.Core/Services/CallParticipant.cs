/*
 * Holds one participant's identity, connection state and current picture, and tells bound views
 * about changes through PropertyChanged. A change to State or Picture also raises notices for
 * StateText and Waiting, since both are computed from them. A State change also moves Since to the
 * current UTC time.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VideoPhonePeer.Services;

/// <summary>One tile of a call — the local user, or a remote participant.</summary>
public sealed class CallParticipant : INotifyPropertyChanged
{
    public CallParticipant(string peerId, string name, ParticipantState state)
    {
        PeerId = peerId;
        Name = name;
        _state = state;
    }

    public string PeerId { get; }
    public string Name { get; }

    private ParticipantState _state;
    public ParticipantState State
    {
        get => _state;
        set { if (Set(ref _state, value)) { Since = DateTime.UtcNow; Raise(nameof(StateText)); Raise(nameof(Waiting)); } }
    }

    private object? _picture;
    public object? Picture
    {
        get => _picture;
        set { if (Set(ref _picture, value)) { Raise(nameof(StateText)); Raise(nameof(Waiting)); } }
    }

    /// <summary>
    /// Any state other than Ringing or Connecting shows "camera off" until a picture is set, then
    /// an empty caption.
    /// </summary>
    public string StateText => State switch
    {
        ParticipantState.Ringing    => "ringing...",
        ParticipantState.Connecting => "connecting...",
        _                           => Picture is null ? "camera off" : "",
    };

    /// <summary>No video on screen yet — show a "trying to connect" caption.</summary>
    public bool Waiting => Picture is null;

    // ── Connection bookkeeping ───────────────────────────────────────
    internal DateTime Since { get; private set; } = DateTime.UtcNow;
    internal CallLink? Link { get; set; }
    internal bool InFlight { get; set; }
    internal bool Contacted { get; set; }
    internal TaskCompletionSource<Models.CallSignal>? Answered { get; set; }
    internal CancellationTokenSource? Cancel { get; set; }

    private int _framesIn;
    internal int FramesIn => Volatile.Read(ref _framesIn);
    /// <summary>
    /// Interlocked increment and volatile read keep the frame count consistent when it is bumped
    /// and read on different threads.
    /// </summary>
    internal void CountFrame() => Interlocked.Increment(ref _framesIn);

    // ── INotifyPropertyChanged ───────────────────────────────────────
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false without raising anything, so assigning the same State twice
        // neither notifies nor resets Since.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
