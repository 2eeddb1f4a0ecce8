/*
 * Holds a rectangle as four signed edge coordinates laid out in the order left, top, right,
 * bottom.
 */
namespace Windows.Win32.Foundation;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public partial struct RECT
{
    public int left;

    public int top;

    public int right;

    public int bottom;
}
