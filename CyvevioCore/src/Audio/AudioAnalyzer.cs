using System.Numerics;
using Cyvevio.Core.Shader;

namespace Cyvevio.Core.Audio;

/// <summary>
/// Analisador de áudio para wallpapers reativos. Recebe PCM float já
/// mixado em mono e entrega, a cada quadro, os 9 sinais canônicos
/// (AudioUniforms): espectro logarítmico de 32 bandas, pulso de baixo
/// (beat + histórico de 4 picos), níveis amortecidos, 3 relógios que
/// desaceleram em silêncio (baixo/nível/médio) e o envelope de atividade.
/// Portado do analisador da v1, sem dependências.
/// </summary>
public sealed class AudioAnalyzer
{
    public const int FftSize = 2048;
    public const int HistoryRows = 64;
    private const int BandCount = 32;
    private const double HistoryRate = 32; // linhas/s do histórico (a v1 gravava 32/s)
    private const int RingCapacity = 1 << 14; // frames mono

    // Anel fixo, alocado uma vez.
    private readonly float[] _ring = new float[RingCapacity];
    private long _written;               // monotônico
    /// <summary>
    /// The rate is kept as long bits so the audio thread and Update can swap a double atomically
    /// through Interlocked.
    /// </summary>
    private long _rateBits = BitConverter.DoubleToInt64Bits(48_000);

    // Buffers da FFT (alocados uma vez).
    private readonly double[] _re = new double[FftSize];
    private readonly double[] _im = new double[FftSize];
    private readonly float[] _mags = new float[FftSize / 2];
    private readonly float[] _raw = new float[BandCount];
    private readonly float[] _smooth = new float[BandCount];
    private readonly float[] _history = new float[HistoryRows * BandCount];
    private int _historyHead;
    private double _historyClock;

    // Estado do Update.
    private AudioUniforms _out = new();
    private double? _lastUpdate;
    private long _lastWritten;
    private float _bassEma;
    private double _lastBeat = -1;
    private double _lastLoud = -10;
    private double _bassTime;
    private double _levelTime;
    private double _midTime;
    private readonly double[] _ages = { 9, 9, 9, 9 };

    // Ganho manual (dB), somado ao nível de cada banda antes da normalização.
    public float GainDb { get; set; }

    // Janela de Hann com o fator 0,8164966 = 1/sqrt(1,5) que repoe a
    // energia perdida ao achatar o sinal (o mesmo da v1).
    private static readonly float[] Window = MakeWindow();

    private static float[] MakeWindow()
    {
        var w = new float[FftSize];
        for (var i = 0; i < FftSize; i++)
            w[i] = (float)(0.8164966 * (1 - Math.Cos(2 * Math.PI * i / FftSize)));
        return w;
    }

    /// <summary>Acrescenta frames mono ao anel circular (best-effort: se a
    /// escrita bate de frente com a leitura, os frames recentes podem se misturar
    /// sem consequência para um espectro de ~43 ms).</summary>
    public void Ingest(ReadOnlySpan<float> frames, double sampleRate)
    {
        var pos = Volatile.Read(ref _written);
        for (var i = 0; i < frames.Length; i++)
            _ring[(pos + i) & (RingCapacity - 1)] = frames[i];
        Interlocked.Exchange(ref _rateBits, BitConverter.DoubleToInt64Bits(sampleRate));
        Volatile.Write(ref _written, pos + frames.Length);
    }

