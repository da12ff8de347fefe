using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace BellaRo
{
    public partial class MainWindow
    {
        FrameworkElement FarmingSimulatorControls(Game game)
        {
            var page = new StackPanel();
            var careers = new ComboBox { MinWidth = 170, MaxWidth = 290, MinHeight = 26 };
            SetAccessibleName(careers, "Farming Simulator 22 career");
            var browse = new Button { Content = "Browse…", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            var refresh = new Button { Content = "Refresh", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            var picker = new WrapPanel { Margin = new Thickness(7, 4, 2, 5) };
            picker.Children.Add(careers);
            picker.Children.Add(browse);
            picker.Children.Add(refresh);
            page.Children.Add(picker);
            var message = new TextBlock { FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(7, 1, 3, 5) };
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            page.Children.Add(message);

            string selected = null;
            var rates = new List<Action>();
            // chosen becomes true once a career loads. Until then switches and Apply only show a
            // prompt.
            bool busy = false, chosen = false;
            foreach (var option in FarmingSimulatorSettings.Options)
            {
                var lineup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                ComboBox values = null;
                Button save = null;
                // An option with a single choice is a plain switch. More choices add a value list
                // and an Apply button.
                if (option.Choices.Length > 1)
                {
                    values = new ComboBox { Width = 65, MinHeight = 26 };
                    SetAccessibleName(values, option.Label);
                    // Tag keeps the invariant string that is written to the file. Only the
                    // timeScale label is shown in the user's culture, for example "1.5" displays
                    // as "1,5×" where a comma is the decimal mark.
                    foreach (var choice in option.Choices) values.Items.Add(new ComboBoxItem
                    {
                        Tag = choice,
                        Content = option.Key == "timeScale"
                            ? decimal.Parse(choice, System.Globalization.CultureInfo.InvariantCulture)
                                .ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + "×"
                            : choice
                    });
                    // Preselecting the first choice keeps SelectedItem non-null when Apply is
                    // clicked.
                    values.SelectedIndex = 0;
                    save = new Button { Content = "Apply", FontSize = 11, Margin = new Thickness(5, 0, 3, 0) };
                    lineup.Children.Add(values); lineup.Children.Add(save);
                }
                var status = Text("Off", 11, Muted); status.VerticalAlignment = VerticalAlignment.Center;
                status.Margin = new Thickness(4, 0, 4, 0);
                var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
                SetAccessibleName(toggle, option.Label + " override");
                lineup.Children.Add(status);
                lineup.Children.Add(toggle);
                page.Children.Add(Row("\uE9D5", option.Label, option.Description, lineup));

                // update() re-reads activeConfig, so after a failed save the switch returns to
                // what is stored.
                void update() { bool on = option.Read(activeConfig); status.Text = on ? "On" : "Off"; toggle.IsChecked = on; }
                rates.Add(update);
                toggle.Click += (_, __) =>
                {
                    // The click has already flipped the switch, so update() puts it back to the
                    // stored state.
                    if (!chosen) { Say(message, "Open a career first", Muted); update(); return; }
                    option.Write(activeConfig, toggle.IsChecked == true);
                    if (FarmingSimulatorSettings.Save(selected, activeConfig))
                        Say(message, FarmingSimulatorSettings.ManagerRunning ? "Saved; new games use this" : "Saved; start a new game", ModeIndicator.GradientStart);
                    else { update(); Say(message, FarmingSimulatorSettings.Error, Orange); }
                };
                if (save != null) save.Click += (_, __) =>
                {
                    if (!chosen) { Say(message, "Open a career first", Muted); return; }
                    // When Write rejects the value, nothing is saved and no message is shown.
                    if (!option.Write(activeConfig, StartingMoney.Parse(((ComboBoxItem)values.SelectedItem).Tag.ToString())))
                        return;
                    if (FarmingSimulatorSettings.Save(selected, activeConfig))
                        Say(message, FarmingSimulatorSettings.ManagerRunning ? "Saved; new games use this" : "Saved; start a new game", ModeIndicator.GradientStart);
                    else { update(); Say(message, FarmingSimulatorSettings.Error, Orange); }
                };
            }

            void load()
            {
                if (busy || selected == null) return;
                try
                {
                    // If Load throws, activeConfig and chosen keep their previous values.
                    activeConfig = FarmingSimulatorSettings.Load(selected);
                    chosen = true;
                    foreach (var update in rates) update();
                }
                catch (Exception error) { Say(message, error.Message, Orange); }
            }
            void scan()
            {
                if (busy) return;
                try
                {
                    var careerList = FarmingSimulatorSettings.Careers();
                    selected = careers.SelectedItem as string;
                    careers.Items.Clear();
                    foreach (var career in careerList) careers.Items.Add(career);
                    // When the previous career is gone, a career ending in "saveGame2" is
                    // preferred. OrderByDescending on the bool puts true first and keeps list
                    // order otherwise, so with no match the first career wins.
                    var found = careers.Items.Contains(selected) ? selected : careerList.OrderByDescending(career => career.EndsWith("saveGame2", StringComparison.Ordinal)).FirstOrDefault();
                    if (found != null) careers.SelectedItem = found;
                    else if (SetExistingChoice(careers, selected)) selected = careers.SelectedItem as string;
                    bool any = careers.Items.Count > 0;
                    careers.IsEnabled = any;
                    if (!any) Say(message, "Open a career first", Muted);
                    else if (!chosen) Say(message, FarmingSimulatorSettings.ManagerRunning ? "Changes apply to new games" : "Ready for a new game", ReadyColor);
                }
                catch (Exception error) { careers.Items.Clear(); careers.IsEnabled = false; Say(message, error.Message, Orange); }
            }
            careers.SelectionChanged += (_, __) => { if (!busy) { selected = careers.SelectedItem as string; load(); } };
            browse.Click += (_, __) => { string chosenFile = PickExistingFile("Select a Farming Simulator career folder", "Farming Simulator 22|*.xml"); if (chosenFile != null) { selected = chosenFile; scan(); } };
            refresh.Click += (_, __) => scan();
            scan();
            return page;
        }

        FrameworkElement FeudalControls(Game game)
        {
            return PrivateWorldControls(game, FeudalSettings.Instance);
        }

        FrameworkElement SunkenlandControls(Game game)
        {
            return PrivateWorldControls(game, SunkenlandSettings.Instance);
        }

        FrameworkElement SpacecraftControls(Game game)
        {
            return PrivateWorldControls(game, SpacecraftSoloSettings.Instance);
        }

        /// <summary>
        /// This page is shared by several games. rates supplies the fields, save discovery, load,
        /// save and messages, while this method only builds the rows.
        /// </summary>
        FrameworkElement PrivateWorldControls(Game game, PrivateWorldRates rates)
        {
            var page = new StackPanel();
            var choose = new Button { Content = "Choose file…", Padding = new Thickness(7, 2, 7, 2), FontSize = 11 };
            var title = Text(rates.TargetLabel, 12, Foreground); title.Margin = new Thickness(0, 0, 8, 0); title.VerticalAlignment = VerticalAlignment.Center;
            var saves = new ComboBox { Width = 220, Height = 27, FontSize = 11, Foreground = Foreground, Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 5, 0), Template = (ControlTemplate)XamlReader.Parse(LootPickerTemplate) };
            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Foreground));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Paint("#242735")));
            saves.ItemContainerStyle = itemStyle;
            SetAccessibleName(saves, game.Title + " save or configuration");
            var pickers = new WrapPanel { Margin = new Thickness(8, 4, 3, 5) };
            pickers.Children.Add(title); pickers.Children.Add(saves); pickers.Children.Add(choose);
            page.Children.Add(pickers);
            var message = new TextBlock { Foreground = Muted, FontSize = 11, Margin = new Thickness(8, 2, 3, 9), TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            string path = null;
            PrivateWorldRates.Worlds loaded = null;
            bool busy = false;
            var draws = new List<Action<bool>>();
            foreach (var field in rates.Fields)
            {
                // Min equal to Max means there is no numeric range, so the row shows only a
                // switch.
                var switchOnly = field.Min == field.Max;
                var edit = new TextBox { Width = 60, Height = 27, Background = Paint("#262837"), BorderBrush = Paint("#686B80"),
                    CaretBrush = Brushes.White, Foreground = Foreground, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 18 };
                var label = Text("Off", 11, Muted); label.Margin = new Thickness(7, 0, 3, 0); label.VerticalAlignment = VerticalAlignment.Center;
                var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
                var apply = new Button { Content = "Apply", FontSize = 11, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 0, 0, 0) };
                SetAccessibleName(edit, field.Label + " in " + field.Unit);
                SetAccessibleName(toggle, "Enable " + field.Label.ToLowerInvariant());
                var controls = new StackPanel { Orientation = Orientation.Horizontal };
                if (!switchOnly) { controls.Children.Add(edit); controls.Children.Add(apply); }
                controls.Children.Add(label); controls.Children.Add(toggle);
                // For example, Min 1, Max 10 and Unit "x" give "1–10 x". Trim drops the trailing
                // space when Unit is empty.
                string range = (field.Min + "–" + field.Max + " " + field.Unit).Trim();
                page.Children.Add(Row("\uE9D5", field.Label, field.Hint ?? range, controls));
                void draw(bool fresh)
                {
                    // A fresh redraw always overwrites the box. Otherwise text the user is typing
                    // is left alone. The (int) cast truncates the stored value.
                    if (fresh || !edit.IsKeyboardFocusWithin) edit.Text = (int)field.Read(loaded) + "";
                    decimal value;
                    // On shows only for a whole number inside Min..Max, with empty text counted as
                    // 0. With 1–10, "2.5" and "0" both show Off.
                    bool on = decimal.TryParse(edit.Text == "" ? "0" : edit.Text, out value) && value >= field.Min && value <= field.Max && Math.Round(value) == value;
                    label.Text = on ? "On" : "Off"; toggle.IsChecked = on;
                }
                draws.Add(draw);
                edit.TextChanged += (_, __) =>
                {
                    if (busy || rates == null) return;
                    decimal value;
                    bool on = decimal.TryParse(edit.Text == "" ? "0" : edit.Text, out value) && value >= field.Min && value <= field.Max && Math.Round(value) == value;
                    label.Text = on ? "On" : "Off"; toggle.IsChecked = on;
                };
                // Enter raises the Apply button's Click, so both share one path.
                edit.KeyDown += (_, keyArgs) => { if (keyArgs.Key == Key.Return) apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
                apply.Click += (_, __) => { if (rates == null) return;
                    // A rejected value is replaced by the stored one instead of being left in the
                    // box.
                    if (!field.Write(loaded, StartingMoney.Parse(edit.Text))) { draw(true); return; }
                    if (rates.Save(path, loaded)) Say(message, rates.Saved(loaded), ModeIndicator.GradientStart); else { draw(true); Say(message, rates.Error, Orange); } };
                toggle.Click += (_, __) => { if (rates == null) return;
                    field.Write(loaded, toggle.IsChecked == true);
                    if (rates.Save(path, loaded)) Say(message, rates.Saved(loaded), ModeIndicator.GradientStart); else { draw(true); Say(message, rates.Error, Orange); } };
            }
            page.Children.Add(message);
            choose.Click += (_, __) => { var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select a " + game.Title + " save or configuration",
                Filter = rates.TargetLabel + "|*.json;*.sol;*.sav|All files|*.*",
                CheckFileExists = true
            };
            // A hand-picked file replaces the list, so the list is hidden and the chooser stays
            // visible.
            if (dialog.ShowDialog() == true) { path = dialog.FileName; saves.Visibility = Visibility.Collapsed; choose.Visibility = Visibility.Visible; title.Text = rates.Target(path); load(); } };
            void load()
            {
                if (busy || path == null) return;
                // Every row is redrawn with fresh set, so focused boxes also show the loaded
                // values.
                try { loaded = rates.Load(path); foreach (var draw in draws) draw(true); }
                catch (Exception error) { Say(message, error.Message, Orange); }
            }
            void scan()
            {
                if (busy) return;
                try
                {
                    var savesList = rates.Saves();
                    // The selection is read before Clear, because clearing the list resets it.
                    path = saves.SelectedItem as string;
                    saves.Items.Clear();
                    foreach (var save in savesList) saves.Items.Add(save);
                    if (saves.Items.Contains(path)) saves.SelectedItem = path;
                    else if (SetExistingChoice(saves, path)) path = (string)saves.SelectedItem;
                    bool any = saves.Items.Count > 0;
                    saves.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
                    choose.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
                    // ActualWidth stays 0 until the list has been laid out, as on the first scan
                    // while the page is being built.
                    if (saves.ActualWidth == 0) Say(message, "Finalizing " + game.Title + " picker width…", Muted);
                    if (any) load();
                    else { title.Text = rates.TargetLabel; Say(message, "Choose a " + game.Title + (rates == FeudalSettings.Instance || rates == SpacecraftSoloSettings.Instance ? " save" : " configuration") + " to begin.", Muted); }
                }
                catch (Exception error) { path = null; loaded = null; saves.Items.Clear(); saves.Visibility = Visibility.Collapsed;
                    choose.Visibility = Visibility.Visible; title.Text = rates.TargetLabel; Say(message, error.Message, Orange); }
            }
            saves.SelectionChanged += (_, __) => { if (!busy) { path = saves.SelectedItem as string; load(); } };
            scan();
            return page;
        }

        FrameworkElement ForestVillageControls(Game game)
        {
            var page = new StackPanel();
            var modPicker = new ComboBox { Width = 165, MinHeight = 26 };
            SetAccessibleName(modPicker, "Your Forest Village mod");
            var browse = new Button { Content = "Browse…", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            var refresh = new Button { Content = "Refresh", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            var picker = new WrapPanel { Margin = new Thickness(7, 4, 2, 4) };
            picker.Children.Add(modPicker); picker.Children.Add(browse); picker.Children.Add(refresh);
            page.Children.Add(picker);
            var info = new TextBlock { FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(7, 2, 3, 5) };
            AutomationProperties.SetLiveSetting(info, AutomationLiveSetting.Polite);
            page.Children.Add(info);
            var capacity = new TextBox { Width = 62, Height = 26, MaxLength = 5, TextAlignment = TextAlignment.Center,
                Foreground = Foreground, VerticalContentAlignment = VerticalAlignment.Center, Background = Paint("#262837"),
                BorderBrush = Paint("#686B80"), CaretBrush = Brushes.White };
            SetAccessibleName(capacity, "Barn storage capacity, 1,000 to 15,000 units");
            var apply = new Button { Content = "Apply", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            var status = Text("Off", 11, Muted); status.Margin = new Thickness(6, 0, 4, 0); status.VerticalAlignment = VerticalAlignment.Center;
            var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
            SetAccessibleName(toggle, "Barn storage capacity override");
            var control = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            control.Children.Add(capacity); control.Children.Add(apply); control.Children.Add(status); control.Children.Add(toggle);
            page.Children.Add(Row("\uE7B8", "Barn storage capacity", "1,000–15,000 units · applied when your mod loads", control));

            // populating stops SelectionChanged from loading while the list is refilled. busy
            // blocks loads during a save.
            bool busy = false, populating = false;
            string modsFile = null;
            VillageMod state = null;
            void draw()
            {
                // 15,000, the top of the range, counts as unlimited. The switch is on only at
                // exactly that value.
                bool unlimited = state.Capacity == 15000;
                status.Text = unlimited ? "On" : "Off"; toggle.IsChecked = unlimited; toggle.IsEnabled = true;
                // The box is locked while unlimited, unless the mod is Missing.
                capacity.Text = state.Capacity + ""; capacity.IsEnabled = !unlimited || state.Kind == VillageKind.Missing;
                apply.IsEnabled = true; apply.Content = "Apply";
            }
            void scan()
            {
                if (busy) return;
                try
                {
                    var mods = VillageMods.Found();
                    modsFile = modPicker.SelectedItem as string;
                    populating = true;
                    modPicker.Items.Clear(); foreach (var folder in mods) modPicker.Items.Add(folder);
                    // The previous file is kept if it is still listed. Otherwise the first found
                    // mod is used.
                    var pick = modPicker.Items.Contains(modsFile) ? modsFile : mods.FirstOrDefault();
                    if (pick != null) { modPicker.SelectedItem = pick; modsFile = pick; }
                    else if (SetExistingChoice(modPicker, modsFile)) modsFile = (string)modPicker.SelectedItem;
                    populating = false;
                    bool any = modPicker.Items.Count > 0;
                    // This uses the state from the previous load. A Kind of None keeps Apply and
                    // the switch disabled.
                    modPicker.IsEnabled = any; apply.IsEnabled = toggle.IsEnabled = any && state != null && state.Kind != VillageKind.None;
                    if (!any) { capacity.Text = "1000"; Idle(info, "Install your Forest Village mod to enable barn storage.", Muted); }
                    else load();
                }
                catch (Exception error) { populating = false; modPicker.Items.Clear(); modPicker.IsEnabled = false; Say(info, error.Message, Orange); }
            }
            void load()
            {
                if (busy || modsFile == null) return;
                try
                {
                    state = VillageMods.Load(modsFile);
                    draw();
                    // The label is the folder two levels above the file. For example,
                    // "C:\Mods\Village\Config\modSettings.xml" gives "Village".
                    var label = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(modsFile)));
                    info.Text = (state.Mods.Length == 1 ? label : label + " · " + state.Mods.Length + " candidates") +
                        (state.Folder == null ? "" : " · " + state.Folder);
                    // These warnings replace the summary text set just above.
                    if (FileMonitor.GameRunning) Say(info, "Close Foundry before changing storage", Orange);
                    else if (!state.UnlimitedAllowsVehicles) Say(info, "Unlimited storage would strip vehicles, so every earlier barn stage stays below it.", Orange);
                }
                catch (Exception error) { state = null; Say(info, error.Message, Orange); }
            }
            modPicker.SelectionChanged += (_, __) => { if (!busy && !populating) { modsFile = modPicker.SelectedItem as string; load(); } };
            refresh.Click += (_, __) => scan();
            browse.Click += (_, __) => { string chosen = PickExistingFile("Select your Foundry modSettings.xml", "Foundry mod settings|modSettings.xml|XML|*.xml"); if (chosen != null) { modsFile = chosen; scan(); } };
            toggle.Click += (_, __) =>
            {
                if (state == null) return;
                void setCapacity()
                {
                    // Switching off writes the 4,000 default. Switching on writes the current
                    // capacity clamped into 1,000–15,000.
                    bool restore = toggle.IsChecked != true; busy = true; int value = state.Capacity;
                    try { state = VillageMods.Save(modsFile, restore ? 4000 : Math.Clamp(value, 1000, 15000), state.Folder);
                        // Clearing optionLoaded makes the next cached option load read its file
                        // again.
                        busy = false; optionLoaded = null; draw(); optionCheckedAt = DateTime.Now; Say(info, restore ? "Saved the 4,000-unit default." : state.Applied ? "Savings left the storage value unchanged." : "Saved; starts with your mod.", ReadyColor); }
                    catch (Exception error) { busy = false; Say(info, error.Message, Orange); }
                }
                setCapacity();
            };
            apply.Click += (_, __) =>
            {
                if (state == null) return;
                // Out-of-range or non-numeric input is refused before anything is written.
                int value; if (!int.TryParse(capacity.Text, out value) || value < 1000 || value > 15000) { Say(info, "Enter 1,000 to 15,000 units", Orange); return; }
                busy = true; try
                {
                    state = VillageMods.Save(modsFile, value, state.Folder); capacity.Text = value + "";
                    string message = value == 15000 && state.UnlimitedAllowsVehicles
                        ? (state.Applied ? "Savings left the storage value unchanged." : "Saved; Unlimited starts with your mod.")
                        : state.Applied ? "Saved this loaded value to your file." : "Saved; starts with your mod.";
                    Say(info, message, ReadyColor);
                }
                catch (Exception error) { Say(info, error.Message, Orange); }
                // busy is cleared after both success and failure.
                busy = false;
            };
            scan();
            return page;
        }

        FrameworkElement FoundryControls(Game game)
        {
            var page = new StackPanel();
            var servers = new ComboBox { MinWidth = 180, MaxWidth = 280, MinHeight = 26 };
            SetAccessibleName(servers, "Local FOUNDRY dedicated server");
            var browse = new Button { Content = "Browse…", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            var refresh = new Button { Content = "Refresh", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            var picker = new WrapPanel { Margin = new Thickness(7, 3, 3, 4) };
            picker.Children.Add(servers); picker.Children.Add(browse); picker.Children.Add(refresh);
            page.Children.Add(picker);
            var message = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(7, 2, 2, 5) };
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            page.Children.Add(message);
            string path = null;
            var draws = new List<Action<bool>>();
            // loading is true only while an async read is pending. busy guards writes and list
            // rebuilds.
            bool busy = false, loading = false;
            foreach (var option in FoundryServerSettings.Options)
            {
                var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                TextBox edit = null;
                ComboBox planets = null;
                // Only mapseed gets a seed box and only starting_planet gets a planet list. Every
                // other option is a switch alone.
                if (option.Key == "mapseed")
                {
                    edit = new TextBox { Width = 110, Height = 26, MaxLength = 19, Foreground = Foreground,
                        CaretBrush = Brushes.White, Background = Paint("#262837"), BorderBrush = Paint("#686B80"),
                        VerticalContentAlignment = VerticalAlignment.Center };
                    SetAccessibleName(edit, "New world seed");
                    controls.Children.Add(edit);
                }
                if (option.Key == "starting_planet")
                {
                    planets = new ComboBox { MinWidth = 96, MaxWidth = 150, MinHeight = 26 };
                    SetAccessibleName(planets, "Starting planet template");
                    controls.Children.Add(planets);
                }
                var save = new Button { Content = "Apply", FontSize = 11, Margin = new Thickness(4, 0, 2, 0) };
                if (edit != null || planets != null) controls.Children.Add(save);
                var label = Text("Off", 11, Muted); label.VerticalAlignment = VerticalAlignment.Center; label.Margin = new Thickness(6, 0, 4, 0);
                var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
                SetAccessibleName(toggle, option.Title);
                controls.Children.Add(label); controls.Children.Add(toggle);
                page.Children.Add(Row("\uE9D5", option.Title, option.Description, controls));
                void draw(bool fresh)
                {
                    if (edit != null && (fresh || !edit.IsKeyboardFocusWithin)) edit.Text = FoundryServerSettings.Initial(ValueText(option));
                    if (planets != null)
                    {
                        if (fresh || !planets.IsKeyboardFocusWithin) SelectChoice(planets, ValueText(option), true);
                        planets.IsEnabled = !FoundryServerSettings.Running && !loading;
                    }
                    // Apply needs a chosen server, a finished load and a stopped server.
                    save.IsEnabled = !FoundryServerSettings.Running && !loading && path != null;
                    toggle.IsChecked = option.Enabled(configuration);
                    label.Text = option.Enabled(configuration) ? "On" : "Off";
                    // A null TogglePayload means the current configuration has no switch write for
                    // this option, so the switch stays disabled.
                    toggle.IsEnabled = option.TogglePayload(configuration) != null && !FoundryServerSettings.Running && !loading && path != null;
                }
                draws.Add(draw);
                // The success text is built from option.Enabled before the write, so it reflects
                // the state at click time.
                toggle.Click += (_, __) => Apply(label, toggle, false, option.TogglePayload(configuration), FoundryServerSettings.Saved(path, option.Enabled(configuration)));
                save.Click += (_, __) =>
                {
                    // "Random", or any entry that is not a whole number, is written as "random". A
                    // number is rewritten in invariant form, for example "3" becomes "3".
                    int selected; string value = edit == null
                        ? (planets.SelectedItem as string == "Random" ? "random" : int.TryParse(planets.SelectedItem as string, out selected) ? selected.ToString(System.Globalization.CultureInfo.InvariantCulture) : "random")
                        : FoundryServerSettings.Seed(edit.Text);
                    Apply(label, toggle, true, option.Payload(configuration, value), FoundryServerSettings.Saved(path, false));
                };
            }
            servers.SelectionChanged += (_, __) => { if (!busy) { path = servers.SelectedItem as string; load(); } };
            void browseServers()
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Select the local FOUNDRY dedicated server", FileName = "FoundryDedicatedServer.exe", CheckFileExists = true };
                if (dialog.ShowDialog() != true) return;
                // busy suppresses the SelectionChanged raised by Clear and SelectedIndex. busy is
                // cleared first and load() is called once, explicitly.
                busy = true;
                try
                {
                    path = dialog.FileName;
                    var found = FoundryServers.Selected(path);
                    servers.Items.Clear();
                    servers.Items.Add(found);
                    servers.SelectedIndex = 0;
                    busy = false;
                    load();
                }
                catch (Exception error) { busy = false; Say(message, error.Message, Orange); }
            }
            browse.Click += (_, __) => browseServers();
            refresh.Click += (_, __) => scan();
            void scan()
            {
                if (busy) return;
                try
                {
                    var found = FoundryServers.Found();
                    path = servers.SelectedItem as string;
                    // busy is set while the list is refilled so that clearing it does not trigger
                    // a load of a null path.
                    busy = true;
                    servers.Items.Clear(); foreach (var server in found) servers.Items.Add(server);
                    busy = false;
                    // Setting the selection raises SelectionChanged, which loads the server.
                    if (servers.Items.Contains(path)) servers.SelectedItem = path;
                    else if (found.Length > 0) servers.SelectedIndex = 0;
                    bool any = servers.Items.Count > 0; servers.IsEnabled = any;
                    if (!any) { foreach (var draw in draws) draw(true); Say(message, "Start your local Foundry server once, then refresh.", Muted); }
                    else load();
                }
                catch (Exception error) { busy = false; servers.Items.Clear(); foreach (var draw in draws) draw(true); servers.IsEnabled = false; Say(message, error.Message, Orange); }
            }
            // async void: the file is read on a worker thread. configuration and the redraw are
            // set after the await, back on the UI thread.
            async void load()
            {
                if (busy || path == null) return;
                loading = true;
                // The first redraw runs with loading set, which disables every Apply button and
                // switch until the read finishes or fails.
                foreach (var draw in draws) draw(true);
                try
                {
                    var result = await Task.Run(() => FoundryServerSettings.Load(path));
                    configuration = result;
                    loading = false;
                    foreach (var draw in draws) draw(true);
                    if (FoundryServerSettings.Running)
                        Say(message, "Stop FOUNDRYDedicatedServer before applying changes", Orange);
                    else Idle(message, "Local server settings loaded", Muted);
                }
                catch (Exception error) { loading = false; foreach (var draw in draws) draw(true); Say(message, error.Message, Orange); }
            }
            void Apply(TextBlock statusLabel, CheckBox switchControl, bool saveButton, byte[] bytes, string okMessage)
            {
                // busy stops a second write while one is in progress. A null payload means there
                // is nothing to write for this option.
                if (busy || path == null || bytes == null) return;
                busy = true; try
                {
                    FoundrySave.WriteValue(path, bytes);
                    optionLoaded = null;
                    load();
                    Say(message, FoundryServerSettings.Running ? "Stop FOUNDRYDedicatedServer before applying changes" : okMessage, ReadyColor);
                }
                catch (UnauthorizedAccessException) { Say(message, "Permission denied. Close Foundry and try again.", Orange); }
                catch (Exception) { Say(message, "FOUNDRY was in use. Close it and try again.", Orange); }
                busy = false;
            }
            scan();
            return page;
        }

        FrameworkElement IcarusControls(Game game)
        {
            var page = new StackPanel();
            var pickerTemplate = (ControlTemplate)XamlReader.Parse(LootPickerTemplate);
            var prospects = Picker("Local Icarus prospect", 215);
            var refresh = IconButton("Refresh prospects");
            var label = new WrapPanel { Margin = new Thickness(7, 4, 0, 4) };
            label.Children.Add(prospects); label.Children.Add(refresh);
            page.Children.Add(label);
            var message = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 4, 6) };
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            var rows = new List<Action>();
            var level = Picker("Prospect difficulty", 88);
            foreach (var difficulty in IcarusProspects.Difficulties) ((ItemsControl)level).Items.Add(difficulty);
            string selected = null;
            bool busy = false, refreshing = false;
            // This local function is called above its declaration. That compiles only while
            // pickerTemplate is assigned before the first call, so line 499 must stay ahead of
            // those calls.
            ComboBox Picker(string name, double width)
            {
                var picker = new ComboBox { Width = width, Height = 27, FontSize = 11, Foreground = Foreground, Template = pickerTemplate };
                SetAccessibleName(picker, name);
                return picker;
            }
            void option(string key, string title, string description)
            {
                var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                if (key == "Difficulty")
                {
                    controls.Children.Add(level);
                    rows.Add(() =>
                    {
                        if (selected != null) SelectChoice(level, IcarusProspects.Value(programOptions, key));
                        level.IsEnabled = selected != null && !IcarusSettings.Running;
                    });
                }
                else
                {
                    var status = Text("Off", 11, Muted); status.VerticalAlignment = VerticalAlignment.Center; status.Margin = new Thickness(6, 0, 4, 0);
                    var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
                    SetAccessibleName(toggle, title);
                    controls.Children.Add(status); controls.Children.Add(toggle);
                    rows.Add(() =>
                    {
                        bool on = selected != null && IcarusProspects.Enabled(programOptions, key);
                        status.Text = on ? "On" : "Off"; toggle.IsChecked = on;
                        toggle.IsEnabled = selected != null && !IcarusSettings.Running;
                    });
                    toggle.Click += (_, __) =>
                    {
                        if (busy || selected == null) return;
                        save(() => IcarusProspects.SetOption(IcarusSave(), IcarusSettings.Running, key, toggle.IsChecked == true),
                            title + " saved", title + " change did not save");
                    };
                }
                page.Children.Add(Row("\uE9D5", title, description, controls));
            }
            void save(Action action, string success, string failure)
            {
                if (selected == null) return;
                busy = true;
                // An IOException is reported as the game holding the file. Any other failure shows
                // the caller's failure text.
                try { action(); optionLoaded = null; Say(message, success, ReadyColor); }
                catch (IOException) { Say(message, "Icarus is running. Close it to save this prospect.", Orange); }
                catch (Exception) { Say(message, failure, Orange); }
                // busy is cleared before load(), because load() sets and clears busy itself around
                // the row refresh.
                busy = false;
                load();
            }
            void load()
            {
                if (selected != null)
                    try
                    {
                        string program = IcarusSave();
                        // Options are cached per prospect. The file is read again only when the
                        // prospect changes, when the last read is 750 ms old or more, or when
                        // nothing is cached yet. For example, two switch clicks 300 ms apart on
                        // the same prospect reuse programOptions.
                        if (optionLoaded != program || DateTime.Now - optionCheckedAt >= TimeSpan.FromMilliseconds(750) || programOptions == null)
                        { optionLoaded = program; optionCheckedAt = DateTime.Now; programOptions = IcarusProspects.Load(program); }
                    }
                    catch (Exception error) { Say(message, error.Message, Orange); return; }
                // busy is held while rows redraw, so the SelectionChanged that SelectChoice raises
                // on the difficulty picker is ignored and does not save.
                busy = true;
                for (int index = 0; index < rows.Count; index++) rows[index]();
                busy = false;
            }
            void scan()
            {
                if (busy || refreshing) return;
                refreshing = true;
                Say(message, "Finding Icarus prospects…", Muted);
                // The requested prospect is captured now, because the list is cleared later on the
                // UI thread and that would change selected. It is reselected by name once the new
                // list arrives.
                string requested = selected, currentProspect;
                // IcarusSave() runs on the UI thread before the background task starts. A failure
                // here ends the refresh and clears refreshing.
                try { currentProspect = IcarusSave(); } catch (Exception error) { refreshing = false; Say(message, error.Message, Orange); return; }
                Task.Run(() =>
                {
                    List<string> names;
                    string error = null;
                    // Names runs off the UI thread. Its result or error is handed back through the
                    // dispatcher, and all control updates happen there.
                    try { names = IcarusProspects.Names(currentProspect); }
                    catch (Exception exception) { names = null; error = exception.Message; }
                    message.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (error != null)
                            {
                                Say(message, error, Orange);
                                // refreshing is cleared on every path: error, success and
                                // exception. Otherwise later refreshes would be refused.
                                refreshing = false; return;
                            }
                            prospects.Items.Clear();
                            foreach (string name in names) prospects.Items.Add(IcarusProspects.ListName(name));
                            bool any = prospects.Items.Count > 0;
                            prospects.IsEnabled = any && !IcarusSettings.Running;
                            if (!any) { selected = null; load(); Say(message, "Start an Icarus prospect, then Refresh.", Muted); }
                            else
                            {
                                if (!SelectListName(prospects, requested)) prospects.SelectedIndex = 0;
                                selected = IcarusLabel(prospects.SelectedItem);
                                // Clearing optionLoaded forces the next load() to read the newly
                                // selected prospect instead of using the cache.
                                optionLoaded = null;
                                load();
                                if (IcarusSettings.Running) Say(message, "Close Icarus to change starting items", Orange);
                                else Say(message, "Ready", ReadyColor);
                            }
                            refreshing = false;
                        }
                        catch (Exception exception) { Say(message, exception.Message, Orange); refreshing = false; }
                    }));
                });
            }
            option("Difficulty", "Prospect difficulty", "Difficulty for this prospect");
            option("NoRespawns", "Allow self-respawns", "Allow revival in this prospect; switch off to restore its original rule.");
            option("Arachnophobia", "Disable spider spawns", "Arachnophobia mode for this prospect");
            page.Children.Add(message);
            // This ignores changes made while rows are redrawn (busy), before a prospect is
            // chosen, or while the game runs.
            level.SelectionChanged += (_, __) => { if (busy || selected == null || IcarusSettings.Running) return;
                save(() => IcarusProspects.SetDifficulty(IcarusSave(), IcarusSettings.Running, (string)level.SelectedItem),
                    "Prospect difficulty saved", "Prospect difficulty change did not save"); };
            prospects.SelectionChanged += (_, __) =>
            {
                // Selection changes raised while the list is being rebuilt are ignored, and the
                // refresh callback loads explicitly.
                if (busy || refreshing) return;
                selected = IcarusLabel(prospects.SelectedItem);
                load();
            };
            refresh.Click += (_, __) => scan();
            scan(); return page;
        }
    }
}
