using Microsoft.Win32;

namespace Cyvevio.App;

/// <summary>Start with Windows: a value under the user's own Run key, so no
/// installer and no service; "--startup" tells the app how it was launched.</summary>
internal static class Startup
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "TallaRia";

    /// <summary>
    /// The command is built from the running executable's path, so it changes whenever the app is
    /// moved or updated.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\" --startup";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // An empty value counts as not enabled.
            return key?.GetValue(Name) is string s && s.Length > 0;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key)!;
            if (value) key.SetValue(Name, Command);
            else key.DeleteValue(Name, false);
        }
    }

    /// <summary>Keep the stored command pointing at the running build.</summary>
    public static void Refresh() { if (Enabled) Enabled = true; }
}
