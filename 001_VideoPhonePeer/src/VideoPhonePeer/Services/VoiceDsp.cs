/*
 * Declares what is needed to create Windows' voice capture DSP and drive it as a DirectX Media
 * Object: a coclass to instantiate, the IMediaObject streaming interface, the IMediaBuffer it
 * reads from and writes into, and IPropertyStore for its modes. Creating VoiceCaptureDsp with new
 * creates the COM object, and casting it to IMediaObject queries for that interface, as
 * EchoCanceller's capture thread does. The structs copy the native layouts so they can be passed
 * by ref or in arrays.
 */
using System.Runtime.InteropServices;

namespace VideoPhonePeer.Services;

/// <summary>
/// Windows' Voice Capture DSP (the echo canceller behind <see cref="EchoCanceller"/>), driven as a
/// DirectX Media Object: its interfaces in vtable order, the structures it is fed, and the
/// property keys and media-type GUIDs it is set up with (wmcodecdsp.h, dmo.h, uuids.h).
/// </summary>
public static class VoiceDsp
{
    /// <summary>CLSID_CWMAudioAEC.</summary>
    [ComImport, Guid("745057c7-f353-4f2d-a7ee-58434477730e")]
    public class VoiceCaptureDsp
    {
    }

    /// <summary>
    /// All five property keys share this format id and differ only in their property id.
    /// </summary>
    private static readonly Guid AecProperties = new("6f52c567-0360-4bd2-9617-ccbf1421c939");

    public static readonly PropertyKey SystemMode = new(AecProperties, 2);
    public static readonly PropertyKey SourceMode = new(AecProperties, 3);
    public static readonly PropertyKey FeatureMode = new(AecProperties, 5);
    public static readonly PropertyKey NoiseSuppression = new(AecProperties, 8);
    public static readonly PropertyKey AutomaticGain = new(AecProperties, 9);

    public static readonly Guid MediaTypeAudio = new("73647561-0000-0010-8000-00aa00389b71");
    public static readonly Guid MediaSubtypePcm = new("00000001-0000-0010-8000-00aa00389b71");
    public static readonly Guid FormatWaveFormatEx = new("05589f81-c356-11ce-bf01-00aa0055595a");

    /// <summary>
    /// Matches PROPERTYKEY: a 16-byte GUID followed by a 4-byte id, passed by ref to GetValue and
    /// SetValue.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PropertyKey(Guid formatId, int propertyId)
    {
        public Guid FormatId = formatId;
        public int PropertyId = propertyId;
    }

    /// <summary>A PROPVARIANT holding one VT_I4 or VT_BOOL, which is all the DSP is given.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct PropVariant
    {
        /// <summary>
        /// The 16-bit variant type sits at offset 0, and the value starts at offset 8 after the
        /// reserved words.
        /// </summary>
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public int Value;

        public static PropVariant FromInt(int value) => new() { Type = 3, Value = value };                 // VT_I4
        /// <summary>
        /// VT_BOOL holds true as all bits set in its 16 bits, so -1 gives that in the low two
        /// bytes.
        /// </summary>
        public static PropVariant FromBool(bool value) => new() { Type = 11, Value = value ? -1 : 0 };     // VT_BOOL
    }

    /// <summary>DMO_MEDIA_TYPE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DmoMediaType
    {
        public Guid MajorType;
        public Guid SubType;
        /// <summary>
        /// Marshalled as 4-byte BOOLs so the field offsets match DMO_MEDIA_TYPE.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool FixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool TemporalCompression;
        public int SampleSize;
        public Guid FormatType;
        public IntPtr Unknown;
        /// <summary>
        /// When FormatType is FormatWaveFormatEx, Format points to a WAVEFORMATEX of FormatLength
        /// bytes, which must stay valid for the whole SetInputType or SetOutputType call.
        /// </summary>
        public int FormatLength;
        public IntPtr Format;
    }

    /// <summary>DMO_OUTPUT_DATA_BUFFER.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OutputDataBuffer
    {
        [MarshalAs(UnmanagedType.Interface)] public IMediaBuffer Buffer;
        /// <summary>
        /// Set by ProcessOutput; its flags tell, among other things, whether more output is
        /// waiting.
        /// </summary>
        public int Status;
        public long Timestamp;
        public long TimeLength;
    }

    [ComImport, Guid("59eff8b9-938c-4a26-82f2-95cb84cdc837"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaBuffer
    {
        [PreserveSig] int SetLength(int length);
        [PreserveSig] int GetMaxLength(out int length);
        [PreserveSig] int GetBufferAndLength(out IntPtr buffer, out int length);
    }

    [ComImport, Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaObject
    {
        [PreserveSig] int GetStreamCount(out int inputs, out int outputs);
        [PreserveSig] int GetInputStreamInfo(int stream, out int flags);
        [PreserveSig] int GetOutputStreamInfo(int stream, out int flags);
        [PreserveSig] int GetInputType(int stream, int index, out DmoMediaType type);
        [PreserveSig] int GetOutputType(int stream, int index, out DmoMediaType type);
        [PreserveSig] int SetInputType(int stream, ref DmoMediaType type, int flags);
        [PreserveSig] int SetOutputType(int stream, ref DmoMediaType type, int flags);
        [PreserveSig] int GetInputCurrentType(int stream, out DmoMediaType type);
        [PreserveSig] int GetOutputCurrentType(int stream, out DmoMediaType type);
        [PreserveSig] int GetInputSizeInfo(int stream, out int size, out int maxLookahead, out int alignment);
        [PreserveSig] int GetOutputSizeInfo(int stream, out int size, out int alignment);
        [PreserveSig] int GetInputMaxLatency(int stream, out long latency);
        [PreserveSig] int SetInputMaxLatency(int stream, long latency);
        [PreserveSig] int Flush();
        [PreserveSig] int Discontinuity(int stream);
        [PreserveSig] int AllocateStreamingResources();
        [PreserveSig] int FreeStreamingResources();
        [PreserveSig] int GetInputStatus(int stream, out int flags);
        /// <summary>
        /// Hands the DSP one buffer for the given input stream; the buffer's length, set through
        /// SetLength or Fill, is what gets read.
        /// </summary>
        [PreserveSig] int ProcessInput(int stream, IMediaBuffer buffer, int flags, long timestamp, long timeLength);
        /// <summary>
        /// [In, Out] copies each Status back into the managed array after the call, so it can be
        /// read afterwards.
        /// </summary>
        [PreserveSig] int ProcessOutput(int flags, int count, [In, Out] OutputDataBuffer[] buffers, out int status);
    }

    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertyStore
    {
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetAt(int index, out PropertyKey key);
        [PreserveSig] int GetValue(ref PropertyKey key, out PropVariant value);
        /// <summary>
        /// Both the key and the value are passed by ref, as PropertyKey and PropVariant in their
        /// native layouts.
        /// </summary>
        [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant value);
    }
}
