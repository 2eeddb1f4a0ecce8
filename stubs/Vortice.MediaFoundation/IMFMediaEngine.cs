// Stand-in replacement for the Vortice.MediaFoundation package, which the package feed doesn't
// serve: only the members Cyvevio's VideoPlayer calls, calling Windows' Media Foundation (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace Vortice.MediaFoundation;

/// <summary>IMFMediaEngine: one media element, playing into the DXGI manager's device.</summary>
[Guid("98a1b0bb-03eb-4935-ae7c-93c1fa0e1c93")]
public sealed unsafe class IMFMediaEngine(nint nativePtr) : ComObject(nativePtr)
{
    // Vtable slots, in the order mfmediaengine.h declares the methods after IUnknown's three.
    private const int SetSourceSlot = 6, GetCurrentTimeSlot = 16, SetAutoPlaySlot = 29, SetLoopSlot = 31,
        PlaySlot = 32, PauseSlot = 33, SetMutedSlot = 35, GetNativeVideoSizeSlot = 40, ShutdownSlot = 42,
        TransferVideoFrameSlot = 43, OnVideoStreamTickSlot = 44;

    private void* Slot(int slot) => (*(void***)NativePointer)[slot];

    public bool Muted { set => SetBool(SetMutedSlot, value).CheckError(); }
    public bool Loop { set => SetBool(SetLoopSlot, value).CheckError(); }
    public bool AutoPlay { set => SetBool(SetAutoPlaySlot, value).CheckError(); }

    /// <summary>The playback position, in seconds.</summary>
    public double CurrentTime => ((delegate* unmanaged[Stdcall]<nint, double>)Slot(GetCurrentTimeSlot))(NativePointer);

    /// <summary>Opens <paramref name="url"/> (a URL or a file path) as the source.</summary>
    public Result SetSource(string url)
    {
        var bstr = Marshal.StringToBSTR(url);
        try
        {
            return new(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(SetSourceSlot))(NativePointer, bstr));
        }
        finally { Marshal.FreeBSTR(bstr); }
    }

    public Result Play() => Call(PlaySlot);
    public Result Pause() => Call(PauseSlot);
    public Result Shutdown() => Call(ShutdownSlot);

    /// <summary>The video's size in pixels; both stay 0 while no video is known.</summary>
    public Result GetNativeVideoSize(out int cx, out int cy)
    {
        uint w = 0, h = 0;
        var r = new Result(((delegate* unmanaged[Stdcall]<nint, uint*, uint*, int>)Slot(GetNativeVideoSizeSlot))(NativePointer, &w, &h));
        (cx, cy) = ((int)w, (int)h);
        return r;
    }

    /// <summary>
    /// Draws the current frame's <paramref name="source"/> part into <paramref name="destination"/>
    /// of <paramref name="surface"/>; the border colour is left to the engine.
    /// </summary>
    public Result TransferVideoFrame(ComObject surface, VideoNormalizedRect source, ref RectI destination)
    {
        // RECT is left, top, right, bottom.
        var rect = stackalloc int[] { destination.Left, destination.Top, destination.Right, destination.Bottom };
        return new(((delegate* unmanaged[Stdcall]<nint, nint, VideoNormalizedRect*, int*, void*, int>)Slot(TransferVideoFrameSlot))(
            NativePointer, surface.NativePointer, &source, rect, null));
    }

    /// <summary>S_OK with the presentation time when a new frame is due; S_FALSE when not.</summary>
    public Result OnVideoStreamTick_(out long pts)
    {
        long t = 0;
        var r = new Result(((delegate* unmanaged[Stdcall]<nint, long*, int>)Slot(OnVideoStreamTickSlot))(NativePointer, &t));
        pts = t;
        return r;
    }

    private Result Call(int slot) => new(((delegate* unmanaged[Stdcall]<nint, int>)Slot(slot))(NativePointer));

    private Result SetBool(int slot, bool value) =>
        new(((delegate* unmanaged[Stdcall]<nint, int, int>)Slot(slot))(NativePointer, value ? 1 : 0));
}
