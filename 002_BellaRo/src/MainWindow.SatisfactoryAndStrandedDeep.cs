/*
 * Drives two save-editing panels of the main window. For Satisfactory, a world picker lists the
 * saves found, and reading one fills a pioneer picker; each StackRow then shows one field and
 * writes or reverts its override through SatisfactorySaves. For Stranded Deep, SlotPanel lists
 * save slots, loads the chosen one and reruns every registered render action, while RuleToggle
 * flips one option through StrandedDeepSettings. On each side a busy flag on the owning section or
 * panel disables controls while background work runs. Each write replaces the held world or slot
 * with the value that Set returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Microsoft.Win32;

namespace BellaRo
{
	public partial class MainWindow : Window, IComponentConnector
	{
		private sealed partial class SatisfactorySavesSection
		{
			internal async Task ReadWorldAsync()
			{
				string path;
				// Clearing the old world and pioneers first means that a skipped or failed read
				// leaves no stale data for the rows to render.
				selected = null;
				playerPicker.Items.Clear();
				if (worldPicker.SelectedItem is ComboBoxItem item && item.Tag is string value)
				{
					path = value;
				}
				else
				{
					UpdateControls(true);
					// With no path chosen, the message depends on whether any saves were found at
					// all.
					feedback.Text = worldPicker.Items.Count == 0 ? "No local saves found. Save a world, then refresh." : "Choose a save to read its resources.";
					return;
				}
				// Busy is raised before the await so that refresh and the row save handlers stay
				// out while the read runs.
				busy = true;
				UpdateControls(true);
				feedback.Text = "Reading the save…";
				try
				{
					// The file is read on the thread pool, and the result is assigned back on the
					// calling context after the await.
					selected = await Task.Run(() => SatisfactorySaves.Read(path));
					foreach (SatisfactorySaves.Pioneer pioneer in selected.Save.Players)
					{
						playerPicker.Items.Add(new ComboBoxItem
						{
							Content = pioneer.Name,
							Tag = pioneer.Id
						});
					}
					// A lone pioneer is picked automatically; with several, none is selected until
					// the user chooses.
					if (playerPicker.Items.Count == 1)
					{
						playerPicker.SelectedIndex = 0;
					}
					feedback.Text = playerPicker.Items.Count > 1 ? "Choose a pioneer to edit an inventory stack." : "Current quantities are shown to the left of each input.";
				}
				catch (Exception ex) when (MainWindow.StackFileError(ex) || ex is JsonException)
				{
					feedback.Text = ex.Message;
				}
				finally
				{
					// Busy is cleared in finally, so controls come back even after a failed read.
					busy = false;
					UpdateControls(true);
				}
			}

			internal async Task RefreshWorldsAsync()
			{
				if (busy)
				{
					return;
				}
				// The current path is remembered so that the same save can be reselected after the
				// list is rebuilt.
				string prior = (worldPicker.SelectedItem as ComboBoxItem)?.Tag as string;
				// Loading suppresses OnWorldChanged while Clear and Add fire selection changes, so
				// no partial list gets read.
				loading = busy = true;
				selected = null;
				UpdateControls(true);
				try
				{
					string[] found = await Task.Run(() => SatisfactorySaves.Find(null));
					worldPicker.Items.Clear();
					foreach (string file in found)
					{
						worldPicker.Items.Add(new ComboBoxItem
						{
							Content = Path.GetFileNameWithoutExtension(file),
							Tag = file,
							ToolTip = file
						});
					}
					// Paths are compared case-insensitively; if the prior save is gone,
					// SelectedItem becomes null.
					worldPicker.SelectedItem = worldPicker.Items.OfType<ComboBoxItem>().FirstOrDefault((ComboBoxItem x) => string.Equals(x.Tag as string, prior, StringComparison.OrdinalIgnoreCase));
					// A single save found is selected whatever was chosen before.
					if (found.Length == 1)
					{
						worldPicker.SelectedIndex = 0;
					}
				}
				catch (Exception ex) when (MainWindow.StackFileError(ex))
				{
					feedback.Text = ex.Message;
					// Returning from the catch skips the read below, but finally still resets the
					// flags.
					return;
				}
				finally
				{
					loading = busy = false;
					UpdateControls(true);
				}
				// The flags suppressed OnWorldChanged during the rebuild, so the chosen world is
				// read explicitly once they are cleared.
				await ReadWorldAsync();
			}

			internal async void OnWorldChanged(object sender, SelectionChangedEventArgs e)
			{
				if (!busy && !loading)
				{
					await ReadWorldAsync();
				}
			}

			internal void OnPlayerChanged(object sender, SelectionChangedEventArgs e)
			{
				UpdateControls(true);
			}

			internal async void OnRefreshClick(object sender, RoutedEventArgs e)
			{
				await RefreshWorldsAsync();
			}
		}

		private sealed class StackRow
		{
			public string field;

			public TextBox entry;

			public TextBlock amount;

			public Button apply;

			public CheckBox toggle;

			public SatisfactorySavesSection owner;

			internal bool TryReadEntry(out int n)
			{
				// NumberStyles.None accepts digits only, so "-5", " 5" and "1,000" all fail to
				// parse.
				return int.TryParse(entry.Text, NumberStyles.None, CultureInfo.CurrentCulture, out n);
			}

			internal void Render(bool inputs)
			{
				// The target is null when no world has been read or For finds nothing for this
				// field and pioneer.
				SatisfactorySaves.Target target = ((owner.selected == null) ? null : SatisfactorySaves.For(owner.selected, field, owner.SelectedPlayer()));
				bool usable = target != null && !target.Conflict && !owner.busy;
				if (inputs && target != null)
				{
					// A managed field shows its current value; otherwise tickets show at least 100
					// (current 40 gives 100, current 250 gives 250), and other fields show
					// Maximum.
					entry.Text = (target.Managed ? target.Current : ((!(field == "AWESOME tickets")) ? target.Maximum : Math.Max(100, target.Current))).ToString(CultureInfo.CurrentCulture);
				}
				if (inputs && target == null)
				{
					entry.Text = "";
				}
				amount.Text = ((target == null) ? "—" : target.Current.ToString("N0", CultureInfo.CurrentCulture));
				// Index is zero-based, so Index 0 is shown as slot 1.
				amount.ToolTip = ((target == null) ? "Unavailable" : ((!(field == "AWESOME tickets")) ? "Saved amount in slot " + (target.Index + 1) : "Saved ticket count"));
				entry.IsEnabled = usable;
				// Apply needs a parsed value that differs from the current one and lies in range:
				// with Maximum 500 and Current 100, 250 passes, while 100 and 600 fail, and 0
				// passes only for tickets.
				apply.IsEnabled = usable && TryReadEntry(out var n) && n >= ((field == "AWESOME tickets") ? 0 : 1) && n <= target.Maximum && n != target.Current;
				toggle.IsChecked = target?.Managed ?? false;
				// A managed row in conflict keeps its toggle enabled so the override can still be
				// switched off, though never while busy.
				toggle.IsEnabled = !owner.busy && (usable || (target?.Managed ?? false));
				// Apply is shown only when the override is on and a valid change is pending.
				apply.Visibility = ((target?.Managed == true && apply.IsEnabled) ? Visibility.Visible : Visibility.Collapsed);
				toggle.ToolTip = ((target?.Conflict == true) ? "Switch off to release this override and keep the current contents." : "Off restores the original value.");
			}

			internal async Task SaveAsync(bool revert)
			{
				if (owner.busy || owner.selected == null)
				{
					return;
				}
				int value = 0;
				// A revert skips parsing; value stays 0 but is unused, because null is passed to
				// Set.
				if (!revert && !TryReadEntry(out value))
				{
					owner.feedback.Text = "Enter a whole number.";
					owner.UpdateControls(false);
					return;
				}
				// The world and pioneer are captured before the await, so the message logic and
				// the write use the state that was present when the save started.
				SatisfactorySaves.World before = owner.selected;
				string pioneer = owner.SelectedPlayer();
				owner.busy = true;
				owner.UpdateControls(false);
				owner.feedback.Text = "Verifying the world and preparing a backup…";
				try
				{
					owner.selected = await Task.Run(() => SatisfactorySaves.Set(before, field, pioneer, revert ? new int?() : value));
					// Conflict is checked on the pre-save world: reverting a conflicting field
					// reports that progress was kept.
					if (!revert || !(SatisfactorySaves.For(before, field, pioneer)?.Conflict ?? false))
					{
						owner.feedback.Text = field + (revert ? " restored." : " saved.") + " Load this save to use it.";
					}
					else
					{
						owner.feedback.Text = field + " switched off. Your current progress was kept.";
					}
				}
				catch (Exception ex) when (MainWindow.StackFileError(ex) || ex is JsonException)
				{
					owner.feedback.Text = ex.Message;
				}
				finally
				{
					owner.busy = false;
					owner.UpdateControls(true);
				}
			}

			internal void OnEntryChanged(object sender, TextChangedEventArgs e)
			{
				Render(inputs: false);
			}

			internal async void OnApplyClick(object sender, RoutedEventArgs e)
			{
				await SaveAsync(revert: false);
			}

			internal async void OnToggleClick(object sender, RoutedEventArgs e)
			{
				// The click has already flipped IsChecked, so unchecked means revert and checked
				// means write the entry value.
				await SaveAsync(!toggle.IsChecked.GetValueOrDefault());
			}
		}

		private sealed class SlotPanel
		{
			public ComboBox slots;

			public Button browse;

			public Button refresh;

			public bool busy;

			/// <summary>
			/// Every action here runs after the panel's own buttons update, so dependent rows pick
			/// up the new selection and busy state.
			/// </summary>
			public List<Action> renders;

			public StrandedDeepSettings.Slot selected;

			public TextBlock note;

			/// <summary>
			/// Set while the slot list is rebuilt so that the selection changes it causes do not
			/// start loads.
			/// </summary>
			public bool populating;

			public MainWindow window;

			internal void Render()
			{
				bool enabled;
				browse.IsEnabled = (enabled = !busy);
				refresh.IsEnabled = enabled;
				slots.IsEnabled = enabled;
				foreach (Action render in renders)
				{
					render();
				}
			}

			internal void SelectSlot(string path)
			{
				// An existing item with the same path, compared case-insensitively, is reused
				// rather than duplicated.
				ComboBoxItem item = slots.Items.OfType<ComboBoxItem>().FirstOrDefault((ComboBoxItem x) => string.Equals(x.Tag as string, path, StringComparison.OrdinalIgnoreCase));
				if (item == null)
				{
					string name = new FileInfo(path).Directory.Name;
					item = new ComboBoxItem
					{
						Content = ((name.Length == 5 && name.StartsWith("Slot", StringComparison.OrdinalIgnoreCase) && char.IsAsciiDigit(name[4])) ? ("Slot " + (name[4] - 48 + 1)) : "Legacy solo save"),
						Tag = path,
						ToolTip = path
					};
					slots.Items.Add(item);
				}
				slots.SelectedItem = item;
			}

			internal async Task LoadSlotAsync()
			{
				if (busy || populating)
				{
					return;
				}
				// Clearing the slot first makes the rules show as unavailable during the load or
				// after a failure.
				selected = null;
				string path = (slots.SelectedItem as ComboBoxItem)?.Tag as string;
				if (path == null)
				{
					note.Text = "Select a single-player save slot.";
					Render();
					return;
				}
				busy = true;
				Render();
				try
				{
					selected = await Task.Run(() => StrandedDeepSettings.Read(path));
					note.Text = "Close the game before editing. Rules take effect when you load the solo save.";
				}
				catch (Exception ex) when (MainWindow.IsSaveTextError(ex))
				{
					note.Text = ex.Message;
				}
				finally
				{
					busy = false;
					Render();
				}
			}

			internal async Task RefreshSlotsAsync()
			{
				string prior = (slots.SelectedItem as ComboBoxItem)?.Tag as string;
				populating = true;
				try
				{
					slots.Items.Clear();
					foreach (string path in StrandedDeepSettings.Find())
					{
						SelectSlot(path);
					}
					// SelectSlot selects each item as it is added, so one slot found stays
					// selected; with several and no surviving prior choice, the selection is
					// cleared.
					if (prior != null && File.Exists(prior))
					{
						SelectSlot(prior);
					}
					else if (slots.Items.Count > 1)
					{
						slots.SelectedIndex = -1;
					}
				}
				finally
				{
					// The flag is cleared before the explicit load, which LoadSlotAsync would
					// otherwise skip.
					populating = false;
				}
				await LoadSlotAsync();
			}

			internal async void OnSlotChanged(object sender, SelectionChangedEventArgs e)
			{
				await LoadSlotAsync();
			}

			internal void OnBrowseClick(object sender, RoutedEventArgs e)
			{
				OpenFileDialog openFileDialog = new OpenFileDialog
				{
					Title = "Choose a local Stranded Deep solo save",
					Filter = "Solo save|*.json",
					CheckFileExists = true
				};
				// A null dialog result counts as cancel.
				if (openFileDialog.ShowDialog(window).GetValueOrDefault())
				{
					SelectSlot(openFileDialog.FileName);
				}
			}

			internal async void OnRefreshClick(object sender, RoutedEventArgs e)
			{
				await RefreshSlotsAsync();
			}
		}

		private sealed class RuleToggle
		{
			public StrandedDeepSettings.Option option;

			public CheckBox toggle;

			public TextBlock state;

			public SlotPanel panel;

			internal void Render()
			{
				// Null when no slot is loaded, which shows the rule as off and disabled.
				StrandedDeepSettings.Setting setting = panel.selected?.Settings[option.Key];
				toggle.IsChecked = setting?.On ?? false;
				toggle.IsEnabled = setting != null && !setting.Conflict && !panel.busy;
				// An unapplied rule shows its saved value, as "Off · " followed by Value.
				state.Text = ((setting == null) ? "Off" : (setting.Conflict ? "Changed in game" : (setting.On ? "On" : ("Off · " + setting.Value))));
			}

			internal async void OnToggleClick(object sender, RoutedEventArgs e)
			{
				if (panel.busy || panel.selected == null)
				{
					return;
				}
				bool apply = toggle.IsChecked.GetValueOrDefault();
				// The slot is captured before busy is raised and the work leaves the UI thread.
				StrandedDeepSettings.Slot slot = panel.selected;
				panel.busy = true;
				panel.Render();
				try
				{
					panel.selected = await Task.Run(() => StrandedDeepSettings.Set(slot, option, apply));
					panel.note.Text = option.Label + (apply ? " applied to the solo save." : " restored to its previous value.");
				}
				catch (Exception exception) when (MainWindow.IsSaveTextError(exception))
				{
					panel.note.Text = exception.Message;
				}
				finally
				{
					panel.busy = false;
					panel.Render();
				}
			}
		}

	}
}
