namespace VideoPhonePeer.Services;

/// <summary>
/// Counts wrong invite codes by the address they came from. A code is five words long so that
/// it cannot be guessed, and this is what keeps anyone from trying: an address with too many
/// wrong codes lately is refused until the oldest of them is a few minutes old.
/// </summary>
internal sealed class JoinThrottle
{
    private const int Allowed = 5;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    private readonly Dictionary<string, List<DateTime>> _failures = new(StringComparer.Ordinal);

    public bool IsBlocked(string host)
    {
        lock (_failures) return Recent(host).Count >= Allowed;
    }

    public void RecordFailure(string host)
    {
        lock (_failures)
        {
            var recent = Recent(host);
            recent.Add(DateTime.UtcNow);
            _failures[host] = recent;
        }
    }

    /// <summary>The failures from that address still inside the window; older ones are forgotten.</summary>
    private List<DateTime> Recent(string host)
    {
        if (!_failures.TryGetValue(host, out var times)) return new List<DateTime>();
        times.RemoveAll(t => DateTime.UtcNow - t > Window);
        if (times.Count == 0) _failures.Remove(host);
        return times;
    }
}
