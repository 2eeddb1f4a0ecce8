using System.Numerics;
using System.Runtime.InteropServices;

namespace Cyvevio.Core.Shader;

/// <summary>
/// The audio block a reactive shader reads at <c>register(b1)</c>, one per frame from
/// <see cref="Audio.AudioAnalyzer.Update"/>. Uploaded whole (192 bytes, the most the renderer
/// accepts at b1), so the C# layout below is the HLSL layout byte for byte:
/// <code>
/// cbuffer CyvevioAudio : register(b1)
/// {
///     float4 bands[8];   //   0: the 32 log bands 0..1, band i = bands[i / 4][i % 4]
///     float4 levels;     // 128: x = bands 0-4 (bass), y = 5-17 (mids), z = 18-31 (highs), w = all
///     float  beat;       // 144: 1 on a beat, then decays
///     float  bassTime;   // 148: clocks in seconds that slow down in silence
///     float  levelTime;  // 152
///     float  midTime;    // 156
///     float4 beatAges;   // 160: seconds since the last 4 beats, x = newest, capped at 9
///     float  active;     // 176: activity envelope 0..1, 0 after 2 s of silence
/// };                     // 180 bytes used, padded to 192
/// </code>
/// Declare the bands as <c>float4 bands[8]</c>: <c>float bands[32]</c> puts every element in its
/// own 16-byte register and takes 512 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = ByteSize)]
public struct AudioUniforms
{
    /// <summary>Byte width of the b1 constant buffer.</summary>
    public const int ByteSize = 192;

    public Bands Bands;
    public Vector4 Levels;
    public float Beat;
    public float BassTime;
    public float LevelTime;
    public float MidTime;
    public Vector4 BeatAges;
    public float Active;

    /// <summary>The block as uploaded to b1: exactly <see cref="ByteSize"/> bytes.</summary>
    public byte[] ToBytes() => MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref this, 1)).ToArray();
}
