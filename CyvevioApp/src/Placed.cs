using Cyvevio.Core.Config;
using Cyvevio.Platform;

namespace Cyvevio.App;

/// <summary>
/// A placed wallpaper and the configuration it runs with.
/// </summary>
internal sealed record Placed(LoadedWallpaper Wallpaper, IReadOnlyDictionary<string, ConfigValue> Config)
{
	public string Id => Wallpaper.Manifest.Id;
}
