/*
 * Stages self-updates, loads and saves preferences, builds the game list, and drives the window's
 * glass and tint look for the main window. OnLoaded reads preferences, sets the ready flag, calls
 * InitializeUpdates and InitializeAccess, adds the settings buttons, then awaits a library scan.
 * ReadLibraryAsync rebuilds the library from discovered installs, the Steam catalog file and a
 * game directory list, then redraws through RefreshLibrary and RefreshDetail. The tab, search and
 * paging handlers share the filter state (favoritesOnly, profilesOnly, search text,
 * libraryPageSize) and redraw from it. Closing stops update checks, saves a pending tint change
 * and removes the window message hook.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;

namespace BellaRo;

public partial class MainWindow : Window
{
    async Task CheckAndStageAsync()
    {
        // Returns when a check is already running, an update is already staged or the window is
        // shutting down, so timer ticks and button clicks cannot start a second download.
        if (updateInProgress || preparedUpdate != null || updateShutdown.IsCancellationRequested) return;
        updateInProgress = true;
        UpdateButton.IsEnabled = false;
        UpdateStatus.Text = "Checking…";
        try
        {
            // The manager is created on first use and reused on later checks.
            updateManager ??= new Velopack.UpdateManager(ReleaseFeed);
            // When the app is not installed, the timer stops, so periodic checks end for this
            // session.
            if (!updateManager.IsInstalled)
            {
                UpdateStatus.Text = "Install BellaRo with Setup to enable updates.";
                updateTimer.Stop();
                return;
            }
            ClientVersion.Text = $"BellaRo  {updateManager.CurrentVersion}";
            // An update that is already downloaded and waiting for a restart is used directly,
            // skipping the check and the download.
            preparedUpdate = updateManager.UpdatePendingRestart;
            if (preparedUpdate == null)
            {
                var update = await updateManager.CheckForUpdatesAsync();
                if (update == null)
                {
                    UpdateStatus.Text = "Up to date";
                    return;
                }
                // Stops here if the window closed during the check, so no download starts after
                // shutdown.
                updateShutdown.Token.ThrowIfCancellationRequested();
                UpdateStatus.Text = $"Downloading {update.TargetFullRelease.Version}…";
                await updateManager.DownloadUpdatesAsync(update, cancelToken: updateShutdown.Token);
                preparedUpdate = update.TargetFullRelease;
            }
            UpdateButton.Content = "Restart to update";
            UpdateAvailableButton.Visibility = Visibility.Visible;
            UpdateStatus.Text = $"Version {preparedUpdate.Version} ready";
            // Once an update is staged, the timer stops, and the guard at the top turns later
            // calls into no-ops.
            updateTimer.Stop();
        }
        catch (OperationCanceledException) when (updateShutdown.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Any other failure leaves preparedUpdate null, so the next timer tick or click
            // retries.
            UpdateStatus.Text = "Update unavailable. Try again.";
            System.Diagnostics.Trace.TraceWarning("BellaRo update: {0}", exception.Message);
        }
        finally
        {
            updateInProgress = false;
            // If the manager was never created, for example because its constructor threw, the
            // button stays enabled so the user can retry.
            UpdateButton.IsEnabled = updateManager?.IsInstalled ?? true;
        }
    }
    readonly DispatcherTimer accessClock = new() { Interval = TimeSpan.FromSeconds(1) };
    CosmicTrialClient.GamePass[] gamePasses = [];
    DateTime nextAccessCheck = DateTime.MinValue;
    readonly Dictionary<uint, string> selectedWorldConfigs = [];
    readonly Dictionary<string, ManagedWorldPreset.Values> preferredWorldRates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Drives the periodic update checks every four hours until an update is staged or the app
    /// proves not installed.
    /// </summary>
    readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(4) };
    /// <summary>
    /// Cancelled by StopUpdateChecks on close, which aborts a running download and makes its
    /// cancellation exception end the check silently.
    /// </summary>
    readonly CancellationTokenSource updateShutdown = new();
    void StopUpdateChecks()
    {
        updateTimer.Stop();
        updateShutdown.Cancel();
    }
    readonly List<Game> library = [];
    readonly Dictionary<string, long> launchRequests = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, IReadOnlyList<ModLocation>> discoveries = new(StringComparer.OrdinalIgnoreCase);
    readonly string prefsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Example Studio", "BellaRo", "preferences.json");
    Preferences prefs = new();
    /// <summary>
    /// Caps the tiles shown in each library group; tab and search changes reset it to 28, and "Show
    /// more games" raises it in steps of 28.
    /// </summary>
    int libraryPageSize = 28;

    public MainWindow()
    {
        InitializeComponent();
    }
    static Brush Paint(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;
    Brush Muted => (Brush)Resources["Muted"];
    TextBlock MakeGlyph(string glyph, int size = 15) => new() { Text = glyph, Style = (Style)Resources["IconText"], FontSize = size };
    TextBlock Text(string value, double size, Brush? color = null) => new() { Text = value, FontSize = size, Foreground = color ?? Foreground, TextTrimming = TextTrimming.CharacterEllipsis };
    static void SetAccessibleName(DependencyObject element, string name) => System.Windows.Automation.AutomationProperties.SetName(element, name);
    /// <summary>
    /// Screen readers announce how many entries a list holds, e.g. "3 items".
    /// </summary>
    static void SetCollectionSize(ItemsControl list, int size) => System.Windows.Automation.AutomationProperties.SetItemStatus(list, size == 1 ? "1 item" : $"{size} items");

    /// <summary>
    /// The ready check makes repeated Loaded events do nothing; a missing, unreadable or malformed
    /// preferences file leaves the defaults in place.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (ready) return;
        try { prefs = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(prefsFile)) ?? new(); }
        catch (Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException) { }
        // Deserialized sets and results come back with the default comparer, so they are rebuilt to
        // match favorites and results without regard to case.
        prefs.Favorites = new(prefs.Favorites ?? [], StringComparer.OrdinalIgnoreCase);
        prefs.StreamerGames = new(prefs.StreamerGames ?? [], StringComparer.OrdinalIgnoreCase);
        // Duplicate keys that differ only by case would make the dictionary constructor throw, so
        // only the first such entry is kept.
        prefs.Results = new((prefs.Results ?? []).DistinctBy(r => r.Key, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        GlassToggle.IsChecked = prefs.LiveGlass;
        FrostToggle.IsChecked = prefs.FrostGlass;
        // Clamps the tint to 0–75 before the slider receives it.
        prefs.GlassTint = Math.Clamp(prefs.GlassTint, 0, 75);
        GlassTint.Value = prefs.GlassTint;
        MotionToggle.IsChecked = prefs.Motion;
        RefreshGlass();
        // Set before the refresh calls, because RefreshLibrary and the event handlers return early
        // until it is true.
        ready = true;
        InitializeUpdates();
        InitializeAccess();
        RefreshLibrary();
        RefreshDetail();
        var settings = new WrapPanel { Margin = new Thickness(0, 15, 0, 0) };
        SettingsOptions.Children.Add(settings);
        var refresh = new Button { Content = "Refresh library", FontSize = 12 };
        // If a scan is already running, ReadLibraryAsync returns at once, but this message is
        // still shown.
        refresh.Click += async (_, _) => { await ReadLibraryAsync(); SheetBody.Text = "Installed games refreshed."; };
        var export = new Button { Content = "Import Steam library…", FontSize = 12 };
        export.Click += async (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Import a Steam owned-games export", Filter = "Steam library exports|*.json;*.xml", CheckFileExists = true };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var rows = OwnedLibrary.ReadExport(dialog.FileName);
                var target = LocalCatalogFile;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The catalog is written to a uniquely named temp file and then moved over the
                // target, so a failed write never leaves a half-written catalog.
                var temp = target + $".{Guid.NewGuid():N}.tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(rows));
                File.Move(temp, target, true);
                await ReadLibraryAsync();
                SheetBody.Text = $"Imported {rows.Count} Steam library entries.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or System.Xml.XmlException) { SheetBody.Text = ex.Message; }
        };
        settings.Children.Add(refresh);
        settings.Children.Add(export);
        // Until this first scan finishes, discoveryComplete is false and the list shows "Finding
        // installed games…".
        await ReadLibraryAsync();
    }
    async Task ReadLibraryAsync()
    {
        // The scanning flag stops overlapping scans, and the finally block clears it even when
        // discovery throws.
        if (scanning) return;
        scanning = true;
        try
        {
            // Discovery runs on the thread pool; the list rebuild after the await runs back on the
            // UI thread.
            var installed = await Task.Run(GameDiscovery.Find);
            var catalog = ReadCatalog();
            var previous = selected;
            library.Clear();
            discoveries.Clear();
            // Installed games are keyed by AppId, and entries with AppId 0 are left out of this
            // lookup; for duplicate ids the first entry wins.
            var installedByApp = installed.Where(g => g.AppId != 0).GroupBy(g => g.AppId).ToDictionary(group => group.Key, group => group.First());
            // Catalog entries come first, each paired with its install path when found;
            // uninstalled ones get a null folder.
            foreach (var steam in catalog.Where(g => g.AppId != 761890))
            {
                installedByApp.TryGetValue(steam.AppId, out var local);
                library.Add(new(steam.Title, "Steam", local?.InstallPath, steam.AppId, null, null));
            }
            var known = catalog.Select(g => g.AppId).ToHashSet();
            // Adds installed games the catalog lacks, including every entry with AppId 0.
            foreach (var item in installed.Where(g => g.AppId != 761890 && (g.AppId == 0 || !known.Contains(g.AppId))))
                library.Add(new(item.Title, item.Platform, item.InstallPath, item.AppId, item.Epic, null));
            // Directory entries are added only when their title is new, compared without case; the
            // same set also drops repeats within the directory list.
            var titles = library.Select(game => game.Title).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var competitor in CompetitorCatalog.Read())
                if (titles.Add(competitor.Title))
                    library.Add(new(competitor.Title, "Game directory", null, 0, null, competitor.SourceUrl));
            // The rebuild creates new Game objects, so the selection is restored by matching Id.
            selected = library.FirstOrDefault(game => game.Id == previous?.Id);
            // A featured Steam game is the first-visit spotlight after discovery. If the player
            // has already chosen or searched for a game, leave that focused view alone.
            if (!discoveryComplete && selected is null && SearchBox.Text.Length == 0 && !favoritesOnly)
                selected = library.FirstOrDefault(g => g.SteamId is 526870) ?? selected;
            discoveryComplete = true;
            RefreshLibrary();
            RefreshDetail();
        }
        finally { scanning = false; }
    }
    string LocalCatalogFile => Path.Combine(Path.GetDirectoryName(prefsFile)!, "Steam Library.json");
    IReadOnlyList<SteamLibraryGame> ReadCatalog()
    {
        // A local imported catalog takes precedence over the copy beside the executable. Entries
        // that are null, have a non-positive or excluded id, or have a blank title are dropped,
        // and for duplicate AppIds the first entry is kept.
        try { string file = File.Exists(LocalCatalogFile) ? LocalCatalogFile : Path.Combine(AppContext.BaseDirectory, "Steam Library.json"); return File.Exists(file) ? (JsonSerializer.Deserialize<SteamLibraryGame[]>(File.ReadAllText(file)) ?? []).Where(g => g is not null && g.AppId > 0 && g.AppId != 761890 && !string.IsNullOrWhiteSpace(g.Title)).DistinctBy(g => g.AppId).ToArray() : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    void SavePreferences()
    {
        // The temp name includes the process id; write failures are swallowed, so preferences may
        // silently not persist.
        string temp = prefsFile + "." + Environment.ProcessId + ".tmp";
        try { Directory.CreateDirectory(Path.GetDirectoryName(prefsFile)!); File.WriteAllText(temp, JsonSerializer.Serialize(prefs)); File.Move(temp, prefsFile, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    void LibraryClick(object s, RoutedEventArgs e) => SetTab(false, false);
    void FavoritesClick(object s, RoutedEventArgs e) => SetTab(true, false);
    void ProfilesClick(object s, RoutedEventArgs e) => SetTab(false, true);
    /// <summary>
    /// Cycles only in the controls tab with at least two games. With three games and the last one
    /// selected, the index is (2 + 1) % 3 = 0, so it wraps to the first.
    /// </summary>
    void NextGameClick(object s, RoutedEventArgs e)
    {
        var current = FilteredGames();
        if (!profilesOnly || current.Count < 2 || selected is null) return;
        selected = current[(current.IndexOf(selected) + 1) % current.Count];
        RefreshLibrary();
        RefreshDetail();
    }
    void SetTab(bool favorites, bool profiles) { libraryPageSize = 28; favoritesOnly = favorites; profilesOnly = profiles; RefreshLibrary(); RefreshDetail(); }
    void SearchChanged(object s, TextChangedEventArgs e)
    {
        if (!ready) return;
        libraryPageSize = 28;
        SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        RefreshLibrary();
        RefreshDetail();
    }
    /// <summary>
    /// An empty or blank search matches every title. Installed games sort first because false
    /// orders before true, then by title.
    /// </summary>
    List<Game> FilteredGames() =>
        library.Where(g => (!favoritesOnly || prefs.Favorites.Contains(g.Id)) && (!profilesOnly || ProfileCatalog.HasGameControls(g.SteamId)) && g.Title.Contains(SearchBox.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(g => g.Folder is null).ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    void RefreshLibrary(bool revealSelection = true)
    {
        if (!ready) return;
        var games = FilteredGames();
        NextGame.Visibility = profilesOnly && games.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Falls back to the first visible game, or to null when the filter leaves none.
        if (selected is null || !games.Contains(selected)) selected = games.FirstOrDefault();
        LibraryLabel.Text = favoritesOnly ? "FAVORITES" : profilesOnly ? "GAME CONTROLS" : "GAME LIBRARY";
        GameCount.Text = games.Count.ToString();
        LibraryTab.Background = favoritesOnly || profilesOnly ? Brushes.Transparent : Paint("#373944");
        ProfilesTab.Background = profilesOnly ? Paint("#373944") : Brushes.Transparent;
        FavoritesTab.Background = favoritesOnly ? Paint("#373944") : Brushes.Transparent;
        Games.Children.Clear();
        // Groups by where a game lives: installed games, catalog-only games, or directory entries
        // with a CatalogUrl. Installed games sort first, so their group leads.
        foreach (var bucket in games.GroupBy(g => g.Folder is null ? g.CatalogUrl is null ? "Steam library" : "Game directory" : "Installed on this PC"))
        {
            var header = Text(bucket.Key, 11, Muted);
            header.Margin = new Thickness(7, Games.Children.Count == 0 ? 0 : 15, 0, 6);
            Games.Children.Add(header);
            var ordered = bucket.ToList();
            var selectedIndex = ordered.FindIndex(game => game == selected);
            // The page grows to include the selected game: with a page of 28 and the selection at
            // index 40, 41 tiles are shown.
            var pageSize = Math.Max(libraryPageSize, selectedIndex + 1);
            foreach (var game in ordered.Take(pageSize))
            {
                var tile = GameButton(game);
                if (revealSelection && game == selected)
                    tile.Loaded += (_, _) => { if (selected == game && tile.IsVisible) tile.BringIntoView(); };
                Games.Children.Add(tile);
            }
            if (ordered.Count > pageSize)
            {
                var more = new Button { Content = "Show more games", FontSize = 11 };
                // Builds on the captured page size, so after 41 tiles the next page shows 69;
                // passing false keeps the list from jumping back to the selection.
                more.Click += (_, _) => { libraryPageSize = pageSize + 28; RefreshLibrary(false); };
                Games.Children.Add(more);
            }
        }
        if (games.Count == 0 && discoveryComplete) Games.Children.Add(Text(favoritesOnly && SearchBox.Text.Length == 0 ? "Star a game to keep it here." : "No results", 12, Muted));
        else if (!discoveryComplete && !favoritesOnly) Games.Children.Add(Text("Finding installed games…", 11, Muted));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        glassSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
        glassSource?.AddHook(OnGlassMessage);
    }
    nint OnGlassMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        const int settingChange = 0x001A, themeChanged = 0x031A, compositionChanged = 0x031E;
        // Setting, theme and composition changes schedule one glass refresh; the pending flag
        // merges a burst of these messages into a single dispatcher callback.
        if (ready && !glassRefreshPending && message is settingChange or themeChanged or compositionChanged)
        {
            glassRefreshPending = true;
            Dispatcher.BeginInvoke(() =>
            {
                glassRefreshPending = false;
                if (IsLoaded) RefreshGlass();
            });
        }
        // Returns zero without setting handled, so the window still processes every message
        // normally.
        return nint.Zero;
    }
    void RefreshGlass()
    {
        glassActive = DesktopGlass.Apply(this, prefs.LiveGlass, prefs.FrostGlass, out var frosted);
        TintControl.IsEnabled = glassActive;
        FrostToggle.IsEnabled = glassActive;
        GlassFallback.Text = !glassActive ? "Enable transparency effects in Windows and turn off contrast themes to use live glass." : "Windows could not apply blur. Clear glass is active.";
        // The fallback note appears when live glass is on but inactive, or when frost is requested
        // but not achieved.
        GlassFallback.Visibility = prefs.LiveGlass && (!glassActive || (prefs.FrostGlass && !frosted)) ? Visibility.Visible : Visibility.Collapsed;
        UpdateTint();
    }
    void TintChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!ready) return;
        // Only marks the tint dirty; it is written to disk by CommitTint when the window closes.
        prefs.GlassTint = (int)Math.Round(e.NewValue);
        tintDirty = true;
        UpdateTint();
    }
    void UpdateTint()
    {
        TintValue.Text = $"{prefs.GlassTint}%";
        // The alpha is 140 plus the tint times 1.15, rounded: 0% gives 140 and 75% gives 140 + 86
        // = 226. Without glass the background is fully opaque at 255.
        byte alpha = (byte)Math.Clamp(140 + Math.Round(prefs.GlassTint * 1.15), 140, 255);
        CanvasRoot.Background = new SolidColorBrush(Color.FromArgb(glassActive ? Math.Max((byte)1, alpha) : (byte)255, 22, 22, 26));
    }
    void CommitTint()
    {
        if (!tintDirty) return;
        SavePreferences();
        tintDirty = false;
    }
    protected override void OnClosed(EventArgs e)
    {
        // Update checks stop first so a running download is cancelled, then a pending tint is
        // saved before the hook is removed.
        StopUpdateChecks();
        CommitTint();
        glassSource?.RemoveHook(OnGlassMessage);
        base.OnClosed(e);
    }
}
