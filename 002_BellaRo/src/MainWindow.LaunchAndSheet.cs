/*
 * Builds the library buttons, settings rows and detail-pane launch controls, and handles launching
 * the selected game, the overlay card, the launch glow and the modal sheet with its profile
 * actions. Launch flow: LaunchClick picks a target URI or the modded route and records a tick
 * stamp in launchRequests. SetLaunchAction and RecentlyRequested read that stamp to disable the
 * button and relabel it until LaunchCooldown passes. OpenSheet and DismissSheet share sheetOwner,
 * sheetUrl and profileActions, so any sheet content added afterwards, as ShowProfile does, must
 * come after OpenSheet has cleared the previous block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Shell;
using Microsoft.Win32;
using Velopack;

namespace BellaRo;

public partial class MainWindow : Window
{
	/// <summary>
	/// Builds one library entry from three columns: a 5-unit strip holding the selection marker, a
	/// 46-unit icon cell, and a star column for the title and platform text. The selected game gets
	/// a tinted background, the rim brush, a neon marker bar and a semibold title.
	/// </summary>
	private Button GameButton(MainWindow.Game game)
	{
		bool current = selected == game;
		Button button = new Button
		{
			Padding = new Thickness(0.0),
			Margin = new Thickness(0.0, 0.0, 0.0, 3.0),
			HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
			ToolTip = game.Title,
			Background = current ? Paint("#383946") : System.Windows.Media.Brushes.Transparent,
			BorderBrush = current ? (System.Windows.Media.Brush)Resources["SelectionRim"] : System.Windows.Media.Brushes.Transparent
		};
		SetAccessibleName(button, game.Title);
		Grid grid = new Grid
		{
			Height = 47.0
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(5.0)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(46.0)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		if (current) {
			grid.Children.Add(new Border
			{
				Width = 2.0,
				Height = 23.0,
				CornerRadius = new CornerRadius(1.0),
				Background = (System.Windows.Media.Brush)Resources["Neon"]
			});
		}
		Border icon = new Border
		{
			Width = 33.0,
			Height = 33.0,
			CornerRadius = new CornerRadius(5.0),
			Background = Paint("#2C303C")
		};
		// Falls back to a glyph on a plain tile when GameArt has no image for this game.
		BitmapSource art = GameArt.Get(game.SteamId, false, game.IsFortnite);
		if (art != null) {
			icon.Background = new ImageBrush(art)
			{
				Stretch = System.Windows.Media.Stretch.UniformToFill
			};
		} else {
			TextBlock glyph = MakeGlyph("\uE7FC", 15);
			glyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
			glyph.Foreground = Paint("#AAB4CC");
			icon.Child = glyph;
		}
		Grid.SetColumn(icon, 1);
		grid.Children.Add(icon);
		StackPanel labels = new StackPanel
		{
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
			Margin = new Thickness(3.0, 0.0, 6.0, 0.0)
		};
		TextBlock title = Text(game.Title, 12.5, null);
		title.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
		labels.Children.Add(title);
		labels.Children.Add(Text(game.Platform, 10.5, Muted));
		Grid.SetColumn(labels, 2);
		grid.Children.Add(labels);
		button.Content = grid;
		// Clicking only changes selected and redraws, so RefreshLibrary rebuilds the buttons and
		// the highlight moves to the new entry.
		button.Click += delegate {
			selected = game;
			RefreshLibrary(true);
			RefreshDetail();
		};
		return button;
	}

	private void ToggleFavorite(object s, RoutedEventArgs e)
	{
		if (selected == null) {
			return;
		}
		// Toggles membership: when Add reports the id is already present, the id is removed
		// instead, so a second click unfavorites the game.
		if (!this.prefs.Favorites.Add(this.selected.Id)) {
			this.prefs.Favorites.Remove(this.selected.Id);
		}
		SavePreferences();
		RefreshLibrary(true);
		RefreshDetail();
	}

	/// <summary>
	/// Produces a 54-unit settings row with an icon tile, a bold title over a muted description,
	/// and an optional control in an auto-sized third column.
	/// </summary>
	private Border Row(string symbol, string title, string description, UIElement action)
	{
		Grid grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(42.0)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, System.Windows.GridUnitType.Star)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		TextBlock icon = MakeGlyph(symbol, 15);
		icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
		icon.Foreground = Paint("#BBC2D6");
		var circle = new Border
		{
			Width = 29.0,
			Height = 29.0,
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
			CornerRadius = new CornerRadius(6.0),
			Background = Paint("#333641"),
			Child = icon
		};
		grid.Children.Add(circle);
		StackPanel stackPanel = new StackPanel
		{
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
			Margin = new Thickness(0.0, 0.0, 9.0, 0.0)
		};
		TextBlock textBlock = Text(title, 13.0, null);
		textBlock.FontWeight = FontWeights.SemiBold;
		stackPanel.Children.Add(textBlock);
		stackPanel.Children.Add(Text(description, 11.0, Muted));
		Grid.SetColumn(stackPanel, 1);
		grid.Children.Add(stackPanel);
		if (action != null)
		{
			Grid.SetColumn(action, 2);
			grid.Children.Add(action);
		}
		return new Border
		{
			Height = 54.0,
			CornerRadius = new CornerRadius(6.0),
			Background = Paint("#80232630"),
			BorderBrush = Paint("#464954"),
			BorderThickness = new Thickness(1.0),
			Padding = new Thickness(12.0, 0.0, 12.0, 0.0),
			Margin = new Thickness(0.0, 0.0, 0.0, 6.0),
			Child = grid
		};
	}

	/// <summary>
	/// True only while a stored request stamp is younger than LaunchCooldown; for example, a stamp
	/// of 10,000 ms read at tick 12,000 gives 2,000 ms, so it counts as recent while 2,000 is below
	/// the cooldown. Games with no stored stamp are never recent.
	/// </summary>
	private bool RecentlyRequested(MainWindow.Game game)
	{
		long launchRequestedAt;
		return this.launchRequests.TryGetValue(game.Id, out launchRequestedAt) && Environment.TickCount64 - launchRequestedAt < MainWindow.LaunchCooldown.TotalMilliseconds;
	}

	/// <summary>
	/// The label checks conditions in order: a catalog entry wins, then a pending request, then
	/// local mods, then a launcher name, then a Steam id, and otherwise the folder. For example, a
	/// game with a launcher and a folder but no local mod shows "Play in " plus the launcher name.
	/// </summary>
	private void SetLaunchAction(MainWindow.Game game)
	{
		string launcher = game.Launcher;
		bool localMod = SevenDaysLaunch.UsesLocalMod(game.SteamId, game.Folder);
		bool alchemy = game.SteamId == 3669570u && game.Folder != null;
		bool recentlyRequested = launcher != null && RecentlyRequested(game);
		// Catalog entries stay disabled outright, and other games are disabled only during the
		// request cooldown.
		Launch.IsEnabled = !recentlyRequested && game.CatalogUrl == null;
		LaunchLabel.Text = game.CatalogUrl != null ? "No controls yet" : recentlyRequested ? "Launch requested" : localMod || alchemy ? "Play with local mods" : launcher != null ? "Play in " + launcher : game.SteamId != 0u ? "Steam store page" : "Open game folder";
		ActionGlyph.Text = recentlyRequested ? "\uE73E" : launcher != null ? "\uE768" : game.Folder == null ? "\uE8A7" : "\uE838";
		GameStatus.Text = game.CatalogUrl != null ? "Game directory · No BellaRo controls yet" : recentlyRequested ? "Launch requested" : game.Platform + (game.Folder == null ? "   ·   Not installed here" : "   ·   Installed locally");
	}

	/// <summary>
	/// Async so the cooldown can run without blocking the UI; the game is captured at the start
	/// because selected may change during the await.
	/// </summary>
	private async void LaunchClick(object s, RoutedEventArgs e)
	{
		MainWindow.Game game = this.selected;
		if (game == null || RecentlyRequested(game)) {
			return;
		}
		// Stops any running launch glow so the aura does not keep pulsing over a launch in
		// progress.
		LaunchAura.BeginAnimation(UIElement.OpacityProperty, null);
		bool localMod = SevenDaysLaunch.UsesLocalMod(game.SteamId, game.Folder);
		bool did;
		bool alchemy = game.SteamId == 3669570u && game.Folder != null;
		// The modded route refuses to start a second instance when a process with that executable
		// name is already running.
		if (localMod && System.Diagnostics.Process.GetProcessesByName("7DaysToDie").Length != 0) {
			GameStatus.Text = "7 Days to Die is already running.";
			return;
		}
		string launchUri;
		// Non-Steam games use the Epic launch URI when one exists, else the folder itself.
		// Installed Steam games use the rungameid protocol, and uninstalled ones open the store
		// page.
		if (game.SteamId == 0u) {
			launchUri = game.Epic?.LaunchUri ?? game.Folder;
		} else if (game.Folder != null) {
			launchUri = "steam://rungameid/" + game.SteamId.ToString();
		} else {
			launchUri = "https://store.steampowered.com/app/" + game.SteamId.ToString() + "/";
		}
		// For this Steam id, the inventory tools are installed into the game folder before the
		// normal launch. File errors are reported in the status line instead of being thrown.
		if (alchemy) {
			try {
				AlchemyInventory.Install(game.Folder);
				did = OpenPath(launchUri);
			} catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
			{
				GameStatus.Text = "Could not prepare Alchemy inventory tools: " + ex.Message;
				did = false;
			}
		} else {
			did = (localMod ? LaunchSevenDaysWithMods(game.Folder) : OpenPath(launchUri));
		}
		// Only launches through a named launcher start the cooldown; folder or store openings, and
		// failed attempts, leave the button usable at once.
		if (!did || game.Launcher == null) {
			return;
		}
		long timestamp = Environment.TickCount64;
		launchRequests[game.Id] = timestamp;
		SetLaunchAction(game);
		// Raises a live-region event so screen readers announce the changed status text, but only
		// when some automation client is listening.
		if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) {
			UIElementAutomationPeer.CreatePeerForElement(GameStatus)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
		}
		await Task.Delay(MainWindow.LaunchCooldown);
		long retryStamp;
		// Clears the entry only if it still holds this click's stamp, so an older delay cannot
		// erase a newer request. The button is refreshed only if the window is loaded and the same
		// game is still selected.
		if (launchRequests.TryGetValue(game.Id, out retryStamp) && retryStamp == timestamp) {
			launchRequests.Remove(game.Id);
			if (IsLoaded && selected != null && selected.Id == game.Id) {
				SetLaunchAction(selected);
			}
		}
	}

	/// <summary>
	/// Runs the local-mod launch: checks that the executable exists, migrates the old speed
	/// setting, installs the inventory mod, then starts the executable with the folder as working
	/// directory. It returns false and writes the status line on a missing file or any caught start
	/// or IO error.
	/// </summary>
	private bool LaunchSevenDaysWithMods(string folder)
	{
		string executable = Path.Combine(folder, "7DaysToDie.exe");
		if (!File.Exists(executable)) {
			GameStatus.Text = "The 7 Days to Die executable was not found.";
			return false;
		}
		try {
			if (SevenDaysModifiers.MigrateLegacySpeed(null)) {
				GameStatus.Text = "Old movement-speed XML backed up and replaced with live speed control.";
			}
			SevenDaysInventory.Install(null);
			Process process = System.Diagnostics.Process.Start(
				new ProcessStartInfo(executable)
				{
					WorkingDirectory = folder,
					Arguments = "-noeac",
					UseShellExecute = true
				});
			// The process handle is needed only to confirm that a start happened, so it is
			// disposed before returning; a null result counts as failure.
			try
			{
				return process != null;
			}
			finally
			{
				if (process != null)
				{
					process.Dispose();
				}
			}
		} catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is System.InvalidOperationException || ex is System.IO.IOException || ex is System.UnauthorizedAccessException) {
			GameStatus.Text = "Could not install local mod or start 7 Days to Die: " + ex.Message;
			return false;
		}
	}

	private void OverlayClick(object s, RoutedEventArgs e)
	{
		UpdateOverlay();
	}

	private void HideOverlay(object s, RoutedEventArgs e)
	{
		OverlayToggle.IsChecked = false;
		UpdateOverlay();
	}

	/// <summary>
	/// The card is hidden when the toggle is off or the selected game is in streamer mode. The
	/// summary text is refreshed either way.
	/// </summary>
	private void UpdateOverlay()
	{
		OverlayCard.Visibility = selected != null && IsStreamerMode(selected) || OverlayToggle.IsChecked != true ? Visibility.Collapsed : Visibility.Visible;
		if (selected == null) {
			OverlaySummary.Text = "Choose a game in your library.";
		} else {
			OverlaySummary.Text = selected.Title + Environment.NewLine + selected.Platform;
		}
	}

	/// <summary>
	/// Only the motion toggle itself stores the preference; other senders just re-evaluate the glow
	/// without a highlight pulse.
	/// </summary>
	private void MotionChanged(object s, EventArgs e)
	{
		if (!ready) {
			return;
		}
		if (s == MotionToggle) {
			prefs.Motion = MotionToggle.IsChecked.GetValueOrDefault();
			SavePreferences();
		}
		UpdateMotion(s == MotionToggle);
	}

	private void LaunchFocused(object sender, KeyboardFocusChangedEventArgs e)
	{
		UpdateMotion(highlight: true);
	}

	/// <summary>
	/// Any blocking condition actively clears the glow: an inactive or minimized window, no
	/// selection, an open sheet, motion turned off in preferences, or system animation disabled. A
	/// pulse plays only when a highlight is requested and no Steam game is running.
	/// </summary>
	private void UpdateMotion(bool highlight = false)
	{
		if (!ready) {
			return;
		}
		if (!base.IsActive || base.WindowState == WindowState.Minimized || selected == null || Sheet.IsVisible || !prefs.Motion || !SystemParameters.ClientAreaAnimation) {
			LaunchAura.BeginAnimation(UIElement.OpacityProperty, null);
			return;
		}
		if (!highlight || SteamGameIsRunning()) {
			return;
		}
		// Goes from 0.12 to 0.4 and back over 1,600 ms in total. With FillBehavior.Stop the
		// opacity then returns to its base value, so each highlight gives one pulse instead of a
		// steady glow.
		DoubleAnimation glow = new DoubleAnimation(0.12, 0.4, TimeSpan.FromMilliseconds(800.0));
		glow.AutoReverse = true;
		glow.FillBehavior = FillBehavior.Stop;
		glow.EasingFunction = new SineEase
		{
			EasingMode = EasingMode.EaseInOut
		};
		LaunchAura.BeginAnimation(UIElement.OpacityProperty, glow);
	}

	/// <summary>
	/// Steam publishes the running application in HKCU\Software\Valve\Steam.
	/// </summary>
	private static bool SteamGameIsRunning()
	{
		try {
			int appId;
			// A missing value yields the default 0, and a missing key makes GetValue return null;
			// both give false, as does any non-int value.
			object id = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "RunningAppID", 0);
			bool flag;
			if (id is int) {
				appId = (int)id;
				flag = appId != 0;
			} else {
				flag = false;
			}
			return flag;
		} catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) {
			return false;
		}
	}

	private void GlassClick(object s, RoutedEventArgs e)
	{
		prefs.LiveGlass = GlassToggle.IsChecked.GetValueOrDefault();
		RefreshGlass();
		SavePreferences();
	}

	private void FrostClick(object s, RoutedEventArgs e)
	{
		prefs.FrostGlass = FrostToggle.IsChecked.GetValueOrDefault();
		RefreshGlass();
		SavePreferences();
	}

	/// <summary>
	/// Opens the sheet with a placeholder, then reads the session log on a worker thread so the UI
	/// stays responsive.
	/// </summary>
	private async void SessionReportClick(object sender, RoutedEventArgs e)
	{
		OpenSheet("Last game session", "Reading the game log…", null, null, showSettings: false);
		string report;
		try {
			report = await Task.Run(delegate {
				return SevenDaysSession.ReadLatest(null);
			});
		} catch (Exception ex) when (StackFileError(ex)) {
			report = "The game log could not be read. " + ex.Message;
		}
		// During the await the user may close the sheet or open another one, so the text is
		// written only if this same sheet is still showing.
		if (Sheet.IsVisible && SheetTitle.Text == "Last game session") {
			SheetBody.Text = report;
		}
	}

	/// <summary>
	/// Resets the shared sheet before showing it: removes any profile action block left by
	/// ShowProfile and stores the focused element so DismissSheet can restore it. It also stores
	/// the link used by SheetActionClick.
	/// </summary>
	private void OpenSheet(string title, string body, string link = null, string action = null, bool showSettings = true)
	{
		if (profileActions != null) {
			((StackPanel)SheetAction.Parent).Children.Remove(profileActions);
			profileActions = null;
		}
		sheetOwner = Keyboard.FocusedElement;
		sheetUrl = link;
		SheetTitle.Text = title;
		SheetBody.Text = body;
		SheetAction.Content = action;
		SheetAction.Visibility = link == null ? Visibility.Collapsed : Visibility.Visible;
		// The settings toggles appear only on sheets without a link that ask for them.
		SettingsOptions.Visibility = link == null && showSettings ? Visibility.Visible : Visibility.Collapsed;
		Sheet.Visibility = Visibility.Visible;
		// Called after the sheet becomes visible, so UpdateMotion sees Sheet.IsVisible and stops
		// the launch glow.
		UpdateMotion();
		// Initial focus goes to the action button for link sheets, to the first settings toggle
		// for settings sheets, and otherwise to the first focusable element in the sheet.
		if (link != null) {
			SheetAction.Focus();
			return;
		}
		if (showSettings) {
			GlassToggle.Focus();
			return;
		}
		Sheet.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
	}

	/// <summary>
	/// Keys a stored test result by game and profile, for example id "g1" and profile "Creative
	/// building" give "g1|Creative building".
	/// </summary>
	private static string ResultKey(MainWindow.Game game, GameProfile profile)
	{
		return game.Id + "|" + profile.Title;
	}

	/// <summary>
	/// Looks up the current key first. For preset profiles of three specific Steam ids, it falls
	/// back to a result saved under an older preset title for that game. Anything not found reads
	/// "Untested".
	/// </summary>
	private string Result(MainWindow.Game game, GameProfile profile)
	{
		string result;
		if (prefs.Results.TryGetValue(ResultKey(game, profile), out result)) {
			return result;
		}
		string legacyTitle = null;
		if (ProfileCatalog.IsPreset(game.SteamId, profile)) {
			if (game.SteamId == 1604030U) {
				legacyTitle = "2× gathering and crafting";
			} else if (game.SteamId == 1203620U || game.SteamId == 1623730U) {
				legacyTitle = WorldPresetExport.Title(game.SteamId);
			}
		}
		if (legacyTitle == null || !prefs.Results.TryGetValue(game.Id + "|" + legacyTitle, out result)) {
			return "Untested";
		}
		return result;
	}

	/// <summary>
	/// OpenSheet must run first because it removes the previous profileActions block; the new block
	/// is then appended under the sheet's action button.
	/// </summary>
	private void ShowProfile(MainWindow.Game game, GameProfile profile)
	{
		OpenSheet(profile.Title, profile.Instructions, profile.SourceUrl, "View reference");
		StackPanel panel = (StackPanel)SheetAction.Parent;
		profileActions = new StackPanel
		{
			Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
		};
		panel.Children.Add(profileActions);
		if ((game.SteamId == 1203620U || game.SteamId == 1623730U) && ProfileCatalog.IsPreset(game.SteamId, profile)) {
			AddExportAction(game, this.profileActions);
		}
		string command = CommandsFor(game.Title, profile.Title);
		if (command != null) {
			TextBox text = new TextBox
			{
				Text = command,
				IsReadOnly = true,
				Foreground = base.Foreground,
				Background = Paint("#1E2028"),
				BorderBrush = Paint("#505264"),
				FontFamily = new System.Windows.Media.FontFamily("Consolas"),
				Padding = new Thickness(7.0, 5.0, 7.0, 5.0)
			};
			SetAccessibleName(text, "Game console command");
			// Selecting all text on focus lets a keyboard user copy the command directly.
			text.GotKeyboardFocus += delegate
			{
				text.SelectAll();
			};
			this.profileActions.Children.Add(text);
			Button copy = new Button
			{
				Content = "Copy command",
				HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
				Margin = new Thickness(0.0, 4.0, 0.0, 8.0)
			};
			copy.Click += delegate
			{
				// When the clipboard is unavailable, the command text is focused and selected
				// instead so it can be copied by hand.
				try {
					System.Windows.Clipboard.SetText(command);
					copy.Content = "Copied";
				} catch (ExternalException) {
					text.Focus();
					text.SelectAll();
				}
			};
			this.profileActions.Children.Add(copy);
		}
		TextBlock state = Text("Your test result   ·   " + Result(game, profile), 12.0, Muted);
		this.profileActions.Children.Add(state);
		WrapPanel results = new WrapPanel
		{
			Margin = new Thickness(0.0, 5.0, 0.0, 0.0)
		};
		this.profileActions.Children.Add(results);
		string[] array = new string[]
		{
			"Passed",
			"Needs work",
			"Untested"
		};
		// Each button captures its own value, so a click stores that exact label under the result
		// key, updates the line above the buttons and refreshes the detail pane.
		for (int i = 0; i < array.Length; i++) {
			string value = array[i];
			Button b = new Button
			{
				Content = value,
				Margin = new Thickness(0.0, 0.0, 4.0, 0.0),
				BorderBrush = Paint("#505264"),
				FontSize = 11.0
			};
			b.Click += delegate
			{
				this.prefs.Results[MainWindow.ResultKey(game, profile)] = value;
				SavePreferences();
				state.Text = "Your test result   ·   " + value;
				this.RefreshDetail();
			};
			results.Children.Add(b);
		}
	}

	/// <summary>
	/// Returns a console command only for exact title and profile matches; any other pair gets null
	/// and the command box is skipped.
	/// </summary>
	private static string CommandsFor(string title, string profile)
	{
		if (title == "ARK: Survival Evolved" && profile == "Creative building") {
			return "cheat GCM";
		}
		if ((title == "Grand Theft Auto V Enhanced" || title == "Grand Theft Auto V Legacy") && profile == "Restore health and armor") {
			return "TURTLE";
		}
		if ((title == "Grand Theft Auto V Enhanced" || title == "Grand Theft Auto V Legacy") && profile == "Five-minute invincibility") {
			return "PAINKILLER";
		}
		if ((title == "Grand Theft Auto V Enhanced" || title == "Grand Theft Auto V Legacy") && profile == "Recharge special ability") {
			return "POWERUP";
		}
		return null;
	}

	private void SettingsClick(object s, RoutedEventArgs e)
	{
		OpenSheet("Settings", "Glass tint darkens the desktop behind BellaRo. Frost softens its edges.");
	}

	private void DiscordClick(object s, RoutedEventArgs e)
	{
		OpenSheet("Discord", "Join the Nimbus Forge community on Discord.", "https://discord.gg/your-invite", "Open Discord");
	}

	private void SupportClick(object s, RoutedEventArgs e)
	{
		OpenSheet("Support", "Contact Nimbus Forge at support@nimbusforge.example.", "mailto:support@nimbusforge.example", "Open email draft");
	}

	private void CloseSheet(object s, RoutedEventArgs e)
	{
		DismissSheet();
	}

	/// <summary>
	/// Commits the tint before hiding the sheet, then returns focus to the element that held it
	/// when the sheet opened.
	/// </summary>
	private void DismissSheet()
	{
		CommitTint();
		Sheet.Visibility = Visibility.Collapsed;
		if (sheetOwner != null) {
			Keyboard.Focus(sheetOwner);
		}
	}

	private void SheetActionClick(object s, RoutedEventArgs e)
	{
		if (sheetUrl != null) {
			OpenPath(this.sheetUrl);
		}
	}

	/// <summary>
	/// Hands the target to the shell, so files, folders, protocol URIs and web links all open with
	/// their registered handler. Empty or null input returns false without trying. A null Process
	/// still counts as success, and a shell failure shows a message box and returns false.
	/// </summary>
	private bool OpenPath(string target)
	{
		if (string.IsNullOrEmpty(target)) {
			return false;
		}
		try {
			Process process = System.Diagnostics.Process.Start(new ProcessStartInfo(target)
			{
				UseShellExecute = true
			});
			try
			{
				return true;
			}
			finally
			{
				if (process != null)
				{
					process.Dispose();
				}
			}
		} catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is System.InvalidOperationException) {
			System.Windows.MessageBox.Show(this, "Windows could not open this location.", "BellaRo");
			return false;
		}
	}

	/// <summary>
	/// While the sheet is visible, only Escape is acted on and it closes the sheet; other shortcuts
	/// such as Ctrl+F are ignored until it closes.
	/// </summary>
	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		base.OnPreviewKeyDown(e);
		if (Sheet.Visibility == Visibility.Visible) {
			if (e.Key == System.Windows.Input.Key.Escape) {
				DismissSheet();
				e.Handled = true;
			}
			return;
		}
		// Ctrl+F is matched only with no other modifier held, and it focuses and selects the
		// search box.
		if (e.Key == System.Windows.Input.Key.F && Keyboard.Modifiers == ModifierKeys.Control) {
			SearchBox.Focus();
			SearchBox.SelectAll();
			e.Handled = true;
		}
	}

	private void MinClick(object s, RoutedEventArgs e)
	{
		base.WindowState = WindowState.Minimized;
	}

	private void MaxClick(object s, RoutedEventArgs e)
	{
		// Switches between maximized and normal, so a minimized window would become maximized.
		base.WindowState = ((base.WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized);
	}

	private void CloseClick(object s, RoutedEventArgs e)
	{
		Close();
	}
}
