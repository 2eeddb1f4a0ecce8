using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32;

public partial struct __byte_32
{
    private const int SpanLength = 32;

    public _Value_e__FixedBuffer Value;

    /// <summary>
    /// Gets the length of the inline array.
    /// </summary>
    public readonly int Length => SpanLength;

    /// <summary>
    /// Gets a <see cref="Span{T}"/> for the inline array.
    /// </summary>
    [UnscopedRef]
    public Span<byte> AsSpan() => MemoryMarshal.CreateSpan(ref Value.FixedElementField, SpanLength);

    /// <summary>
    /// Gets a <see cref="ReadOnlySpan{T}"/> for the inline array.
    /// </summary>
    [UnscopedRef]
    public readonly ReadOnlySpan<byte> AsReadOnlySpan() => MemoryMarshal.CreateReadOnlySpan(in Unsafe.AsRef(in Value.FixedElementField), SpanLength);

    /// <summary>
    /// Determines whether the contents of this inline array equals the contents of another span.
    /// </summary>
    /// <param name="value">The span to compare with this inline array.</param>
    /// <returns><see langword="true"/> when the contents of this inline array and <paramref name="value"/> are equal; otherwise <see langword="false"/>.</returns>
    public readonly bool Equals(ReadOnlySpan<byte> value) => this.AsReadOnlySpan().SequenceEqual(value);

    /// <summary>
    /// Defines an implicit conversion of a given <see cref="ReadOnlySpan{T}"/> to a byte(32) array.
    /// </summary>
    public static implicit operator __byte_32(ReadOnlySpan<byte> value)
    {
        __byte_32 result = default;
        value.CopyTo(result.AsSpan());
        result.AsSpan().Slice(value.Length, SpanLength - value.Length).Clear();
        return result;
    }

    [
        UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 32)
    ]
    public struct _Value_e__FixedBuffer
    {
        public byte FixedElementField;
    }
}
[
    StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)
]
public partial struct __char_32
{
    private const int SpanLength = 32;

    public _Value_e__FixedBuffer Value;

    /// <summary>
    /// Gets the length of the inline array.
    /// </summary>
    public readonly int Length => SpanLength;

    /// <summary>
    /// Gets a <see cref="Span{T}"/> for the inline array.
    /// </summary>
    [UnscopedRef]
    public Span<char> AsSpan() => MemoryMarshal.CreateSpan(ref Value.FixedElementField, SpanLength);

    /// <summary>
    /// Gets a <see cref="ReadOnlySpan{T}"/> for the inline array.
    /// </summary>
    [UnscopedRef]
    public readonly ReadOnlySpan<char> AsReadOnlySpan() => MemoryMarshal.CreateReadOnlySpan(in Unsafe.AsRef(in Value.FixedElementField), SpanLength);

    /// <summary>
    /// Determines whether the contents of this inline array equals the value of another span.
    /// </summary>
    /// <param name="value">The span to compare with this inline array.</param>
    /// <returns><see langword="true"/> when the characters before a <c>'\0'</c> in this inline array are equal to <paramref name="value"/>; otherwise <see langword="false"/>.</returns>
    /// <remarks>
    /// All characters after a <c>'\0'</c> in the inline array are ignored if <paramref name="value"/> is shorter than the inline array.
    /// </remarks>
    public readonly bool Equals(ReadOnlySpan<char> value)
    {
        if (value.Length != SpanLength)
        {
            return this.AsReadOnlySpan().SliceAtNull().SequenceEqual(value);
        }
        return this.AsReadOnlySpan().SequenceEqual(value);
    }

    /// <summary>
    /// Determines whether the contents of this inline array equals the value of another string.
    /// </summary>
    /// <param name="value">The span to compare with this inline array.</param>
    /// <returns><see langword="true"/> when the characters before the <c>'\0'</c> in this inline array and <paramref name="value"/> are equal; otherwise <see langword="false"/>.</returns>
    /// <remarks><inheritdoc cref="Equals(ReadOnlySpan{char})" path="/remarks"/></remarks>
    public readonly bool Equals(string? value) => this.Equals(value.AsSpan());

    /// <summary>
    /// Gets a <see cref="string"/> copy of the contents of this inline array with the given length.
    /// </summary>
    /// <param name="length">The number of characters to include in the returned <see cref="string"/>.</param>
    /// <returns>A <see cref="string"/> containing all the characters from the start of the inline array up to <paramref name="length"/>.</returns>
    public readonly string ToString(int length) => this.AsReadOnlySpan().Slice(0, length).ToString();

