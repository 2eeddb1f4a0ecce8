/*
 * Lists wait results as unsigned codes; WAIT_FAILED has every bit set.
 */
namespace Windows.Win32.Foundation;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum WAIT_EVENT : uint
{
    WAIT_OBJECT_0 = 0x00000000,
    WAIT_ABANDONED_0 = 0x00000080,
    WAIT_IO_COMPLETION = 0x000000C0,
    WAIT_TIMEOUT = 0x00000102,
    WAIT_FAILED = 0xFFFFFFFF,
}
