using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WinRTStorageFile = Windows.Storage.StorageFile;
using WinRTUserProfile = Windows.System.UserProfile;

namespace Cyvevio.App;

// Puts a rendered frame on the Windows lock screen.
internal static class LockScreenImage
{
	/// <summary>
	/// Frames live in their own subfolder, so the cleanup below only ever deletes files written by
	/// NewPath.
	/// </summary>
	static string Folder => Path.Combine(Settings.Folder, "LockScreen");

	// Each refresh gets its own filename: rewriting the same file in place is
	// not picked up by the lock screen, while a fresh path is seen as new content.
	public static string NewPath(string id) =>
		Path.Combine(Folder,
			$"{new string(id.Where(char.IsLetterOrDigit).Take(40).ToArray())}-{DateTime.UtcNow.Ticks}.png");

	public static async Task ApplyAsync(string png)
	{
		// The platform call takes a StorageFile rather than a path, so the path must be absolute
		// and the file must already exist.
		var file = await WinRTStorageFile.GetFileFromPathAsync(png);
		await WinRTUserProfile.LockScreen.SetImageFileAsync(file);
		// Old frames are deleted only after the new image is set, so the lock screen is never left
		// pointing at a removed file.
		foreach (var old in Directory.EnumerateFiles(Folder, "*.png")
			         .Where(f => !f.Equals(png, StringComparison.OrdinalIgnoreCase)))
			try { File.Delete(old); }
			catch (IOException) { /* still in use; removed on a later refresh */ }
	}
}
