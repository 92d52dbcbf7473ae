using NAudio.Wave;

namespace VideoPhonePeer.Services;

/// <summary>
/// Captures microphone audio into 20-millisecond frames.
/// </summary>
/// <remarks>
/// By default Windows captures at the microphone's own rate, which is often
/// 44.1 or 48 kHz. The plain path asks the wave-in device for 16 kHz mono, so
/// Windows performs the conversion itself. A frame is then simply 320 samples.
/// </remarks>
public sealed class Microphone : IMicrophone, IDisposable
{
    private WaveInEvent? _device;

    // Reused for every frame. Allocating 320 samples 50 times a second per call
    // would be steady garbage on an otherwise allocation-light path.
    private readonly short[] _pending = new short[320];

    private EchoCanceller? _canceller;

    // How much of _pending is filled. Kept as a field rather than a local, so
    // the plain path and the echo-cancelled path can share what is held over.
    private int _have;

    public event Action<byte[]>? Packet;

    public event Action<string>? Failed;

    public void Start()
    {
        // Stopping first means a repeated Start does not leave an earlier capture feeding the same
        // frame.
        Stop();

        // The echo-cancelled path is preferred when the machine can offer it.
        // It falls back to the plain microphone if it cannot start, so it can only
        // ever be an improvement.
        _canceller = new EchoCanceller();

        _canceller.Captured += OnCancelled;

        _canceller.Failed += why =>
        {
            Log.Warn("Falling back to the plain microphone: " + why);

            EchoCancelled = false;

            Changed?.Invoke();

            StartPlain();
        };

        _canceller.Start();

        if (_canceller.Running)
        {
            EchoCancelled = true;

            Running = true;

            Changed?.Invoke();

            return;
        }

        StartPlain();
    }

    private void StartPlain()
    {
        // Both the canceller's Failed handler and Start's fallback can call this, and the check
        // keeps a second device from opening.
        if (_device is not null)
        {
            return;
        }

        try
        {
            // 16000 Hz over 20 ms is 320 samples, or 640 bytes, the size of _pending.
            _device = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 20,
                NumberOfBuffers = 3,
            };

            _device.DataAvailable += OnData;

            _device.StartRecording();

            Running = true;
        }
        catch (Exception ex) when (ex is NAudio.MmException or InvalidOperationException or ArgumentException)
        {
            // No microphone at all — missing, locked by another application, or
            // denied to this app. Listening still works.
            Running = false;

            Log.Warn("The microphone could not be opened: " + ex.Message);

            Failed?.Invoke("No microphone could be opened, so the other end will not hear you.");
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        double peak = 0;

        // Samples are little-endian 16-bit, and a trailing odd byte is ignored.
        for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
        {
            var sample = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8));

            peak = Math.Max(peak, Absorb(sample));
        }

        // Peak hold with decay: a 0.5 peak followed by silence shows 0.35, then 0.245.
        Level = Muted ? 0 : Math.Max(peak, Level * 0.7);
    }

    /// <summary>
    /// The same frames as <see cref="OnData"/>, from the echo-cancelling path.
    /// </summary>
    private void OnCancelled(short[] samples, int count)
    {
        double peak = 0;

        for (var i = 0; i < count; i++)
        {
            peak = Math.Max(peak, Absorb(samples[i]));
        }

        Level = Muted ? 0 : Math.Max(peak, Level * 0.7);
    }

    /// <summary>
    /// Adds one captured sample to the pending frame, sending it once it is full.
    /// </summary>
    private double Absorb(short sample)
    {
        // A frame can span callbacks: a buffer need not hold exactly 320 samples, so what is left
        // over carries into the next call.
        _pending[_have++] = sample;

        if (_have >= _pending.Length)
        {
            _have = 0;

            // Muted frames still fill and reset, so unmuting resumes on a frame boundary. The
            // muted audio itself is dropped.
            if (!Muted)
            {
                Packet?.Invoke(VoiceCodec.Encode(_pending, _pending.Length));
            }
        }

        // The cast to int comes first because Math.Abs on short.MinValue would overflow. Dividing
        // by 32768 maps -32768 to exactly 1.0.
        return Math.Abs((int)sample) / 32768.0;
    }

    public void Stop()
    {
        if (_canceller is not null)
        {
            _canceller.Captured -= OnCancelled;

            _canceller.Dispose();

            _canceller = null;
        }

        if (_device is not null)
        {
            try
            {
                _device.DataAvailable -= OnData;

                _device.StopRecording();

                _device.Dispose();
            }
            catch (Exception ex) when (ex is NAudio.MmException or InvalidOperationException)
            {
                // Releasing a device whose session has already gone is not an error.
            }

            _device = null;
        }

        // A partial frame from the last session is discarded, not prefixed to the next.
        _have = 0;

        Running = false;

        EchoCancelled = false;
    }

    /// <summary>True when capture runs through the echo canceller.</summary>
    public bool EchoCancelled { get; private set; }

    public bool Muted { get; set; }

    /// <summary>Current input level, 0 to 1.</summary>
    public double Level { get; private set; }

    public bool Running { get; private set; }

    /// <summary>Something worth showing that is not the connection itself changing.</summary>
    public event Action? Changed;

    public void Dispose() => Stop();
}
