namespace Cyvevio.App.UI.Store;

/// <summary>Every glyph the window draws, named.</summary>
internal enum StoreIcon
{
    Search, Screens, Gear, Heart, HeartFill, Share, Back, Forward, Plus, Lock, Check, Trash, Close,
    /// <summary>
    /// Each member names one glyph the window draws.
    /// </summary>
    Rotate, Sliders, Upload, CloudOff, Copy, Grid, Video, Devices, Star, GemStroke, PlanCircle
}
