using System;
using System.Collections.Generic;
using static System.Math;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VideoPhonePeer.Services
{
    /// <summary>
    /// Windows' own echo canceller (the Voice Capture DSP). The microphone goes through it, and everything that is
    /// played out of the speakers is subtracted. The person at the far end then no longer hears their own voice back
    /// when we play it through the speakers.
    ///
    /// The two streams must be 16-bit PCM, 16 kHz, mono on both sides. The DSP has no converters of its own and
    /// refuses anything else with an error.
    /// </summary>
    public sealed partial class EchoCanceller : IDisposable
    {
        private const int FrameSamples = 160;                                // 10 ms at 16 kHz
        private const int FrameBytes = FrameSamples * 2;
        private const long TicksPerSecond = 10_000_000;
        private readonly object _gate = new();
        private WaveInEvent? _mic;                                           // what came into the sound card
        private WasapiLoopbackCapture? _loopback;                            // what is playing out of it
        private BufferedWaveProvider? _loopbackQueue;
        private ISampleProvider? _reference;                                  // the loopback pulled down to 16 kHz mono
        private readonly Queue<byte[]> _micFrames = new();                    // the mic cut into 10 ms pieces
        private readonly byte[] _micPending = new byte[FrameBytes];
        private int _micHave;
        private Thread? _thread;
        private CancellationTokenSource? _stopping;

        /// <summary>A cleaned-up microphone frame: 16-bit mono 16 kHz, with the sample count as the second argument.</summary>
        public event Action<short[], int>? Captured;
        public event Action<string>? Failed;
        public bool Running { get; private set; }

        public void Start()
        {
            lock (_gate)
            {
                // The lock is reentrant, so Stop can take _gate again from inside here.
                if (Running) Stop();
                _stopping = new CancellationTokenSource();
                var token = _stopping.Token;
                try
                {
                    // Close also releases the microphone, which was already created before the
                    // speaker check failed.
                    if (!OpenDevices(out var why)) { Close(); Fail(why); return; }
                }
                catch (Exception ex) when (ex is COMException or MmException or InvalidOperationException or ArgumentException)
                {
                    Close();   // whatever opened before it failed
                    Fail($"The echo canceller could not open the audio devices: {ex.Message}");
                    return;
                }
                // The token is captured now because _stopping is replaced on the next Start. Each
                // thread answers only to its own source.
                _thread = new Thread(() => Pump(token))
                {
                    IsBackground = true, Name = "VideoPhonePeer echo canceller", Priority = ThreadPriority.AboveNormal,
                };
                _thread.SetApartmentState(ApartmentState.MTA);    // the DSP's COM objects are free-threaded
                Running = true;
                _thread.Start();
            }
        }

        private bool OpenDevices(out string why)
        {
            why = "";
            // The microphone, 16 kHz mono.
            _mic = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 10,
                NumberOfBuffers = 4 };
            _mic.DataAvailable += OnMicData;
            // What Windows is playing, in whatever format that happens to be.
            using (var device = new MMDeviceEnumerator())
                if (!device.HasDefaultAudioEndpoint(DataFlow.Render, Role.Console))
                { why = "This machine has no speakers, so there is no echo to cancel."; return false; }
            _loopback = new WasapiLoopbackCapture();
            _loopbackQueue = new BufferedWaveProvider(_loopback.WaveFormat)
            {
                BufferDuration = TimeSpan.FromMilliseconds(600), DiscardOnBufferOverflow = true,
            };
            _loopback.DataAvailable += (_, e) => _loopbackQueue.AddSamples(e.Buffer, 0, e.BytesRecorded);
            ISampleProvider reference = _loopbackQueue.ToSampleProvider();
            // It mixes down before resampling, so the resampler handles one channel. The DSP
            // accepts only mono 16 kHz.
            if (reference.WaveFormat.Channels > 1) reference = new MonoMixdown(reference);
            _reference = reference.WaveFormat.SampleRate == 16000
                ? reference
                : new WdlResamplingSampleProvider(reference, 16000);
            _mic.StartRecording();
            _loopback.StartRecording();
            return true;
        }

        private void OnMicData(object? sender, WaveInEventArgs e)
        {
            var buffer = e.Buffer;
            for (int i = 0; i < e.BytesRecorded; i++)
            {
                // Bytes collect across callbacks until a full 320-byte frame exists, so buffer
                // sizes that do not divide evenly still split cleanly.
                _micPending[_micHave++] = buffer[i];
                if (_micHave < FrameBytes) continue;
                _micHave = 0;
                lock (_micFrames)
                {
                    // Half a second of backlog at most; beyond that something is stuck and the right thing is to
                    // throw it away rather than fall ever further behind.
                    if (_micFrames.Count > 50) _micFrames.Dequeue();
                    // A copy is queued because _micPending is overwritten by the next frame.
                    _micFrames.Enqueue((byte[])_micPending.Clone());
                }
            }
        }

        public void Stop()
        {
            Thread? thread;
            lock (_gate)
            {
                // Fail clears Running but leaves _thread set, so a Stop after a failure still
                // joins and closes the devices.
                if (!Running && _thread == null) return;
                Running = false;
                _stopping?.Cancel();
                thread = _thread;
                _thread = null;
            }
            // The wait is bounded: after 3 s the devices are closed whether or not the thread has
            // ended.
            thread?.Join(TimeSpan.FromSeconds(3));
            lock (_gate)
            {
                Close();
                _stopping?.Dispose();
                _stopping = null;
            }
        }

        private void Close()
        {
            try { _mic?.StopRecording(); } catch (MmException) { }
            // Each device is stopped in its own try, so one failing does not keep the other from
            // being stopped and disposed.
            try { _loopback?.StopRecording(); } catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
            _mic?.Dispose(); _loopback?.Dispose();
            // The fields are nulled so a second Close, from a failed Start followed by Stop, does
            // nothing.
            _mic = null; _loopback = null; _loopbackQueue = null; _reference = null;
            lock (_micFrames) _micFrames.Clear();
            // A half-filled frame is dropped so the next run does not begin with stale bytes.
            _micHave = 0;
        }

        // --- the Voice Capture DSP, driven by hand ---

        /// <summary>Sets the media type on both sides of the echo canceller to what it will be fed.</summary>
        private static bool Configure(VoiceDsp.IMediaObject dsp, out string why)
        {
            why = "";
            if (dsp is not VoiceDsp.IPropertyStore store)
            { why = "Windows' echo canceller did not offer any settings, which should not happen."; return false; }
            // Input stream 0 is what the microphone said, input stream 1 is what was playing, and the same media
            // type is set on both of them and on the output.
            if (!Set(store, VoiceDsp.SystemMode, VoiceDsp.PropVariant.FromInt(0), out why))
                return false;
            // false means frames are pushed in by hand through ProcessInput rather than the DSP
            // opening devices itself.
            if (!Set(store, VoiceDsp.SourceMode, VoiceDsp.PropVariant.FromBool(false), out why)) return false;
            // Noise suppression rides along if the build offers it; it is not worth refusing to run without it.
            if (Set(store, VoiceDsp.FeatureMode, VoiceDsp.PropVariant.FromBool(true), out _))
            {
                // Results are ignored; these settings are optional.
                Set(store, VoiceDsp.NoiseSuppression, VoiceDsp.PropVariant.FromInt(1), out _);
                Set(store, VoiceDsp.AutomaticGain, VoiceDsp.PropVariant.FromBool(true), out _);
            }
            var type = WaveFormatBlock();
            try
            {
                if (!SetType(dsp, type, 0, input: true, out why)) return false;   // the microphone going in
                if (!SetType(dsp, type, 1, input: true, out why)) return false;   // the reference
                if (!SetType(dsp, type, 0, input: false, out why)) return false;  // coming out
            }
            finally { Marshal.FreeCoTaskMem(type.Format); }
            return true;
        }

        private static VoiceDsp.DmoMediaType WaveFormatBlock()
        {
            var wfx = new WaveFormatEx
            {
                FormatTag = 1, Channels = 1, SamplesPerSecond = 16000, BitsPerSample = 16,
                BlockAlign = 2, AverageBytesPerSecond = 32000, ExtraSize = 0,
            };
            int size = Marshal.SizeOf<WaveFormatEx>();
            IntPtr ptr = Marshal.AllocCoTaskMem(size);
            Marshal.StructureToPtr(wfx, ptr, false);
            return new VoiceDsp.DmoMediaType
            {
                MajorType = VoiceDsp.MediaTypeAudio, SubType = VoiceDsp.MediaSubtypePcm,
                FixedSizeSamples = true, TemporalCompression = false, SampleSize = 2,
                FormatType = VoiceDsp.FormatWaveFormatEx, Unknown = IntPtr.Zero,
                FormatLength = size, Format = ptr,
            };
        }

        private static bool SetType(VoiceDsp.IMediaObject dsp, VoiceDsp.DmoMediaType type, int stream, bool input,
            out string why)
        {
            int hr = input ? dsp.SetInputType(stream, ref type, 0) : dsp.SetOutputType(stream, ref type, 0);
            // The cast prints a failing HRESULT as 8 hex digits instead of a negative number.
            why = hr >= 0 ? "" : $"The echo canceller would not accept 16 kHz mono on its {(input ? "input" : "output")} {stream} (0x{(uint)hr:X8}).";
            return hr >= 0;
        }

        private static bool Set(VoiceDsp.IPropertyStore store, VoiceDsp.PropertyKey key,
            VoiceDsp.PropVariant value, out string why)
        {
            int hr = store.SetValue(ref key, ref value);
            why = hr < 0 ? $"The echo canceller refused setting {key.PropertyId} (0x{(uint)hr:X8})." : "";
            return hr >= 0;
        }

        // --- the loop ---

        private void Run(VoiceDsp.IMediaObject dsp, ManagedMediaBuffer mic, ManagedMediaBuffer reference,
            ManagedMediaBuffer output, CancellationToken token)
        {
            var frame = new float[FrameSamples];
            var bytes = new byte[FrameBytes];
            // One short per two bytes of the output buffer's capacity.
            var decoded = new short[output.MaxLength / 2];
            var outputs = new VoiceDsp.OutputDataBuffer[1];
            long frameNumber = 0;
            while (!token.IsCancellationRequested)
            {
                byte[]? piece;
                lock (_micFrames) piece = _micFrames.Count > 0 ? _micFrames.Dequeue() : null;
                // Frames arrive every 10 ms, so a 3 ms nap keeps latency low without spinning.
                if (piece == null) { Thread.Sleep(3); continue; }
                // Where in the streams these 10 ms are, in 100-ns units.
                long start = frameNumber * FrameSamples * TicksPerSecond / 16000;
                // 100_000 ticks is 10 ms, the same step as start. Frame 3 starts at 3 × 160 ×
                // 10_000_000 / 16000 = 300_000. Multiplying before dividing keeps it exact.
                const long duration = 100_000;
                // The counter advances even when the DSP rejects the frame below, so later
                // timestamps stay on the microphone's clock.
                frameNumber++;
                mic.Fill(piece, FrameBytes);
                if (dsp.ProcessInput(0, mic, 0, start, duration) < 0) continue;
                // What Windows played over the same stretch, down to 16 kHz mono and as 16-bit 16 kHz. If nothing
                // is playing there is nothing to take back out, and the microphone goes through unchanged.
                int played = _reference?.Read(frame, 0, FrameSamples) ?? 0;
                for (int i = 0; i < FrameSamples; i++)
                {
                    // Clamp before scaling so a resampler overshoot past ±1 cannot wrap to the
                    // opposite sign in 16 bits. 1.0 becomes 32767 and -1.0 becomes -32767. Samples
                    // past what was read are zero, so a short read pads the reference with
                    // silence.
                    int value = i < played ? (int)(Min(Max(frame[i], -1f), 1f) * 32767) : 0;
                    // The output is little-endian, low byte first. The shift of a negative value
                    // is arithmetic, so -2 becomes 0xFE, 0xFF.
                    bytes[i * 2] = (byte)(value & 0xFF);
                    bytes[i * 2 + 1] = (byte)((value >> 8) & 0xFF);
                }
                reference.Fill(bytes, FrameBytes);
                if (dsp.ProcessInput(1, reference, 0, start, duration) < 0) continue;
                // Drain what came out; it can have flushed more than one frame's worth.
                do
                {
                    output.SetLength(0);
                    // Status is reset on each pass so a flag left over from the previous call
                    // cannot keep the drain loop spinning.
                    outputs[0] = new VoiceDsp.OutputDataBuffer { Buffer = output, Status = 0 };
                    int hr = dsp.ProcessOutput(0, 1, outputs, out _);
                    if (hr < 0) { Fail($"The echo canceller stopped reading the microphone (0x{(uint)hr:X8})."); return; }
                    int samples = output.Read(decoded);
                    // The same decoded array is handed over for every frame, so a handler must
                    // copy what it keeps before returning. Only the first `samples` entries are
                    // valid.
                    if (samples > 0) Captured?.Invoke(decoded, samples);
                }
                while ((outputs[0].Status & 0x01000000) != 0);
            }
        }

        private void Fail(string why)
        {
            Running = false;
            Log.Warn(why);
            Failed?.Invoke(why);
        }

        public void Dispose() => Stop();

        /// <summary>Any number of channels into one, at the same rate: the reference to clean against.</summary>
        private sealed class MonoMixdown : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private readonly int _channels;
            private float[] _buffer = Array.Empty<float>();
            public MonoMixdown(ISampleProvider source)
            {
                _source = source;
                _channels = source.WaveFormat.Channels;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
            }
            public WaveFormat WaveFormat { get; }
            public int Read(float[] buffer, int offset, int count)
            {
                // Stereo with count 160 reads 320 interleaved floats and averages each pair.
                // Averaging rather than summing keeps the result within ±1. A trailing partial
                // frame is dropped by the division.
                int needed = count * _channels;
                // The buffer only grows, so steady reads do not allocate.
                if (_buffer.Length < needed) _buffer = new float[needed];
                int frames = _source.Read(_buffer, 0, needed) / _channels;
                for (int f = 0; f < frames; f++)
                {
                    float sum = 0;
                    for (int c = 0; c < _channels; c++) sum += _buffer[f * _channels + c];
                    buffer[offset + f] = sum / _channels;
                }
                return frames;
            }
        }

        /// <summary>
        /// Pack = 2 keeps the struct at 18 bytes (2+2+4+4+2+2+2), the WAVEFORMATEX layout. Default
        /// packing would pad it to 20.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormatEx
        {
            public short FormatTag, Channels;
            public int SamplesPerSecond, AverageBytesPerSecond;
            public short BlockAlign, BitsPerSample, ExtraSize;
        }
    }
}
