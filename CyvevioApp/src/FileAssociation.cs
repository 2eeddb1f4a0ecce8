/*
 * Registers ".livewallpaper" under the current user's classes so that opening such a file runs
 * this executable with the file's path, and removes that registration again. Register maps the
 * extension to the ProgID, gives the ProgID an icon and an open command, then notifies the shell;
 * Unregister deletes both keys only while the extension still maps to this ProgID.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Cyvevio.App;

/// <summary>Opening a ".livewallpaper" runs us with the file path.</summary>
internal static class FileAssociation
{
    private const string ProgId = "TallaRia.Wallpaper";

    [DllImport("shell32", EntryPoint = "SHChangeNotify")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public static void Register()
    {
        var exe = Environment.ProcessPath;
        // Without a known executable path no command can be written, so nothing is registered.
        if (exe == null) return;
        using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;
        using (var ext = classes.CreateSubKey(".livewallpaper")!)
        {
            ext.SetValue("", ProgId);
            ext.SetValue("Content Type", "application/x-livewallpaper");
        }
        using (var prog = classes.CreateSubKey(ProgId)!)
        {
            prog.SetValue("", "TallaRia Wallpaper");
            using (var icon = prog.CreateSubKey("DefaultIcon")!)
                icon.SetValue("", $"\"{exe}\",0");
            using var command = prog.CreateSubKey(@"shell\open\command")!;
            // The shell replaces "%1" with the opened file's path; the quotes keep paths with
            // spaces whole.
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        SHChangeNotify(0x08000000, 0, 0, 0);   // SHCNE_ASSOCCHANGED
    }

    /// <summary>Uninstall: give the extension back. Only our own claim is
    /// removed, and only if the extension still points at this ProgID.</summary>
    public static void Unregister()
    {
        using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
        if (classes == null) return;
        using (var ext = classes.OpenSubKey(".livewallpaper"))
        {
            // A missing key yields null, which also differs from ProgId, so another program's
            // claim or no claim leaves everything untouched.
            if (ext?.GetValue("") as string != ProgId) return;
        }
        // Passing false means a key that is already gone raises no error.
        classes.DeleteSubKeyTree(".livewallpaper", false);
        classes.DeleteSubKeyTree(ProgId, false);
        SHChangeNotify(0x08000000, 0, 0, 0);
    }
}
