using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VideoPhonePeer.Services;

/// <summary>
/// Plays every other person in the call, mixing each of them into the same output.
/// </summary>
public sealed partial class Speaker : ISpeaker, IDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (BufferedWaveProvider Queue, ISampleProvider Source)> _voices = new();

    private WaveOutEvent? _device;
    private MixingSampleProvider? _mixer;
    private VolumeSampleProvider? _gain;

    /// <summary>The format voices travel in: 16-kHz mono, 16-bit.</summary>
    private static readonly WaveFormat Pcm = new(16000, 16, 1);

    private float _volume = 1f;

    public bool Running { get; private set; }

    public double Volume
    {
        get => _volume;
        set
        {
            // Values are clamped to 0 to 1, so 1.5 becomes 1. Before Start, the value is only
            // kept, and Start applies it to the new gain.
            _volume = (float)Math.Clamp(value, 0, 1);

            if (_gain != null)
            {
                _gain.Volume = _volume;
            }
        }
    }

    public void Start()
    {
        Stop();

        try
        {
            // IEEE float at the same rate as the voices. The volume wraps the mixer, so
            // the slider changes the level without touching any one voice.
            _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(16000, 1))
            {
                ReadFully = true
            };

            // ReadFully makes the mixer return silence when no voice has data, so playback does
            // not stop between speakers.
            _gain = new VolumeSampleProvider(_mixer) { Volume = _volume };

            _device = new WaveOutEvent { DesiredLatency = 120 };
            // The float mix is turned back into 16-bit PCM for the output device.
            _device.Init(_gain.ToWaveProvider16());
            _device.Play();

            Running = true;
        }
        catch (Exception ex) when (ex is NAudio.MmException or InvalidOperationException or ArgumentException)
        {
            Running = false;
            Log.Warn("No speaker could be opened for the call: " + ex.Message);
        }
    }

    /// <summary>
    /// Plays one voice. <paramref name="packet"/> is a voice frame as it arrived.
    /// </summary>
    public void Play(string source, byte[] packet)
    {
        // Null until Start has built the mixer. Packets that come before then are dropped.
        var voice = QueueFor(source);
        if (voice == null)
        {
            return;
        }

        var samples = VoiceCodec.Decode(packet);
        if (samples.Length == 0)
        {
            return;
        }

        // Little-endian 16-bit PCM only.
        var pcm = new byte[samples.Length * 2];
        // A sample of 0x1234 becomes the bytes 0x34, 0x12.
        for (var i = 0; i < samples.Length; i++)
        {
            pcm[i * 2] = (byte)(samples[i] & 0xff);
            pcm[i * 2 + 1] = (byte)((samples[i] >> 8) & 0xff);
        }

        try
        {
            voice.AddSamples(pcm, 0, pcm.Length);
        }
        catch (InvalidOperationException)
        {
            // The queue was full, which the buffer being configured to drop what does
            // not fit should never let happen.
        }
    }

    private BufferedWaveProvider? QueueFor(string source)
    {
        lock (_gate)
        {
            if (_mixer == null)
            {
                return null;
            }

            // There is one queue per source, made on its first packet.
            if (_voices.TryGetValue(source, out var existing))
            {
                return existing.Queue;
            }

            // Some headroom, because UDP arrives in bursts; once the queue is full new
            // samples are dropped rather than thrown.
            var queue = new BufferedWaveProvider(Pcm)
            {
                BufferDuration = TimeSpan.FromMilliseconds(400),
                DiscardOnBufferOverflow = true
            };

            // 400 ms of 16-kHz 16-bit mono is 12,800 bytes. The queue is read as float, so it
            // matches the mixer's format, which every mixer input must share.
            var source32 = queue.ToSampleProvider();
            _mixer.AddMixerInput(source32);

            // The sample provider is kept, so Remove can take this exact object out of the mixer.
            _voices[source] = (queue, source32);
            return queue;
        }
    }

    public void Remove(string source)
    {
        lock (_gate)
        {
            if (_voices.Remove(source, out var gone))
            {
                // A later packet from the same source makes a fresh queue.
                _mixer?.RemoveMixerInput(gone.Source);
            }
        }
    }

    public void Dispose() => Stop();
}
