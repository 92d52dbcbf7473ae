using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoPhonePeer.Services;

/// <summary>
/// Shrinks a chosen image down to something small enough to carry as base-64 text, and turns a
/// saved one back into an on-screen picture.
/// </summary>
public static class ImageUtil
{
    /// <summary>
    /// Largest edge, in pixels, a logo is shrunk to before it is saved as PNG, because a logo is
    /// usually flat artwork rather than a photograph, and lossy compression smears exactly those
    /// edges: a photo is what <see cref="LoadPhotoAsBase64"/> is for.
    /// </summary>
    private const int LogoMaxEdge = 256;

    /// <summary>
    /// Largest edge, in pixels, a photo is shrunk to before it is saved as JPEG.
    /// </summary>
    private const int PhotoMaxEdge = 1024;

    /// <summary>
    /// JPEG quality for a photo.
    /// </summary>
    private const int PhotoQuality = 78;

    /// <summary>
    /// Loads an image, shrinks it to at most <see cref="LogoMaxEdge"/> pixels on its longer edge and
    /// returns it as base-64 PNG, or null when it cannot be read.
    /// </summary>
    public static string? LoadAsBase64Png(string path) => Load(path, LogoMaxEdge, () => new PngBitmapEncoder());

    /// <summary>
    /// Loads and shrinks an image exactly like <see cref="LoadAsBase64Png"/>, but to a larger edge
    /// and saved as JPEG rather than PNG.
    /// </summary>
    public static string? LoadPhotoAsBase64(string path) => Load(path, PhotoMaxEdge, () => new JpegBitmapEncoder { QualityLevel = PhotoQuality });

    private static string? Load(string path, int maxEdge, Func<BitmapEncoder> newEncoder)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is not held open
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // A relative path makes Uri throw UriFormatException, a FormatException, so it ends up
            // returning null.
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();

            // Min(1.0, …) only ever shrinks. For example, 2048×1536 with a 256 edge gives scale
            // 0.125, which is 256×192, while a 200×100 image keeps scale 1.
            double scale = Math.Min(1.0, maxEdge / (double)Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
            // At scale 1 the decoded bitmap is encoded as it is, with no transform.
            BitmapSource source = scale < 1.0
                ? new TransformedBitmap(bitmap, new ScaleTransform(scale, scale))
                : bitmap;

            BitmapEncoder encoder = newEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return Convert.ToBase64String(stream.ToArray());
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or FormatException)
        {
            Log.Warn($"Could not read that image: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Restores a previously saved image back into something WPF can show, freezing it so it is
    /// safe to hand to a control on another thread.
    /// <br/>
    /// OnLoad caching matters here: the image is decoded before the stream it reads from is
    /// disposed.
    /// </summary>
    public static ImageSource? FromBase64(string base64)
    {
        // Empty or whitespace input gives null rather than a decode error.
        if (string.IsNullOrWhiteSpace(base64))
        {
            return null;
        }
        try
        {
            // Text that is not valid base-64 throws FormatException here, which is caught below.
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
        {
            // Unlike Load, a failure here is not logged.
            return null;
        }
    }
}
