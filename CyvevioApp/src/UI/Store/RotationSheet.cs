/*
 * Edits a working copy of a playlist and its screen choice, taken from a draft, and hands the
 * result to the store only when started. Each edit replaces the copy with a `with` expression and
 * then redraws. Build redraws the blurred backdrop and the left column (heading, fan, draggable
 * thumbnails). BuildRight redraws the preference chips and the action row. Chip clicks rebuild
 * only the right side, while removing, reordering or picking items rebuilds both. Start needs at
 * least two items; Escape or Cancel closes the overlay and discards every edit.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

using Windows.ApplicationModel.DataTransfer;
using Windows.System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Cyvevio.Core;
using Cyvevio.Core.Stills;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// The rotation composer: an overlay where the playlist being built is on
/// the left with its screens and schedule to its right, the order is edited
/// by dragging the thumbnails, and the choice is started, saved or cancelled.
/// </summary>
internal sealed class RotationSheet : Grid
{
   /// <summary>
   /// Opens the composer over the store.
   /// </summary>
   public static RotationSheet Show (StoreContext ctx, RotationDraft draft, Action? onClosed = null)
   {
      // The sheet is fully built by its constructor before it is handed to the store as an
      // overlay.
      RotationSheet sheet = new (ctx, draft);
      ctx.ShowOverlay (sheet, onClosed);
      return sheet;
   }

   private readonly StoreContext _ctx;

   /// <summary>The playlist being edited.</summary>
   private Playlist _p;

   /// <summary>The screens it plays on, null for all of them.</summary>
   private IReadOnlyList<string>? _screens;

   /// <summary>True when the playlist already exists, so the title and the action read as an edit.</summary>
   private readonly bool _editing;

   /// <summary>The first wallpaper, blurred, behind the panel.</summary>
   private readonly Grid _backdrop = new ();
   private readonly StackPanel _left = new () { Spacing = 22, Padding = new (40) };
   private readonly Grid _right = new () { Padding = new (40) };

   private RotationSheet (StoreContext ctx, RotationDraft draft)
   {
      _ctx = ctx;
      _p = draft.Playlist;
      _screens = draft.Screens;
      // Decided once, by matching the draft's Id against the known playlists; with no state yet,
      // the playlist counts as new.
      _editing = (ctx.State?.Playlists ?? Array.Empty<UiPlaylist> ()).Any (p => p.Id == _p.Id);

      // Lets the sheet itself take focus, so KeyDown sees Escape and Enter without the user
      // clicking first.
      IsTabStop = true;
      Background = StoreTheme.Brush (StoreTheme.Background);

      // The backdrop is only decoration beneath the card and must never take pointer input.
      _backdrop.IsHitTestVisible = false;
      Children.Add (_backdrop);

      // The panel: what plays on the left, where and how often on the right,
      // as one card.
      Grid body = new ();
      // Three columns: left at 1.1 star, a one-pixel divider, right at 1 star; on a
      // 1001-pixel-wide body that is about 524 and 476 pixels either side of the divider.
      body.ColumnDefinitions.Add (new () { Width = new (1.1, GridUnitType.Star) });
      body.ColumnDefinitions.Add (new () { Width = new (1) });
      body.ColumnDefinitions.Add (new () { Width = new (1, GridUnitType.Star) });
      body.Children.Add (_left);

      Rectangle divider = new () { Fill = StoreTheme.Brush (StoreTheme.White (0.08)) };
      Grid.SetColumn (divider, 1);
      body.Children.Add (divider);

      Grid.SetColumn (_right, 2);
      body.Children.Add (_right);

      Grid panel = new ()
      {
         Background = StoreTheme.Material (StoreTheme.Rgba (24, 26, 31, 0.82)),
         CornerRadius = new (30)
      };
      panel.Children.Add (body);
      Grid card = Rim.Over (panel, StoreTheme.White (0.12), cornerRadius: 30);
      card.HorizontalAlignment = HorizontalAlignment.Stretch;
      card.VerticalAlignment = VerticalAlignment.Stretch;

      // The shadow wraps the rimmed card, and the margin keeps the blurred backdrop visible around
      // it.
      Grid sheet = StoreShadow.Wrap (card, StoreTheme.Black (0.6), radius: 50, y: 40, cornerRadius: 30);
      sheet.Margin = new (72, 64, 72, 64);
      Children.Add (sheet);

      KeyDown += (_, e) =>
      {
         // Enter uses the same two-item minimum as Start and the enabled state of the start
         // button.
         if (e.Key is VirtualKey.Escape)
         { Close (); e.Handled = true; }
         else if (e.Key is VirtualKey.Enter && _p.Items.Count >= 2)
         { Start (); e.Handled = true; }
      };
      // Focus is requested once the sheet is loaded, since it has to be in the visual tree to
      // receive it.
      Loaded += (_, _) => Focus (FocusState.Programmatic);

      Build ();
   }

   // ----- State -----------------------------------------------------------

   private UiState? State => _ctx.State;

   /// <summary>The playlist's wallpapers, in the order given, the ones gone skipped.</summary>
   private List<StoreEntry> Entries
      => _p.Items.Select (id => ImagesKit.Find (State, _ctx, id))
                 .OfType<StoreEntry> ().ToList ();

   /// <summary>
   /// Both recompute Entries, and so look up every id, on each access. On an empty list All gives
   /// true and Any gives false, so an empty rotation counts as photos-only and as free.
   /// </summary>
   private bool OnlyPhotos => Entries.All (e => e.IsPhoto);
   private bool NeedsPremium => Entries.Any (e => !e.IsStill);

   private void Close () => _ctx.CloseOverlay (this);

   // ----- Building --------------------------------------------------------

   private void Build ()
   {
      // Entries is resolved once per rebuild and passed to the builders below.
      List<StoreEntry> entries = Entries;

      // The backdrop is cleared first, so it stays empty when the new first entry has no picture
      // file on disk.
      _backdrop.Children.Clear ();
      if (entries.FirstOrDefault () is { Picture: { } primary } && System.IO.File.Exists (primary))
      {
         // Decoding at 24 pixels wide and stretching leaves only soft colour; the 1.2 scale about
         // the centre pushes the edges past the bounds.
         Image backdrop = ImagesKit.Photo (primary, decodeWidth: 24);
         backdrop.Opacity = 0.9;
         backdrop.RenderTransform = new ScaleTransform { ScaleX = 1.2, ScaleY = 1.2 };
         backdrop.RenderTransformOrigin = new (0.5, 0.5);

         _backdrop.Children.Add (backdrop);
         _backdrop.Children.Add (new Rectangle { Fill = StoreTheme.Brush (StoreTheme.Black (0.35)) });
      }

      BuildLeft (entries);
      BuildRight ();
   }

   /// <summary>
   /// The heading: how many wallpapers, or photos, are in the rotation.
   /// </summary>
   private string Heading (List<StoreEntry> entries)
   {
      // Counts ids, not found entries, so missing wallpapers still count; for example 3 ids with
      // one missing and two photos found reads as three photos.
      int n = _p.Items.Count;
      if (n == 0)
      { return L.S ("rotation.empty"); }

      if (OnlyPhotos)
      { return n is 1 ? L.S ("rotation.photos.one") : L.F ("rotation.photos.many", n); }

      return n is 1 ? L.S ("rotation.items.one") : L.F ("rotation.items.many", n);
   }

   // ----- Left: what plays ------------------------------------------------

   private void BuildLeft (List<StoreEntry> entries)
   {
      // The left column is rebuilt from nothing on every Build.
      _left.Children.Clear ();

      StackPanel heading = new () { Spacing = 6 };
      heading.Children.Add (RowLabel.Make (L.S (_editing ? "rotation.edit" : "rotation.new")));
      heading.Children.Add (StoreFonts.Label (
         Heading (entries), 32, StoreFonts.Heavy, StoreTheme.Text,
         tracking: -0.8,
         align: TextAlignment.Left
      ));
      _left.Children.Add (heading);

      _left.Children.Add (Fan (entries));

      // The chosen wallpapers in order, each a card you can drag, with the
      // add button after them.
      StackPanel row = new () { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new (0, 2, 0, 2) };
      // Only the first thumbnail gets the highlighted rim, marking the one the rotation opens
      // with.
      for (int i = 0; i < entries.Count; i++)
      { row.Children.Add (Thumb (entries[i], i is 0)); }
      row.Children.Add (AddButton ());

      _left.Children.Add (new ScrollViewer
      {
         Content = row,
         HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
         HorizontalScrollMode = ScrollMode.Enabled,
         VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
         VerticalScrollMode = ScrollMode.Disabled
      });

      _left.Children.Add (StoreFonts.Label (
         L.S ("rotation.reorder"), 12, StoreFonts.Regular, StoreTheme.Muted,
         0, 2, TextAlignment.Left
      ));
   }

   /// <summary>
   /// The next three, fanned behind the first and each a touch more faded and
   /// turned, so what's playing reads as a stack rather than a banner.
   /// </summary>
   private FrameworkElement Fan (List<StoreEntry> entries)
   {
      // Front to back: each further right and higher, more turned and more faded.
      (double X, double Y, double W, double H, double Angle, double Opacity) [] slots =
      [
         (0, 44, 370, 226, 0, 1.0),
         (40, 28, 360, 225, 0, 0.85),
         (80, 14, 360, 225, 3, 0.65),
         (120, 0, 360, 225, 6, 0.45)
      ];

      // 270 is the front slot's top, 44, plus its height, 226.
      Canvas fan = new () { Height = 270 };

      // At most four cards are shown; slot i is used for the entry at position i.
      List<StoreEntry> front = entries.Take (4).ToList ();

      // With nothing chosen, a dashed placeholder takes the front slot's size and position.
      if (front.Count is 0)
      {
         Grid empty = new () { Width = 370, Height = 226 };
         empty.Children.Add (ImagesKit.Dashed (16, 1.5, 6, 5, StoreTheme.White (0.2)));
         TextBlock hint = StoreFonts.Label (L.S ("rotation.empty.hint"), 13, StoreFonts.Regular, StoreTheme.Muted,
                                         align: TextAlignment.Left);
         hint.HorizontalAlignment = HorizontalAlignment.Center;
         hint.VerticalAlignment = VerticalAlignment.Center;
         empty.Children.Add (hint);
         Canvas.SetTop (empty, 44);
         fan.Children.Add (empty);
      }

      // Added back to front so the first entry goes in last and is drawn on top; with two entries,
      // index 1 at (40, 28) goes first, then index 0 at (0, 44) covers it.
      for (int i = front.Count - 1; i >= 0; i--)
      {
         (double X, double Y, double W, double H, double Angle, double Opacity) slot = slots [i];
         Grid inner = ImagesKit.Clipped (ImagesKit.Picture (front [i], decodeWidth: 760), 16, StoreTheme.White (0.1), rimWidth: 1);
         inner.Width = slot.W;
         inner.Height = slot.H;

         Grid thumb = StoreShadow.Wrap (inner, StoreTheme.Black (0.5), radius: 30, y: 24, cornerRadius: 16);
         thumb.Width = slot.W;
         thumb.Height = slot.H;
         thumb.Opacity = slot.Opacity;
         // Each card turns about its own centre, so the angle does not shift its canvas position.
         thumb.RenderTransform = new RotateTransform { Angle = slot.Angle, CenterX = slot.W / 2, CenterY = slot.H / 2 };

         Canvas.SetLeft (thumb, slot.X);
         Canvas.SetTop (thumb, slot.Y);

         fan.Children.Add (thumb);
      }

      return fan;
   }

   /// <summary>
   /// One selection: dragged along to change the order, right-clicked to leave the
   /// rotation, and the first marked as the one that opens it.
   /// </summary>
   private FrameworkElement Thumb (StoreEntry e, bool first)
   {
      // Decoded at 168 pixels, twice the 84-pixel display width.
      Grid inner = ImagesKit.Clipped (ImagesKit.Picture (e, decodeWidth: 168), 10,
                                           first ? StoreTheme.Text : Microsoft.UI.Colors.Transparent, rimWidth: 2);
      inner.Width = 84;
      inner.Height = 52;
      ToolTipService.SetToolTip (inner, e.Title);

      MenuFlyout flyout = new ();
      MenuFlyoutItem remove = new () { Text = L.S ("images.action.remove") };
      remove.Click += (_, _) =>
      {
         // Drops every occurrence of the id, then rebuilds both sides because the count, fan and
         // premium note may change.
         _p = _p with { Items = _p.Items.Where (x => x != e.Id).ToList () };
         Build ();
      };
      flyout.Items.Add (remove);
      inner.ContextFlyout = flyout;

      // The drag carries the id, tagged so a drop only takes the sheet's own.
      inner.CanDrag = true;
      inner.AllowDrop = true;
      inner.DragStarting += (_, a) =>
      {
         // The prefix is what the drop handler checks before treating the text as an id from this
         // sheet.
         a.Data.SetText ("rotation:" + e.Id);
         a.Data.RequestedOperation = DataPackageOperation.Move;
      };
      inner.DragOver += (_, a) =>
      {
         // Any text is accepted while hovering; foreign text is only rejected once dropped.
         if (a.DataView.Contains (StandardDataFormats.Text))
         { a.AcceptedOperation = DataPackageOperation.Move; a.Handled = true; }
      };
      inner.Drop += async (_, a) =>
      {
         // Marked handled before the await, while the event is still being dispatched.
         a.Handled = true;
         if (!a.DataView.Contains (StandardDataFormats.Text)) { return; }

         string data = await a.DataView.GetTextAsync ();
         if (!data.StartsWith ("rotation:", StringComparison.Ordinal)) { return; }

         // Takes everything after the first colon, the prefix's own, so "rotation:abc" yields
         // "abc" even if the id contains colons.
         string moved = data [(data.IndexOf (':') + 1)..];
         List<string> order = _p.Items.ToList ();
         // The moved item takes the target's index. Dragging d onto b in [a,b,c,d] gives from 3,
         // to 1: [a,b,c] then [a,d,b,c]. Dragging a onto c gives from 0, to 2: [b,c,d] then
         // [b,c,a,d], so forward moves land after the target.
         int from = order.IndexOf (moved), to = order.IndexOf (e.Id);
         // An id no longer in the list, or a drop onto itself, changes nothing and skips the
         // rebuild.
         if (from >= 0 && to >= 0 && from != to)
         {
            order.RemoveAt (from);
            order.Insert (to, moved);
            _p = _p with { Items = order };
            Build ();
         }
      };

      return inner;
   }

   /// <summary>
   /// A plus where the next wallpaper goes: the whole library to pick from, with
   /// what's already in the rotation ticked and, without Premium, the moving and
   /// locked ones closed.
   /// </summary>
   private FrameworkElement AddButton ()
   {
      Grid inner = new () { Width = 52, Height = 52 };
      inner.Children.Add (ImagesKit.Dashed (10, 1.5, 5, 4, StoreTheme.White (0.3)));

      TextBlock plus = StoreFonts.Label ("+", 20, StoreFonts.Regular,
                                          StoreTheme.Rgb (195, 199, 207), align: TextAlignment.Left);
      plus.HorizontalAlignment = HorizontalAlignment.Center;
      plus.VerticalAlignment = VerticalAlignment.Center;
      inner.Children.Add (plus);

      // A transparent rather than absent background lets the whole 52 by 52 square receive clicks,
      // not just the dashed outline and glyph.
      inner.Background = StoreTheme.Brush (Microsoft.UI.Colors.Transparent);

      return new PlainButton (inner, OpenPicker, L.S ("rotation.add"))
      { VerticalAlignment = VerticalAlignment.Center };
   }

   private void OpenPicker ()
   {
      // Assumes the state is loaded whenever the add button can be pressed.
      bool premium = State!.Premium.IsPremium;

      // Without Premium, moving or locked entries are flagged; the picker's result then replaces
      // the item list wholesale, keeping its order.
      WallpaperPicker.Show (
         _ctx, L.S ("rotation.add"),
         WallpaperPicker.RotationSections (State, _ctx),
         multiple: true,
         chosen: _p.Items,
         premium: e => !premium && (!e.IsStill || e.Locked),
         onDone: ids => { _p = _p with { Items = ids.ToList () }; Build (); }
      );
   }

   // ----- Right: where and how often --------------------------------------

   private void BuildRight ()
   {
      // Rows and children are reset because every chip click runs this method again.
      _right.Children.Clear ();
      _right.RowDefinitions.Clear ();
      _right.RowDefinitions.Add (new () { Height = new (1, GridUnitType.Star) });
      _right.RowDefinitions.Add (new () { Height = GridLength.Auto });

      StackPanel prefs = new () { Spacing = 22 };

      // Where, only when there is more than one screen to choose between.
      IReadOnlyList<UiScreen> screens = State!.Screens;
      // The screen group appears only when there is a choice to make.
      if (screens.Count > 1)
      {
         // "All" is on when no list is set; a screen's chip is on only when the list holds exactly
         // that one device, so a draft listing two screens lights no chip.
         List<UIElement> where = [ Chip (L.S ("rotation.where.all"), _screens is null, () => _screens = null) ];
         foreach (UiScreen s in screens)
         { where.Add (Chip (ScreenName (s), _screens is not null && _screens.Count is 1 && _screens [0] == s.Device, () => _screens = [ s.Device ])); }
         prefs.Children.Add (Group (L.S ("rotation.where"), where));
      }

      // One chip per offered interval, lit when it equals the playlist's current minutes.
      prefs.Children.Add (Group (L.S ("rotation.every"), Playlist.IntervalChoices.Select (m =>
         (UIElement) Chip (ImagesKit.IntervalLabel (m), _p.Minutes == m, () => _p = _p with { Minutes = m })
      ).ToList ()));

      prefs.Children.Add (Group (L.S ("rotation.order"),
      [
         Chip (L.S ("rotation.order.sequence"), !_p.Shuffle, () => _p = _p with { Shuffle = false }),
         Chip (L.S ("rotation.order.shuffle"), _p.Shuffle, () => _p = _p with { Shuffle = true })
      ]));

      // Same-or-different images per screen only matters when playing on all screens, so it is
      // hidden once a single screen is chosen.
      if (screens.Count > 1 && _screens is null)
      {
         prefs.Children.Add (Group (L.S ("rotation.screens"),
         [
            Chip (L.S ("rotation.screens.same"), !_p.DifferentPerScreen, () => _p = _p with { DifferentPerScreen = false }),
            Chip (L.S ("rotation.screens.different"), _p.DifferentPerScreen, () => _p = _p with { DifferentPerScreen = true })
         ]));
      }

      Grid crossfade = new ();
      crossfade.Children.Add (StoreFonts.Label (
         L.S ("rotation.crossfade"), 14, StoreFonts.Regular, StoreTheme.Text,
         align: TextAlignment.Left
      ));
      // The switch updates the copy without a rebuild, since it shows its own state.
      crossfade.Children.Add (ImagesKit.Switch (_p.Crossfade, on => _p = _p with { Crossfade = on }, 1.1));
      prefs.Children.Add (crossfade);
      _right.Children.Add (prefs);

      // Actions, pinned to the bottom-right, with the state beside them.
      Grid actions = new () { ColumnSpacing = 10 };
      actions.ColumnDefinitions.Add (new () { Width = new (1, GridUnitType.Star) });
      actions.ColumnDefinitions.Add (new () { Width = GridLength.Auto });
      actions.ColumnDefinitions.Add (new () { Width = GridLength.Auto });

      // Three outcomes: stills only (including an empty rotation) shows the free note; non-still
      // content without Premium shows the Premium note; non-still content with Premium shows no
      // note.
      if (!NeedsPremium)
      {
         // Stills only, so the rotation needs no Premium.
         actions.Children.Add (StoreFonts.Label (
            L.S ("rotation.free"), 12, StoreFonts.Regular,
            StoreTheme.Rgb (166, 217, 184),
            0, 3, TextAlignment.Left
         ));
      }
      else if (!State.Premium.IsPremium)
      { actions.Children.Add (StoreFonts.Label (L.S ("rotation.premium"), 12, StoreFonts.Regular, StoreTheme.Premium, 0, 3, TextAlignment.Left)); }

      // The first child is a note only when one of the branches above added it, as the buttons
      // come after.
      if (actions.Children.FirstOrDefault () is FrameworkElement note)
      { note.VerticalAlignment = VerticalAlignment.Center; }

      PlainButton cancel = ImagesKit.Chip (L.S ("rotation.cancel"), on: false, Close,
                                            height: 48, radius: 22, padding: 13, enabled: true);
      Grid.SetColumn (cancel, 1);
      actions.Children.Add (cancel);

      PlainButton go = ImagesKit.Chip (L.S (_editing ? "rotation.save" : "rotation.start"), on: true, Start,
                                        height: 48, radius: 24, padding: 14, enabled: _p.Items.Count >= 2);
      Grid.SetColumn (go, 2);
      actions.Children.Add (go);

      Grid.SetRow (actions, 1);
      _right.Children.Add (actions);
   }

   /// <summary>
   /// A screen's name as shown on its chip.
   /// </summary>
   private static string ScreenName (UiScreen s) => s.Name;

   /// <summary>
   /// Runs the setter, then redraws the right side so only the chosen chip in each group stays lit;
   /// the left side is unaffected by these settings.
   /// </summary>
   private PlainButton Chip (string title, bool on, Action set)
      => ImagesKit.Chip (title, on, () => { set (); BuildRight (); },
                          height: 36, radius: 15, padding: 13);

   private static StackPanel Group (string title, IReadOnlyList<UIElement> chips)
   {
      StackPanel stack = new () { Spacing = 10 };
      stack.Children.Add (RowLabel.Make (title));

      ImagesKit.Flow flow = new () { Spacing = 8 };
      foreach (UIElement chip in chips) { flow.Children.Add (chip); }
      stack.Children.Add (flow);
      return stack;
   }

   // ----- Starting --------------------------------------------------------

   private void Start ()
   {
      // Checked again because both the Enter key and the start button call here.
      if (_p.Items.Count < 2) { return; }

      // The edited playlist and screen list are handed over before the overlay closes; until now
      // nothing outside the sheet has changed.
      _ctx.Actions.StartPlaylist (_p, _screens);
      Close ();
   }
}
