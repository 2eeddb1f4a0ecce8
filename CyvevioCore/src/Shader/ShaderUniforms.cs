using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using Cyvevio.Core.Config;

namespace Cyvevio.Core.Shader;

/// <summary>
/// The uniform block a shader reads at <c>register(b0)</c>. Uploaded whole (240 bytes, the most
/// the renderer accepts at b0), so the C# layout is the HLSL layout byte for byte:
/// <code>
/// struct Uniforms
/// {
///     float2 resolution; //  0: target size in pixels
///     float  time;       //  8: seconds
///     // 12: the wallpaper's config parameters, in manifest order
/// };
/// cbuffer CyvevioUniforms : register(b0) { Uniforms u; };
/// </code>
/// <see cref="Apply"/> lays the parameters out from byte 12 the way HLSL packs them: a float,
/// int or bool parameter takes one float (bool is 0 or 1, a choice is the index of its option),
/// a color takes a <c>float4</c> (r, g, b, 1) that starts on the next 16-byte boundary when it
/// would straddle one. So <c>float speed; float4 tint;</c> puts speed at 12 and tint at 16.
/// Parameters past the 32 floats of room are left out.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = ByteSize)]
public struct ShaderUniforms
{
    /// <summary>Byte width of the b0 constant buffer.</summary>
    public const int ByteSize = 240;

    public Vector2 Resolution;
    public float Time;
    public CustomSlots Custom;

    /// <summary>Writes each parameter's value (its default when <paramref name="values"/> lacks
    /// it) into the slots after <see cref="Time"/>, in schema order.</summary>
    public void Apply(IReadOnlyDictionary<string, ConfigValue> values, IReadOnlyList<ConfigParameter> schema)
    {
        // Slot i sits at byte 12 + 4i, so an HLSL register starts where (i + 3) % 4 == 0.
        var slot = 0;
        foreach (var p in schema)
        {
            float[] floats = (values.TryGetValue(p.Key, out var v) ? v : p.DefaultValue) switch
            {
                ConfigValue.Float f => [(float)f.Value],
                ConfigValue.Bool b => [b.Value ? 1 : 0],
                ConfigValue.Choice o when p.Kind is ConfigKind.Choice c => [Math.Max(0, c.Options.ToList().IndexOf(o.Option))],
                ConfigValue.Color c when Rgb(c.Hex) is { } rgb => [rgb.X, rgb.Y, rgb.Z, 1],
                ConfigValue.Color => [0, 0, 0, 1],
                _ => [0],
            };
            if (floats.Length == 4) slot += (4 - (slot + 3) % 4) % 4;
            if (slot + floats.Length > 32) break;
            foreach (var f in floats) Custom[slot++] = f;
        }
    }

    /// <summary>The block as uploaded to b0: exactly <see cref="ByteSize"/> bytes.</summary>
    public byte[] ToBytes() => MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref this, 1)).ToArray();

    /// <summary>
    /// "#RRGGBB" (the '#' optional, any case) as 0..1 components; null when it isn't a color.
    /// </summary>
    public static Vector3? Rgb(string? hex)
    {
        var s = hex?.Trim();
        if (s is null) return null;
        if (s.StartsWith('#')) s = s[1..];
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            return null;
        return new Vector3((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
    }
}
