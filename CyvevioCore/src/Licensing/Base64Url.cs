namespace Cyvevio.Core.Licensing;

/// <summary>
/// Base64url (RFC 4648 §5): URL- and filename-safe alphabet, no padding. Padding is accepted on input.
/// </summary>
public static class Base64Url
{
    /// <summary>Encodes bytes as unpadded Base64url.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Decodes a Base64url string, tolerating trailing padding. Null on malformed input.</summary>
    public static byte[]? Decode(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: remainder 2 needs "==", 3 needs "=", and 1 is never valid Base64.
        switch (padded.Length % 4)
        {
            case 2:
                padded += "==";
                break;
            case 3:
                padded += "=";
                break;
            case 1:
                return null;
        }

        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