    /// <summary>Analisa o último bloquinho de áudio e avança os amortecimentos
    /// até `now` (relógio do host, em segundos).</summary>
    public AudioUniforms Update(double now)
    {
        // Mesma taxa da v1 (250 Hz); atualiza sob demanda a qualquer leitura.
        if (_lastUpdate is { } last && now - last < 0.004) return _out;
        // dt is clamped to 0..0.1 s, so a long pause or a clock going backwards can't overshoot
        // the smoothing; the first call gets dt = 0.
        var dt = (float)Math.Min(0.1, Math.Max(0, now - (_lastUpdate ?? now)));
        _lastUpdate = now;

        var total = Volatile.Read(ref _written);
        // Comparing the write counter detects new audio; with none, the raw bands are zeroed and
        // the smoothed ones decay on release.
        var fresh = total != _lastWritten; // chegou áudio: segue o espectro;
        _lastWritten = total;              // senão, ele cai a zero junto do visual
        if (fresh)
            AnalyzeSpectrum(total);
        else
            Array.Clear(_raw);

        // Attack rápido, release lento (como no shader de debug da v1).
        var attack = 1 - MathF.Exp(-dt * 90f);
        var release = 1 - MathF.Exp(-dt * 7f);
        for (var i = 0; i < BandCount; i++)
        {
            var cur = _smooth[i];
            var target = _raw[i];
            _smooth[i] = cur + (target - cur) * (target > cur ? attack : release);
            _out.Bands[i] = _smooth[i];
        }

        // Níveis amortecidos da janela.
        _out.Levels = new Vector4(Mean(_smooth, 0, 5), Mean(_smooth, 5, 18),
                                  Mean(_smooth, 18, BandCount), Mean(_smooth, 0, BandCount));

        // Batida: bandas graves acima do EMA (tau 230 ms).
        var bass = Mean(_raw, 0, 4);
        // The beat is tested against the EMA before it is updated, so the current bass doesn't
        // raise its own threshold; 0.25 s caps beats at 4 per second.
        var beat = bass - _bassEma > 0.12f && bass > 0.15f && now - _lastBeat > 0.25;
        _bassEma += (bass - _bassEma) * (1 - MathF.Exp(-dt / 0.23f));
        if (beat) _lastBeat = now;
        _out.Beat = beat ? 1f : _out.Beat * MathF.Exp(-dt * 6f);

        // Relógios amortecidos pelo nível: na pausa viram câmera lenta.
        var d = (double)dt;
        _bassTime += d * (0.1f + _out.Levels.X);
        _levelTime += d * (0.2f + _out.Levels.W);
        _midTime += d * (0.05f + _out.Levels.Y);
        _out.BassTime = (float)_bassTime;
        _out.LevelTime = (float)_levelTime;
        _out.MidTime = (float)_midTime;

        // Picos de batida: idades em segundos (teto de 9 s).
        for (var i = 0; i < 4; i++) _ages[i] = Math.Min(9.0, _ages[i] + d);
        if (beat)
        {
            // The ages shift from oldest to newest so no value is overwritten before it moves;
            // slot 0 is the newest beat.
            _ages[3] = _ages[2];
            _ages[2] = _ages[1];
            _ages[1] = _ages[0];
            _ages[0] = 0.0;
        }
        _out.BeatAges = new Vector4((float)_ages[0], (float)_ages[1], (float)_ages[2], (float)_ages[3]);

        // Atividade: 1 enquanto houver som; 2 s em silêncio zera a envoltória.
        if (_out.Levels.W > 0.01f) _lastLoud = now;
        var activeTarget = now - _lastLoud < 2 ? 1f : 0f;
        _out.Active += (activeTarget - _out.Active) * MathF.Min(1, dt * 2); // tau 0,5 s

        // Histórico de 64 linhas a 32 Hz (2 s de janela).
        _historyClock += d;
        // The remainder is kept so rows average 32 per second, but at most one row is written per
        // call even after a long gap.
        if (_historyClock >= 1.0 / HistoryRate)
        {
            _historyClock %= 1.0 / HistoryRate;
            // The head moves backwards, so row 0 read from the head is always the newest line.
            _historyHead = (_historyHead + HistoryRows - 1) % HistoryRows;
            Array.Copy(_smooth, 0, _history, _historyHead * BandCount, BandCount);
        }

        return _out;
    }

    /// <summary>Copia o histórico em ordem temporal para o buffer de Snapshot
    /// (dst[linha * BandCount + banda], mais recente na linha 0).</summary>
    public void CopyHistory(Span<float> dst)
    {
        // Only as many rows as fit whole in dst are copied; a dst shorter than one band row copies
        // nothing.
        for (var row = 0; row < Math.Min(HistoryRows, dst.Length / BandCount); row++)
            _history.AsSpan((_historyHead + row) % HistoryRows * BandCount, BandCount)
                .CopyTo(dst.Slice(row * BandCount, BandCount));
    }

