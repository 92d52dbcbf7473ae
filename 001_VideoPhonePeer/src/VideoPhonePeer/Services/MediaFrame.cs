namespace VideoPhonePeer.Services;

/// <summary>
/// One numbered piece of a call's media.
/// </summary>
public sealed class MediaFrame
{
    public MediaKind Kind { get; init; }

    public uint FrameId { get; init; }

    public uint Timestamp { get; init; }

    /// <summary>
    /// Starts empty, so a frame built without a payload holds zero bytes, not null.
    /// </summary>
    public byte[] Payload { get; init; } = Array.Empty<byte>();
}
