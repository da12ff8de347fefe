/*
 * Backs three groups of settings rows in the main window: a rate box written through ArkSettings,
 * casual-practice rules switched per key, and a save-file editor with numeric fields, an item
 * picker and action buttons. Each helper object holds references to its controls, parses the typed
 * text with the current culture and runs the file work on a background task. A busy or pending
 * flag is set before each await and cleared in a finally block, so controls stay disabled while a
 * write runs and come back even when it fails. Exceptions that pass each catch filter become
 * feedback text instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BellaRo;

public partial class MainWindow : Window
{
    private sealed partial class ArkApplyScope
    {
        public string path;
        public ArkSettings.Rate rate;
        public TextBox edit;
        public TextBlock feedback;
        /// <summary>
        /// Starts off with value 1 and is replaced only by what Set returns; the Enter handler
        /// reads its Enabled flag.
        /// </summary>
        public ArkSettings.State state = new(false, 1);

        /// <summary>Writes the rate on or off with the box's multiplier, as ArkControls' Apply does.</summary>
        internal async Task ApplyAsync(bool enabled)
        {
            // If Parse or Set throws an exception the filter accepts, state keeps its earlier
            // value and only the feedback changes.
            try
            {
                var value = ArkSettings.Parse(edit.Text);
                state = await Task.Run(() => ArkSettings.Set(path, rate, enabled, value));
                // The message follows the returned state, not the requested flag, so a write that
                // comes back enabled with value 2 reads "… is set to 2.".
                feedback.Text = $"{rate.Label} {(state.Enabled ? $"is set to {state.Value}." : "uses the game's value.")}";
            }
            catch (Exception ex) when (StackFileError(ex))
            {
                feedback.Text = ex.Message;
            }
        }

        /// <summary>
        /// The handler is async void, so an exception that escapes ApplyAsync's filter is raised on
        /// the UI dispatcher rather than returned.
        /// </summary>
        internal async void OnApplyClick(object sender, RoutedEventArgs e)
        {
            await ApplyAsync(true);
        }

        internal async void OnApplyKeyDown(object sender, KeyEventArgs e)
        {
            // Enter re-applies only while the rate is already on, so the first enable has to come
            // from the button.
            if (e.Key == Key.Enter && state.Enabled)
            {
                // Handled is set before the await because the key event has finished routing by
                // the time the write completes.
                e.Handled = true;
                await ApplyAsync(true);
            }
        }
    }

    /// <summary>
    /// Shared by every row of one practice section; a rule counts as on exactly when its key is
    /// present in values.
    /// </summary>
    private sealed class PracticeScope
    {
        public Dictionary<string, int> values;
        /// <summary>
        /// When null there is no target file, so every row disables its controls and ApplyAsync
        /// returns at once.
        /// </summary>
        public string? path;
        public TextBlock feedback;
        /// <summary>
        /// Runs on a background thread with the path, the rule and the new value, or null to switch
        /// the rule off, and returns the full key-to-number map after the write.
        /// </summary>
        public Func<string, CasualPractice.Rule, int?, Dictionary<string, int>> set;
        /// <summary>
        /// Used only in the success message.
        /// </summary>
        public string effective;
    }

    private sealed class PracticeRow
    {
        public CasualPractice.Rule rule;
        public TextBox box;
        public CheckBox toggle;
        public TextBlock label;
        public Button apply;
        /// <summary>
        /// Blocks a second write from this row while one is awaiting; Draw also disables the row's
        /// controls while it is set.
        /// </summary>
        public bool pending;
        public PracticeScope owner;

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and group separators, so "-3" or " 4" fail, and
        /// the number must lie within the inclusive Minimum..Maximum range, e.g. with 1..10 "10"
        /// passes and "11" fails.
        /// </summary>
        internal bool TryRead(out int value)
        {
            return int.TryParse(box.Text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.CurrentCulture, out value)
                && value >= rule.Minimum && value <= rule.Maximum;
        }

        internal void Draw()
        {
            // saved is the stored number for this rule and is only meaningful when on is true.
            bool on = owner.values.TryGetValue(rule.Key, out var saved);
            toggle.IsChecked = on;
            label.Text = on ? "On" : "Off";
            // The toggle, the box and the button share one enabled state.
            toggle.IsEnabled = box.IsEnabled = apply.IsEnabled = owner.path != null && !pending;
            // Apply shows only for a rule that is on and whose box is unreadable or differs from
            // the saved number, e.g. saved 5 with 5 typed hides it, 7 typed shows it.
            apply.Visibility = on && (!TryRead(out var typed) || typed != saved) ? Visibility.Visible : Visibility.Collapsed;
        }

        internal async Task ApplyAsync(bool on)
        {
            if (owner.path == null || pending) return;
            // A switch-only rule sends its Suggested value when turned on; switching any rule off
            // sends null instead.
            int value = rule.Suggested;
            // The typed number is checked only when turning on a rule that takes a value, and a
            // failed read stops before anything is written.
            if (on && !rule.SwitchOnly && !TryRead(out value))
            {
                owner.feedback.Text = $"Enter a whole number from {rule.Minimum} to {rule.Maximum}.";
                Draw();
                return;
            }
            // pending is drawn before the await so the row is disabled for the whole write.
            pending = true;
            Draw();
            try
            {
                var values = await Task.Run(() => owner.set(owner.path, rule, on ? value : null));
                // Only this rule's key is copied back, leaving the other rows' entries alone; a
                // missing key means the write left the rule off.
                if (values.TryGetValue(rule.Key, out var saved)) owner.values[rule.Key] = saved;
                else owner.values.Remove(rule.Key);
                owner.feedback.Text = $"{rule.Label} {(on ? "enabled" : "restored")} for {owner.effective}.";
            }
            catch (Exception error) when (StackFileError(error))
            {
                owner.feedback.Text = error.Message;
            }
            finally
            {
                // Clearing pending in finally re-enables the row after a failure, and Draw resets
                // the toggle from the map, which undoes a click that did not save.
                pending = false;
                Draw();
            }
        }

        /// <summary>
        /// IsChecked already holds the new state when Click fires, so checking enables the rule and
        /// unchecking restores it.
        /// </summary>
        internal async void OnToggleClick(object sender, RoutedEventArgs e)
        {
            await ApplyAsync(toggle.IsChecked == true);
        }

        internal async void OnApplyClick(object sender, RoutedEventArgs e)
        {
            await ApplyAsync(true);
        }

        internal async void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && toggle.IsChecked == true)
            {
                e.Handled = true;
                await ApplyAsync(true);
            }
        }

        /// <summary>
        /// Redrawing on each keystroke shows or hides Apply as the text moves toward or away from
        /// the saved number.
        /// </summary>
        internal void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            Draw();
        }
    }

    private sealed partial class SaveEditor
    {
        public ComboBox worlds;
        public bool busy;
        public Button refresh;
        /// <summary>
        /// Redraw callbacks added by the row builders; Draw passes its reset flag to each, and
        /// reset true reloads text from the slot.
        /// </summary>
        public List<Action<bool>> drawRows;
        /// <summary>
        /// Null while no save is loaded or while one is being read.
        /// </summary>
        public DigboundSave.Slot? slot;
        public TextBlock feedback;
        public ComboBox itemPicker;
        /// <summary>
        /// Set while the picker is rebuilt so OnItemPickerChanged ignores the selection changes the
        /// rebuild causes.
        /// </summary>
        public bool updatingItems;
        public TextBox itemValue;
        public TextBlock itemCurrent;
        public Button itemApply;
        public Button addGems;
        public StackPanel panel;
        public MainWindow window;
        public Game game;
        /// <summary>
        /// Set during a refresh so rebuilding the save list does not load each selection.
        /// </summary>
        public bool loading;

        internal void Draw(bool reset)
        {
            worlds.IsEnabled = !busy && worlds.Items.Count > 0;
            refresh.IsEnabled = !busy;
            foreach (var row in drawRows) row(reset);
        }

        internal void DrawItems(bool reset)
        {
            if (reset)
            {
                // The previous key is kept so the same item stays selected after the list is
                // rebuilt.
                var previous = (itemPicker.SelectedItem as ComboBoxItem)?.Tag as string;
                updatingItems = true;
                itemPicker.Items.Clear();
                // Content shows a display name while Tag keeps the raw key that SetItem receives.
                if (slot != null)
                    foreach (var item in slot.Items.Keys.OrderBy(x => x))
                        itemPicker.Items.Add(new ComboBoxItem
                        {
                            Content = item == "Esmerald" ? "Emerald" : item,
                            Tag = item
                        });
                itemPicker.SelectedItem = itemPicker.Items.OfType<ComboBoxItem>().FirstOrDefault(x => Equals(x.Tag, previous));
                // Falls back to the first item when the earlier key is gone.
                if (itemPicker.SelectedItem == null && itemPicker.Items.Count > 0) itemPicker.SelectedIndex = 0;
                updatingItems = false;
            }

            var selected = (itemPicker.SelectedItem as ComboBoxItem)?.Tag as string;
            // value is null when nothing is selected or no slot is loaded, and that disables the
            // box and Apply.
            var value = selected == null ? null : slot?.Items.GetValueOrDefault(selected);
            // Only a reset overwrites the box, so redraws during typing keep the user's text.
            if (reset) itemValue.Text = value?.ToString("0", System.Globalization.CultureInfo.CurrentCulture) ?? "";

            itemCurrent.Text = value?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
            itemPicker.IsEnabled = !busy && slot != null && itemPicker.Items.Count > 0;
            itemValue.IsEnabled = !busy && value != null;

            // The cap applies both to the single amount and to the inventory total.
            double limit = DigboundRuntime.Expanded ? 10000 : 60;
            // With cap 60 and the other items summing to 50, typing 10 passes and 11 fails because
            // the total would reach 61.
            bool fits = double.TryParse(itemValue.Text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.CurrentCulture, out var amount) && amount >= 0 && amount <= limit
                && amount == Math.Truncate(amount)
                && (slot?.Items.Where(x => x.Key != selected).Sum(x => x.Value) ?? 0) + amount <= limit;
            // Apply also stays off when the typed amount equals the current count.
            itemApply.IsEnabled = !busy && value != null && fits && amount != value;
        }

        internal void OnItemPickerChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!updatingItems) DrawItems(true);
        }

        internal void OnItemValueChanged(object sender, TextChangedEventArgs e)
        {
            // false keeps the typed text and only rechecks the limits.
            DrawItems(false);
        }

        internal async void OnItemApplyClick(object sender, RoutedEventArgs e)
        {
            // A second read of the text; an unparsable box simply does nothing.
            if (busy || slot == null
                || (itemPicker.SelectedItem as ComboBoxItem)?.Tag is not string key
                || !double.TryParse(itemValue.Text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.CurrentCulture, out var amount))
                return;
            // The path is copied so the background lambda does not read the slot field.
            var path = slot.Path;
            busy = true;
            Draw(false);
            feedback.Text = "Backing up and updating the inventory…";
            try
            {
                // On failure slot keeps the previous value and the catch shows the message.
                slot = await Task.Run(() => DigboundSave.SetItem(path, key, amount));
                feedback.Text = "Inventory saved for next launch.";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or InvalidDataException)
            {
                feedback.Text = error.Message;
            }
            finally
            {
                busy = false;
                // Draw(true) reloads every box from the new slot.
                Draw(true);
            }
        }

        internal async void OnAddGemsClick(object sender, RoutedEventArgs e)
        {
            if (busy || slot == null) return;
            var path = slot.Path;
            busy = true;
            Draw(false);
            // Disabled at once and, after the final redraw, enabled again only if a slot remains.
            addGems.IsEnabled = false;
            feedback.Text = "Backing up and adding gems…";
            try
            {
                slot = await Task.Run(() => DigboundSave.AddGemSet(path));
                feedback.Text = "Gem set saved for next launch.";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or InvalidDataException)
            {
                feedback.Text = error.Message;
            }
            finally
            {
                busy = false;
                Draw(true);
                addGems.IsEnabled = slot != null;
            }
        }

        /// <summary>
        /// Ignores reset because the button has no text to reload.
        /// </summary>
        internal void DrawAddGems(bool reset)
        {
            addGems.IsEnabled = !busy && slot != null;
        }

        /// <summary>
        /// Adds a row whose button runs edit on the slot's path in the background, stores the slot
        /// it returns and registers a callback so the button follows busy and slot.
        /// </summary>
        internal Button AddEditButton(string title, string description, Func<string, DigboundSave.Slot> edit)
        {
            var button = new Button { Content = title, FontSize = 11, Margin = new Thickness(6, 0, 0, 0) };
            SetAccessibleName(button, title + " for Digbound");
            panel.Children.Add(window.Row("\uE7B8", title, description, button));
            button.Click += async (_, _) =>
            {
                if (busy || slot == null) return;
                var path = slot.Path;
                busy = true;
                Draw(false);
                button.IsEnabled = false;
                feedback.Text = "Backing up and updating the save…";
                try
                {
                    slot = await Task.Run(() => edit(path));
                    feedback.Text = title + " saved. Check it in-game on next launch.";
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or InvalidDataException)
                {
                    feedback.Text = error.Message;
                }
                finally
                {
                    busy = false;
                    Draw(true);
                }
            };
            // The callback captures this button, so each added row redraws its own button.
            drawRows.Add(_ => button.IsEnabled = !busy && slot != null);
            return button;
        }

        /// <summary>
        /// Installs and enables the runtime around a read of the save, capping InventorySize at 5:
        /// 8 is rewritten as 5, while 5 or lower is left as is; the latest slot is returned.
        /// </summary>
        internal DigboundSave.Slot PrepareInGameTools(string path)
        {
            DigboundRuntime.Install(game.Folder);
            var saved = DigboundSave.Read(path);
            if (saved.Values.GetValueOrDefault("InventorySize") > 5)
                saved = DigboundSave.Set(path, "InventorySize", 5);
            DigboundRuntime.Enable();
            return saved;
        }

        /// <summary>
        /// Runs on the UI thread without setting busy, and its filter does not accept
        /// InvalidOperationException or ArgumentException.
        /// </summary>
        internal void OnInstallToolsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DigboundRuntime.Install(game.Folder);
                DigboundRuntime.Enable();
                feedback.Text = "In-game tools ready. Load your save in Digbound.";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                feedback.Text = error.Message;
            }
        }

        /// <summary>
        /// Action rows need no loaded slot, so their buttons follow only busy.
        /// </summary>
        internal Button AddActionButton(string title, string description, string action)
        {
            var button = new Button { Content = title, FontSize = 11, Margin = new Thickness(6, 0, 0, 0) };
            SetAccessibleName(button, title + " in the loaded Digbound world");
            panel.Children.Add(window.Row("\uE7B8", title, description, button));
            button.Click += async (_, _) =>
            {
                if (busy) return;
                busy = true;
                Draw(false);
                // Shown while the action runs and then replaced by the text Run returns.
                feedback.Text = title + " is running in Digbound. The saves were backed up first.";
                try
                {
                    feedback.Text = await Task.Run(() => DigboundRuntime.Run(action));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or TimeoutException)
                {
                    feedback.Text = error.Message;
                }
                finally
                {
                    busy = false;
                    Draw(true);
                }
            };
            drawRows.Add(_ => button.IsEnabled = !busy);
            return button;
        }

        internal async Task LoadSlotAsync()
        {
            // Clearing slot first makes every row show dashes and disable until the read finishes.
            slot = null;
            if ((worlds.SelectedItem as ComboBoxItem)?.Tag is not string path)
            {
                Draw(true);
                // An empty list and a list with no selection get different hints.
                feedback.Text = worlds.Items.Count == 0
                    ? "No full-game Digbound save found. Save your game, then refresh."
                    : "Choose a save slot.";
                return;
            }
            busy = true;
            Draw(true);
            try
            {
                slot = await Task.Run(() => DigboundSave.Read(path));
                // Fresh is reported by the read and chooses which warning to show.
                feedback.Text = slot.Fresh
                    ? "Fresh save found. Your first edit will add player fields and back up the untouched save. Keep Digbound closed."
                    : "Save values loaded. Close Digbound before applying changes.";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
            {
                feedback.Text = error.Message;
            }
            finally
            {
                busy = false;
                Draw(true);
            }
        }

        internal async void OnWorldChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes made by code during a refresh or while another operation is
            // running.
            if (!busy && !loading) await LoadSlotAsync();
        }

        /// <summary>
        /// Lists the local saves, keeps the chosen one selected by path and then loads it, as the
        /// Satisfactory section's refresh does.
        /// </summary>
        internal async Task RefreshWorldsAsync()
        {
            if (busy) return;
            // The earlier selection is matched again after the list is rebuilt.
            var prior = (worlds.SelectedItem as ComboBoxItem)?.Tag as string;
            // loading stops OnWorldChanged from reading each selection while the list is rebuilt.
            loading = busy = true;
            slot = null;
            Draw(true);
            try
            {
                var found = await Task.Run(DigboundSave.Find);
                worlds.Items.Clear();
                foreach (var file in found)
                    worlds.Items.Add(new ComboBoxItem { Content = Path.GetFileNameWithoutExtension(file), Tag = file, ToolTip = file });
                // Paths compare ignoring case; with no match the selection becomes null.
                worlds.SelectedItem = worlds.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag as string, prior, StringComparison.OrdinalIgnoreCase));
                // A single save is selected even when nothing was chosen before.
                if (found.Length == 1) worlds.SelectedIndex = 0;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                feedback.Text = error.Message;
                // Returning skips loading the slot, but the finally block still clears both flags.
                return;
            }
            finally
            {
                loading = busy = false;
                Draw(true);
            }
            // Because loading kept OnWorldChanged quiet, this call is the only load after a
            // refresh, and it runs after busy is cleared so its own busy handling works.
            await LoadSlotAsync();
        }

        internal async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            await RefreshWorldsAsync();
        }
    }

    private sealed class FieldRow
    {
        public DigboundSave.Field field;
        public TextBox value;
        public TextBlock current;
        public Button apply;
        public SaveEditor editor;

        internal void Draw(bool reset)
        {
            // saved is null when no slot is loaded, which empties the box and disables Apply.
            var saved = editor.slot?.Values.GetValueOrDefault(field.Key);
            if (reset) value.Text = saved?.ToString("0", System.Globalization.CultureInfo.CurrentCulture) ?? "";
            current.Text = saved?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
            value.IsEnabled = !editor.busy && editor.slot != null;
            // Caps depend on the key, e.g. Money allows up to 1,000,000,000, LampCount up to
            // 100,000 and any other key up to 5, so 6 fails there.
            bool parsed = double.TryParse(value.Text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.CurrentCulture, out var amount) && amount >= 0
                && amount <= (field.Key switch
                {
                    "Money" => 1000000000,
                    "LampCount" => 100000,
                    _ => 5
                })
                && amount == Math.Truncate(amount);
            // Apply also stays off when the typed amount matches the saved value.
            apply.IsEnabled = !editor.busy && editor.slot != null && parsed && amount != saved;
        }

        internal async Task ApplyAsync()
        {
            // Returns quietly when busy, when no slot is loaded or when the text does not parse.
            if (editor.busy || editor.slot == null || !double.TryParse(value.Text,
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.CurrentCulture, out var amount))
                return;
            var path = editor.slot.Path;
            editor.busy = true;
            // Redraws every registered row so they stay disabled during the write.
            editor.Draw(false);
            editor.feedback.Text = "Backing up and updating the save…";
            try
            {
                // A failed write leaves the previous slot in place.
                editor.slot = await Task.Run(() => DigboundSave.Set(path, field.Key, amount));
                editor.feedback.Text = field.Label + " saved for next launch.";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or InvalidDataException)
            {
                editor.feedback.Text = error.Message;
            }
            finally
            {
                editor.busy = false;
                // Draw(true) reloads all boxes from the saved slot and re-enables the rows.
                editor.Draw(true);
            }
        }

        internal void OnValueChanged(object sender, TextChangedEventArgs e)
        {
            // Passing false keeps the typed text while Apply is rechecked.
            Draw(false);
        }

        internal async void OnApplyClick(object sender, RoutedEventArgs e)
        {
            await ApplyAsync();
        }
    }
}
