/*
 * Builds the settings page for each supported game as a WPF element tree made in code. Each
 * builder stacks a picker row, a feedback TextBlock marked as a polite live region, and the
 * setting rows. It then passes the created controls to a per-page controller object and subscribes
 * that object's handlers to clicks and selection changes. In most builders, a list of per-row draw
 * callbacks is shared with the controller, so it can redraw every row. The first refresh, scan or
 * populate call runs only after all handlers are wired, and asynchronous refreshes are not
 * awaited, so the page is returned while they run.
 */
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
        /// <summary>
        /// Gives the career picker its Browse and Refresh buttons, then adds one row per entry in
        /// FarmingSimulatorSettings.Options. Each row gets a CareerOption that owns its switch,
        /// status text and optional value picker.
        /// </summary>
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
            // Polite live setting lets screen readers announce feedback text changes without
            // interrupting the user.
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            page.Children.Add(message);

            // The CareerPanel gets this list before any rows exist. List is a reference type, so
            // the draw callbacks added in the loop below are visible to the panel through the same
            // list.
            var rates = new List<Action>();
            var panel = new CareerPanel { careers = careers, browse = browse, refresh = refresh, updates = rates, feedback = message, owner = this };
            foreach (var option in FarmingSimulatorSettings.Options)
            {
                var lineup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                ComboBox values = null;
                Button save = null;
                // Only options with more than one choice get a value picker and an Apply button.
                // With zero or one choice the row shows just the status text and switch, and
                // CareerOption receives null for choice and apply.
                if (option.Choices.Length > 1)
                {
                    values = new ComboBox { Width = 65, MinHeight = 26 };
                    SetAccessibleName(values, option.Label);
                    // Tag keeps the raw invariant choice string, while Content is only for
                    // display. For timeScale, "1.5" is parsed with the invariant culture and shown
                    // as "1.5×" in an English culture or "1,5×" in a German one, and "2" shows as
                    // "2×". A timeScale choice that is not a valid decimal makes decimal.Parse
                    // throw here, while the page is being built.
                    foreach (var choice in option.Choices) values.Items.Add(new ComboBoxItem
                    {
                        Tag = choice,
                        Content = option.Key == "timeScale"
                            ? decimal.Parse(choice, System.Globalization.CultureInfo.InvariantCulture)
                                .ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + "×"
                            : choice
                    });
                    // Preselecting the first choice means Apply always has a value to read.
                    values.SelectedIndex = 0;
                    save = new Button { Content = "Apply", FontSize = 11, Margin = new Thickness(5, 0, 3, 0) };
                    lineup.Children.Add(values); lineup.Children.Add(save);
                }
                // Every row starts showing "Off"; the CareerOption's Draw callback is what later
                // updates it.
                var status = Text("Off", 11, Muted); status.VerticalAlignment = VerticalAlignment.Center;
                status.Margin = new Thickness(4, 0, 4, 0);
                var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
                SetAccessibleName(toggle, option.Label + " override");
                lineup.Children.Add(status);
                lineup.Children.Add(toggle);
                page.Children.Add(Row("\uE9D5", option.Label, option.Description, lineup));

                var career = new CareerOption { option = option, toggle = toggle, status = status, choice = values, apply = save, panel = panel };
                // Draw is collected rather than called here, so the panel decides when rows are
                // redrawn.
                rates.Add(career.Draw);
                toggle.Click += career.Toggle_Click;
                // save is null for single-choice options, so Apply is wired only when the button
                // exists.
                if (save != null) save.Click += career.Apply_Click;
            }

            // Handlers are attached after every row is built and before RefreshAsync starts, so
            // selection changes made during or after the refresh reach the panel.
            careers.SelectionChanged += panel.Careers_SelectionChanged;
            browse.Click += panel.Browse_Click;
            refresh.Click += panel.Refresh_Click;
            // The task is discarded, so the page is returned at once and the refresh finishes
            // later.
            _ = panel.RefreshAsync();
            return page;
        }

        /// <summary>
        /// Feudal, Medieval Dynasty, Sunkenland and Spacecraft share one page builder and differ
        /// only in the settings singleton passed in.
        /// </summary>
        FrameworkElement FeudalControls(Game game)
        {
            return PrivateWorldControls(game, FeudalSettings.Instance);
        }

        FrameworkElement MedievalDynastyControls(Game game)
        {
            return PrivateWorldControls(game, MedievalDynastySettings.Instance);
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
        /// Builds a page from a PrivateWorldRates description. The title comes from TargetLabel,
        /// and there is one row per entry in Fields. A WorldRatesPanel handles file choice and the
        /// saves list, while a WorldRateField handles each row.
        /// </summary>
        FrameworkElement PrivateWorldControls(Game game, PrivateWorldRates rates)
        {
            var page = new StackPanel();
            var choose = new Button { Content = "Choose file…", Padding = new Thickness(7, 2, 7, 2), FontSize = 11 };
            var title = Text(rates.TargetLabel, 12, Foreground); title.Margin = new Thickness(0, 0, 8, 0); title.VerticalAlignment = VerticalAlignment.Center;
            // The saves picker starts collapsed. Its template is parsed from LootPickerTemplate on
            // every call, so each page gets its own template instance.
            var saves = new ComboBox { Width = 220, Height = 27, FontSize = 11, Foreground = Foreground, Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 5, 0), Template = (ControlTemplate)XamlReader.Parse(LootPickerTemplate) };
            // The item container style sets the item foreground and background explicitly,
            // matching the custom picker template.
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
            // Unlike the career page, these draw callbacks take a bool, which WorldRatesPanel
            // supplies when it redraws rows.
            var draws = new List<Action<bool>>();
            var panel = new WorldRatesPanel { choose = choose, saves = saves, draws = draws, rates = rates, feedback = message, title = title, game = game, owner = this };
            foreach (var field in rates.Fields)
            {
                // A field whose Min equals Max has no value to edit. For example, Min 1 and Max 1
                // gives a row with only the status text and switch.
                var switchOnly = field.Min == field.Max;
                var edit = new TextBox { Width = 60, Height = 27, Background = Paint("#262837"), BorderBrush = Paint("#686B80"),
                    CaretBrush = Brushes.White, Foreground = Foreground, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 18 };
                var label = Text("Off", 11, Muted); label.Margin = new Thickness(7, 0, 3, 0); label.VerticalAlignment = VerticalAlignment.Center;
                var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
                var apply = new Button { Content = "Apply", FontSize = 11, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 0, 0, 0) };
                SetAccessibleName(edit, field.Label + " in " + field.Unit);
                SetAccessibleName(toggle, "Enable " + field.Label.ToLowerInvariant());
                var controls = new StackPanel { Orientation = Orientation.Horizontal };
                // The TextBox and Apply button are still created and wired for switch-only fields;
                // they are simply left out of the visible row.
                if (!switchOnly) { controls.Children.Add(edit); controls.Children.Add(apply); }
                controls.Children.Add(label); controls.Children.Add(toggle);
                // For Min 1, Max 5 and Unit "days" this gives "1–5 days". An empty Unit leaves a
                // trailing space, which Trim removes.
                string range = (field.Min + "–" + field.Max + " " + field.Unit).Trim();
                // A non-null Hint replaces the range text as the row description; the range is
                // still kept on the WorldRateField.
                page.Children.Add(Row("\uE9D5", field.Label, field.Hint ?? range, controls));
                var rate = new WorldRateField { field = field, edit = edit, range = range, label = label, toggle = toggle, apply = apply, switchOnly = switchOnly, panel = panel };
                draws.Add(rate.Draw);
                edit.TextChanged += rate.Edit_TextChanged;
                edit.KeyDown += rate.Edit_KeyDown;
                apply.Click += rate.Apply_Click;
                toggle.Click += rate.Toggle_Click;
            }
            // Here the feedback text goes below all field rows, not under the picker row as on the
            // other pages.
            page.Children.Add(message);
            choose.Click += panel.Choose_Click;
            saves.SelectionChanged += panel.Saves_SelectionChanged;
            // The discovery task runs without being awaited, after the selection handler is
            // attached.
            _ = panel.FindAsync();
            return page;
        }

        /// <summary>
        /// Builds a single-setting page: a mod picker with Browse and Refresh, plus one barn
        /// capacity row. A BarnPanel receives all of these controls and handles every event.
        /// </summary>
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
            // MaxLength 5 fits the upper bound only when it is written without separators, as
            // 15000.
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
            // This row's description is fixed text, not taken from a settings list, so the range
            // here and in the accessible name must be kept in step by hand.
            page.Children.Add(Row("\uE7B8", "Barn storage capacity", "1,000–15,000 units · applied when your mod loads", control));

            var barn = new BarnPanel { mods = modPicker, pick = browse, refresh = refresh, toggle = toggle, capacity = capacity, apply = apply, status = status, info = info, game = game, owner = this };
            modPicker.SelectionChanged += barn.OnModChanged;
            refresh.Click += barn.OnRefresh;
            browse.Click += barn.OnPick;
            toggle.Click += barn.OnToggle;
            apply.Click += barn.OnApply;
            // Populate is called synchronously after all handlers are wired, so it runs before the
            // page is returned.
            barn.Populate();
            return page;
        }

        /// <summary>
        /// Builds a page for a chosen local FOUNDRY dedicated server, with one row per entry in
        /// FoundryServerSettings.Options. ServerOptionRow objects share the ServerSettingsPage
        /// through their page field.
        /// </summary>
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
            var draws = new List<Action<bool>>();
            var server = new ServerSettingsPage { servers = servers, browse = browse, refresh = refresh, draws = draws, feedback = message, owner = this };
            foreach (var option in FoundryServerSettings.Options)
            {
                var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                TextBox edit = null;
                ComboBox planets = null;
                // Only the mapseed option gets a free-text box; every other option is just a
                // switch unless it is starting_planet.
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
                    // The planet picker is created empty here; nothing in this method adds items
                    // to it.
                    planets = new ComboBox { MinWidth = 96, MaxWidth = 150, MinHeight = 26 };
                    SetAccessibleName(planets, "Starting planet template");
                    controls.Children.Add(planets);
                }
                // An Apply button is made for every option, and its click is wired below. It is
                // placed in the row only for options that have a seed box or planet picker.
                var save = new Button { Content = "Apply", FontSize = 11, Margin = new Thickness(4, 0, 2, 0) };
                if (edit != null || planets != null) controls.Children.Add(save);
                var label = Text("Off", 11, Muted); label.VerticalAlignment = VerticalAlignment.Center; label.Margin = new Thickness(6, 0, 4, 0);
                var toggle = new CheckBox { Style = (Style)Resources["Switch"] };
                SetAccessibleName(toggle, option.Title);
                controls.Children.Add(label); controls.Children.Add(toggle);
                page.Children.Add(Row("\uE9D5", option.Title, option.Description, controls));
                var row = new ServerOptionRow { option = option, toggle = toggle, label = label, save = save, edit = edit, planets = planets, page = server };
                draws.Add(row.Draw);
                toggle.Click += row.OnToggle;
                save.Click += row.OnSave;
            }
            // Server handlers are attached before RefreshAsync starts, so a server selection made
            // by the refresh is handled.
            servers.SelectionChanged += server.OnServerChanged;
            browse.Click += server.OnBrowse;
            refresh.Click += server.OnRefresh;
            _ = server.RefreshAsync();
            return page;
        }

        /// <summary>
        /// Builds the Icarus page: a prospect picker with a refresh button, a difficulty picker
        /// filled from IcarusProspects.Difficulties, and three option rows. The rows are created
        /// through IcarusProspectsSection.AddRow, not here.
        /// </summary>
        FrameworkElement IcarusControls(Game game)
        {
            var page = new StackPanel();
            // One parsed template is shared by every picker this method creates.
            var pickerTemplate = (ControlTemplate)XamlReader.Parse(LootPickerTemplate);
            var prospects = Picker("Local Icarus prospect", 215);
            var refresh = CreateActionButton("Refresh prospects");
            var pickers = new WrapPanel { Margin = new Thickness(7, 4, 0, 4) };
            pickers.Children.Add(prospects); pickers.Children.Add(refresh);
            page.Children.Add(pickers);
            var message = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 4, 6) };
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            var rows = new List<Action>();
            // The difficulty picker is not added to the page here; it is handed to the section
            // through its level field.
            var level = Picker("Prospect difficulty", 88);
            foreach (var difficulty in IcarusProspects.Difficulties) level.Items.Add(difficulty);
            var icarus = new IcarusProspectsSection { owner = this, pickerTemplate = pickerTemplate, prospects = prospects, refresh = refresh, rows = rows, level = level, message = message, panel = page };
            // This local function is called above its declaration. That compiles only while
            // pickerTemplate is assigned before the first call, so that assignment must stay ahead of
            // those calls.
            ComboBox Picker(string name, double width)
            {
                var picker = new ComboBox { Width = width, Height = 27, FontSize = 11, Foreground = Foreground, Template = pickerTemplate };
                SetAccessibleName(picker, name);
                return picker;
            }
            // Forwards each row definition to the section, which holds the page as its panel field
            // and the rows list for its callbacks.
            void option(string key, string title, string description) => icarus.AddRow(key, title, description);
            option("Difficulty", "Prospect difficulty", "Difficulty for this prospect");
            option("NoRespawns", "Allow self-respawns", "Allow revival in this prospect; switch off to restore its original rule.");
            option("Arachnophobia", "Disable spider spawns", "Arachnophobia mode for this prospect");
            // The feedback text is added only after the three AddRow calls.
            page.Children.Add(message);
            level.SelectionChanged += icarus.OnLevelChanged;
            prospects.SelectionChanged += icarus.OnProspectChanged;
            refresh.Click += icarus.OnRefresh;
            // Handlers are attached first, then the refresh is started without being awaited, and
            // the page is returned at once.
            _ = icarus.RefreshAsync(); return page;
        }
    }
}
