using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoPhonePeer.Services;

/// <summary>
/// Shrinks camera frames down to something small enough to send.
/// </summary>
/// <remarks>
/// <para>
/// The video is JPEG: every frame is compressed against itself, never against the last
/// one, so a lost packet loses one frame outright rather than smearing the rest of the
/// stream.
/// </para>
/// <para>
/// The quality floats to keep the stream under the send budget.
/// </para>
/// </remarks>
public sealed class VideoEncoder
{
    public const int SendWidth = 640;
    public const int SendHeight = 360;

    /// <summary>The rate frames are sent at, whatever the camera delivers.</summary>
    public const int TargetFps = 12;

    /// <summary>The ceiling the budget never pushes the quality past.</summary>
    private const int BestQuality = 70;

    private const int WorstQuality = 25;

    /// <summary>What the video is allowed to use, in bytes a second.</summary>
    private const int TargetBytesPerSecond = 170_000;

    private readonly object _gate = new();

    public int Quality { get; private set; } = 55;

    /// <summary>
    /// What the video is costing, for the meter. JPEG has no target bit rate to hand the
    /// encoder, so this is only what it has actually produced; the quality setting is what
    /// keeps that on budget.
    /// </summary>
    public int KilobitsPerSecond { get; private set; }

    private DateTime _windowStarted = DateTime.UtcNow;
    private long _bytesThisWindow;
    private DateTime _lastSent = DateTime.MinValue;

    /// <summary>
    /// The part of a frame that has the send shape, by a centre crop rather than by
    /// stretching.
    /// </summary>
    public static Int32Rect CropToSendShape(int width, int height)
    {
        // Products are taken as long so large sizes cannot overflow int. A 2560x1080 frame is
        // wider than the send shape: 1080 × 640 / 360 gives 1920 wide, starting at x 320.
        if (width * (long)SendHeight > height * (long)SendWidth)
        {
            var cropped = (int)(height * (long)SendWidth / SendHeight);
            return new Int32Rect((width - cropped) / 2, 0, cropped, height);
        }

        // A 640x480 frame is taller: 640 × 360 / 640 gives 360 high, starting at y 60. A 1920x1080
        // frame is left whole.
        if (width * (long)SendHeight < height * (long)SendWidth)
        {
            var cropped = (int)(width * (long)SendHeight / SendWidth);
            return new Int32Rect(0, (height - cropped) / 2, width, cropped);
        }

        return new Int32Rect(0, 0, width, height);
    }

    /// <summary>
    /// One camera frame as JPEG at the send size, or null when it comes sooner after the last
    /// one than the send rate allows, or cannot be encoded.
    /// </summary>
    public byte[]? Encode(CameraFrame frame)
    {
        var now = DateTime.UtcNow;
        // The minimum gap is 1/12 s, about 83 ms. A 30-fps camera has frames 33 ms apart, so one
        // in three is kept, one every 100 ms.
        if (now - _lastSent < TimeSpan.FromSeconds(1.0 / TargetFps) || frame.Width <= 0 || frame.Height <= 0)
        {
            return null;
        }

        try
        {
            // The camera's fourth byte is padding, not transparency.
            var picture = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null, frame.Bgra, frame.Width * 4);
            // The row stride is Width × 4 because CameraFrame rows carry no padding.
            var cropped = new CroppedBitmap(picture, CropToSendShape(frame.Width, frame.Height));
            // A 1280x720 crop is scaled by 0.5 both ways to reach 640x360.
            var scaled = new TransformedBitmap(cropped, new ScaleTransform(
                SendWidth / (double)cropped.PixelWidth, SendHeight / (double)cropped.PixelHeight));

            var encoder = new JpegBitmapEncoder { QualityLevel = Quality };
            encoder.Frames.Add(BitmapFrame.Create(scaled));
            using var stream = new MemoryStream();
            encoder.Save(stream);

            // Set only after a successful encode, so a frame that fails to encode lets the next
            // one try at once.
            _lastSent = now;
            var jpeg = stream.ToArray();
            // Measure may change Quality, which applies from the next frame.
            Measure(jpeg.Length);
            return jpeg;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Watches what was just put on the wire and steers the quality.</summary>
    private void Measure(int bytes)
    {
        lock (_gate)
        {
            _bytesThisWindow += bytes;

            var elapsed = (DateTime.UtcNow - _windowStarted).TotalSeconds;
            // Decisions are made over windows of at least 2 s. The budget of 170,000 bytes a
            // second is 1,360 kbit/s.
            if (elapsed < 2)
            {
                return;
            }

            var perSecond = _bytesThisWindow / elapsed;
            // For example, 340,000 bytes over 2 s is 170,000 B/s, shown as 1,360 kbit/s.
            KilobitsPerSecond = (int)(perSecond * 8 / 1000);

            // The quality moves in steps of 5 from 55, so it lands exactly on 25 and 70. Between
            // 119,000 and 170,000 B/s it holds.
            if (perSecond > TargetBytesPerSecond && Quality > WorstQuality)
            {
                Quality -= 5;
            }
            else if (perSecond < TargetBytesPerSecond * 0.7 && Quality < BestQuality)
            {
                // Back up only a bit at a time, and only well below budget.
                Quality += 5;
            }

            // Every decision starts a fresh window, so each step is judged on frames sent at the
            // new quality.
            _bytesThisWindow = 0;
            _windowStarted = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Decodes JPEG bytes into something the screen can show.
    /// </summary>
    public static BitmapSource? Decode(byte[] jpeg)
    {
        try
        {
            using var stream = new MemoryStream(jpeg);

            // OnLoad reads the whole image now, so the stream can be disposed when the method
            // returns.
            var frame = BitmapFrame.Create(
                stream,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);

            // Frozen so it can be handed from the worker thread that decoded it to the
            // one that draws it.
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException or FileFormatException or OverflowException or IOException)
        {
            return null;
        }
    }
}
