/*
 * Backs the career-save and world-rate panels of the main window, plus a button that runs an
 * action in Digbound. Each panel keeps a busy flag that is set before background work starts. It
 * then redraws its controls so they are disabled, runs a file read or write through Task.Run, and
 * writes the result or the error message into a feedback text block. A finally block clears the
 * flag and redraws. Per-setting rows hold a reference to their panel and read the panel's loaded
 * world and busy flag whenever they draw.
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
using Microsoft.Win32;

namespace BellaRo;

public partial class MainWindow : Window
{
    private sealed partial class DigboundAction
    {
        public SaveEditor editor;
        public string title;
        public string action;
        public Button button;

        /// <summary>
        /// Only the five listed exception types are turned into feedback text. Any other exception
        /// leaves this async void handler uncaught.
        /// </summary>
        internal async void Run_Click(object sender, RoutedEventArgs e)
        {
            if (editor.busy)
            {
                return;
            }
            // Set before Draw so the action buttons are disabled for the whole run. A second
            // click is ignored by the check above.
            editor.busy = true;
            editor.Draw(false);
            editor.feedback.Text = title + " is running in Digbound. The saves were backed up first.";
            try
            {
                // The action runs on the thread pool and its returned string replaces the
                // "running" message. Under the WPF dispatcher the continuation resumes on the UI
                // thread, so setting Text here is allowed.
                editor.feedback.Text = await Task.Run(() => DigboundRuntime.Run(action));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException || exception is InvalidDataException || exception is TimeoutException)
            {
                editor.feedback.Text = exception.Message;
            }
            finally
            {
                // Runs on success and on a caught error, so the buttons are re-enabled either way.
                editor.busy = false;
                editor.Draw(true);
            }
        }

        /// <summary>
        /// The refresh flag is ignored; the button is enabled exactly when the editor is not busy.
        /// </summary>
        internal void Draw(bool refresh)
        {
            button.IsEnabled = !editor.busy;
        }
    }

    private sealed class CareerPanel
    {
        /// <summary>
        /// Each item's Tag holds the full path of a career save file, and its ToolTip shows the
        /// same path.
        /// </summary>
        public ComboBox careers;
        public bool busy;
        public Button browse;
        public Button refresh;
        /// <summary>
        /// Callbacks run at the end of every Update, after the panel's own controls are enabled or
        /// disabled.
        /// </summary>
        public List<Action> updates;
        /// <summary>
        /// Set during RefreshAsync so the SelectionChanged events raised by clearing and refilling
        /// the list do not start a load.
        /// </summary>
        public bool selecting;
        /// <summary>
        /// Null while nothing is loaded, during a load, or after a failed read.
        /// </summary>
        public FarmingSimulatorSettings.World selected;
        public TextBlock feedback;
        public MainWindow owner;

        internal void Update()
        {
            // The list stays disabled when it is empty, even if the panel is idle.
            careers.IsEnabled = !busy && careers.Items.Count > 0;
            browse.IsEnabled = refresh.IsEnabled = !busy;
            foreach (Action update in updates)
            {
                update();
            }
        }

        internal async Task LoadSelectedAsync()
        {
            if (busy || selecting)
            {
                return;
            }
            // Cleared before reading so option rows draw as unusable if the read fails.
            selected = null;
            string path = (careers.SelectedItem as ComboBoxItem)?.Tag as string;
            if (path == null)
            {
                feedback.Text = "Choose a local FS22 career save.";
                Update();
                return;
            }
            busy = true;
            Update();
            try
            {
                selected = await Task.Run(() => FarmingSimulatorSettings.Read(path));
                ComboBoxItem item = careers.SelectedItem as ComboBoxItem;
                if (item != null)
                {
                    // For example, a career named "Farm" stored in folder "savegame3" is shown as
                    // "Farm · savegame3".
                    item.Content = selected.Name + " · " + new FileInfo(path).Directory.Name;
                }
                feedback.Text = "Close the game to edit your local career. Turning an override off restores its saved value.";
            }
            catch (Exception exception) when (MainWindow.IsProfileTextError(exception))
            {
                feedback.Text = exception.Message;
            }
            finally
            {
                busy = false;
                Update();
            }
        }

        internal void AddCareer(string path, bool select)
        {
            // Paths are matched case-insensitively, so a save found by the scan and the same save
            // picked by browsing share one item.
            ComboBoxItem item = careers.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag as string, path, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                ComboBoxItem comboBoxItem = new ComboBoxItem();
                // Directory is null-conditional, so a path with no parent directory gives an item
                // with empty content instead of throwing.
                comboBoxItem.Content = new FileInfo(path).Directory?.Name;
                comboBoxItem.Tag = path;
                comboBoxItem.ToolTip = path;
                item = comboBoxItem;
                careers.Items.Add(item);
            }
            if (select)
            {
                careers.SelectedItem = item;
            }
        }

        internal async Task RefreshAsync()
        {
            if (busy)
            {
                return;
            }
            // Captured before the list is cleared so the same save can be reselected afterwards.
            string current = (careers.SelectedItem as ComboBoxItem)?.Tag as string;
            busy = true;
            selecting = true;
            Update();
            try
            {
                string[] found = await Task.Run<string[]>(FarmingSimulatorSettings.Find);
                careers.Items.Clear();
                foreach (string path in found)
                {
                    AddCareer(path, select: false);
                }
                // Reselects the previous save only if it still exists. AddCareer adds it back when
                // the scan did not find it, for example a save that was picked by browsing.
                if (current != null && File.Exists(current))
                {
                    AddCareer(current, select: true);
                }
                else if (found.Length == 1)
                {
                    // With exactly one result it is selected automatically. The load is not
                    // triggered here because selecting is still true; it happens after the finally
                    // block.
                    careers.SelectedIndex = 0;
                }
            }
            catch (Exception exception) when (MainWindow.IsProfileTextError(exception))
            {
                feedback.Text = exception.Message;
                // The finally block still runs, and the load below is skipped.
                return;
            }
            finally
            {
                busy = false;
                selecting = false;
                Update();
            }
            // Called only after busy and selecting are cleared, because LoadSelectedAsync returns
            // early while either flag is set.
            await LoadSelectedAsync();
        }

        internal async void Careers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await LoadSelectedAsync();
        }

        internal void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Choose an FS22 career save";
            openFileDialog.Filter = "Career save|careerSavegame.xml";
            openFileDialog.CheckFileExists = true;
            // ShowDialog returns a nullable bool, so a cancelled or null result counts as false.
            if (openFileDialog.ShowDialog(owner).GetValueOrDefault())
            {
                // Selecting the item raises SelectionChanged, and that handler loads the save.
                AddCareer(openFileDialog.FileName, select: true);
            }
        }

        internal async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }
    }

    private sealed class CareerOption
    {
        public FarmingSimulatorSettings.Option option;
        public CheckBox toggle;
        public TextBlock status;
        /// <summary>
        /// May be null for options that are plain on/off switches; apply is only used when it is
        /// set.
        /// </summary>
        public ComboBox choice;
        public Button apply;
        public CareerPanel panel;

        internal void Draw()
        {
            FarmingSimulatorSettings.World world = panel.selected;
            // A missing world or a key absent from Fields both give a null field, which makes the
            // row unusable.
            FarmingSimulatorSettings.Field field = world?.Fields.GetValueOrDefault(option.Key);
            bool on = field?.Enabled ?? false;
            bool usable = field != null && !field.Conflict;
            toggle.IsChecked = on;
            toggle.IsEnabled = !panel.busy & usable;
            status.Text = field?.Conflict == true ? "Changed in game" : (on ? "On" : "Off");
            if (choice != null)
            {
                choice.IsEnabled = !panel.busy & usable;
                // The dropdown is resynced to the saved value only when the panel is idle, so it
                // is not reset while a write is in progress.
                if (field != null && !panel.busy && decimal.TryParse(field.Raw, CultureInfo.InvariantCulture, out decimal saved))
                {
                    // Tags are compared as decimals, not as text. A saved Raw of "1.50" therefore
                    // matches a Tag of "1.5", and an unmatched value falls back to the first item.
                    ComboBoxItem item = choice.Items.OfType<ComboBoxItem>().FirstOrDefault(x => decimal.Parse((string)x.Tag, CultureInfo.InvariantCulture) == saved);
                    choice.SelectedItem = item ?? choice.Items[0];
                }
                apply.IsEnabled = choice.IsEnabled;
                // Apply is only offered while the override is on; turning it on with the toggle
                // already writes the chosen value.
                apply.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        internal async Task SetAsync(bool on)
        {
            if (panel.selected == null | panel.busy)
            {
                return;
            }
            FarmingSimulatorSettings.World world = panel.selected;
            // When turning on, the selected dropdown tag is used, or option.Choices[0] if there is
            // no dropdown or no selection. When turning off, null is passed, which the message
            // below reports as a restore.
            string next = on ? (choice?.SelectedItem as ComboBoxItem)?.Tag as string ?? option.Choices[0] : null;
            panel.busy = true;
            panel.Update();
            try
            {
                // Set returns a fresh world that replaces the selection, so the next Update draws
                // every row from the written state.
                panel.selected = await Task.Run(() => FarmingSimulatorSettings.Set(world, option, next));
                panel.feedback.Text = option.Label + (on ? " applied to the career." : " restored to its previous value.");
            }
            catch (Exception exception) when (MainWindow.IsProfileTextError(exception))
            {
                panel.feedback.Text = exception.Message;
            }
            finally
            {
                panel.busy = false;
                panel.Update();
            }
        }

        internal async void Toggle_Click(object sender, RoutedEventArgs e)
        {
            await SetAsync(toggle.IsChecked.GetValueOrDefault());
        }

        internal async void Apply_Click(object sender, RoutedEventArgs e)
        {
            await SetAsync(on: true);
        }
    }

    private sealed class WorldRatesPanel
    {
        public Button choose;
        public bool busy;
        public ComboBox saves;
        /// <summary>
        /// Each callback receives the refresh flag, which tells a row whether to overwrite its text
        /// box from the loaded world.
        /// </summary>
        public List<Action<bool>> draws;
        public PrivateWorldRates rates;
        public PrivateWorldRates.World world;
        public TextBlock feedback;
        public TextBlock title;
        public MainWindow.Game game;
        public MainWindow owner;

        internal void Draw(bool refresh)
        {
            choose.IsEnabled = !busy;
            saves.IsEnabled = !busy;
            foreach (Action<bool> draw in draws)
            {
                draw(refresh);
            }
        }

        /// <summary>
        /// No busy check is made here; the callers check it before calling, and FindAsync calls it
        /// while already busy.
        /// </summary>
        internal async Task LoadAsync(string file)
        {
            busy = true;
            // Cleared first so rows show no values if the read fails.
            world = null;
            Draw(true);
            try
            {
                world = await Task.Run(() => rates.Read(file));
                string title = Path.GetFileName(file);
                // For example, a world titled "Island" read from "server.json" shows "Island ·
                // server.json". When the title equals the file name, it is shown only once.
                this.title.Text = world.Title == title ? title : world.Title + " · " + title;
                this.title.ToolTip = file;
                feedback.Text = rates.ApplyHint;
            }
            catch (Exception exception) when (MainWindow.StackFileError(exception) || exception is JsonException)
            {
                this.title.Text = rates.TargetLabel;
                this.title.ToolTip = null;
                feedback.Text = exception.Message;
            }
            finally
            {
                busy = false;
                Draw(true);
            }
        }

        internal async void Choose_Click(object sender, RoutedEventArgs e)
        {
            if (busy)
            {
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = game.Title + " · " + rates.TargetLabel;
            dialog.Filter = rates.WorldFilter;
            dialog.CheckFileExists = true;
            if (world != null)
            {
                // Opens the dialog in the folder of the currently loaded world, if there is one.
                dialog.InitialDirectory = Path.GetDirectoryName(world.Path);
            }
            if (!dialog.ShowDialog(owner).GetValueOrDefault())
            {
                return;
            }
            // The dropdown is visible only after FindAsync found several files. In that case the
            // picked file is added to it so the list and the loaded file stay in step.
            if (saves.Visibility == Visibility.Visible)
            {
                ComboBoxItem choice = saves.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals((string)x.Tag, dialog.FileName, StringComparison.OrdinalIgnoreCase));
                if (choice == null)
                {
                    choice = MainWindow.CreatePathItem(dialog.FileName);
                    saves.Items.Add(choice);
                }
                if (saves.SelectedItem != choice)
                {
                    // Changing the selection raises Saves_SelectionChanged, which loads the file,
                    // so this method returns to avoid loading it twice. If the item was already
                    // selected no event fires, and the load below runs instead.
                    saves.SelectedItem = choice;
                    return;
                }
            }
            await LoadAsync(dialog.FileName);
        }

        internal async void Saves_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while busy, so a selection made during another load does not start a second
            // one.
            if (!busy)
            {
                string text = (saves.SelectedItem as ComboBoxItem)?.Tag as string;
                if (text != null)
                {
                    await LoadAsync(text);
                }
            }
        }

        internal async Task FindAsync()
        {
            busy = true;
            Draw(true);
            try
            {
                string[] found = await Task.Run(() => rates.Find(game.Folder));
                // A single match is loaded at once without showing the dropdown. LoadAsync clears
                // busy in its own finally before this method's finally runs.
                if (found.Length == 1)
                {
                    await LoadAsync(found[0]);
                }
                else if (found.Length > 1)
                {
                    // Files are only added, not selected, so no load starts until the user picks
                    // one.
                    foreach (string path in found)
                    {
                        saves.Items.Add(MainWindow.CreatePathItem(path));
                    }
                    saves.Visibility = Visibility.Visible;
                    title.Visibility = Visibility.Collapsed;
                    feedback.Text = "Choose a save or configuration to see its current values.";
                }
                else
                {
                    feedback.Text = rates.BrowseHint;
                }
            }
            catch (Exception exception) when (MainWindow.StackFileError(exception))
            {
                feedback.Text = exception.Message;
            }
            finally
            {
                busy = false;
                Draw(true);
            }
        }
    }

    private sealed class WorldRateField
    {
        public PrivateWorldRates.Field field;
        public TextBox edit;
        /// <summary>
        /// Text describing the allowed values. It is shown as the tooltip when no value is loaded
        /// and inside the error message for invalid input.
        /// </summary>
        public string range;
        public TextBlock label;
        public CheckBox toggle;
        public Button apply;
        /// <summary>
        /// When set, the feedback message shows SwitchValue's text instead of the raw number and
        /// unit.
        /// </summary>
        public bool switchOnly;
        public WorldRatesPanel panel;

        internal bool TryReadValue(out decimal result)
        {
            // Uses the current culture and allows only a decimal point, with no sign, exponent or
            // thousands separator; outer spaces are removed by Trim first. "-1" is rejected here,
            // and a parsed number must also pass rates.Accepts.
            return decimal.TryParse(edit.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out result) && panel.rates.Accepts(field, result);
        }

        internal void Draw(bool refresh)
        {
            PrivateWorldRates.Setting value = null;
            panel.world?.Settings.TryGetValue(field.Key, out value);
            bool on = value?.On ?? false;
            bool usable = value != null && value.Issue == null;
            // Only a refresh overwrites the text box, so text the user has typed survives the
            // Draw(false) calls made while editing.
            if (refresh)
            {
                // Raw is parsed with the invariant culture and Float style, which allows a leading
                // sign. For example, "+2.5" becomes 2.5 and is then shown in the user's culture;
                // when the setting is off, the field's suggested value is shown instead.
                decimal number = on ? decimal.Parse(value.Raw, NumberStyles.Float, CultureInfo.InvariantCulture) : field.Suggested;
                edit.Text = number.ToString(CultureInfo.CurrentCulture);
                edit.ToolTip = value == null ? range : "Current world value: " + value.Raw + " " + field.Unit;
            }
            // Before any world is loaded the row reads "Off". With a world loaded, a missing field
            // or one with an Issue reads "Unavailable".
            label.Text = value?.Issue == null && (panel.world == null || usable) ? (on ? "On" : "Off") : "Unavailable";
            label.ToolTip = value?.Issue ?? (panel.world != null && !usable ? "Field missing or unsupported in this server configuration." : null);
            toggle.IsChecked = on;
            toggle.IsEnabled = edit.IsEnabled = apply.IsEnabled = usable && !panel.busy;
            // Compares numbers, not text. A saved "+2.0" with "2" typed counts as unchanged, while
            // unparsable or rejected input counts as changed.
            bool changed = !TryReadValue(out decimal typed) || value == null || decimal.Parse(value.Raw, NumberStyles.Float, CultureInfo.InvariantCulture) != typed;
            apply.Visibility = on && changed ? Visibility.Visible : Visibility.Collapsed;
        }

        internal async Task SetAsync(bool on)
        {
            if (panel.world == null | panel.busy)
            {
                return;
            }
            decimal value = default(decimal);
            if (on && !TryReadValue(out value))
            {
                // No write happens on invalid input. Redrawing without refresh resets the toggle
                // to the saved state and keeps the typed text for correction.
                Draw(refresh: false);
                panel.feedback.Text = $"Enter {(field.Whole ? "a whole number" : "a value")} in the range {range}.";
                edit.Focus();
                return;
            }
            // The world is captured before going busy, so the background write uses this instance
            // even if the panel's world is replaced later.
            PrivateWorldRates.World selected = panel.world;
            panel.busy = true;
            panel.Draw(refresh: false);
            try
            {
                // A null value asks Set to restore the field; the returned world replaces the
                // panel's one.
                panel.world = await Task.Run(() => panel.rates.Set(selected, field, on ? new decimal?(value) : null));
                string raw = panel.world.Settings[field.Key].Raw;
                // Any leading plus sign is dropped for display, so a raw "+5" is reported as "5"
                // followed by the unit.
                string text = switchOnly ? panel.rates.SwitchValue(field, raw) : raw.TrimStart('+') + " " + field.Unit;
                panel.feedback.Text = $"{field.Label} {(on ? "set" : "restored")} to {text} for the {panel.rates.EffectiveOn}.";
            }
            catch (Exception exception) when (MainWindow.StackFileError(exception) || exception is JsonException)
            {
                panel.feedback.Text = exception.Message;
            }
            finally
            {
                panel.busy = false;
                panel.Draw(refresh: true);
            }
        }

        internal void Edit_TextChanged(object sender, TextChangedEventArgs e)
        {
            Draw(false);
        }

        internal async void Edit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter applies only while the override is on; otherwise the key is left unhandled
                // for the text box.
                if (toggle.IsChecked.GetValueOrDefault())
                {
                    e.Handled = true;
                    await SetAsync(true);
                }
            }
        }

        internal async void Apply_Click(object sender, RoutedEventArgs e)
        {
            await SetAsync(true);
        }

        internal async void Toggle_Click(object sender, RoutedEventArgs e)
        {
            await SetAsync(toggle.IsChecked.GetValueOrDefault());
        }
    }

    private sealed partial class BarnPanel
    {
        public ForestVillageBarn.State state;
        public ComboBox mods;
        public Button pick;
        public Button refresh;
        public bool busy;
        public CheckBox toggle;
        public TextBox capacity;
        public Button apply;
        public TextBlock status;
        public string path;
        public TextBlock info;
        public bool populating;
        public MainWindow.Game game;
        public MainWindow owner;
    }
}
