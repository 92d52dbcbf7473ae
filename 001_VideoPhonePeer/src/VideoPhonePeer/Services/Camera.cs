using System.Runtime.InteropServices;
using System.Threading;

namespace VideoPhonePeer.Services;

/// <summary>A camera, as Windows names it.</summary>
/// <param name="Index">The order Media Foundation lists it in. This is opaque to the user.</param>
/// <param name="Name">What goes in the picker, e.g. "Logitech BRIO".</param>
/// <param name="Link">The symbolic link this camera is known by. Stable while it stays plugged in.</param>
public sealed record CameraDevice(int Index, string Name, string Link)
{
    public override string ToString() => Name;
}

/// <summary>One captured picture, in the camera's own size and format.</summary>
public sealed class CameraFrame
{
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>Top-down rows of 32-bit BGRA, so there is no row padding to strip out.</summary>
    public byte[] Bgra { get; init; } = Array.Empty<byte>();
}

/// <summary>
/// Captures a camera through Media Foundation's source reader.
/// </summary>
/// <remarks>
/// The reader converts whatever the camera offers into RGB32 itself, so no colour
/// conversion lives here.
/// </remarks>
public sealed class CameraCapture : IDisposable
{
    /// <summary>
    /// Passed to every MFStartup here. Each successful startup is matched by one MFShutdown in the
    /// same method.
    /// </summary>
    private const int MfVersion = 0x20070;
    /// <summary>
    /// Passed as the stream index on every reader call, so media type, selection and reads all
    /// address the same stream.
    /// </summary>
    private const uint FirstVideoStream = 0xFFFFFFFC;
    /// <summary>
    /// Bits tested against the flags ReadSample hands back.
    /// </summary>
    private const uint EndOfStream = 0x2;
    private const uint CurrentTypeChanged = 0x20;

    private readonly object _gate = new();
    private Thread? _thread;
    private CancellationTokenSource? _stopping;

    /// <summary>Fired on the capture thread for every frame.</summary>
    public event Action<CameraFrame>? Frame;

    /// <summary>Fired when capture fails, with a line fit for the user.</summary>
    public event Action<string>? Failed;

    public bool Running { get; private set; }

    /// <summary>The size frames are actually coming in at, which is what the encoder has to scale from.</summary>
    public int Width { get; private set; }

    public int Height { get; private set; }

