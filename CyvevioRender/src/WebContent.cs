using System;
using System.Collections.Generic;

namespace Cyvevio.Render;

/// <summary>Everything a WebView2 host needs to play one of the web wallpapers.</summary>
/// <param name="EntryName">The file inside the package to load (index.html for Cyvevio.Wallpaper/1).</param>
/// <param name="Read">Reads any file in the package by its path relative to the root.</param>
/// <param name="Allowlist">Relative paths the web assets may be loaded from.</param>
/// <param name="ConfigJson">The manifest's Edit section as JSON ("{}" when it has none).</param>
/// <param name="PointerKey">Input pointer channel ("M:x,y" host cursor, "T:x,y" full-screen touch);
/// null → no pointer support.</param>
public sealed record WebContent(
    string EntryName,
    Func<string, byte[]> Read,
    IReadOnlyList<string> Allowlist,
    string ConfigJson,
    string PointerKey);
