// Stand-in replacement for the Vortice.MediaFoundation package, which the package feed doesn't
// serve: only the members Cyvevio's VideoPlayer calls, calling Windows' Media Foundation (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>IMFDXGIDeviceManager: hands one Direct3D 11 device to Media Foundation's threads.</summary>
[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public sealed unsafe class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary>The token MFCreateDXGIDeviceManager returned, which ResetDevice must present.</summary>
    public uint ResetToken { get; internal set; }

    /// <summary>Binds <paramref name="direct3D11Device"/> to the manager (vtable slot 7).</summary>
    public Result ResetDevice(ComObject direct3D11Device) =>
        new(((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)(*(void***)NativePointer)[7])(
            NativePointer, direct3D11Device.NativePointer, ResetToken));
}
