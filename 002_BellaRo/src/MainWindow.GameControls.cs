/*
 * Builds and runs WPF panels that change game settings and save values. A loot section edits saved
 * worlds, or sends a live override to a running game. Bonus sections add an amount to a chosen
 * save slot, and a live percentage section sends values to a running game. Modifier, local effect
 * and inventory panels write switches and requests. Section classes keep their controls as fields,
 * which builder methods on MainWindow fill and wire to handlers. Slow reads and writes go through
 * Task.Run while a busy or writing flag disables the controls; a finally clears the flag and
 * redraws. Two panels poll on a DispatcherTimer that runs only between their Loaded and Unloaded
 * events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BellaRo
{
    public partial class MainWindow : Window
    {
        private sealed partial class LootSection
        {
            /// <summary>
            /// Makes a combo box that takes its font and foreground from the owner window and uses
            /// the shared pickerTemplate, so both loot pickers look alike. The name becomes the
            /// accessible name that screen readers announce.
            /// </summary>
            internal ComboBox CreatePicker(string name, double width)
            {
                ComboBox result = new ComboBox();
                result.Width = width;
                result.Height = 28.0;
                result.FontSize = 12.0;
                result.FontFamily = owner.FontFamily;
                result.Foreground = owner.Foreground;
                result.Template = pickerTemplate;
                // Capping the drop-down height makes a long world list scroll instead of growing
                // past the window.
                result.MaxDropDownHeight = 240.0;

                // Set as ItemContainerStyle, this style also reaches items added later, such as
                // those RefreshWorldsAsync creates on each refresh.
                Style itemStyle = new Style(typeof(ComboBoxItem));
                itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, owner.Foreground));
                itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, MainWindow.Paint("#242735")));
                itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8.0, 4.0, 8.0, 4.0)));
                result.ItemContainerStyle = itemStyle;
                MainWindow.SetAccessibleName(result, name);
                return result;
            }

            /// <summary>
            /// Adds the label and then the switch to the parent, in that order, so the On/Off text
            /// sits to the left of the switch. The caller keeps the label so UpdateControls can
            /// rewrite its text.
            /// </summary>
            internal CheckBox AddSwitch(string name, StackPanel parent, TextBlock label)
            {
                label.Margin = new Thickness(8.0, 0.0, 3.0, 0.0);
                label.VerticalAlignment = VerticalAlignment.Center;

                // The switch look comes from the window's "Switch" resource, the same style the
                // other panels in this file use.
                CheckBox result = new CheckBox
                {
                    Style = (Style)owner.Resources["Switch"]
                };
                MainWindow.SetAccessibleName(result, name);
                parent.Children.Add(label);
                parent.Children.Add(result);
                return result;
            }

            /// <summary>
            /// Adds a small right-aligned button that opens the profile for this section's game
            /// through owner.ShowProfile. A null profile adds nothing.
            /// </summary>
            internal void AddDetailsButton(GameProfile option)
            {
                if (option == null)
                {
                    return;
                }

                Button details = new Button
                {
                    Content = "Test details"
                };
                details.HorizontalAlignment = HorizontalAlignment.Right;
                // The negative top margin pulls the button up toward the row it belongs to.
                details.Margin = new Thickness(0.0, -4.0, 4.0, 3.0);
                details.Padding = new Thickness(5.0, 0.0, 5.0, 0.0);
                details.FontSize = 11.0;
                MainWindow.SetAccessibleName(details, option.Title + " test details");
                // The delegate captures option and reads the game field when clicked.
                details.Click += delegate (object _, RoutedEventArgs __)
                {
                    owner.ShowProfile(game, option);
                };
                panel.Children.Add(details);
            }

            /// <summary>
            /// Worlds ride in each item's Tag. The placeholder item has no Tag, so selecting it
            /// gives null, the same as no selection.
            /// </summary>
            internal LootWorld? SelectedWorld()
            {
                return (worldPicker.SelectedItem as ComboBoxItem)?.Tag as LootWorld;
            }

            /// <summary>
            /// Percentage items carry a boxed int in Tag, which the as int? cast unboxes. No
            /// selection, or an item without an int tag, gives null.
            /// </summary>
            internal int? SelectedPercent()
            {
                return (percent.SelectedItem as ComboBoxItem)?.Tag as int?;
            }

            /// <summary>
            /// Recomputes every switch, label, enabled flag and visibility from the selected world
            /// and the busy, gameOpen and liveState fields, without touching either picker's
            /// selection. Example: game closed, selected world with an OriginalPercent; on is true,
            /// the loot label reads On, and the percentage picker and switch are enabled unless
            /// busy.
            /// </summary>
            internal void UpdateControls()
            {
                LootWorld? selected = SelectedWorld();
                bool active = selected != null && !busy;
                // The == true comparison turns a null liveState into false rather than a null
                // bool.
                bool liveMatches = selected != null && liveState?.Matches(selected) == true;
                // With the game open, the loot switch shows whether the live override is active,
                // but only for the world the game has loaded. With it closed, it shows whether the
                // saved world carries an OriginalPercent.
                bool on = gameOpen
                    ? liveMatches && liveState.Active
                    : selected?.OriginalPercent != null;
                // The death switch depends only on OriginalDropNothing, whether or not the game is
                // open.
                bool hasLiveValue = selected?.OriginalDropNothing != null;
                permadeath.Visibility = selected?.PermanentDeath == true ? Visibility.Visible : Visibility.Collapsed;
                lootSwitch.IsChecked = on;
                deathSwitch.IsChecked = hasLiveValue;
                lootLabel.Text = selected == null ? "—" : on ? "On" : "Off";
                deathLabel.Text = selected == null ? "—" : hasLiveValue ? "On" : "Off";
                // After a failed refresh the list is empty, so the picker is disabled even when
                // not busy.
                worldPicker.IsEnabled = !busy && worldPicker.Items.Count != 0;
                refresh.IsEnabled = !busy;
                // With the game open the percentage can change only live, so it is locked unless
                // the loaded world is the one selected.
                percent.IsEnabled = active && (!gameOpen || liveMatches);
                // Drop nothing on death is a file change only, so its switch is locked while the
                // game runs.
                deathSwitch.IsEnabled = active && !gameOpen;
                // Turning loot off needs no percentage, but turning it on does. So a switch that
                // is already on stays enabled even with no percentage chosen.
                lootSwitch.IsEnabled = active && (!gameOpen || liveMatches) && (on || SelectedPercent() != null);
                // Apply shows only while loot is on and the picked percentage differs from the one
                // in force: the live percent with the game open, the saved Percent otherwise.
                // Example: saved 200 with the picker on 300 shows Apply; picking 200 again hides
                // it.
                apply.Visibility = on && SelectedPercent() != (gameOpen ? liveState?.Percent : selected?.Percent)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Apply stays disabled without a chosen percentage, because ApplyAsync would
                // refuse it anyway.
                apply.IsEnabled = active && (!gameOpen || liveMatches) && SelectedPercent() != null;
            }

            /// <summary>
            /// Moves the percentage picker to the value now in force and rewrites the tooltip and
            /// message for the selected world. Then UpdateControls runs, so every caller gets a
            /// full redraw.
            /// </summary>
            internal void ShowSelected()
            {
                LootWorld? selected = SelectedWorld();
                bool liveMatches = selected != null && liveState?.Matches(selected) == true;
                // Picks the live percent when the loaded world's override is active, the saved
                // Percent when the world has an OriginalPercent, else 200 as a starting
                // suggestion. If no item's Tag equals that value, the picker is left with no
                // selection.
                int desired = gameOpen && liveMatches && liveState.Active
                    ? liveState.Percent
                    : selected?.OriginalPercent != null ? selected.Percent : 200;
                // Equals compares the boxed int tag by value, so a fresh int matches the item
                // built in LootAbundanceControl.
                percent.SelectedItem = percent.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault((ComboBoxItem i) => Equals(i.Tag, desired));

                if (selected != null)
                {
                    worldPicker.ToolTip = selected.FilePath;
                    // DropNothing picks which death rule the saved-world message names.
                    string death = selected.DropNothing ? "nothing" : "world’s drop rule";
                    // Three messages: the selected world is loaded live, the game is open with
                    // another world, or the game is closed and the file values are shown.
                    message.Text = gameOpen
                        ? liveMatches
                            ? $"Active local world. Current live loot: {liveState!.Percent}%. Changes affect newly generated loot only; the saved world setting stays {selected.Percent}%. Drop nothing on death requires closing the game."
                            : "Load this saved world through Play with local mods to change loot live. Drop nothing on death requires closing the game."
                        : $"Saved loot: {selected.Percent}%. Death drops: {death}. File changes take effect when you next load this world.";
                }
                else
                {
                    worldPicker.ToolTip = "Choose a saved world";
                    // After a successful refresh the placeholder is always in the list. The check
                    // therefore looks for any item tagged with a LootWorld to tell an empty list
                    // from an unchosen one.
                    message.Text = worldPicker.Items.OfType<ComboBoxItem>().Any((ComboBoxItem i) => i.Tag is LootWorld)
                        ? "Choose the saved world to change."
                        : "No local saved worlds found. Create a world, then refresh.";
                }
                UpdateControls();
            }

            /// <summary>
            /// Rebuilds the world list off the UI thread and keeps the previous selection by file
            /// path. A call while busy is ignored. busy stays true while items are cleared and
            /// re-added, so OnWorldChanged ignores the SelectionChanged events this raises.
            /// </summary>
            internal async Task RefreshWorldsAsync()
            {
                if (busy)
                {
                    return;
                }

                // The path is taken before the list is cleared, since clearing loses the
                // selection.
                string? previous = SelectedWorld()?.FilePath;
                // busy is set before the first UpdateControls so the picker, switches and buttons
                // lock during the read.
                busy = true;
                UpdateControls();
                message.Text = "Reading saved worlds…";
                try
                {
                    (IReadOnlyList<LootWorld> worlds, bool running, LiveLootState? live) = await Task.Run(() => (LootAbundance.FindWorlds(), LootAbundance.IsGameRunning(), SevenDaysLiveLoot.Read()));
                    // The three reads ran together on a worker thread. After the await the code is
                    // back on the UI thread, where these fields and the list can be changed.
                    gameOpen = running;
                    liveState = live;
                    worldPicker.Items.Clear();
                    // The placeholder is disabled so it can't be clicked in the list. It is still
                    // selected by code when no world should be chosen.
                    ComboBoxItem placeholder = new ComboBoxItem
                    {
                        Content = worlds.Count == 0 ? "No saved worlds" : "Choose a world…",
                        IsEnabled = false
                    };
                    worldPicker.Items.Add(placeholder);
                    foreach (LootWorld world in worlds)
                    {
                        // A name shared by more than one world, ignoring case, gets the name of
                        // the save file's grandparent folder added. For a file at
                        // ...\Region\Save\file, the title becomes "Name · Region".
                        string title = worlds.Count(w => w.Name.Equals(world.Name, StringComparison.OrdinalIgnoreCase)) > 1
                            ? world.Name + " · " + Directory.GetParent(world.FilePath)?.Parent?.Name
                            : world.Name;
                        ComboBoxItem option = new ComboBoxItem
                        {
                            Content = title,
                            ToolTip = world.FilePath,
                            Tag = world
                        };
                        worldPicker.Items.Add(option);
                    }
                    // The earlier world is found again by path, ignoring case. A null previous
                    // matches nothing.
                    ComboBoxItem? restore = worldPicker.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault((ComboBoxItem i) => i.Tag is LootWorld w && w.FilePath.Equals(previous, StringComparison.OrdinalIgnoreCase));
                    // With no earlier match, a single world is chosen for the user at index 1,
                    // just after the placeholder. With zero or several worlds the placeholder
                    // stays selected.
                    worldPicker.SelectedItem = restore ?? (worlds.Count == 1 ? worldPicker.Items[1] : placeholder);
                    // Needed here because OnWorldChanged skipped the selection events while busy
                    // was set.
                    ShowSelected();
                }
                catch (Exception ex) when (MainWindow.IsSettingsError(ex))
                {
                    // Emptying the list makes UpdateControls disable the picker, and the error
                    // text replaces the progress message. Exceptions that IsSettingsError rejects
                    // are not caught and reach the awaiting caller.
                    worldPicker.Items.Clear();
                    message.Text = ex.Message;
                }
                finally
                {
                    // The finally clears busy on success, on a caught error, and when an exception
                    // passes through.
                    busy = false;
                    UpdateControls();
                }
            }

            /// <summary>
            /// Applies a file change to the selected world off the UI thread. change performs the
            /// write and returns the updated world; confirmation builds the success text from that
            /// world. The updated world replaces the item's Tag, so later reads of SelectedWorld
            /// see the new values.
            /// </summary>
            internal async Task WriteWorldAsync(Func<LootWorld, LootWorld> change, Func<LootWorld, string> confirmation)
            {
                // target is captured here, so the worker writes the world that was selected when
                // the call began. A busy section or no selected world only redraws the controls.
                if (busy || SelectedWorld() is not LootWorld target)
                {
                    UpdateControls();
                    return;
                }

                busy = true;
                UpdateControls();
                try
                {
                    LootWorld updated = await Task.Run(() =>
                    {
                        // The running check repeats on the worker right before the write. A game
                        // started after the last poll still stops the change before change is
                        // called.
                        if (LootAbundance.IsGameRunning())
                        {
                            throw new InvalidOperationException("Close 7 Days to Die, then apply the change to this world.");
                        }
                        return change(target);
                    });
                    ((ComboBoxItem)worldPicker.SelectedItem).Tag = updated;
                    // The worker has just seen that the game is not running, so gameOpen is
                    // updated without waiting for the next tick.
                    gameOpen = false;
                    ShowSelected();
                    // This is set after ShowSelected, which overwrites message.Text.
                    message.Text = updated.Name + " · " + confirmation(updated);
                }
                catch (Exception ex) when (MainWindow.IsSettingsError(ex))
                {
                    message.Text = ex.Message;
                }
                finally
                {
                    busy = false;
                    UpdateControls();
                }
            }

            /// <summary>
            /// Chooses the path by whether the game is running when called. Running sends a live
            /// override through SevenDaysLiveLoot.Send; closed writes the world file through
            /// WriteWorldAsync. enable false turns the override off, or restores the original
            /// abundance in the file.
            /// </summary>
            internal async Task ApplyAsync(bool enable)
            {
                if (LootAbundance.IsGameRunning())
                {
                    if (busy || SelectedWorld() is not LootWorld target)
                    {
                        UpdateControls();
                        return;
                    }
                    if (enable && SelectedPercent() is not int)
                    {
                        UpdateControls();
                        message.Text = "Choose a loot percentage.";
                        return;
                    }

                    // A null amount tells Send to turn the live override off.
                    int? selectedAmount = enable ? SelectedPercent() : null;
                    busy = true;
                    UpdateControls();
                    try
                    {
                        // Send's result replaces liveState directly, so the switch and message
                        // show what the game reported back.
                        liveState = await Task.Run(() => SevenDaysLiveLoot.Send(target, selectedAmount));
                        gameOpen = true;
                        // An active override names the live percent and the unchanged saved one.
                        // An inactive one names the percent the game went back to.
                        message.Text = liveState.Active
                            ? $"Live loot is {liveState.Percent}% for newly generated loot. The saved world setting remains {target.Percent}%."
                            : $"Live loot override off. The game resumed its {liveState.Percent}% setting.";
                    }
                    catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is InvalidDataException || ex is TimeoutException || ex is UnauthorizedAccessException)
                    {
                        message.Text = ex.Message;
                        // After a failure, the live state is read again so the switch is redrawn
                        // from what the game now reports.
                        liveState = SevenDaysLiveLoot.Read();
                    }
                    finally
                    {
                        busy = false;
                        UpdateControls();
                    }
                    // Returning here keeps the file-writing path below from also running for a
                    // running game.
                    return;
                }

                if (!enable)
                {
                    // With the game closed, switching off restores the world's original abundance
                    // through LootAbundance.Restore.
                    await WriteWorldAsync(LootAbundance.Restore, (LootWorld w) => $"Original loot abundance restored to {w.Percent}%.");
                    return;
                }

                // Checked again here because ApplyAsync can be reached from the switch as well as
                // from Apply.
                if (SelectedPercent() is not int value)
                {
                    UpdateControls();
                    message.Text = "Choose a loot percentage.";
                    return;
                }
                // value is captured by the lambda, so the worker writes the percentage read on the
                // UI thread.
                await WriteWorldAsync((LootWorld w) => LootAbundance.Apply(w, value), (LootWorld w) => $"Loot abundance set to {w.Percent}% for the next load.");
            }

            internal void OnWorldChanged(object sender, SelectionChangedEventArgs e)
            {
                // Clearing and refilling the list during a refresh raises SelectionChanged. Those
                // events are skipped because RefreshWorldsAsync calls ShowSelected itself once the list is rebuilt.
                if (!busy)
                {
                    ShowSelected();
                }
            }

            /// <summary>
            /// Choosing a percentage writes nothing; it only changes whether Apply is shown and
            /// enabled.
            /// </summary>
            internal void OnPercentChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdateControls();
            }

            /// <summary>
            /// Event handlers must return void, so the async work is awaited inside one.
            /// </summary>
            internal async void OnApply(object sender, RoutedEventArgs e)
            {
                await ApplyAsync(true);
            }

            /// <summary>
            /// Click has already flipped IsChecked, so its new value is the state asked for. If the
            /// request fails or is refused, UpdateControls puts the switch back to the stored
            /// state.
            /// </summary>
            internal async void OnLootToggle(object sender, RoutedEventArgs e)
            {
                await ApplyAsync(lootSwitch.IsChecked == true);
            }

            /// <summary>
            /// Like the loot switch, IsChecked already holds the requested state. WriteWorldAsync
            /// refuses the change while the game runs.
            /// </summary>
            internal async void OnDeathToggle(object sender, RoutedEventArgs e)
            {
                if (deathSwitch.IsChecked == true)
                {
                    await WriteWorldAsync(LootAbundance.ApplyDropNothing, (LootWorld _) => "Drop nothing on death is set for the next load.");
                }
                else
                {
                    await WriteWorldAsync(LootAbundance.RestoreDropNothing, (LootWorld _) => "Original death-drop setting restored.");
                }
            }

            /// <summary>
            /// Refresh goes through RefreshWorldsAsync, whose busy check ignores clicks during a
            /// read.
            /// </summary>
            internal async void OnRefresh(object sender, RoutedEventArgs e)
            {
                await RefreshWorldsAsync();
            }

            /// <summary>
            /// Skips polling while a read or write is running, so a poll can't overwrite gameOpen
            /// or liveState mid-change.
            /// </summary>
            internal void OnTick(object sender, EventArgs e)
            {
                if (busy)
                {
                    return;
                }

                bool running = LootAbundance.IsGameRunning();
                // The live state is read only while the game runs; otherwise liveState becomes
                // null.
                LiveLootState? live = running ? SevenDaysLiveLoot.Read() : null;
                // Polling runs every tick, but the selection and message are rebuilt only when the
                // running flag or the live state differs by Equals. ShowSelected resets the percentage
                // picker, so rebuilding on every tick would discard a percentage the user chose
                // but has not applied.
                bool changed = running != gameOpen || !Equals(live, liveState);
                // The fields are stored on every tick, even when nothing changed.
                gameOpen = running;
                liveState = live;
                if (changed)
                {
                    ShowSelected();
                }
            }

            /// <summary>
            /// The timer restarts every time the panel is shown, but the world list is read only on
            /// the first load. After that, the Refresh button reloads it.
            /// </summary>
            internal async void OnPanelLoaded(object sender, RoutedEventArgs e)
            {
                liveTimer.Start();
                if (populated)
                {
                    return;
                }
                populated = true;
                await RefreshWorldsAsync();
            }

            /// <summary>
            /// Stopping the timer keeps a hidden panel from polling the game.
            /// </summary>
            internal void OnPanelUnloaded(object sender, RoutedEventArgs e)
            {
                liveTimer.Stop();
            }
        }
        /// <summary>
        /// Binds a BonusSection to the training save functions. Reads and writes pass through
        /// TrainingBonus to become BonusState values, slots are labelled by file name without
        /// extension, and MaxBonus caps the amount.
        /// </summary>
        private FrameworkElement DragonwildsControls() => BonusControls(new BonusSection
        {
            find = DragonwildsTraining.Find,
            read = path => TrainingBonus(DragonwildsTraining.Read(path)),
            write = (path, bonus) => TrainingBonus(DragonwildsTraining.Set(path, bonus)),
            slotLabel = Path.GetFileNameWithoutExtension,
            max = DragonwildsTraining.MaxBonus,
            units = "experience"
        }, "Dragonwilds character", "Training bonus", "Experience added to the skills this character has trained · switch off to remove it");

        /// <summary>
        /// Binds a BonusSection to the wallet save functions. With max at int.MaxValue, the amount
        /// box's nine-character limit is what bounds typed credits, at 999,999,999.
        /// </summary>
        private FrameworkElement MoonControls() => BonusControls(new BonusSection
        {
            find = MoonWallet.Find,
            read = path => WalletBonus(MoonWallet.Read(path)),
            write = (path, bonus) => WalletBonus(MoonWallet.Set(path, bonus)),
            slotLabel = Path.GetFileNameWithoutExtension,
            max = int.MaxValue,
            units = "credits"
        }, "Team save", "Credit bonus", "Credits added to the saved team balance · switch off to remove them");

        /// <summary>
        /// Builds the slot picker, the amount box, Apply and the switch of a bonus panel, hooks
        /// them to the panel and starts its first listing.
        /// </summary>
        private FrameworkElement BonusControls(BonusSection bonus, string slotName, string title, string description)
        {
            // The page stacks the slot picker row, the bonus row and the feedback text, in that
            // order.
            var page = new StackPanel();
            bonus.slotPicker = new ComboBox { MinWidth = 170, MaxWidth = 290, MinHeight = 26 };
            SetAccessibleName(bonus.slotPicker, slotName);
            bonus.refresh = new Button { Content = "Refresh", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            var picker = new WrapPanel { Margin = new Thickness(7, 4, 2, 5) };
            picker.Children.Add(bonus.slotPicker);
            picker.Children.Add(bonus.refresh);
            page.Children.Add(picker);
            // Nine digits top out at 999,999,999, below int.MaxValue, so a typed amount can't
            // overflow int.TryParse. TryReadAmount still bounds it by max.
            bonus.amount = new TextBox { Width = 80, Height = 26, MaxLength = 9, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80"), CaretBrush = System.Windows.Media.Brushes.White };
            // The accessible name joins the title and units, for example "Credit bonus in
            // credits".
            SetAccessibleName(bonus.amount, title + " in " + bonus.units);
            bonus.apply = new Button { Content = "Apply", FontSize = 11, Margin = new Thickness(5, 0, 0, 0) };
            bonus.state = Text("Off", 11, Muted);
            bonus.state.Margin = new Thickness(6, 0, 4, 0);
            bonus.state.VerticalAlignment = VerticalAlignment.Center;
            bonus.toggle = new CheckBox { Style = (Style)Resources["Switch"] };
            SetAccessibleName(bonus.toggle, title);
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            controls.Children.Add(bonus.amount);
            controls.Children.Add(bonus.apply);
            controls.Children.Add(bonus.state);
            controls.Children.Add(bonus.toggle);
            page.Children.Add(Row("\uE7B8", title, description, controls));
            bonus.feedback = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(7, 1, 3, 5) };
            // A polite live setting lets screen readers announce each new feedback message without
            // interrupting.
            System.Windows.Automation.AutomationProperties.SetLiveSetting(bonus.feedback, System.Windows.Automation.AutomationLiveSetting.Polite);
            page.Children.Add(bonus.feedback);
            // Handlers are attached only after every control field is assigned, since each handler
            // reads several of them.
            bonus.slotPicker.SelectionChanged += bonus.OnSlotChanged;
            bonus.refresh.Click += bonus.OnRefresh;
            bonus.amount.TextChanged += bonus.OnAmountChanged;
            bonus.amount.KeyDown += bonus.OnAmountKeyDown;
            bonus.apply.Click += bonus.OnApply;
            bonus.toggle.Click += bonus.OnToggle;
            // The first listing starts without being awaited, so the page is returned at once and
            // fills in when the slots are read.
            _ = bonus.RefreshSlotsAsync();
            return page;
        }

        /// <summary>
        /// Holds one bonus panel's controls and the functions that tie it to a save format. find
        /// lists slot paths, read loads a slot, and write sets a bonus in it, each on a worker
        /// thread. busy lets only one listing, load or write run at a time.
        /// </summary>
        private sealed class BonusSection
        {
            public ComboBox slotPicker = null!;

            public TextBox amount = null!;

            /// <summary>
            /// Upper bound for TryReadAmount and for the range shown in the error message.
            /// </summary>
            public int max;

            /// <summary>
            /// The state last read or written for the selected slot. It is null while loading,
            /// after a failed load, or with no slot chosen, and then the amount box, Apply and the
            /// switch are disabled.
            /// </summary>
            public BonusState? wallet;

            public CheckBox toggle = null!;

            public TextBlock state = null!;

            public bool busy;

            public Button refresh = null!;

            public Button apply = null!;

            public TextBlock feedback = null!;

            public Func<string, BonusState> read = null!;

            public Func<string[]> find = null!;

            /// <summary>
            /// Turns a slot path into the text shown in the picker; the full path stays in Tag and
            /// the tooltip.
            /// </summary>
            public Func<string, string> slotLabel = null!;

            /// <summary>
            /// Shown after the amount in messages and in the amount box's accessible name.
            /// </summary>
            public string units = string.Empty;

            public Func<string, int, BonusState> write = null!;

            /// <summary>
            /// Slot paths are stored in each item's Tag, so no selection gives null.
            /// </summary>
            internal string? SelectedSlot()
            {
                return (slotPicker.SelectedItem as ComboBoxItem)?.Tag as string;
            }

            /// <summary>
            /// NumberStyles.None accepts digits only, with no sign, spaces or separators, so
            /// "10,000" and "-5" both fail. The value must be from 1 to max; switching off never
            /// calls this.
            /// </summary>
            internal bool TryReadAmount(out int value)
            {
                return int.TryParse(amount.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.CurrentCulture, out value)
                    && value >= 1
                    && value <= max;
            }

            /// <summary>
            /// Redraws the panel from wallet and busy. The bonus counts as on when the loaded
            /// amount is above zero; a null wallet makes that comparison false.
            /// </summary>
            internal void UpdateControls()
            {
                bool active = wallet?.Amount > 0;
                toggle.IsChecked = active;
                state.Text = active ? "On" : "Off";
                slotPicker.IsEnabled = !busy && slotPicker.Items.Count > 0;
                refresh.IsEnabled = !busy;
                bool editable = !busy && wallet != null;
                // One assignment chain enables or disables the amount box, switch and Apply
                // together.
                amount.IsEnabled = toggle.IsEnabled = apply.IsEnabled = editable;
                // Apply shows while the bonus is on and the typed amount can't be read or differs
                // from the stored one. Example: stored 5000, typed 6000 shows Apply; typed 5000
                // hides it.
                apply.Visibility = active && (!TryReadAmount(out int value) || value != wallet?.Amount)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            /// <summary>
            /// Reads the selected slot on a worker thread into wallet, then fills the amount box
            /// and shows the state's status text. Errors that IsSaveValueError accepts appear as
            /// feedback and leave wallet null.
            /// </summary>
            internal async Task LoadSelectedAsync()
            {
                string? path = SelectedSlot();
                // Clearing wallet first keeps editing disabled until this slot's read succeeds.
                wallet = null;
                busy = true;
                UpdateControls();
                try
                {
                    if (path == null)
                    {
                        feedback.Text = slotPicker.Items.Count == 0
                            ? "No local saves found. Save your game, then refresh."
                            : "Choose a save slot.";
                        // The return still runs the finally, which clears busy and redraws.
                        return;
                    }
                    wallet = await Task.Run(() => read(path));
                    // The amount box shows the current bonus, or 10000 as a suggestion when none
                    // is set. The "0" format has no group separators, so the text parses back
                    // under TryReadAmount's digits-only rule.
                    amount.Text = (wallet.Amount > 0m ? wallet.Amount : 10000m).ToString("0", System.Globalization.CultureInfo.CurrentCulture);
                    feedback.Text = wallet.Status;
                }
                catch (Exception ex) when (MainWindow.IsSaveValueError(ex))
                {
                    feedback.Text = ex.Message;
                }
                finally
                {
                    busy = false;
                    UpdateControls();
                }
            }

            /// <summary>
            /// Lists the slots through find and rebuilds the picker. Each item shows slotLabel's
            /// text and keeps the full path in Tag and the tooltip. The earlier slot is kept, or a
            /// lone slot is chosen, and then the selection is loaded. busy stays set while
            /// rebuilding, so OnSlotChanged doesn't start its own load.
            /// </summary>
            internal async Task RefreshSlotsAsync()
            {
                if (busy)
                {
                    return;
                }
                busy = true;
                UpdateControls();
                string? previous = SelectedSlot();
                try
                {
                    string[] slots = await Task.Run(find);
                    slotPicker.Items.Clear();
                    foreach (string slot in slots)
                    {
                        slotPicker.Items.Add(new ComboBoxItem
                        {
                            Content = slotLabel(slot),
                            Tag = slot,
                            ToolTip = slot
                        });
                    }
                    // The earlier slot is matched by exact path; a null previous matches nothing
                    // and leaves no selection.
                    slotPicker.SelectedItem = slotPicker.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault((ComboBoxItem item) => Equals(item.Tag, previous));
                    // A single slot is chosen automatically when the earlier one is gone.
                    if (slotPicker.SelectedItem == null && slotPicker.Items.Count == 1)
                    {
                        slotPicker.SelectedIndex = 0;
                    }
                }
                catch (Exception ex) when (MainWindow.IsSaveValueError(ex))
                {
                    // If find fails, the list is left as it was, wallet is cleared so editing
                    // locks, and no load follows.
                    wallet = null;
                    feedback.Text = ex.Message;
                    busy = false;
                    UpdateControls();
                    return;
                }
                // busy is released before the load because LoadSelectedAsync sets and clears it
                // itself.
                busy = false;
                await LoadSelectedAsync();
            }

            /// <summary>
            /// on writes the typed amount; off writes 0 through the same write function. The
            /// returned state replaces wallet, and its status text becomes the feedback.
            /// </summary>
            internal async Task ApplyAsync(bool on)
            {
                if (busy || wallet == null || SelectedSlot() is not { } path)
                {
                    return;
                }

                int value = 0;
                // The amount is read only when switching on; switching off sends the 0 already in
                // value.
                if (on && !TryReadAmount(out value))
                {
                    feedback.Text = $"Enter a whole number from 1 to {max:N0} {units}.";
                    // A refused amount changes nothing, and UpdateControls resets the switch that
                    // the click flipped.
                    UpdateControls();
                    return;
                }

                busy = true;
                UpdateControls();
                try
                {
                    wallet = await Task.Run(() => write(path, value));
                    feedback.Text = wallet.Status;
                }
                catch (Exception ex) when (MainWindow.IsSaveValueError(ex))
                {
                    feedback.Text = ex.Message;
                }
                finally
                {
                    busy = false;
                    UpdateControls();
                }
            }
            /// <summary>
            /// Selection changes made during a listing are ignored, since RefreshSlotsAsync loads
            /// the slot itself.
            /// </summary>
            internal async void OnSlotChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!busy)
                {
                    await LoadSelectedAsync();
                }
            }

            internal async void OnRefresh(object sender, RoutedEventArgs e)
            {
                await RefreshSlotsAsync();
            }

            /// <summary>
            /// Typing only changes whether Apply is shown.
            /// </summary>
            internal void OnAmountChanged(object sender, TextChangedEventArgs e)
            {
                UpdateControls();
            }

            /// <summary>
            /// Enter applies only while the bonus is already on, the same case in which Apply is
            /// shown. Handled stops the key from going further.
            /// </summary>
            internal async void OnAmountKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Enter || !(wallet?.Amount > 0))
                {
                    return;
                }
                e.Handled = true;
                await ApplyAsync(true);
            }

            internal async void OnApply(object sender, RoutedEventArgs e)
            {
                await ApplyAsync(true);
            }

            /// <summary>
            /// Click has already flipped IsChecked, so it holds the requested state.
            /// </summary>
            internal async void OnToggle(object sender, RoutedEventArgs e)
            {
                await ApplyAsync(toggle.IsChecked == true);
            }
        }
        private FrameworkElement MooseMinersControls()
        {
            // The amount box starts at "100", a value TryReadPercent accepts, so Apply starts
            // enabled.
            var page = new StackPanel();
            var live = new MooseMinersSection
            {
                amount = new TextBox { Width = 60, Height = 26, MaxLength = 5, Text = "100", TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                    Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80"), CaretBrush = System.Windows.Media.Brushes.White },
                connect = CreateActionButton("Connect"),
                normal = CreateActionButton("Normal"),
                apply = CreateActionButton("Apply"),
                feedback = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(7, 1, 3, 5) }
            };
            // The accessible name states the range and step that TryReadPercent enforces.
            SetAccessibleName(live.amount, "Percentage, 0 to 100 in steps of 0.1");
            System.Windows.Automation.AutomationProperties.SetLiveSetting(live.feedback, System.Windows.Automation.AutomationLiveSetting.Polite);
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            controls.Children.Add(live.connect);
            controls.Children.Add(live.amount);
            controls.Children.Add(live.apply);
            controls.Children.Add(live.normal);
            // Controls run left to right: Connect, the amount box, Apply, then Normal.
            page.Children.Add(Row("\uE7B8", "Live percentage", "0–100% · sent to the running game · Normal returns the game's own value", controls));
            page.Children.Add(live.feedback);
            live.amount.TextChanged += live.OnAmountChanged;
            live.connect.Click += live.OnConnect;
            live.normal.Click += live.OnNormal;
            live.apply.Click += live.OnApply;
            // The first UpdateControls sets Apply's enabled state from the starting text.
            live.UpdateControls();
            return page;
        }

        private sealed partial class MooseMinersSection
        {
            /// <summary>
            /// Connect and Normal pass their calls straight to SendAsync, each with its own success
            /// text.
            /// </summary>
            internal async void OnConnect(object sender, RoutedEventArgs e) => await SendAsync(MooseMiners.Connect, "Connected to Moose Miners.");

            internal async void OnNormal(object sender, RoutedEventArgs e) => await SendAsync(MooseMiners.Normal, "Moose Miners is back to its own value.");

            internal async void OnApply(object sender, RoutedEventArgs e)
            {
                // The parsed percent is captured once, so the message shows the same value that is
                // sent. Text that fails to parse sends nothing.
                if (TryReadPercent(out decimal percent)) await SendAsync(() => MooseMiners.SetPercent(percent), $"Sent {percent}% to Moose Miners.");
            }
        }

        private sealed partial class MooseMinersSection
        {
            public TextBox amount = null!;

            public Button normal = null!;

            public Button connect = null!;

            public bool busy;

            public Button apply = null!;

            public TextBlock feedback = null!;

            /// <summary>
            /// Accepts digits and a decimal point in the current culture, but no sign or group
            /// separators. The value must be 0 to 100 with at most one decimal place. For example,
            /// 12.5 passes, while 12.55 fails because rounding to one place gives 12.6.
            /// </summary>
            internal bool TryReadPercent(out decimal percent)
            {
                return decimal.TryParse(amount.Text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.CurrentCulture, out percent)
                    && percent >= 0.0m && percent <= 100.0m && decimal.Round(percent, 1) == percent;
            }

            /// <summary>
            /// Apply also requires readable text; the other controls depend on busy only.
            /// </summary>
            internal void UpdateControls()
            {
                bool enabled = !busy;
                normal.IsEnabled = connect.IsEnabled = amount.IsEnabled = enabled;
                apply.IsEnabled = enabled && TryReadPercent(out _);
            }

            /// <summary>
            /// Runs one call on a worker thread, with busy ignoring overlapping sends. The progress
            /// text shows first and is replaced by the success text or the caught exception's
            /// message. Only the listed exception types become feedback.
            /// </summary>
            internal async Task SendAsync(Action action, string success)
            {
                if (busy)
                {
                    return;
                }
                busy = true;
                UpdateControls();
                feedback.Text = "Connecting to Moose Miners…";
                try
                {
                    await Task.Run(action);
                    feedback.Text = success;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException || ex is TimeoutException)
                {
                    feedback.Text = ex.Message;
                }
                finally
                {
                    busy = false;
                    UpdateControls();
                }
            }

            /// <summary>
            /// Typing only changes whether Apply is enabled.
            /// </summary>
            internal void OnAmountChanged(object sender, TextChangedEventArgs e)
            {
                UpdateControls();
            }
        }

        /// <summary>
        /// Builds the world picker and the loot and death-drop switches of the loot panel and
        /// hooks them to it. The worlds are read when the panel is first shown.
        /// </summary>
        private FrameworkElement LootAbundanceControl(Game game, GameProfile profile)
        {
            // The picker template is parsed once and shared by both pickers through CreatePicker.
            var loot = new LootSection { owner = this, game = game, pickerTemplate = (ControlTemplate)Xaml.Parse(LootPickerTemplate) };
            loot.panel = new StackPanel { Margin = new Thickness(0, 0, 0, 7) };
            loot.worldPicker = loot.CreatePicker("7 Days to Die saved world", 230.0);
            loot.refresh = new Button { Content = "Refresh worlds", FontSize = 11, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(6, 0, 0, 0) };
            var picker = new WrapPanel { Margin = new Thickness(8, 4, 0, 4) };
            picker.Children.Add(loot.worldPicker);
            picker.Children.Add(loot.refresh);
            loot.panel.Children.Add(picker);
            loot.percent = loot.CreatePicker("Loot percentage", 80.0);
            // Each percentage item keeps a boxed int in Tag, which SelectedPercent unboxes and
            // ShowSelected matches.
            foreach (int value in LootAbundance.Supported)
            {
                loot.percent.Items.Add(new ComboBoxItem { Content = value + "%", Tag = value });
            }
            loot.apply = new Button { Content = "Apply", FontSize = 11, Padding = new Thickness(5, 2, 5, 2), Margin = new Thickness(4, 0, 0, 0) };
            var lootControls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            lootControls.Children.Add(loot.percent);
            lootControls.Children.Add(loot.apply);
            loot.lootLabel = Text("—", 11, Muted);
            // The loot switch and its label sit beside the percentage picker and Apply in one row.
            loot.lootSwitch = loot.AddSwitch(profile.Title, lootControls, loot.lootLabel);
            loot.panel.Children.Add(Row("\uE7B8", profile.Title, "Loot percentage · Live in a loaded local world, otherwise next load", lootControls));
            // The details button goes directly under the loot row.
            loot.AddDetailsButton(profile);
            var deathControls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            loot.deathLabel = Text("—", 11, Muted);
            loot.deathSwitch = loot.AddSwitch("Drop nothing on death", deathControls, loot.deathLabel);
            loot.panel.Children.Add(Row("\uE7B8", "Drop nothing on death", "Keep carried items when you die · Game closed · Next load", deathControls));
            // UpdateControls shows this note only for a selected world with permanent death.
            loot.permadeath = new TextBlock { Text = "This world uses permanent death. Dropping nothing does not change the death penalty.", Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 4, 3) };
            loot.panel.Children.Add(loot.permadeath);
            loot.message = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 3, 4, 6) };
            AutomationProperties.SetLiveSetting(loot.message, AutomationLiveSetting.Polite);
            loot.panel.Children.Add(loot.message);
            // Polls the running state and live loot every two seconds while the panel is shown.
            loot.liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            loot.worldPicker.SelectionChanged += loot.OnWorldChanged;
            loot.percent.SelectionChanged += loot.OnPercentChanged;
            loot.apply.Click += loot.OnApply;
            loot.lootSwitch.Click += loot.OnLootToggle;
            loot.deathSwitch.Click += loot.OnDeathToggle;
            loot.refresh.Click += loot.OnRefresh;
            loot.liveTimer.Tick += loot.OnTick;
            loot.panel.Loaded += loot.OnPanelLoaded;
            loot.panel.Unloaded += loot.OnPanelUnloaded;
            // With no world yet, the labels read "—" and only Refresh is enabled.
            loot.UpdateControls();
            return loot.panel;
        }

        private sealed partial class LootSection
        {
            /// <summary>
            /// Supplies the font, foreground and Switch style for new controls, and ShowProfile for
            /// the details button.
            /// </summary>
            public MainWindow owner = null!;

            public ControlTemplate pickerTemplate = null!;

            public Game game = null!;

            public StackPanel panel = null!;

            public ComboBox worldPicker = null!;

            public ComboBox percent = null!;

            public bool busy;

            /// <summary>
            /// Whether the game was running at the last refresh, poll or write.
            /// </summary>
            public bool gameOpen;

            /// <summary>
            /// Set on the first load so the worlds are read only once automatically.
            /// </summary>
            public bool populated;

            /// <summary>
            /// The live loot state read from the running game; null when the game is not running.
            /// </summary>
            public LiveLootState? liveState;

            public CheckBox lootSwitch = null!;

            public CheckBox deathSwitch = null!;

            public TextBlock lootLabel = null!;

            public TextBlock deathLabel = null!;

            public TextBlock message = null!;

            public TextBlock permadeath = null!;

            public Button refresh = null!;

            public Button apply = null!;

            public DispatcherTimer liveTimer = null!;
        }

        /// <summary>
        /// Holds one modifier option's switch, status text and optional speed controls. Refresh
        /// treats a non-null speed box as meaning apply, slower and faster are set too.
        /// </summary>
        private sealed class PlayerModifierState
        {
            public SevenDaysModifiers.Option option = null!;

            public Game game = null!;

            public TextBlock feedback = null!;

            public CheckBox toggle = null!;

            public TextBlock label = null!;

            /// <summary>
            /// The stored state, replaced only after a successful write.
            /// </summary>
            public SevenDaysModifiers.State state = null!;

            public TextBox? speed;

            public Button? apply;

            public Button? slower;

            public Button? faster;

            /// <summary>
            /// Set during a write, both to disable the controls and to ignore overlapping requests.
            /// </summary>
            public bool writing;

            /// <summary>
            /// Text that does not parse reads as 0, which SetEnabled refuses with its own message.
            /// </summary>
            internal bool TryReadSpeed(out double value)
            {
                // NumberStyles.Float allows a sign, a decimal point and an exponent. A null speed
                // box fails the parse.
                return double.TryParse(speed?.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
            }

            /// <summary>
            /// Redraws the switch and label from state, then, if there is a speed box, its buttons
            /// and Apply.
            /// </summary>
            internal void Refresh()
            {
                toggle.IsChecked = state.Enabled;
                label.Text = state.Enabled ? "On" : "Off";
                toggle.IsEnabled = !writing;
                if (speed == null)
                {
                    return;
                }
                speed.IsEnabled = slower!.IsEnabled = faster!.IsEnabled = apply!.IsEnabled = !writing;
                // Apply shows while speed is on and the typed multiplier differs from the active one.
                apply.Visibility = state.Enabled && (!TryReadSpeed(out double value) || value != state.Multiplier)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            /// <summary>
            /// Writes the on state with a multiplier: DefaultSpeed when there is no speed box, else
            /// the typed value. The out argument overwrites the default, so with a speed box the
            /// default is never sent.
            /// </summary>
            internal async Task SetAsync(bool enable)
            {
                if (writing)
                {
                    return;
                }
                double multiplier = SevenDaysModifiers.DefaultSpeed;
                if (speed != null)
                {
                    TryReadSpeed(out multiplier);
                }
                writing = true;
                Refresh();
                try
                {
                    // The state is read again after the change, so the switch shows what is stored.
                    (string text, SevenDaysModifiers.State current) = await Task.Run(() =>
                        (SevenDaysModifiers.SetEnabled(game.Folder, option.Id, enable, multiplier), SevenDaysModifiers.ReadState(option.Id)));
                    feedback.Text = text;
                    // state changes only on success. After a failure, Refresh resets the switch to
                    // the previous stored state.
                    state = current;
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    feedback.Text = ex.Message;
                }
                finally
                {
                    writing = false;
                    Refresh();
                }
            }

            /// <summary>
            /// Moves the typed multiplier one step, kept on the 0.25 grid within the allowed range.
            /// </summary>
            internal void Step(double steps)
            {
                // Uses the typed value, else the stored multiplier, else DefaultSpeed. Example:
                // typed 1.1 and one step up gives 1.1 / 0.25 = 4.4, plus 1 is 5.4, which rounds to
                // 5, so the result is 1.25.
                double value = TryReadSpeed(out double typed) ? typed : state.Multiplier ?? SevenDaysModifiers.DefaultSpeed;
                value = Math.Round(value / SevenDaysModifiers.SpeedStep + steps) * SevenDaysModifiers.SpeedStep;
                // The text is written in the current culture, the same culture TryReadSpeed reads.
                // Setting Text raises SpeedChanged, which redraws Apply.
                speed!.Text = Math.Clamp(value, SevenDaysModifiers.MinSpeed, SevenDaysModifiers.MaxSpeed).ToString(CultureInfo.CurrentCulture);
            }

            internal async void ToggleClicked(object sender, RoutedEventArgs e)
            {
                await SetAsync(toggle.IsChecked == true);
            }

            internal async void ApplyClicked(object sender, RoutedEventArgs e)
            {
                await SetAsync(true);
            }

            /// <summary>
            /// Each click moves one step; writing the text doesn't apply it.
            /// </summary>
            internal void SlowerClicked(object sender, RoutedEventArgs e)
            {
                Step(-1);
            }

            internal void FasterClicked(object sender, RoutedEventArgs e)
            {
                Step(1);
            }

            /// <summary>
            /// Typing only changes whether Apply is shown.
            /// </summary>
            internal void SpeedChanged(object sender, TextChangedEventArgs e)
            {
                Refresh();
            }

            internal async void SpeedKeyDown(object sender, KeyEventArgs e)
            {
                // Enter applies only while speed is already on.
                if (e.Key != Key.Enter || !state.Enabled)
                {
                    return;
                }
                e.Handled = true;
                await SetAsync(true);
            }
        }

        /// <summary>
        /// Builds a multiplier and a switch for each local effect of the trial.
        /// </summary>
        private FrameworkElement LocalEffectControls(Game game, TextBlock status)
        {
            var panel = new StackPanel();
            // Each entry is the name passed to SevenDaysInventory, the row label and its
            // description.
            var effects = new[] { ("melee", "Melee damage", "Multiplies melee damage in a local world."), ("ranged", "Ranged damage", "Multiplies ranged damage in a local world."), ("harvest", "Harvesting", "Multiplies the harvesting effect in a local world."), ("craft", "Crafting", "Multiplies the crafting effect in a local world.") };
            foreach (var (name, label, detail) in effects)
            {
                var effect = new LocalEffectRow { owner = this, name = name, label = label, status = status };
                // Each row parses its own copy of the picker template.
                effect.multiplier = new ComboBox { Width = 64, Height = 28, FontSize = 12, FontFamily = FontFamily, Foreground = Foreground, Margin = new Thickness(0, 0, 6, 0), Template = (ControlTemplate)Xaml.Parse(LootPickerTemplate) };
                // Items read 1× to 5×.
                for (int times = 1; times <= 5; times++)
                {
                    effect.multiplier.Items.Add(times + "×");
                }
                // The item index is the multiplier less one. A stored multiplier shows at its
                // nearest whole step.
                effect.multiplier.SelectedIndex = (int)Math.Round(SevenDaysInventory.EffectMultiplier(name)) - 1;
                // The switch starts from the stored effect state.
                effect.toggle = new CheckBox { Style = (Style)Resources["Switch"], IsChecked = SevenDaysInventory.EffectEnabled(name) };
                SetAccessibleName(effect.multiplier, label + " multiplier, 1 to 5");
                SetAccessibleName(effect.toggle, label);
                var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                controls.Children.Add(effect.multiplier);
                controls.Children.Add(effect.toggle);
                // Handlers are attached after the starting selection and check state are set, so
                // building the rows writes nothing.
                effect.toggle.Click += effect.ToggleClicked;
                effect.multiplier.SelectionChanged += effect.MultiplierChanged;
                panel.Children.Add(Row("\uE7B8", label, detail, controls));
            }
            return panel;
        }

        /// <summary>
        /// One effect row. name keys the stored effect, and status is the TextBlock all rows write
        /// their result to.
        /// </summary>
        private sealed class LocalEffectRow
        {
            public MainWindow owner = null!;

            public string name = string.Empty;

            public string label = string.Empty;

            public TextBlock status = null!;

            public ComboBox multiplier = null!;

            public CheckBox toggle = null!;

            /// <summary>
            /// Writes this effect's on state and multiplier, with the picker index plus one giving
            /// 1 to 5. Example: the third item is sent as 3 and reported as "on at 3×".
            /// </summary>
            internal void Apply()
            {
                // As with the trial flags beside it, a click takes effect only while the trial is
                // active. SetEffect itself refuses a running game whose mod lacks the effects.
                if (owner.accessMode != CosmicAccessMode.Trial)
                {
                    return;
                }
                bool on = toggle.IsChecked == true;
                try
                {
                    // Install runs only when the game is closed and the effect is being turned on;
                    // switching off never installs.
                    if (!LootAbundance.IsGameRunning() && on)
                    {
                        SevenDaysInventory.Install();
                    }
                    SevenDaysInventory.SetEffect(name, on, multiplier.SelectedIndex + 1);
                    status.Text = on ? $"{label} is on at {multiplier.SelectedIndex + 1}×." : $"{label} is off.";
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    // The switch is reset from the effect file, so it matches what the game reads.
                    toggle.IsChecked = SevenDaysInventory.EffectEnabled(name);
                    status.Text = ex.Message;
                }
            }

            /// <summary>
            /// Click has already flipped IsChecked, so Apply reads the requested state.
            /// </summary>
            internal void ToggleClicked(object sender, RoutedEventArgs e)
            {
                Apply();
            }

            internal void MultiplierChanged(object sender, SelectionChangedEventArgs e)
            {
                // A new multiplier is written at once only while the effect is on.
                if (toggle.IsChecked == true)
                {
                    Apply();
                }
            }
        }

        /// <summary>
        /// Builds the inventory panel: catalog search, add and next loot with quantity and quality,
        /// and the local switches. The catalog is read and the results are polled while it is shown.
        /// </summary>
        private FrameworkElement InventoryControls(Game game)
        {
            // The catalog starts as an empty list so Render and Draw work before the catalog is
            // read.
            var inventory = new InventoryPanel { game = game, catalog = [] };
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            var heading = Text("INVENTORY · LOCAL WORLD", 11, Muted);
            heading.Margin = new Thickness(1, 8, 0, 5);
            panel.Children.Add(heading);
            inventory.search = new TextBox { Width = 255, Height = 28, MaxLength = 64, HorizontalAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80"), CaretBrush = System.Windows.Media.Brushes.White };
            SetAccessibleName(inventory.search, "Search 7 Days to Die items");
            inventory.items = new ListBox { Width = 255, Height = 118, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left, Foreground = Foreground, Background = Paint("#242735"), BorderBrush = Paint("#686B80") };
            SetAccessibleName(inventory.items, "7 Days to Die item catalog");
            // The quantity starts at 1. Send parses it, and what it sends is checked by the
            // request it calls.
            inventory.quantity = new TextBox { Width = 68, Height = 28, Text = "1", MaxLength = 5, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = Foreground, Background = Paint("#262837"), BorderBrush = Paint("#686B80"), CaretBrush = System.Windows.Media.Brushes.White };
            SetAccessibleName(inventory.quantity, "Quantity, 1 to 30,000");
            inventory.quality = new ComboBox { Width = 92, Height = 28, FontSize = 12, FontFamily = FontFamily, Foreground = Foreground, Margin = new Thickness(4, 0, 0, 0), Template = (ControlTemplate)Xaml.Parse(LootPickerTemplate) };
            // Qualities 1 to 6 fill items 0 to 5.
            for (int level = 1; level <= 6; level++)
            {
                inventory.quality.Items.Add("Quality " + level);
            }
            // The item index is the quality less one; the highest quality is preselected.
            inventory.quality.SelectedIndex = 5;
            SetAccessibleName(inventory.quality, "Item quality");
            inventory.add = CreateActionButton("Add to inventory");
            // Arming puts the item into the next loot container opened; Draw disables this while
            // something is already armed.
            inventory.arm = CreateActionButton("Next loot");
            inventory.arm.ToolTip = "Put the chosen item into the next loot container you open.";
            inventory.cancel = CreateActionButton("Cancel next loot");
            var actions = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
            actions.Children.Add(inventory.quantity);
            actions.Children.Add(inventory.quality);
            actions.Children.Add(inventory.add);
            actions.Children.Add(inventory.arm);
            actions.Children.Add(inventory.cancel);
            panel.Children.Add(inventory.search);
            panel.Children.Add(inventory.items);
            panel.Children.Add(actions);
            inventory.status = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 6) };
            AutomationProperties.SetLiveSetting(inventory.status, AutomationLiveSetting.Polite);
            panel.Children.Add(inventory.status);
            // Each call adds its row to the panel at once, so the three switches follow the status
            // line. The Tag holds the flag name that FlagClicked passes to SetFlag.
            inventory.duplicate = Switch("Duplicate items", "Duplicates items in a local world while on.", "duplicate.on");
            inventory.ammo = Switch("Unlimited ammo", "Ammo is not consumed in a local world.", "unlimited-ammo.on");
            inventory.noDamage = Switch("Take no damage", "Blocks damage to the local player.", "no-damage.on");
            inventory.search.TextChanged += inventory.SearchChanged;
            inventory.items.SelectionChanged += inventory.ItemChanged;
            inventory.add.Click += inventory.AddClicked;
            inventory.arm.Click += inventory.ArmClicked;
            inventory.cancel.Click += inventory.CancelClicked;
            // Duplicate has its own setter. The ammo and damage switches share FlagClicked, which
            // reads the flag from the sender's Tag.
            inventory.duplicate.Click += inventory.DuplicateClicked;
            inventory.ammo.Click += inventory.FlagClicked;
            inventory.noDamage.Click += inventory.FlagClicked;
            // Polls once a second for results while the panel is shown.
            inventory.timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            inventory.timer.Tick += inventory.Poll;
            panel.Loaded += inventory.PanelLoaded;
            panel.Unloaded += inventory.PanelUnloaded;
            // The first Draw disables Add and Next loot until an item is chosen and syncs the
            // switches to the flag files.
            inventory.Draw();
            return panel;

            CheckBox Switch(string label, string detail, string flag)
            {
                var toggle = new CheckBox { Style = (Style)Resources["Switch"], Tag = flag };
                SetAccessibleName(toggle, label);
                panel.Children.Add(Row("\uE7B8", label, detail, toggle));
                return toggle;
            }
        }

        /// <summary>
        /// Holds the inventory panel's controls and the catalog read from the game folder. Every
        /// action and poll ends with Draw, so the buttons and switches follow SevenDaysInventory's
        /// stored state.
        /// </summary>
        private sealed class InventoryPanel
        {
            public Game game = null!;

            /// <summary>
            /// Replaced once by the catalog read on first load; Render filters it.
            /// </summary>
            public IReadOnlyList<SevenDaysInventory.CatalogItem> catalog = null!;

            public bool populated;

            public TextBox search = null!;

            public ListBox items = null!;

            public TextBox quantity = null!;

            public ComboBox quality = null!;

            public Button add = null!;

            public Button arm = null!;

            public Button cancel = null!;

            public CheckBox duplicate = null!;

            public CheckBox ammo = null!;

            public CheckBox noDamage = null!;

            public TextBlock status = null!;

            public DispatcherTimer timer = null!;

            /// <summary>
            /// Each list item keeps its catalog item in Tag; no selection gives null.
            /// </summary>
            internal SevenDaysInventory.CatalogItem? Selected()
            {
                return (items.SelectedItem as ListBoxItem)?.Tag as SevenDaysInventory.CatalogItem;
            }

            /// <summary>
            /// Redraws from the selection and SevenDaysInventory's state. Next loot is enabled only
            /// with an item chosen and nothing armed, and Cancel only while armed.
            /// </summary>
            internal void Draw()
            {
                SevenDaysInventory.CatalogItem? item = Selected();
                // Quality is offered only for items the catalog shows with a quality.
                quality.Visibility = item?.HasQuality == true ? Visibility.Visible : Visibility.Collapsed;
                add.IsEnabled = item != null;
                arm.IsEnabled = item != null && !SevenDaysInventory.NextLootArmed;
                cancel.IsEnabled = SevenDaysInventory.NextLootArmed;
                // The switches follow the flag files, so they show what the game reads.
                duplicate.IsChecked = SevenDaysInventory.Duplicate;
                ammo.IsChecked = SevenDaysInventory.UnlimitedAmmo;
                noDamage.IsChecked = SevenDaysInventory.NoDamage;
            }

            /// <summary>
            /// Rebuilds the list from the search text. The display name is matched ignoring case in
            /// the current culture, and the internal name ignoring case ordinally. An empty search
            /// lists every item. Rebuilding clears the selection, so Draw then disables Add and
            /// Next loot.
            /// </summary>
            internal void Render()
            {
                string text = search.Text.Trim();
                items.Items.Clear();
                foreach (SevenDaysInventory.CatalogItem item in catalog.Where(i => i.DisplayName.Contains(text, StringComparison.CurrentCultureIgnoreCase) || i.Name.Contains(text, StringComparison.OrdinalIgnoreCase)))
                {
                    items.Items.Add(new ListBoxItem { Content = item.DisplayName, ToolTip = item.Name + " · " + string.Join(", ", item.Categories), Tag = item });
                }
                // Reports the list size for accessibility after the rebuild.
                SetCollectionSize(items, items.Items.Count);
                Draw();
            }

            /// <summary>
            /// Sends the chosen item with the typed quantity. A quantity that does not parse reads
            /// as 0, which the request refuses with its own message.
            /// </summary>
            internal void Send(Action<string, int, int> request, string sent)
            {
                if (Selected() is not SevenDaysInventory.CatalogItem item)
                {
                    return;
                }
                // The parse result is ignored; digits only, so a sign or a separator also gives 0.
                int.TryParse(quantity.Text, NumberStyles.None, CultureInfo.CurrentCulture, out int count);
                try
                {
                    // Items with quality send the picker index plus one (1 to 6); other items send
                    // 0.
                    request(item.Name, count, item.HasQuality ? quality.SelectedIndex + 1 : 0);
                    status.Text = sent;
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    status.Text = ex.Message;
                }
                // Redrawn after success or failure, so Next loot and Cancel follow NextLootArmed.
                Draw();
            }

            /// <summary>
            /// Runs a change, shows done on success or the error text on failure, then redraws.
            /// </summary>
            internal void Change(Action change, string done)
            {
                try
                {
                    change();
                    status.Text = done;
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    status.Text = ex.Message;
                }
                Draw();
            }

            internal void SearchChanged(object sender, TextChangedEventArgs e)
            {
                Render();
            }

            internal void ItemChanged(object sender, SelectionChangedEventArgs e)
            {
                Draw();
            }

            internal void AddClicked(object sender, RoutedEventArgs e)
            {
                Send(SevenDaysInventory.Add, "Item requested. Keep the local world open.");
            }

            internal void ArmClicked(object sender, RoutedEventArgs e)
            {
                Send(SevenDaysInventory.ArmNextLoot, "Next loot armed. Open a loot container in the local world.");
            }

            internal void CancelClicked(object sender, RoutedEventArgs e)
            {
                Change(SevenDaysInventory.CancelNextLoot, "Next loot cancelled.");
            }

            internal void DuplicateClicked(object sender, RoutedEventArgs e)
            {
                // The message is built when Change is called, after the click has flipped
                // IsChecked, so it names the new state.
                Change(() => SevenDaysInventory.SetDuplicate(duplicate.IsChecked == true), $"Duplicate items is {(duplicate.IsChecked == true ? "on" : "off")}.");
            }

            internal void FlagClicked(object sender, RoutedEventArgs e)
            {
                // The ammo and damage switches share this handler, so the switch is taken from
                // sender.
                var toggle = (CheckBox)sender;
                Change(() =>
                {
                    // As in the trial panel, a running game must have loaded the combat controls.
                    if (LootAbundance.IsGameRunning() && !SevenDaysInventory.SupportsCombat) throw new InvalidOperationException("Restart through Play with local mods to load this control.");
                    // Writes the flag named by the switch's Tag.
                    SevenDaysInventory.SetFlag((string)toggle.Tag, toggle.IsChecked == true);
                }, $"{AutomationProperties.GetName(toggle)} is {(toggle.IsChecked == true ? "on" : "off")}.");
            }

            /// <summary>
            /// Shows at most one result per tick; the next-loot result is read only when no add
            /// result is waiting. Draw runs on every tick, so the buttons and switches catch up
            /// with changes made by the game.
            /// </summary>
            internal void Poll(object? sender, EventArgs e)
            {
                try
                {
                    // Each result is consumed when read, so it is shown once.
                    string? result = SevenDaysInventory.Result() ?? SevenDaysInventory.NextLootResult();
                    if (result != null)
                    {
                        status.Text = result;
                    }
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    status.Text = ex.Message;
                }
                Draw();
            }

            internal async void PanelLoaded(object sender, RoutedEventArgs e)
            {
                // The timer restarts on every load, but the catalog is read only on the first.
                timer.Start();
                if (populated)
                {
                    return;
                }
                populated = true;
                // populated is already set, so a missing game folder is not checked again on later
                // loads.
                if (game.Folder == null)
                {
                    status.Text = "Install 7 Days to Die on this PC to load its item catalog.";
                    return;
                }
                status.Text = "Reading the item catalog…";
                try
                {
                    // The catalog is read on a worker thread, and Render then applies whatever
                    // search text is already typed.
                    catalog = await Task.Run(() => SevenDaysInventory.CatalogItems(game.Folder));
                    // N0 adds group separators to the count, for example "1,234 items".
                    status.Text = $"{catalog.Count:N0} items. Search, choose one, then add it or arm it for the next loot container.";
                    Render();
                }
                catch (Exception ex) when (StackFileError(ex))
                {
                    status.Text = ex.Message;
                }
            }

            internal void PanelUnloaded(object sender, RoutedEventArgs e)
            {
                // The timer stops while hidden and restarts in PanelLoaded.
                timer.Stop();
            }
        }
    }
}
