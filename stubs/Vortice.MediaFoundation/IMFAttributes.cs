// Stand-in replacement for the Vortice.MediaFoundation package, which the package feed doesn't
// serve: only the members Cyvevio's VideoPlayer calls, calling Windows' Media Foundation (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.MediaFoundation;

/// <summary>IMFAttributes: the media engine's creation attributes.</summary>
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public sealed unsafe class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    private static readonly Guid DxgiManagerKey = new("065702da-1094-486d-8617-ee7cc4ee4648");
    private static readonly Guid VideoOutputFormatKey = new("5066893c-8cf9-42bc-8b8a-472212e52726");
    private static readonly Guid CallbackKey = new("c60381b8-83a4-41f8-a3d0-de05076849a9");

    /// <summary>MF_MEDIA_ENGINE_DXGI_MANAGER: the device manager the engine renders through.</summary>
    public IMFDXGIDeviceManager DxgiManager
    {
        set => SetUnknown(DxgiManagerKey, value.NativePointer).CheckError();
    }

    /// <summary>MF_MEDIA_ENGINE_VIDEO_OUTPUT_FORMAT: the DXGI format frames are delivered in.</summary>
    public Format VideoOutputFormat
    {
        set => SetUInt32(VideoOutputFormatKey, (uint)value).CheckError();
    }

    /// <summary>MF_MEDIA_ENGINE_CALLBACK: the engine's IMFMediaEngineNotify.</summary>
    internal Result SetCallback(nint notify) => SetUnknown(CallbackKey, notify);

    // Vtable slots 21 (SetUINT32) and 27 (SetUnknown), after IUnknown and the 18 getters and setters
    // before them.
    private Result SetUInt32(Guid key, uint value) =>
        new(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)(*(void***)NativePointer)[21])(NativePointer, &key, value));

    private Result SetUnknown(Guid key, nint value) =>
        new(((delegate* unmanaged[Stdcall]<nint, Guid*, nint, int>)(*(void***)NativePointer)[27])(NativePointer, &key, value));
}
