namespace Cyvevio.Platform.Shell;

/// <summary>
/// One entry of the tray menu. <see cref="TrayIcon"/> raises Command with <see cref="Id"/> when
/// it is chosen; an item with <see cref="Children"/> opens a submenu instead.
/// </summary>
public sealed record MenuItem(string Text, int Id)
{
    /// <summary>A line between groups: no text and Id 0.</summary>
    public static MenuItem Separator { get; } = new("", 0);

    public bool Enabled { get; init; } = true;

    public bool Checked { get; init; }

    /// <summary>Draws the check as a radio dot, for a choice among siblings.</summary>
    public bool Radio { get; init; }

    public IReadOnlyList<MenuItem>? Children { get; init; }
}
