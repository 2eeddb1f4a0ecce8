namespace Cyvevio.App.UI.Store;

/// <summary>The individually addressable settings pages.</summary>
internal enum SettingsSection
{
    /// <summary>
    /// The order of the pages follows this declaration.
    /// </summary>
    General, Energy, Music, Automation, LockScreen, Language, Storage, License, About
}
