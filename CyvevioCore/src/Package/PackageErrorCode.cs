namespace Cyvevio.Core.Package;

/// <summary>
/// One code per distinct reason a <c>.lwpkg</c> is refused.
/// </summary>
/// <remarks>
/// Each code names a different failure the import flow words differently.
/// </remarks>
public enum PackageErrorCode
{
    /// <summary>The source doesn't start with a ZIP local-file header.</summary>
    NotAZip,

    /// <summary>Starts like a ZIP but the central directory won't parse.</summary>
    CorruptArchive,

    /// <summary>Exceeds <see cref="ZipArchive.MaxTotalSize"/>.</summary>
    TooLarge,

    /// <summary>Traversal/absolute/NUL/control, or an encoding that hid one.</summary>
    UnsafePath,

    /// <summary>Compression method the reader doesn't implement.</summary>
    UnsupportedCompression,

    /// <summary>A required manifest field is missing.</summary>
    ManifestFieldMissing,

    /// <summary>Not one of <c>video|web|hlsl|metal</c>.</summary>
    ManifestBadFormat,

    /// <summary><c>schemaVersion</c> newer than this build reads.</summary>
    UnsupportedSchema,

    /// <summary>A required field is an empty string or an empty list.</summary>
    EmptyField,

    /// <summary>No manifest at the archive root.</summary>
    MissingManifest,

    /// <summary>File content doesn't hash to the value the manifest declares.</summary>
    ChecksumMismatch,

    /// <summary>An entry the manifest sealed but the archive never contained.</summary>
    MissingEntry,

    /// <summary>A package entry whose path leaves the root.</summary>
    UnsafeEntry,

    /// <summary>The package is sealed.</summary>
    Sealed,

    /// <summary>Sealed to another device, so it doesn't open here.</summary>
    SealedElsewhere,

    /// <summary>A wallpaper type the manifest understands but this build cannot load.</summary>
    UnsupportedType,

    /// <summary>Packed for the Mac.</summary>
    MadeForMac,
}
