using System;

using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Cyvevio.Render;

/// <summary>
/// Everything the desktop shows: the current image (or wallpaper) crossfading into the next one,
/// a video frame, or whatever the shader effect draws, at the screen's own size and rate.
/// </summary>
public sealed class ScreenRenderer : IDisposable
{
    private readonly Gpu _gpu;
    private readonly IDXGISwapChain1 _swap;
    private readonly ID3D11RenderTargetView _rtv;
    private readonly int _w, _h;
    /// <summary>The swap chain's back buffer.</summary>
    private readonly ID3D11Texture2D _back;

    public ScreenRenderer(Gpu gpu, IntPtr hwnd, int width, int height)
    {
        _gpu = gpu;
        _w = width;
        _h = height;
        _swap = gpu.Factory.CreateSwapChainForHwnd(gpu.Device, hwnd, new SwapChainDescription1
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = 2,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            AlphaMode = AlphaMode.Ignore,
        });
        // The back buffer and its view are taken once; the swap chain is never resized, so both
        // stay valid for the renderer's life.
        _back = _swap.GetBuffer<ID3D11Texture2D>(0);
        _rtv = gpu.Device.CreateRenderTargetView(_back);
    }

    /// <summary>One video frame drawn straight into the back buffer and presented.</summary>
    public void PresentVideo(VideoPlayer player, uint syncInterval)
    {
        player.TransferTo(_back, _w, _h);
        Present(syncInterval);
    }

    /// <summary>A still as the wallpaper would put it: covering the screen, while the next one
    /// crossfades in over <paramref name="t"/> (0..1 across the hold).</summary>
    public void PresentStill(StillTexture shown, StillTexture next, float t, uint syncInterval)
    {
        // A crossfade only runs while t is above zero; t past 1 is clamped so the next still never
        // overshoots full weight.
        if (next != null && t > 0f)
        {
            _gpu.DrawBlend(_rtv, _w, _h, shown, next, Math.Min(1f, t));
        }
        else if (shown.Width == _w && shown.Height == _h)
        {
            // Same size as the screen — a plain blit.
            _gpu.Context.CopyResource(_back, shown.Texture);
        }
        else
        {
            // A still whose size differs from the screen's goes through the cover-cropping blend.
            _gpu.DrawBlend(_rtv, _w, _h, shown, shown, 0f);
        }

        Present(syncInterval);
    }

    public void Render(ShaderProgram program, Cyvevio.Core.Shader.ShaderUniforms uniforms,
        uint syncInterval, bool liveAudio = false)
    {
        _gpu.Draw(_rtv, _w, _h, program, uniforms, liveAudio);
        Present(syncInterval);
    }

    private void Present(uint syncInterval)
    {
        var r = _swap.Present(syncInterval, 0);
        // The GPU gave the device away (driver reset, remote session) — the owner gets a rebuild,
        // not a drawing loop that carries on with nothing on screen.
        if (r == Vortice.DXGI.ResultCode.DeviceRemoved || r == Vortice.DXGI.ResultCode.DeviceReset)
        {
            // The removed-reason code is read before throwing, while the device still reports it.
            throw new DeviceLostException($"device lost: 0x{_gpu.Device.DeviceRemovedReason.Code:X8}");
        }

        // Any other failing result still throws; success codes such as occluded pass through.
        r.CheckError();
    }

    public void Dispose()
    {
        // State is cleared before the views go, so the context holds no binding to a disposed back
        // buffer; the flush then lets the release finish.
        _gpu.Context.ClearState();
        _rtv.Dispose();
        _back.Dispose();
        _swap.Dispose();
        _gpu.Context.Flush();
    }
}
