using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Services;

/// <summary>
/// Turns the microphone and the camera on without joining anything, so the screen can
/// let the user see a picture and bring the level meter alive before they commit.
/// </summary>
public sealed class DeviceCheck : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private CameraCapture? _camera;
    private Microphone? _microphone;

    public DeviceCheck(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public string CameraProblem { get; private set; } = "";
    public string MicrophoneProblem { get; private set; } = "";

    public event Action? Changed;

    public bool Running { get; private set; }

    private string _cameraLink = "";
    private readonly VideoEncoder _encoder = new();

    public BitmapSource? Picture { get; private set; }

    public double Level => _microphone?.Level ?? 0;

    public bool EchoCancelled => _microphone?.EchoCancelled ?? false;

    public void Start(string cameraLink, bool micMuted, bool cameraOff)
    {
        // Stops any earlier check first, so a restart never leaves two cameras or microphones
        // open.
        Stop();

        CameraProblem = "";
        MicrophoneProblem = "";
        Running = true;

        _cameraLink = cameraLink;

        if (!cameraOff)
        {
            OpenCamera();
        }

        _microphone = new Microphone { Muted = micMuted };
        // Failed is raised off the UI thread, so the problem is set and announced on the
        // dispatcher.
        _microphone.Failed += why =>
        {
            _dispatcher.BeginInvoke(() =>
            {
                MicrophoneProblem = why;
                Changed?.Invoke();
            });
        };
        _microphone.Start();

        Changed?.Invoke();
    }

    public bool CameraOn => _camera != null;

    public void SetMicMuted(bool muted)
    {
        if (_microphone != null)
        {
            _microphone.Muted = muted;
        }
    }

    /// <summary>For putting a camera that failed back on once it has been plugged in.</summary>
    public void RetryCamera()
    {
        // Only while a check runs and the camera has reported a problem. A null microphone means
        // Stop has already run.
        if (!Running || CameraProblem.Length == 0 || _microphone == null)
        {
            return;
        }

        CloseCamera();
        OpenCamera();
        Changed?.Invoke();
    }

    private void OpenCamera()
    {
        _camera = new CameraCapture();
        _camera.Frame += OnFrame;
        _camera.Failed += why =>
        {
            _dispatcher.BeginInvoke(() =>
            {
                CameraProblem = why;
                Changed?.Invoke();
            });
        };
        // Configure picks the camera's closest native size at or under this.
        _camera.Start(_cameraLink, 1280, 720);
    }

    /// <summary>
    /// Stops only the camera, taking its frames with it. Leaving them subscribed across
    /// an off-then-on toggle would have two captures both drawing into the one preview.
    /// </summary>
    private void CloseCamera()
    {
        if (_camera != null)
        {
            _camera.Frame -= OnFrame;
        }

        _camera?.Dispose();
        _camera = null;
        Picture = null;
        CameraProblem = "";
    }

    public void Stop()
    {
        if (!Running && _camera == null && _microphone == null)
        {
            return;
        }

        Running = false;

        _microphone?.Dispose();
        _microphone = null;

        CloseCamera();

        Changed?.Invoke();
    }

    private void OnFrame(CameraFrame frame)
    {
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return;
        }

        // The frame goes through the real encoder and back, so the preview shows the quality being
        // sent. It also comes at the encoder's rate, because early frames come back null.
        var jpeg = _encoder.Encode(frame);
        var decoded = jpeg == null ? null : VideoEncoder.Decode(jpeg);

        if (decoded == null)
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            // A frame queued before Stop can run after it, so it is dropped here.
            if (!Running)
            {
                return;
            }

            Picture = decoded;
            // A frame getting through clears any earlier camera problem.
            CameraProblem = "";
            Changed?.Invoke();
        });
    }

    public void Dispose() => Stop();
}
