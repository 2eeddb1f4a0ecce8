/*
 * Turns effect HLSL into ps_5_0 bytecode and refuses anything outside the allowed bindings.
 * Compile checks the UTF-8 size, runs the D3D compiler with the f_main entry, turns a failure log
 * into a short ShaderRejectedException message, copies the bytecode out of the native blob and
 * then passes it to Validate. Validate reflects that bytecode and rejects writes and any resource
 * other than the two constant buffers, t0 and s0; being public, it can also be called on its own.
 */
using System;
using System.Linq;

using System.Runtime.InteropServices;
using System.Text;
using Cyvevio.Core.Shader;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D11.Shader;

namespace Cyvevio.Render;

/// <summary>
/// Compiles the effect HLSL to Shader Model 5.0 and checks the result, because their text is the
/// whole shader contract: the uniforms at register(b0) (bigger than 240 bytes is refused), the
/// audio buffer at register(b1) (refused without the audioReactive capability), one texture at
/// register(t0) and one sampler at register(s0), and nothing writable.
/// </summary>
public static class HlslCompiler
{
    /// <summary>The one function a shader has.</summary>
    public const string Entry = "f_main";
    public const string Profile = "ps_5_0";
    /// <summary>
    /// Measured in UTF-8 bytes, not characters: 524,288 bytes pass and one more is refused.
    /// </summary>
    public const int MaxSourceBytes = 512 * 1024;

    /// <summary>
    /// Compiles and validates one effect. <paramref name="sourceName"/> is the name the compiler
    /// gives the source in its messages.
    /// </summary>
    public static byte[] Compile(string source, bool audioReactive, string sourceName = "shader.hlsl")
    {
        var bytes = Encoding.UTF8.GetBytes(source);
        if (bytes.Length > MaxSourceBytes)
        {
            throw new ShaderRejectedException("Shader rejected: the source is larger than 512 KB.");
        }

        // No macros and no include handler are passed; the entry point, profile and level-3
        // optimisation are fixed.
        var result = Compiler.Compile(bytes, null, null, Entry, sourceName, Profile, ShaderFlags.OptimizationLevel3,
            out var blob, out var errors);
        // The log is read into a string before the error blob is disposed, because the failure
        // messages below are built from it.
        var log = Text(errors);
        errors?.Dispose();
        if (result.Failure || blob == null)
        {
            blob?.Dispose();
            // The compiler's X3501 message is reported as the plain missing-f_main message instead
            // of the raw log.
            if (log.Contains("X3501"))
            {
                throw new ShaderRejectedException(
                    "Shader is missing the required 'f_main' fragment function.");
            }

            throw new ShaderRejectedException("Shader didn't compile: " + FirstErrors(log));
        }

        // The bytecode is copied into a managed array so the native blob can be released before
        // reflection runs.
        var bytecode = new byte[(int)(nuint)blob.BufferSize];
        Marshal.Copy(blob.BufferPointer, bytecode, 0, bytecode.Length);
        blob.Dispose();

        Validate(bytecode, audioReactive);
        return bytecode;
    }

    /// <summary>Reflection checks on compiled bytecode.</summary>
    public static void Validate(byte[] bytecode, bool audioReactive)
    {
        using var reflection = Compiler.Reflect<ID3D11ShaderReflection>(bytecode);
        var desc = reflection.Description;
        // Any interlocked or texture-store instruction means the shader writes to a resource, so
        // it is refused before the bindings are looked at.
        if (desc.InterlockedInstructions > 0 || desc.TextureStoreInstructions > 0)
        {
            throw new ShaderRejectedException(
                "Shader rejected: writable resources (RWTexture, RWBuffer, UAVs) are not allowed.");
        }

        // Sizes are keyed by buffer name; a bound buffer missing from this map reads as 0 and so
        // passes the size checks below.
        var cbSizes = reflection.ConstantBuffers.ToDictionary(c => c.Description.Name,
            c => (int)c.Description.Size);
        foreach (var input in reflection.BoundResources)
        {
            switch (input.Type)
            {
                case ShaderInputType.ConstantBuffer when input.BindPoint == 0:
                    if (cbSizes.GetValueOrDefault(input.Name) > ShaderUniforms.ByteSize)
                    {
                        throw new ShaderRejectedException(
                            "Shader rejected: the uniforms at register(b0) are larger than 240 bytes.");
                    }

                    continue;
                // b1 is the audio buffer: it is allowed only with the audioReactive capability and
                // only within AudioUniforms.ByteSize.
                case ShaderInputType.ConstantBuffer when input.BindPoint == 1:
                    if (!audioReactive)
                    {
                        throw new ShaderRejectedException(
                            "Shader reads audio (register(b1)) but the manifest doesn't declare \"capabilities\": { \"audioReactive\": true }.");
                    }

                    if (cbSizes.GetValueOrDefault(input.Name) > AudioUniforms.ByteSize)
                    {
                        throw new ShaderRejectedException(
                            "Shader rejected: the audio uniforms at register(b1) are larger than 192 bytes.");
                    }

                    continue;
                // A texture or sampler passes only as a single binding at slot 0; an array, or any
                // other slot, drops to the cases below.
                case ShaderInputType.Texture when input.BindPoint == 0 && input.BindCount == 1:
                case ShaderInputType.Sampler when input.BindPoint == 0 && input.BindCount == 1:
                    continue;
                case ShaderInputType.ConstantBuffer:
                case ShaderInputType.Texture:
                case ShaderInputType.Sampler:
                    // Allowed kinds at any other slot, or an array at slot 0, leave the switch and
                    // reach the throw after it.
                    break;
                // Every other input type, such as UAVs and structured buffers, is refused
                // outright.
                default:
                    throw new ShaderRejectedException(
                        $"Shader rejected: '{input.Name}' is a writable or structured resource, which is not allowed.");
            }

            throw new ShaderRejectedException(
                $"Shader rejected: '{input.Name}' is bound outside register(b0), register(b1), register(t0) and register(s0).");
        }
    }

    /// <summary>
    /// Reads the log as ANSI text and strips trailing NULs; a null blob gives an empty string.
    /// </summary>
    private static string Text(Blob? blob) =>
        blob == null ? "" : Marshal.PtrToStringAnsi(blob.BufferPointer, (int)(nuint)blob.BufferSize).TrimEnd('\0');

    private static string FirstErrors(string log)
    {
        // Keeps at most the first three lines that contain "error" and joins them onto one line; a
        // log with no such line is returned whole, trimmed.
        var lines = log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.Contains("error")).Take(3).ToList();
        return lines.Count > 0 ? string.Join(" · ", lines) : log.Trim();
    }
}
