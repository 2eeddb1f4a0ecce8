/*
 * Drives an AudioAnalyzer with synthetic sine tones and silence, frame by frame, and checks the
 * uniforms it returns: band levels, overall levels, activity, the per-band clocks, beat flags and
 * ages, and the scrolling history. Each test builds a fresh analyzer and passes one time variable
 * by reference through Play, so successive Play calls continue a single timeline rather than
 * restarting at zero.
 */
using Cyvevio.Core.Audio;
using Cyvevio.Core.Shader;

namespace Cyvevio.Core.Tests;

/// <summary>Audio analysis: what a reactive shader receives for tones, beats and silence.</summary>
public class AudioAnalyzerTests
{
    /// <summary>
    /// Sample rate in Hz, used both to size the generated buffers and as the rate passed to Ingest.
    /// </summary>
    const double Rate = 48_000;

    /// <summary>
    /// Takes Rate * seconds samples, so 1/60 s gives 800 samples. Phase comes from the absolute
    /// time start + i / Rate, so consecutive chunks join without a phase jump.
    /// </summary>
    static float[] Sine(double hz, double seconds, double start) =>
        Enumerable.Range(0, (int)(Rate * seconds)).Select(i => (float)Math.Sin(2 * Math.PI * hz * (start + i / Rate))).ToArray();

    /// <summary>Plays audio (or silence, with no tone) at 60 frames a second, as the capture thread and renderer would.</summary>
    static AudioUniforms Play(AudioAnalyzer a, ref double t, double seconds, double? hz)
    {
        AudioUniforms last = default;
        // The 1e-9 slack absorbs rounding in the repeated 1/60 additions, so 0.5 s runs exactly 30
        // frames. On exit, t sits just past the last frame, ready for the next call.
        for (var end = t + seconds; t < end - 1e-9; t += 1 / 60.0)
        {
            // With no tone, nothing is ingested at all, so silence here means no samples arrive,
            // not zero-valued samples.
            if (hz is { } f) a.Ingest(Sine(f, 1 / 60.0, t), Rate);
            // Update runs every frame, whether or not audio arrived, and only the last frame's
            // uniforms are returned.
            last = a.Update(t);
        }
        return last;
    }

    /// <summary>
    /// Copies the 32 bands into an array so that ranges, Min and Max can be applied.
    /// </summary>
    static float[] Bands(AudioUniforms u) => [.. Enumerable.Range(0, 32).Select(i => u.Bands[i])];

    [Fact]
    public void TonesLightTheirBandsAndSilenceFadesEverything()
    {
        var a = new AudioAnalyzer();
        double t = 0;

        // A 60 Hz tone must fill bands 2 to 5 and leave band 16 and above near zero. Levels.X must
        // be high and Levels.Z near zero; the 5000 Hz check below shows Z following the high end.
        var bass = Play(a, ref t, 0.5, 60);
        Assert.InRange(Bands(bass)[2..6].Min(), 0.9f, 1f);
        Assert.InRange(Bands(bass)[16..].Max(), 0f, 0.01f);
        Assert.True(bass.Levels.X > 0.8f && bass.Levels.Z < 0.01f && bass.Levels.W > 0.2f, bass.Levels.ToString());
        Assert.True(bass.Active > 0.5f);

        var high = Play(a, ref t, 0.5, 5000);
        Assert.InRange(Bands(high)[26], 0.9f, 1f);
        Assert.InRange(Bands(high)[..12].Max(), 0f, 0.1f);
        Assert.True(high.Levels.Z > high.Levels.X);

        // Three seconds of silence must push every band under 1e-6 but only bring Active below
        // 0.3. A further three seconds takes it under 0.01, so activity fades over seconds.
        var quiet = Play(a, ref t, 3, null);
        Assert.InRange(Bands(quiet).Max(), 0f, 1e-6f);
        Assert.InRange(quiet.Active, 0f, 0.3f);
        Assert.InRange(Play(a, ref t, 3, null).Active, 0f, 0.01f);
    }

    [Fact]
    public void ClocksSlowDownInSilence()
    {
        var a = new AudioAnalyzer();
        double t = 0;
        // The first silent second lets the analyzer settle. The second measures idle clock rates:
        // about 0.1 per second for BassTime, 0.2 for LevelTime and 0.05 for MidTime. A loud second
        // must then push BassTime more than five times further.
        var start = Play(a, ref t, 1, null);
        var silent = Play(a, ref t, 1, null);
        var loud = Play(a, ref t, 1, 60);

        Assert.InRange(silent.BassTime - start.BassTime, 0.09f, 0.11f);
        Assert.InRange(silent.LevelTime - start.LevelTime, 0.19f, 0.21f);
        Assert.InRange(silent.MidTime - start.MidTime, 0.04f, 0.06f);
        Assert.True(loud.BassTime - silent.BassTime > 5 * (silent.BassTime - start.BassTime));
        // Reads closer together than 4 ms return the same frame.
        Assert.Equal(loud.BassTime, a.Update(t - 1 / 60.0 + 0.003).BassTime);
    }

    [Fact]
    public void BeatsFireOnBassOnsetsAndAgeUpToNine()
    {
        var a = new AudioAnalyzer();
        double t = 0;
        // Before any sound, all four beat ages sit at the cap of 9.
        Assert.Equal(new(9, 9, 9, 9), Play(a, ref t, 1, null).BeatAges);

        // A single frame of 60 Hz after a second of silence counts as an onset: Beat is 1 and the
        // newest age X is 0.
        a.Ingest(Sine(60, 1 / 60.0, t), Rate);
        var onset = a.Update(t);
        t += 1 / 60.0;
        Assert.Equal(1f, onset.Beat);
        Assert.Equal(0f, onset.BeatAges.X);

        // Twelve more frames of steady tone and then a second of silence separate the two onsets.
        Play(a, ref t, 0.2, 60);
        var afterFirst = Play(a, ref t, 1, null);
        Assert.InRange(afterFirst.Beat, 0f, 0.01f);
        a.Ingest(Sine(60, 1 / 60.0, t), Rate);
        var second = a.Update(t);
        Assert.Equal(1f, second.Beat);
        Assert.Equal(0f, second.BeatAges.X);
        // The earlier beat has shifted to Y, aged 1/60 + 0.2 + 1 ≈ 1.22 s. Z and W are still 9, so
        // the steady 0.2 s of tone added no beats.
        Assert.InRange(second.BeatAges.Y, 1.1f, 1.3f);
        Assert.Equal((9f, 9f), (second.BeatAges.Z, second.BeatAges.W));
        t += 1 / 60.0;

        // Ten seconds of silence clamps the newest age at 9.
        Assert.Equal(9f, Play(a, ref t, 10, null).BeatAges.X);
    }

    [Fact]
    public void HistoryHoldsTheNewestRowFirst()
    {
        var a = new AudioAnalyzer();
        double t = 0;
        Play(a, ref t, 0.5, 60);
        Play(a, ref t, 0.5, null);
        // The history is row-major with 32 bands per row and row 0 the newest; this test reads
        // band 3 from each row.
        var history = new float[AudioAnalyzer.HistoryRows * 32];
        a.CopyHistory(history);

        var band3 = Enumerable.Range(0, AudioAnalyzer.HistoryRows).Select(row => history[row * 32 + 3]).ToArray();
        // After half a second of silence, the newest row of band 3 must already be low.
        Assert.True(band3[0] < 0.1f, $"newest {band3[0]}");
        Assert.True(band3[..32].Max() > 0.9f);   // a second ago, at 32 rows a second
        Assert.Equal(0f, band3[^1]);             // older than anything played
    }
}
