/*
 * Tests how the device id is picked from candidate GUID strings and how a system UUID is read from
 * a raw SMBIOS table. Choose takes two candidates and a fallback delegate, normalises them, skips
 * placeholders and prefixes the result with "win:". FromRawSmbios walks a table that Table
 * assembles here from hand-made structures.
 */
using Cyvevio.Core.Licensing;

namespace Cyvevio.Core.Tests;

/// <summary>The device id: which source is trusted, and the SMBIOS reader behind it.</summary>
public class DeviceIdTests
{
    const string Guid1 = "4c4c4544-0042-3510-8052-b4c04f564433";
    const string Guid2 = "6F1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D";

    [Fact]
    public void ChoosesTheFirstTrustworthySource()
    {
        // Counts fallback calls, to show the fallback is consulted only when both candidates are
        // refused.
        var asked = 0;
        string? Fallback() { asked++; return "{" + Guid2 + "}"; }

        Assert.Equal("win:" + Guid1.ToUpperInvariant(), DeviceId.Choose(Guid1, Guid2, Fallback));
        Assert.Equal(0, asked);
        // The all-zero first candidate is skipped. The second is stripped of braces and spaces and
        // upper-cased before use.
        Assert.Equal("win:" + Guid2, DeviceId.Choose("00000000-0000-0000-0000-000000000000", " {" + Guid2.ToLowerInvariant() + "} ", Fallback));
        // Both candidates are refused here, so the fallback's braced GUID is normalised and used,
        // and asked becomes 1.
        Assert.Equal("win:" + Guid2, DeviceId.Choose("03000200-0400-0500-0006-000700080009", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", Fallback));
        Assert.Equal(1, asked);

        // When nothing usable comes in, even from the fallback, Choose still returns a prefixed
        // id. That id is already normalised and is not a placeholder.
        var fresh = DeviceId.Choose(null, "not a guid", () => "garbage");
        Assert.StartsWith("win:", fresh);
        Assert.Equal(fresh[4..], DeviceId.Normalize(fresh[4..]));
        Assert.False(DeviceId.IsPlaceholder(fresh[4..]));
    }

    /// <summary>
    /// Lays out a zero byte, the two version bytes, a zero byte, and the data length as a uint in
    /// BitConverter's machine byte order, then the structures back to back.
    /// </summary>
    static byte[] Table(byte major, byte minor, params byte[][] structures)
    {
        var data = structures.SelectMany(s => s).ToArray();
        return [0, major, minor, 0, .. BitConverter.GetBytes((uint)data.Length), .. data];
    }

    static readonly byte[] Bios = [0, 0x18, 0, 0, .. new byte[0x14], .. "Vendor\0Rev\0\0"u8];
    static readonly byte[] Uuid = [0x44, 0x45, 0x4C, 0x4C, 0x42, 0x00, 0x10, 0x35, 0x80, 0x52, 0xB4, 0xC0, 0x4F, 0x56, 0x44, 0x33];
    static readonly byte[] System = [1, 0x1B, 1, 0, 1, 2, 3, 4, .. Uuid, 0, 0, 0, 0, 0, 0, 0, 0, 0, .. "Maker\0\0"u8];
    static readonly byte[] End = [127, 4, 0, 0, 0, 0];

    [Fact]
    public void ReadsTheSystemUuidFromTheRawTable()
    {
        // From SMBIOS 2.6 the first three fields are little-endian.
        Assert.Equal("4C4C4544-0042-3510-8052-B4C04F564433", DeviceId.FromRawSmbios(Table(2, 6, Bios, System, End)));
        // The same table with only the version changed: before 2.6 the bytes are rendered in
        // stored order.
        Assert.Equal("44454C4C-4200-1035-8052-B4C04F564433", DeviceId.FromRawSmbios(Table(2, 4, Bios, System, End)));
    }

    [Fact]
    public void AMalformedOrUuidLessTableGivesNull()
    {
        // The UUID structure sits after End here, so it is never reached.
        Assert.Null(DeviceId.FromRawSmbios(Table(3, 0, Bios, End, System)));
        Assert.Null(DeviceId.FromRawSmbios(Table(3, 0, [1, 2, 0, 0], System)));
        // A table cut to 20 bytes, shorter than its declared length, gives null rather than
        // throwing. So does a three-byte input, shorter than the header.
        Assert.Null(DeviceId.FromRawSmbios(Table(3, 0, System)[..20]));
        Assert.Null(DeviceId.FromRawSmbios([1, 2, 3]));
    }
}
