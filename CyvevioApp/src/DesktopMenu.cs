using Microsoft.Win32;

namespace Cyvevio.App;

/// <summary>
/// Two entries on the desktop's own right-click menu, one for the next wallpaper and one for
/// the previous, each a shell verb under the current user's DesktopBackground key that starts
/// the app with an argument.
///
/// Two entries rather than one with a submenu, each with its own key, so neither competes with
/// a verb something else has already put there.
/// </summary>
internal static class DesktopMenu
{
	/// <summary>
	/// Under HKCU, the key Explorer checks for extra verbs on the desktop.
	/// </summary>
	private const string ShellKey = @"Software\Classes\DesktopBackground\Shell";

	/// <summary>One subkey per verb: the subkey's name is what a user sees in regedit and what
	/// Unregister removes; the label itself is the MUIVerb value.</summary>
	private const string NextKey = "TallaRia.Next";
	private const string PreviousKey = "TallaRia.Previous";

	// The name an earlier single-verb build wrote; removed so it doesn't linger beside the pair.
	private const string LegacyKey = "TallaRia";

	/// <summary>Passed after the executable path.</summary>
	public const string NextArg = "--next";
	public const string PreviousArg = "--previous";

	/// <summary>
	/// Writes both verbs to HKCU, rewriting whatever was there, so the exe path and the titles
	/// in each command line and label are current.
	/// </summary>
	public static void Register(string nextTitle, string previousTitle)
	{
		// Null when the process path can't be determined; then nothing is written.
		string? exe = Environment.ProcessPath;
		if (exe is null)
			return;
		// CreateSubKey, not Registry.SetValue: nothing guarantees the key exists on a fresh profile.
		using RegistryKey shell = Registry.CurrentUser.CreateSubKey(ShellKey);
		// Remove the name an earlier build used.
		shell.DeleteSubKeyTree(LegacyKey, throwOnMissingSubKey: false);
		Write(shell, NextKey, nextTitle, exe, NextArg, separatorBefore: true);
		Write(shell, PreviousKey, previousTitle, exe, PreviousArg, separatorBefore: false);
	}

	private static void Write(RegistryKey shell, string name, string title, string exe, string arg, bool separatorBefore)
	{
		using RegistryKey key = shell.CreateSubKey(name);
		key.SetValue("MUIVerb", title);
		// The quotes keep a path with spaces whole.
		key.SetValue("Icon", $"\"{exe}\",0"); // index 0: the exe's own first icon
		// Next leads the pair with a separator above it; Previous trails with one below.
		// The other side's value is removed.
		if (separatorBefore)
		{
			key.SetValue("SeparatorBefore", "");
			key.DeleteValue("SeparatorAfter", throwOnMissingValue: false);
		}
		else
		{
			key.SetValue("SeparatorAfter", "");
			key.DeleteValue("SeparatorBefore", throwOnMissingValue: false);
		}
		using RegistryKey command = key.CreateSubKey("command");
		// The default value of the command key is the command line Explorer runs, e.g.
		// "C:\App\app.exe" --next.
		command.SetValue("", $"\"{exe}\" {arg}");
	}

	/// <summary>
	/// Deletes both verbs, tolerant of them having been cleared by something else.
	/// </summary>
	public static void Unregister()
	{
		using RegistryKey? shell = Registry.CurrentUser.OpenSubKey(ShellKey, writable: true);
		if (shell is null) return;
		shell.DeleteSubKeyTree(NextKey, throwOnMissingSubKey: false);
		shell.DeleteSubKeyTree(PreviousKey, throwOnMissingSubKey: false);
		// Remove the pre-split verb too, or a profile that ever had it keeps the entry.
		shell.DeleteSubKeyTree(LegacyKey, throwOnMissingSubKey: false);
	}

	/// <summary>
	/// Whether the verbs are registered: checked on the Next verb's command line, since both
	/// are written by <see cref="Register"/> and torn down by <see cref="Unregister"/> together.
	/// </summary>
	public static bool Registered
	{
		get
		{
			using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
				ShellKey + "\\" + NextKey + "\\command");
			// A missing key or an empty command both read as not registered.
			return key?.GetValue("") is string cmd && cmd.Length > 0;
		}
	}
}
