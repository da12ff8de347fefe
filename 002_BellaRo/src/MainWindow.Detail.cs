/*
 * Rebuilds the game detail pane for the current selection: it sets the header, favorite and launch
 * state, then refills the ModRows stack with an access panel, per-game control rows, guide rows,
 * compatibility, workshop and mod-folder rows. Users who are neither subscribed nor holding a pass
 * for the game's SteamId stop after the access panel, apart from one trial case. A version counter
 * taken at entry lets the awaited mod-folder scan discard its rows if another refresh or a new
 * selection has started in the meantime. Discovered mod locations are cached per game id, so the
 * background scan runs once per game. In Streamer Mode, each control row added after a recorded
 * index is disabled unless it carries StreamerVerifiedTag.
 */
using System.Windows;
using System.Windows.Controls;

namespace BellaRo;

public partial class MainWindow
{
    /// <summary>
    /// Access states that gate the pane: only Subscribed shows every game's controls without a
    /// pass, and Trial unlocks trial controls for one title.
    /// </summary>
    private enum CosmicAccessMode
    {
        Checking,
        Guest,
        Pending,
        Available,
        Unavailable,
        Trial,
        Expired,
        Subscribed,
    }

    async void RefreshDetail()
    {
        // Incremented before any await, so an older call that resumes after its scan sees a
        // mismatch and adds nothing.
        int version = ++detailVersion;
        ModRows.Children.Clear();
        Game game = selected;
        // Compares ids rather than objects, so UpdateMotion restarts its animation only when a
        // different game is highlighted.
        bool changed = game?.Id != highlightedGameId;
        highlightedGameId = game?.Id;
        Detail.Visibility = game == null ? Visibility.Collapsed : Visibility.Visible;
        EmptyDetail.Visibility = game == null ? Visibility.Visible : Visibility.Collapsed;
        // Priority order: a library still loading wins, then the favorites-only hint when the
        // search box is empty, otherwise the generic no-match text.
        EmptyDetail.Text = !discoveryComplete ? "Loading game library…" : favoritesOnly && SearchBox.Text.Length == 0 ? "Select the star beside a game title to add a favorite." : "No matching games";
        UpdateStreamerUi(game);
        UpdateOverlay();
        UpdateMotion(changed);
        // A null selection ends here, with only the placeholder text shown.
        if (game == null) return;

        GameTitle.Text = game.Title;
        GameBanner.ImageSource = GameArt.Get(game.SteamId, true, game.IsFortnite);
        bool favorite = prefs.Favorites.Contains(game.Id);
        FavoriteGlyph.Text = favorite ? "\uE735" : "\uE734";
        FavoriteGlyph.Foreground = favorite ? Paint("#B89CFF") : Muted;
        FavoriteButton.ToolTip = favorite ? "Remove from favorites" : "Add to favorites";
        SetLaunchAction(game);
        // The access panel is always the first row, so gated users still see their access state.
        ModRows.Children.Add(AccessPanel());
        ResetGameButton.Visibility = Visibility.Collapsed;
        SessionReportButton.Visibility = Visibility.Collapsed;

        // A pass is consulted only when not subscribed, and any pass with the same SteamId grants
        // access.
        bool hasPass = accessMode != CosmicAccessMode.Subscribed && gamePasses.Any(pass => pass.SteamId == game.SteamId);
        // Gated path: Launch is enabled only in the trial case, which needs Trial mode, SteamId
        // 251570 and a known install folder.
        if (accessMode != CosmicAccessMode.Subscribed && !hasPass)
        {
            bool trial = accessMode == CosmicAccessMode.Trial && game.SteamId == 251570 && game.Folder != null;
            Launch.IsEnabled = trial;
            if (trial) ModRows.Children.Add(TrialControls(game));
            return;
        }

        IReadOnlyList<GameProfile> profiles = ProfileCatalog.For(game.SteamId, game.Title);
        var features = ProfileCatalog.Features(game.SteamId);
        var review = ProfileCatalog.Compatibility(game.SteamId, game.IsFortnite);
        bool sevenDays = game.SteamId == 251570;
        ResetGameButton.Visibility = sevenDays && game.Folder != null ? Visibility.Visible : Visibility.Collapsed;
        bool ark = game.SteamId is 346110 or 2399830;
        bool planetCrafter = game.SteamId == 1284190;
        bool managed = game.SteamId is ManagedWorldPreset.Enshrouded or ManagedWorldPreset.VRising or ManagedWorldPreset.Palworld;
        bool gameControls = ProfileCatalog.HasGameControls(game.SteamId);
        DetailLabel.Text = gameControls ? "GAME CONTROLS" : "GAME PROFILE";
        SessionReportButton.Visibility = sevenDays ? Visibility.Visible : Visibility.Collapsed;
        int playtested = profiles.Count(profile => ProfileCatalog.IsPlaytested(game.SteamId, profile));
        // Game-controls titles show a playtested count, left blank at zero; other titles count
        // guides, for example three profiles give "3 guides" and none gives "Research pending".
        ActiveCount.Text = gameControls
            ? (playtested > 0 ? $"{playtested} playtested" : "")
            : profiles.Count == 0 ? "Research pending" : profiles.Count == 1 ? "1 guide" : profiles.Count + " guides";

        if (profiles.Count == 0 && review == null && !gameControls)
        {
            // The note is chosen from Steam feature data in order: demo first, then single-player,
            // then multiplayer, else a generic line.
            string note = features?.Type == "demo" ? "This demo needs its own compatibility check."
                : features != null && features.Categories.Contains("Single-player") ? "Steam lists single-player. A gameplay control has yet to be verified."
                : features != null && features.Categories.Contains("Multi-player") ? "Steam lists multiplayer. No personal-world control has been verified."
                : "No documented gameplay control has been matched to this title yet.";
            ModRows.Children.Add(Row("\uE899", "Profile research pending", note, null));
        }
        if (IsStreamerMode(game)) ModRows.Children.Add(StreamerModeBanner(game));

        // Marks where the gameplay control rows begin, so the Streamer Mode pass below leaves the
        // access panel, research note and streamer banner enabled.
        int first = ModRows.Children.Count;
        if (sevenDays)
        {
            var stacks = ResourceStackControl(game, profiles.First(profile => profile.Title == "Larger resource stacks"));
            // Tagged rows count as verified for Streamer Mode and stay enabled.
            stacks.Tag = StreamerVerifiedTag;
            ModRows.Children.Add(stacks);
            ModRows.Children.Add(LootAbundanceControl(game, profiles.First(profile => profile.Title == "Increase loot")));
            ModRows.Children.Add(PlayerModifierControls(game));
            var inventory = InventoryControls(game);
            inventory.Tag = StreamerVerifiedTag;
            ModRows.Children.Add(inventory);
        }
        if (ark) ModRows.Children.Add(ArkControls(game));
        if (planetCrafter) ModRows.Children.Add(PlanetCrafterControls(game));

        // Each listed SteamId adds its own control set, and 3669570 adds two rows; unlisted ids
        // add nothing here.
        switch (game.SteamId)
        {
            case 730: ModRows.Children.Add(CasualControls(game)); break;
            case 275850: ModRows.Children.Add(PrivateWorldControls(game, NoMansSkySettings.Instance)); break;
            case 290080: ModRows.Children.Add(FeudalControls(game)); break;
            case 313120: ModRows.Children.Add(StrandedDeepControls(game)); break;
            case 496460: ModRows.Children.Add(ForestVillageControls(game)); break;
            case 526870: ModRows.Children.Add(SatisfactoryControls(game)); break;
            case 648800: ModRows.Children.Add(RaftControls(game)); break;
            case 983870: ModRows.Children.Add(FoundryControls(game)); break;
            case 1129580: ModRows.Children.Add(MedievalDynastyControls(game)); break;
            case 1149460: ModRows.Children.Add(IcarusControls(game)); break;
            case 1248130: ModRows.Children.Add(FarmingSimulatorControls(game)); break;
            case 1267910: ModRows.Children.Add(MelvorControls()); break;
            case 1374490: ModRows.Children.Add(DragonwildsControls()); break;
            case 2080690: ModRows.Children.Add(SunkenlandControls(game)); break;
            case 3205720: ModRows.Children.Add(PrivateWorldControls(game, ScheduleDemoBalance.Instance)); break;
            case 3276050: ModRows.Children.Add(SpacecraftControls(game)); break;
            case 3669570:
                ModRows.Children.Add(AlchemyInventoryControls(game));
                ModRows.Children.Add(AlchemyControls(game));
                break;
            case 5130880: ModRows.Children.Add(DigboundControls(game)); break;
            case 5541510: ModRows.Children.Add(NoAsteroidsControls()); break;
            case 2591410: ModRows.Children.Add(MooseMinersControls()); break;
            case 5258340: ModRows.Children.Add(PrivateWorldControls(game, BunkerSettings.Instance)); break;
            case 5335510: ModRows.Children.Add(MoonControls()); break;
        }
        // A managed game's preset profile is rendered as a control here and skipped in the guide
        // list below.
        if (managed) ModRows.Children.Add(ManagedPresetControl(game, profiles.First(profile => ProfileCatalog.IsPreset(game.SteamId, profile))));

        if (IsStreamerMode(game))
        {
            for (int i = first; i < ModRows.Children.Count; i++)
            {
                // The static Equals call copes with a null Tag, and compares by value rather than
                // by reference.
                if (ModRows.Children[i] is FrameworkElement element && !Equals(element.Tag, StreamerVerifiedTag))
                {
                    element.IsEnabled = false;
                    element.ToolTip = "Streamer Mode: this control is settings-backed or has not been verified to leave visible game settings unchanged. Turn Streamer Mode off to edit it.";
                    // WPF hides tooltips on disabled elements by default; this keeps the
                    // explanation visible.
                    ToolTipService.SetShowOnDisabled(element, true);
                }
            }
        }

        bool guidesHeader = false;
        foreach (var profile in profiles)
        {
            bool preset = ProfileCatalog.IsPreset(game.SteamId, profile);
            // For sevenDays, presets and the two named titles are not listed as guides; "Increase
            // loot" already has its own control above.
            if (sevenDays && (preset || profile.Title is "Increase loot" or "Drop nothing on death")) continue;
            if (managed && preset) continue;
            // The header is added lazily, before the first guide that survives filtering, so an
            // empty header never appears.
            if (gameControls && !guidesHeader)
            {
                var header = Text("GAME GUIDES", 11, Muted);
                header.Margin = new Thickness(1, 10, 0, 6);
                ModRows.Children.Add(header);
                guidesHeader = true;
            }
            var open = new Button { Content = preset ? "Open preset" : "View guide", FontSize = 11 };
            open.Click += (_, _) => ShowProfile(game, profile);
            // The subtitle joins the profile's method and the Result text with a separator.
            ModRows.Children.Add(Row("\uE9D5", profile.Title, profile.Method + "   ·   " + Result(game, profile), open));
        }

        if (review != null)
        {
            var details = new Button { Content = "Details", FontSize = 11 };
            SetAccessibleName(details, game.Title + " compatibility");
            details.Click += (_, _) => ShowCompatibility(game, review);
            var row = Row("\uE946", "Compatibility", review.Scope, details);
            row.ToolTip = review.Scope;
            ModRows.Children.Add(row);
            // When no controls or guides exist, the compatibility review replaces the "Research
            // pending" count text.
            if (!gameControls && profiles.Count == 0) ActiveCount.Text = "No client controls";
        }
        // Because && binds tighter than ||, SteamId 983870 gets the Workshop row even when its
        // features are null or lack the category.
        if (features != null && features.Categories.Contains("Steam Workshop") || game.SteamId == 983870)
        {
            var browse = new Button { Content = "Browse", FontSize = 11 };
            browse.Click += (_, _) => OpenWorkshop(game);
            ModRows.Children.Add(Row("\uE8A7", "Steam Workshop", "Browse this game's community content.", browse));
        }
        // Without an install folder there is nothing to scan; UpdateMotion(false) settles the
        // layout without treating this as a new game.
        if (game.Folder == null)
        {
            UpdateMotion(false);
            return;
        }

        // On a cache hit nothing is awaited, so the folder rows are added in the same pass.
        if (!discoveries.TryGetValue(game.Id, out var locations))
        {
            // ModDiscovery.Find runs on the thread pool, and its result is cached even if this
            // refresh turns out stale, so the next visit reuses it.
            locations = await Task.Run(() => ModDiscovery.Find(game.Folder));
            discoveries[game.Id] = locations;
        }
        // After the await, stop if the selection changed or a newer refresh began, so stale rows
        // never mix into the new pane.
        if (game != selected || detailVersion != version) return;
        foreach (var location in locations)
        {
            var show = new Button { Content = "Show in folder", FontSize = 11, Padding = new Thickness(8, 4, 8, 4) };
            show.Click += (_, _) => ShowInFolder(location.Path);
            var row = Row("\uE8B7", location.Label, location.Description, show);
            row.ToolTip = location.Path;
            ModRows.Children.Add(row);
        }
        UpdateMotion(false);
    }

    /// <summary>
    /// Opens the sheet with the compatibility review and a link to its source.
    /// </summary>
    void ShowCompatibility(Game game, ProfileCatalog.Review review)
        => OpenSheet(game.Title + " compatibility", review.Scope + "\n\n" + review.Evidence, review.SourceUrl, "View source");

    /// <summary>
    /// Opens the Steam Workshop page built from the game's SteamId.
    /// </summary>
    void OpenWorkshop(Game game) => OpenPath($"https://steamcommunity.com/app/{game.SteamId}/workshop/");

    /// <summary>
    /// Opens Explorer at a folder, or at a file's folder with the file selected.
    /// </summary>
    void ShowInFolder(string path)
    {
        // Only the listed launch errors are caught and shown in GameStatus; any other exception
        // propagates.
        try
        {
            // An existing file uses the /select form so Explorer highlights it; any other path,
            // including a folder, is passed quoted as the folder to open.
            var info = new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = true, Arguments = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"" };
            System.Diagnostics.Process.Start(info);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        { GameStatus.Text = "Could not open the folder: " + ex.Message; }
    }
}
