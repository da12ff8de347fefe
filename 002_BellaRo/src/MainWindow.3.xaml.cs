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

            var rates = new List<Action>();
            var panel = new CareerPanel { careers = careers, browse = browse, refresh = refresh, updates = rates, feedback = message, owner = this };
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

                var career = new CareerOption { option = option, toggle = toggle, status = status, choice = values, apply = save, panel = panel };
                rates.Add(career.Draw);
                toggle.Click += career.Toggle_Click;
                if (save != null) save.Click += career.Apply_Click;
            }

            careers.SelectionChanged += panel.Careers_SelectionChanged;
            browse.Click += panel.Browse_Click;
            refresh.Click += panel.Refresh_Click;
            _ = panel.RefreshAsync();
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
            var draws = new List<Action<bool>>();
            var panel = new WorldRatesPanel { choose = choose, saves = saves, draws = draws, rates = rates, feedback = message, title = title, game = game, owner = this };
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
                var rate = new WorldRateField { field = field, edit = edit, range = range, label = label, toggle = toggle, apply = apply, switchOnly = switchOnly, panel = panel };
                draws.Add(rate.Draw);
                edit.TextChanged += rate.Edit_TextChanged;
                edit.KeyDown += rate.Edit_KeyDown;
                apply.Click += rate.Apply_Click;
                toggle.Click += rate.Toggle_Click;
            }
            page.Children.Add(message);
            choose.Click += panel.Choose_Click;
            saves.SelectionChanged += panel.Saves_SelectionChanged;
            _ = panel.FindAsync();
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

            var barn = new BarnPanel { mods = modPicker, pick = browse, refresh = refresh, toggle = toggle, capacity = capacity, apply = apply, status = status, info = info, game = game, owner = this };
            modPicker.SelectionChanged += barn.OnModChanged;
            refresh.Click += barn.OnRefresh;
            browse.Click += barn.OnPick;
            toggle.Click += barn.OnToggle;
            apply.Click += barn.OnApply;
            barn.Populate();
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
