/*
 * Nested controller classes behind MainWindow's settings sections. Each holds references to its
 * WPF controls and a busy flag, and calls ManagedWorldPreset, RaftSettings, ResourceStacks or
 * PlanetCrafterSettings to read or change game files. Writes follow one pattern: set busy, redraw
 * so inputs are disabled, run the file work on a background thread with Task.Run, then clear busy
 * and redraw again in finally. The updating and picking flags stop selection handlers from
 * reacting while the code itself refills or reselects a list. Errors accepted by a filter
 * predicate are shown as message text, and any other exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;

namespace BellaRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// The edits, labels, toggles, applies and fields arrays are read with the same index i, so all
    /// of them must have the same length and the same order. ShowRates fills at most the first two
    /// edit boxes.
    /// </summary>
    sealed class WorldPresetSection
    {
        internal MainWindow owner;
        internal Game game;
        internal GameProfile profile;
        internal TextBox[] edits;
        internal Button browse;
        internal ComboBox world;
        internal bool busy;
        /// <summary>
        /// Null while no file is selected or the last read failed; UpdateControls then disables
        /// every edit box and toggle.
        /// </summary>
        internal ManagedWorldPreset.State? state;
        internal TextBlock[] labels;
        internal CheckBox[] toggles;
        internal Button[] applies;
        internal ManagedWorldPreset.Field[] fields;
        internal uint id;
        internal string? path;
        /// <summary>
        /// Fallback rates used when owner.preferredWorldRates has no entry for the current path.
        /// </summary>
        internal ManagedWorldPreset.Values defaults;
        internal TextBlock info;
        /// <summary>
        /// Only chooses which hint text LoadSelected shows: reopening a private world or restarting
        /// a server.
        /// </summary>
        internal bool isWorld;
        public void OnShowProfile(object sender, RoutedEventArgs e) => owner.ShowProfile(game, profile);
        internal void ShowRates(ManagedWorldPreset.Values values)
        {
            // The "0.######" format gives at most six decimals and drops trailing zeros, so 1.5
            // shows as "1.5" and 2.0 shows as "2".
            edits[0].Text = values.First.ToString("0.######", CultureInfo.CurrentCulture);
            if (edits.Length == 2)
            {
                // A null Second rate leaves the second box empty instead of showing a number.
                edits[1].Text = values.Second?.ToString("0.######", CultureInfo.CurrentCulture) ?? "";
            }
        }
        internal void UpdateControls()
        {
            browse.IsEnabled = world.IsEnabled = !busy;
            for (int i = 0; i < fields.Length; i++)
            {
                // With no state loaded every field counts as off.
                bool on = state?.IsOn(i) ?? false;
                labels[i].Text = state == null ? "Select file" : on ? "On" : "Off";
                toggles[i].IsChecked = on;
                edits[i].IsEnabled = !busy && state != null;
                toggles[i].IsEnabled = !busy && state != null;
                // The apply button is shown only for a field that is already on, so the user can
                // push a new value without switching the field off and on again.
                applies[i].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                applies[i].IsEnabled = toggles[i].IsEnabled;
            }
        }
        internal void AddWorld(string value)
        {
            // Paths are matched case-insensitively on Tag, so choosing the same file again only
            // reselects its existing entry.
            if (world.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag as string, value, StringComparison.OrdinalIgnoreCase)) is not ComboBoxItem item)
            {
                item = new ComboBoxItem
                {
                    Content = WorldPresetDiscovery.DisplayName(id, value),
                    Tag = value,
                    ToolTip = value
                };
                world.Items.Add(item);
            }
            world.SelectedItem = item;
        }
        internal void LoadSelected()
        {
            // The state is cleared before the read, so a failed read leaves the inputs disabled
            // instead of showing values from the previous file.
            path = (world.SelectedItem as ComboBoxItem)?.Tag as string;
            state = null;
            if (path != null)
            {
                // Remembers the chosen file for this preset id on the owner, even if reading the
                // file then fails.
                owner.selectedWorldConfigs[id] = path;
                try
                {
                    state = ManagedWorldPreset.Read(id, path);
                    // An enabled file shows its own rates. Otherwise the box shows the last rates
                    // the user applied for this path, or the defaults.
                    ShowRates(state.Enabled ? state.Rates : owner.preferredWorldRates.GetValueOrDefault(path, defaults));
                    info.Text = isWorld ? "Changes apply when you reopen this private world." : "Changes apply on the next server start.";
                }
                catch (Exception exception) when (PresetError(exception))
                {
                    info.Text = exception.Message;
                }
            }
            UpdateControls();
        }
        /// <summary>
        /// Returns at once unless a file is loaded and no other write is running. When disabling,
        /// entered keeps the file's current rate, so the remembered preference is not lost.
        /// </summary>
        internal async Task ApplyAsync(int i, bool enable)
        {
            if (path == null || state == null || busy) return;
            double entered = state.Rates.At(i);
            // AllowDecimalPoint allows no sign or thousands separator, and the bounds are
            // inclusive. With Min 0.5 and Max 10, "2,5" in a comma-decimal culture parses to 2.5
            // and passes, while "-1" fails to parse.
            if (enable && (!double.TryParse(edits[i].Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out entered) || entered < fields[i].Min || entered > fields[i].Max))
            {
                info.Text = $"Enter {fields[i].Label.ToLowerInvariant()} between {fields[i].Min} and {fields[i].Max}.";
                UpdateControls();
                return;
            }
            // Copies the path so that a selection change during the await cannot send the write to
            // a different file.
            string selected = path;
            busy = true;
            UpdateControls();
            try
            {
                // The write runs on a background thread; the UI stays responsive but disabled
                // while busy is set.
                await Task.Run(() => ManagedWorldPreset.SetField(id, selected, i, enable, entered));
                // Only field i of the preferred rates is replaced. The other rates stay as before,
                // starting from the defaults if nothing was stored for this path.
                owner.preferredWorldRates[selected] = owner.preferredWorldRates.GetValueOrDefault(selected, defaults).With(i, entered);
                // Reading the file again shows what was actually written. The hint text from
                // LoadSelected is replaced on the next line.
                LoadSelected();
                info.Text = fields[i].Label + (enable ? " updated for the next launch." : " restored to its original setting.");
            }
            catch (Exception exception) when (PresetError(exception))
            {
                // A failed write is followed by a fresh read, so the toggles match the file on
                // disk before the error text is shown.
                LoadSelected();
                info.Text = exception.Message;
            }
            finally
            {
                // LoadSelected ran while busy was still true, so this final redraw is what enables
                // the controls again.
                busy = false;
                UpdateControls();
            }
        }
        public void OnWorldChanged(object sender, SelectionChangedEventArgs e) => LoadSelected();
        public void OnBrowse(object sender, RoutedEventArgs e)
        {
            string? source = owner.PickSettings(ManagedWorldPreset.FileName(id));
            if (source != null) AddWorld(source);
        }
    }

    /// <summary>
    /// Binds one field index to its section, so each row's events reach ApplyAsync with the right
    /// index.
    /// </summary>
    sealed class WorldPresetField
    {
        internal int field;
        internal WorldPresetSection section;
        /// <summary>
        /// By the time Click fires, the toggle already shows its new checked state, and that state
        /// is passed as the enable request.
        /// </summary>
        public async void OnToggle(object sender, RoutedEventArgs e) => await section.ApplyAsync(field, section.toggles[field].IsChecked == true);
        public async void OnApply(object sender, RoutedEventArgs e) => await section.ApplyAsync(field, true);
    }

    /// <summary>
    /// Builds the row of action buttons. Each action returns a feedback message, or null to leave
    /// the current text unchanged.
    /// </summary>
    sealed class ActionsSection
    {
        internal MainWindow owner;
        internal TextBlock feedback;
        internal WrapPanel actions;
        internal Game game;
        internal void AddAction(string label, Func<string?> execute, bool enabled = true)
        {
            var button = new Button { Content = label, IsEnabled = enabled, BorderBrush = (Brush)owner.Resources["Neon"], Margin = new Thickness(0, 0, 4, 0), FontSize = 12 };
            button.Click += (_, _) =>
            {
                // Only the listed file, format, argument and state exceptions are turned into
                // feedback text; any other exception propagates.
                try { var result = execute(); if (result != null) feedback.Text = result; }
                catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException or XmlException or JsonException or ArgumentException or InvalidOperationException)
                { feedback.Text = exception.Message; }
            };
            actions.Children.Add(button);
        }
        /// <summary>
        /// Asks for the source settings file, then a target folder, and writes the edited copy
        /// there under the expected file name. Cancelling either dialog returns null, so the
        /// feedback text stays unchanged.
        /// </summary>
        internal string? ExportWorldSettings()
        {
            string expected = WorldPresetExport.ExpectedFile(game.SteamId);
            string? source = owner.PickSettings(expected);
            if (source == null) return null;
            var folder = new OpenFolderDialog { Title = "Choose a folder for the edited copy" };
            if (folder.ShowDialog(owner) != true) return null;
            WorldPresetExport.Write(game.SteamId, source, Path.Combine(folder.FolderName, expected));
            return "Edited copy saved in " + folder.FolderName;
        }
    }

    /// <summary>
    /// Same run-and-report logic as the click lambda in AddAction, kept as a handler object that
    /// holds its own action.
    /// </summary>
    sealed class ActionHandler
    {
        internal Func<string?> execute;
        internal ActionsSection section;
        public void OnClick(object sender, RoutedEventArgs e)
        {
            try { var result = execute(); if (result != null) section.feedback.Text = result; }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException or XmlException or JsonException or ArgumentException or InvalidOperationException)
            { section.feedback.Text = exception.Message; }
        }
    }

    /// <summary>
    /// busy covers background reads and writes of the save file. updating marks list changes made
    /// by the code, so the handlers ignore them.
    /// </summary>
    sealed class RaftSection
    {
        internal ComboBox slots;
        internal Button browse;
        internal Button refresh;
        internal bool busy;
        internal ComboBox mode;
        internal CheckBox toggle;
        internal RaftSettings.World? selected;
        internal TextBlock state;
        internal bool updating;
        internal TextBlock note;
        internal MainWindow owner;
        internal void UpdateControls()
        {
            slots.IsEnabled = browse.IsEnabled = refresh.IsEnabled = !busy;
            // Changing the mode is blocked when no world is loaded, when the difficulty was
            // changed outside the app, or when the world is in Creative mode.
            mode.IsEnabled = toggle.IsEnabled = !busy && selected != null && !selected.Conflict && selected.Mode != RaftSettings.PresetMode.Creative;
            toggle.IsChecked = selected?.On ?? false;
            // Conflict takes priority, so a changed world shows "Changed" even if it also reports
            // On.
            state.Text = (selected?.Conflict ?? false) ? "Changed" : (selected?.On ?? false) ? "On" : "Off";
        }
        internal async Task ApplyAsync(bool on)
        {
            // Returns without doing anything when no difficulty choice is selected in the mode
            // box.
            if (busy || updating || selected == null || mode.SelectedItem is not RaftSettings.Choice choice) return;
            // Keeps the world in a local so the background call works on a fixed value while
            // selected is replaced.
            RaftSettings.World world = selected;
            busy = true;
            UpdateControls();
            try
            {
                // Set returns the updated world. If it throws, selected keeps the previous world.
                selected = await Task.Run(() => RaftSettings.Set(world, on, choice.Value));
                note.Text = (on ? "Applied " : "Restored ") + RaftSettings.Describe(selected.Mode) + " difficulty. Load the world in Raft to play.";
            }
            catch (Exception exception) when (IsArchiveSaveError(exception))
            {
                note.Text = exception.Message;
            }
            finally
            {
                // Brings the mode box in line with the mode actually written. The updating flag
                // makes the resulting OnModeChanged call stop at ApplyAsync's guard instead of
                // writing again.
                if (selected?.On == true)
                {
                    updating = true;
                    mode.SelectedItem = RaftSettings.Choices.FirstOrDefault(x => x.Value == selected.Mode);
                    updating = false;
                }
                busy = false;
                UpdateControls();
            }
        }
        internal void AddSlot(string path)
        {
            if (slots.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag as string, path, StringComparison.OrdinalIgnoreCase)) is not ComboBoxItem item)
            { item = new ComboBoxItem { Content = Path.GetFileNameWithoutExtension(path), Tag = path, ToolTip = path }; slots.Items.Add(item); }
            slots.SelectedItem = item;
        }
        /// <summary>
        /// Returns early during a refresh; RefreshSlotsAsync calls this method itself once updating
        /// is cleared.
        /// </summary>
        internal async Task LoadSelectedAsync()
        {
            if (busy || updating) return;
            selected = null;
            if ((slots.SelectedItem as ComboBoxItem)?.Tag is not string file)
            {
                note.Text = "Select your local host world's latest save.";
                UpdateControls();
                return;
            }
            busy = true;
            UpdateControls();
            try
            {
                selected = await Task.Run(() => RaftSettings.Read(file));
                // busy is still true here, so the mode change this causes is ignored by ApplyAsync
                // and does not trigger a write.
                if (selected.On) mode.SelectedItem = RaftSettings.Choices.FirstOrDefault(x => x.Value == selected.Mode);
                note.Text = selected.Conflict ? "The difficulty changed outside BellaRo." : selected.Mode == RaftSettings.PresetMode.Creative ? "Creative worlds use different generation rules." : "Current difficulty: " + RaftSettings.Describe(selected.Mode) + ". Close Raft before editing.";
            }
            catch (Exception exception) when (IsArchiveSaveError(exception))
            {
                note.Text = exception.Message;
            }
            finally
            {
                busy = false;
                UpdateControls();
            }
        }
        /// <summary>
        /// Rebuilds the slot list, then selects the earlier file again if it still exists. Each
        /// AddSlot selects its item, so the last file found stays selected. If the earlier file is
        /// gone and several saves are listed, the selection is cleared so the user chooses one.
        /// </summary>
        internal async Task RefreshSlotsAsync()
        {
            string? chosen = (slots.SelectedItem as ComboBoxItem)?.Tag as string;
            updating = true;
            try
            {
                slots.Items.Clear();
                foreach (string path in RaftSettings.Find(null)) AddSlot(path);
                if (chosen != null && File.Exists(chosen)) AddSlot(chosen);
                else if (slots.Items.Count > 1) slots.SelectedIndex = -1;
            }
            finally { updating = false; }
            // Runs after updating is cleared, so the guard in LoadSelectedAsync lets this read
            // through.
            await LoadSelectedAsync();
        }
        public async void OnToggle(object sender, RoutedEventArgs e) => await ApplyAsync(toggle.IsChecked == true);
        /// <summary>
        /// Picking a difficulty writes it only while the preset is already on; otherwise the choice
        /// waits for the toggle.
        /// </summary>
        public async void OnModeChanged(object sender, SelectionChangedEventArgs e) { if (selected?.On == true) await ApplyAsync(true); }
        public async void OnSlotChanged(object sender, SelectionChangedEventArgs e) => await LoadSelectedAsync();
        public async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshSlotsAsync();
        public void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "Choose the latest Raft host-world file", Filter = "Raft host world|*.rgd", CheckFileExists = true };
            if (dialog.ShowDialog(owner) == true) AddSlot(dialog.FileName);
        }
    }

    /// <summary>
    /// Holds a save path so the read can be passed around as a plain method call.
    /// </summary>
    sealed class RaftReadRequest
    {
        internal string file;
        internal RaftSettings.World Read() => RaftSettings.Read(file);
    }

    /// <summary>
    /// state holds the enabled flag and current limit from disk. preferred is the fallback limit
    /// used when that state has none.
    /// </summary>
    sealed class ResourceStackSection
    {
        internal MainWindow owner;
        internal Game game;
        internal GameProfile profile;
        internal TextBox quantity;
        internal CheckBox toggle;
        internal ResourceStacks.State state;
        internal bool installed;
        internal bool busy;
        internal TextBlock label;
        internal Button apply;
        internal int preferred;
        internal TextBlock message;
        internal void OnShowProfile(object sender, RoutedEventArgs e) => owner.ShowProfile(game, profile);
        internal bool TryReadLimit(out int value)
        {
            // NumberStyles.None accepts digits only, with no sign or separators, so "30,000" fails
            // while "30000" passes if it is within the inclusive range.
            if (int.TryParse(quantity.Text.Trim(), NumberStyles.None, CultureInfo.CurrentCulture, out value)) { return value >= ResourceStacks.MinLimit && value <= ResourceStacks.MaxLimit; }
            return false;
        }
        internal void UpdateControls()
        {
            toggle.IsChecked = state.Enabled;
            toggle.IsEnabled = installed && !busy;
            // While the game is running, the label says "Next launch" because the change takes
            // effect only when the game starts again.
            label.Text = LootAbundance.IsGameRunning() ? (state.Enabled ? "Next launch: On" : "Next launch: Off") : (state.Enabled ? "On" : "Off");
            quantity.IsEnabled = installed && !busy;
            // The button is hidden while the feature is off, or when the typed limit is valid and
            // equals the active limit. With limit 500 active, typing 800 or something invalid
            // shows it.
            apply.Visibility = !state.Enabled || TryReadLimit(out int pending) && pending == state.Limit ? Visibility.Collapsed : Visibility.Visible;
            apply.IsEnabled = installed && !busy;
        }
        internal void SaveLimit(int value)
        {
            // Skips writing preferences when the value did not change.
            if (owner.prefs.ResourceStackLimit == value) return;
            owner.prefs.ResourceStackLimit = value;
            owner.SavePreferences();
        }
        internal async Task ApplyAsync(bool enable)
        {
            if (!installed || busy) return;
            // When disabling, the current limit is passed through, falling back to the preferred
            // value if none is stored.
            int limit = state.Limit ?? preferred;
            // On invalid input, focus returns to the box with its text selected so the user can
            // retype.
            if (enable && !TryReadLimit(out limit)) { UpdateControls(); message.Text = "Enter a whole number from 1 to 30,000."; quantity.Focus(); quantity.SelectAll(); return; }
            busy = true;
            UpdateControls();
            try
            {
                // After the write, the state is read back so the toggle and limit reflect the file
                // rather than the request.
                state = await Task.Run(delegate { ResourceStacks.SetEnabled(game.Folder, limit, enable, null); return ResourceStacks.ReadState(null)!; });
                // Rewrites the box in normal form, so "0500" becomes "500".
                if (enable) { SaveLimit(limit); quantity.Text = limit.ToString(CultureInfo.CurrentCulture); }
                message.Text = enable ? $"Next launch: up to {limit:N0} per stack." : "Off. Normal stack limits return next launch.";
            }
            catch (Exception exception) when (StackFileError(exception))
            {
                message.Text = exception.Message;
            }
            finally { busy = false; UpdateControls(); }
        }
        public void OnQuantityChanged(object sender, TextChangedEventArgs e) => UpdateControls();
        /// <summary>
        /// While the feature is off, a valid limit is saved as a preference when the box loses
        /// focus, so it is ready for the next time it is switched on.
        /// </summary>
        public void OnQuantityLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!state.Enabled && !busy && TryReadLimit(out int limit)) SaveLimit(limit);
        }
        public async void OnQuantityKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Enter applies the limit at once when the feature is on; otherwise it only stores the
            // value.
            if (state.Enabled) await ApplyAsync(true);
            else if (TryReadLimit(out int limit)) { SaveLimit(limit); message.Text = "Limit saved. Switch it on to use it next launch."; }
            else message.Text = "Enter a whole number from 1 to 30,000.";
        }
        public async void OnApply(object sender, RoutedEventArgs e) => await ApplyAsync(true);
        public async void OnToggle(object sender, RoutedEventArgs e) => await ApplyAsync(toggle.IsChecked == true);
    }

    sealed partial class SatisfactorySavesSection
    {
        /// <summary>
        /// Only shared state and helpers of the Satisfactory saves section appear here. redraw
        /// holds per-row callbacks that UpdateControls runs after the pickers.
        /// </summary>
        internal MainWindow owner;
        internal ControlTemplate template;
        internal ComboBox playerPicker;
        internal ComboBox worldPicker;
        internal bool busy;
        internal Button refresh;
        internal List<Action<bool>> redraw;
        internal SatisfactorySaves.World selected;
        internal TextBlock feedback;
        internal bool loading;
        /// <summary>
        /// Creates a picker with the shared template, item colours taken from the owner, and an
        /// accessible name for screen readers.
        /// </summary>
        internal ComboBox CreatePicker(string name, double width)
        {
            var picker = new ComboBox { Width = width, Height = 28, FontSize = 12, FontFamily = owner.FontFamily, Foreground = owner.Foreground, Template = template };
            picker.ItemContainerStyle = new Style(typeof(ComboBoxItem)) { Setters = { new Setter(ForegroundProperty, owner.Foreground), new Setter(BackgroundProperty, MainWindow.Paint("#242735")) } };
            MainWindow.SetAccessibleName(picker, name);
            return picker;
        }
        /// <summary>
        /// Returns an empty string when no player is selected or the item has no string tag.
        /// </summary>
        internal string SelectedPlayer() => (playerPicker.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        internal void UpdateControls(bool inputs)
        {
            // A picker stays disabled while it has no items, as well as while busy.
            worldPicker.IsEnabled = !busy && worldPicker.Items.Count > 0;
            refresh.IsEnabled = !busy;
            playerPicker.IsEnabled = !busy && playerPicker.Items.Count > 0;
            foreach (var update in redraw) update(inputs);
        }
    }

    /// <summary>
    /// picking is set while the code refills the slot list, so WorldChanged ignores the selection
    /// events this raises.
    /// </summary>
    sealed class PlanetCrafterPanel
    {
        internal ComboBox choices;
        internal Button refresh;
        internal TextBlock feedback;
        internal PlanetCrafterSettings.World? selected;
        internal bool busy;
        internal bool picking;
        /// <summary>
        /// One draw callback per rate row. Draw passes true, so every row resets its text box to
        /// the stored value.
        /// </summary>
        internal List<Action<bool>> drawRows;
        /// <summary>
        /// Reads the chosen slot again; with rescan the slot list is rebuilt first, keeping the
        /// earlier choice while it is still listed.
        /// </summary>
        internal void Reload(bool rescan)
        {
            string? path = (choices.SelectedItem as ComboBoxItem)?.Tag as string;
            selected = null;
            try
            {
                if (rescan)
                {
                    picking = true;
                    choices.Items.Clear();
                    foreach (string slot in PlanetCrafterSettings.FindPaths()) choices.Items.Add(CreatePathItem(slot));
                    var items = choices.Items.OfType<ComboBoxItem>();
                    // Tag strings are compared with Equals, which is case-sensitive. If the
                    // earlier path is gone, the first slot is selected instead.
                    choices.SelectedItem = items.FirstOrDefault(x => Equals(x.Tag, path)) ?? items.FirstOrDefault();
                    path = (choices.SelectedItem as ComboBoxItem)?.Tag as string;
                }
                // With no path, selected stays null and every row is disabled.
                if (path != null) selected = PlanetCrafterSettings.Read(path);
                feedback.Text = path == null ? "No saved worlds found. Save a world in The Planet Crafter, then refresh." : "Close the game before changing a modifier. The world reads it when it loads.";
            }
            catch (Exception exception) when (IsSaveTextError(exception))
            {
                feedback.Text = exception.Message;
            }
            finally { picking = false; }
        }
        internal void Draw()
        {
            choices.IsEnabled = !busy && choices.Items.Count > 0;
            refresh.IsEnabled = !busy;
            foreach (var draw in drawRows) draw(true);
        }
        public void WorldChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips reloading while the list is being rebuilt or a write is running.
            if (picking || busy) return;
            Reload(false);
            Draw();
        }
        public void RefreshClicked(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            Reload(true);
            Draw();
        }
    }

    /// <summary>
    /// Controls one rate of the selected Planet Crafter world, sharing that world and the busy flag
    /// through panel.
    /// </summary>
    sealed class PlanetCrafterRateRow
    {
        internal PlanetCrafterPanel panel;
        internal PlanetCrafterSettings.Rate rate;
        internal TextBox edit;
        internal Button apply;
        internal CheckBox enable;
        internal TextBlock state;
        /// <summary>
        /// 0.0 to 2.0 in steps of 0.1, in the user's culture, as PlanetCrafterSettings.Set accepts.
        /// </summary>
        bool TryRead(out decimal value) => decimal.TryParse(edit.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out value) && value <= 2 && decimal.Round(value, 1) == value;
        internal void Draw(bool reset)
        {
            var world = panel.selected;
            bool on = world?.Enabled.Contains(rate.Key) ?? false;
            decimal current = world?.Values.GetValueOrDefault(rate.Key) ?? rate.Suggested;
            // A reset shows the stored value when the rate is on, and the suggested value when it
            // is off.
            if (reset) edit.Text = (on ? current : rate.Suggested).ToString(CultureInfo.CurrentCulture);
            enable.IsChecked = on;
            enable.IsEnabled = edit.IsEnabled = apply.IsEnabled = world != null && !panel.busy;
            state.Text = on ? "On" : "Off";
            // The apply button appears only for a rate that is on and whose typed value is invalid
            // or differs from the stored value.
            apply.Visibility = on && (!TryRead(out decimal typed) || typed != current) ? Visibility.Visible : Visibility.Collapsed;
        }
        async Task SetAsync(bool on)
        {
            // Copies the selected world into a local and returns if none is loaded or a write is
            // running.
            if (panel.selected is not { } world || panel.busy) return;
            decimal value = 0;
            if (on && !TryRead(out value))
            {
                panel.feedback.Text = "Choose 0.0 to 2.0 in steps of 0.1.";
                // Draw(false) keeps the user's typed text so it can be corrected.
                Draw(false);
                return;
            }
            panel.busy = true;
            panel.Draw();
            try
            {
                // Passing null turns the rate off. Set returns the updated world, which replaces
                // the panel's selection.
                panel.selected = await Task.Run(() => PlanetCrafterSettings.Set(world, rate, on ? value : null));
                panel.feedback.Text = rate.Label + (on ? " set for this world." : " restored to its earlier value.");
            }
            catch (Exception exception) when (IsSaveTextError(exception))
            {
                panel.feedback.Text = exception.Message;
            }
            finally
            {
                panel.busy = false;
                // panel.Draw redraws every row with reset, so each box shows the saved value
                // afterwards.
                panel.Draw();
            }
        }
        public void EditChanged(object sender, TextChangedEventArgs e) => Draw(false);
        public async void EditKeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies only when the row is already on; otherwise the key press is left
            // unhandled.
            if (e.Key != Key.Enter || enable.IsChecked != true) return;
            e.Handled = true;
            await SetAsync(true);
        }
        public async void EnableClicked(object sender, RoutedEventArgs e) => await SetAsync(enable.IsChecked == true);
        public async void ApplyClicked(object sender, RoutedEventArgs e) => await SetAsync(true);
    }
}
