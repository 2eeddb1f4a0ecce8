using System.Runtime.InteropServices;
using Microsoft.Win32;
using Cyvevio.Core.Licensing;

namespace Cyvevio.Platform.Security;

// The platform-side reader of the machine's identity for DeviceId.Choose; kept here because it needs Win32
// P/Invoke and the registry.
public static class MachineIdentity
{
    private static string? _cached;

    /// <summary>
    /// The device handle, chosen once from the SMBIOS UUID, the machine GUID or a persisted fallback, and cached
    /// for the process.
    /// </summary>
    public static string DeviceId
        => _cached ??= Cyvevio.Core.Licensing.DeviceId.Choose(SmbiosUuid(), MachineGuid(), PersistedFallback);

    /// <summary>Which machine property produces the chosen handle, for the wire log.</summary>
    public static string Source
    {
        // Re-reads firmware and the registry on every call, applying the same order and
        // placeholder rules that Choose is handed.
        get
        {
            if (Cyvevio.Core.Licensing.DeviceId.Normalize(SmbiosUuid()) is { } s
                && !Cyvevio.Core.Licensing.DeviceId.IsPlaceholder(s))
                return "smbios";
            if (Cyvevio.Core.Licensing.DeviceId.Normalize(MachineGuid()) is { } m
                && !Cyvevio.Core.Licensing.DeviceId.IsPlaceholder(m))
                return "machineguid";
            return "generated";
        }
    }

    [DllImport("kernel32", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    private const uint RSMB = 0x52534D42;

    public static string? SmbiosUuid()
    {
        try
        {
            // The first call with no buffer returns the required size. 0 means the table is
            // unavailable.
            var size = GetSystemFirmwareTable(RSMB, 0, null, 0);
            if (size == 0) return null;
            var buf = new byte[size];
            // A size different from the first call means the table could not be read in full, so
            // the result is treated as no UUID.
            if (GetSystemFirmwareTable(RSMB, 0, buf, size) != size) return null;
            return Cyvevio.Core.Licensing.DeviceId.FromRawSmbios(buf);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    public static string? MachineGuid()
    {
        try
        {
            // The 64-bit view is opened explicitly, so a 32-bit process reads the same MachineGuid
            // as a 64-bit one.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return sub?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException
                                    or IOException) { return null; }
    }

    // Last resort: a random id persisted per user, so an install still has a handle. It is NOT the device's identity.
    private static string PersistedFallback()
    {
        // Creates the key if it is missing. An empty stored value is treated as absent and
        // replaced.
        using var k = Registry.CurrentUser.CreateSubKey(@"Software\CyvevioEngine");
        if (k.GetValue("DeviceFallbackId") is string existing && existing.Length > 0) return existing;
        var fresh = Guid.NewGuid().ToString("D").ToUpperInvariant();
        k.SetValue("DeviceFallbackId", fresh);
        return fresh;
    }
}
