/*
 * Mirrors the native mode record field for field so EnumDisplaySettings can fill it through a
 * pointer. Field order and types fix the layout, so reordering or retyping any field shifts every
 * later offset the native side reads.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public partial struct DEVMODEW
{
    public global::Windows.Win32.__char_32 dmDeviceName;

    public ushort dmSpecVersion;

    public ushort dmDriverVersion;

    /// <summary>
    /// Set to the size of this struct before the call.
    /// </summary>
    public ushort dmSize;

    public ushort dmDriverExtra;

    public uint dmFields;

    /// <summary>
    /// Read either the printer view or the display view of this union, not both, because the views
    /// occupy the same memory.
    /// </summary>
    public _Anonymous1_e__Union Anonymous1;

    public short dmColor;

    public short dmDuplex;

    public short dmYResolution;

    public short dmTTOption;

    public short dmCollate;

    public global::Windows.Win32.__char_32 dmFormName;

    public ushort dmLogPixels;

    public uint dmBitsPerPel;

    public uint dmPelsWidth;

    public uint dmPelsHeight;

    public uint dmDisplayFlags;

    public uint dmDisplayFrequency;

    public uint dmICMMethod;

    public uint dmICMIntent;

    public uint dmMediaType;

    public uint dmDitherType;

    public uint dmReserved1;

    public uint dmReserved2;

    public uint dmPanningWidth;

    public uint dmPanningHeight;

    /// <summary>
    /// The printer fields and the display fields share these 16 bytes.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
    public partial struct _Anonymous1_e__Union
    {
        /// <summary>
        /// The printer offsets step by two from 0 to 14 because each printer field is a 2-byte
        /// short, filling the union in order.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public short dmOrientation;

        [global::System.Runtime.InteropServices.FieldOffset(2)]
        public short dmPaperSize;

        [global::System.Runtime.InteropServices.FieldOffset(4)]
        public short dmPaperLength;

        [global::System.Runtime.InteropServices.FieldOffset(6)]
        public short dmPaperWidth;

        [global::System.Runtime.InteropServices.FieldOffset(8)]
        public short dmScale;

        [global::System.Runtime.InteropServices.FieldOffset(10)]
        public short dmCopies;

        [global::System.Runtime.InteropServices.FieldOffset(12)]
        public short dmDefaultSource;

        [global::System.Runtime.InteropServices.FieldOffset(14)]
        public short dmPrintQuality;

        /// <summary>
        /// A Point holds two ints, so it covers bytes 0 to 7 and overlays dmOrientation through
        /// dmPaperWidth; writing one view overwrites the other.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public global::System.Drawing.Point dmPosition;

        /// <summary>
        /// Occupies bytes 8 to 11, the same memory as dmScale and dmCopies.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(8)]
        public uint dmDisplayOrientation;

        /// <summary>
        /// Occupies bytes 12 to 15, the same memory as dmDefaultSource and dmPrintQuality.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(12)]
        public uint dmDisplayFixedOutput;
    }
}
