using System.Net;
using System.Text;

namespace Cyvevio.Core.Tests;

/// <summary>
/// A server inside the test: every request the client sends is kept (with its body read out) and
/// answered by the function the test gives. An answer function may throw HttpRequestException to
/// play a network failure.
/// </summary>
sealed class FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public readonly List<(HttpRequestMessage Request, string Body)> Requests = [];

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((request, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Bytes(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
}

/// <summary>A folder under the system temp folder, deleted with the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("cyvevio-test-").FullName;

    /// <summary>Writes a file at a "/"-joined path under the folder, creating its parents.</summary>
    public string Write(string relative, byte[] data)
    {
        var full = System.IO.Path.Combine(Path, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, data);
        return full;
    }

    public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>The device key the platform would hold: ECDSA P-256, signatures in IEEE P1363 form.</summary>
sealed class TestSigner : Cyvevio.Core.Licensing.IDeviceSigner, IDisposable
{
    readonly System.Security.Cryptography.ECDsa _key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);

    public byte[] PublicKeyX963
    {
        get
        {
            var p = _key.ExportParameters(false).Q;
            return [0x04, .. p.X!, .. p.Y!];
        }
    }

    public string Kind => "test";

    public byte[] Sign(byte[] data) => _key.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256);

    public bool Verify(byte[] data, byte[] signature) => _key.VerifyData(data, signature, System.Security.Cryptography.HashAlgorithmName.SHA256);

    public void Dispose() => _key.Dispose();
}

/// <summary>The licence state the app persists, kept in memory.</summary>
sealed class MemoryLicenseStore : Cyvevio.Core.Licensing.ILicenseStore
{
    public string? Token { get; set; }
    public string? OrderCode { get; set; }
    public bool KeyMismatch { get; set; }
    public Cyvevio.Core.Licensing.Checkout? PendingCheckout { get; set; }
    public DateTimeOffset? LastPing { get; set; }
}

/// <summary>
/// Issues licence tokens the way the backend does, under a key this test run generates. Its public
/// key reaches LicenseClient only through the constructor's publicKey parameter.
/// </summary>
sealed class TokenIssuer : IDisposable
{
    readonly NSec.Cryptography.Key _key = NSec.Cryptography.Key.Create(NSec.Cryptography.SignatureAlgorithm.Ed25519);

    public byte[] PublicKey => _key.PublicKey.Export(NSec.Cryptography.KeyBlobFormat.RawPublicKey);

    public string Issue(string json)
    {
        var payload = Cyvevio.Core.Licensing.Base64Url.Encode(Encoding.UTF8.GetBytes(json));
        var signature = NSec.Cryptography.SignatureAlgorithm.Ed25519.Sign(_key, Encoding.ASCII.GetBytes(payload));
        return payload + "." + Cyvevio.Core.Licensing.Base64Url.Encode(signature);
    }

    public string Issue(string deviceId, DateTimeOffset exp, bool premium = true) =>
        Issue($$"""{"device_id":"{{deviceId}}","exp":{{exp.ToUnixTimeSeconds()}},"premium":{{(premium ? "true" : "false")}},"iat":1,"plan":"lifetime","platform":"windows"}""");

    public void Dispose() => _key.Dispose();
}
