/*
 * Each factory pairs one PackageErrorCode with an optional detail. The message is the code's name
 * alone, or "Code: detail" when a detail is given, so callers can branch on Code while logs still
 * show which path, field or number was refused.
 */
namespace Cyvevio.Core.Package;

/// <summary>
/// A package refused for one <see cref="PackageErrorCode"/>; <see cref="Arg"/> is the detail the
/// message names (a path, a field, a version), when there is one.
/// </summary>
public sealed class PackageException(PackageErrorCode code, string? arg = null)
    : Exception(arg is null ? code.ToString() : $"{code}: {arg}")
{
    public PackageErrorCode Code { get; } = code;
    public string? Arg { get; } = arg;

    /// <summary>
    /// Factories with no parameter leave Arg null, so the message is just the code's name, e.g.
    /// "NotAZip".
    /// </summary>
    public static PackageException NotAZip() => new(PackageErrorCode.NotAZip);
    public static PackageException Corrupt(string what) => new(PackageErrorCode.CorruptArchive, what);
    public static PackageException TooLarge() => new(PackageErrorCode.TooLarge);
    public static PackageException UnsafePath(string path) => new(PackageErrorCode.UnsafePath, path);
    /// <summary>
    /// The number is formatted with the invariant culture so the detail reads the same under any
    /// user locale; method 99 gives "UnsupportedCompression: 99".
    /// </summary>
    public static PackageException UnsupportedCompression(int method) =>
        new(PackageErrorCode.UnsupportedCompression, method.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public static PackageException FieldMissing(string path) => new(PackageErrorCode.ManifestFieldMissing, path);
    public static PackageException BadFormat(string path) => new(PackageErrorCode.ManifestBadFormat, path);
    /// <summary>
    /// Same invariant formatting as above, for the schema version.
    /// </summary>
    public static PackageException UnsupportedSchema(int version) =>
        new(PackageErrorCode.UnsupportedSchema, version.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public static PackageException EmptyField(string field) => new(PackageErrorCode.EmptyField, field);
    public static PackageException MissingManifest() => new(PackageErrorCode.MissingManifest);
    public static PackageException ChecksumMismatch() => new(PackageErrorCode.ChecksumMismatch);
    public static PackageException MissingEntry(string path) => new(PackageErrorCode.MissingEntry, path);
    public static PackageException MadeForMac() => new(PackageErrorCode.MadeForMac);
}
