/*
 * Provides media devices for a peer with no hardware, so calls can run inside tests.
 * CreateMicrophone and CreatePlayer keep the last object they made in Microphone and Player, which
 * lets a test reach it after the core has asked for one. The camera and the speaker share the
 * Silent class, which ignores every call and never raises its events. DecodePicture hands back the
 * JPEG bytes undecoded.
 */
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Tests;

/// <summary>
/// Devices for a peer with no hardware: a microphone the test feeds packets into, and a player
/// that keeps what it was handed to play. The camera and speaker do nothing.
/// </summary>
sealed class TestDevices : IMediaDevices
{
    public TestMicrophone? Microphone { get; private set; }
    public TestPlayer? Player { get; private set; }

    /// <summary>
    /// Each call replaces the kept microphone, so a test only sees the most recent one.
    /// </summary>
    public IMicrophone CreateMicrophone() => Microphone = new TestMicrophone();
    public ISpeaker CreateSpeaker() => new Silent();
    public ICamera CreateCamera() => new Silent();
    public IVoicePlayer CreatePlayer(short[] samples, double volume) => Player = new TestPlayer(samples);
    public object DecodePicture(byte[] jpeg) => jpeg;

    public sealed class TestMicrophone : IMicrophone
    {
        public event Action<byte[]>? Packet;
        /// <summary>
        /// The empty add and remove accessors drop every handler, so these events never fire.
        /// </summary>
        public event Action<string>? Failed { add { } remove { } }
        public event Action? Changed { add { } remove { } }
        public bool Muted { get; set; }
        public double Level => 0;
        public bool Running { get; private set; }
        public bool EchoCancelled => false;
        public void Start() => Running = true;
        public void Stop() => Running = false;
        public void Dispose() => Stop();

        /// <summary>Speaks 20-ms packets of the given samples into whoever is listening.</summary>
        public void Say(short[] samples)
        {
            // At 320 samples per 20 ms that is 16 000 samples a second; from 1000 samples, packets
            // start at 0, 320 and 640, and the last 40 samples are dropped because 960 + 320 is
            // more than 1000.
            for (var at = 0; at + 320 <= samples.Length; at += 320)
                Packet?.Invoke(VoiceCodec.Encode(samples[at..(at + 320)], 320));
        }
    }

    public sealed class TestPlayer(short[] samples) : IVoicePlayer
    {
        public short[] Samples { get; } = samples;
        public bool Playing { get; private set; }
        public event Action? Finished { add { } remove { } }
        /// <summary>
        /// Start only sets Playing, and Finished never fires, so playback ends only through
        /// Dispose.
        /// </summary>
        public bool Start() => Playing = true;
        public void Dispose() => Playing = false;
    }

    sealed class Silent : ICamera, ISpeaker
    {
        public event Action<byte[]>? Frame { add { } remove { } }
        public event Action<string>? Failed { add { } remove { } }
        public int KilobitsPerSecond => 0;
        public double Volume { get; set; }
        public void Start(string link) { }
        public void Start() { }
        public void Play(string source, byte[] packet) { }
        public void Remove(string source) { }
        public void Stop() { }
        public void Dispose() { }
    }
}
