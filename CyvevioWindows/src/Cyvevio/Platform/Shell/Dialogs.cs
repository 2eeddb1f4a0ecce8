using System.Runtime.InteropServices;

namespace Cyvevio.Platform.Shell;

/// <summary>
/// The native message boxes and file dialogs. Filters are (description, patterns) pairs, the
/// patterns separated by semicolons as in "*.png;*.jpg".
/// </summary>
public static class Dialogs
{
    private const uint MB_YESNO = 0x4, MB_ICONERROR = 0x10, MB_ICONQUESTION = 0x20, MB_SETFOREGROUND = 0x10000;
    private const int IDYES = 6;
    private const int LANG_PORTUGUESE = 0x16;

    private const uint OFN_OVERWRITEPROMPT = 0x2, OFN_HIDEREADONLY = 0x4, OFN_NOCHANGEDIR = 0x8,
        OFN_ALLOWMULTISELECT = 0x200, OFN_PATHMUSTEXIST = 0x800, OFN_FILEMUSTEXIST = 0x1000, OFN_EXPLORER = 0x80000;

    /// <summary>Characters in the file buffer; a multiple selection lists every name in it.</summary>
    private const int FileBufferChars = 32 * 1024;

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    [DllImport("kernel32")]
    private static extern ushort GetUserDefaultUILanguage();

    [DllImport("comdlg32", CharSet = CharSet.Unicode)]
    private static extern bool GetOpenFileNameW(ref OPENFILENAMEW ofn);

    [DllImport("comdlg32", CharSet = CharSet.Unicode)]
    private static extern bool GetSaveFileNameW(ref OPENFILENAMEW ofn);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENFILENAMEW
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        public nint lpstrFilter;
        public nint lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public nint lpstrFile;
        public int nMaxFile;
        public nint lpstrFileTitle;
        public int nMaxFileTitle;
        public nint lpstrInitialDir;
        public nint lpstrTitle;
        public uint Flags;
        public ushort nFileOffset;
        public ushort nFileExtension;
        public nint lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public nint lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    public static void Error(string title, string text) =>
        MessageBoxW(0, text, title, MB_ICONERROR | MB_SETFOREGROUND);

    /// <summary>A Yes/No question; true for Yes.</summary>
    public static bool Ask(string title, string text) =>
        MessageBoxW(0, text, title, MB_YESNO | MB_ICONQUESTION | MB_SETFOREGROUND) == IDYES;

    /// <summary>Whether the Windows display language is Portuguese, of any region.</summary>
    public static bool PrefersPortuguese() => (GetUserDefaultUILanguage() & 0x3FF) == LANG_PORTUGUESE;

    /// <summary>One existing file, or null when the dialog is cancelled.</summary>
    public static string? OpenFile(nint owner, string title, params (string, string)[] filters) =>
        Show(owner, title, null, null, filters, OFN_FILEMUSTEXIST, save: false) is [var path] ? path : null;

    /// <summary>Any number of existing files; empty when the dialog is cancelled.</summary>
    public static IReadOnlyList<string> OpenFiles(nint owner, string title, params (string, string)[] filters) =>
        Show(owner, title, null, null, filters, OFN_FILEMUSTEXIST | OFN_ALLOWMULTISELECT, save: false);

    /// <summary>
    /// Where to save, starting from <paramref name="defaultName"/>; a name typed without an
    /// extension gets <paramref name="extension"/>. Null when the dialog is cancelled.
    /// </summary>
    public static string? SaveFile(nint owner, string title, string defaultName, string extension,
        params (string, string)[] filters) =>
        Show(owner, title, defaultName, extension, filters, OFN_OVERWRITEPROMPT, save: true) is [var path] ? path : null;

    private static List<string> Show(nint owner, string title, string? name, string? extension,
        (string, string)[] filters, uint flags, bool save)
    {
        // The filter is pairs of NUL-terminated strings, ended by an extra NUL.
        string filter = string.Concat(filters.Select(f => f.Item1 + "\0" + f.Item2 + "\0")) + "\0";
        nint file = Marshal.AllocHGlobal(FileBufferChars * sizeof(char));
        nint filterText = Marshal.StringToHGlobalUni(filter);
        nint titleText = Marshal.StringToHGlobalUni(title);
        nint extensionText = extension is null ? 0 : Marshal.StringToHGlobalUni(extension.TrimStart('.'));
        try
        {
            // The buffer starts with the suggested name, or empty.
            string initial = (name ?? "") + "\0";
            Marshal.Copy(initial.ToCharArray(), 0, file, Math.Min(initial.Length, FileBufferChars));

            var ofn = new OPENFILENAMEW
            {
                lStructSize = Marshal.SizeOf<OPENFILENAMEW>(),
                hwndOwner = owner,
                lpstrFilter = filterText,
                nFilterIndex = 1,
                lpstrFile = file,
                nMaxFile = FileBufferChars,
                lpstrTitle = titleText,
                lpstrDefExt = extensionText,
                Flags = flags | OFN_EXPLORER | OFN_PATHMUSTEXIST | OFN_HIDEREADONLY | OFN_NOCHANGEDIR,
            };

            if (!(save ? GetSaveFileNameW(ref ofn) : GetOpenFileNameW(ref ofn)))
                return [];

            // One file comes back as its full path; several as the folder followed by each
            // name, every part NUL-terminated and the list ended by an empty one.
            var parts = new List<string>();
            for (nint p = file; Marshal.PtrToStringUni(p) is { Length: > 0 } part; p += (part.Length + 1) * sizeof(char))
                parts.Add(part);

            return parts.Count <= 1 ? parts : parts.Skip(1).Select(n => Path.Combine(parts[0], n)).ToList();
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(filterText);
            Marshal.FreeHGlobal(titleText);
            if (extensionText != 0) Marshal.FreeHGlobal(extensionText);
        }
    }
}
