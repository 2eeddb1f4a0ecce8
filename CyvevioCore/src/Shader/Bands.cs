/*
 * Two value-type buffers, each holding exactly 32 floats inline, indexable like spans.
 */
using System.Runtime.CompilerServices;

namespace Cyvevio.Core.Shader;

/// <summary>
/// The attribute repeats _first into 32 consecutive slots, indices 0 to 31.
/// </summary>
[InlineArray(32)]
public struct Bands { private float _first; }

[InlineArray(32)]
public struct CustomSlots { private float _first; }
