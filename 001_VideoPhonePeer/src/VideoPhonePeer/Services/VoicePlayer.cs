/*
 * Plays a buffer of 16-bit samples once: they are copied to bytes, read as a 16-kHz mono PCM
 * stream, scaled by the volume clamped to 0..1 and played on a WaveOutEvent. If NAudio refuses,
 * Start logs the failure, releases the device and returns false. The device's PlaybackStopped
 * clears Playing and raises Finished. Dispose stops and releases the device, and does nothing once
 * the device is gone.
 */
using NAudio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VideoPhonePeer.Services;

/// <summary>
/// Plays a voice message once through the speakers: 16-kHz mono samples, at the call volume.
/// </summary>
public sealed class VoicePlayer : IVoicePlayer
{
    private readonly short[] _samples;
    private readonly double _volume;
    private WaveOutEvent? _device;

    public VoicePlayer(short[] samples, double volume)
    {
        _samples = samples;
        _volume = volume;
    }

    public bool Playing { get; private set; }

    /// <summary>The message has played to its end, or was stopped.</summary>
    public event Action? Finished;

    public bool Start()
    {
        try
        {
            // Two bytes a sample, so 320 samples make 640 bytes, copied in the machine's byte
            // order.
            var pcm = new byte[_samples.Length * 2];
            Buffer.BlockCopy(_samples, 0, pcm, 0, pcm.Length);
            var voice = new RawSourceWaveStream(pcm, 0, pcm.Length, new WaveFormat(16000, 16, 1));

            _device = new WaveOutEvent();
            _device.PlaybackStopped += (_, _) =>
            {
                Playing = false;
                Finished?.Invoke();
            };
            _device.Init(new VolumeSampleProvider(voice.ToSampleProvider()) { Volume = (float)Math.Clamp(_volume, 0, 1) });
            _device.Play();
            Playing = true;
            return true;
        }
        catch (Exception ex) when (ex is MmException or InvalidOperationException or ArgumentException)
        {
            Log.Warn("The message could not be played: " + ex.Message);
            Dispose();
            return false;
        }
    }

    public void Dispose()
    {
        try { _device?.Stop(); }
        catch (Exception ex) when (ex is MmException or InvalidOperationException) { }
        _device?.Dispose();
        _device = null;
        Playing = false;
    }
}
