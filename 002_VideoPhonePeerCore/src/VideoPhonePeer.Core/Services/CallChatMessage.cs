namespace VideoPhonePeer.Services;

/// <summary>One line typed into a call's chat, by you or by somebody on the call.</summary>
public sealed class CallChatMessage
{
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Mine { get; set; }
}
