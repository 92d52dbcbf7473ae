using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

// Everything the postbox has on file about itself.
public sealed class PostboxIndex
{
    /// <summary>
    /// Each list starts empty, so a fresh index has no null lists.
    /// </summary>
    public List<Message> Received { get; set; } = [];
    public List<Message> Outgoing { get; set; } = [];
    public List<Message> Carried { get; set; } = [];
}
