using NAudio;
using NAudio.Wave;
using static VideoPhonePeer.Services.Log;
namespace VideoPhonePeer.Services;
/// <summary>
/// The ringback the caller hears while the far side's phone is ringing. It is
/// generated here rather than played from a file. Two seconds of tone in every
/// six seconds, with the two tones running together.
/// </summary>
public sealed class Ringback : IDisposable
{
	readonly object _gate = new();
	WaveOutEvent? _device;
	Provider? _provider;
	double _volume = 1;

	public bool IsPlaying { get; private set; }

	/// <summary>
	/// How loud, 0 to 1. A change applies at once to a tone that is playing.
	/// </summary>
	public double Volume
	{
		get => _volume;
		set { _volume = Math.Clamp(value, 0, 1); if (_provider is { } provider) provider.Volume = (float)_volume; }
	}

	public void Start()
	{
		lock (_gate)
		{
			if (IsPlaying) return;
			try
			{
				_provider = new Provider { Volume = (float)_volume };
				_device = new WaveOutEvent { DesiredLatency = 200 };
				_device.Init(_provider);
				_device.Play();
				IsPlaying = true;
			}
			catch (Exception e) when (e is MmException or InvalidOperationException or ArgumentException)
			{
				Warn("Could not play the ringing tone: " + e.Message);
				// The half-made device is dropped so that a later Start can try again.
				_device?.Dispose();
				Clear();
			}
		}
	}

	public void Stop()
	{
		lock (_gate)
		{
			if (_device is null)
			{
				IsPlaying = false;
				return;
			}
			try
			{
				_device.Stop();
			}
			catch (Exception e) when (e is MmException or InvalidOperationException)
			{
			}
			// Failures in Stop are ignored so that the device is still disposed and the state
			// cleared.
			_device.Dispose();
			Clear();
		}
	}

	void Clear()
	{
		_device = null;
		_provider = null;
		IsPlaying = false;
	}

	public void Dispose() => Stop();

	/// <summary>
	/// The two sines, on and off with a short fade on each edge so nothing
	/// clicks, the two parts chorded (480 held against 440) rather than
	/// alternating.
	/// </summary>
	internal sealed class Provider : ISampleProvider
	{
		internal const int Rate = 44100;
		internal const double Low = 440;
		internal const double High = 480;
		internal const double On = 2;
		internal const double Period = 6;
		const double Fade = .01;
		const double Level = .18;

		long _at;
		public float Volume { get; set; } = 1;
		public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);

		public int Read(float[] buffer, int offset, int count)
		{
			// Volume is read once per buffer, so a change is heard from the next buffer on.
			float v = Volume;
			for (int c = 0; c < count; c++)
			{
				buffer[offset + c] = (float)(Sample(_at) * v);
				_at++;
			}
			// Read always fills the whole request, so the stream never ends and only Stop silences
			// it.
			return count;
		}

		static double Sample(long at)
		{
			// t is seconds into the six-second cycle. Sample 132300 is three seconds in, so t = 3
			// and the sample falls in the silent part.
			var t = at / (double)Rate % Period;
			if (t >= On) return 0;
			// The envelope ramps over 10 ms at each edge, so at 5 ms it is 0.5 × 0.18. The two
			// sines add to at most 0.36 before Volume.
			var envelope = Math.Min(1, Math.Min(t / Fade, (On - t) / Fade)) * Level;
			return envelope * (Math.Sin(2 * Math.PI * Low * t) + Math.Sin(2 * Math.PI * High * t));
		}
	}
}
