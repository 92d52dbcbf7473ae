/*
 * Hands the core its media devices behind interfaces: microphone, speaker, voice player, picture
 * decoding, and a camera that encodes each captured frame before the core sees it. On the camera
 * path, data goes from capture to the encoder and then out through the Frame event. Frames the
 * encoder returns as null are dropped, and capture failures pass straight through as Failed.
 */
using System;

namespace VideoPhonePeer.Services;

// The host's device plant. Encoding stays on this side (VideoEncoder) —
// the core gets compressed bytes.
public sealed class WindowsMediaDevices : IMediaDevices
{
    public IMicrophone CreateMicrophone() => new Microphone();
    public ISpeaker CreateSpeaker() => new Speaker();
    public ICamera CreateCamera() => new EncodedCamera();
    public IVoicePlayer CreatePlayer(short[] samples, double volume) => new VoicePlayer(samples, volume);
    public object DecodePicture(byte[] jpeg) => VideoEncoder.Decode(jpeg);

    // CameraCapture composed with VideoEncoder: the core's camera, end to end.
    private sealed class EncodedCamera : ICamera
    {
        private readonly CameraCapture camera = new();
        private readonly VideoEncoder encoder = new();

        public event Action<byte[]>? Frame;
        public event Action<string>? Failed;
        public int KilobitsPerSecond => encoder.KilobitsPerSecond;

        public EncodedCamera()
        {
            camera.Frame += captured =>
            {
                var encoded = encoder.Encode(captured);
                if (encoded is not null) Frame?.Invoke(encoded);
            };
            camera.Failed += why => Failed?.Invoke(why);
        }

        /// <summary>
        /// Capture is always requested at 1280x720, and the link string is passed to the capture
        /// unchanged.
        /// </summary>
        public void Start(string link) => camera.Start(link, 1280, 720);
        public void Stop() => camera.Stop();
        public void Dispose() => camera.Dispose();
    }
}
