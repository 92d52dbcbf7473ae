using NAudio;

namespace VideoPhonePeer.Services;

public sealed partial class Speaker
{
    /// <summary>Lets go of the output device, the mixer and every voice in it.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            try { _device?.Stop(); }
            catch (Exception ex) when (ex is MmException or InvalidOperationException) { }
            _device?.Dispose();
            _device = null;
            _mixer?.RemoveAllMixerInputs();
            _mixer = null;
            _gain = null;
            _voices.Clear();
            Running = false;
        }
    }
}
