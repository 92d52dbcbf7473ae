using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using VideoPhonePeer.Models;

namespace VideoPhonePeer.Services;

/// <summary>
/// Talks to the rendezvous - the thing that lets someone anywhere find us without
/// anyone typing a number.
///
/// It does two things and nothing else:
///
///   Announce   "this is my install key, and these are my groups."   Repeated
///              on a timer for as long as the client runs.
///
///   Poll      "which call signals has anyone addressed to me?"   Sent every
///             5 seconds. Polling rather than a socket is deliberate - a plain
///             request gets through firewalls and captive portals.
///
/// It is NOT the medium of the call. Audio and video never come near this server.
/// </summary>
internal sealed class RendezvousClient : IDisposable
{
    /// <summary>
    /// Trailing slashes are trimmed so a base URL given with or without one produces the same
    /// request URLs.
    /// </summary>
    private readonly string _baseUrl;
    private readonly Identity _identity;
    /// <summary>
    /// A delegate rather than a list, so every announce sends the groups as they stand at that
    /// moment.
    /// </summary>
    private readonly Func<List<string>> _groupIds;
    private readonly HttpClient _http;
    private CancellationTokenSource? _stopping;

    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);

    // Polling starts once the first announce has finished, whether or not it
    // worked.
    readonly TaskCompletionSource _firstAnnounce = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public RendezvousClient(string baseUrl, Identity identity, Func<List<string>> groupIds)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _identity = identity;
        _groupIds = groupIds;
        // A request that runs past 10 seconds ends in TaskCanceledException, which every caller
        // here catches. Each loop awaits its request, so each loop has at most one request in
        // flight.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>A call signal addressed to us arrived.</summary>
    public event Action<CallSignal>? SignalReceived;

    public void Start(CancellationToken token)
    {
        // Linked, so that either the caller's token or Dispose stops both loops.
        _stopping = CancellationTokenSource.CreateLinkedTokenSource(token);
        _ = AnnounceLoopAsync(_stopping.Token);
        _ = PollAfterFirstAnnounceAsync(_stopping.Token);
    }

    private async Task PollAfterFirstAnnounceAsync(CancellationToken token)
    {
        // Polling waits until the directory has heard from us at least once. Cancelled before
        // that, it returns without ever polling.
        try { await _firstAnnounce.Task.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        await PollLoopAsync(token).ConfigureAwait(false);
    }

    /// <summary>Hand a signal to the directory for its addressee.</summary>
    public async Task<bool> SendSignalAsync(CallSignal signal, CancellationToken token = default)
    {
        try
        {
            var body = new RelayRequest { Signal = signal };
            // Returns false on a non-success status, on a reply without Ok true, or on a network,
            // timeout or JSON failure. Those never reach the caller as exceptions.
            using var response = await _http.PostAsJsonAsync($"{_baseUrl}{RendezvousProtocol.SignalPath}", body, AppPaths.Json, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return false;
            var reply = await response.Content.ReadFromJsonAsync<RelayReply>(AppPaths.Json, token).ConfigureAwait(false);
            return reply is { Ok: true };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private async Task AnnounceLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var request = new AnnounceRequest
                {
                    PeerId = _identity.PeerId,
                    InstallKey = _identity.PublicKeyText,
                    GroupIds = _groupIds()
                };
                // Signed only after every field is set; changing the request after this line would
                // invalidate the signature.
                request.Signature = Convert.ToBase64String(_identity.Sign(request.SignedBytes()));

                // A refused announce (throttled, say) is not worth reporting - the
                // next one will be along shortly.
                using var response = await _http.PostAsJsonAsync($"{_baseUrl}{RendezvousProtocol.AnnouncePath}", request, AppPaths.Json, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                // The directory is unreachable. LAN discovery is still carrying us.
            }
            finally
            {
                // TrySetResult is a no-op after the first time, so later announces do not touch
                // polling.
                _firstAnnounce.TrySetResult();   // start polling once, whether or not it worked
            }

            // ContinueWith absorbs the cancellation that Task.Delay throws. The while condition
            // then ends the loop instead of an exception.
            await Task.Delay(RendezvousProtocol.AnnounceEvery, token).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        }
    }

    private async Task PollLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The signed proof names this peer and the moment it was sent.
                var sent = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                // The server must rebuild exactly these bytes: preamble, peer and sent, each
                // followed by a newline. Any change to this layout, or to the "O" invariant
                // timestamp, breaks polling.
                var proof = $"{RendezvousProtocol.PollPreamble}\npeer={_identity.PeerId}\nsent={sent}\n";
                var signature = Convert.ToBase64String(_identity.Sign(Encoding.UTF8.GetBytes(proof)));

                // Escaping matters because Base64 contains '+', '/' and '=', and the UTC timestamp
                // ends in "+00:00". An unescaped '+' would be read back as a space.
                var query = $"{_baseUrl}{RendezvousProtocol.PollPath}?peerId={Uri.EscapeDataString(_identity.PeerId)}&sent={Uri.EscapeDataString(sent)}&signature={Uri.EscapeDataString(signature)}";
                using var response = await _http.GetAsync(query, token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var reply = await response.Content.ReadFromJsonAsync<PollReply>(AppPaths.Json, token).ConfigureAwait(false);
                    // Ok:false is "don't panic and don't stop asking": the next poll
                    // goes ahead regardless, so a single refusal never stops the loop.
                    if (reply is { Ok: true })
                        foreach (var signal in reply.Signals)
                            SignalReceived?.Invoke(signal);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
            }

            await Task.Delay(PollEvery, token).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // Cancel before disposing the HttpClient, so in-flight requests end through cancellation.
        _stopping?.Cancel();
        _stopping?.Dispose();
        _stopping = null;
        _http.Dispose();
    }
}
