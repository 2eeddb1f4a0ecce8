/*
 * Checks the byte layout of the constant buffers the renderer uploads by filling ShaderUniforms
 * and AudioUniforms, calling ToBytes and reading 4-byte floats back at fixed offsets. Shader
 * config values come from Apply over a schema parsed from a minimal manifest, so each shader test
 * covers parsing, defaulting and packing together.
 */
using System.Numerics;
using System.Text;
using Cyvevio.Core.Config;
using Cyvevio.Core.Package;
using Cyvevio.Core.Shader;

namespace Cyvevio.Core.Tests;

/// <summary>Shader (b0) and audio (b1) uniform packing, byte for byte as HLSL reads them.</summary>
public class UniformsTests
{
    /// <summary>
    /// Splices the raw JSON array into the manifest's config field, so a test writes only its
    /// parameter list.
    /// </summary>
    static IReadOnlyList<ConfigParameter> Schema(string config) => Manifest.Parse(Encoding.UTF8.GetBytes($$"""
        { "schemaVersion": 1, "id": "s", "version": "1", "title": "S", "type": "hlsl", "entry": "content/shader.hlsl", "config": {{config}} }
        """)).ConfigSchema();

    static float F(byte[] b, int offset) => BitConverter.ToSingle(b, offset);

    [Fact]
    public void ConfigValuesFollowResolutionAndTimeInHlslPacking()
    {
        // The renderer's own test shader: float2 resolution; float time; float speed; float4 tint; then a bool and a choice.
        var schema = Schema("""
            [ { "key": "speed", "type": "float", "max": 10, "default": 2.5 },
              { "key": "tint", "type": "color", "default": "#FF8000" },
              { "key": "glow", "type": "bool", "default": true },
              { "key": "mode", "type": "choice", "options": ["day", "dusk", "night"], "default": "dusk" } ]
            """);
        var u = new ShaderUniforms { Time = 12 };
        u.Apply(ConfigValue.Defaults(schema), schema);
        u.Resolution = new Vector2(1920, 1080);

        var b = u.ToBytes();

        // 240 bytes is fifteen 16-byte registers. Expected floats: resolution, time, speed at byte
        // 12, tint's red, green and blue plus a fourth component of 1, glow true as 1, and mode
        // "dusk" as its option index 1; everything after float 9 is zero.
        Assert.Equal(240, b.Length);
        Assert.Equal([1920f, 1080f, 12f, 2.5f, 1f, 128 / 255f, 0f, 1f, 1f, 1f],
            Enumerable.Range(0, 10).Select(i => F(b, i * 4)));
        Assert.All(Enumerable.Range(10, 50), i => Assert.Equal(0f, F(b, i * 4)));

        // A value the user set replaces the default; a key missing from the values keeps its default.
        var set = new Dictionary<string, ConfigValue> { ["mode"] = new ConfigValue.Choice("night"), ["glow"] = new ConfigValue.Bool(false) };
        var v = new ShaderUniforms();
        v.Apply(set, schema);
        // Float 8 becomes 0 for glow and float 9 becomes 2, the index of "night", while speed and
        // tint keep their defaults though the dictionary omits them.
        Assert.Equal([2.5f, 1f, 128 / 255f, 0f, 1f, 0f, 2f], Enumerable.Range(3, 7).Select(i => F(v.ToBytes(), i * 4)));
    }

    [Fact]
    public void AColorNeverStraddlesARegisterAndSlotsStopAtThirtyTwo()
    {
        var schema = Schema("""
            [ { "key": "a", "type": "float", "default": 1 }, { "key": "b", "type": "float", "default": 1 },
              { "key": "c", "type": "color", "default": "#0000FF" } ]
            """);
        var u = new ShaderUniforms();
        u.Apply(ConfigValue.Defaults(schema), schema);
        var b = u.ToBytes();
        // a@12, b@16, then c would start at 20 and cross 32: it moves to 32.
        Assert.Equal([1f, 1f, 0f, 0f, 0f, 0f, 0f, 1f, 1f], Enumerable.Range(3, 9).Select(i => F(b, i * 4)));

        var many = Schema("[" + string.Join(",", Enumerable.Range(0, 40).Select(i => $$"""{ "key": "k{{i}}", "type": "float", "max": 100, "default": {{i + 1}} }""")) + "]");
        var m = new ShaderUniforms();
        m.Apply(ConfigValue.Defaults(many), many);
        var mb = m.ToBytes();
        // Slot 31 is at byte 12 + 31 * 4 = 136 and holds k31's default of 32; floats from 35 on
        // are zero, so k32 to k39 are dropped.
        Assert.Equal(32f, F(mb, 12 + 31 * 4));
        Assert.All(Enumerable.Range(35, 25), i => Assert.Equal(0f, F(mb, i * 4)));
    }

    /// <summary>
    /// Only six hex digits parse, with or without '#' and in either case, and 0x80 gives 128/255;
    /// names, the three-digit form and null give null.
    /// </summary>
    [Theory]
    [InlineData("#FF8000", 1f, 128 / 255f, 0f)]
    [InlineData("ff8000", 1f, 128 / 255f, 0f)]
    [InlineData("red", null, null, null)]
    [InlineData("#FFF", null, null, null)]
    [InlineData(null, null, null, null)]
    public void ColorsAreSixHexDigits(string? hex, float? r, float? g, float? b) =>
        Assert.Equal(r is null ? null : new Vector3(r.Value, g!.Value, b!.Value), ShaderUniforms.Rgb(hex));

    [Fact]
    public void AudioBlockMatchesTheDocumentedLayout()
    {
        var a = new AudioUniforms
        {
            Levels = new Vector4(1, 2, 3, 4), Beat = 5, BassTime = 6, LevelTime = 7, MidTime = 8,
            BeatAges = new Vector4(9, 10, 11, 12), Active = 13,
        };
        for (var i = 0; i < 32; i++) a.Bands[i] = 100 + i;

        var b = a.ToBytes();

        // 192 bytes is 48 floats: 32 bands, then Levels, Beat, BassTime, LevelTime, MidTime,
        // BeatAges and Active as floats 32 to 44, holding 1 to 13 in order, and three zero floats
        // of padding.
        Assert.Equal(192, b.Length);
        Assert.Equal(Enumerable.Range(100, 32).Select(i => (float)i), Enumerable.Range(0, 32).Select(i => F(b, i * 4)));
        Assert.Equal(Enumerable.Range(1, 13).Select(i => (float)i), Enumerable.Range(32, 13).Select(i => F(b, i * 4)));
        Assert.All(Enumerable.Range(45, 3), i => Assert.Equal(0f, F(b, i * 4)));
    }
}