    /// <summary>Every camera Windows knows, for the choice on the call screen.</summary>
    public static IReadOnlyList<CameraDevice> Devices()
    {
        var found = new List<CameraDevice>();

        // The listing starts and shuts down Media Foundation itself, so it works whether or not a
        // capture is running. When startup fails it returns before the finally, so no unmatched
        // shutdown runs.
        if (MediaFoundation.MFStartup(MfVersion, 0) < 0)
        {
            Log.Warn("Media Foundation would not start, so no camera can be used on this machine.");
            return found;
        }

        var activates = IntPtr.Zero;
        var count = 0;

        try
        {
            // When enumeration fails the finally still runs: Release does nothing with a zero
            // pointer, and the shutdown balances the startup.
            if (!Enumerate(out activates, out count))
            {
                return found;
            }

            for (var i = 0; i < count; i++)
            {
                var activate = Wrap(activates, i);
                if (activate == null)
                {
                    continue;
                }

                try
                {
                    var nameKey = MediaFoundation.FriendlyName;
                    var hasName = activate.GetAllocatedString(ref nameKey, out var name, out _) >= 0;

                    var linkKey = MediaFoundation.SymbolicLink;
                    // A camera without a link is left out, because the link is what Start opens it
                    // by. The index keeps its enumeration position, so listed indices can have
                    // gaps.
                    if (activate.GetAllocatedString(ref linkKey, out var link, out _) < 0 || link.Length == 0)
                    {
                        continue;
                    }

                    // An unnamed camera at index 0 is shown as "Camera 1".
                    found.Add(new CameraDevice(i, hasName && name.Length > 0 ? name : $"Camera {i + 1}", link));
                }
                finally
                {
                    // This drops only the wrapper's reference. The array keeps its own reference,
                    // which Release gives back.
                    Marshal.ReleaseComObject(activate);
                }
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            Log.Warn("Could not list the cameras on this machine: " + ex.Message);
        }
        finally
        {
            Release(activates, count);
            MediaFoundation.MFShutdown();
        }

        return found;
    }

    /// <summary>
    /// Starts capturing on its own thread, superseding any capture already running.
    /// </summary>
    /// <param name="link">The camera's symbolic link, or "" for the first the enumerator offers.</param>
    public void Start(string link, int wantWidth, int wantHeight)
    {
        // Monitor locks are re-entrant, so the Stop call below can take the same lock again. While
        // Stop waits for the old thread, other Start or Stop callers are held here for up to 3
        // seconds.
        lock (_gate)
        {
            if (Running)
            {
                Stop();
            }

            _stopping = new CancellationTokenSource();
            var token = _stopping.Token;

            _thread = new Thread(() => Pump(link, wantWidth, wantHeight, token))
            {
                IsBackground = true,
                Name = "VideoPhonePeer camera"
            };

            // Must be set before the thread starts, because the apartment cannot be changed once
            // it runs.
            _thread.SetApartmentState(ApartmentState.MTA);

            // Set before the thread starts, so a Stop that comes straight after sees a capture to
            // stop.
            Running = true;
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? worker;
        CancellationTokenSource? stopping;

        lock (_gate)
        {
            // After Fail, Running is false but the thread is still recorded. Checking it as well
            // means Stop still joins that thread.
            if (!Running && _thread == null)
            {
                return;
            }

            Running = false;
            _stopping?.Cancel();
            stopping = _stopping;
            worker = _thread;
            _thread = null;
        }

        // Joined outside the lock. The worker checks the token only between reads, so this waits
        // out a ReadSample in progress for at most 3 seconds.
        worker?.Join(TimeSpan.FromSeconds(3));

        // Only the one this stopped: a capture started meanwhile keeps its own.
        lock (_gate)
        {
            stopping?.Dispose();
            if (_stopping == stopping) _stopping = null;
        }
    }

    private void Pump(string link, int wantWidth, int wantHeight, CancellationToken token)
    {
        // Every capture thread starts Media Foundation for itself and shuts it down in the finally
        // below. A failed startup returns before the try, so no shutdown runs for it.
        if (MediaFoundation.MFStartup(MfVersion, 0) < 0)
        {
            Fail("Media Foundation would not start, so the camera cannot be used.");
            return;
        }

        MediaFoundation.IMFSourceReader? reader = null;

        try
        {
            // An empty link means the first camera the enumerator offers that has a link.
            if (link.Length == 0)
            {
                var first = FirstLink();
                if (first == null)
                {
                    Fail("No camera was found on this machine.");
                    return;
                }

                link = first;
            }

            var source = OpenSource(link, out var why);
            if (source == IntPtr.Zero)
            {
                Fail(why);
                return;
            }

            try
            {
                // Video processing lets the reader convert the camera's format to RGB32, which
                // Configure asks for.
                MediaFoundation.MFCreateAttributes(out var readerAttrs, 1);

                var vp = MediaFoundation.EnableVideoProcessing;
                readerAttrs.SetUINT32(ref vp, 1);

                if (MediaFoundation.MFCreateSourceReaderFromMediaSource(source, readerAttrs, out reader) < 0)
                {
                    Fail("That camera could not be read.");
                    return;
                }
            }
            finally
            {
                // The reader holds its own reference, so this one can go.
                Marshal.Release(source);
            }

            if (!Configure(reader, wantWidth, wantHeight))
            {
                Fail("That camera does not offer a picture this app can read.");
                return;
            }

            Read(reader, token);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
        {
            Fail("The camera stopped: " + ex.Message);
        }
        finally
        {
            if (reader != null)
            {
                Marshal.ReleaseComObject(reader);
            }

            // Runs after the reader has been released, so no Media Foundation object outlives the
            // shutdown.
            MediaFoundation.MFShutdown();
        }
    }

    /// <summary>
    /// Opens the camera with the given symbolic link as a media source.
    /// </summary>
    private static IntPtr OpenSource(string link, out string why)
    {
        why = "";

        if (MediaFoundation.MFCreateAttributes(out var attrs, 2) < 0)
        {
            why = "The camera could not be opened.";
            return IntPtr.Zero;
        }

        var type = MediaFoundation.DeviceSourceType;
        var kind = MediaFoundation.VideoCaptureDevice;
        attrs.SetGUID(ref type, ref kind);

        var symbolic = MediaFoundation.SymbolicLink;
        attrs.SetString(ref symbolic, link);

        // On success the caller owns one reference to the raw source and must release it, as Pump
        // does.
        var hr = MediaFoundation.MFCreateDeviceSource(attrs, out var source);
        if (hr < 0 || source == IntPtr.Zero)
        {
            why = MediaFoundation.WhyCameraFailed(hr);
            return IntPtr.Zero;
        }

        return source;
    }

    /// <summary>
    /// Returns the first entry with a non-empty link. The finally releases the whole array even
    /// when it returns early.
    /// </summary>
    private static string? FirstLink()
    {
        if (!Enumerate(out var activates, out var count))
        {
            return null;
        }

        try
        {
            for (var i = 0; i < count; i++)
            {
                var activate = Wrap(activates, i);
                if (activate == null)
                {
                    continue;
                }

                try
                {
                    var linkKey = MediaFoundation.SymbolicLink;
                    if (activate.GetAllocatedString(ref linkKey, out var link, out _) >= 0 && link.Length > 0)
                    {
                        return link;
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(activate);
                }
            }
        }
        finally
        {
            Release(activates, count);
        }

        return null;
    }

    /// <summary>
    /// On success the caller owns the array and every entry in it, and must pass both to Release.
    /// On failure the pointer stays zero.
    /// </summary>
    private static bool Enumerate(out IntPtr activates, out int count)
    {
        activates = IntPtr.Zero;
        count = 0;

        if (MediaFoundation.MFCreateAttributes(out var attrs, 1) < 0)
        {
            return false;
        }

        var type = MediaFoundation.DeviceSourceType;
        var kind = MediaFoundation.VideoCaptureDevice;
        attrs.SetGUID(ref type, ref kind);

        return MediaFoundation.MFEnumDeviceSources(attrs, out activates, out count) >= 0;
    }

    private static MediaFoundation.IMFActivate? Wrap(IntPtr activates, int index)
    {
        // The array holds count pointers, each IntPtr.Size wide. On a 64-bit process, index 2 is
        // read at byte offset 16.
        var raw = Marshal.ReadIntPtr(activates, index * IntPtr.Size);
        return raw == IntPtr.Zero ? null : (MediaFoundation.IMFActivate)Marshal.GetObjectForIUnknown(raw);
    }

    /// <summary>
    /// Picks the camera's closest fit to the requested size that is still at or above the
    /// send rate, and tells the reader to produce that and nothing else.
    /// </summary>
    /// <remarks>
    /// Picking the closest native format holds the size still, so the JPEG budget is
    /// decided off a size that will not wander.
    /// </remarks>
    private bool Configure(MediaFoundation.IMFSourceReader reader, int wantWidth, int wantHeight)
    {
        var best = -1;
        var bestWidth = 0;
        var bestHeight = 0;
        var bestRate = 0d;

        // The loop ends when GetNativeMediaType fails past the last type. The 4096 cap only bounds
        // it.
        for (uint i = 0; i < 4096; i++)
        {
            if (reader.GetNativeMediaType(FirstVideoStream, i, out var native) < 0)
            {
                break;
            }

            try
            {
                var sizeKey = MediaFoundation.FrameSize;
                if (native.GetUINT64(ref sizeKey, out var packed) < 0)
                {
                    continue;
                }

                var (width, height) = MediaFoundation.Unpack(packed);
                if (width <= 0 || height <= 0)
                {
                    continue;
                }

                var rateKey = MediaFoundation.FrameRate;
                // The rate is packed as numerator in the high 32 bits and denominator in the low.
                // For example, 30000 over 1001 gives 29.97. A missing rate, or one with a zero
                // denominator, counts as MaxValue, so it always passes as fast.
                var rate = native.GetUINT64(ref rateKey, out var ratio) >= 0 && (ratio & 0xFFFFFFFF) != 0
                    ? (ratio >> 32) / (double)(ratio & 0xFFFFFFFF)
                    : double.MaxValue;

                var fits = width <= wantWidth && height <= wantHeight;
                var fast = rate >= VideoEncoder.TargetFps;

                // Both are zero before the first pick, but best < 0 decides that round.
                var fitsCurrent = bestWidth <= wantWidth && bestHeight <= wantHeight;
                var fastCurrent = bestRate >= VideoEncoder.TargetFps;

                var area = (long)width * height;
                var bestArea = (long)bestWidth * bestHeight;

                // A size that fits always beats one that does not; between two that both
                // fit, a fast one always beats a slow one; between two of equal speed the
                // bigger one wins; and where both are too big the smaller one wins.
                var better =
                    best < 0
                    || (fits && !fitsCurrent)
                    || (fits && fitsCurrent && fast && !fastCurrent)
                    || (fits && fitsCurrent && fast == fastCurrent && (area > bestArea || (area == bestArea && rate > bestRate)))
                    || (!fits && !fitsCurrent && area < bestArea);

                // For 1280x720 wanted, offers of 1920x1080@30, 1280x720@30 and 640x480@30 give
                // 1280x720. Offers of only 2560x1440 and 1920x1080 give 1920x1080. Between two
                // too-big types the rate is never compared, and equal areas keep the first.
                if (better)
                {
                    best = (int)i;
                    bestWidth = width;
                    bestHeight = height;
                    bestRate = rate;
                }
            }
            finally
            {
                Marshal.ReleaseComObject(native);
            }
        }

        if (best < 0)
        {
            return false;
        }

        // The native type that won is set first, then RGB32 output at its size, so the
        // reader converts from the camera's own format.
        if (reader.GetNativeMediaType(FirstVideoStream, (uint)best, out var chosen) >= 0)
        {
            try
            {
                // The result is not checked. If this fails, the RGB32 output type below is still
                // tried.
                reader.SetCurrentMediaType(FirstVideoStream, IntPtr.Zero, chosen);
            }
            finally
            {
                Marshal.ReleaseComObject(chosen);
            }
        }

        if (MediaFoundation.MFCreateMediaType(out var output) < 0)
        {
            return false;
        }

        try
        {
            var major = MediaFoundation.MajorType;
            var video = MediaFoundation.TypeVideo;
            output.SetGUID(ref major, ref video);

            var sub = MediaFoundation.SubType;
            var rgb32 = MediaFoundation.FormatRgb32;
            output.SetGUID(ref sub, ref rgb32);

            var sizeKey = MediaFoundation.FrameSize;
            // Asking for the native size means the reader converts only the format. The picture is
            // not rescaled.
            output.SetUINT64(ref sizeKey, MediaFoundation.Pack(bestWidth, bestHeight));

            if (reader.SetCurrentMediaType(FirstVideoStream, IntPtr.Zero, output) < 0)
            {
                return false;
            }
        }
        finally
        {
            Marshal.ReleaseComObject(output);
        }

        // The reader may settle on a slightly different size from what was offered.
        ReadSizeBack(reader, ref bestWidth, ref bestHeight);

        Width = bestWidth;
        Height = bestHeight;

        reader.SetStreamSelection(FirstVideoStream, true);

        // MaxValue means the camera gave no rate, so no rate is logged.
        Log.Info(bestRate < double.MaxValue
            ? $"Camera opened at {Width}x{Height}, {bestRate:0.#} frames a second."
            : $"Camera opened at {Width}x{Height}.");

        return true;
    }

    private static void ReadSizeBack(MediaFoundation.IMFSourceReader reader, ref int width, ref int height)
    {
        // If the type or size cannot be read, the sizes passed in stay as they were.
        if (reader.GetCurrentMediaType(FirstVideoStream, out var current) < 0)
        {
            return;
        }

        try
        {
            var key = MediaFoundation.FrameSize;
            if (current.GetUINT64(ref key, out var packed) >= 0)
            {
                (width, height) = MediaFoundation.Unpack(packed);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(current);
        }
    }

    private void Read(MediaFoundation.IMFSourceReader reader, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Synchronous on purpose: a dedicated thread waiting on the camera is the
            // simplest thing that can be cancelled, and a camera cannot be read at more
            // than its own rate anyway.
            var hr = reader.ReadSample(
                FirstVideoStream,
                0,
                out _,
                out var flags,
                out _,
                out var sample);

            if (hr < 0)
            {
                Fail(MediaFoundation.WhyCameraStopped(hr));
                return;
            }

            // The end of the stream stops quietly. Failed is not raised and Running is left as it
            // is.
            if ((flags & EndOfStream) != 0)
            {
                return;
            }

            // The sample that came with a type change is dropped. The new size is read first, so
            // Deliver never sizes a frame against the old format.
            if ((flags & CurrentTypeChanged) != 0)
            {
                if (sample != null)
                {
                    Marshal.ReleaseComObject(sample);
                }

                var width = Width;
                var height = Height;
                ReadSizeBack(reader, ref width, ref height);
                Width = width;
                Height = height;
                continue;
            }

            // A read can succeed without a sample. Such a read is skipped.
            if (sample == null)
            {
                continue;
            }

            try
            {
                Deliver(sample);
            }
            finally
            {
                Marshal.ReleaseComObject(sample);
            }
        }
    }

    private void Deliver(MediaFoundation.IMFSample sample)
    {
        // One contiguous buffer, so a single Lock covers the whole frame.
        if (sample.ConvertToContiguousBuffer(out var buffer) < 0)
        {
            return;
        }

        try
        {
            if (buffer.Lock(out var data, out var maxLength, out var length) < 0)
            {
                return;
            }

            try
            {
                var width = Width;
                var height = Height;
                // For example, 1280x720 needs 3,686,400 bytes.
                var needed = width * height * 4;

                // A buffer shorter than the frame is dropped without raising Failed.
                if (width <= 0 || height <= 0 || length < needed)
                {
                    return;
                }

                var pixels = new byte[needed];

                // The stride is taken from the buffer's length; rows are copied one by one
                // only where they are padded.
                var stride = length / Math.Max(1, height);
                // For example, 3,778,560 bytes over 720 rows gives a 5,248-byte stride. That is
                // more than 1280 × 4 = 5,120, so the rows are copied one at a time.
                if (stride == width * 4)
                {
                    Marshal.Copy(data, pixels, 0, needed);
                }
                else
                {
                    for (var row = 0; row < height; row++)
                    {
                        Marshal.Copy(data + row * stride, pixels, row * width * 4, width * 4);
                    }
                }

                // Raised on the capture thread, with a new array every frame, so handlers may keep
                // the array.
                Frame?.Invoke(new CameraFrame { Width = width, Height = height, Bgra = pixels });
            }
            finally
            {
                buffer.Unlock();
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }
    }

    private void Fail(string why)
    {
        Log.Warn(why);
        // The thread stays recorded, so a later Stop still joins it.
        Running = false;
        // Raised on the capture thread. Handlers must move to their own thread before touching UI.
        Failed?.Invoke(why);
    }

    private static void Release(IntPtr activates, int count)
    {
        if (activates == IntPtr.Zero)
        {
            return;
        }

        for (var i = 0; i < count; i++)
        {
            var raw = Marshal.ReadIntPtr(activates, i * IntPtr.Size);
            if (raw != IntPtr.Zero)
            {
                // Gives back the array's own references. The wrappers made by Wrap are released
                // separately.
                Marshal.Release(raw);
            }
        }

        // The array itself came from Media Foundation and is freed as COM task memory.
        Marshal.FreeCoTaskMem(activates);
    }

    public void Dispose() => Stop();
}
