namespace Cyvevio.Core.Power;

/// <summary>Why rendering is paused.</summary>
public enum PauseReason
{
    /// <summary>The user froze the wallpaper.</summary>
    Frozen,

    /// <summary>The wallpaper is covered.</summary>
    Covered,

    /// <summary>A Space the user is in is fullscreen.</summary>
    Fullscreen,

    /// <summary>The display is asleep.</summary>
    Asleep,

    /// <summary>The screen is locked.</summary>
    Locked,

    /// <summary>The machine is too hot.</summary>
    Hot,

    /// <summary>Running on battery.</summary>
    Battery,
}
