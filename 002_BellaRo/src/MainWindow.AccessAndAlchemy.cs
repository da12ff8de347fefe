/*
 * Builds the window's access section and the per-game control panels: an account and trial status
 * panel whose text and buttons follow the current access mode, trial-only toggles backed by flag
 * files, an offline save-value editor, and an inventory tool panel. The save editor runs in a
 * fixed order: LoadAlchemyWorldsAsync fills the slot list, SelectAlchemyWorldAsync reads the
 * chosen save, and DrawAlchemyRows calls one updater closure per rule to refresh that rule's
 * widgets. The save editor and inventory panel share the busy flag, so a write in one holds off
 * reads and writes in the other. The inventory panel re-reads the inventory every second through a
 * DispatcherTimer that runs only while the panel is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using Microsoft.VisualBasic;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Text.Json;
using System.Formats.Nrbf;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.IO.Compression;
using Velopack;
using Velopack.Sources;
using System.Globalization;

namespace BellaRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole access row from the current access mode and trial fields, so it must be
    /// called again whenever those fields change. Status text, optional notes and the actions strip
    /// are stacked in that order.
    /// </summary>
    FrameworkElement AccessPanel()
    {
        var panel = new StackPanel();
        // The default arm covers every mode not listed, such as Subscribed. Expired has three
        // wordings, checked in this order: a game pass is held, then the trial is finished, then
        // neither.
        var status = accessMode switch
        {
            CosmicAccessMode.Checking => "Checking account access…",
            CosmicAccessMode.Guest => "Connect a verified Starlane account to use BellaRo.",
            CosmicAccessMode.Pending => $"Approve code {pendingCode ?? "shown in your browser"} on the Starlane sign-in page.",
            CosmicAccessMode.Available => "Your account is connected. Start a 30-minute trial when you are ready to play.",
            CosmicAccessMode.Unavailable => "This connection has already used its free trial. Paid access is still available.",
            CosmicAccessMode.Trial => "Trial active. Only controls that reset automatically are available.",
            CosmicAccessMode.Expired => gamePasses.Length > 0 ? "Your day pass is active for its selected game. Other games remain locked." : trialFinished ? "Thanks for trying BellaRo. Your trial effects are off." : "Trial ended. Your trial effects are off.",
            _ => "BellaRo subscription active."
        };
        var statusText = Text(status, 12, Muted);
        statusText.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(statusText);
        // When several passes are held, the latest ExpiresAt (Unix milliseconds) is shown in local
        // time. Subscribers never see this note, even if they also hold passes.
        if (gamePasses.Length > 0 && accessMode != CosmicAccessMode.Subscribed)
        {
            panel.Children.Add(Text($"One-game access ends {DateTimeOffset.FromUnixTimeMilliseconds(gamePasses.Max(x => x.ExpiresAt)).ToLocalTime():g}. Save edits remain in the game after access ends. Back up saves before editing.", 11, Muted));
        }
        if (accessMode == CosmicAccessMode.Trial && trialExpiresAt.HasValue)
        {
            // The time left is clamped at zero, so an expired trial shows 00:00 and never a
            // negative span. For example, an expiry 90,000 ms after now gives 01:30. The backslash
            // escapes the colon, which a custom TimeSpan format needs.
            var remaining = TimeSpan.FromMilliseconds(Math.Max(0, trialExpiresAt.Value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            // The countdown block is kept in a field while a trial runs. It is reset to null in
            // every other mode, so no reference to a block from an earlier build stays behind.
            countdownText = Text($"{remaining:mm\\:ss} remaining", 13);
            countdownText.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(countdownText);
        }
        else countdownText = null;
        if (accessError is not null)
        {
            var errorText = Text(accessError, 11, Muted);
            errorText.TextWrapping = TextWrapping.Wrap;
            errorText.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(errorText);
        }
        // The property is nullable; the pattern below binds the locations only when a pretrial
        // backup exists.
        var backupLocations = TrialSaveBackup.ActiveLocations;
        if (backupLocations is { } locations)
        {
            var locationText = Text($"Pretrial backup on this PC: {locations.Backup}\nGame save location: {locations.Source}", 11, Muted);
            locationText.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(locationText);
        }
        // A fresh strip is made on each build. It is added to the panel last, so buttons sit below
        // all status text.
        actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        switch (accessMode)
        {
            case CosmicAccessMode.Guest:
                Button("Register or sign in", () => OpenWebsite($"{CosmicTrialClient.DefaultApiBase}/app/account/"));
                Button("Connect account", async () => await ConnectAccountAsync());
                break;
            case CosmicAccessMode.Pending:
                Button("Open sign-in page", () => OpenWebsite(pendingVerificationUri ?? $"{CosmicTrialClient.DefaultApiBase}/app/account/"));
                break;
            case CosmicAccessMode.Available:
                panel.Children.Add(Text("Choose one local 7 Days to Die world. BellaRo will make a verified backup on this PC before the timer starts. Close the game while it copies.", 11, Muted));
                // A world must be chosen here before the trial starts, because the trial start
                // relies on a backup of that world.
                Button("Choose world to back up", () => ChooseTrialSave());
                if (selectedTrialSave != null)
                    panel.Children.Add(Text($"Selected: {selectedTrialSave}", 11, Muted));
                Button("Start 30-minute trial", async () => await StartTrialAsync());
                Button("One game for $1 · 24 hours", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=game-day#account"));
                Button("Subscribe", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=cosmic#account"));
                break;
            case CosmicAccessMode.Unavailable:
                Button("One game for $1 · 24 hours", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=game-day#account"));
                Button("Get full library", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=cosmic#account"));
                break;
            case CosmicAccessMode.Trial:
                Button("Continue this game for $1 · 24 hours", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=game-day&game=251570#account"));
                Button("Subscribe", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=cosmic#account"));
                // The backup folder button is offered only when backup locations exist.
                if (backupLocations is not null)
                    Button("Open pretrial backup", () => OpenTrialBackupFolder());
                break;
            case CosmicAccessMode.Expired:
                // A pass holder whose trial has ended is only offered the full library. The
                // restore and feedback flow below is for users with no pass.
                if (gamePasses.Length > 0)
                    Button("Get full library", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=cosmic#account"));
                else
                {
                    // Restore help appears only before the trial is marked finished, and only if a
                    // backup was made.
                    if (!trialFinished && backupLocations is not null)
                    {
                        var restoreText = Text("To restore manually, close the game, rename the current world folder to keep its newer progress, then copy the pretrial backup folder into the same location using the world's original folder name. Or choose Restore for me; BellaRo keeps a separate copy of the newer save.", 11, Muted);
                        restoreText.TextWrapping = TextWrapping.Wrap;
                        panel.Children.Add(restoreText);
                        Button("Restore for me", async () => await RestoreTrialSaveAsync());
                        Button("Open pretrial backup", () => OpenTrialBackupFolder());
                        Button("Open game save location", () => OpenOriginalSaveFolder());
                    }
                    Button("Continue this game for $1 · 24 hours", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=game-day&game=251570#account"));
                    Button("Subscribe to continue", () => OpenWebsite("https://www.starlane.example/spacecraft/save-editor/account/?product=cosmic#account"));
                    // The feedback box caps input at 2000 characters. The 20-character minimum
                    // named in the prompt is not checked in this method.
                    if (extensionAvailable)
                    {
                        var feedback = new TextBox
                        {
                            Height = 62,
                            MinWidth = 270,
                            MaxWidth = 500,
                            MaxLength = 2000,
                            TextWrapping = TextWrapping.Wrap,
                            AcceptsReturn = true,
                            Margin = new Thickness(0, 8, 0, 5),
                            Foreground = Foreground,
                            Background = Paint("#262837"),
                            BorderBrush = Paint("#686B80")
                        };
                        SetAccessibleName(feedback, "BellaRo trial feedback");
                        panel.Children.Add(Text("Want 10 more minutes? Tell us what worked or what to improve (20–2000 characters).", 11, Muted));
                        panel.Children.Add(feedback);
                        Button("Send feedback · 10 more minutes", async () => await SendFeedbackAsync(feedback.Text));
                    }
                    // Before the trial is finished the user continues once the save choice is
                    // made. After it is finished, the uninstall prompt takes the place of that
                    // button.
                    if (!trialFinished) Button("Continue after save choice", async () => await ContinueAfterTrialAsync());
                    else
                    {
                        trialDecisionPanel = Text("Thanks for trying BellaRo. Would you like help removing it from this PC?", 11, Muted);
                        panel.Children.Add(trialDecisionPanel);
                        Button("Assist with uninstall", () => OfferAssistedUninstall());
                        // The prompt block is held in a field, so the keep button can remove that
                        // same element from the panel. The null-forgiving operator is needed
                        // because the field is nullable.
                        Button("Keep BellaRo installed", () => panel.Children.Remove(trialDecisionPanel!));
                    }
                }
                break;
        }
        panel.Children.Add(actions);
        // The glyph is a private-use icon font code point drawn by the Row helper.
        return Row("\uE77B", "BellaRo access", "Registration is required. Trial controls return to default when time expires; save editors are not included.", panel);
    }
    /// <summary>
    /// Builds the trial-only controls: the speed modifier row, two switches backed by flag files,
    /// and the local effect controls. All of them report to one status block, which is marked
    /// polite so screen readers announce its changes.
    /// </summary>
    FrameworkElement TrialControls(Game game)
    {
        var panel = new StackPanel();
        var status = Text("Trial controls return to default when time expires. Item additions and save edits are unavailable.", 11, Muted);
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(8, 5, 0, 8);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        panel.Children.Add(status);
        // First throws if no option with id "speed" exists in the modifier list.
        var speed = SevenDaysModifiers.Options.First(x => x.Id == "speed");
        panel.Children.Add(PlayerModifierRow(game, speed, status));
        // Each tuple holds the switch label, the flag file name inside the inbox folder, and the
        // row detail text.
        var options = new[] { ("Unlimited ammo", "unlimited-ammo.on", "Ammo is not consumed in a local world."), ("Take no damage", "no-damage.on", "Blocks damage to the local player.") };
        foreach (var (label, flag, detail) in options)
        {
            // The initial state is read from whether the flag file exists, so the switch matches
            // what is on disk each time the panel is rebuilt.
            var toggle = new CheckBox { Style = (Style)Resources["Switch"], IsChecked = File.Exists(Path.Combine(SevenDaysInventory.Inbox, flag)) };
            SetAccessibleName(toggle, label);
            toggle.Click += (_, _) =>
            {
                // Clicks outside an active trial write nothing.
                if (accessMode != CosmicAccessMode.Trial) return;
                try
                {
                    // While the game is running, the toggle works only if the running game already
                    // loaded combat support. Otherwise the message asks for a restart and appears
                    // in the status block.
                    if (LootAbundance.IsGameRunning() && !SevenDaysInventory.SupportsCombat) throw new InvalidOperationException("Restart through Play with local mods to load this control.");
                    // Installing is done only while the game is closed and only when switching on.
                    // Switching off just clears the flag.
                    if (!LootAbundance.IsGameRunning() && toggle.IsChecked == true) SevenDaysInventory.Install();
                    SevenDaysInventory.SetFlag(flag, toggle.IsChecked == true);
                    status.Text = $"{label} is {(toggle.IsChecked == true ? "on" : "off")}.";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                {
                    // On failure the switch is set back to whatever the flag file on disk says, so
                    // the UI does not claim a state that was never written.
                    toggle.IsChecked = File.Exists(Path.Combine(SevenDaysInventory.Inbox, flag));
                    status.Text = ex.Message;
                }
            };
            panel.Children.Add(Row("\uE7B8", label, detail, toggle));
        }
        panel.Children.Add(LocalEffectControls(game, status));
        return panel;
    }
    /// <summary>
    /// Builds the save-value editor: a slot picker with a refresh button, one row per rule in
    /// AlchemyLore.Rules, and a message line. It resets the shared fields these rows use, then
    /// starts the first load.
    /// </summary>
    FrameworkElement AlchemyControls(Game game)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Offline save controls. Close Alchemy Factory before changing a value; changes appear on next launch. A backup is made before the first edit. Some larger saves may reject edits without changing the original.",
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 4, 8)
        });
        // The picker's look comes from a XAML template string parsed at run time. A parse failure
        // throws here, while the panel is being built.
        worlds = new ComboBox
        { Width = 250, Height = 28, FontSize = 12, FontFamily = FontFamily, Foreground = Foreground, Template = (ControlTemplate)XamlReader.Parse(LootPickerTemplate) };
        var itemStyle = new Style(typeof(ComboBoxItem));
        itemStyle.Setters.Add(new Setter(ForegroundProperty, Foreground));
        itemStyle.Setters.Add(new Setter(BackgroundProperty, Paint("#242735")));
        worlds.ItemContainerStyle = itemStyle;
        SetAccessibleName(worlds, "Alchemy Factory save slot");
        refresh = Button("Refresh saves");
        var saveRow = new WrapPanel { Margin = new Thickness(6, 3, 0, 5) };
        saveRow.Children.Add(worlds);
        saveRow.Children.Add(refresh);
        panel.Children.Add(saveRow);
        message = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 3, 4, 6) };
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
        // Shared state is cleared because this panel replaces any earlier one. The rows list is
        // rebuilt, so DrawAlchemyRows drives only the new widgets.
        alchemyWorld = null;
        busy = false;
        loading = false;
        rows = [];
        for (var index = 0; index < AlchemyLore.Rules.Length; index++)
        {
            // A copy per row, so each row's handlers act on their own rule.
            var field = index;
            var rule = AlchemyLore.Rules[field];
            var value = new TextBox
            { Width = 88, Height = 27, MaxLength = 22, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80"), CaretBrush = System.Windows.Media.Brushes.White };
            // The current saved value shows a dash until a save with this field is read.
            var current = Text("—", 11, Muted); current.Margin = new Thickness(0, 0, 4, 0); current.VerticalAlignment = VerticalAlignment.Center;
            var apply = Button("Apply");
            var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
            var state = Text("Off", 11, Muted); state.Margin = new Thickness(6, 0, 4, 0); state.VerticalAlignment = VerticalAlignment.Center;
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            controls.Children.Add(current); controls.Children.Add(value); controls.Children.Add(apply); controls.Children.Add(state); controls.Children.Add(toggle);
            panel.Children.Add(Row("\uE7B8", rule.Label, rule.Detail, controls));
            SetAccessibleName(value, $"{rule.Label} desired value");
            SetAccessibleName(apply, $"Apply {rule.Label}");
            SetAccessibleName(toggle, $"Enable {rule.Label}");
            // Any edit to the box cancels a pending second-Apply confirmation, so a changed value
            // must be confirmed again.
            value.TextChanged += (_, _) => acknowledged = false;
            apply.Click += async (_, _) => await ApplyAlchemyEditAsync(field, value.Text);
            toggle.Click += async (_, _) => await ToggleAlchemyEditAsync(field, toggle.IsChecked == true);
            // Each closure binds its row's widgets, so DrawAlchemyRows can refresh all rows from
            // one World value.
            rows.Add(row => UpdateAlchemyRow(field, row, current, value, apply, toggle, state));
        }
        panel.Children.Add(message);
        // Selections raised while the list is being rebuilt are dropped by the loading guard in
        // SelectAlchemyWorldAsync.
        worlds.SelectionChanged += async (_, _) => await SelectAlchemyWorldAsync((worlds.SelectedItem as SaveSlot)?.Id);
        refresh.Click += async (_, _) => await LoadAlchemyWorldsAsync();
        // The first load is started without awaiting. Errors of the filtered kinds are caught
        // inside it and shown in the message line.
        _ = LoadAlchemyWorldsAsync();
        return panel;

        // This local helper hides the window's two-argument Button helper inside this method. It
        // only creates a button, and the caller places it.
        Button Button(string label) => new Button { Content = label, FontSize = 11, Padding = new Thickness(5, 2, 5, 2), Margin = new Thickness(4, 0, 0, 0) };
    }
    /// <summary>
    /// Builds the inventory tool panel: catalog search and add, stack duplication, tool
    /// preparation, and a one-second poll that keeps the catalog and stack lists current while the
    /// panel is shown.
    /// </summary>
    FrameworkElement AlchemyInventoryControls(Game game)
    {
        var panel = new StackPanel { Margin = new Thickness(5, 7, 5, 10) };
        panel.Children.Add(Text("Inventory tools · local world", 14));
        panel.Children.Add(new TextBlock
        {
            Text = "Search the game's item catalog and add a chosen quantity to an empty slot. To duplicate, choose a stack you carry; its source remains in place. Prepare tools before launching through BellaRo.",
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 7)
        });
        search = new TextBox { Width = 255, Height = 28, MaxLength = 64, Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80"), VerticalContentAlignment = VerticalAlignment.Center };
        SetAccessibleName(search, "Search Alchemy Factory items");
        catalogPicker = new ListBox { Width = 255, Height = 118, FontSize = 11, Foreground = Foreground, Background = Paint("#242735"), BorderBrush = Paint("#686B80") };
        SetAccessibleName(catalogPicker, "Alchemy Factory item catalog");
        catalog = [];
        search.TextChanged += (_, _) => RenderAlchemyCatalog();
        picker = new ComboBox
        { Width = 255, Height = 29, FontSize = 12, FontFamily = FontFamily, Foreground = Foreground, Template = (ControlTemplate)XamlReader.Parse(LootPickerTemplate) };
        var itemStyle = new Style(typeof(ComboBoxItem));
        itemStyle.Setters.Add(new Setter(ForegroundProperty, Foreground));
        itemStyle.Setters.Add(new Setter(BackgroundProperty, Paint("#242735")));
        picker.ItemContainerStyle = itemStyle;
        SetAccessibleName(picker, "Alchemy Factory inventory stack");
        amount = new TextBox { Width = 68, Height = 28, Text = "1", MaxLength = 4, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80") };
        SetAccessibleName(amount, "Quantity to add");
        var prepare = Button("Prepare tools");
        var refreshInventory = Button("Refresh");
        add = Button("Add selected item");
        duplicate = Button("Duplicate stack");
        // Picking a catalog item fills the quantity box with that item's default quantity. The
        // user can still change it before adding.
        catalogPicker.SelectionChanged += (_, _) => {
            if (SelectedAlchemyCatalogItem() is { } item) amount.Text = item.DefaultQuantity.ToString();
        };
        var addRow = new WrapPanel { };
        addRow.Children.Add(amount); addRow.Children.Add(add);
        panel.Children.Add(search); panel.Children.Add(catalogPicker); panel.Children.Add(addRow);
        var sourceRow = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
        sourceRow.Children.Add(picker); sourceRow.Children.Add(duplicate);
        panel.Children.Add(sourceRow);
        var toolRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        toolRow.Children.Add(prepare); toolRow.Children.Add(refreshInventory);
        panel.Children.Add(toolRow);
        status = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        panel.Children.Add(status);
        add.Click += async (_, _) => await AddAlchemyItemAsync();
        duplicate.Click += async (_, _) => await DuplicateAlchemyStackAsync();
        refreshInventory.Click += (_, _) => PublishAlchemyInventory();
        // The shared busy flag stops overlap with timer reads and other writes. The finally block
        // clears it and re-reads the inventory, even after an error.
        prepare.Click += async (_, _) => {
            if (busy) return; busy = true;
            try {
                var banner = await Task.Run(() => AlchemyInventoryTuning.Prepare(game.Exe));
                // Only the wording of the returned banner is checked: any mention of "too small",
                // in any case, is treated as a pack too small for the tools.
                status.Text = banner.Contains("too small", StringComparison.OrdinalIgnoreCase) ? "This pack is too small for BellaRo tools." : "Tools copied and pack size checked.";
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) { status.Text = ex.Message; }
            finally { busy = false; await LoadAlchemyInventoryAsync(); }
        };
        // The previous panel's timer is stopped here; its Unloaded stops only its own timer.
        timer?.Stop();
        // The local copy keeps this panel's own timer, so its Unloaded handler still stops the
        // right timer after the field points at a newer one.
        DispatcherTimer poll = timer = new() { Interval = TimeSpan.FromSeconds(1) };
        // Ticks are skipped while an operation is running, so a read never overlaps a write.
        timer.Tick += async (_, _) => { if (!busy) await LoadAlchemyInventoryAsync(); };
        // Loading reads once before the timer starts. Showing the panel again restarts a poll that
        // stopped after a read error.
        panel.Loaded += async (_, _) => { await LoadAlchemyInventoryAsync(); poll.Start(); };
        panel.Unloaded += (_, _) => poll.Stop();
        return panel;

        Button Button(string label) => new Button { Content = label, FontSize = 11, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(4, 0, 0, 0) };
    }

    /// <summary>
    /// The fields below are shared by the save editor and the inventory panel, and each panel build
    /// reassigns them.
    /// </summary>
    ComboBox worlds;
    Button refresh;
    TextBlock message;
    AlchemyLore.World? alchemyWorld;
    /// <summary>
    /// busy blocks new reads and writes in both panels. loading marks a slot-list rebuild.
    /// acknowledged records that a test-rule value has been confirmed once.
    /// </summary>
    bool busy, loading, acknowledged;
    /// <summary>
    /// One updater per rule row, each taking the loaded World or null.
    /// </summary>
    List<Action<AlchemyLore.World?>> rows = [];
    /// <summary>
    /// Maps a rule index to its value box. UpdateAlchemyRow overwrites entries by index, and
    /// ToggleAlchemyEditAsync reads the typed text from them.
    /// </summary>
    readonly Dictionary<int, TextBox> alchemyEntries = [];
    TextBox search, amount;
    ListBox catalogPicker;
    /// <summary>
    /// The full item list from the last read. The list box shows only the part that matches the
    /// search text.
    /// </summary>
    AlchemyInventory.Item[] catalog = [];
    ComboBox picker;
    Button add, duplicate;
    TextBlock status;
    /// <summary>
    /// The poll timer of the most recently built inventory panel.
    /// </summary>
    DispatcherTimer timer;

    /// <summary>
    /// Id holds the save's full path and Label its file name without extension. ToString returns
    /// Label, so the combo box shows the label.
    /// </summary>
    sealed record SaveSlot(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Lists the Alchemy Factory saves, newest first, keeping the chosen one while it is still
    /// there, then reads it.
    /// </summary>
    async Task LoadAlchemyWorldsAsync()
    {
        // Repeated refresh clicks while a load or write is running are ignored.
        if (busy || loading) return;
        // The already-loaded world's path is preferred, so the same save stays selected after a
        // refresh.
        string? previous = alchemyWorld?.Path ?? (worlds.SelectedItem as SaveSlot)?.Id;
        loading = true;
        try
        {
            string[] found = await Task.Run(() => AlchemyLore.Find());
            // Clearing and refilling the list raises selection changes. The loading flag set above
            // makes those do nothing.
            worlds.Items.Clear();
            foreach (string path in found) worlds.Items.Add(new SaveSlot(path, Path.GetFileNameWithoutExtension(path)));
            // Falls back to the first slot when the previous one is gone, and to no selection when
            // the list is empty.
            worlds.SelectedItem = worlds.Items.OfType<SaveSlot>().FirstOrDefault(x => x.Id == previous) ?? worlds.Items.OfType<SaveSlot>().FirstOrDefault();
            // When saves exist, the previous message is kept.
            message.Text = found.Length == 0 ? "No Alchemy Factory saves found on this PC." : message.Text;
        }
        catch (Exception ex) when (IsSaveOrLaunchError(ex)) { message.Text = ex.Message; }
        finally { loading = false; }
        // Runs after loading is cleared, so the final selection is read exactly once.
        await SelectAlchemyWorldAsync((worlds.SelectedItem as SaveSlot)?.Id);
    }

    async Task SelectAlchemyWorldAsync(string? id)
    {
        // Selection changes raised while the list is rebuilt are ignored; the rebuild reads once.
        if (busy || loading) return;
        // busy is set only when a save will be read. For a null id the rows are just drawn empty
        // and disabled.
        alchemyWorld = null;
        busy = id != null;
        DrawAlchemyRows();
        if (id == null) return;
        try
        {
            // The read runs off the UI thread. The World it returns becomes the source for every
            // row.
            alchemyWorld = await Task.Run(() => AlchemyLore.Read(id));
            message.Text = "Close Alchemy Factory before changing a value. Switching a value off restores it.";
        }
        catch (Exception ex) when (IsSaveOrLaunchError(ex)) { message.Text = ex.Message; }
        finally { busy = false; DrawAlchemyRows(); }
    }

    /// <summary>
    /// The slot picker and refresh button are disabled while busy, then every rule row is redrawn
    /// from the current world.
    /// </summary>
    void DrawAlchemyRows()
    {
        worlds.IsEnabled = refresh.IsEnabled = !busy;
        foreach (var row in rows) row(alchemyWorld);
    }

    /// <summary>
    /// Sets one rule row from the loaded world. mark is the stored override for the rule's key and
    /// is null when the rule is off.
    /// </summary>
    void UpdateAlchemyRow(int field, AlchemyLore.World? world, TextBlock current, TextBox value, Button apply, CheckBox toggle, TextBlock state)
    {
        alchemyEntries[field] = value;
        var rule = AlchemyLore.Rules[field];
        // With no world loaded the value is -1, which takes the same "not in this save" path.
        double saved = world?.Values[field] ?? -1;
        var mark = world?.Override(rule.Key);
        // A negative value means the field is not in this save. Currency fields can only be
        // switched off, as AlchemyLore.Set accepts no value for them.
        bool usable = world != null && !busy && saved >= 0;
        current.Text = saved < 0 ? "—" : saved.ToString("#,0.##", CultureInfo.CurrentCulture);
        // Only the first four rules accept typed values. Later rules can be switched off when an
        // override exists, but not switched on.
        value.IsEnabled = apply.IsEnabled = usable && field < 4;
        toggle.IsEnabled = usable && (field < 4 || mark != null);
        toggle.IsChecked = mark != null;
        // "Changed in game" means the save now holds a value other than the one written. For
        // example, writing 500 and then finding 320 in the save.
        state.Text = mark == null ? "Off" : mark.Expected == saved ? "On" : "Changed in game";
        // Apply is shown only once an override exists. The first write goes through the switch,
        // which passes on the typed text.
        apply.Visibility = mark != null ? Visibility.Visible : Visibility.Collapsed;
        // A value waiting for confirmation keeps what was typed, so it is the value written;
        // rewriting the box would also clear acknowledged.
        if (acknowledged && mark == null) return;
        // The box is not overwritten while it has keyboard focus, so a value being typed is not
        // replaced mid-edit. Otherwise it shows the active override, or the rule's suggested
        // value.
        if (!value.IsKeyboardFocusWithin) value.Text = (mark?.Expected ?? rule.Suggested).ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Parses the typed text in the current culture and writes it, unless the rule needs a second
    /// confirming Apply.
    /// </summary>
    async Task ApplyAlchemyEditAsync(int field, string text)
    {
        var rule = AlchemyLore.Rules[field];
        // No sign is allowed, so "-5" fails and brings up the nonnegative message. In an en-US
        // culture, "1,250.5" parses as 1250.5.
        if (!double.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out double value))
        {
            message.Text = "Enter a nonnegative number for " + rule.Label.ToLowerInvariant() + ".";
            return;
        }
        // A value whose in-game effect is untested is written only after a second Apply.
        if (rule.Label.EndsWith("(test)", StringComparison.Ordinal) && !acknowledged)
        {
            // The flag stays set until the value box text changes. A later Apply or switch-on with
            // unchanged text therefore writes at once.
            acknowledged = true;
            message.Text = rule.Detail + " Repeat to write it.";
            return;
        }
        await SetAlchemyValueAsync(field, value);
    }

    /// <summary>
    /// Switching on writes the typed value, and switching off clears the override. The redraw
    /// afterward resets the switch to the saved state when nothing was written, such as after a
    /// parse error or while waiting for confirmation.
    /// </summary>
    async Task ToggleAlchemyEditAsync(int field, bool on)
    {
        // Before the first draw no row is known; nothing is loaded then either.
        if (on && alchemyEntries.TryGetValue(field, out var entry)) await ApplyAlchemyEditAsync(field, entry.Text);
        else if (!on) await SetAlchemyValueAsync(field, null);
        DrawAlchemyRows();
    }

    /// <summary>
    /// A null value removes the override. Set returns a new World, which replaces the loaded one,
    /// and rows redraw from it.
    /// </summary>
    async Task SetAlchemyValueAsync(int field, double? value)
    {
        // Nothing is written when no save is loaded or another operation is running.
        if (alchemyWorld is not { } world || busy) return;
        busy = true;
        DrawAlchemyRows();
        try
        {
            alchemyWorld = await Task.Run(() => AlchemyLore.Set(world, field, value));
            message.Text = AlchemyLore.Rules[field].Label + (value == null ? " restored." : " saved. It appears the next time the save loads.");
        }
        catch (Exception ex) when (IsSaveOrLaunchError(ex)) { message.Text = ex.Message; }
        finally { busy = false; DrawAlchemyRows(); }
    }

    /// <summary>
    /// Matching ignores case and uses the trimmed search text. Empty text matches every item.
    /// </summary>
    void RenderAlchemyCatalog()
    {
        string text = search.Text.Trim();
        catalogPicker.ItemsSource = catalog.Where(item => item.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)).ToArray();
    }

    AlchemyInventory.Item? SelectedAlchemyCatalogItem() => catalogPicker.SelectedItem as AlchemyInventory.Item;

    /// <summary>
    /// Replaces the catalog and stack lists from a read done off the UI thread. It does not check
    /// busy, so callers decide when it may run.
    /// </summary>
    async Task LoadAlchemyInventoryAsync()
    {
        try
        {
            var state = await Task.Run(AlchemyInventory.Read);
            catalog = state.Catalog;
            RenderAlchemyCatalog();
            picker.ItemsSource = state.Stacks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Polling stops until the panel is shown again.
            status.Text = ex.Message;
            // Polling stops after a read error, so the same message is not repeated every second.
            timer.Stop();
        }
    }

    async Task AddAlchemyItemAsync()
    {
        if (busy || SelectedAlchemyCatalogItem() is not { } item) return;
        // NumberStyles.None accepts digits only, so " 5", "+5" and "1,000" fail. Zero fails the
        // lower check, and the four-character box limit keeps the value at 9999 or below.
        if (!int.TryParse(amount.Text, NumberStyles.None, CultureInfo.CurrentCulture, out int quantity) || quantity < 1)
        {
            status.Text = "Enter a quantity from 1 to 9999.";
            return;
        }
        await RunAlchemyInventoryAsync(() => AlchemyInventory.Add(item.Id, quantity));
    }

    async Task DuplicateAlchemyStackAsync()
    {
        // A stack is copied by its Id, and the source stack stays where it is.
        if (busy || picker.SelectedItem is not AlchemyInventory.Stack stack) return;
        await RunAlchemyInventoryAsync(() => AlchemyInventory.Duplicate(stack.Id));
    }

    /// <summary>
    /// Runs an inventory action off the UI thread and shows the string it returns. busy holds off
    /// timer reads during the action, and a fresh read follows in every case.
    /// </summary>
    async Task RunAlchemyInventoryAsync(Func<string> action)
    {
        busy = true;
        try { status.Text = await Task.Run(action); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { status.Text = ex.Message; }
        finally { busy = false; }
        await LoadAlchemyInventoryAsync();
    }

    /// <summary>
    /// Sends the publish request on the UI thread. Only the request is reported; the inventory is
    /// re-read by the next timer tick or Refresh.
    /// </summary>
    void PublishAlchemyInventory()
    {
        try
        {
            AlchemyInventory.Publish();
            status.Text = "The game was asked to publish its inventory.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { status.Text = ex.Message; }
    }
}