    /// <summary>
    /// Gets a <see cref="string"/> copy of the contents of this inline array up until the first null character (if any).
    /// </summary>
    /// <returns>A <see cref="string"/> containing all the characters from the start of this inline array to first null character.</returns>
    public override readonly string ToString() => this.AsReadOnlySpan().SliceAtNull().ToString();

    /// <summary>
    /// Defines an implicit conversion of a given <see cref="string"/> to a char(32) array.
    /// </summary>
    /// <param name="value">The string to convert to a char(32) array.</param>
    /// <returns>The char(32) array.</returns>
    public static implicit operator __char_32(string value) => value.AsSpan();

    /// <summary>
    /// Defines an implicit conversion of a given <see cref="ReadOnlySpan{T}"/> to a char(32) array.
    /// </summary>
    public static implicit operator __char_32(ReadOnlySpan<char> value)
    {
        __char_32 result = default;
        value.CopyTo(result.AsSpan());
        result.AsSpan().Slice(value.Length, SpanLength - value.Length).Clear();
        return result;
    }

    [
        UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 64, CharSet = CharSet.Unicode)
    ]
    public struct _Value_e__FixedBuffer
    {
        public char FixedElementField;
    }
}
[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Property), GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public sealed class NativeOwnershipAttribute(string releaseMethod, bool isLease = false) : Attribute;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public static partial class InlineArrayIndexerExtensions
{
    /// <summary>
    /// Slices the span at the first null ('\0') character.
    /// </summary>
    /// <param name="value">The span to slice.</param>
    /// <returns>The sliced span.</returns>
    public static ReadOnlySpan<char> SliceAtNull(this ReadOnlySpan<char> value)
    {
        var index = value.IndexOf('\0');
        return index < 0 ? value : value.Slice(0, index);
    }
}
[
    GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")
]
public class DeleteObjectSafeHandle : SafeHandle
{
    private static readonly nint INVALID_HANDLE_VALUE = new nint(-1);

    /// <summary>
    /// Creates a new invalid handle.
    /// </summary>
    /// <remarks>
    /// This is used by P/Invoke when constructing <see cref="DeleteObjectSafeHandle"/> as a return value.
    /// The runtime will set the handle afterwards.
    /// </remarks>
    public DeleteObjectSafeHandle() : base(INVALID_HANDLE_VALUE, ownsHandle: true)
    {
    }

    /// <inheritdoc cref="DeleteObjectSafeHandle()"/>
    public DeleteObjectSafeHandle(nint preexistingHandle, bool ownsHandle = true) : base(INVALID_HANDLE_VALUE, ownsHandle)
    {
        SetHandle(preexistingHandle);
    }

    /// <inheritdoc/>
    public override bool IsInvalid => this.handle == -1 || this.handle == 0;

    /// <summary>
    /// Gets the wrapped <see cref="HGDIOBJ"/> value without taking ownership of it.
    /// </summary>
    [NativeOwnership("DeleteObject", isLease: false)]
    public unsafe Windows.Win32.Graphics.Gdi.HGDIOBJ DangerousValue => new((void*)this.DangerousGetHandle());

    /// <summary>
    /// Takes a short-lived lease on the wrapped <see cref="HGDIOBJ"/> value,
    /// preventing the handle from being released for the lifetime of the lease.
    /// </summary>
    /// <returns>
    /// A <see cref="LeaseScope"/> that holds a strong reference to the handle and
    /// exposes the backing <see cref="HGDIOBJ"/> as a non-owning <see cref="LeaseScope.Value"/>.
    /// Dispose the scope before the wrapped value would otherwise be lost.
    /// </returns>
    /// <remarks>
    /// The lease is implemented via <see cref="SafeHandle.DangerousAddRef"/>
    /// and <see cref="SafeHandle.DangerousRelease"/>; callers must not let
    /// the scope outlive the intended access window, and ownership of the
    /// underlying handle is never transferred.
    /// </remarks>
    public LeaseScope Lease() => new LeaseScope(this);

    /// <summary>
    /// A short-lived lease on a <see cref="DeleteObjectSafeHandle"/>-like handle.
    /// The handle is guaranteed not to be released or invalidated for the lifetime
    /// of the scope, and <see cref="Value"/> can be passed to native APIs that take
    /// the wrapped native type without transferring ownership.
    /// </summary>
    [NativeOwnership("DeleteObject", isLease: true)]
    public ref struct LeaseScope
    {
        private DeleteObjectSafeHandle? owner;

        public LeaseScope(DeleteObjectSafeHandle owner)
        {
            this.owner = null;
            var success = false;
            try
            {
                owner.DangerousAddRef(ref success);
                this.owner = owner;
            }
            catch
            {
                if (success)
                {
                    owner.DangerousRelease();
                }
                throw;
            }
        }

        /// <summary>
        /// The wrapped <see cref="HGDIOBJ"/> value, valid only within the scope.
        /// The returned value does not own the underlying handle.
        /// </summary>
        [NativeOwnership("DeleteObject", isLease: false)]
        public readonly unsafe Windows.Win32.Graphics.Gdi.HGDIOBJ Value => this.owner is null ? throw new ObjectDisposedException(nameof(LeaseScope)) : this.owner.DangerousValue;

        public void Dispose()
        {
            var owner = this.owner;
            this.owner = null;
            if (owner is not null)
            {
                owner.DangerousRelease();
            }
        }
    }

