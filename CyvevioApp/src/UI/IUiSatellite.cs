namespace Cyvevio.App.UI;

/// <summary>A view that follows the app's state and thumbnails.</summary>
internal interface IUiSatellite
{
    /// <summary>
    /// Receives the app state and follows it.
    /// </summary>
    void Update(UiState state);
    void SetThumbnail(string id, string path);
}
