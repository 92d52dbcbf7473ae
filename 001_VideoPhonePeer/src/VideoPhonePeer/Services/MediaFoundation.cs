/*
 * Declares the Media Foundation entry points and COM interfaces that let the camera code do four
 * things: start the platform, list video capture devices by attribute, open one as a media source
 * behind a source reader, and lock the buffers of the samples it reads to reach the pixels. Every
 * interface method is marked PreserveSig, so a failure comes back as a negative HRESULT rather
 * than an exception. WhyCameraFailed and WhyCameraStopped turn those codes into sentences. Pack
 * and Unpack convert between a width and height pair and the single 64-bit frame-size attribute.
 * Media Foundation needs MFStartup before the other calls and a matching MFShutdown once its
 * objects are released.
 */
using System.Runtime.InteropServices;

namespace VideoPhonePeer.Services;

/// <summary>
/// The part of Media Foundation the camera uses: finding capture devices, opening one as a
/// source, and reading its frames through a source reader. Every call returns its HRESULT, as
/// <see cref="CameraCapture"/> reads them; the interfaces list their methods in vtable order,
/// up to the last one used.
/// </summary>
internal static class MediaFoundation
{
    /// <summary>
    /// Must succeed before any other call here, and each successful call is balanced by one
    /// MFShutdown; a version value the installed platform does not accept makes it fail with an
    /// HRESULT instead.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFStartup(int version, int flags);

    /// <summary>
    /// Ends what MFStartup began; sources, readers and samples should already be released.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFShutdown();

    /// <summary>
    /// The size is only a starting capacity; the store grows as items are set.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMediaType(out IMFMediaType type);

    /// <summary>
    /// Lists the devices that match the attributes, for cameras by setting DeviceSourceType to
    /// VideoCaptureDevice. Because the result is a raw IntPtr, nothing is marshalled: it points to
    /// a CoTaskMem array of count IMFActivate pointers, each to be released and the array freed
    /// with CoTaskMemFree; a count of zero means no camera.
    /// </summary>
    [DllImport("mf.dll", ExactSpelling = true)]
    public static extern int MFEnumDeviceSources(IMFAttributes attributes, out IntPtr activates, out int count);

    /// <summary>
    /// With DeviceSourceType and SymbolicLink set, this opens that one device without listing them
    /// all; source is a raw pointer that the caller must release.
    /// </summary>
    [DllImport("mf.dll", ExactSpelling = true)]
    public static extern int MFCreateDeviceSource(IMFAttributes attributes, out IntPtr source);

    /// <summary>
    /// Takes the source as an IntPtr so the pointer from MFCreateDeviceSource passes straight
    /// through without a managed wrapper.
    /// </summary>
    [DllImport("mfreadwrite.dll", ExactSpelling = true)]
    public static extern int MFCreateSourceReaderFromMediaSource(IntPtr source, IMFAttributes attributes, out IMFSourceReader reader);

    // Attribute keys and values, from mfidl.h, mfapi.h and mfreadwrite.h.
    public static readonly Guid FriendlyName = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
    /// <summary>
    /// The interface methods take keys by ref, and C# does not allow a static readonly field to be
    /// passed by ref, so a caller copies the key into a local first.
    /// </summary>
    public static readonly Guid SymbolicLink = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
    public static readonly Guid DeviceSourceType = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
    /// <summary>
    /// Used as the value under DeviceSourceType, so enumeration and opening are limited to video
    /// capture devices.
    /// </summary>
    public static readonly Guid VideoCaptureDevice = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    /// <summary>
    /// With video processing on, the source reader can convert what the camera delivers, so asking
    /// for FormatRgb32 can succeed even when RGB32 is not among the camera's native types.
    /// </summary>
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    /// <summary>
    /// MajorType with TypeVideo and SubType with FormatRgb32 together describe the uncompressed
    /// output type to ask the reader for.
    /// </summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid TypeVideo = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid SubType = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FormatRgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    /// <summary>
    /// Both attributes are read with GetUINT64: FrameSize holds width and height in its two halves,
    /// and FrameRate holds numerator and denominator the same way.
    /// </summary>
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");

