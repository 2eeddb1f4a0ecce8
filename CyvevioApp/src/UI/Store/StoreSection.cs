namespace Cyvevio.App.UI.Store;

/// <summary>A page of the store.</summary>
internal enum StoreSection { Home, Explore, Library, Images, Screens, Premium, Settings, Wallpaper, Record }
