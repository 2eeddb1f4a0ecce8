namespace Cyvevio.Core.Stills;

/// <summary>Why a user still wasn't taken.</summary>
public enum UserImageError
{
    /// <summary>Not a picture at all.</summary>
    Unsupported,

    /// <summary>The file is too large.</summary>
    TooLarge,

    /// <summary>
    /// The file couldn't be READ. Not <see cref="Unsupported"/>, which says something's wrong
    /// WITH the file; this says the OS wouldn't hand the bytes over.
    /// </summary>
    Unreadable,

    /// <summary>The image folder can't be written to.</summary>
    ReadOnlyStorage,
}
