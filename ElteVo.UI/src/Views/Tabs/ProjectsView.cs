/*
 * Lists the .flp files found anywhere under a projects folder, filters them by the search box, and
 * lets each project row expand to show the sample paths that FlpReader finds in the file. When the
 * view attaches to the visual tree it reloads and starts a FileSystemWatcher, whose events reach
 * the UI thread and restart a 250 ms timer, so a burst of file changes leads to a single Reload.
 * Reload rebuilds _allItems, and ApplyFilter copies the matches into _visible and into the host
 * panel, building each item's row once and caching it on the item. Sample rows can be dragged out
 * as files once the pointer has moved a few pixels. Context menus open, reveal, copy, rename or
 * delete projects; rename and delete go through a modal prompt and end in a Reload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElteVo.Services.FlpReader;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Input.Platform;
using ElteVo.Storage;
using ElteVo.UI.Controls;

namespace ElteVo.UI.Views.Tabs;

public partial class ProjectsView : UserControl
{
    /// <summary>
    /// Projects subfolder under AppPaths.Root. ApplyFolderVisibility always works on this path, not
    /// on _root.
    /// </summary>
    private static readonly string DefaultRoot = System.IO.Path.Combine(ElteVo.Storage.AppPaths.Root, "Projects");

    /// <summary>
    /// Project headers and sample rows share this width and height, and the fixed canvas offsets
    /// below assume them; for example the caret at x 400 fits inside the 420 row.
    /// </summary>
    private const double RowWidth = 420;
    private const double HeaderHeight = 44;

    private static readonly Color RowHoverColor  = Color.FromRgb(0x1A, 0x1A, 0x1A);
    private static readonly Color TileBgColor    = Color.FromRgb(0x23, 0x23, 0x23);
    private static readonly Color TitleFgColor   = Color.FromRgb(0xDC, 0xDC, 0xD2);
    private static readonly Color SubFgColor     = Color.FromRgb(0x80, 0x80, 0x7A);
    private static readonly Color MutedFgColor   = Color.FromRgb(0xB4, 0xB4, 0xAA);
    private static readonly Color AccentColor    = Color.FromRgb(0xFF, 0xE7, 0x65);

    /// <summary>
    /// Each call makes a new brush, so no two controls share a brush instance.
    /// </summary>
    private static SolidColorBrush B(Color c) => new(c);

    /// <summary>
    /// Every project from the last successful Reload, sorted by file name; _visible holds the
    /// filtered subset in the same order.
    /// </summary>
    private readonly List<FlpItem> _allItems = new();
    private readonly List<FlpItem> _visible = new();
    /// <summary>
    /// StartWatcher creates the watcher and the timer together and StopWatcher clears both;
    /// OnFsEvent takes a null timer to mean the view is no longer watching.
    /// </summary>
    private FileSystemWatcher? _watcher;
    private DispatcherTimer? _reloadDebounce;

    public ProjectsView()
    {
        InitializeComponent();
        // The _root initializer has already run, so this creates the default folder if needed; a
        // failure is ignored and Reload then reports the missing folder.
        try { Directory.CreateDirectory(_root); } catch { }
        SearchBox.TextChanged += (_, _) => ApplyFilter();
        // Runs on every attach, so re-attaching the view rebuilds the list and restarts watching;
        // detaching stops the watcher and timer.
        AttachedToVisualTree += (_, _) => { Reload(); StartWatcher(); };
        DetachedFromVisualTree += (_, _) => StopWatcher();
    }

    private string _root = DefaultRoot;

    /// <summary>
    /// Windows only: the projects folder carries the hidden attribute while "ShowProjectsFolder"
    /// is off. The files inside are not touched. Run at start and when the Settings toggle changes.
    /// </summary>
    internal static void ApplyFolderVisibility()
    {
        // Hidden is a Windows file attribute, so other platforms leave the folder alone.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // CreateDirectory returns the folder's info whether or not it already existed, so the
            // folder is created first if missing.
            var dir = Directory.CreateDirectory(DefaultRoot);
            // Only the Hidden bit is flipped and other attributes are kept; with the setting
            // missing, the default of true leaves the folder visible.
            dir.Attributes = ElteVo.UI.Services.OverlaySettings.GetBool("ShowProjectsFolder", true)
                ? dir.Attributes & ~FileAttributes.Hidden
                : dir.Attributes | FileAttributes.Hidden;
        }
        // Failure leaves the folder as it was.
        catch { }
    }

    private void StartWatcher()
    {
        // Clears any earlier watcher and timer first, so a repeated attach never leaves two
        // watchers raising events.
        StopWatcher();
        try
        {
            // This return also skips creating the timer, so with no folder there is neither
            // watcher nor debounce until the next attach.
            if (!Directory.Exists(_root)) return;
            // Uses the same pattern and recursive search as Reload, so every file the list can
            // show is watched.
            _watcher = new FileSystemWatcher(_root, "*.flp")
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents  = true
            };
            _watcher.Created += OnFsEvent;
            _watcher.Deleted += OnFsEvent;
            _watcher.Renamed += OnFsEvent;
            // Changed is wired with Size and LastWrite in the filter, so saving an existing
            // project also refreshes its size and date.
            _watcher.Changed += OnFsEvent;
        }
        catch { _watcher = null; }

        // If the watcher could not be built the timer is still created, so a manual Reload is
        // unaffected and events simply never arrive.
        _reloadDebounce = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        // The timer stops itself before reloading, so each quiet period yields exactly one Reload.
        _reloadDebounce.Tick += (_, _) => { _reloadDebounce.Stop(); Reload(); };
    }

    private void StopWatcher()
    {
        // Raising is switched off before Dispose so no further events are queued; errors during
        // teardown are ignored.
        try { if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); } }
        catch { }
        _watcher = null;
        try { _reloadDebounce?.Stop(); } catch { }
        _reloadDebounce = null;
    }

    /// <summary>
    /// Watcher events arrive off the UI thread, so the timer is only touched inside a posted UI
    /// action.
    /// </summary>
    private void OnFsEvent(object sender, FileSystemEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_reloadDebounce == null) return;
            // Stop then Start restarts the 250 ms interval: events at 0, 100 and 200 ms give one
            // Reload at about 450 ms.
            _reloadDebounce.Stop();
            _reloadDebounce.Start();
        });
    }

    public void Reload()
    {
        // Every reload makes new FlpItem objects, so expansion state, loaded samples and cached
        // rows from before are discarded.
        _allItems.Clear();
        try
        {
            // A missing folder clears the panel and shows the path in the empty hint instead of an
            // empty list.
            if (!Directory.Exists(_root))
            {
                UpdateEmptyState($"Could not find {_root}.");
                FlpListHost.Children.Clear();
                return;
            }
            // Sorted by file name alone, ignoring case; files with the same name in different
            // subfolders are both listed.
            foreach (var f in Directory.EnumerateFiles(_root, "*.flp", SearchOption.AllDirectories).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                _allItems.Add(new FlpItem(f));
        }
        catch (Exception ex)
        {
            // Any enumeration error is shown in the empty hint and the list is left empty.
            UpdateEmptyState($"Could not read projects folder: {ex.Message}");
            FlpListHost.Children.Clear();
            return;
        }
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Trimmed, so a query of only spaces counts as empty and shows every project.
        var q = SearchBox.Text?.Trim();
        _visible.Clear();
        IEnumerable<FlpItem> filtered = _allItems;
        if (!string.IsNullOrEmpty(q))
            filtered = _allItems.Where(i => i.ProjectName.Contains(q, StringComparison.OrdinalIgnoreCase));
        _visible.AddRange(filtered);
        FlpListHost.Children.Clear();
        // Each item keeps its row, so a project expanded before a search keeps its loaded samples.
        foreach (var item in _visible)
            FlpListHost.Children.Add(item.Row ??= BuildProjectContainer(item));
        // Passing null lets the counts decide which hint, if any, appears.
        UpdateEmptyState(null);
    }

    private void UpdateEmptyState(string? overrideMessage)
    {
        // An explicit message wins; otherwise no projects at all comes before no search matches,
        // and the hint hides when something is shown.
        if (overrideMessage != null) { EmptyHintSub.Text = overrideMessage; EmptyHint.IsVisible = true; return; }
        if (_allItems.Count == 0) { EmptyHintSub.Text = "Drop .flp files into the ElteVo folder to see them here."; EmptyHint.IsVisible = true; }
        else if (_visible.Count == 0) { EmptyHintSub.Text = "No projects match your search."; EmptyHint.IsVisible = true; }
        else EmptyHint.IsVisible = false;
    }

    // ── Row builders ──────────────────────────────────────────────────────

    private Control BuildProjectContainer(FlpItem item)
    {
        // Holds the clickable header above the sample panel; the bottom margin spaces projects
        // apart.
        var outer = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 4) };

        // Starts collapsed at height 0 and fully transparent; ClipToBounds hides rows outside the
        // height while it animates.
        var samplesHost = new StackPanel
        {
            Orientation = Orientation.Vertical,
            ClipToBounds = true,
            Opacity = 0,
            Height = 0
        };

        // A right-pointing chevron rotated about its centre; AnimateExpand turns it to 90 degrees
        // when open.
        var caret = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 0 0 L 5 5 L 0 10"),
            Stroke = B(MutedFgColor),
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            Width = 6, Height = 11,
            RenderTransformOrigin = RelativePoint.Center,
            RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("rotate(0deg)")
        };

        var header = BuildProjectHeader(item, caret);
        header.PointerPressed += (_, e) =>
        {
            // Only the left button toggles, so a right click can open the context menu without
            // expanding.
            if (!e.GetCurrentPoint(header).Properties.IsLeftButtonPressed) return;
            // Marked handled so the press does not travel further up the tree.
            e.Handled = true;
            ToggleProject(item, samplesHost, caret);
        };

        outer.Children.Add(header);
        outer.Children.Add(samplesHost);
        return outer;
    }

    private Border BuildProjectHeader(FlpItem item, Avalonia.Controls.Shapes.Path caret)
    {
        // Header contents are placed absolutely on a canvas; the transparent backgrounds let the
        // whole area receive pointer events and the hand cursor.
        var root = new Border
        {
            Width = RowWidth,
            Height = HeaderHeight,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };

        var canvas = new Canvas
        {
            Width = RowWidth, Height = HeaderHeight,
            ClipToBounds = true,
            Background = Brushes.Transparent
        };
        root.Child = canvas;

        var dawIcon = new Border
        {
            Width = 32, Height = 32,
            CornerRadius = new CornerRadius(4),
            Background = B(TileBgColor),
            Child = new TextBlock
            {
                Text = "FLP",
                Foreground = B(AccentColor),
                FontWeight = FontWeight.Bold,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // The 32-pixel tile at top 6 leaves 6 pixels above and below in the 44-pixel header.
        Canvas.SetLeft(dawIcon, 12);
        Canvas.SetTop(dawIcon, 6);
        canvas.Children.Add(dawIcon);

        var name = new TextBlock
        {
            Text = item.ProjectName,
            Foreground = B(TitleFgColor),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Width = 330, Height = 18,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Canvas.SetLeft(name, 54);
        Canvas.SetTop(name, 5);
        canvas.Children.Add(name);

        var sub = new TextBlock
        {
            Text = item.SubText,
            Foreground = B(SubFgColor),
            FontSize = 10,
            Width = 330, Height = 14,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Canvas.SetLeft(sub, 54);
        Canvas.SetTop(sub, 23);
        canvas.Children.Add(sub);

        // A caret 11 high at top 17 sits near the vertical middle of the header.
        Canvas.SetLeft(caret, 400);
        Canvas.SetTop(caret, 17);
        canvas.Children.Add(caret);

        // Hover fades the title to white and back rather than changing the row background.
        root.PointerEntered += (_, _) => FadeName(name, Colors.White);
        root.PointerExited  += (_, _) => FadeName(name, TitleFgColor);

        // Each header gets its own menu bound to this item.
        root.ContextMenu = BuildFlpContextMenu(item);
        return root;
    }

    private static void FadeName(TextBlock name, Color to)
    {
        // The transition is installed before Foreground changes, so the new colour fades in over
        // 140 ms instead of jumping.
        name.Transitions = new Avalonia.Animation.Transitions
        {
            new BrushTransition { Property = TextBlock.ForegroundProperty, Duration = TimeSpan.FromMilliseconds(140) }
        };
        name.Foreground = new SolidColorBrush(to);
    }

    private Control BuildSampleRow(SampleItem s)
    {
        var row = new Border
        {
            Width = RowWidth, Height = HeaderHeight,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Margin = new Thickness(0, 0, 0, 1)
        };
        // The tooltip shows the full sample path, which the row text may trim.
        ToolTip.SetTip(row, s.FullPath);

        var canvas = new Canvas
        {
            Width = RowWidth, Height = HeaderHeight,
            ClipToBounds = true,
            Background = Brushes.Transparent
        };
        row.Child = canvas;

        // Shifts the sample icon right of the project icon to show it belongs to the project
        // above.
        const double indentLeft = 16;
        var waveform = new Canvas
        {
            Width = 14, Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Five bars of symmetric height drawn as a small waveform glyph.
        double[] heights = { 4, 8, 14, 8, 4 };
        for (int i = 0; i < heights.Length; i++)
        {
            var bar = new Avalonia.Controls.Shapes.Rectangle
            {
                Width = 1.6, Height = heights[i],
                RadiusX = 0.8, RadiusY = 0.8,
                Fill = B(AccentColor)
            };
            // Bars start every 3 pixels, so they span 0 to 13.6 inside the 14-pixel canvas.
            Canvas.SetLeft(bar, i * 3);
            // Centres each bar vertically: a 4-high bar gets top (14 - 4) / 2 = 5.
            Canvas.SetTop(bar, (14 - heights[i]) / 2);
            waveform.Children.Add(bar);
        }
        var icon = new Border
        {
            Width = 28, Height = 28,
            CornerRadius = new CornerRadius(4),
            Background = B(TileBgColor),
            Child = new Grid
            {
                Width = 28, Height = 28,
                Children = { waveform }
            }
        };
        Canvas.SetLeft(icon, indentLeft + 8);
        Canvas.SetTop(icon, 8);
        canvas.Children.Add(icon);

        var name = new TextBlock
        {
            Text = string.IsNullOrEmpty(s.FileName) ? s.FullPath : s.FileName,
            Foreground = B(TitleFgColor),
            FontSize = 12,
            Width = 320, Height = 18,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Canvas.SetLeft(name, 62);
        Canvas.SetTop(name, 6);
        canvas.Children.Add(name);

        var meta = new TextBlock
        {
            Text = s.MetaText,
            Foreground = B(SubFgColor),
            FontSize = 10,
            Width = 320, Height = 14,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Canvas.SetLeft(meta, 62);
        Canvas.SetTop(meta, 24);
        canvas.Children.Add(meta);

        // Sample rows highlight their background on hover, unlike headers, which fade their title.
        row.PointerEntered += (_, _) => row.Background = B(RowHoverColor);
        row.PointerExited  += (_, _) => row.Background = Brushes.Transparent;

        // A left press only records the sample, start point and press args; the drag begins in the
        // move handler, so a plain click never starts one.
        row.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            _pendingDragSample = s;
            _dragStart = e.GetPosition(this);
            _dragPressArgs = e;
        };
        // The move handler receives the row so it can check the button state relative to it.
        row.PointerMoved += (_, e) => SampleRow_PointerMoved(row, e);

        // Sample menus have no open, rename or delete entries, only reveal and copy.
        row.ContextMenu = BuildSampleContextMenu(s);
        return row;
    }

    // ── Expand / collapse ─────────────────────────────────────────────────

    private async void ToggleProject(FlpItem item, StackPanel samplesHost, Avalonia.Controls.Shapes.Path caret)
    {
        // Flipped before loading, so the state already reflects the click while parsing runs.
        item.IsExpanded = !item.IsExpanded;

        // Samples load on the first expand only; later toggles just animate.
        if (item.IsExpanded && !item.IsLoaded)
        {
            // Set before the await so a second click during parsing does not start another parse.
            item.IsLoaded = true;
            samplesHost.Children.Clear();
            try
            {
                // Parsing runs on a worker thread and ToList finishes the enumeration there, so
                // the UI thread never reads the file.
                var samples = await System.Threading.Tasks.Task.Run(() =>
                    FlpReader.Parse(item.FullPath).SampleFiles.ToList());
                foreach (var path in samples)
                    item.Samples.Add(new SampleItem(path));
            }
            catch (Exception ex)
            {
                // A failed parse shows one row carrying the error; IsLoaded stays true, so the
                // error row remains until the next Reload.
                samplesHost.Children.Add(BuildSampleRow(new SampleItem($"<could not read: {ex.Message}>")));
                // The user may have collapsed the project while parsing, so it only opens if still
                // expanded.
                if (item.IsExpanded) AnimateExpand(samplesHost, caret, expand: true);
                return;
            }
            foreach (var s in item.Samples)
                samplesHost.Children.Add(BuildSampleRow(s));
            if (item.Samples.Count == 0)
            {
                // A placeholder line keeps an expanded project with no samples from looking blank.
                samplesHost.Children.Add(new TextBlock
                {
                    Text = "No samples referenced in this project.",
                    Foreground = B(SubFgColor),
                    FontSize = 11,
                    Height = 28,
                    Margin = new Thickness(62, 6, 0, 0)
                });
            }
            // Collapsed during loading: the content is kept, and the next expand just animates it
            // open.
            if (!item.IsExpanded) return;
        }

        AnimateExpand(samplesHost, caret, item.IsExpanded);
    }

    private static void AnimateExpand(StackPanel samplesHost, Avalonia.Controls.Shapes.Path caret, bool expand)
    {
        // Target height is the sum of the children's measured heights with no size limit;
        // collapsing targets 0. Three sample rows of 44 plus a 1-pixel margin each give 135.
        double full = 0;
        if (expand)
            foreach (Control c in samplesHost.Children)
            {
                c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                full += c.DesiredSize.Height;
            }

        // Opening is slightly slower than closing, and ease-out against ease-in makes both motions
        // settle smoothly.
        var dur = TimeSpan.FromMilliseconds(expand ? 260 : 200);
        Easing easing = expand ? new CubicEaseOut() : new CubicEaseIn();

        // Transitions are set before Height and Opacity change, so both animate from their current
        // values.
        samplesHost.Transitions = new Avalonia.Animation.Transitions
        {
            new DoubleTransition { Property = Layoutable.HeightProperty, Duration = dur, Easing = easing },
            new DoubleTransition { Property = Visual.OpacityProperty,    Duration = TimeSpan.FromMilliseconds(expand ? 220 : 160) }
        };
        samplesHost.Height  = full;
        samplesHost.Opacity = expand ? 1 : 0;

        // The caret rotation uses the same duration and easing as the height so they move
        // together.
        caret.Transitions = new Avalonia.Animation.Transitions
        {
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = dur, Easing = easing }
        };
        caret.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse(expand ? "rotate(90deg)" : "rotate(0deg)");
    }

    // ── Context menus ─────────────────────────────────────────────────────

    private ContextMenu BuildFlpContextMenu(FlpItem item)
    {
        var menu = new ContextMenu();
        // Opens the project with whatever application the system associates with .flp files.
        menu.Items.Add(MakeMenuItem("Open in your DAW", () => OpenWithShell(item.FullPath)));
        menu.Items.Add(MakeMenuItem("Reveal in Explorer", () => RevealInExplorer(item.FullPath)));
        menu.Items.Add(MakeMenuItem("Copy path", () => CopyText(item.FullPath)));
        menu.Items.Add(MakeMenuItem("Copy filename", () => CopyText(item.FileName)));
        // Rename and Delete open a modal prompt; the danger flag adds a style class to the Delete
        // entry.
        menu.Items.Add(MakeMenuItem("Rename…", () => ShowRenamePrompt(item)));
        menu.Items.Add(MakeMenuItem("Delete", () => ShowDeletePrompt(item), danger: true));
        return menu;
    }

    private ContextMenu BuildSampleContextMenu(SampleItem s)
    {
        var menu = new ContextMenu();
        menu.Items.Add(MakeMenuItem("Reveal in Explorer", () => RevealInExplorer(s.FullPath)));
        menu.Items.Add(MakeMenuItem("Copy path", () => CopyText(s.FullPath)));
        menu.Items.Add(MakeMenuItem("Copy filename", () => CopyText(s.FileName)));
        return menu;
    }

    // ── Rename / delete ───────────────────────────────────────────────────

    private void ShowRenamePrompt(FlpItem item)
    {
        // Pre-filled with the name without extension; RenameProject adds .flp back.
        var box = new TextBox { Text = item.ProjectName, FontSize = 12, Margin = new Thickness(0, 12, 0, 0) };
        var error = PromptError();
        var ok = SettingsModal.ActionButton("Rename", primary: true);
        // Without a modal there is no close action, so the prompt is dropped and nothing is wired.
        if (OpenPrompt("Rename project", box, error, ok) is not { } close) return;
        void Commit()
        {
            // The prompt closes only after the rename and reload succeed; any exception shows its
            // message inline and leaves the prompt open for another try.
            try { RenameProject(item.FullPath, box.Text ?? ""); close(); }
            catch (Exception ex) { error.Text = ex.Message; error.IsVisible = true; }
        }
        ok.Click += (_, _) => Commit();
        // Enter commits the same way as the Rename button.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Commit(); } };
        // Posted at background priority so focus and select-all run after the modal has been
        // shown.
        Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); }, DispatcherPriority.Background);
    }

    private void ShowDeletePrompt(FlpItem item)
    {
        var text = SettingsModal.SubText($"{item.FileName} will be removed from disk.");
        var error = PromptError();
        var ok = SettingsModal.ActionButton("Delete", primary: false);
        // Reddens the Delete button; deleting needs a click, since no key commits it.
        ok.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x7A));
        if (OpenPrompt("Delete project?", text, error, ok) is not { } close) return;
        ok.Click += (_, _) =>
        {
            // Same pattern as rename: close only on success, otherwise show the error and stay
            // open.
            try { DeleteProject(item.FullPath); close(); }
            catch (Exception ex) { error.Text = ex.Message; error.IsVisible = true; }
        };
    }

    /// <summary>
    /// Starts hidden and is only shown when a commit fails.
    /// </summary>
    private static TextBlock PromptError() => new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x7A)),
        FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), IsVisible = false
    };

    /// <summary>Opens the shell's modal with a title, body, error line and Cancel/OK row; returns its close action (null without a window).</summary>
    private static Action? OpenPrompt(string title, Control body, TextBlock error, Button ok)
    {
        // Callers treat a null result as no prompt shown.
        if (SettingsModal.Open(340) is not { } modal) return null;
        var cancel = SettingsModal.ActionButton("Cancel", primary: false);
        cancel.Click += (_, _) => modal.Close();
        // Body order is heading, content, error line, then the Cancel and action buttons.
        modal.Body.Children.Add(SettingsModal.Heading(title));
        modal.Body.Children.Add(body);
        modal.Body.Children.Add(error);
        var row = SettingsModal.ButtonRow();
        row.Children.Add(cancel);
        row.Children.Add(ok);
        modal.Body.Children.Add(row);
        // Returned so the caller closes the modal only after its action succeeds.
        return modal.Close;
    }

    /// <summary>
    /// Renames the .flp in its own folder to the typed name (".flp" is added when missing) and
    /// reloads the list. A blank name keeps the old one; an existing target throws.
    /// </summary>
    internal void RenameProject(string fullPath, string newName)
    {
        var name = newName.Trim();
        // A blank name changes nothing, and no reload happens.
        if (name.Length == 0) return;
        // The IOException message is what the rename prompt shows under the box.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new IOException("A file name can't contain \\ / : * ? \" < > |.");
        // "Song 2" becomes "Song 2.flp"; "Song.FLP" is kept as typed.
        if (!name.EndsWith(".flp", StringComparison.OrdinalIgnoreCase)) name += ".flp";
        // The target stays in the original file's folder, so renaming cannot move a project
        // elsewhere.
        var target = Path.Combine(Path.GetDirectoryName(fullPath)!, name);
        // Compared ordinally, so an unchanged name skips the move; File.Move without overwrite
        // throws if the target exists.
        if (target != fullPath) File.Move(fullPath, target);
        Reload();
    }

    internal void DeleteProject(string fullPath)
    {
        // Exceptions propagate so the delete prompt can show them.
        File.Delete(fullPath);
        Reload();
    }

    private static MenuItem MakeMenuItem(string header, Action onClick, bool danger = false)
    {
        var item = new MenuItem { Header = header };
        // The "danger" style class lets styles mark destructive entries.
        if (danger) item.Classes.Add("danger");
        item.Click += (_, _) => onClick();
        return item;
    }

    private void CopyText(string text)
    {
        // Without a top level or clipboard the copy quietly does nothing.
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip == null) return;
        // The write is not awaited, so its failures are not observed here.
        _ = clip.SetTextAsync(text);
    }

    private static void OpenWithShell(string path)
    {
        // Shell execute opens the path with its associated application; errors are ignored.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }

    private static void RevealInExplorer(string path)
    {
        try
        {
            // Windows uses explorer's /select to highlight a file, or opens a folder directly; a
            // path that is neither does nothing.
            if (OperatingSystem.IsWindows())
            {
                if (File.Exists(path))
                    Process.Start("explorer.exe", $"/select,\"{path}\"");
                else if (Directory.Exists(path))
                    Process.Start("explorer.exe", $"\"{path}\"");
            }
            else if (OperatingSystem.IsMacOS())
            {
                // macOS "open -R" reveals a file in Finder; without -R a folder path is just
                // opened. Other systems do nothing.
                var psi = new ProcessStartInfo("open");
                if (File.Exists(path)) psi.ArgumentList.Add("-R");
                psi.ArgumentList.Add(path);
                Process.Start(psi);
            }
        }
        catch { }
    }

    // ── Drag-out ──────────────────────────────────────────────────────────

    private SampleItem? _pendingDragSample;
    /// <summary>
    /// Press position relative to this view, used for the drag threshold.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// DoDragDropAsync needs the original press event, so it is kept until the drag starts.
    /// </summary>
    private PointerPressedEventArgs? _dragPressArgs;

    private void SampleRow_PointerMoved(Border row, PointerEventArgs e)
    {
        // Nothing is pending unless a left press on a sample row came first.
        if (_pendingDragSample == null) return;
        if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;

        var pos = e.GetPosition(this);
        // Needs 4 pixels of movement on either axis: moving (3, 3) is still a click, moving (5, 0)
        // starts the drag.
        if (Math.Abs(pos.X - _dragStart.X) < 4 && Math.Abs(pos.Y - _dragStart.Y) < 4) return;

        var s    = _pendingDragSample;
        var args = _dragPressArgs;
        // Cleared before starting so further moves in the same gesture cannot start a second drag.
        _pendingDragSample = null;
        _dragPressArgs     = null;

        // Missing files, such as error rows or deleted samples, cannot be dragged.
        if (args == null || !File.Exists(s.FullPath)) return;
        _ = StartFileDragAsync(row, args, s.FullPath);
    }

    private async System.Threading.Tasks.Task StartFileDragAsync(
        Control source, PointerPressedEventArgs press, string fullPath)
    {
        try
        {
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (provider == null) return;
            // An absolute path becomes a file URI for the storage provider, which may return null
            // if it cannot resolve it.
            var file = await provider.TryGetFileFromPathAsync(new Uri(fullPath));
            if (file == null) return;

            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(file));
            // Only a copy is offered, so drop targets cannot move the sample away.
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
        }
        catch { }
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static string FormatSize(long bytes)
    {
        // Each unit shows at most one decimal: 512 gives "512 B", 1536 gives "1.5 KB", 1048576
        // gives "1 MB".
        if (bytes < 1024)               return $"{bytes} B";
        if (bytes < 1024 * 1024)        return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0*1024.0):0.#} MB";
        return $"{bytes / (1024.0*1024.0*1024.0):0.#} GB";
    }

    private sealed class FlpItem
    {
        public string       FullPath    { get; }
        public string       FileName    { get; }
        public string       ProjectName { get; }
        public string       SubText     { get; }
        public List<SampleItem> Samples { get; } = new();
        public bool         IsExpanded  { get; set; }
        public bool         IsLoaded    { get; set; }
        /// <summary>
        /// Built lazily by ApplyFilter and reused across searches for the life of this item.
        /// </summary>
        public Control?     Row         { get; set; }

        public FlpItem(string fullPath)
        {
            FullPath    = fullPath;
            FileName    = Path.GetFileName(fullPath);
            ProjectName = Path.GetFileNameWithoutExtension(fullPath);
            try
            {
                var fi = new FileInfo(fullPath);
                // Size and last-write date in "dd MMM yyyy" form; a missing or unreadable file
                // gives empty text.
                SubText = fi.Exists ? $"{FormatSize(fi.Length)} · {fi.LastWriteTime:dd MMM yyyy}" : "";
            }
            catch { SubText = ""; }
        }
    }

    private sealed class SampleItem
    {
        public string FullPath { get; }
        public string FileName { get; }
        public string MetaText { get; }

        public SampleItem(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
            // When the path yields no file name, the whole text is shown, as with the error rows
            // ToggleProject builds.
            if (string.IsNullOrEmpty(FileName)) FileName = FullPath;
            // The extension without its dot in upper case: "kick.wav" gives "WAV".
            var ext = Path.GetExtension(fullPath).TrimStart('.').ToUpperInvariant();
            try
            {
                var fi = new FileInfo(fullPath);
                if (fi.Exists)
                {
                    var size = FormatSize(fi.Length);
                    // For example "WAV · 1.5 KB", or just the size when there is no extension.
                    MetaText = string.IsNullOrEmpty(ext) ? size : $"{ext} · {size}";
                    return;
                }
            }
            catch { }
            // Reached when the file is missing or unreadable: "WAV · missing" or just "missing".
            MetaText = string.IsNullOrEmpty(ext) ? "missing" : $"{ext} · missing";
        }
    }
}