    // --- DSP ---------------------------------------------------------------

    private void AnalyzeSpectrum(long total)
    {
        // Before 2048 frames have arrived, the missing early samples are read as zero instead of
        // wrapping to stale ring data.
        var start = total - FftSize;
        for (var i = 0; i < FftSize; i++)
        {
            _re[i] = start + i >= 0 ? _ring[(start + i) & (RingCapacity - 1)] * Window[i] : 0;
            _im[i] = 0;
        }

        Fft(_re, _im);

        for (var k = 0; k < FftSize / 2; k++)
            _mags[k] = (float)Math.Sqrt(_re[k] * _re[k] + _im[k] * _im[k]);

        var sampleRate = BitConverter.Int64BitsToDouble(Interlocked.Read(ref _rateBits));
        var binHz = sampleRate / FftSize;
        // A Hann-windowed full-scale sine peaks near FftSize/4 in magnitude, so this gain maps it
        // to about 0 dB.
        const float gain = 1f / (FftSize / 4f);

        for (var i = 0; i < BandCount; i++)
        {
            // 32 bandas logaritmicas de 30 Hz a 16 kHz (taper agudo: 533x em 32 bandas).
            double lo = 30 * Math.Pow(16000.0 / 30, i / (double)BandCount);
            double hi = 30 * Math.Pow(16000.0 / 30, (i + 1) / (double)BandCount);
            // At 48 kHz a bin is 23.4375 Hz; band 0 (30–36.4 Hz) clamps to bins 1..2, so a band
            // always has at least one bin and never reaches DC.
            var b0 = Math.Min(FftSize / 2 - 1, Math.Max(1, (int)(lo / binHz)));
            var b1 = Math.Min(FftSize / 2, Math.Max(b0 + 1, (int)Math.Ceiling(hi / binHz)));

            var peak = 0f;
            for (var b = b0; b < b1; b++) peak = Math.Max(peak, _mags[b]);

            var db = 20 * MathF.Log10(MathF.Max(peak * gain, 1e-9f)) + GainDb;
            var normalized = MathF.Min(1f, MathF.Max(0f, (db + 70f) / 70f)); // -70 dB..0 dB
            // The power 1.6 compresses quiet bands, and the tilt up to 1.8x on the top band lifts
            // the weaker highs before the clamp at 1.
            _raw[i] = MathF.Min(1f, MathF.Pow(normalized, 1.6f) * (1f + i / (float)BandCount * 0.8f));
        }
    }

    private static float Mean(float[] a, int from, int to)
    {
        var sum = 0f;
        for (var i = from; i < to; i++) sum += a[i];
        // from must be less than to, or the division returns NaN or infinity.
        return sum / (to - from);
    }

    /// <summary>FFT radix-2 no lugar (buffers `double` de tamanho potência de 2).</summary>
    private static void Fft(double[] re, double[] im)
    {
        var n = re.Length;

        // Troca de bits (reordenação).
        for (int i = 1, j = 0; i < n; i++)
        {
            // The bit reversal expects n to be a power of two; FftSize 2048 satisfies that.
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (var len = 2; len <= n; len <<= 1)
        {
            var angle = -2 * Math.PI / len;
            var wStepRe = Math.Cos(angle);
            var wStepIm = Math.Sin(angle);
            for (var i = 0; i < n; i += len)
            {
                double wRe = 1, wIm = 0;
                for (var k = 0; k < len / 2; k++)
                {
                    var a = i + k;
                    var b = a + len / 2;
                    var vRe = re[b] * wRe - im[b] * wIm;
                    var vIm = re[b] * wIm + im[b] * wRe;
                    re[b] = re[a] - vRe;
                    im[b] = im[a] - vIm;
                    re[a] += vRe;
                    im[a] += vIm;
                    (wRe, wIm) = (wRe * wStepRe - wIm * wStepIm, wRe * wStepIm + wIm * wStepRe);
                }
            }
        }
    }
}
