using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace VideoPhonePeer.Services;

/// <summary>
/// Where a call participant's tile is in its life cycle.
/// </summary>
public enum ParticipantState
{
    /// <summary>Being invited</summary>
    Inviting,

    /// <summary>Their call is ringing</summary>
    Ringing,

    /// <summary>Accepted: connecting</summary>
    Connecting,

    /// <summary>In the call</summary>
    Connected,

    /// <summary>Out again</summary>
    Left,
}

/// <summary>
/// A tile on the call: its state, the current picture and call bookkeeping.
/// </summary>
public sealed class CallParticipant : INotifyPropertyChanged
{
    public CallParticipant(string peerId, string name, ParticipantState state)
    {
        PeerId = peerId;
        Name = name;
        // Setting the field directly raises no PropertyChanged, and Since keeps the construction
        // time.
        _state = state;
    }

    public string PeerId { get; }
    public string Name { get; }

    private ParticipantState _state;

    /// <summary>Where this participant's at; a change brings the tile's redraw</summary>
    public ParticipantState State
    {
        get => _state;
        set
        {
            if (!Set(ref _state, value))
            {
                return;
            }

            // Only reached on a real change, so setting the same state again keeps the earlier
            // timestamp.
            Since = DateTime.UtcNow;

            // StateText is computed from State, so bindings only refresh it if it is raised by
            // name here.
            Raise(nameof(StateText));
            Raise(nameof(WaitingVisibility));
        }
    }

    /// <summary>When <see cref="State"/> last changed (UTC)</summary>
    internal DateTime Since { get; private set; } = DateTime.UtcNow;

    private BitmapSource? _picture;

    /// <summary>The picture shown on the tile; <c>null</c> while there is none</summary>
    public BitmapSource? Picture
    {
        get => _picture;
        set
        {
            if (!Set(ref _picture, value))
            {
                return;
            }

            // Both derived properties read Picture, so without these the waiting label would keep
            // its old text and visibility.
            Raise(nameof(StateText));
            Raise(nameof(WaitingVisibility));
        }
    }

    /// <summary>
    /// Shown on the waiting page: the ringing or connecting state, otherwise
    /// <c>camera off</c> while there is no <see cref="Picture"/>.
    /// </summary>
    public string StateText => State switch
    {
        ParticipantState.Ringing => "ringing...",
        ParticipantState.Connecting => "connecting...",
        _ => Picture is null ? "camera off" : "",
    };

    /// <summary>The waiting label stays visible until there is a <see cref="Picture"/></summary>
    public Visibility WaitingVisibility => Picture is null
        ? Visibility.Visible
        : Visibility.Collapsed;

    internal CallLink? Link { get; set; }

    internal bool InFlight { get; set; }

    internal bool Contacted { get; set; }

    internal TaskCompletionSource<Models.CallSignal>? Answered { get; set; }

    /// <summary>Cancels this member's own work, if any</summary>
    internal CancellationTokenSource? Cancel { get; set; }

    /// <summary>Frames of this member's in so far</summary>
    internal int FramesIn => Volatile.Read(ref _framesIn);

    private int _framesIn;

    /// <summary>
    /// Interlocked keeps concurrent counts from being lost; past int.MaxValue the count wraps to
    /// int.MinValue.
    /// </summary>
    internal void CountFrame() => Interlocked.Increment(ref _framesIn);

    /// <summary><c>true</c> (and <see cref="PropertyChanged"/> raised) if it was not already so</summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing and return false, which is what the setters use to skip their
        // extra notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;

        Raise(name);

        return true;
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
