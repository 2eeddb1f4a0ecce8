using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvevio.Core.Licensing;

/// <summary>
/// The "signed device request" wire format.
/// </summary>
public static class DeviceRequest
{
    /// <summary>
    /// The HTTP header carrying the request signature.
    /// </summary>
    public const string SignatureHeader = "x-cyvevio-signature";

    /// <summary>
    /// <c>win-x64</c> and <c>win-arm64</c> share one platform value.
    /// </summary>
    public const string Platform = "windows";

    /// <summary>
    /// Builds the signed form of a device request.
    /// </summary>
    /// <remarks>
    /// <para>
    /// With no signer the request goes out unsigned, carrying only the platform stamp.
    /// </para>
    /// <para>
    /// <c>ts</c> and <c>device_key</c> are added only here, so a call site cannot send one without
    /// the other.
    /// </para>
    /// </remarks>
    /// <returns>
    /// <c>body</c> is the exact UTF-8 bytes of the request — they <b>must</b> be the bytes that are
    /// sent AND signed. <c>signature</c> is Base64 of the signer's signature over the body, or null
    /// when unsigned; send it in <see cref="SignatureHeader"/>.
    /// </returns>
    public static (byte[] Body, string? Signature) Build(
        JsonObject fields,
        IDeviceSigner? signer,
        DateTimeOffset now,
        bool devChannel = false)
    {
        // Stamped here so call sites cannot misname the platform.
        fields["platform"] = Platform;

        // An unsigned request carries no ts or device_key.
        if (signer is null)
        {
            return (System.Text.Encoding.UTF8.GetBytes(fields.ToJsonString()), null);
        }

        // Seconds since the Unix epoch, so the server can reject stale requests.
        fields["ts"] = now.ToUnixTimeSeconds();
        fields["device_key"] = Convert.ToBase64String(signer.PublicKeyX963);

        // Marks a request coming from the dev channel.
        if (devChannel)
        {
            fields["channel"] = "dev";
        }

        // Serialized once and signed as is; re-serializing could change bytes and break the
        // signature.
        var body = System.Text.Encoding.UTF8.GetBytes(fields.ToJsonString());
        return (body, Convert.ToBase64String(signer.Sign(body)));
    }
}
