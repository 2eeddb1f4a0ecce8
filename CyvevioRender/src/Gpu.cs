using System.Linq;
using System.Runtime.InteropServices;
using Cyvevio.Core.Shader;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Cyvevio.Render;

/// <summary>
/// Thrown when the device is removed and the presenter must rebuild.
/// </summary>
public sealed class DeviceLostException(string message) : Exception(message);

/// <summary>
/// The GPU side of playback: one D3D11 device, one fullscreen-triangle pipeline, and one set of
/// per-display resources. Everything here runs on the presenter thread that owns the device.
/// </summary>
public sealed class Gpu : IDisposable
{
    internal readonly ID3D11Device Device;
    internal readonly ID3D11DeviceContext Context;
    internal readonly IDXGIFactory2 Factory;
    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11Buffer _uniforms;
    private readonly ID3D11Buffer _audio;
    private readonly ID3D11Buffer _liveAudio;
    private readonly ID3D11Texture2D _history;
    private readonly ID3D11Texture2D _liveHistory;
    private readonly ID3D11ShaderResourceView _historyView;
    private readonly ID3D11ShaderResourceView _liveHistoryView;
    private readonly ID3D11SamplerState _sampler;
    private readonly ID3D11PixelShader _blend;
    private readonly ID3D11Buffer _blendMix;

    public string AdapterName { get; }
    public long Luid { get; }
    /// <summary>True when the device's video support answers on a disposable decode probe.</summary>
    public bool VideoCapable { get; }

    // The vertex shader emits a fullscreen triangle from SV_VertexID: no vertex buffer, no
    // input layout, one Draw(3).
    private const string VertexShader = """
        float4 v_main(uint id : SV_VertexID) : SV_Position {
            float2 uv = float2((id << 1) & 2, id & 2);
            return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
        }
        """;

    // Transitions blend two stills instead of resampling them, so a wipe costs nothing more than
    // the frame itself.
    private const string BlendShader = """
        Texture2D<float4> from : register(t0);
        Texture2D<float4> to : register(t1);
        cbuffer Mix : register(b0) { float4 mixv; };
        float4 b_main(float4 pos : SV_Position) : SV_Target {
            int3 c = int3(pos.xy, 0);
            return lerp(from.Load(c), to.Load(c), saturate(mixv.x));
        }
        """;

    /// <summary>How a shader is pinned and checked: samples the uniform block like a real WE shader.</summary>
    public const string TestShader = """
        struct Uniforms { float2 resolution; float time; float speed; float4 tint; };
        cbuffer CyvevioUniforms : register(b0) { Uniforms u; };
        float4 f_main(float4 pos : SV_Position) : SV_Target {
            float2 p = pos.xy / u.resolution.y; float t = u.time * u.speed * 0.6;
            float v = sin(p.x * 6 + t) + sin(p.y * 5 - t * 1.3) + sin((p.x + p.y) * 4 + t * 0.7)
                    + sin(length(p - float2(0.9, 0.5)) * 9 - t * 2);
            return float4((0.5 + 0.5 * cos(v * 1.4 + float3(0, 2.1, 4.2))) * 0.85 * u.tint.rgb, 1);
        }
        """;

