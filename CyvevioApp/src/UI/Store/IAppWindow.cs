using Microsoft.UI.Xaml;

namespace Cyvevio.App.UI.Store;

/// <summary>The Store window as the tray sees it.</summary>
internal interface IAppWindow
{
    Window Window { get; }
    UiState State { get; }
    /// <summary>The interface language changed.</summary>
    event System.Action<IAppWindow, bool> Relocalize;
    void Update(UiState s);
    void Reveal();
    void SetThumbnail(string id, string path);
    void ShowConfig(UiConfig config);
    /// <summary>Opens the licensing page for the given reason.</summary>
    void ShowPaywall(string reason, bool haveCode = false);
    /// <summary>The first-run flow inside the same window.</summary>
    void ShowOnboarding();
    /// <summary>Opens the settings sections in the same window.</summary>
    void ShowSettings();
    /// <summary>Closes the window and releases the last reference to it.</summary>
    void CloseForGood();
}
