/*
 * Two special mode indexes, equal to -1 and -2 read as signed int.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum ENUM_DISPLAY_SETTINGS_MODE : uint
{
    ENUM_CURRENT_SETTINGS = 4294967295U,
    ENUM_REGISTRY_SETTINGS = 4294967294U,
}
