/*
 * Builds the per-game settings panels of the main window: ArkSettings rate multipliers, numeric
 * rules shared by CasualPractice and MelvorMod, and Digbound save and in-game controls. Each
 * builder reads the current values when it is built and creates one row per setting through Row.
 * Its handlers write through the settings class, then redraw the row from the state that call
 * returns rather than from what the control shows. File errors that pass StackFileError are caught
 * and shown in a feedback text block. Digbound's panel shares one selected save slot and a busy
 * flag across all its rows, and redraws every row through one list of callbacks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BellaRo;

public partial class MainWindow
{
    /// <summary>
    /// Builds one row per entry in ArkSettings.Rates, all sharing the feedback text at the top.
    /// Each row keeps its own captured state, available and loading locals, so one rate's handlers
    /// never touch another rate's values.
    /// </summary>
    private FrameworkElement ArkControls(Game game)
    {
        var panel = new StackPanel();
        // Find gets both the folder and the Steam id, and the message below treats a null result
        // differently depending on whether game.Folder is null.
        var path = ArkSettings.Find(game.Folder, game.SteamId);
        // Picks one of three messages. No path and no folder means the edition isn't installed. No
        // path with a folder means the host settings file doesn't exist yet. A path means edits
        // will apply.
        var feedback = new TextBlock
        {
            Foreground = Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 0, 2, 8),
            Text = path == null ? game.Folder == null
                ? "Install this edition of ARK on this PC to change its local rates."
                : "Start a local world once to create its host settings, then refresh your game library."
                : "Applies to your local host settings on the next launch."
        };
        panel.Children.Add(feedback);
        // The polite live setting lets screen readers announce each new result or error written
        // here without interrupting.
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        foreach (var rate in ArkSettings.Rates)
        {
            var edit = new TextBox
            {
                Width = 70,
                MinHeight = 27,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = Foreground,
                Background = Paint("#262837"),
                BorderBrush = Paint("#686B80"),
                CaretBrush = Brushes.White,
                MaxLength = 20
            };
            var apply = new Button { Content = "Apply", FontSize = 11, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(5, 0, 0, 0) };
            var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
            var label = Text("Off", 11, Muted);
            label.Margin = new Thickness(8, 0, 4, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            SetAccessibleName(edit, rate.Label + " multiplier");
            SetAccessibleName(toggle, "Enable " + rate.Label.ToLowerInvariant());
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            controls.Children.Add(edit);
            controls.Children.Add(apply);
            controls.Children.Add(label);
            controls.Children.Add(toggle);
            // available starts false when there is no settings path, and Draw then disables this
            // row's box, button and switch, so the path! in the handlers below isn't reached
            // through them.
            bool available = path != null, loading = false;
            // Off at 1 is the state used when there is no file to read.
            var state = new ArkSettings.State(false, 1);
            // Becomes the row's description. A read error replaces it with the exception message
            // and marks only this rate unavailable, while later rates still try their own read.
            var error = "Multiplier";
            try
            {
                if (path != null)
                {
                    state = ArkSettings.Read(path, rate);
                }
            }
            catch (Exception ex) when (StackFileError(ex))
            {
                available = false;
                error = ex.Message;
            }
            // A disabled rate shows 2 as a starting value instead of its stored value. For
            // example, enabled at 3.5 shows 3.5, while disabled shows 2.
            edit.Text = (state.Enabled ? state.Value : 2).ToString(System.Globalization.CultureInfo.CurrentCulture);
            // Redraws the switch and the On/Off label from state, not from what the user clicked.
            // loading is raised so the TextChanged handler ignores changes made while the controls
            // are set.
            void Draw()
            {
                loading = true;
                edit.IsEnabled = available;
                apply.IsEnabled = available;
                toggle.IsEnabled = available;
                toggle.IsChecked = state.Enabled;
                label.Text = !available ? "Off" : state.Enabled ? "On" : "Off";
                label.Foreground = state.Enabled ? Brushes.White : Muted;
                loading = false;
            }
            // Typing ticks the switch only on screen; nothing is written until Apply, which reads
            // the checkbox.
            edit.TextChanged += (_, _) =>
            {
                if (!loading)
                {
                    toggle.IsChecked = true;
                }
            };
            // Flips the stored state instead of reading IsChecked, then Draw overwrites the
            // checkbox's own toggle with what Set returned. The box text is parsed and passed even
            // when turning the rate off.
            toggle.Click += (_, _) =>
            {
                try
                {
                    state = ArkSettings.Set(path!, rate, !state.Enabled, ArkSettings.Parse(edit.Text));
                    Draw();
                    feedback.Foreground = Muted;
                    feedback.Text = $"{rate.Label} {(state.Enabled ? $"is set to {state.Value}." : "uses the game's value.")}";
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    // Set didn't return, so state still holds the last good values and Draw puts
                    // the switch back to them.
                    Draw();
                    feedback.Foreground = Brushes.Orange;
                    feedback.Text = ex.Message;
                }
            };
            // Apply writes whatever the checkbox shows. Typing 3 (which ticks the switch) then
            // Apply enables the rate at 3. If the switch was unticked by hand first, the rate is
            // written as off with that value.
            apply.Click += (_, _) =>
            {
                try
                {
                    state = ArkSettings.Set(path!, rate, toggle.IsChecked == true, ArkSettings.Parse(edit.Text));
                    Draw();
                    feedback.Foreground = Muted;
                    feedback.Text = $"{rate.Label} {(state.Enabled ? $"is set to {state.Value}." : "uses the game's value.")} Starts applying your next local world.";
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    Draw();
                    feedback.Foreground = Brushes.Orange;
                    feedback.Text = ex.Message;
                }
            };
            // Enter acts like pressing Apply by raising the button's Click routed event; Handled
            // stops the key going further.
            edit.KeyDown += (_, event_) =>
            {
                if (event_.Key == Key.Enter)
                {
                    apply.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    event_.Handled = true;
                }
            };
            // The first Draw runs after all handlers are attached and sets the initial switch
            // position and label.
            Draw();
            // The third argument is the description under the label, here "Multiplier" or the read
            // error.
            panel.Children.Add(Row("\uE9D5", rate.Label, error, controls));
        }
        return panel;
    }

    private FrameworkElement CasualControls(Game game)
    {
        // Find gets only the folder. A null path changes the hint and leads NumericModRules to
        // disable every row.
        var path = CasualPractice.Find(game.Folder);
        return NumericModRules(path, CasualPractice.Rules, CasualPractice.Read, CasualPractice.Set,
            path == null ? "Install Counter-Strike 2 to apply Casual practice rules." : "Applies the next time you host a Casual map on this PC.", "the next Casual map you host");
    }
    /// <summary>
    /// Stacks an Open mod folder button and its own error line above the MelvorMod rate rows.
    /// </summary>
    private FrameworkElement MelvorControls()
    {
        var panel = new StackPanel();
        var folder = new Button { Content = "Open mod folder", HorizontalAlignment = HorizontalAlignment.Left, FontSize = 11, Margin = new Thickness(7, 2, 0, 4) };
        var details = Text("", 11, Muted);
        details.TextWrapping = TextWrapping.Wrap;
        folder.Click += (_, _) =>
        {
            try
            {
                // Set is called with no rule and no value before the folder opens. A failure from
                // either call stays on the details line under the button, not in the rows'
                // feedback.
                MelvorMod.Set(MelvorMod.Folder, null, null);
                OpenPath(MelvorMod.Folder);
            }
            catch (Exception ex) when (StackFileError(ex))
            {
                details.Text = ex.Message;
            }
        };
        panel.Children.Add(folder);
        panel.Children.Add(details);
        // MelvorMod.Folder is passed as the path as it is, so only a failing read disables these
        // rows.
        panel.Children.Add(NumericModRules(MelvorMod.Folder, MelvorMod.Rules, MelvorMod.Read, MelvorMod.Set,
            "Link the BellaRo folder once in the Steam Mod Creator Toolkit using Directory Link. Reload Melvor after changing a rate.", "the next reload of the linked mod"));
        return panel;
    }
    /// <summary>
    /// Builds rows for rule sets stored as a dictionary from rule key to integer. A present key
    /// means the rule is on with that value; an absent key means the game's own value. read loads
    /// the dictionary. set writes one rule, taking null to turn it off, and returns the whole
    /// dictionary again. effective ends each feedback sentence.
    /// </summary>
    private FrameworkElement NumericModRules(string? path, CasualPractice.Rule[] rules, Func<string, Dictionary<string, int>> read,
        Func<string, CasualPractice.Rule, int?, Dictionary<string, int>> set, string hint, string effective)
    {
        var panel = new StackPanel();
        var feedback = Text(hint, 11, Muted);
        feedback.TextWrapping = TextWrapping.Wrap;
        feedback.Margin = new Thickness(8, 3, 5, 7);
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        panel.Children.Add(feedback);
        var values = new Dictionary<string, int>();
        try
        {
            if (path != null)
            {
                values = read(path);
            }
        }
        catch (Exception ex) when (StackFileError(ex))
        {
            // A read failure shows its message in place of the hint and clears path, which Draw
            // then uses to disable every row.
            feedback.Text = ex.Message;
            path = null;
        }
        foreach (var rule in rules)
        {
            var controls = new StackPanel { Orientation = Orientation.Horizontal };
            var box = new TextBox { Width = 64, MaxLength = 5, Foreground = Foreground, Background = Paint("#262837"), CaretBrush = Brushes.White, VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            var apply = new Button { Content = "Apply", Margin = new Thickness(5, 0, 0, 0), FontSize = 11 };
            // Switch-only rules get no box or Apply button. Their hidden box still holds the
            // suggested value, which the switch parses when turning them on.
            if (!rule.SwitchOnly)
            {
                controls.Children.Add(box);
                controls.Children.Add(apply);
            }
            var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
            var label = Text("Off", 11, Muted);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(6, 0, 4, 0);
            controls.Children.Add(label);
            controls.Children.Add(toggle);
            SetAccessibleName(toggle, "Enable " + rule.Label.ToLowerInvariant());
            SetAccessibleName(box, rule.Label + " value");
            panel.Children.Add(Row("\uE9D5", rule.Label, rule.Description, controls));
            // Shows the stored value, or rule.Suggested when the rule is off. For example, a
            // stored 5 shows 5.
            box.Text = values.GetValueOrDefault(rule.Key, rule.Suggested).ToString(System.Globalization.CultureInfo.CurrentCulture);
            var pending = false;
            // Sets the controls from values: they are enabled only with a path, and the switch is
            // ticked only when the rule's key is present. pending keeps the TextChanged handler
            // quiet meanwhile.
            void Draw()
            {
                pending = true;
                bool enabled = path != null;
                box.IsEnabled = enabled && !rule.SwitchOnly;
                apply.IsEnabled = enabled && !rule.SwitchOnly;
                toggle.IsEnabled = enabled;
                toggle.IsChecked = values.ContainsKey(rule.Key);
                label.Text = !enabled ? "Off" : values.ContainsKey(rule.Key) ? "On" : "Off";
                label.Foreground = values.ContainsKey(rule.Key) ? Brushes.White : Muted;
                pending = false;
            }
            // Reads IsChecked after the click has toggled it: ticked parses the box and writes
            // that value, unticked passes null to remove the rule. Messages read, for example, "…
            // is enabled." for a switch-only rule, "… uses 5." for a value rule, or "… uses the
            // game's value." when off.
            toggle.Click += (_, _) =>
            {
                try
                {
                    values = set(path!, rule, toggle.IsChecked == true ? CasualPractice.Parse(box.Text, rule) : null);
                    Draw();
                    feedback.Foreground = Muted;
                    feedback.Text = $"{rule.Label} {(rule.SwitchOnly && values.ContainsKey(rule.Key) ? "is enabled" : values.ContainsKey(rule.Key) ? $"uses {values[rule.Key]}" : "uses the game's value")}. Starts applying at {effective}.";
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    // values is unchanged after a failed set, so Draw returns the switch to the
                    // stored state.
                    Draw();
                    feedback.Foreground = Brushes.Orange;
                    feedback.Text = ex.Message;
                }
            };
            apply.Click += (_, _) =>
            {
                try
                {
                    // Apply always writes the box's value, so it also turns an off rule on.
                    values = set(path!, rule, CasualPractice.Parse(box.Text, rule));
                    Draw();
                    feedback.Foreground = Muted;
                    feedback.Text = $"{rule.Label} uses {values[rule.Key]}. Starts applying at {effective}.";
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    Draw();
                    feedback.Foreground = Brushes.Orange;
                    feedback.Text = ex.Message;
                }
            };
            box.KeyDown += (_, event_) =>
            {
                if (event_.Key == Key.Enter)
                {
                    apply.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    event_.Handled = true;
                }
            };
            // Ticks the switch as a preview only when rows are enabled and the text parses for
            // this rule; text that doesn't parse leaves the switch as it is.
            box.TextChanged += (_, _) =>
            {
                if (!pending && path != null && CasualPractice.TryParse(box.Text, rule, out _))
                {
                    toggle.IsChecked = true;
                }
            };
            Draw();
        }
        return panel;
    }

    /// <summary>
    /// Builds Digbound's panel: a save picker, one row per DigboundSave.Fields entry, an inventory
    /// item editor, a gem set button, save actions and live-game actions. slot, busy and loading
    /// are locals captured by every handler, so when Run or UpdateWorlds replaces slot, the next
    /// Draw updates all rows together.
    /// </summary>
    private FrameworkElement DigboundControls(Game game)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Digbound save controls. Close the game before applying. Each edit creates a verified backup; changes appear next launch. Upgrade levels are 0–5.", Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 4, 8) });
        var worlds = new ComboBox { Width = 220, Height = 28, Foreground = Foreground, Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(LootPickerTemplate) };
        SetAccessibleName(worlds, "Digbound save slot");
        // Each item is a DigboundSave.Slot, shown by its file path.
        worlds.DisplayMemberPath = nameof(DigboundSave.Slot.Path);
        var refresh = new Button { Content = "Refresh saves", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
        var selector = new WrapPanel { Margin = new Thickness(6, 3, 0, 5) };
        selector.Children.Add(worlds);
        selector.Children.Add(refresh);
        panel.Children.Add(selector);
        var feedback = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 3, 4, 6) };
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        DigboundSave.Slot? slot = null;
        bool busy = false, loading = false;
        // Each row adds a callback here that takes whether edits are allowed; Draw passes !busy to
        // all of them in the order the rows were added.
        var drawRows = new List<Action<bool>>();
        for (int index = 0; index < DigboundSave.Fields.Length; index++)
        {
            var field = DigboundSave.Fields[index];
            var input = new TextBox
            {
                Width = 90,
                Height = 27,
                MaxLength = field.Key == "Money" ? 10 : field.Key == "LampCount" ? 6 : 1,
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Foreground = Foreground,
                Background = Paint("#262837"),
                BorderBrush = Paint("#686B80"),
                CaretBrush = Brushes.White
            };
            var current = Text("—", 11, Muted);
            current.Margin = new Thickness(0, 0, 6, 0);
            current.VerticalAlignment = VerticalAlignment.Center;
            var apply = new Button { Content = "Apply", FontSize = 11, Margin = new Thickness(4, 0, 0, 0) };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(current);
            row.Children.Add(input);
            row.Children.Add(apply);
            panel.Children.Add(Row("\uE7B8", field.Label, field.Key switch {
                "Money" => "Set your saved balance.",
                "LampCount" => "Set lamps available to place. Lamps do not use inventory slots or change lamps already placed.",
                "InventorySize" => "Set the purchased upgrade level (0–5). Use Expand inventory for a higher carrying limit.",
                _ => "Set purchased upgrade level (0–5)." }, row));
            SetAccessibleName(input, field.Label + " value");
            SetAccessibleName(apply, "Apply " + field.Label);
            input.TextChanged += (_, _) =>
            {
                // Compares the typed integer with the saved number. For example, saved 3 and typed
                // 5 turns the border blue and enables Apply, and typing 3 again restores both.
                // Text that doesn't parse, or a field the save lacks, leaves the border and button
                // as they were.
                if (!loading && slot != null && slot.Values.TryGetValue(field.Key, out double saved) && int.TryParse(input.Text, out int desired))
                {
                    input.BorderBrush = Paint(desired != saved ? "#87AFFF" : "#686B80");
                    apply.IsEnabled = !busy && desired != saved;
                }
            };
            apply.Click += async (_, _) =>
            {
                if (int.TryParse(input.Text, out int amount))
                {
                    // Run refuses while Digbound is running and replaces slot with the one Set
                    // returns, so the row redraws from the saved file.
                    await Run(() => DigboundSave.Set(slot!.Path, field.Key, amount));
                }
            };
            // Redraws this field. loading is raised while the saved value goes into the box, so
            // the check above doesn't run, and Apply stays disabled until the text differs again.
            drawRows.Add(active =>
            {
                bool has = slot != null;
                input.IsEnabled = active && has;
                // A missing value shows a dash, which becomes an empty box. value.ToString()
                // formats with the current culture.
                current.Text = has && slot!.Values.TryGetValue(field.Key, out double value) ? value.ToString() : "—";
                loading = true;
                input.Text = current.Text == "—" ? "" : current.Text;
                loading = false;
                input.BorderBrush = Paint("#686B80");
                apply.IsEnabled = false;
            });
        }
        var itemPicker = new ComboBox { Width = 150, Height = 28, Foreground = Foreground, Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(LootPickerTemplate) };
        var itemValue = new TextBox
        {
            Width = 90, Height = 27, MaxLength = 10,
            VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center,
            Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80"), CaretBrush = Brushes.White
        };
        var itemCurrent = Text("—", 11, Muted);
        itemCurrent.Margin = new Thickness(0, 0, 6, 0);
        itemCurrent.VerticalAlignment = VerticalAlignment.Center;
        var itemApply = new Button { Content = "Apply", FontSize = 11, Margin = new Thickness(4, 0, 0, 0) };
        var items = new WrapPanel();
        items.Children.Add(itemPicker);
        items.Children.Add(itemCurrent);
        items.Children.Add(itemValue);
        items.Children.Add(itemApply);
        panel.Children.Add(Row("\uE7B8", "Inventory items", "Set an item already recorded in this save. The normal limit is 60; expanded inventory raises the editor limit.", items));
        SetAccessibleName(itemPicker, "Digbound inventory item");
        SetAccessibleName(itemValue, "Inventory item amount");
        SetAccessibleName(itemApply, "Apply inventory item amount");
        bool updatingItems = false;
        itemPicker.SelectionChanged += (_, _) =>
        {
            // Skipped while the list is rebuilt, because the rebuild sets the current amount
            // itself.
            if (updatingItems || slot == null || itemPicker.SelectedItem is not KeyValuePair<string, int> pair)
            {
                return;
            }
            itemValue.Text = pair.Value.ToString();
            itemCurrent.Text = pair.Value.ToString();
            itemApply.IsEnabled = false;
        };
        // Same highlight rule as the field rows, compared against the selected item's saved
        // amount.
        itemValue.TextChanged += (_, _) =>
        {
            if (slot != null && itemPicker.SelectedItem is KeyValuePair<string, int> pair && int.TryParse(itemValue.Text, out int desired))
            {
                itemValue.BorderBrush = Paint(desired != pair.Value ? "#87AFFF" : "#686B80");
                itemApply.IsEnabled = !busy && desired != pair.Value;
            }
        };
        itemApply.Click += async (_, _) =>
        {
            if (itemPicker.SelectedItem is KeyValuePair<string, int> pair && int.TryParse(itemValue.Text, out int amount))
            {
                await Run(() => DigboundSave.SetItem(slot!.Path, pair.Key, amount));
            }
        };
        drawRows.Add(active =>
        {
            bool has = slot != null;
            itemPicker.IsEnabled = itemValue.IsEnabled = active && has;
            updatingItems = true;
            // Rebuilt from the current slot on every redraw, with amounts cast to int. After an
            // item apply the list shows the amounts in the slot Run returned, and the first item
            // is selected again.
            itemPicker.Items.Clear();
            if (has)
            {
                // Lists only items this save records, in the save's order.
                foreach (var item in slot!.Items) itemPicker.Items.Add(new KeyValuePair<string, int>(item.Key, (int)item.Value));
                if (itemPicker.Items.Count > 0) itemPicker.SelectedIndex = 0;
            }
            itemCurrent.Text = itemPicker.SelectedItem is KeyValuePair<string, int> pair ? pair.Value.ToString() : "—";
            itemValue.Text = itemCurrent.Text == "—" ? "" : itemCurrent.Text;
            itemValue.BorderBrush = Paint("#686B80");
            // Disabled after the text is set, so the TextChanged handler above, which has no guard
            // here, can't leave it enabled.
            itemApply.IsEnabled = false;
            updatingItems = false;
        });
        var addGems = new Button { Content = "Add gem set", FontSize = 11, Margin = new Thickness(6, 0, 0, 0) };
        SetAccessibleName(addGems, "Add one each of emerald, ruby, and diamond");
        panel.Children.Add(Row("\uE7B8", "Gem set", "Add one each of emerald, ruby, and diamond to saved inventory, including gems not found yet. Uses three inventory spaces. These are mining materials, not the three door keys.", addGems));
        // The returned task is discarded; Run catches file errors itself and reports them in
        // feedback.
        addGems.Click += (_, _) => _ = Run(() => DigboundSave.AddGemSet(slot!.Path));
        drawRows.Add(active =>
        {
            // Needs three free spaces. For example, with a capacity of 60 and 58 held, space is 2,
            // so the button is disabled and the tooltip explains why.
            bool has = slot != null && CanonicalInventorySpace(slot) >= 3;
            addGems.IsEnabled = active && has;
            addGems.ToolTip = slot == null ? "Select a Digbound save." : CanonicalInventorySpace(slot) < 3 ? "Digbound's canonical inventory does not have room for three gem materials." : null;
        });
        // Goes through Run like any save edit, so it is refused while Digbound is running and
        // replaces slot with what PrepareInGameTools returns.
        RecordAction("Expand inventory", "Increase the game's live carrying limit. Close Digbound to prepare the mod, then launch it from BellaRo. The processor may have a separate limit.", path => new SaveEditor { game = game }.PrepareInGameTools(path));
        var tools = new Button { Content = "Prepare in-game tools", FontSize = 11, Margin = new Thickness(6, 0, 0, 0) };
        panel.Children.Add(Row("\uE7B8", "In-game tools", "Close Digbound and prepare once. Then load your save in the game before clearing or collecting.", tools));
        // Doesn't go through Run: it neither sets busy nor checks whether Digbound is running.
        tools.Click += async (_, _) =>
        {
            feedback.Text = "Preparing game tools…";
            // Install and Enable throw on failure, and the shared catch shows it. The finally
            // block reloads the saves either way and keeps this message unless the reload shows its own.
            try { await Task.Run(() => { DigboundRuntime.Install(game.Folder); DigboundRuntime.Enable(); }); feedback.Foreground = Muted; feedback.Text = "Digbound in-game tools are prepared. Load your save in the game before clearing or collecting."; }
            catch (Exception ex) when (StackFileError(ex)) { feedback.Foreground = Brushes.Orange; feedback.Text = ex.Message; }
            finally { var shown = (feedback.Text, feedback.Foreground); UpdateWorlds(); if (feedback.Text.Length == 0) (feedback.Text, feedback.Foreground) = shown; }
        };
        // These send commands to the running game, so they need the opposite condition to save
        // edits.
        GameAction("Clear mine", "In the loaded game, expose buried materials first, then clear dirt across the nine mine sections. Materials remain available to pick up.", "clear");
        GameAction("Collect mine materials", "In the loaded game, pick up exposed rock, coal, gold, emeralds, rubies, and diamonds into your expanded inventory.", "collect");
        // CollectAll takes the save path and returns the updated slot, matching RecordAction's
        // action.
        RecordAction("Collect skulls and door keys", "Experimental: mark ten skulls and three door keys collected, and add one emerald, ruby, and diamond. This does not grant Steam achievements directly.", DigboundSave.CollectAll);
        panel.Children.Add(feedback);
        // Also fires when UpdateWorlds sets SelectedIndex, so slot and the rows follow every
        // selection.
        worlds.SelectionChanged += (_, _) =>
        {
            slot = worlds.SelectedItem as DigboundSave.Slot;
            Draw();
        };
        refresh.Click += (_, _) => UpdateWorlds();
        // Loads the saves once while the panel is built; the local functions below serve both this
        // call and the handlers above.
        UpdateWorlds();
        return panel;

        // Adds a button row that applies action to the selected save through Run. It is enabled
        // only when a save is selected and nothing is busy.
        void RecordAction(string label, string description, Func<string, DigboundSave.Slot> action)
        {
            var button = new Button { Content = label, FontSize = 11, Margin = new Thickness(6, 0, 0, 0) };
            panel.Children.Add(Row("\uE7B8", label, description, button));
            button.Click += async (_, _) => await Run(() => action(slot!.Path));
            drawRows.Add(active =>
            {
                bool has = slot != null;
                button.IsEnabled = active && has;
                button.ToolTip = has ? null : "Select a Digbound save.";
            });
        }

        // Adds a button row that sends command to the running game. It needs no selected save and
        // is disabled only while busy. A timeout is caught too and shown like a file error.
        void GameAction(string label, string description, string command)
        {
            var button = new Button { Content = label, FontSize = 11, Margin = new Thickness(6, 0, 0, 0) };
            panel.Children.Add(Row("\uE7B8", label, description, button));
            button.Click += async (_, _) =>
            {
                try
                {
                    // The game must be running here, the reverse of Run's check.
                    if (!DigboundRuntime.Running) throw new InvalidOperationException("Load your save in Digbound first.");
                    await Task.Run(() => DigboundRuntime.Run(command));
                    feedback.Foreground = Muted;
                    feedback.Text = label + " was sent to the game.";
                }
                catch (Exception ex) when (StackFileError(ex) || ex is TimeoutException)
                {
                    feedback.Foreground = Brushes.Orange;
                    feedback.Text = ex.Message;
                }
            };
            drawRows.Add(active => { button.IsEnabled = active; });
        }

        void Draw()
        {
            foreach (var draw in drawRows) draw(!busy);
        }

        // Sets busy and redraws so every row disables during the edit. It then refuses if the game
        // is running, runs action off the UI thread and keeps the slot it returns. busy is cleared
        // and the rows redrawn after the catch.
        async Task Run(Func<DigboundSave.Slot> action)
        {
            busy = true;
            Draw();
            try
            {
                if (DigboundRuntime.Running) throw new InvalidOperationException("Close Digbound before editing its save.");
                // Only the captured slot is replaced; the picker keeps its old item until the
                // saves are loaded again.
                slot = await Task.Run(action);
                feedback.Foreground = Muted;
                feedback.Text = "Saved a verified backup and applied the change.";
            }
            catch (Exception ex) when (StackFileError(ex))
            {
                feedback.Foreground = Brushes.Orange;
                feedback.Text = ex.Message;
            }
            busy = false;
            Draw();
        }

        // Rereads every save and rebuilds the picker, keeping the previous selection by path when
        // that save still exists.
        void UpdateWorlds()
        {
            try
            {
                var selectedId = (worlds.SelectedItem as DigboundSave.Slot)?.Path;
                // Read first, so a failed read leaves the picker and its template unchanged.
                var found = DigboundSave.Find().Select(DigboundSave.Read).ToList();
                var previous = worlds.Template;
                // The template is detached while the items are replaced and put back afterwards,
                // even when no save was found.
                worlds.Template = null;
                worlds.Items.Clear();
                foreach (var world in found) worlds.Items.Add(world);
                worlds.Template = previous;
                // Reports the new item count to assistive technology and sets the accessible name
                // again after the rebuild.
                SetCollectionSize(worlds, worlds.Items.Count);
                SetAccessibleName(worlds, "Digbound save slot");
                if (worlds.Items.Count > 0)
                {
                    // Uses the old path's index, else 0. For example, B was selected and the list
                    // is now [A, B], so index 1; if B is gone, A at 0.
                    worlds.SelectedIndex = worlds.Items.Cast<DigboundSave.Slot>().Select((world, index) => new { world, index }).FirstOrDefault(item => item.world.Path == selectedId)?.index ?? 0;
                    slot = worlds.SelectedItem as DigboundSave.Slot;
                }
                else
                {
                    worlds.SelectedIndex = -1;
                    worlds.Text = "No Digbound saves";
                    slot = null;
                }
                feedback.Foreground = Muted;
                // Empty when saves exist. The tools handler relies on that empty text to restore
                // its own message.
                feedback.Text = worlds.Items.Count == 0 ? "Launch Digbound once to create a save." : "";
                Draw();
            }
            catch (Exception ex) when (StackFileError(ex))
            {
                // The picker and slot stay as they were, and Draw still runs so the rows match
                // them.
                feedback.Foreground = Brushes.Orange;
                feedback.Text = ex.Message;
                Draw();
            }
        }
    }

    /// <summary>
    /// Free spaces in the slot's saved inventory: DigboundSave's capacity (which reads nothing from
    /// the save's bytes) less the amounts already held.
    /// </summary>
    private static double CanonicalInventorySpace(DigboundSave.Slot slot)
        => DigboundSave.InventoryCapacity([]) - slot.Items.Values.Sum();
}
