namespace Cyvevio.Core.Web;

using System.Text.Json;

/// <summary>
/// The embedded-web stack's allowlist + renderer bridge.
///
/// The package is served over a virtual HTTPS origin. One navigation filter acts as
/// the egress control: requests inside this origin are served from the package, the
/// declared allowlist is a set of hostnames, and anything else is blocked —
/// including websocket schemes.
///
/// Pure policy — no WebView2 reference, no IO.
/// </summary>
public static class WebPolicy
{
    public const string Origin = "https://wallpaper.invalid";
    public const string OriginHost = "wallpaper.invalid";

    /// <summary>
    /// Media pausing: <c>__lwMedia(suspend)</c> pauses every playing media element
    /// and records WHICH ones were playing, so resume restores exactly that state —
    /// a video that was already paused stays paused.
    /// </summary>
    public const string MediaScript = "(() => {\n" +
        "  let held = [];\n" +
        "  window.__lwMedia = (suspend) => {\n" +
        "    if (suspend) {\n" +
        "      held = Array.from(document.querySelectorAll('video,audio')).filter(m => !m.paused);\n" +
        "      held.forEach(m => m.pause());\n" +
        "    } else {\n" +
        "      held.forEach(m => { try { m.play(); } catch {} });\n" +
        "      held = [];\n" +
        "    }\n" +
        "  };\n" +
        "})();";

    /// <summary>
    /// The wallpaper's console forwarded to the host: console errors and warnings,
    /// uncaught errors and unhandled promise rejections are posted as
    /// <c>"level text"</c> messages through the WebView bridge.
    /// </summary>
    public const string ConsoleScript = "(() => {\n" +
        "  const post = (level, args) => {\n" +
        "    try {\n" +
        "      const text = Array.from(args).map(a => {\n" +
        "        if (a && a.stack) return a.stack;\n" +
        "        if (a instanceof Error) return a.name + ': ' + a.message;\n" +
        "        try { return JSON.stringify(a); } catch { return String(a); }\n" +
        "      }).join(' ');\n" +
        "      window.chrome?.webview?.postMessage(level + ' ' + text);\n" +
        "    } catch {}\n" +
        "  };\n" +
        "  const origError = console.error, origWarn = console.warn;\n" +
        "  console.error = (...a) => { post('error', a); origError.apply(console, a); };\n" +
        "  console.warn  = (...a) => { post('warn',  a); origWarn.apply(console, a);  };\n" +
        "  addEventListener('error', e => post('error', [e.message + ' @ ' + (e.filename||'?') + ':' + (e.lineno||'?')]));\n" +
        "  addEventListener('unhandledrejection', e => post('error', ['unhandled rejection: ' + (e.reason?.message || e.reason)]));\n" +
        "})();";

    /// <summary>
    /// One allowlist entry reduced to the hostname the filter matches: bare hosts and
    /// <c>*.host</c> wildcards collapse to the same <c>host</c> form. Null for entries
    /// that are not valid hostnames (e.g. <c>&lt;all_urls&gt;</c>).
    /// </summary>
    public static string AllowlistHost(string entry)
    {
        // Only spaces are trimmed, so tabs or newlines survive and then fail the character check
        // below, which returns null.
        string e = entry.Trim(' ').ToLowerInvariant();
        // A wildcard reduces to its base host, because Classify already admits subdomains of any
        // listed host.
        if (e.StartsWith("*.", StringComparison.Ordinal)) e = e[2..];
        string[] labels = e.Split('.');
        // 253 is the DNS name limit. Requiring two labels rejects bare names such as "localhost",
        // so every kept entry is dotted.
        if (e.Length == 0 || e.Length > 253 || labels.Length < 2) return null;
        foreach (string l in labels)
        {
            // A label must be 1 to 63 characters and may not start or end with a hyphen. An empty
            // label, as from "a..b" or a trailing dot, rejects the whole entry.
            if (l.Length is 0 or > 63 || l[0] == '-' || l[^1] == '-') return null;
            // Only ASCII letters, digits and hyphens pass, so Unicode hosts must already be in
            // punycode form to be allowed.
            if (!l.All(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '-'))
                return null;
        }
        return e;
    }

    /// <summary>The filterable hosts from a raw allowlist.</summary>
    public static IReadOnlyList<string> Hosts(IEnumerable<string> allowlist) =>
        (allowlist ?? []).Select(AllowlistHost).OfType<string>().Distinct().ToList();

    public enum Decision { ServePackage, Allow, Block }

