namespace Cyvevio.App;

/// <summary>Supplies still images by position.</summary>
internal interface IStillSource
{
    /// <summary>
    /// Picks an item by its position in the source.
    /// </summary>
    StillItem Pick(int index);
    bool Crossfade { get; }
}
