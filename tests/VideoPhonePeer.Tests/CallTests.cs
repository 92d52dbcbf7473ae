using VideoPhonePeer.Services;

namespace VideoPhonePeer.Tests;

public class CallTests
{
    /// <summary>
    /// Counts the other participants in Connected state, read on the node's own thread.
    /// </summary>
    static int Connected(Node node) => node.On(() => node.Calls.Others.Count(p => p.State == ParticipantState.Connected));

    static void Dial(Node caller, Node callee)
    {
        var peer = callee.SeenBy(caller);
        // The call task is not awaited; the tests watch the callee's state instead, so the dial
        // goes on while they wait.
        _ = caller.OnAsync(() => caller.Calls.CallAsync(peer));
    }

    static async Task Ring(Node caller, Node callee)
    {
        // Ring waits until the callee shows Incoming, so a following answer or decline has a call
        // to act on.
        Dial(caller, callee);
        await Node.Eventually(callee, () => callee.Calls.State == CallState.Incoming, callee.Name + " is rung");
    }

    [Fact]
    public async Task A_call_is_answered_carries_frames_and_chat_both_ways_and_ends_on_both_sides()
    {
        // Both peers join the same group first; Family.Join also leaves each listed with the
        // other, which Dial needs.
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        await Family.Join(ann, ben, Family.Create(ann));

        await Ring(ann, ben);
        await ben.OnAsync(() => ben.Calls.AnswerAsync());
        await Node.Eventually(ann, () => ann.Calls.State == CallState.Talking, "Ann is talking");
        // AnswerAsync was awaited, so Ben's side can be read directly without waiting.
        Assert.Equal(CallState.Talking, ben.On(() => ben.Calls.State));

        ann.On(() => ann.Calls.SendForTest(MediaKind.Audio, new byte[320]));
        ben.On(() => ben.Calls.SendForTest(MediaKind.Video, new byte[5000]));
        // Only that some frames arrived is checked, not their content or count.
        await Node.Eventually(ben, () => ben.Calls.FramesFrom(ann.Identity.PeerId) > 0, "Ann's sound reaches Ben");
        await Node.Eventually(ann, () => ann.Calls.FramesFrom(ben.Identity.PeerId) > 0, "Ben's picture reaches Ann");

        ann.On(() => ann.Calls.SendChat("Can you hear me?"));
        await Node.Eventually(ben, () => ben.Calls.Chat.Any(m => m is { Name: "Ann", Text: "Can you hear me?", Mine: false }), "the chat line arrives");

        ann.On(() => ann.Calls.HangUp());
        // The caller's own call ends at once; only Ben's end has to come over the network.
        Assert.Equal(CallState.Ended, ann.On(() => ann.Calls.State));
        await Node.Eventually(ben, () => ben.Calls.State == CallState.Ended, "Ben's call ends");
    }

    [Fact]
    public async Task A_declined_call_ends_on_both_sides_and_the_caller_is_told()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        await Family.Join(ann, ben, Family.Create(ann));

        await Ring(ann, ben);
        ben.On(() => ben.Calls.Decline());

        Assert.Equal(CallState.Ended, ben.On(() => ben.Calls.State));
        await Node.Eventually(ann, () => ann.Calls.State == CallState.Ended, "Ann's call ends");
        Assert.Equal("Ben declined.", ann.On(() => ann.Calls.Status));
    }

    [Fact]
    public async Task A_third_member_is_added_to_a_call_and_one_who_knocks_is_let_in()
    {
        using var ann = new Node("Ann");
        using var ben = new Node("Ben");
        using var cat = new Node("Cat");
        var id = Family.Create(ann);
        await Family.Join(ann, ben, id);
        await Family.Join(ann, cat, id);
        // Ben and Cat must know each other too, since in a three-way call each peer connects to
        // both others.
        await Family.Meet(ben, cat);

        await Ring(ann, ben);
        await ben.OnAsync(() => ben.Calls.AnswerAsync());
        await Node.Eventually(ann, () => ann.Calls.State == CallState.Talking, "Ann and Ben are talking");

        var catAtAnn = cat.SeenBy(ann);
        // AddAsync is not awaited; Cat's ring is what the test waits for.
        _ = ann.OnAsync(() => ann.Calls.AddAsync([catAtAnn]));
        await Node.Eventually(cat, () => cat.Calls.State == CallState.Incoming, "Cat is rung into the call");
        await cat.OnAsync(() => cat.Calls.AnswerAsync());
        foreach (var node in new[] { ann, ben, cat })
            await Node.Eventually(node, () => Connected(node) == 2, node.Name + " is connected with both others");

        cat.On(() => cat.Calls.HangUp());
        await Node.Eventually(ann, () => Connected(ann) == 1, "Cat has left Ann's call");
        await Node.Eventually(ben, () => Connected(ben) == 1, "Cat has left Ben's call");

        Dial(cat, ann);   // Ann is on a call, so Cat knocks instead of ringing
        await Node.Eventually(ann, () => ann.Calls.Knocking, "Cat knocks");
        // Accepting the knock must bring Cat back into the call with both Ann and Ben.
        _ = ann.OnAsync(() => ann.Calls.AcceptKnockAsync());
        foreach (var node in new[] { ann, ben, cat })
            await Node.Eventually(node, () => Connected(node) == 2, node.Name + " is connected with both others again");
    }
}
