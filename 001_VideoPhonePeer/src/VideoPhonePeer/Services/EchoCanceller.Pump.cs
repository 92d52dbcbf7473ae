using System.Runtime.InteropServices;

namespace VideoPhonePeer.Services;

public sealed partial class EchoCanceller
{
    /// <summary>
    /// The capture thread: creates Windows' echo canceller, sets it up for 16 kHz mono, gives it a
    /// buffer for the microphone, one for what is playing and one for what comes out, and runs it
    /// until stopped. Everything is let go of at the end, however it ends.
    /// </summary>
    private void Pump(CancellationToken token)
    {
        VoiceDsp.IMediaObject? dsp = null;
        ManagedMediaBuffer? mic = null, reference = null, output = null;
        try
        {
            dsp = (VoiceDsp.IMediaObject)new VoiceDsp.VoiceCaptureDsp();
            if (!Configure(dsp, out var why))
            {
                Fail(why);
                return;
            }

            mic = new ManagedMediaBuffer(FrameBytes);
            reference = new ManagedMediaBuffer(FrameBytes);
            // Room for several frames, since one call can flush more than one.
            output = new ManagedMediaBuffer(FrameBytes * 10);
            Run(dsp, mic, reference, output, token);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or InvalidOperationException)
        {
            Fail($"Windows' echo canceller could not be started: {ex.Message}");
        }
        finally
        {
            mic?.Dispose();
            reference?.Dispose();
            output?.Dispose();
            if (dsp is not null) Marshal.ReleaseComObject(dsp);
        }
    }
}
