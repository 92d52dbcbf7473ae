namespace VideoPhonePeer.Services;



using System.Runtime.CompilerServices;

using VideoPhonePeer.Models;

using System.Security.Cryptography;


using System.Text.Json;

    public enum CallState
    {
        Idle,
        Ringing,
        Incoming,
        Connecting,
        Talking,
        Ended
    }

    public interface ICamera : System.IDisposable
    {
        event System.Action<byte[]> Frame;
        event System.Action<string> Failed;
        int KilobitsPerSecond { get; }
        void Start(string link);
        void Stop();
    }

    public interface IKeyProtector
    {
        byte[] Protect(byte[] secret);
        byte[] Unprotect(byte[] sealedBytes);
    }

    public interface IMainThread
    {
        bool CheckAccess();
        void Post(System.Action action);
        void Invoke(System.Action action);
        T Invoke<T>(System.Func<T> func);
        System.Threading.Tasks.Task InvokeAsync(System.Action action);
        System.Threading.Tasks.Task<T> InvokeAsync<T>(System.Func<T> func);
        IMainTimer CreateTimer(System.TimeSpan interval, System.Action tick);
    }

    public interface IMainTimer
    {
        System.TimeSpan Interval { get; set; }
        bool IsEnabled { get; }
        void Start();
        void Stop();
    }

    public interface IMediaDevices
    {
        IMicrophone CreateMicrophone();
        ISpeaker CreateSpeaker();
        ICamera CreateCamera();
        IVoicePlayer CreatePlayer(short[] samples, double volume);
        object DecodePicture(byte[] jpeg);
    }

    /// <summary>A device's microphone.</summary>
    public interface IMicrophone : System.IDisposable
    {
        event System.Action<byte[]> Packet;
        event System.Action<string> Failed;
        event System.Action Changed;
        bool Muted { get; set; }
        double Level { get; }
        bool Running { get; }

        /// <summary>Whether echo cancellation is running.</summary>
        bool EchoCancelled { get; }

        void Start();

        void Stop();
    }

    /// <summary>A device's loudspeaker. Sound from several sources is played side by side,
    /// each named by its source.</summary>
    public interface ISpeaker : System.IDisposable
    {
        double Volume { get; set; }
        void Start();
        void Play(string source, byte[] packet);
        void Remove(string source);
        void Stop();
    }

    public interface IVoicePlayer : System.IDisposable
    {
        bool Playing { get; }
        event System.Action Finished;
        bool Start();
    }

    public enum MediaKind : byte
    {
        Audio = 1,
        Video = 2,
        Control = 3,
        Text = 4
    }

    /// <summary>The tone played for a call. Chosen per peer.</summary>
    public enum RingTone { Bell, DeepBell, Doorbell, MusicBox, Pluck, Chime }

    /// <summary>How the windows look. The desktop applies it (ApplyMode); the setting lives here.</summary>
    public static class Theme
    {
        public enum Mode { System, Light, Dark }
    }

    /// <summary>How far one participant of a call has got.</summary>
    public enum ParticipantState
    {
        Ringing,
        Connecting,
        Connected
    }

    /// <summary>The size and rate of video as sent.</summary>
    public static class VideoFormat
    {
        public const int SendWidth = 640;
        public const int SendHeight = 360;
        public const int TargetFps = 12;
    }
