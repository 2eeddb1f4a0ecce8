/*
 * Pins down WebPolicy's static helpers: normalising the host allowlist, classifying each URL a web
 * wallpaper requests, mapping package URLs to package paths and MIME types, building the
 * Content-Security-Policy and serialising config for the page. Hosts is built once from mixed
 * valid and invalid entries and shared by the classification tests.
 */
using Cyvevio.Core.Config;
using Cyvevio.Core.Web;
using static Cyvevio.Core.Web.WebPolicy.Decision;

namespace Cyvevio.Core.Tests;

/// <summary>Web policy: what a web wallpaper may load, how package files are served, what it is told.</summary>
public class WebPolicyTests
{
    /// <summary>
    /// The wildcard prefix and case go, whitespace is trimmed and the duplicate collapses;
    /// "&lt;all_urls&gt;", "localhost", an underscore, a leading hyphen and an empty label are
    /// dropped.
    /// </summary>
    static readonly IReadOnlyList<string> Hosts = WebPolicy.Hosts(["*.CDN.example.com", " api.example.org", "api.example.org", "<all_urls>", "localhost", "bad_host.com", "-x.com", "a..b.com"]);

    [Fact]
    public void AllowlistReducesToPlainHostnames() => Assert.Equal(["cdn.example.com", "api.example.org"], Hosts);

    /// <summary>
    /// wallpaper.invalid is the package's origin, matched in any case but blocked with a port or
    /// user info; an allowlisted host also admits its subdomains over http, https and wss, but not
    /// evilcdn.example.com nor the parent example.com.
    /// </summary>
    [Theory]
    [InlineData("https://wallpaper.invalid/", WebPolicy.Decision.ServePackage)]
    [InlineData("https://WALLPAPER.invalid/js/app.js?v=2", WebPolicy.Decision.ServePackage)]
    [InlineData("https://wallpaper.invalid:8443/app.js", WebPolicy.Decision.Block)]
    [InlineData("https://user@wallpaper.invalid/app.js", WebPolicy.Decision.Block)]
    [InlineData("blob:https://wallpaper.invalid/1234", WebPolicy.Decision.Allow)]
    [InlineData("https://cdn.example.com/lib.js", WebPolicy.Decision.Allow)]
    [InlineData("wss://live.cdn.example.com/feed", WebPolicy.Decision.Allow)]
    [InlineData("http://API.example.org/x", WebPolicy.Decision.Allow)]
    [InlineData("https://evilcdn.example.com/", WebPolicy.Decision.Block)]
    [InlineData("https://user:pw@cdn.example.com/", WebPolicy.Decision.Block)]
    [InlineData("https://example.com/", WebPolicy.Decision.Block)]
    [InlineData("file:///C:/Windows/win.ini", WebPolicy.Decision.Block)]
    [InlineData("not a url", WebPolicy.Decision.Block)]
    public void RequestsAreServedAllowedOrBlocked(string url, WebPolicy.Decision decision) =>
        Assert.Equal(decision, WebPolicy.Classify(url, Hosts));

    [Fact]
    public void FramesWithNoHostsStayInsideThePackage()
    {
        // WebWallpaper's frame filter passes an empty host list.
        Assert.Equal([ServePackage, Allow, Block], new[] { "https://wallpaper.invalid/f.html", "about:blank", "https://cdn.example.com/" }
            .Select(u => WebPolicy.Classify(u, [])));
    }

    [Fact]
    public void PackageFilesAreFoundAndTyped()
    {
        // The root maps to the entry; otherwise the path is percent-decoded, loses query and
        // fragment, has "a/.." resolved and keeps its case.
        Assert.Equal("content/index.html", WebPolicy.PackagePath("https://wallpaper.invalid/", "content/index.html"));
        Assert.Equal("img/my file.PNG", WebPolicy.PackagePath("https://wallpaper.invalid/img/my%20file.PNG?x=1#y", "e"));
        Assert.Equal("x.js", WebPolicy.PackagePath("https://wallpaper.invalid/a/../x.js", "e"));
        Assert.Null(WebPolicy.PackagePath("not a url", "e"));
        // Extension case is ignored, and no extension or an unlisted one such as .exe gives
        // application/octet-stream.
        Assert.Equal(["image/png", "text/javascript", "application/wasm", "application/octet-stream", "application/octet-stream"],
            new[] { "img/my file.PNG", "app.mjs", "m.wasm", "noext", "x.exe" }.Select(WebPolicy.Mime));
    }

    [Fact]
    public void ContentSecurityPolicyCarriesTheAllowlist()
    {
        var csp = WebPolicy.ContentSecurityPolicy(["cdn.example.com"]);
        // Each host appears under http, https, ws and wss, then again in its *. subdomain form.
        Assert.StartsWith("default-src 'self' 'unsafe-inline' 'unsafe-eval' data: blob: http://cdn.example.com https://cdn.example.com ws://cdn.example.com wss://cdn.example.com http://*.cdn.example.com", csp);
        Assert.Contains("; frame-src 'self' data: blob:; object-src 'none'; base-uri 'self'; form-action 'none'", csp);
        // With no hosts only 'self', data and blob remain, and connect-src is written out.
        Assert.Equal(
            "default-src 'self' 'unsafe-inline' 'unsafe-eval' data: blob:; connect-src 'self' data: blob:; frame-src 'self' data: blob:; object-src 'none'; base-uri 'self'; form-action 'none'",
            WebPolicy.ContentSecurityPolicy([]));
    }

    [Fact]
    public void ConfigReachesThePageAsSortedJson()
    {
        var values = new Dictionary<string, ConfigValue>
        {
            ["speed"] = new ConfigValue.Float(1.5), ["bad"] = new ConfigValue.Float(double.NaN), ["on"] = new ConfigValue.Bool(true),
            ["tint"] = new ConfigValue.Color("#FF0000"), ["Mode"] = new ConfigValue.Choice("say \"hi\""),
        };
        var json = WebPolicy.ConfigJson(values);

        Assert.Equal("""{"Mode":"say \u0022hi\u0022","bad":0,"on":true,"speed":1.5,"tint":"#FF0000"}""", json);
    }
}
