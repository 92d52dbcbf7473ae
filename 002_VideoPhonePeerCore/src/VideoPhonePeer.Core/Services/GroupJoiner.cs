using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Joins a group by its code: the given addresses are asked first, and if none of
/// them lets this phone in, the finder is asked where the group can be reached.
/// On success the group is written down as pending and the peer service restarts.
///
/// Shared between the voice tab and the mobile connection page: one place that
/// knows how to ask, and that then writes the group down.
/// </summary>
public sealed class GroupJoiner
{
    private readonly SettingsStore _settings;
    private readonly PeerService _peers;
    private readonly GroupFinder _finder;
    private readonly GroupRegistry _groups;

    public GroupJoiner(SettingsStore settings, PeerService peers, GroupFinder finder, GroupRegistry groups)
    {
        _settings = settings;
        _peers = peers;
        _finder = finder;
        _groups = groups;
    }

    public sealed record Outcome(bool Ok, string Message, GroupProfile? Group);

    public async Task<Outcome> JoinAsync(
        string code,
        IReadOnlyList<(string Host, int Port)> guesses,
        bool typedOnly,
        Action<string> say)
    {
        var me = _settings.Current.DisplayName;

        // The given addresses first: if one works there is nothing else to do.
        PeerResponse response = new() { Ok = false, Message = "That was refused." };
        foreach (var guess in guesses)
        {
            say("Asking...");
            response = await _peers.RequestJoinAsync(guess.Host, guess.Port, code, me);
            // With typedOnly the first given address decides: one refusal ends the loop, and the
            // finder is never asked.
            if (response.Ok || typedOnly) break;
        }

        if (!response.Ok && !typedOnly)
        {
            say("Looking for the group...");
            var found = await _finder.FindAsync(code);
            // Gives up here only when there was nothing at all to try. Otherwise the last refusal
            // from the given addresses stands.
            if (found.Addresses.Count == 0 && guesses.Count == 0)
                return new Outcome(false, found.Message.Length > 0 ? found.Message : "No group with that code could be found.", null);

            foreach (var address in found.Addresses)
            {
                say("Asking...");
                response = await _peers.RequestJoinAsync(address.Host, address.Port, code, me);
                // A refusal from a phone that was reached is final. Only an unreachable or slow
                // address moves on to the next one.
                if (response.Ok || !IsUnreachable(response)) break;
            }
        }

        // A reply that says Ok but carries no group is treated as a refusal.
        if (!response.Ok || response.Group is null)
            return new Outcome(false, response.Message.Length > 0 ? response.Message : "That was refused.", null);

        _groups.JoinPending(response.Group, code, me);
        _peers.Restart();
        Log.Info($"Asked to join {response.Group.Name}");
        return new Outcome(true, $"Asked to join {response.Group.Name}. {response.Message}", response.Group);
    }

    /// <summary>
    /// Matched by exact text. Any other message counts as an answer from a phone that was reached.
    /// </summary>
    private static bool IsUnreachable(PeerResponse response) =>
        response.Message is "Could not be reached" or "Took too long";
}
