using NAudio;
using NAudio.Wave;

namespace VideoPhonePeer.Services;

/// <summary>
/// The ring of an incoming call, until it is stopped. Each <see cref="RingTone"/> is a sound of
/// its own, generated here as <see cref="Ringback"/> generates its tone rather than played from
/// a file.
/// </summary>
public sealed class Ringer : IDisposable
{
    private readonly object _gate = new();
    private WaveOutEvent? _device;
    private Provider? _provider;
    private double _volume = 1;
    private RingTone _tone;

    public bool IsRinging { get; private set; }

    /// <summary>How loud, 0 to 1. A change applies at once to a ring that is sounding.</summary>
    public double Volume
    {
        get => _volume;
        // This is set outside _gate. The live provider picks up the new value at its next Read,
        // because Read copies it once per buffer.
        set { _volume = Math.Clamp(value, 0, 1); if (_provider is { } provider) provider.Volume = (float)_volume; }
    }

    /// <summary>Which sound. A change applies at once to a ring that is sounding.</summary>
    public RingTone Tone
    {
        get => _tone;
        set { _tone = value; if (_provider is { } provider) provider.Tone = value; }
    }

    public void Start()
    {
        lock (_gate)
        {
            // A second Start while ringing does nothing, so it cannot open a second device.
            if (IsRinging) return;
            try
            {
                _provider = new Provider { Volume = (float)_volume, Tone = _tone };
                _device = new WaveOutEvent { DesiredLatency = 200 };
                _device.Init(_provider);
                _device.Play();
                IsRinging = true;
            }
            catch (Exception e) when (e is MmException or InvalidOperationException or ArgumentException)
            {
                // On failure the partly built device is released and IsRinging stays false, so a
                // later Start tries again.
                Log.Warn("Could not ring: " + e.Message);
                _device?.Dispose();
                _device = null;
                _provider = null;
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Stop errors are ignored so that disposal and the state reset always happen. When not
            // ringing, only the reset has an effect.
            try { _device?.Stop(); }
            catch (Exception e) when (e is MmException or InvalidOperationException) { }
            _device?.Dispose();
            _device = null;
            _provider = null;
            IsRinging = false;
        }
    }

    public void Dispose() => Stop();

    /// <summary>The tones, repeating for as long as they are read.</summary>
    internal sealed class Provider : ISampleProvider
    {
        private const int Rate = 44100;
        private const double Level = .18;

        private long _at;
        public float Volume { get; set; } = 1;
        public RingTone Tone { get; set; }
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            // Tone and Volume are read once, so one buffer never mixes two settings.
            var tone = Tone;
            var v = Volume;
            for (var c = 0; c < count; c++)
            {
                // _at counts samples from Start. At 44100 per second, _at = 66150 is t = 1.5 s.
                buffer[offset + c] = (float)(Sample(tone, _at / (double)Rate) * Level * v);
                _at++;
            }
            // It always fills the full count and never signals an end, so the ring repeats until
            // Stop.
            return count;
        }

        private static double Sample(RingTone tone, double t) => tone switch
        {
            RingTone.Bell => Trill(t, 400, 450),
            RingTone.DeepBell => Trill(t, 200, 225),
            RingTone.Doorbell => Struck(t, 3, .8, [(1, 1), (2, .3)], (0, 659.3), (.6, 523.3)),
            RingTone.MusicBox => Struck(t, 2.5, .35, [(1, 1), (3, .2)], (0, 1046.5), (.25, 1318.5), (.5, 1568), (.75, 2093)),
            RingTone.Pluck => Struck(t, 2, .25, [(1, 1), (2, .5), (3, .25)], (0, 392), (.15, 493.9), (.3, 587.3), (.45, 784)),
            _ => Struck(t, 4, 1.2, [(1, 1), (2.76, .5), (5.4, .25)], (0, 1568), (.5, 1318.5), (1, 1046.5)),
        };

        /// <summary>An old telephone's bell: two tones together, beaten by the clapper, twice in every three seconds.</summary>
        private static double Trill(double t, double low, double high)
        {
            var at = t % 3;
            // Each 3 s cycle has two bursts, 0–0.4 s and 0.6–1.0 s, and then 2 s of silence.
            var on = at < .4 || (at >= .6 && at < 1);
            if (!on) return 0;
            // The clapper is a 20 Hz square wave switching between full and 0.4 strength.
            var clapper = Math.Sin(2 * Math.PI * 20 * t) > 0 ? 1 : .4;
            // Halving the sum of the two sines keeps the result within ±1.
            return clapper * (Math.Sin(2 * Math.PI * low * t) + Math.Sin(2 * Math.PI * high * t)) / 2;
        }

        /// <summary>Notes struck in turn, each dying away over <paramref name="decay"/> seconds, once every period.</summary>
        private static double Struck(double t, double period, double decay, (double Ratio, double Amount)[] partials,
                                     params (double At, double Frequency)[] notes)
        {
            var at = t % period;
            var sum = 0d;
            foreach (var (start, frequency) in notes)
            {
                // u is the time since this note was struck, and its sine starts at zero phase.
                // Notes not yet reached are skipped.
                var u = at - start;
                if (u < 0) continue;
                // A linear 5 ms rise avoids a click at each strike. After decay seconds the note
                // has fallen to about 0.37 of its peak.
                var fade = Math.Exp(-u / decay) * Math.Min(1, u / .005);
                foreach (var (ratio, amount) in partials)
                    sum += amount * fade * Math.Sin(2 * Math.PI * frequency * ratio * u);
            }
            // Halved for headroom, since overlapping notes and partials can add past 1.
            return sum / 2;
        }
    }
}
