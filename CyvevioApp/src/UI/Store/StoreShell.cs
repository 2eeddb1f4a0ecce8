using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Text;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Persistent chrome: the background, the floating topbar, the page content host
/// and a centered overlay layer used by share modals and dialogs.
/// </summary>
internal sealed class StoreShell : UserControl
{
	private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".heic", ".heif"];
	private readonly StoreContext _ctx;
	private readonly Grid _root = new();
	private readonly Grid _pageHost = new();
	private readonly Grid _overlays = new();
	private readonly TopBar _bar;
	private readonly Grid _bannerHost;
	private readonly Dictionary<string, StorePageBase> _pages = [];
	private readonly List<(UIElement View, Action? Closed)> _overlayStack = [];
	private StorePageBase? _current;
	private FrameworkElement? _dropHint;
	private DispatcherTimer? _bannerTimer;

	public StoreContext Context => _ctx;
	public StoreRouter Router => _ctx.Router;
	public StorePageBase? CurrentPage => _current;

	/// <summary>Fires when chrome state (logo, layout) changes for hit-region computation.</summary>
	public event Action? ChromeChanged;

	public StoreShell(StoreContext ctx)
	{
		_ctx = ctx;

		// The context routes overlay and banner requests here, so pages can raise them without a
		// shell reference.
		_ctx.ShowOverlayImpl = ShowOverlay;
		_ctx.CloseOverlayImpl = CloseOverlay;
		_ctx.BannerImpl = ShowBanner;

		FontFamily = StoreFonts.Text;
		RequestedTheme = ElementTheme.Dark;
		IsTextScaleFactorEnabled = false;
		IsTabStop = true;
		UseSystemFocusVisuals = false;
		_root.Background = StoreTheme.Brush(StoreTheme.Background);

		_bar = new TopBar(ctx);
		_bar.Changed += () => ChromeChanged?.Invoke();
		_bannerHost = new Grid
		{
			VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 0, 0, 24)
		};

		// Child order is the paint order: pages, topbar, overlays, banner, hairline; overlays
		// therefore cover the bar and the banner stays above dialogs.
		_root.Children.Add(_pageHost);
		_root.Children.Add(_bar);
		_root.Children.Add(_overlays);
		_root.Children.Add(_bannerHost);
		// Hairline scrim above the topbar icon row; matches web header bottom border
		_root.Children.Add(new Rectangle
		{
			Height = 1, VerticalAlignment = VerticalAlignment.Top,
			Fill = StoreTheme.Brush(StoreTheme.White(0.15)), IsHitTestVisible = false
		});
		Content = _root;

		ctx.Router.Changed += (_, route) => Show(route);
		EnableImageDrop();
	}

	public void Update(UiState state)
	{
		// Stored on the context so pages built later start from the latest state in Show.
		_ctx.State = state;
		_bar.Update(state);
		foreach (var page in _pages.Values) page.Update(state);
	}

	public void SetThumbnail(string id, string path)
	{
		// Cached so pages built later receive thumbnails already delivered.
		_ctx.Thumbnails[id] = path;
		foreach (var page in _pages.Values) page.SetThumbnail(id, path);
	}

	public void ShowConfig(UiConfig config) => _current?.ShowConfig(config);

	/// <summary>The buttons that should be hit-testable in the custom title bar (not draggable).</summary>
	public IEnumerable<FrameworkElement> BarControls => _bar.Interactive;

	/// <summary>
	/// Wallpaper and Record pages are cached per argument, e.g. "Wallpaper:42"; every other section
	/// keeps one page.
	/// </summary>
	private static string Key(StoreRoute r) =>
		r.Section is StoreSection.Wallpaper or StoreSection.Record ? $"{r.Section}:{r.Arg}" : r.Section.ToString();

	private void Show(StoreRoute route)
	{
		var key = Key(route);
		if (!_pages.TryGetValue(key, out var page))
		{
			// Only per-argument pages carry a ':' in their key, so building any page evicts every
			// cached Wallpaper or Record page and at most one id-specific page is ever kept. The new
			// page is added after the sweep so it survives.
			page = Build(route);
			// Per-id pages are dropped whenever a new page is built.
			foreach (var old in _pages.Where(kv => kv.Key.Contains(':')).Select(kv => kv.Key).ToList())
			{
				_pages[old].Hidden();
				_pages.Remove(old);
			}
			_pages[key] = page;
			if (_ctx.State is { } s) page.Update(s);
			foreach (var (id, path) in _ctx.Thumbnails) page.SetThumbnail(id, path);
		}

		// A route to the page already current skips Hidden but still calls Shown, so pages must
		// tolerate repeated Shown calls.
		if (_current != null && !ReferenceEquals(_current, page)) _current.Hidden();
		_pageHost.Children.Clear();
		_pageHost.Children.Add(page);
		_current = page;
		page.Shown(route);
		// Bare content pages run edge to edge; the topbar overlays them (web app-header).
		_bar.Visibility = route.ShowsTopBar ? Visibility.Visible : Visibility.Collapsed;
		_bar.SetRoute(route);

		// Subtle content fade on detail routes; none on entering a section.
		if (!route.IsSection)
		{
			// Opacity is reset before the storyboard starts so the fade begins from fully clear.
			page.Opacity = 0;
			var anim = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(250) };
			Storyboard.SetTarget(anim, page);
			Storyboard.SetTargetProperty(anim, "Opacity");
			var storyboard = new Storyboard();
			storyboard.Children.Add(anim);
			storyboard.Begin();
		}
		else
			page.Opacity = 1;

		// Raised after the bar's visibility and route are set so hit regions are computed from the
		// final layout.
		ChromeChanged?.Invoke();
	}

	private StorePageBase Build(StoreRoute route) => route.Section switch
	{
		StoreSection.Home => new HomePage(_ctx, route),
		StoreSection.Explore => new ExplorePage(_ctx, route),
		StoreSection.Library => new LibraryPage(_ctx, route),
		StoreSection.Images => new MyImagesPage(_ctx, route),
		StoreSection.Screens => new ScreensPage(_ctx, route),
		StoreSection.Premium => new PremiumPage(_ctx, route),
		StoreSection.Settings => new SettingsPage(_ctx, route),
		StoreSection.Wallpaper or StoreSection.Record => new WallpaperPage(_ctx, route),
		_ => new HomePage(_ctx, route)
	};


	// ---------- overlays ----------

	private void ShowOverlay(UIElement view, Action? closed)
	{
		// The list mirrors the children of _overlays so the latest overlay is both topmost and the
		// one closed by a null view.
		_overlayStack.Add((view, closed));
		_overlays.Children.Add(view);
	}

	private void CloseOverlay(UIElement? view)
	{
		// A null view closes the top overlay; an unknown view or an empty stack gives -1 and does
		// nothing.
		var index = view == null ? _overlayStack.Count - 1 : _overlayStack.FindIndex(o => o.View == view);
		if (index < 0) return;
		var (element, closed) = _overlayStack[index];
		_overlayStack.RemoveAt(index);
		_overlays.Children.Remove(element);
		// The callback runs after removal, so it may open another overlay without it being
		// dropped.
		closed?.Invoke();
	}

	// ---------- info banner ----------
	// Soft capsule, bottom-center, auto-dismisses after 5s.

	private void ShowBanner(string text)
	{
		// Only one banner shows at a time; a new one replaces the old.
		_bannerHost.Children.Clear();
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
		var label = StoreFonts.Label(text, 13, StoreFonts.Regular, StoreTheme.Text, maxLines: 2, align: TextAlignment.Left);
		label.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add(label);
		var close = new PlainButton(StoreIcons.View(StoreIcon.Close, 11, color: StoreTheme.Muted), () => _bannerHost.Children.Clear())
		{
			VerticalAlignment = VerticalAlignment.Center
		};
		row.Children.Add(close);
		var pill = Capsule.Round(new Border
		{
			Padding = new Thickness(16, 10, 16, 10),
			Background = StoreTheme.Material(StoreTheme.Black(0.2)),
			BorderBrush = StoreTheme.Brush(StoreTheme.White(0.12)), BorderThickness = new Thickness(1), Child = row
		});
		_bannerHost.Children.Add(pill);

		// The earlier timer is stopped so it cannot clear the new banner early; each banner gets
		// its full 5 s.
		_bannerTimer?.Stop();
		_bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
		_bannerTimer.Tick += (_, _) =>
		{
			_bannerTimer?.Stop();
			// Guards against clearing a later banner if this pill was already closed or replaced.
			if (_bannerHost.Children.Contains(pill)) _bannerHost.Children.Clear();
		};
		_bannerTimer.Start();
	}

	// ---------- image drag & drop ----------
	// Any image dropped anywhere is imported and opens My Images.

	private void EnableImageDrop()
	{
		AllowDrop = true;

		DragOver += (_, e) =>
		{
			// Only file drags are accepted; other payloads keep the default refusal and show no
			// hint.
			if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
			e.AcceptedOperation = DataPackageOperation.Copy;
			e.DragUIOverride.IsCaptionVisible = false;
			e.DragUIOverride.IsGlyphVisible = false;
			// DragOver fires repeatedly; ShowDropHint returns early once the hint exists.
			ShowDropHint(true);
		};
		DragLeave += (_, _) => ShowDropHint(false);

		Drop += async (_, e) =>
		{
			// The hint is removed before the async read so it never lingers while files load.
			ShowDropHint(false);
			if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
			var items = await e.DataView.GetStorageItemsAsync();
			var paths = items.Select(i => i.Path)
				.Where(p => ImageExtensions.Contains(System.IO.Path.GetExtension(p).ToLowerInvariant())).ToList();
			// Drops with no images neither import nor navigate.
			if (paths.Count == 0) return;
			_ctx.Actions.ImportImages(paths);
			_ctx.Router.Go(StoreRoute.Images);
		};
	}

	// Drop prompt matching the web: cloud icon, "drop images to add them",
	// and the privacy line under it.
	private void ShowDropHint(bool on)
	{
		if (!on)
		{
			if (_dropHint != null) _root.Children.Remove(_dropHint);
			_dropHint = null;
			return;
		}

		// The hint is built once per drag and reused until DragLeave or Drop removes it.
		if (_dropHint != null) return;
		var col = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		var cloud = StoreIcons.View(StoreIcon.Upload, 44, 1.2);
		cloud.HorizontalAlignment = HorizontalAlignment.Center;
		col.Children.Add(cloud);
		col.Children.Add(StoreFonts.Label(L.S("images.dropMore"), 20, StoreFonts.Semibold, StoreTheme.Text, maxLines: 1));
		col.Children.Add(StoreFonts.Label(L.S("images.privacy"), 13, StoreFonts.Regular, StoreTheme.Soft, maxLines: 1));
		var panel = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		panel.Children.Add(new Rectangle
		{
			RadiusX = 28, RadiusY = 28,
			Stroke = StoreTheme.Brush(StoreTheme.White(0.6)), StrokeThickness = 2, StrokeDashArray = [4, 4]
		});
		col.Margin = new Thickness(40);
		panel.Children.Add(col);
		// Not hit-testable so it cannot steal drag events from the shell underneath.
		_dropHint = new Grid { Background = StoreTheme.Brush(StoreTheme.Black(0.55)), IsHitTestVisible = false, Children = { panel } };
		_root.Children.Add(_dropHint);
	}
}