    /// <summary>
    /// One device and everything the draws bind: both shaders, the uniform (b0) and audio (b1)
    /// buffers at the widths the uniforms' ToBytes() write, the two 32×64 audio histories and the
    /// sampler.
    /// </summary>
    /// <param name="initial">Take the initial adapter, the one DXGI lists first, rather than the
    /// one <paramref name="choice"/> names.</param>
    /// <param name="choice">The adapter to draw on; one without a LUID, or whose adapter has
    /// gone, also takes the initial adapter.</param>
    public Gpu(bool initial = true, AdapterChoice? choice = null)
    {
        Factory = DXGI.CreateDXGIFactory2<IDXGIFactory2>(false);
        using var adapter = Adapter(Factory, initial ? null : choice?.Luid);
        AdapterName = adapter.Description1.Description;
        Luid = LuidOf(adapter);

        // BGRA for swap chains and stills; video support so Media Foundation decodes on this same
        // device. An adapter that refuses video support still draws, only without video.
        FeatureLevel[] levels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];
        var video = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, levels, out Device!, out Context!).Success;
        if (!video)
        {
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, levels,
                out Device!, out Context!).CheckError();
        }

        VideoCapable = video && DecodeProbe(Device);
        // The media engine uses the device from its own threads while the presenter draws.
        using (var mt = Context.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);

        _vs = Device.CreateVertexShader(Compiler.Compile(VertexShader, "v_main", "vertex.hlsl", "vs_5_0").Span);
        _blend = Device.CreatePixelShader(Compiler.Compile(BlendShader, "b_main", "blend.hlsl", HlslCompiler.Profile).Span);
        _uniforms = Device.CreateBuffer(new ShaderUniforms().ToBytes(), BindFlags.ConstantBuffer);
        _audio = Device.CreateBuffer(new AudioUniforms().ToBytes(), BindFlags.ConstantBuffer);
        _liveAudio = Device.CreateBuffer(new AudioUniforms().ToBytes(), BindFlags.ConstantBuffer);
        _blendMix = Device.CreateBuffer(new float[4], BindFlags.ConstantBuffer);
        // Row 0 is the newest of 64 rows of 32 bins; both start silent.
        _history = Device.CreateTexture2D(new float[32 * 64], Format.R32_Float, 32, 64);
        _liveHistory = Device.CreateTexture2D(new float[32 * 64], Format.R32_Float, 32, 64);
        _historyView = Device.CreateShaderResourceView(_history);
        _liveHistoryView = Device.CreateShaderResourceView(_liveHistory);
        _sampler = Device.CreateSamplerState(SamplerDescription.LinearClamp);
    }

    /// <summary>The adapter with <paramref name="luid"/>, else the first one the factory lists.</summary>
    private static IDXGIAdapter1 Adapter(IDXGIFactory2 factory, long? luid)
    {
        for (uint a = 0; luid is not null && factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            if (LuidOf(adapter) == luid) return adapter;
            adapter.Dispose();
        }

        factory.EnumAdapters1(0, out var first).CheckError();
        return first;
    }

    /// <summary>Whether the device creates, and lets go of, a decoder for one of its profiles.</summary>
    private static bool DecodeProbe(ID3D11Device device)
    {
        using var video = device.QueryInterfaceOrNull<ID3D11VideoDevice>();
        if (video is null) return false;
        for (uint i = 0; i < video.VideoDecoderProfileCount; i++)
        {
            var desc = new VideoDecoderDescription { Guid = video.GetVideoDecoderProfile(i), SampleWidth = 1280, SampleHeight = 720, OutputFormat = Format.NV12 };
            if (!video.CheckVideoDecoderFormat(desc.Guid, Format.NV12) || video.GetVideoDecoderConfigCount(desc) == 0) continue;
            if (video.CreateVideoDecoder(desc, video.GetVideoDecoderConfig(desc, 0), out var decoder).Success)
            {
                decoder.Dispose();
                return true;
            }
        }

        return false;
    }

    /// <summary>Device-removed reasons (REMOVED, HUNG, RESET) must rebuild the presenter.</summary>
    public bool Lost => Device.DeviceRemovedReason.Failure;

    /// <summary>
    /// Adapter selection: when every screen resolves to one owning adapter, that adapter is chosen;
    /// otherwise the factory's GPU preference decides.
    /// </summary>
    public static AdapterChoice Choose(IReadOnlyCollection<string> screens)
    {
        using var factory = DXGI.CreateDXGIFactory2<IDXGIFactory2>(false);
        return Choose(factory, screens);
    }

    /// <summary>Adapter owning a screen output, for a player bound to one monitor (diagnostics' WinRT frame pool).</summary>
    public static (long Luid, string Description)? AdapterFor(string screen)
    {
        using var factory = DXGI.CreateDXGIFactory2<IDXGIFactory2>(false);
        return Drivers(factory).TryGetValue(screen, out var d) ? d : null;
    }

    /// <summary>Screen output name (`\\.\DISPLAY2`) to the adapter that owns it, one factory enumeration.</summary>
    private static Dictionary<string, (long Luid, string Description)> Drivers(IDXGIFactory2 factory)
    {
        var drivers = new Dictionary<string, (long Luid, string Description)>(StringComparer.OrdinalIgnoreCase);
        // Enumeration ends at the first index that fails, which is how DXGI signals that no more
        // adapters exist.
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                var desc = adapter.Description1;
                // Software adapters are skipped, so a screen driven only by one stays unresolved
                // and reports "no adapter output" in the placement text.
                if ((desc.Flags & AdapterFlags.Software) != 0) continue;
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    using (output) drivers[output.Description.DeviceName] = (LuidOf(adapter), desc.Description);
            }
        }
        return drivers;
    }

    private static AdapterChoice Choose(IDXGIFactory2 factory, IReadOnlyCollection<string> screens)
    {
        var drivers = Drivers(factory);
        string placement = string.Join(", ", screens.Select(s =>
            s + " on " + (drivers.TryGetValue(s, out var d) ? d.Description : "no adapter output")));
        // Distinct over nullable LUIDs keeps one null for all unresolved screens, so "only one
        // owner" can mean that no screen resolved; in that case Luid is null.
        var owners = screens.Select(s => drivers.TryGetValue(s, out var d) ? (long?)d.Luid : null).Distinct().ToList();
        // A set whose screens all resolve to one owning adapter wants that adapter on every path.
        long? preference = null;
        // IDXGIFactory6 may be missing on older systems; without it preference stays null and the
        // choice falls back to the default adapter.
        var six = factory.QueryInterfaceOrNull<IDXGIFactory6>();
        if (six is not null)
        {
            using (six)
                if (six.EnumAdapterByGpuPreference<IDXGIAdapter1>(0, GpuPreference.MinimumPower, out var preferred).Success && preferred is not null)
                {
                    using (preferred) preference = LuidOf(preferred);
                }
        }
        // When every screen maps to the same adapter, that adapter wins; ByScreens is set only
        // when it differs from the minimum-power preference. Unresolved screens become a null
        // owner, so a mix of resolved and unresolved screens yields two distinct entries and falls
        // back to the preference. An empty screen list also falls back.
        if (owners is [{ } only]) return new AdapterChoice(only, only != preference, placement);
        return new AdapterChoice(preference, false, placement);
    }

    private static long LuidOf(IDXGIAdapter1 adapter)
    {
        var luid = adapter.Description1.Luid;
        // Reinterprets the LUID struct's bytes as one 64-bit value, so the result is stable for
        // comparing adapters within this process and can serve as a dictionary key.
        return MemoryMarshal.Read<long>(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref luid, 1)));
    }

    /// <summary>One TOP-DOWN BGRA frame, immutable once created.</summary>
    public StillTexture CreateStill(byte[] bgra, int width, int height)
    {
        // The array is pinned only until CreateTexture2D returns; an immutable texture takes its
        // data at creation, so the handle can be freed right after.
        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            var desc = new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1, BindFlags.ShaderResource, ResourceUsage.Immutable);
            // Row pitch assumes tightly packed rows of width * 4 bytes, so the array must hold at
            // least width * height * 4 bytes.
            var data = new SubresourceData(pin.AddrOfPinnedObject(), (uint)(width * 4));
            var texture = Device.CreateTexture2D(desc, [data]);
            return new StillTexture(texture, Device.CreateShaderResourceView(texture), width, height);
        }
        finally { pin.Free(); }
    }

    /// <summary>
    /// Two stills, the out-going one behind the incoming one over the first <paramref name="t"/>
    /// of the target. Both arrive fitted and equal-sized, so this is one fullscreen sample.
    /// </summary>
    internal void DrawBlend(ID3D11RenderTargetView target, int width, int height,
                            StillTexture from, StillTexture to, float t)
    {
        var ctx = Context;
        // Only x is read as the mix factor, and the shader saturates it, so values outside 0..1
        // clamp to one still or the other. The other three floats pad the block to 16 bytes.
        ctx.UpdateSubresource(new[] { t, 0, 0, 0 }.AsSpan(), _blendMix);
        ctx.OMSetRenderTargets(target);
        ctx.RSSetViewport(new Viewport(width, height));
        ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
        ctx.IASetInputLayout(null);
        ctx.VSSetShader(_vs);
        ctx.PSSetShader(_blend);
        ctx.PSSetConstantBuffer(0, _blendMix);
        ctx.PSSetShaderResources(0, [from.View, to.View]);
        ctx.Draw(3, 0);
        // Binds two nulls afterwards so the stills are not left bound as inputs while later passes
        // use other resources.
        ctx.PSSetShaderResources(0, new ID3D11ShaderResourceView[2]);
    }

    /// <summary>The next live frame's audio bins and history (WASAPI thread pushes; presenter draws).</summary>
    public void UploadAudio(AudioUniforms audio, ReadOnlySpan<float> history)
    {
        Context.UpdateSubresource(audio.ToBytes().AsSpan(), _liveAudio);
        // The last argument is the history row pitch in bytes, passed as a fixed 128.
        Context.UpdateSubresource(history, _liveHistory, 0, 128);
    }

    /// <summary>Fullscreen draw of <paramref name="program"/> into <paramref name="target"/>.
    /// Reactive programs read the host's FFT here, once per frame, never per pixel.</summary>
    internal void Draw(ID3D11RenderTargetView target, int width, int height,
                       ShaderProgram program, ShaderUniforms uniforms, bool liveAudio = false)
    {
        // Live audio is used only when the caller asks for it and the program was compiled as
        // reactive; otherwise the stored audio buffer and history are bound.
        var live = liveAudio && program.AudioReactive;
        uniforms.Resolution = new(width, height);
        var ctx = Context;
        ctx.UpdateSubresource(uniforms.ToBytes().AsSpan(), _uniforms);
        ctx.OMSetRenderTargets(target);
        // Clears to opaque black first, so any pixel the shader discards shows black rather than
        // the previous frame.
        ctx.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));
        ctx.RSSetViewport(new Viewport(width, height));
        ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
        ctx.IASetInputLayout(null);
        ctx.VSSetShader(_vs);
        ctx.PSSetShader(program.Ps);
        // Slot b0 holds the uniforms and b1 holds audio; the order must match the registers the
        // compiled shader expects.
        ctx.PSSetConstantBuffers(0, new[] { _uniforms, live ? _liveAudio : _audio });
        ctx.PSSetShaderResource(0, live ? _liveHistoryView : _historyView);
        ctx.PSSetSampler(0, _sampler);
        ctx.Draw(3, 0);
    }

    /// <summary>Offscreen draw + readback ("Test this shader", CLI still): the same Draw path the
    /// window uses, into a disposable texture, CPU-readable, top-down, little-endian BGRA
    /// exactly what WebView2 accepts.</summary>
    public byte[] RenderStill(ShaderProgram program, ShaderUniforms uniforms, int width, int height)
    {
        var tex = Device.CreateTexture2D(new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None));
        try
        {
            using var target = Device.CreateRenderTargetView(tex);
            // liveAudio is off so stills and tests stay reproducible regardless of what the audio
            // thread last pushed.
            Draw(target, width, height, program, uniforms, liveAudio: false);
            return ReadBack(tex, width, height);
        }
        finally
        {
            tex.Dispose();
        }
    }

    public byte[] CaptureVideoFrame(VideoPlayer player, int width, int height)
    {
        using var tex = Device.CreateTexture2D(new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget | BindFlags.ShaderResource));
        player.TransferTo(tex, width, height);
        return ReadBack(tex, width, height);
    }

    private byte[] ReadBack(ID3D11Texture2D tex, int width, int height)
    {
        using var staging = Device.CreateTexture2D(new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
        // The source texture is GPU-only, so it is copied into a CPU-readable staging copy first;
        // Map then waits for the copy and the draw before it.
        Context.CopyResource(staging, tex);
        var mapped = Context.Map(staging, 0, MapMode.Read);
        try
        {
            // Size is width * height * 4; for example 1920x1080 gives 8,294,400 bytes.
            var bgra = new byte[width * height * 4];
            // The staging row pitch can exceed width * 4 because of driver padding, so rows are
            // copied one at a time into a tightly packed top-down buffer. The offset is widened to
            // long before multiplying so tall frames cannot overflow int.
            for (int y = 0; y < height; y++)
                Marshal.Copy(mapped.DataPointer + (nint)((long)y * mapped.RowPitch),
                             bgra, y * width * 4, width * 4);
            return bgra;
        }
        finally
        {
            // Unmap runs even when the copy throws, so the staging texture is never disposed while
            // still mapped.
            Context.Unmap(staging, 0);
        }
    }

    public void Dispose()
    {
        _blend.Dispose(); _blendMix.Dispose(); _sampler.Dispose();
        _historyView.Dispose(); _history.Dispose();
        _liveHistoryView.Dispose(); _liveHistory.Dispose(); _liveAudio.Dispose();
        _audio.Dispose(); _uniforms.Dispose(); _vs.Dispose();
        // ClearState unbinds everything from the pipeline before the context and device are
        // released; the factory goes last.
        Context.ClearState(); Context.Dispose(); Device.Dispose(); Factory.Dispose();
    }
}

/// <summary>One edge of a transition, resident on the GPU for the transition's whole life.</summary>
public sealed class StillTexture : IDisposable
{
    internal readonly ID3D11Texture2D Texture;
    internal readonly ID3D11ShaderResourceView View;
    public int Width { get; }
    public int Height { get; }
    internal StillTexture(ID3D11Texture2D texture, ID3D11ShaderResourceView view, int width, int height)
    { Texture = texture; View = view; Width = width; Height = height; }

    public void Dispose()
    {
        View.Dispose();
        Texture.Dispose();
    }
}

/// <summary>A compiled pixel shader the presenter can draw: real or deliberately broken for fallback tests.</summary>
public sealed class ShaderProgram : IDisposable
{
    internal readonly ID3D11PixelShader Ps;
    public bool AudioReactive { get; }

    private ShaderProgram(ID3D11PixelShader ps, bool audioReactive)
    {
        Ps = ps;
        AudioReactive = audioReactive;
    }

    public static ShaderProgram Create(Gpu gpu, string source, bool audioReactive, string sourceName = "shader.hlsl") =>
        new(gpu.Device.CreatePixelShader(HlslCompiler.Compile(source, audioReactive, sourceName)), audioReactive);

    public void Dispose() => Ps.Dispose();
}
