/*
 * Drives four settings screens of the main window: BarnPanel edits a mod folder's barn capacity,
 * ServerSettingsPage with its ServerOptionRow objects edits a server's App.cfg,
 * IcarusProspectsSection with ProspectRuleRow edits prospect rules, and NoAsteroidsControls edits
 * save slots. Each screen lists candidates into a picker, loads the selected one into a state
 * object, and redraws its controls from that state. Reads and writes run through Task.Run while a
 * busy flag disables input, and the state each write returns replaces the loaded one before a
 * final redraw. The populating, loading and refreshing flags mute selection handlers while a list
 * is rebuilt, so each refresh ends in a single load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BellaRo;

public partial class MainWindow
{
    private sealed partial class BarnPanel
    {
        /// <summary>
        /// Rebuilds control states from state and busy; reset also overwrites the capacity box, so
        /// callers pass false when the user's typed text must survive, as after rejected input.
        /// </summary>
        internal void Draw(bool reset)
        {
            bool enabled = state?.Enabled ?? false;
            // Folder pickers only need the panel to be idle; the toggle, capacity box and Apply
            // also need a successfully read state.
            mods.IsEnabled = pick.IsEnabled = refresh.IsEnabled = !busy;
            toggle.IsEnabled = capacity.IsEnabled = apply.IsEnabled = state != null && !busy;
            toggle.IsChecked = enabled;
            status.Text = enabled ? "On" : "Off";
            apply.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            // Without a read state the box shows ForestVillageBarn.Maximum as the suggested value.
            if (reset) capacity.Text = (state?.Capacity ?? ForestVillageBarn.Maximum).ToString(CultureInfo.CurrentCulture);
        }

        internal void Load()
        {
            path = (mods.SelectedItem as ComboBoxItem)?.Tag as string;
            // Cleared before reading so a failed read leaves the toggle, box and Apply disabled
            // rather than showing the previous folder's values.
            state = null;
            if (path == null)
            {
                info.Text = "In Forest Village, create a local mod under Modifications → My Workshop and enable it. Then select its folder here.";
            }
            else
            {
                try
                {
                    state = ForestVillageBarn.Read(path);
                    info.Text = "Enable this mod once in the game’s Modifications menu. Restart the game after changing capacity.";
                }
                catch (Exception e) when (StackFileError(e) || e is DecoderFallbackException)
                {
                    info.Text = e.Message;
                }
            }
            // Runs on success and failure alike, so the view always matches the new state or its
            // absence.
            Draw(true);
        }

        internal void Select(string folder)
        {
            // Matching is case-insensitive, so a folder picked by hand with different casing
            // reuses the listed item instead of adding a duplicate.
            var item = mods.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag as string, folder, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                // Folders not found by the scan, such as ones picked through the dialog, are
                // appended so they can still be selected.
                item = new ComboBoxItem { Content = "Mod " + new DirectoryInfo(folder).Name, Tag = folder, ToolTip = folder };
                mods.Items.Add(item);
            }
            mods.SelectedItem = item;
        }

        internal void Populate()
        {
            string previous = path;
            // Every Select below changes the selection; this flag stops OnModChanged from loading
            // each folder, leaving one Load at the end.
            populating = true;
            try
            {
                mods.Items.Clear();
                string[] folders = ForestVillageBarn.Find(game.Folder);
                foreach (string folder in folders) Select(folder);
                // Folders already holding the script file, enabled or with the .disabled suffix,
                // count as scripted; exactly one of them is preselected when nothing earlier
                // applies.
                string[] scripted = folders.Where(x => File.Exists(Path.Combine(x, "BellaRo.BarnCapacity.lua")) || File.Exists(Path.Combine(x, "BellaRo.BarnCapacity.lua.disabled"))).ToArray();
                // The earlier choice wins if its folder still exists, and Select re-adds it when
                // the scan did not find it; otherwise the single scripted folder is chosen;
                // otherwise nothing is selected.
                if (previous != null && Directory.Exists(previous)) Select(previous);
                else if (scripted.Length == 1) Select(scripted[0]);
                else mods.SelectedIndex = -1;
            }
            catch (Exception e) when (StackFileError(e))
            {
                info.Text = e.Message;
            }
            finally
            {
                populating = false;
            }
            // Load also runs after a failed scan, so the panel shows the empty-selection text or
            // whatever is still selected.
            Load();
        }

        internal async Task SaveAsync(bool enabled)
        {
            if (path == null || state == null || busy) return;
            // Disabling keeps the stored capacity, so the box is parsed only when enabling.
            int amount = state.Capacity;
            // NumberStyles.None accepts digits only: "12000" parses, while "12,000", " 12000" and
            // "-5" fail and get the hint below.
            if (enabled && (!int.TryParse(capacity.Text, NumberStyles.None, CultureInfo.CurrentCulture, out amount) || amount < ForestVillageBarn.Minimum || amount > ForestVillageBarn.Maximum))
            {
                info.Text = "Enter a whole number from 1,000 to 15,000.";
                Draw(false);
                return;
            }
            // Captures the folder so the background write uses the one chosen when the save began.
            string target = path;
            busy = true;
            Draw(false);
            try
            {
                // The returned state replaces the old one only on success; after a failure the
                // earlier state stays and Draw(true) shows it again.
                state = await Task.Run(() => ForestVillageBarn.Set(target, enabled, amount));
                info.Text = enabled ? "Capacity saved. Load the game with this mod enabled." : "The barn-capacity script is disabled for the next launch.";
            }
            catch (Exception e) when (StackFileError(e) || e is DecoderFallbackException)
            {
                info.Text = e.Message;
            }
            finally
            {
                busy = false;
                // Reset here rewrites both the toggle and the capacity box from the state, undoing
                // a switch click whose save failed.
                Draw(true);
            }
        }

        internal void OnModChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made while saving or repopulating are ignored; Populate loads once
            // itself.
            if (!busy && !populating) Load();
        }

        internal void OnRefresh(object sender, RoutedEventArgs e) => Populate();

        internal void OnPick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Choose your numbered Forest Village mod folder" };
            if (dialog.ShowDialog(owner) == true) Select(dialog.FolderName);
        }

        /// <summary>
        /// The click has already flipped IsChecked, so its new value is the wanted state; Draw
        /// later resets it from the saved state.
        /// </summary>
        internal async void OnToggle(object sender, RoutedEventArgs e) => await SaveAsync(toggle.IsChecked == true);

        internal async void OnApply(object sender, RoutedEventArgs e) => await SaveAsync(true);
    }

    /// <summary>
    /// Shared page state for the server options: the chosen App.cfg, its loaded server, and a draw
    /// callback for each ServerOptionRow.
    /// </summary>
    private sealed class ServerSettingsPage
    {
        public ComboBox servers;
        public Button browse;
        public Button refresh;
        public bool busy;
        public List<Action<bool>> draws;
        public bool loading;
        public FoundryServerSettings.Server server;
        public TextBlock feedback;
        public MainWindow owner;

        internal void Draw(bool reset)
        {
            servers.IsEnabled = browse.IsEnabled = refresh.IsEnabled = !busy;
            // Each callback redraws one option row, which reads server and busy from this page.
            foreach (var draw in draws) draw(reset);
        }

        internal void Select(string path)
        {
            var item = servers.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag as string, path, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                // Items are labelled with the name of the folder holding the file; this is null
                // for a file at a drive root.
                item = new ComboBoxItem { Content = new FileInfo(path).Directory?.Name, Tag = path, ToolTip = path };
                servers.Items.Add(item);
            }
            servers.SelectedItem = item;
        }

        internal async Task LoadAsync()
        {
            // Skips the calls made by selection changes during RefreshAsync and while a read or
            // write is running.
            if (loading || busy) return;
            server = null;
            string path = (servers.SelectedItem as ComboBoxItem)?.Tag as string;
            if (path == null)
            {
                feedback.Text = "Choose App.cfg from your local dedicated server.";
                Draw(true);
                return;
            }
            busy = true;
            Draw(false);
            try
            {
                // On failure server stays null, so every row draws as unusable.
                server = await Task.Run(() => FoundryServerSettings.Read(path));
                feedback.Text = "Seed and planet apply when the server generates a new world. Empty-server simulation applies on restart.";
            }
            catch (Exception e) when (IsConfigValueError(e))
            {
                feedback.Text = e.Message;
            }
            finally
            {
                busy = false;
                Draw(true);
            }
        }

        internal async Task RefreshAsync()
        {
            string previous = (servers.SelectedItem as ComboBoxItem)?.Tag as string;
            // LoadAsync returns early while loading is set, so the Select calls below do not each
            // trigger a read.
            loading = true;
            try
            {
                servers.Items.Clear();
                // Each Select moves the selection to the file just added, so the last file found
                // stays selected unless a rule below changes it.
                foreach (string file in FoundryServerSettings.Find(owner.library.Select(g => g.Folder))) Select(file);
                // The earlier file is kept if it still exists; with several files and no earlier
                // choice the selection is cleared, while a single file stays selected.
                if (previous != null && File.Exists(previous)) Select(previous);
                else if (servers.Items.Count > 1) servers.SelectedIndex = -1;
            }
            catch (Exception e) when (IsConfigValueError(e))
            {
                feedback.Text = e.Message;
                // Returning skips LoadAsync, leaving the scan error on screen.
                return;
            }
            finally
            {
                loading = false;
            }
            await LoadAsync();
        }

        internal async void OnServerChanged(object sender, SelectionChangedEventArgs e) => await LoadAsync();

        internal void OnBrowse(object sender, RoutedEventArgs e)
        {
            string file = owner.PickSettings("App.cfg");
            if (file != null) Select(file);
        }

        internal async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();
    }

    private sealed class ServerOptionRow
    {
        public FoundryServerSettings.Option option;
        public CheckBox toggle;
        public TextBlock label;
        public Button save;
        public TextBox edit;
        public ComboBox planets;
        public ServerSettingsPage page;

        /// <summary>
        /// Redraws one option from the page's loaded server; Conflict fields show "Check config"
        /// and stay locked so their value is not overwritten.
        /// </summary>
        internal void Draw(bool reset)
        {
            var field = page.server?.Fields[option.Key];
            bool enabled = field?.Enabled ?? false;
            bool usable = field != null && !field.Conflict && !page.busy;
            toggle.IsChecked = enabled;
            toggle.IsEnabled = usable;
            label.Text = field?.Conflict ?? false ? "Check config" : enabled ? "On" : "Off";
            save.IsEnabled = usable;
            save.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if (edit != null)
            {
                edit.IsEnabled = usable;
                // Reset refills the text box from the saved value, or from the fixed literal when
                // no field is loaded.
                if (reset) edit.Text = field?.Value ?? "42938743982";
            }
            if (planets != null)
            {
                planets.IsEnabled = usable;
                if (reset)
                {
                    planets.Items.Clear();
                    foreach (string planet in page.server?.Planets ?? Array.Empty<string>())
                    {
                        // The prefix is 22 characters long, so "_base_starting_planet_3" shows as
                        // "Planet 3"; other names show unchanged.
                        string name = planet.StartsWith("_base_starting_planet_", StringComparison.Ordinal) ? "Planet " + planet.Substring(22) : planet;
                        planets.Items.Add(new ComboBoxItem { Content = name, Tag = planet, ToolTip = planet });
                    }
                    var items = planets.Items.OfType<ComboBoxItem>();
                    // Selects the planet matching the saved value, or the first planet when none
                    // matches.
                    planets.SelectedItem = items.FirstOrDefault(x => object.Equals(x.Tag, field?.Value)) ?? items.FirstOrDefault();
                }
            }
        }

        internal async Task ApplyAsync(bool on)
        {
            if (page.busy || page.server == null) return;
            // Switching on sends the trimmed text box, else the picked planet tag, else the string
            // "false" for rows with neither editor; switching off sends null.
            string target = on ? edit?.Text.Trim() ?? (planets?.SelectedItem as ComboBoxItem)?.Tag as string ?? "false" : null;
            // Captures the loaded server so the background write works on the state shown when the
            // click happened.
            var selected = page.server;
            page.busy = true;
            page.Draw(false);
            try
            {
                page.server = await Task.Run(() => FoundryServerSettings.Set(selected, option, target));
                page.feedback.Text = option.Title + (on ? " applied to the server configuration." : " restored.");
            }
            catch (Exception e) when (IsConfigValueError(e))
            {
                page.feedback.Text = e.Message;
            }
            finally
            {
                page.busy = false;
                // Redraws all rows with reset, so editors and planet lists reflect the server
                // returned by the write, or the old one after a failure.
                page.Draw(true);
            }
        }

        internal async void OnToggle(object sender, RoutedEventArgs e) => await ApplyAsync(toggle.IsChecked == true);

        internal async void OnSave(object sender, RoutedEventArgs e) => await ApplyAsync(true);
    }

    private sealed partial class IcarusProspectsSection
    {
        public MainWindow owner;
        public ControlTemplate pickerTemplate;
        public ComboBox prospects;
        public bool busy;
        public Button refresh;
        public List<Action> rows;
        public IcarusProspects.World selected;
        public ComboBox level;
        public TextBlock message;
        public StackPanel panel;
        public bool refreshing;

        /// <summary>
        /// Builds a picker styled with the shared template and the window's font and foreground,
        /// giving its items a dark background and an accessible name.
        /// </summary>
        internal ComboBox CreatePicker(string label, double width)
        {
            var picker = new ComboBox
            {
                Width = width,
                Height = 28,
                FontSize = 12,
                FontFamily = owner.FontFamily,
                Foreground = owner.Foreground,
                Template = pickerTemplate
            };
            var style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, owner.Foreground));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Paint("#242735")));
            picker.ItemContainerStyle = style;
            SetAccessibleName(picker, label);
            return picker;
        }

        internal void Draw()
        {
            // A prospect list with no items stays disabled even when idle.
            prospects.IsEnabled = !busy && prospects.Items.Count > 0;
            refresh.IsEnabled = !busy;
            foreach (var draw in rows) draw();
        }

        internal async Task SaveAsync(string key, string next)
        {
            // next null asks IcarusProspects.Set to restore the rule's original value; other
            // values are saved as given.
            if (busy || selected == null) return;
            var target = selected;
            busy = true;
            Draw();
            try
            {
                selected = await Task.Run(() => IcarusProspects.Set(target, key, next));
                // Keeps the level picker in step with the difficulty the write actually stored.
                level.SelectedItem = selected.Settings["Difficulty"].Value;
                message.Text = next == null ? "Original rule restored for " + selected.Name + "." : "Rule saved for " + selected.Name + ".";
            }
            catch (Exception e) when (IsJsonOrFormatError(e))
            {
                message.Text = e.Message;
            }
            finally
            {
                busy = false;
                Draw();
            }
        }

        internal void AddRow(string key, string title, string description)
        {
            var row = new ProspectRuleRow { section = this, key = key };
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            row.toggle = new CheckBox { Style = (Style)owner.Resources["Switch"] };
            row.actual = owner.Text("Off", 11, owner.Muted);
            row.actual.VerticalAlignment = VerticalAlignment.Center;
            row.actual.Margin = new Thickness(0, 0, 4, 0);
            row.apply = CreateActionButton("Apply");
            SetAccessibleName(row.toggle, "Enable " + title.ToLowerInvariant());
            // Only the difficulty row shows the level picker and Apply; other rows still get an
            // Apply button and handler, but it is never added to their controls.
            if (row.key == "Difficulty")
            {
                controls.Children.Add(level);
                controls.Children.Add(row.apply);
            }
            controls.Children.Add(row.actual);
            controls.Children.Add(row.toggle);
            row.row = owner.Row("\uE7BA", title, description, controls);
            panel.Children.Add(row.row);
            // Registers the row's redraw so Draw refreshes every rule row.
            rows.Add(row.Draw);
            row.apply.Click += row.OnApply;
            row.toggle.Click += row.OnToggle;
        }

        internal void OnLevelChanged(object sender, SelectionChangedEventArgs e) => Draw();

        internal async Task LoadAsync()
        {
            // Cleared first so a failed read leaves every row "Off" and disabled, and the picker
            // shows no level.
            selected = null;
            level.SelectedIndex = -1;
            if ((prospects.SelectedItem as ComboBoxItem)?.Tag is not string path)
            {
                message.Text = prospects.Items.Count == 0 ? "No local prospects found. Save a world in Icarus, then refresh." : "Choose a prospect.";
                Draw();
                return;
            }
            busy = true;
            Draw();
            try
            {
                selected = await Task.Run(() => IcarusProspects.Read(path));
                level.SelectedItem = selected.Settings["Difficulty"].Value;
                // Any Conflict setting changes the message; those rows stay locked by
                // ProspectRuleRow.Draw.
                message.Text = selected.Settings.Values.Any(s => s.Conflict) ? "A rule changed outside BellaRo. Its saved value was preserved." : "Changes take effect when this prospect reopens.";
            }
            catch (Exception e) when (IsJsonOrFormatError(e))
            {
                message.Text = e.Message;
            }
            finally
            {
                busy = false;
                Draw();
            }
        }

        internal async void OnProspectChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made while saving or while RefreshAsync rebuilds the list do not trigger a
            // load; RefreshAsync loads once itself.
            if (!busy && !refreshing) await LoadAsync();
        }

        /// <summary>
        /// Lists the local prospects, newest first, keeping the earlier choice when it is still
        /// there, then loads the chosen one.
        /// </summary>
        internal async Task RefreshAsync()
        {
            string previous = (prospects.SelectedItem as ComboBoxItem)?.Tag as string;
            refreshing = true;
            try
            {
                prospects.Items.Clear();
                // The file search runs off the UI thread; only the items are added here.
                foreach (string file in await Task.Run(() => IcarusProspects.Find()))
                    prospects.Items.Add(new ComboBoxItem { Content = Path.GetFileNameWithoutExtension(file), Tag = file, ToolTip = file });
                var items = prospects.Items.OfType<ComboBoxItem>();
                // The earlier path is matched case-insensitively; when it is gone, the first
                // prospect is chosen.
                prospects.SelectedItem = items.FirstOrDefault(x => string.Equals(x.Tag as string, previous, StringComparison.OrdinalIgnoreCase)) ?? items.FirstOrDefault();
            }
            catch (Exception e) when (IsJsonOrFormatError(e))
            {
                message.Text = e.Message;
                // Returning skips LoadAsync, so the error message stays visible.
                return;
            }
            finally
            {
                refreshing = false;
            }
            await LoadAsync();
        }

        internal async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();
    }

    /// <summary>
    /// One prospect rule: the difficulty row applies the picked level, the other rules switch
    /// "On", and switching off restores the rule's original value.
    /// </summary>
    private sealed class ProspectRuleRow
    {
        public IcarusProspectsSection section;
        public string key;
        public CheckBox toggle;
        public TextBlock actual;
        public Button apply;
        public Border row;

        internal void Draw()
        {
            // A key missing from the loaded settings draws like an unloaded prospect: "Off" and
            // disabled.
            var setting = section.selected?.Settings.GetValueOrDefault(key);
            bool usable = setting != null && !setting.Conflict && !section.busy;
            toggle.IsChecked = setting?.Modified ?? false;
            toggle.IsEnabled = apply.IsEnabled = usable;
            if (key == "Difficulty") section.level.IsEnabled = usable;
            // Shows the state and saved value joined by " · ", e.g. "Off · " plus the value for an
            // unmodified rule; conflicts show only the warning.
            actual.Text = setting == null ? "Off" : setting.Conflict ? "Changed outside BellaRo" : (setting.Modified ? "On · " : "Off · ") + setting.Value;
            apply.Visibility = setting?.Modified == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only reachable from the difficulty row, whose Apply button is the only one shown.
        /// </summary>
        internal async void OnApply(object sender, RoutedEventArgs e) => await section.SaveAsync(key, section.level.SelectedItem as string);

        internal async void OnToggle(object sender, RoutedEventArgs e)
            => await section.SaveAsync(key, toggle.IsChecked != true ? null : key == "Difficulty" ? section.level.SelectedItem as string : "On");
    }

    /// <summary>
    /// No Asteroids Demo: a save folder the user chooses, its slots, one row per control with its
    /// limit, "Max all", the backups with restore, and an edited export copy per control.
    /// </summary>
    private FrameworkElement NoAsteroidsControls()
    {
        var page = new StackPanel();
        var choose = CreateActionButton("Choose save folder…");
        var slots = new ComboBox { MinWidth = 220, MaxWidth = 320, MinHeight = 26, DisplayMemberPath = nameof(NoAsteroidsSave.Slot.Display) };
        SetAccessibleName(slots, "No Asteroids save slot");
        var refresh = CreateActionButton("Refresh");
        var maxAll = CreateActionButton("Max all");
        var picker = new WrapPanel { Margin = new Thickness(7, 4, 2, 5) };
        picker.Children.Add(choose); picker.Children.Add(slots); picker.Children.Add(refresh); picker.Children.Add(maxAll);
        page.Children.Add(picker);
        var backups = new ComboBox { MinWidth = 220, MaxWidth = 320, MinHeight = 26, DisplayMemberPath = nameof(NoAsteroidsSave.Backup.Display) };
        SetAccessibleName(backups, "No Asteroids backup");
        var restore = CreateActionButton("Restore backup");
        var backupRow = new WrapPanel { Margin = new Thickness(7, 0, 2, 5) };
        backupRow.Children.Add(backups); backupRow.Children.Add(restore);
        page.Children.Add(backupRow);
        var message = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(7, 1, 3, 5), Text = "Choose the game's save folder." };
        System.Windows.Automation.AutomationProperties.SetLiveSetting(message, System.Windows.Automation.AutomationLiveSetting.Polite);
        page.Children.Add(message);
        // Captured by the closures below; folder stays null until a folder is chosen, and RunAsync
        // does nothing until then.
        string? folder = null;
        bool busy = false;
        NoAsteroidsSave.Slot? Slot() => slots.SelectedItem as NoAsteroidsSave.Slot;

        // Every call runs off the UI thread; its answer or error becomes the message, then the
        // slots and backups are listed again.
        async Task RunAsync(Func<string> action)
        {
            if (busy || folder == null) return;
            busy = true;
            page.IsEnabled = false;
            // The slot key is remembered before the call, so the same slot can be selected again
            // after the list is rebuilt.
            string? key = Slot()?.Key;
            try
            {
                message.Text = await Task.Run(action);
                var found = await Task.Run(() => NoAsteroidsSave.ListSlots(folder));
                slots.ItemsSource = found;
                // After relisting, the earlier slot is preferred, then the one marked Selected,
                // then the first.
                slots.SelectedItem = found.FirstOrDefault(x => x.Key == key) ?? found.FirstOrDefault(x => x.Selected) ?? found.FirstOrDefault();
                // With no slot selected the backup list is cleared.
                backups.ItemsSource = Slot() is { } slot ? await Task.Run(() => NoAsteroidsSave.Backups(slot.Key)) : null;
            }
            catch (Exception ex) when (IsSaveOrLaunchError(ex)) { message.Text = ex.Message; }
            finally { busy = false; page.IsEnabled = true; }
        }

        foreach (var control in NoAsteroidsSave.Controls)
        {
            // The text box starts at the control's maximum; MaxLength 10 caps the typed digits.
            var value = new TextBox { Width = 70, Height = 26, MaxLength = 10, Text = control.Max.ToString(CultureInfo.CurrentCulture), TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center, Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80") };
            SetAccessibleName(value, control.Label);
            var apply = CreateActionButton("Apply");
            var export = CreateActionButton("Export copy…");
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Unlock controls get no text box and always request the value 1.
            if (!control.Unlock) controls.Children.Add(value);
            controls.Children.Add(apply); controls.Children.Add(export);
            // Shows the allowed range with the current culture's grouping, e.g. a Max of 9999
            // shows as "0–9,999" under an English culture.
            page.Children.Add(Row("\uE7B8", control.Label, control.Unlock ? "Unlock" : $"0–{control.Max:N0}", controls));
            // Text that is not plain digits yields -1, which is passed on unchanged.
            int Wanted() => control.Unlock ? 1 : int.TryParse(value.Text, NumberStyles.None, CultureInfo.CurrentCulture, out int number) ? number : -1;
            // The wanted value is read on the UI thread, before the call moves off it.
            apply.Click += async (_, _) => { if (Slot() is { } slot && Wanted() is var wanted) await RunAsync(() => "Saved. A backup was kept at " + NoAsteroidsSave.Apply(folder!, slot.Key, control.Id, wanted)); };
            export.Click += async (_, _) =>
            {
                var target = new OpenFolderDialog { Title = "Choose a folder for the edited copy" };
                // Nothing happens without a selected slot or when the folder dialog is cancelled.
                if (Slot() is not { } slot || target.ShowDialog(this) != true) return;
                int wanted = Wanted();
                // The slot is read and the edited copy written inside the same background call.
                await RunAsync(() => "Edited copy saved in " + NoAsteroidsSave.Export(NoAsteroidsSave.Read(folder!, slot.Key), target.FolderName, control, wanted));
            };
        }

        choose.Click += async (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = "Choose the No Asteroids Demo save folder" };
            if (dialog.ShowDialog(this) != true) return;
            folder = dialog.FolderName;
            await RunAsync(() => "Close the game before changing a save. Each change keeps a backup.");
        };
        // Returning the current text keeps the message unchanged while slots and backups are
        // listed again.
        refresh.Click += async (_, _) => { string text = message.Text; await RunAsync(() => text); };
        slots.SelectionChanged += async (_, _) =>
        {
            // The busy check skips the change raised when RunAsync resets ItemsSource, since
            // RunAsync lists backups itself.
            if (busy || Slot() is not { } slot) return;
            try { backups.ItemsSource = await Task.Run(() => NoAsteroidsSave.Backups(slot.Key)); }
            catch (Exception ex) when (IsSaveOrLaunchError(ex)) { message.Text = ex.Message; }
        };
        // "max-all" with value 0 goes through the same Apply call as a single control.
        maxAll.Click += async (_, _) => { if (Slot() is { } slot) await RunAsync(() => "Every control is at its maximum. A backup was kept at " + NoAsteroidsSave.Apply(folder!, slot.Key, "max-all", 0)); };
        restore.Click += async (_, _) =>
        {
            // Restoring needs both a selected slot and a selected backup; otherwise the click does
            // nothing.
            if (Slot() is { } slot && backups.SelectedItem is NoAsteroidsSave.Backup backup)
                await RunAsync(() => "Backup restored. The replaced save was kept at " + NoAsteroidsSave.Restore(folder!, slot.Key, backup.Folder));
        };
        return page;
    }
}
