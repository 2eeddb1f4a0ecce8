namespace Cyvevio.App.UI.Store;

/// <summary>Every pill the window can draw.</summary>
internal enum BadgeKind { Live, Still, Free, Premium, Custom }
