using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace Cyvevio.Core.Licensing;

/// <summary>
/// The device-binding identifier for Windows devices.
/// </summary>
public static class DeviceId
{
    /// <summary>The prefix that distinguishes a Windows device id.</summary>
    public const string Prefix = "win:";

    /// <param name="smbiosUuid">The SMBIOS system UUID.</param>
    /// <param name="machineGuid">
    /// <c>HKLM\SOFTWARE\Microsoft\Cryptography!MachineGuid</c>, used when the SMBIOS UUID is missing
    /// or a placeholder.
    /// </param>
    /// <param name="persistedFallback">
    /// A previously persisted GUID, used when this device has neither source. The caller owns its
    /// persistence; this function only decides whether the fallback is needed.
    /// </param>
    public static string Choose(string? smbiosUuid, string? machineGuid, Func<string?> persistedFallback)
    {
        var sys = Normalize(smbiosUuid);
        if (sys is not null && !IsPlaceholder(sys))
        {
            return Prefix + sys;
        }

        var machine = Normalize(machineGuid);
        if (machine is not null && !IsPlaceholder(machine))
        {
            return Prefix + machine;
        }

        // The fallback is consulted only after both hardware sources fail; an unusable persisted
        // value yields a fresh random GUID that the caller must persist.
        return Prefix + (Normalize(persistedFallback()) ?? Guid.NewGuid().ToString("D").ToUpperInvariant());
    }

    /// <summary>
    /// Canonical UPPERCASE 8-4-4-4-12. Accepts optional braces because the Windows registry hands
    /// MachineGuid back in exactly that form.
    /// </summary>
    public static string? Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // Trims whitespace before braces, so " {GUID} " is accepted.
        var trimmed = s.Trim().Trim('{', '}');
        return Guid.TryParseExact(trimmed, "D", out _) ? trimmed.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Degenerate values that must never be trusted: all one repeated hex digit, or a known-bad
    /// vendor constant. Treating them as real would bind every affected machine to one id.
    /// </summary>
    public static bool IsPlaceholder(string canonical)
    {
        // Catches all-zero and all-F values, among others.
        if (canonical.Replace("-", "").Distinct().Count() == 1)
        {
            return true;
        }

        return canonical is "03000200-0400-0500-0006-000700080009"
            or "00020003-0004-0005-0006-000700080009"
            or "12345678-1234-5678-90AB-CDDEEFAABBCC";
    }

    /// <summary>
    /// Finds the system (type 1) UUID in a raw SMBIOS table and formats it; null when absent or when
    /// the table is malformed.
    /// </summary>
    /// <param name="raw">The raw SMBIOS structure-table bytes from WMI's <c>SMBIOSData</c>.</param>
    public static string? FromRawSmbios(ReadOnlySpan<byte> raw)
    {
        // 8 = the WmiSmbiosData header itself; below that there cannot be a structure.
        if (raw.Length < 8)
        {
            return null;
        }

        var major = raw[1];
        var minor = raw[2];
        // The declared table length may be shorter than the buffer; trailing bytes beyond it are
        // ignored.
        long length = BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(4, 4));
        var data = raw.Slice(8);
        if (length < data.Length)
        {
            data = data.Slice(0, (int)length);
        }

        // 4 = the minimum structure header (type, length, 2-byte handle).
        var start = 0;
        while (start + 4 <= data.Length)
        {
            var type = data[start];
            var structLen = data[start + 1];

            // A structure shorter than its own header, or one that runs past the buffer, means we are
            // reading garbage. Abort rather than walking further.
            if (structLen < 4 || start + structLen > data.Length)
            {
                return null;
            }

            // 24 bytes covers the 16-byte UUID at offset 8.
            if (type == 1 && structLen >= 24)
            {
                // From SMBIOS 2.6 on, the first three UUID fields are stored little-endian.
                return FormatUuid(data.Slice(start + 8, 16), major > 2 || (major == 2 && minor >= 6));
            }

            // Type 127 is the end-of-table structure.
            if (type == 127)
            {
                return null;
            }

            // The string section terminates with a double NUL.
            var next = start + structLen;
            // If no double NUL is found, next stops at the end and the loop exits.
            while (next + 1 < data.Length && (data[next] != 0 || data[next + 1] != 0))
            {
                next++;
            }

            start = next + 2;
        }

        return null;
    }

    private static string FormatUuid(ReadOnlySpan<byte> b, bool littleEndianFields)
    {
        // Only the first three fields change with byte order; the last eight bytes are always
        // shown in stored order.
        var d1 = littleEndianFields ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
        var d2 = littleEndianFields ? BinaryPrimitives.ReadUInt16LittleEndian(b[4..]) : BinaryPrimitives.ReadUInt16BigEndian(b[4..]);
        var d3 = littleEndianFields ? BinaryPrimitives.ReadUInt16LittleEndian(b[6..]) : BinaryPrimitives.ReadUInt16BigEndian(b[6..]);
        return $"{d1:X8}-{d2:X4}-{d3:X4}-{Convert.ToHexString(b.Slice(8, 2))}-{Convert.ToHexString(b.Slice(10, 6))}";
    }
}
