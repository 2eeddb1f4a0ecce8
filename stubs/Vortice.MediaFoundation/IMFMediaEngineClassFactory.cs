// Stand-in replacement for the Vortice.MediaFoundation package, which the package feed doesn't
// serve: only the members Cyvevio's VideoPlayer calls, calling Windows' Media Foundation (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>What the engine reports through IMFMediaEngineNotify::EventNotify.</summary>
public delegate void MediaEngineNotifyDelegate(MediaEngineEvent mediaEvent, nuint param1, int param2);

/// <summary>IMFMediaEngineClassFactory, created from CLSID_MFMediaEngineClassFactory.</summary>
[Guid("4d645ace-26aa-4688-9be1-df3516990b93")]
public sealed unsafe class IMFMediaEngineClassFactory : ComObject
{
    private static readonly Guid ClassId = new("b44392da-499b-446b-a4cb-005fead0e6d5");

    public IMFMediaEngineClassFactory() =>
        ComUtilities.CreateComInstance(ClassId, ComContext.InprocServer, typeof(IMFMediaEngineClassFactory).GUID, this);

    /// <summary>
    /// A media engine on <paramref name="attributes"/>, whose events go to <paramref name="notify"/>
    /// on Media Foundation's threads. The callback is set on the attributes as MF_MEDIA_ENGINE_CALLBACK.
    /// </summary>
    public IMFMediaEngine CreateInstance(MediaEngineCreateFlags flags, IMFAttributes attributes, MediaEngineNotifyDelegate notify)
    {
        var callback = MediaEngineNotify.Create(notify);
        try
        {
            attributes.SetCallback(callback).CheckError();
            nint engine;
            new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint*, int>)(*(void***)NativePointer)[3])(
                NativePointer, (uint)flags, attributes.NativePointer, &engine)).CheckError();
            return new IMFMediaEngine(engine);
        }
        finally
        {
            // The attributes and the engine hold their own references now.
            MediaEngineNotify.Release(callback);
        }
    }
}

/// <summary>
/// A native IMFMediaEngineNotify: a vtable pointer, a reference count and a handle to the managed
/// delegate, freed when the last reference goes.
/// </summary>
internal static unsafe class MediaEngineNotify
{
    private static readonly Guid IUnknown = new("00000000-0000-0000-c000-000000000046");
    private static readonly Guid INotify = new("fee7c112-e776-42b5-9bbf-0048524e2bd5");
    private const int NoInterface = unchecked((int)0x80004002);

    private struct Object
    {
        public void** Vtbl;
        public int Refs;
        public nint Handle;
    }

    private static readonly void** Vtbl = CreateVtbl();

    private static void** CreateVtbl()
    {
        var v = (void**)NativeMemory.Alloc(4, (nuint)sizeof(void*));
        v[0] = (delegate* unmanaged<Object*, Guid*, void**, int>)&QueryInterface;
        v[1] = (delegate* unmanaged<Object*, uint>)&AddRef;
        v[2] = (delegate* unmanaged<Object*, uint>)&ReleaseRef;
        v[3] = (delegate* unmanaged<Object*, uint, nuint, uint, int>)&EventNotify;
        return v;
    }

    public static nint Create(MediaEngineNotifyDelegate notify)
    {
        var o = (Object*)NativeMemory.Alloc((nuint)sizeof(Object));
        *o = new Object { Vtbl = Vtbl, Refs = 1, Handle = GCHandle.ToIntPtr(GCHandle.Alloc(notify)) };
        return (nint)o;
    }

    public static uint Release(nint notify)
    {
        var self = (Object*)notify;
        var left = Interlocked.Decrement(ref self->Refs);
        if (left == 0)
        {
            GCHandle.FromIntPtr(self->Handle).Free();
            NativeMemory.Free(self);
        }

        return (uint)left;
    }

    [UnmanagedCallersOnly]
    private static int QueryInterface(Object* self, Guid* iid, void** result)
    {
        if (*iid != IUnknown && *iid != INotify)
        {
            *result = null;
            return NoInterface;
        }

        Interlocked.Increment(ref self->Refs);
        *result = self;
        return 0;
    }

    [UnmanagedCallersOnly]
    private static uint AddRef(Object* self) => (uint)Interlocked.Increment(ref self->Refs);

    [UnmanagedCallersOnly]
    private static uint ReleaseRef(Object* self) => Release((nint)self);

    [UnmanagedCallersOnly]
    private static int EventNotify(Object* self, uint mediaEvent, nuint param1, uint param2)
    {
        var notify = (MediaEngineNotifyDelegate)GCHandle.FromIntPtr(self->Handle).Target!;
        notify((MediaEngineEvent)mediaEvent, param1, (int)param2);
        return 0;
    }
}