    /// <summary>
    /// The whole egress policy for one navigation/request URI, given the declared
    /// allowlist hosts (already host-normalised):
    ///   • the virtual origin          → serve from the package
    ///   • data:/blob:/about:          → allow (inline content, object URLs)
    ///   • declared host — exact or subdomain, websocket schemes included → allow
    ///   • anything else (file://, javascript:, unlisted hosts) → block
    /// Pure over (url, hosts); no IO.
    /// </summary>
    public static Decision Classify(string url, IReadOnlyList<string> hosts)
    {
        // Unparseable or relative input is blocked outright, so a malformed URL can never slip
        // past the allowlist.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u))
            return Decision.Block;
        switch (u.Scheme)
        {
            // These schemes carry no host, so the allowlist cannot apply to them; they stay
            // allowed for inline content and object URLs.
            case "data" or "blob" or "about":
                return Decision.Allow;
            // The virtual origin only counts on the default port and with no user info; an
            // explicit port or credentials fall through to the host check below, and that blocks
            // them unless the reserved host is listed.
            case "https" when u.IdnHost == OriginHost && u.IsDefaultPort && u.UserInfo.Length == 0:
                return Decision.ServePackage;
            case "http" or "https" or "ws" or "wss":
                // Credentials in the authority are refused even for listed hosts, so a "user@host"
                // form never decides the match.
                if (u.UserInfo.Length > 0) return Decision.Block;
                string host = u.IdnHost.ToLowerInvariant();
                // The leading dot keeps "evilexample.com" from matching "example.com" while still
                // admitting "cdn.example.com". Both sides are lower-case: AllowlistHost lowers the
                // entries, and this line lowers the request host.
                return hosts.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal))
                    ? Decision.Allow
                    : Decision.Block;
            // Every other scheme (file, javascript, ftp and the rest) lands here and is blocked.
            default:
                return Decision.Block;
        }
    }

    /// <summary>
    /// Package-relative path for a virtual-origin URL — the entry document for the
    /// root — or null when the URL does not parse.
    /// </summary>
    public static string PackagePath(string url, string entryName)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u))
            return null;
        // The path is unescaped so a request for "my%20file.png" maps to "my file.png" in the
        // package. Dot segments are already collapsed by Uri parsing.
        string p = Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/');
        // The root "/" trims to empty, which is served as the entry document.
        return p.Length == 0 ? entryName : p;
    }

    /// <summary>
    /// The injected Content-Security-Policy for served documents: the same allowlist
    /// as the navigation filter, for subresources the host never sees individually.
    /// Deterministically assembled.
    /// </summary>
    public static string ContentSecurityPolicy(IReadOnlyList<string> hosts)
    {
        string net = string.Join(' ', hosts.SelectMany(h =>
            new[] { $"http://{h}", $"https://{h}", $"ws://{h}", $"wss://{h}",
                    $"http://*.{h}", $"https://*.{h}", $"ws://*.{h}", $"wss://*.{h}" }));
        // With no hosts the string is empty, so no stray space follows "blob:".
        string extra = net.Length > 0 ? " " + net : "";
        // Frames get no allowlisted hosts and forms may post nowhere, so embedded pages and form
        // posts can only stay inside the package.
        return $"default-src 'self' 'unsafe-inline' 'unsafe-eval' data: blob:{extra}; " +
               $"connect-src 'self' data: blob:{extra}; " +
               $"frame-src 'self' data: blob:; object-src 'none'; base-uri 'self'; form-action 'none'";
    }

    /// <summary>
    /// Unknown or missing extensions fall back to octet-stream rather than letting the browser
    /// guess.
    /// </summary>
    public static string Mime(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html",
        ".mjs" or ".js" => "text/javascript",
        ".css" => "text/css",
        ".json" => "application/json",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".mp4" or ".m4v" => "video/mp4",
        ".wasm" => "application/wasm",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// The values injected as <c>window.LiveWallpaper.config</c>. Keys are sorted and
    /// written explicitly, so the output is deterministic.
    /// </summary>
    public static string ConfigJson(
        IReadOnlyDictionary<string, Cyvevio.Core.Config.ConfigValue> values)
    {
        var o = new System.Text.StringBuilder("{");
        bool first = true;
        // An ordinal key order makes equal settings always produce byte-identical JSON.
        foreach (string key in values.Keys.Order(StringComparer.Ordinal))
        {
            if (!first) o.Append(',');
            first = false;
            o.Append(JsonSerializer.Serialize(key)).Append(':');
            o.Append(values[key] switch
            {
                Cyvevio.Core.Config.ConfigValue.Float f => double.IsFinite(f.Value)
                    ? f.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "0",
                Cyvevio.Core.Config.ConfigValue.Bool b => b.Value ? "true" : "false",
                Cyvevio.Core.Config.ConfigValue.Color c => JsonSerializer.Serialize(c.Hex),
                Cyvevio.Core.Config.ConfigValue.Choice ch => JsonSerializer.Serialize(ch.Option),
                _ => "null",
            });
        }
        return o.Append('}').ToString();
    }

    /// <summary>
    /// The renderer-owned rAF throttle: all of the page's animation frames coalesce
    /// to one native frame per interval, rAF callbacks are parked in JS while paused,
    /// and cancelAnimationFrame stays exact. <c>__lwPacing(fps, paused)</c> updates
    /// the interval and pause state afterwards.
    /// </summary>
    public static string FramePacingScript(int fps, bool paused) =>
        $"(() => {{\n" +
        $"  const nativeRAF = window.requestAnimationFrame.bind(window);\n" +
        $"  const nativeCancel = window.cancelAnimationFrame.bind(window);\n" +
        $"  let interval = 1000 / {Math.Max(1, fps)}, paused = {(paused ? "true" : "false")};\n" +
        $"  let queue = new Map(), nextId = 1, last = 0, nativeId = 0;\n" +
        $"  const tick = (ts) => {{\n" +
        $"    nativeId = 0;\n" +
        $"    if (paused || queue.size === 0) return;\n" +
        $"    if (last && ts - last < interval * 0.9) {{ nativeId = nativeRAF(tick); return; }}\n" +
        $"    last = ts;\n" +
        $"    const run = queue; queue = new Map();\n" +
        $"    for (const cb of run.values()) {{ try {{ cb(ts); }} catch (e) {{ setTimeout(() => {{ throw e; }}); }} }}\n" +
        $"  }};\n" +
        $"  const ensure = () => {{ if (!nativeId && !paused && queue.size) nativeId = nativeRAF(tick); }};\n" +
        $"  window.requestAnimationFrame = (cb) => {{ const id = nextId++; queue.set(id, cb); ensure(); return id; }};\n" +
        $"  window.cancelAnimationFrame = (id) => {{\n" +
        $"    queue.delete(id);\n" +
        $"    if (queue.size === 0 && nativeId) {{ nativeCancel(nativeId); nativeId = 0; }}\n" +
        $"  }};\n" +
        $"  window.__lwPacing = (fps, p) => {{ interval = 1000 / Math.max(1, fps); paused = p; ensure(); }};\n" +
        $"}})();";

    /// <summary>Injection script: the document adopts exactly the bridge values.</summary>
    public static string ConfigInjection(string configJson) =>
        "window.LiveWallpaper=window.LiveWallpaper||{};" +
        "window.LiveWallpaper.config=" + configJson + ";";

    /// <summary>Background config updates: the values land on the same node a cold
    /// start would have injected, then any standard handler gets the envelope hook.</summary>
    public static string ConfigUpdate(string configJson) =>
        "window.LiveWallpaper&&(window.LiveWallpaper.config=" + configJson +
        ",window.LiveWallpaper.onConfig&&window.LiveWallpaper.onConfig(window.LiveWallpaper.config));";

    /// <summary>Background fps/pause push: wired onto the injected pacing script.</summary>
    public static string PacingUpdate(int fps, bool paused) =>
        $"window.__lwPacing&&window.__lwPacing({Math.Max(1, fps)},{(paused ? "true" : "false")});";

    /// <summary>
    /// System now-playing push — the envelope lands on
    /// <c>window.LiveWallpaper.nowPlaying</c>, then the handler hook runs.
    /// <paramref name="json"/> is the canonical JSON as-is.
    /// </summary>
    public static string NowPlayingUpdate(string json) =>
        "window.LiveWallpaper&&(window.LiveWallpaper.nowPlaying=" + json +
        ",window.LiveWallpaper.onNowPlaying&&window.LiveWallpaper.onNowPlaying(window.LiveWallpaper.nowPlaying));";

    /// <summary>
    /// Pointer push — the cursor's position, or null when there is no position;
    /// then the <c>onPointer</c> handler hook runs.
    /// </summary>
    public static string PointerUpdate(int? x, int? y, bool inside) => x is int px
        ? $"window.LiveWallpaper&&(window.LiveWallpaper.pointer={{x:{px},y:{y},inside:{(inside ? "true" : "false")}}}," +
          $"window.LiveWallpaper.onPointer&&window.LiveWallpaper.onPointer(window.LiveWallpaper.pointer));"
        : "window.LiveWallpaper&&(window.LiveWallpaper.pointer=null," +
          "window.LiveWallpaper.onPointer&&window.LiveWallpaper.onPointer(null));";
}