    /// <summary>A width and a height in one 64-bit value, width in the high half, as MF_MT_FRAME_SIZE holds them.</summary>
    public static ulong Pack(int width, int height) => ((ulong)(uint)width << 32) | (uint)height;

    /// <summary>
    /// Pack(640, 480) puts 640 in the high 32 bits and 480 in the low ones, giving
    /// 0x00000280000001E0; Unpack shifts the high half down to 640 and masks the low half to 480.
    /// </summary>
    public static (int Width, int Height) Unpack(ulong packed) => ((int)(packed >> 32), (int)(packed & 0xFFFFFFFF));

    /// <summary>
    /// Kept as const ints through unchecked casts, so they compare directly with the int that every
    /// PreserveSig method returns and can serve as switch labels.
    /// </summary>
    private const int AccessDenied = unchecked((int)0x80070005);
    private const int FileNotFound = unchecked((int)0x80070002);
    private const int DeviceNotConnected = unchecked((int)0x8007048F);
    /// <summary>
    /// The same code reads differently by context: on opening it means the camera is in use, but
    /// WhyCameraStopped has no arm for it, so there it falls to the hex message.
    /// </summary>
    private const int DeviceInUse = unchecked((int)0xC00D3704);          // MF_E_HW_MFT_FAILED_START_STREAMING
    private const int DeviceInvalidated = unchecked((int)0xC00DABE0);    // MF_E_VIDEO_RECORDING_DEVICE_INVALIDATED
    private const int DevicePreempted = unchecked((int)0xC00DABE1);      // MF_E_VIDEO_RECORDING_DEVICE_PREEMPTED

    /// <summary>Why a camera would not open, as a sentence for the person trying to use it.</summary>
    public static string WhyCameraFailed(int hr) => hr switch
    {
        AccessDenied => "Windows is not letting this app use the camera. Turn on camera access for desktop apps in Settings, Privacy, Camera.",
        DeviceInUse or DevicePreempted => "The camera is being used by another program. Close it and try again.",
        FileNotFound or DeviceNotConnected or DeviceInvalidated => "That camera is not plugged in any more.",
        _ => $"The camera could not be opened (0x{(uint)hr:X8}).",
    };

    /// <summary>Why a camera that was running stopped, as a sentence for the person on the call.</summary>
    public static string WhyCameraStopped(int hr) => hr switch
    {
        DeviceInvalidated or DeviceNotConnected => "The camera was unplugged or switched off.",
        DevicePreempted => "Another program took the camera.",
        AccessDenied => "Windows stopped this app from using the camera.",
        _ => $"The camera stopped (0x{(uint)hr:X8}).",
    };

    /// <summary>
    /// The members sit in native vtable order after IUnknown's three slots; inserting, removing or
    /// reordering one would make every later call land on the wrong native method.
    /// </summary>
    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFAttributes
    {
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, [MarshalAs(UnmanagedType.Bool)] out bool result);
        [PreserveSig] int Compare(IMFAttributes other, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        /// <summary>
        /// Reads a 64-bit attribute such as FrameSize, whose value Unpack then splits.
        /// </summary>
        [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
        /// <summary>
        /// The marshaller copies the CoTaskMem string it gets back into a managed string and frees
        /// the native one, so the caller has nothing to free; length excludes the terminator.
        /// </summary>
        [PreserveSig] int GetAllocatedString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int written);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr value);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        /// <summary>
        /// Takes int, so an unsigned value above int.MaxValue has to be passed through an unchecked
        /// cast.
        /// </summary>
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        [PreserveSig] int SetUINT64(ref Guid key, ulong value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    }

