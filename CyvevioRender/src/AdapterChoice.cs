namespace Cyvevio.Render;

/// <summary>Which adapter the player should create its device on, and why.</summary>
public sealed record AdapterChoice(long? Luid, bool ByScreens, string Placement);
