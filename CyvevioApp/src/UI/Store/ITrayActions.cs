namespace Cyvevio.App.UI.Store;

/// <summary>What the window asks of the tray: the things the tray menu already knows how to do.</summary>
internal interface ITrayActions
{
    void Next(int step);
    void Quit();
    /// <summary>The staged build's version when an update is downloaded and waiting on a restart, else "".</summary>
    string UpdateVersion { get; }
    void RestartToUpdate();
    void SendFeedback();
}