    /// <inheritdoc/>
    protected override unsafe bool ReleaseHandle() => PInvoke.DeleteObject(new Windows.Win32.Graphics.Gdi.HGDIOBJ((void*)handle));
}
[
    GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")
]
public class DeleteObjectHBRUSHSafeHandle : DeleteObjectSafeHandle
{
    private static readonly nint INVALID_HANDLE_VALUE = new nint(-1);

    /// <summary>
    /// Creates a new invalid handle.
    /// </summary>
    /// <remarks>
    /// This is used by P/Invoke when constructing <see cref="DeleteObjectHBRUSHSafeHandle"/> as a return value.
    /// The runtime will set the handle afterwards.
    /// </remarks>
    public DeleteObjectHBRUSHSafeHandle() : base(INVALID_HANDLE_VALUE, ownsHandle: true)
    {
    }

    /// <inheritdoc cref="DeleteObjectHBRUSHSafeHandle()"/>
    public DeleteObjectHBRUSHSafeHandle(nint preexistingHandle, bool ownsHandle = true) : base(INVALID_HANDLE_VALUE, ownsHandle)
    {
        SetHandle(preexistingHandle);
    }

    /// <inheritdoc/>
    public override bool IsInvalid => this.handle == -1 || this.handle == 0;

    /// <summary>
    /// Gets the wrapped <see cref="HBRUSH"/> value without taking ownership of it.
    /// </summary>
    [NativeOwnership("DeleteObject", isLease: false)]
    public new unsafe Windows.Win32.Graphics.Gdi.HBRUSH DangerousValue => new((void*)this.DangerousGetHandle());

    /// <summary>
    /// Takes a short-lived lease on the wrapped <see cref="HBRUSH"/> value,
    /// preventing the handle from being released for the lifetime of the lease.
    /// </summary>
    /// <returns>
    /// A <see cref="LeaseScope"/> that holds a strong reference to the handle and
    /// exposes the backing <see cref="HBRUSH"/> as a non-owning <see cref="LeaseScope.Value"/>.
    /// Dispose the scope before the wrapped value would otherwise be lost.
    /// </returns>
    /// <remarks>
    /// The lease is implemented via <see cref="SafeHandle.DangerousAddRef"/>
    /// and <see cref="SafeHandle.DangerousRelease"/>; callers must not let
    /// the scope outlive the intended access window, and ownership of the
    /// underlying handle is never transferred.
    /// </remarks>
    public new LeaseScope Lease() => new LeaseScope(this);

    /// <summary>
    /// A short-lived lease on a <see cref="DeleteObjectHBRUSHSafeHandle"/>-like handle.
    /// The handle is guaranteed not to be released or invalidated for the lifetime
    /// of the scope, and <see cref="Value"/> can be passed to native APIs that take
    /// the wrapped native type without transferring ownership.
    /// </summary>
    [NativeOwnership("DeleteObject", isLease: true)]
    public new ref struct LeaseScope
    {
        private DeleteObjectHBRUSHSafeHandle? owner;

        public LeaseScope(DeleteObjectHBRUSHSafeHandle owner)
        {
            this.owner = null;
            var success = false;
            try
            {
                owner.DangerousAddRef(ref success);
                this.owner = owner;
            }
            catch
            {
                if (success)
                {
                    owner.DangerousRelease();
                }
                throw;
            }
        }

        /// <summary>
        /// The wrapped <see cref="HBRUSH"/> value, valid only within the scope.
        /// The returned value does not own the underlying handle.
        /// </summary>
        [NativeOwnership("DeleteObject", isLease: false)]
        public readonly unsafe Windows.Win32.Graphics.Gdi.HBRUSH Value => this.owner is null ? throw new ObjectDisposedException(nameof(LeaseScope)) : this.owner.DangerousValue;

        public void Dispose()
        {
            var owner = this.owner;
            this.owner = null;
            if (owner is not null)
            {
                owner.DangerousRelease();
            }
        }
    }
}
