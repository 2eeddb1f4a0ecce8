using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32;

[
    GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")
]
public class UnhookWinEventSafeHandle : SafeHandle
{
    private static readonly nint INVALID_HANDLE_VALUE = new nint(-1);

    /// <summary>
    /// Creates a new invalid handle.
    /// </summary>
    /// <remarks>
    /// This is used by P/Invoke when constructing <see cref="UnhookWinEventSafeHandle"/> as a return value.
    /// The runtime will set the handle afterwards.
    /// </remarks>
    public UnhookWinEventSafeHandle() : base(INVALID_HANDLE_VALUE, ownsHandle: true)
    {
    }

    /// <inheritdoc cref="UnhookWinEventSafeHandle()"/>
    public UnhookWinEventSafeHandle(nint preexistingHandle, bool ownsHandle = true) : base(INVALID_HANDLE_VALUE, ownsHandle)
    {
        SetHandle(preexistingHandle);
    }

    /// <inheritdoc/>
    public override bool IsInvalid => this.handle == -1 || this.handle == 0;

    /// <inheritdoc/>
    protected override bool ReleaseHandle() => PInvoke.UnhookWinEvent(new Windows.Win32.UI.Accessibility.HWINEVENTHOOK(handle));
}
[
    GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")
]
public class UnregisterPowerSettingNotificationSafeHandle : SafeHandle
{
    private static readonly nint INVALID_HANDLE_VALUE = new nint(-1);

    /// <summary>
    /// Creates a new invalid handle.
    /// </summary>
    /// <remarks>
    /// This is used by P/Invoke when constructing <see cref="UnregisterPowerSettingNotificationSafeHandle"/> as a return value.
    /// The runtime will set the handle afterwards.
    /// </remarks>
    public UnregisterPowerSettingNotificationSafeHandle() : base(INVALID_HANDLE_VALUE, ownsHandle: true)
    {
    }

    /// <inheritdoc cref="UnregisterPowerSettingNotificationSafeHandle()"/>
    public UnregisterPowerSettingNotificationSafeHandle(nint preexistingHandle, bool ownsHandle = true) : base(INVALID_HANDLE_VALUE, ownsHandle)
    {
        SetHandle(preexistingHandle);
    }

    /// <inheritdoc/>
    public override bool IsInvalid => this.handle == -1 || this.handle == 0;

    /// <inheritdoc/>
    protected override bool ReleaseHandle() => PInvoke.UnregisterPowerSettingNotification(new Windows.Win32.System.Power.HPOWERNOTIFY(handle));
}