    /// <summary>IMFAttributes' methods come first; only as far as the camera reads the name and link.</summary>
    [ComImport, Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFActivate
    {
        /// <summary>
        /// Members of one ComImport interface are not laid into another's vtable by inheritance, so
        /// IMFAttributes' slots are declared again here in the same order.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, [MarshalAs(UnmanagedType.Bool)] out bool result);
        [PreserveSig] int Compare(IMFAttributes other, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
        /// <summary>
        /// The last slot declared; it reads a device's FriendlyName or SymbolicLink straight from
        /// the activation object.
        /// </summary>
        [PreserveSig] int GetAllocatedString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
    }

    /// <summary>IMFAttributes' methods, as far as the frame size is read and the output type set.</summary>
    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFMediaType
    {
        /// <summary>
        /// IMFAttributes' slots are declared again, in order, because ComImport interfaces cannot
        /// inherit vtable slots.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, [MarshalAs(UnmanagedType.Bool)] out bool result);
        [PreserveSig] int Compare(IMFAttributes other, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        /// <summary>
        /// Reads the packed frame size from a media type.
        /// </summary>
        [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
        [PreserveSig] int GetAllocatedString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int written);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr value);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        /// <summary>
        /// Writes a packed value such as Pack(width, height) under FrameSize.
        /// </summary>
        [PreserveSig] int SetUINT64(ref Guid key, ulong value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        /// <summary>
        /// Sets MajorType and SubType when an output type is built; both key and value are passed
        /// by ref.
        /// </summary>
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFSourceReader
    {
        [PreserveSig] int GetStreamSelection(uint stream, [MarshalAs(UnmanagedType.Bool)] out bool selected);
        [PreserveSig] int SetStreamSelection(uint stream, [MarshalAs(UnmanagedType.Bool)] bool selected);
        /// <summary>
        /// Native types are listed by index from 0 upward until the call fails; each returned type
        /// is a COM object the caller must release.
        /// </summary>
        [PreserveSig] int GetNativeMediaType(uint stream, uint index, out IMFMediaType type);
        [PreserveSig] int GetCurrentMediaType(uint stream, out IMFMediaType type);
        /// <summary>
        /// The reserved argument has to be IntPtr.Zero.
        /// </summary>
        [PreserveSig] int SetCurrentMediaType(uint stream, IntPtr reserved, IMFMediaType type);
        [PreserveSig] int SetCurrentPosition(ref Guid timeFormat, IntPtr position);
        /// <summary>
        /// Without a callback the read is synchronous and blocks until something happens. It can
        /// succeed with a null sample, so callers check for one. streamFlags reports errors, end of
        /// stream and type changes, and timestamp is in 100-nanosecond units.
        /// </summary>
        [PreserveSig] int ReadSample(uint stream, uint controlFlags, out uint actualStream, out uint streamFlags,
                                     out long timestamp, out IMFSample? sample);
    }

    /// <summary>All of IMFAttributes' thirty methods, then the sample's own up to its one buffer.</summary>
    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFSample
    {
        /// <summary>
        /// The thirty IMFAttributes slots come first, so the sample's own methods start at the
        /// right vtable position.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, [MarshalAs(UnmanagedType.Bool)] out bool result);
        [PreserveSig] int Compare(IMFAttributes other, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
        [PreserveSig] int GetAllocatedString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int written);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr value);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        [PreserveSig] int SetUINT64(ref Guid key, ulong value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [PreserveSig] int SetBlob(ref Guid key, IntPtr buffer, int size);
        [PreserveSig] int SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
        [PreserveSig] int CopyAllItems(IMFAttributes destination);
        [PreserveSig] int GetSampleFlags(out int flags);
        [PreserveSig] int SetSampleFlags(int flags);
        /// <summary>
        /// Sample times and durations are in 100-nanosecond units.
        /// </summary>
        [PreserveSig] int GetSampleTime(out long time);
        [PreserveSig] int SetSampleTime(long time);
        [PreserveSig] int GetSampleDuration(out long duration);
        [PreserveSig] int SetSampleDuration(long duration);
        [PreserveSig] int GetBufferCount(out int count);
        [PreserveSig] int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
        /// <summary>
        /// Returns one buffer even when the sample holds several, copying into a new one if needed;
        /// the caller releases it.
        /// </summary>
        [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFMediaBuffer
    {
        /// <summary>
        /// The pointer is valid only until Unlock, and each successful Lock must be followed by one
        /// Unlock; currentLength bytes of it hold data, out of maxLength.
        /// </summary>
        [PreserveSig] int Lock(out IntPtr data, out int maxLength, out int currentLength);
        [PreserveSig] int Unlock();
    }
}
