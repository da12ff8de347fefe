/*
 * Builds the game-specific control sections of the detail panel (Raft host worlds, 7 Days to Die
 * reset and resource stack limit, Satisfactory saves, Stranded Deep slots) and handles Streamer
 * Mode and self-updates. Each builder creates WPF controls, hands the references to a section
 * object that owns the behaviour, wires the events to that object, and usually starts an async
 * load without awaiting it. Streamer Mode keeps game Ids in prefs and saves after each change.
 * Updates are checked at start and on a timer. A click on an already staged update sets
 * restartRequested and closes the window, and OnClosing then passes the staged update to
 * updateManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace BellaRo;

public partial class MainWindow
{
    /// <summary>
    /// Lays out a world picker row with Browse and Refresh, a status note, and a difficulty row
    /// holding a mode list, an Off/On label and a switch.
    /// </summary>
    private FrameworkElement RaftControls(Game game)
    {
        var stack = new StackPanel();
        var slots = new ComboBox { MinWidth = 112, MinHeight = 26 };
        SetAccessibleName(slots, "Raft host world");
        var browse = new Button { Content = "Browse…", Margin = new Thickness(5, 0, 0, 0), FontSize = 11 };
        var refresh = new Button { Content = "Refresh", Margin = new Thickness(5, 0, 0, 0), FontSize = 11 };
        var row = new WrapPanel { Margin = new Thickness(7, 3, 0, 4) };
        row.Children.Add(slots);
        row.Children.Add(browse);
        row.Children.Add(refresh);
        stack.Children.Add(row);
        var note = new TextBlock
        {
            Foreground = Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(7, 1, 0, 5)
        };
        // Polite live setting lets screen readers announce note changes without cutting off other
        // speech.
        AutomationProperties.SetLiveSetting(note, AutomationLiveSetting.Polite);
        stack.Children.Add(note);
        var control = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // SelectedIndex is set before the handler is attached at the end, so the initial choice
        // does not run OnModeChanged.
        var mode = new ComboBox
        {
            ItemsSource = RaftSettings.Choices,
            DisplayMemberPath = nameof(RaftSettings.Choice.Label),
            SelectedIndex = 0,
            MinWidth = 78,
            MinHeight = 25
        };
        SetAccessibleName(mode, "Raft world difficulty");
        control.Children.Add(mode);
        var state = Text("Off", 11, Muted);
        state.VerticalAlignment = VerticalAlignment.Center;
        state.Margin = new Thickness(5, 0, 5, 0);
        control.Children.Add(state);
        var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
        SetAccessibleName(toggle, "World difficulty");
        control.Children.Add(toggle);
        stack.Children.Add(Row("\uE9D5", "World difficulty",
            "Change the survival rules for your local host world", control));
        // RaftSection receives every control before any handler is attached, so no handler can run
        // against a half-filled section.
        var section = new RaftSection { slots = slots, browse = browse, refresh = refresh, mode = mode, toggle = toggle, state = state, note = note, owner = this };
        toggle.Click += section.OnToggle;
        mode.SelectionChanged += section.OnModeChanged;
        slots.SelectionChanged += section.OnSlotChanged;
        refresh.Click += section.OnRefresh;
        browse.Click += section.OnBrowse;
        // The slot load is not awaited, so the panel returns at once and RaftSection fills the
        // list when the load finishes.
        _ = section.RefreshSlotsAsync();
        return stack;
    }

    /// <summary>
    /// This is an async void event handler, so any exception has to be caught inside the method.
    /// The selected game is copied into a local so that a selection change during the awaits cannot
    /// change which game gets reset.
    /// </summary>
    private async void ResetGameClick(object sender, RoutedEventArgs args)
    {
        Game game = selected;
        // Acts only for the game whose SteamId is 251570 and that has an install Folder, because
        // Apply needs that folder.
        if (game is not { SteamId: 251570, Folder: not null })
        {
            return;
        }
        try
        {
            // Inspect runs on the thread pool so the window stays responsive. Its counts fill in
            // the confirmation text below.
            SevenDaysReset.Preview preview = await Task.Run(() => SevenDaysReset.Inspect());
            string body = $"Reset BellaRo controls for {game.Title}?\n\n" +
                $"Disable {preview.EnabledMods} enabled mod folder(s) and {preview.ActiveFlags} local flag(s). " +
                $"Restore saved original loot settings in {preview.LootWorlds} world(s) and death-drop settings in {preview.DeathWorlds} world(s).\n\n" +
                "BellaRo backs up these files first. Other world settings and save progress are kept. If you changed loot or death-drop values yourself after BellaRo enabled them, their saved earlier values will replace those two values. Restart the game after resetting.";
            // No is the default result, so pressing Enter without choosing does not start a reset.
            if (MessageBox.Show(this, body, "Reset 7 Days to Die", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            // Disabling the button blocks a second reset while Apply runs. The finally block turns
            // it back on after success, after failure, and after the early return above.
            ResetGameButton.IsEnabled = false;
            string result = await Task.Run(() => SevenDaysReset.Apply(game.Folder));
            // The detail view is redrawn after Apply so its controls show the state on disk after
            // the reset.
            RefreshDetail();
            OpenSheet("7 Days reset", result);
        }
        catch (Exception error)
        {
            // Errors from either Inspect or Apply are shown in the sheet instead of escaping the
            // async void handler.
            OpenSheet("7 Days reset", error.Message);
        }
        finally
        {
            ResetGameButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the stack-limit row (quantity box, Apply, label, switch) and a "Test details" line
    /// whose message is a polite live region. All behaviour is then handed to ResourceStackSection.
    /// </summary>
    private FrameworkElement ResourceStackControl(Game game, GameProfile profile)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 7) };
        var control = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var quantity = new TextBox
        {
            Width = 65,
            Height = 28,
            Padding = new Thickness(4, 2, 4, 2),
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Foreground = Foreground,
            CaretBrush = Brushes.White,
            Background = Paint("#262837"),
            BorderBrush = Paint("#686B80"),
            MaxLength = 9
        };
        SetAccessibleName(quantity, "Items per stack");
        // The 1–30,000 range is enforced by ResourceStackSection.TryReadLimit.
        quantity.ToolTip = "Items per stack (1–30,000)";
        var apply = new Button { Content = "Apply", Padding = new Thickness(7, 2, 7, 2), FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
        var label = Text("Off", 11, Muted);
        label.Margin = new Thickness(10, 0, 3, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
        SetAccessibleName(toggle, "Enable resource stack limit");
        control.Children.Add(quantity);
        control.Children.Add(apply);
        control.Children.Add(label);
        control.Children.Add(toggle);
        stack.Children.Add(Row("\uE7B8", "Resource stack limit", "Items per stack · Wood, stone, clay and iron · Next launch", control));
        var test = new DockPanel { Margin = new Thickness(9, 0, 4, 1) };
        var details = new Button { Content = "Test details", FontSize = 11, Padding = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(details, Dock.Right);
        test.Children.Add(details);
        var message = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
        test.Children.Add(message);
        stack.Children.Add(test);
        // A read failure whose type StackFileError accepts leaves the row visible but disabled,
        // with the exception text shown. Any other exception type reaches the caller.
        ResourceStacks.State state;
        try
        {
            state = ResourceStacks.ReadState();
        }
        catch (Exception ex) when (StackFileError(ex))
        {
            quantity.IsEnabled = apply.IsEnabled = toggle.IsEnabled = false;
            label.Text = "Unavailable";
            message.Text = ex.Message;
            return stack;
        }
        bool installed = game.Folder != null;
        // A saved preference outside MinLimit..MaxLimit, for example 0, falls back to
        // DefaultLimit.
        int preferred = prefs.ResourceStackLimit is >= ResourceStacks.MinLimit and <= ResourceStacks.MaxLimit
            ? prefs.ResourceStackLimit
            : ResourceStacks.DefaultLimit;
        // A single limit already on disk wins over the preference. The number is formatted with
        // the current culture, so parsing it back must use that culture too.
        quantity.Text = (state.Limit ?? preferred).ToString(CultureInfo.CurrentCulture);
        // Picks one of three messages. If the game is not installed it says so. If a limit is on
        // but there is no single value, it explains the individual limits. Otherwise it gives the
        // general next-launch advice.
        message.Text = installed
            ? state.Enabled && !state.Limit.HasValue
                ? "On with individual resource limits. Apply a number to set one limit for all four."
                : "Changes take effect next launch. Split oversized stacks before lowering the limit or switching it off."
            : "Install 7 Days to Die on this PC to use this control.";

        // busy starts false. The section keeps installed, preferred and the read state so its
        // handlers can decide what to enable.
        var section = new ResourceStackSection { owner = this, game = game, profile = profile, quantity = quantity, toggle = toggle, state = state, installed = installed, busy = false, label = label, apply = apply, preferred = preferred, message = message };
        details.Click += section.OnShowProfile;
        quantity.TextChanged += section.OnQuantityChanged;
        quantity.LostKeyboardFocus += section.OnQuantityLostFocus;
        quantity.KeyDown += section.OnQuantityKeyDown;
        apply.Click += section.OnApply;
        toggle.Click += section.OnToggle;
        // Sets the initial enabled, checked and label state from the section's fields before the
        // panel is shown.
        section.UpdateControls();
        return stack;
    }

    /// <summary>
    /// Exception filter for ResourceStacks.ReadState. It names the I/O, access, XML and argument
    /// failures that are turned into a disabled row.
    /// </summary>
    private static bool StackFileError(Exception ex) => ex is IOException
        or InvalidDataException or UnauthorizedAccessException
        or System.Security.SecurityException or ArgumentException
        or System.Xml.XmlException or InvalidOperationException;

    /// <summary>
    /// Builds save and pioneer pickers, a refresh button, one quantity row per entry in
    /// SatisfactorySaves.Fields and a feedback line. The shared SatisfactorySavesSection
    /// coordinates the rows.
    /// </summary>
    private FrameworkElement SatisfactoryControls(Game game)
    {
        // Local factory so every small button in this section shares the same font, padding and
        // left margin.
        Button Small(string label)
        {
            return new Button
            {
                Content = label,
                FontSize = 11,
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(4, 0, 0, 0)
            };
        }

        var stack = new StackPanel();
        // The picker template is parsed once from LootPickerTemplate and shared by both pickers
        // through the section.
        var template = (ControlTemplate)XamlReader.Parse(LootPickerTemplate);
        // The section keeps this list so it can call Render on every StackRow when the save or
        // pioneer changes.
        var redraw = new List<Action<bool>>();
        var section = new SatisfactorySavesSection { owner = this, template = template, redraw = redraw };
        // The pickers are created by the section, so the picker fields are assigned only after the
        // section exists.
        var worldPicker = section.CreatePicker("Satisfactory save", 232);
        var playerPicker = section.CreatePicker("Pioneer inventory", 150);
        var refresh = Small("Refresh saves");
        var row = new WrapPanel { Margin = new Thickness(6, 4, 0, 4) };
        row.Children.Add(worldPicker);
        row.Children.Add(playerPicker);
        row.Children.Add(refresh);
        stack.Children.Add(row);
        var feedback = new TextBlock
        {
            Foreground = Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 4, 4, 6)
        };
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        section.worldPicker = worldPicker;
        section.playerPicker = playerPicker;
        section.refresh = refresh;
        section.feedback = feedback;
        foreach (var field in SatisfactorySaves.Fields)
        {
            var entry = new TextBox
            {
                Width = 66,
                Height = 27,
                MaxLength = 10,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = Foreground,
                Background = Paint("#262837"),
                BorderBrush = Paint("#686B80"),
                CaretBrush = Brushes.White
            };
            var amount = Text("—", 11, Muted);
            amount.Margin = new Thickness(0, 0, 5, 0);
            amount.VerticalAlignment = VerticalAlignment.Center;
            var apply = Small("Apply");
            var toggle = new CheckBox { Style = (Style)Resources["Switch"], Margin = new Thickness(6, 0, 0, 0) };
            var control = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            control.Children.Add(amount);
            control.Children.Add(entry);
            control.Children.Add(apply);
            control.Children.Add(toggle);
            SetAccessibleName(entry, field + " desired quantity");
            SetAccessibleName(apply, "Set " + field);
            SetAccessibleName(toggle, "Enable " + field);
            // The "AWESOME tickets" field gets the AWESOME Sink hint. Every other field describes
            // a single inventory stack.
            stack.Children.Add(Row("\uE7B8", field, field == "AWESOME tickets" ? "Unprinted at the AWESOME Sink" : "One stack in the selected pioneer's inventory", control));

            // Each StackRow keeps its own controls and points back to the shared section for the
            // current save and pioneer.
            var stackRow = new StackRow { field = field, entry = entry, amount = amount, apply = apply, toggle = toggle, owner = section };
            entry.TextChanged += stackRow.OnEntryChanged;
            apply.Click += stackRow.OnApplyClick;
            toggle.Click += stackRow.OnToggleClick;
            redraw.Add(stackRow.Render);
        }
        // Added after the loop so the feedback line sits below all field rows.
        stack.Children.Add(feedback);

        // Picker handlers are attached only after every row is in redraw, so a selection change
        // cannot skip a row.
        worldPicker.SelectionChanged += section.OnWorldChanged;
        playerPicker.SelectionChanged += section.OnPlayerChanged;
        refresh.Click += section.OnRefreshClick;
        // The world load is not awaited. The pickers fill in and trigger their handlers when it
        // completes.
        _ = section.RefreshWorldsAsync();
        return stack;
    }

    /// <summary>
    /// Same slot-picker layout as Raft, plus one switch row per StrandedDeepSettings option, all
    /// driven by a SlotPanel.
    /// </summary>
    private FrameworkElement StrandedDeepControls(Game game)
    {
        var stack = new StackPanel();
        var slots = new ComboBox { MinWidth = 125, MinHeight = 26 };
        SetAccessibleName(slots, "Stranded Deep single-player slot");
        var browse = new Button { Content = "Browse…", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
        var refresh = new Button { Content = "Refresh", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
        var row = new WrapPanel { Margin = new Thickness(7, 3, 0, 4) };
        row.Children.Add(slots);
        row.Children.Add(browse);
        row.Children.Add(refresh);
        stack.Children.Add(row);
        var note = new TextBlock
        {
            Foreground = Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(7, 1, 0, 5)
        };
        AutomationProperties.SetLiveSetting(note, AutomationLiveSetting.Polite);
        stack.Children.Add(note);
        // SlotPanel keeps each RuleToggle's Render so it can redraw every switch after the slot
        // changes.
        var renders = new List<Action>();
        var panel = new SlotPanel { slots = slots, browse = browse, refresh = refresh, note = note, renders = renders, window = this };
        foreach (var option in StrandedDeepSettings.Options)
        {
            var control = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var state = Text("Off", 11, Muted);
            state.Margin = new Thickness(3, 0, 5, 0);
            state.VerticalAlignment = VerticalAlignment.Center;
            var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
            SetAccessibleName(toggle, option.Label);
            control.Children.Add(state);
            control.Children.Add(toggle);
            stack.Children.Add(Row("\uE9D5", option.Label,
                option.Key == "Wildlife" ? "Use the game's passive wildlife rule" : "Use the game's Creative survival rules",
                control));

            var rule = new RuleToggle { option = option, toggle = toggle, state = state, panel = panel };
            renders.Add(rule.Render);
            toggle.Click += rule.OnToggleClick;
        }

        slots.SelectionChanged += panel.OnSlotChanged;
        browse.Click += panel.OnBrowseClick;
        refresh.Click += panel.OnRefreshClick;
        _ = panel.RefreshSlotsAsync();
        return stack;
    }

    /// <summary>
    /// Streamer Mode is stored per game as membership of game.Id in prefs.StreamerGames.
    /// </summary>
    private bool IsStreamerMode(Game game) => prefs.StreamerGames.Contains(game.Id);

    /// <summary>
    /// The switch's new state decides whether the game Id is added or removed. The preferences are
    /// saved at once, then the overlay switch and the detail view are refreshed so that controls
    /// are locked or unlocked.
    /// </summary>
    private void StreamerClick(object sender, RoutedEventArgs args)
    {
        Game current = selected;
        if (current is null)
        {
            return;
        }
        // IsChecked is nullable, so an indeterminate (null) state counts as off and removes the
        // game.
        if (StreamerToggle.IsChecked == true)
        {
            prefs.StreamerGames.Add(current.Id);
        }
        else
        {
            prefs.StreamerGames.Remove(current.Id);
        }
        SavePreferences();
        UpdateStreamerUi(current);
        RefreshDetail();
    }

    private void UpdateStreamerUi(Game game)
    {
        // A null game counts as not in Streamer Mode.
        bool streamer = game is not null && IsStreamerMode(game);
        StreamerToggle.IsChecked = streamer;
        if (streamer)
        {
            // Turning Streamer Mode on forces the overlay off. Turning it off only re-enables the
            // overlay and does not check it again.
            OverlayToggle.IsChecked = false;
        }
        OverlayToggle.IsEnabled = !streamer;
        OverlayToggle.ToolTip = streamer
            ? "Streamer Mode disables overlay display for this game. There is no in-game hotkey overlay in this test build."
            : "Shows a preview inside BellaRo. There is no in-game hotkey overlay in this test build.";
    }

    private FrameworkElement StreamerModeBanner(Game game)
    {
        // The 7 Days to Die wording (SteamId 251570) lists the controls that stay available. Other
        // games get the generic notice.
        string message = game.SteamId == 251570
            ? "Streamer Mode is on. 7 Days inventory, next-loot and stack controls remain available. " +
              "Settings-backed and unverified modifiers are locked. Existing enabled effects are unchanged; turn them off before streaming if they alter Sandbox Options."
            : "Streamer Mode is on. No gameplay controls for this game have been verified to leave its visible settings unchanged. Existing enabled effects are unchanged.";
        var text = Text(message, 11, Foreground);
        text.TextWrapping = TextWrapping.Wrap;
        return new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Paint("#6769A4"),
            Background = Paint("#E8262937"),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = text
        };
    }

    private void InitializeUpdates()
    {
        UpdateButton.Visibility = Visibility.Visible;
        UpdateButton.Click += UpdateClick;
        UpdateAvailableButton.Click += UpdateClick;
        var assembly = typeof(App).Assembly;
        // Drops any build suffix after '+', so "1.4.0+build5" becomes "1.4.0". Without the
        // attribute it falls back to the three-part assembly version.
        string semver = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0];
        ClientVersion.Text = "BellaRo  " + (semver ?? assembly.GetName().Version?.ToString(3));
        updateTimer.Tick += CheckOnTimer;
        updateTimer.Start();
        // Checks once right away. The timer handles later checks.
        _ = CheckAndStageAsync();
    }

    /// <summary>
    /// Async void so it can serve as a timer Tick handler. CheckAndStageAsync is expected to handle
    /// its own failures.
    /// </summary>
    private async void CheckOnTimer(object sender, EventArgs args)
    {
        await CheckAndStageAsync();
    }

    /// <summary>
    /// With nothing staged, a click runs a check instead. With an update ready, it marks a restart
    /// and closes, and OnClosing applies the update.
    /// </summary>
    private async void UpdateClick(object sender, RoutedEventArgs args)
    {
        if (preparedUpdate is null)
        {
            await CheckAndStageAsync();
            return;
        }
        restartRequested = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The base call runs first so other Closing handlers can cancel. Trial effects are stopped
        // only when the close is really going ahead.
        base.OnClosing(e);
        if (!e.Cancel)
        {
            StopTrialEffectsOnClose();
        }
        if (!restartRequested)
        {
            return;
        }
        // The flag is cleared even when the close is cancelled, so applying the update later needs
        // another click.
        restartRequested = false;
        if (e.Cancel)
        {
            return;
        }
        try
        {
            // Hands the staged update to updateManager to install silently after this process
            // exits and then restart the app.
            updateManager.WaitExitThenApplyUpdates(preparedUpdate, silent: true, restart: true, restartArgs: null);
        }
        catch (Exception ex)
        {
            // If the hand-off throws, the close is cancelled so the window stays open and shows
            // the failure.
            e.Cancel = true;
            UpdateStatus.Text = "Restart failed. Try again.";
            Trace.TraceWarning($"BellaRo restart: {ex.Message}");
        }
    }
}
