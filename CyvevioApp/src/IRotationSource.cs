namespace Cyvevio.App;

/// <summary>A still source that can also name and place the items it rotates through.</summary>
internal interface IRotationSource : IStillSource
{
    /// <summary>
    /// Gives the id of the item at a position, which StillOf and PlaceLive then take.
    /// </summary>
    string ItemAt(int index);
    StillItem StillOf(string id);
    Placed PlaceLive(string id);
}
