namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum OBJECT_IDENTIFIER
{
    /// <summary>
    /// The window itself rather than one of its child objects.
    /// </summary>
    OBJID_WINDOW = 0,
}
