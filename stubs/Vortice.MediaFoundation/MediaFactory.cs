// Stand-in replacement for the Vortice.MediaFoundation package, which the package feed doesn't
// serve: only the members Cyvevio's VideoPlayer calls, calling Windows' Media Foundation (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>The mfplat.dll entry points the video player needs.</summary>
public static unsafe class MediaFactory
{
    /// <summary>MF_VERSION: MF_SDK_VERSION (2) in the high word, MF_API_VERSION (0x70) in the low.</summary>
    private const uint Version = 0x0002_0070;
    private const uint StartupLite = 1, StartupFull = 0;

    /// <summary>Starts Media Foundation; the light version leaves out the socket library.</summary>
    public static Result MFStartup(bool useLightVersion = false) =>
        new(Startup(Version, useLightVersion ? StartupLite : StartupFull));

    /// <summary>A DXGI device manager, which keeps the reset token its devices are bound with.</summary>
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        uint token;
        nint manager;
        new Result(CreateDXGIDeviceManager(&token, &manager)).CheckError();
        return new IMFDXGIDeviceManager(manager) { ResetToken = token };
    }

    /// <summary>An empty attribute store with room for <paramref name="initialSize"/> items.</summary>
    public static IMFAttributes MFCreateAttributes(int initialSize)
    {
        nint attributes;
        new Result(CreateAttributes(&attributes, (uint)initialSize)).CheckError();
        return new IMFAttributes(attributes);
    }

    [DllImport("mfplat.dll", EntryPoint = "MFStartup", ExactSpelling = true)]
    private static extern int Startup(uint version, uint flags);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGIDeviceManager", ExactSpelling = true)]
    private static extern int CreateDXGIDeviceManager(uint* resetToken, nint* manager);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateAttributes", ExactSpelling = true)]
    private static extern int CreateAttributes(nint* attributes, uint initialSize);
}
