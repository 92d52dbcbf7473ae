using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// One piece of captured audio or one captured camera frame, as it is handed
/// between this layer and the real capture-and-playback layer.
/// </summary>
public sealed class MediaFrame
{
    public MediaKind Kind { get; init; }

    /// <summary>
    /// Identifies the frame.
    /// </summary>
    public uint FrameId { get; init; }

    /// <summary>
    /// When the frame was taken.
    /// </summary>
    public uint Timestamp { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a frame built without a payload reads as zero bytes rather
    /// than null.
    /// </summary>
    public byte[] Payload { get; init; } = Array.Empty<byte>();
}
