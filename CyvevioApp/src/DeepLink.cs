using Microsoft.Win32;

namespace Cyvevio.App;

/// <summary>
/// Registers the app as the handler for its own address scheme, so a link on a web page can
/// hand a wallpaper to the installed app.
/// </summary>
internal static class DeepLink
{
    public const string Scheme = "tallaria";

    /// Under the current user rather than HKLM so the installer needs no elevation.
    public static void Register()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        key.SetValue("", "URL:TallaRia");
        key.SetValue("URL Protocol", "");
        using var icon = key.CreateSubKey(@"DefaultIcon");
        icon.SetValue("", $"\"{exe}\",0");
        using var command = key.CreateSubKey(@"shell\open\command");
        // The quoted %1 passes the whole link as one argument, which Is then recognises.
        command.SetValue("", $"\"{exe}\" \"%1\"");
    }

    /// <summary>
    /// False: no error when the key is already gone.
    /// </summary>
    public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Scheme, false);

    /// Whether a command-line argument is one of these addresses.
    public static bool Is(string arg) => arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);
}
