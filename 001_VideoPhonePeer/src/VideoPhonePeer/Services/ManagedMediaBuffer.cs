using System.Runtime.InteropServices;

namespace VideoPhonePeer.Services;

/// <summary>
/// A DMO media buffer over a managed array, pinned for as long as the buffer lives so the DSP can
/// read from and write into it directly: the echo canceller's input and output, 10 ms at a time.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed class ManagedMediaBuffer : VoiceDsp.IMediaBuffer, IDisposable
{
    private readonly byte[] _data;
    private GCHandle _pin;
    private int _length;

    public ManagedMediaBuffer(int maxLength)
    {
        _data = new byte[maxLength];
        _pin = GCHandle.Alloc(_data, GCHandleType.Pinned);
    }

    public int MaxLength => _data.Length;

    /// <summary>Puts the first <paramref name="count"/> bytes of <paramref name="source"/> in the buffer.</summary>
    public void Fill(byte[] source, int count)
    {
        count = Math.Min(count, _data.Length);
        Buffer.BlockCopy(source, 0, _data, 0, count);
        _length = count;
    }

    /// <summary>Copies out what the buffer holds as 16-bit samples and returns how many there were.</summary>
    public int Read(short[] samples)
    {
        var count = Math.Min(_length / 2, samples.Length);
        Buffer.BlockCopy(_data, 0, samples, 0, count * 2);
        return count;
    }

    public int SetLength(int length)
    {
        if (length < 0 || length > _data.Length) return unchecked((int)0x80070057);   // E_INVALIDARG
        _length = length;
        return 0;
    }

    public int GetMaxLength(out int length)
    {
        length = _data.Length;
        return 0;
    }

    public int GetBufferAndLength(out IntPtr buffer, out int length)
    {
        buffer = _pin.AddrOfPinnedObject();
        length = _length;
        return 0;
    }

    public void Dispose()
    {
        if (_pin.IsAllocated) _pin.Free();
    }
}
