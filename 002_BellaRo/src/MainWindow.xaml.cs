/*
 * Handles account access for the window. At startup it reads a saved account secret, asks the
 * status service for the account state, and maps that answer to a CosmicAccessMode, which then
 * turns trial effects on or off and decides what the detail panel shows. A timer tick removes
 * expired game passes, updates the trial countdown, ends a trial locally when its deadline passes,
 * and rechecks the account at least 15 seconds after the previous check. Connecting an account
 * pairs this device: it opens a verification page, then polls until the state leaves "pending".
 * Most actions report their outcome through accessError followed by RefreshDetail, and accessBusy
 * keeps user-started account actions from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace BellaRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Current account state. ApplyAccess sets it from the server's state string, and the fallback,
    /// pairing and expiry paths set Guest, Pending or Expired directly.
    /// </summary>
    private MainWindow.CosmicAccessMode accessMode;
    /// <summary>
    /// A null value means no signed-in device. PollPairingAsync compares its own secret against
    /// this field, so replacing or clearing it stops an older pairing poll.
    /// </summary>
    private string accessSecret;
    private string pendingCode;
    private string accessError;
    /// <summary>
    /// Folder picked in ChooseTrialSave; StartTrialAsync refuses to start a trial until one is
    /// chosen.
    /// </summary>
    private string selectedTrialSave;
    /// <summary>
    /// Trial end time in Unix milliseconds, compared against
    /// DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().
    /// </summary>
    private long? trialExpiresAt;
    /// <summary>
    /// Comes from the last status; SendFeedbackAsync does nothing unless it is true.
    /// </summary>
    private bool extensionAvailable;
    private bool trialFinished;
    private bool accessBusy;
    /// <summary>
    /// Separate from accessBusy: it only stops RefreshAccessAsync from re-entering while an earlier
    /// check is still awaiting, for example when the async tick fires again.
    /// </summary>
    private bool accessChecking;
    /// <summary>
    /// May be null; AccessTick writes the countdown only when it is set.
    /// </summary>
    private TextBlock countdownText;
    /// <summary>
    /// ComboBox control template: a bordered toggle opens a popup named PART_Popup (the part name
    /// ComboBox looks for), the selected item is shown over the toggle, borders turn blue on hover
    /// or keyboard focus, and the control drops to half opacity when disabled.
    /// </summary>
    private const string LootPickerTemplate = """
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ComboBox">
  <Grid>
    <ToggleButton Focusable="False" ClickMode="Press" IsChecked="{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}">
      <ToggleButton.Template><ControlTemplate TargetType="ToggleButton"><Border x:Name="bg" Background="#292B37" BorderBrush="#686B80" BorderThickness="1" CornerRadius="4"/><ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="bg" Property="BorderBrush" Value="#87AFFF"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template>
    </ToggleButton>
    <ContentPresenter IsHitTestVisible="False" VerticalAlignment="Center" Margin="8,0,19,0" Content="{TemplateBinding SelectionBoxItem}" ContentTemplate="{TemplateBinding SelectionBoxItemTemplate}"/>
    <Path IsHitTestVisible="False" Data="M 0,0 L 4,4 8,0" Stroke="#BCBED0" StrokeThickness="1.4" HorizontalAlignment="Right" VerticalAlignment="Center" Margin="0,0,7,0"/>
    <Popup x:Name="PART_Popup" IsOpen="{TemplateBinding IsDropDownOpen}" Placement="Bottom" AllowsTransparency="True" Focusable="False">
      <Border Background="#242735" BorderBrush="#686B80" BorderThickness="1" CornerRadius="4" MinWidth="{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}">
        <ScrollViewer MaxHeight="{TemplateBinding MaxDropDownHeight}" CanContentScroll="True" VerticalScrollBarVisibility="Auto"><ItemsPresenter KeyboardNavigation.DirectionalNavigation="Contained"/></ScrollViewer>
      </Border>
    </Popup>
    <Border x:Name="focus" IsHitTestVisible="False" BorderThickness="1" CornerRadius="4"/>
  </Grid>
  <ControlTemplate.Triggers><Trigger Property="IsKeyboardFocusWithin" Value="True"><Setter TargetName="focus" Property="BorderBrush" Value="#87AFFF"/></Trigger><Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value=".5"/></Trigger></ControlTemplate.Triggers>
</ControlTemplate>
""";
    private const string StreamerVerifiedTag = "streamer-verified-no-visible-settings-change";

    private const string ReleaseFeed = "https://talmerio.com/updates/bellaro/windows-x64/";
    private Velopack.UpdateManager updateManager;
    private Velopack.VelopackAsset preparedUpdate;
    private bool updateInProgress;
    private bool restartRequested;

    private MainWindow.Game selected;
    private bool favoritesOnly;
    private bool profilesOnly;
    private bool ready;
    private bool discoveryComplete;
    private bool tintDirty;
    private string highlightedGameId;
    private bool scanning;
    private string sheetUrl;
    private StackPanel profileActions;
    private IInputElement sheetOwner;
    private int detailVersion;

    private bool glassRefreshPending, glassActive;
    private HwndSource glassSource;

    /// <summary>
    /// The tick handler is attached before loading starts. The load task is discarded, so the
    /// caller continues while the secret is read and checked.
    /// </summary>
    private void InitializeAccess()
    {
        accessClock.Tick += AccessTick;
        accessClock.Start();
        _ = LoadAccessAsync();
    }

    private async Task LoadAccessAsync()
    {
        // Read, decryption or permission failures count as having no saved sign-in, and the
        // message asks the user to connect again.
        try { accessSecret = CosmicTrialClient.LoadSecret(); }
        catch (Exception Exception) when (Exception is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            accessError = "The saved sign-in could not be read. Connect your account again.";
            accessSecret = null;
        }

        // Without a secret there is nothing to check, so the window shows Guest without a network
        // call.
        if (accessSecret is null)
        {
            accessMode = MainWindow.CosmicAccessMode.Guest;
            RefreshDetail();
        }
        else
        {
            await RefreshAccessAsync();
        }
    }

    private async Task RefreshAccessAsync()
    {
        // Returns early on re-entry, or when no secret exists because signing out or a rejected
        // sign-in cleared it.
        if (accessChecking || accessSecret is null) return;
        accessChecking = true;
        try
        {
            // Cleared before the request so a successful check leaves no stale error on the panel.
            accessError = null;
            CosmicTrialClient.Status status = await CosmicTrialClient.StatusAsync(accessSecret);
            ApplyAccess(status);
        }
        catch (Exception Exception) when (Exception is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            // A trial deadline is useful only while the server confirms it.
            // Do not let temporary local cleanup block the account status check.
            try { TrialEffects.Disable(); }
            catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException)
            { Trace.TraceWarning("Trial cleanup after account check: {0}", cleanupError.Message); }
            // Any failed check falls back to Guest, with no deadline and no passes, so no paid or
            // trial controls stay usable on stale data.
            accessMode = MainWindow.CosmicAccessMode.Guest; trialExpiresAt = null;
            gamePasses = []; accessError = "Account check unavailable. Controls are paused until access is confirmed.";
            // A failure whose message mentions "Sign in" clears only the in-memory secret, which
            // stops further automatic checks during this session.
            if (Exception is InvalidOperationException && Exception.Message.Contains("Sign in", StringComparison.OrdinalIgnoreCase))
            {
                accessSecret = null; // Do not retry an expired/revoked account secret.
            }
            RefreshDetail();
        }
        finally
        {
            accessChecking = false;
            // The next check is scheduled 15 seconds after this one finishes, whether it succeeded
            // or failed. If a check ends at 12:00:00, the tick checks again at 12:00:15 or later.
            nextAccessCheck = DateTime.UtcNow.AddSeconds(15);
        }
    }

    private void ApplyAccess(CosmicTrialClient.Status status)
    {
        // Maps the state string to a mode. Any other string, including null, becomes Guest.
        MainWindow.CosmicAccessMode state = status.State switch
        {
            "pending" => MainWindow.CosmicAccessMode.Pending,
            "available" => MainWindow.CosmicAccessMode.Available,
            "unavailable" => MainWindow.CosmicAccessMode.Unavailable,
            "trial" => MainWindow.CosmicAccessMode.Trial,
            "expired" => MainWindow.CosmicAccessMode.Expired,
            "subscribed" => MainWindow.CosmicAccessMode.Subscribed,
            _ => MainWindow.CosmicAccessMode.Guest,
        };
        trialExpiresAt = status.TrialExpiresAt;
        // A null pass list counts as empty. Passes already expired are dropped; because the
        // comparison is strict, a pass that expires at exactly the current millisecond is removed.
        gamePasses = (status.GamePasses ?? []).Where(pass =>
            pass.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).ToArray();
        extensionAvailable = status.ExtensionAvailable;
        // A trial applies its deadline and resumes effects only when the server sends an end time.
        // A failed resume is reported, but the mode still becomes Trial.
        if (state == MainWindow.CosmicAccessMode.Trial && trialExpiresAt is not null)
        {
            TrialEffects.SetDeadline(trialExpiresAt.Value);
            try { TrialEffects.Resume(); }
            catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                accessError = "The trial is active, but previous settings could not be restored.";
                Trace.TraceWarning("Trial resume: {0}", Exception.Message);
            }
        }
        accessMode = state;
        // An expired trial turns effects off. If that fails, the user is told to close the game,
        // since some effects may still be present.
        if (accessMode == MainWindow.CosmicAccessMode.Expired)
        {
            try { TrialEffects.Disable(); }
            catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException)
            {
                accessError = "Trial ended. Close the game to reset any remaining effects.";
                Trace.TraceWarning("Trial cleanup: {0}", Exception.Message);
            }
        }
        else if (accessMode == MainWindow.CosmicAccessMode.Subscribed)
        {
            TrialEffects.ClearDeadline();
            TrialEffects.Resume();
        }
        RefreshDetail();
    }

    /// <summary>
    /// Runs on every clock tick. It does local expiry work first, then checks the account when a
    /// check is due.
    /// </summary>
    private async void AccessTick(object sender, EventArgs args)
    {
        if (gamePasses.Length > 0)
        {
            // Do not wait for the next account poll to hide a game-specific
            // supporter pass after its local expiry.
            CosmicTrialClient.GamePass[] current = gamePasses.Where(pass =>
                pass.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).ToArray();
            // The count only changes when a pass has expired, so the panel is redrawn only then
            // rather than on every tick.
            if (current.Length != gamePasses.Length)
            {
                gamePasses = current;
                RefreshDetail();
            }
        }
        if (accessMode == MainWindow.CosmicAccessMode.Trial && trialExpiresAt is not null)
        {
            // Milliseconds left, used as a local deadline. For example, 90000 ms is shown as
            // "01:30 remaining". The mm:ss format drops hours, so 3723000 ms shows "02:03".
            long remaining = trialExpiresAt.Value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The trial ends locally as soon as its time runs out, without waiting for the server.
            // Effects are turned off and the mode becomes Expired.
            if (remaining <= 0)
            {
                try { TrialEffects.Disable(); }
                catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException)
                {
                    accessError = "Trial ended. Close the game to reset any remaining effects.";
                }
                accessMode = MainWindow.CosmicAccessMode.Expired;
                RefreshDetail();
            }
            else if (countdownText is not null)
            {
                countdownText.Text = TimeSpan.FromMilliseconds(remaining).ToString(@"mm\:ss") + " remaining";
            }
        }

        // Renewal and manual edits are eventually visible without polling hard.
        if (accessSecret is not null && DateTime.UtcNow >= nextAccessCheck && !accessChecking)
            await RefreshAccessAsync();
    }

    /// <summary>
    /// Starts device pairing. The secret is saved to disk before the mode becomes Pending, so after
    /// a restart LoadAccessAsync can pick up the same device and see its pending state.
    /// </summary>
    private async Task ConnectAccountAsync()
    {
        if (accessBusy) return;
        accessBusy = true; accessError = null;
        try
        {
            CosmicTrialClient.Device device = await CosmicTrialClient.StartAsync();
            CosmicTrialClient.SaveSecret(device.Secret);
            accessSecret = device.Secret;
            pendingCode = device.Code;
            accessMode = MainWindow.CosmicAccessMode.Pending;
            RefreshDetail();
            // The code is escaped with Uri.EscapeDataString so it is safe to use as a query value.
            pendingVerificationUri = "https://www.talmerio.com/spacecraft/save-editor/account/?cosmicDevice=" + Uri.EscapeDataString(device.Code);
            OpenWebsite(pendingVerificationUri);
            // The poll runs without being awaited, so accessBusy is released as soon as the
            // browser opens.
            _ = PollPairingAsync(device.Secret);
        }
        catch (Exception Exception) when (Exception is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException or System.Security.Cryptography.CryptographicException)
        { accessError = Exception.Message; RefreshDetail(); }
        finally { accessBusy = false; }
    }

    private async Task PollPairingAsync(string secret)
    {
        // Polls every 2 seconds for up to 150 attempts, about 300 seconds in all. It stops early
        // if accessSecret no longer matches this pairing's secret.
        for (int attempt = 0; attempt < 150 && accessSecret == secret; attempt++)
        {
            await Task.Delay(2000);
            try
            {
                CosmicTrialClient.Status status = await CosmicTrialClient.StatusAsync(secret);
                // A still-pending answer uses up an attempt. Network errors and timeouts also
                // retry, while an InvalidOperationException ends polling at once.
                if (status.State == "pending")
                {
                    continue;
                }
                pendingCode = null;
                pendingVerificationUri = null;
                ApplyAccess(status);
                return;
            }
            catch (InvalidOperationException) { break; }
            catch (Exception Exception) when (Exception is HttpRequestException or TaskCanceledException)
            { continue; }
        }
        // The timeout message appears only if this pairing is still the current one and the state
        // is still Pending. It also runs after the break on InvalidOperationException.
        if (accessSecret == secret && accessMode == MainWindow.CosmicAccessMode.Pending)
        {
            accessMode = MainWindow.CosmicAccessMode.Guest;
            accessError = "The sign-in code expired. Connect again.";
            RefreshDetail();
        }
    }

    private async Task StartTrialAsync()
    {
        // A trial can start only from the Available state with a signed-in secret, and never while
        // another account action is running.
        if (accessBusy || accessSecret is null || accessMode != MainWindow.CosmicAccessMode.Available) return;
        MainWindow.Game target = selected;
        // A null selection also fails here: target?.SteamId is null, which is not equal to
        // 251570u.
        if (target?.SteamId != 251570u || target.Folder is null)
        {
            accessError = "Select an installed 7 Days to Die game to start this trial.";
            RefreshDetail();
            return;
        }
        if (selectedTrialSave is null)
        {
            accessError = "Choose the world to back up before starting the trial.";
            RefreshDetail();
            return;
        }
        accessBusy = true;
        try
        {
            // A running game raises an InvalidOperationException, which the catch below shows as
            // the error text.
            if (LootAbundance.IsGameRunning())
                throw new InvalidOperationException("Close 7 Days to Die so BellaRo can back up the chosen world before the trial.");
            // The progress message is shown before the backup runs on a pool thread, so the window
            // stays responsive.
            accessError = "Creating and verifying a local copy of your selected world…"; RefreshDetail();
            // Order matters: the world is backed up and inventory and effects are reset before the
            // server is asked to activate. An exception at any earlier step skips activation, so
            // no trial starts without a backup.
            await Task.Run(() => TrialSaveBackup.Create(selectedTrialSave));
            SevenDaysInventory.Install(null);
            TrialEffects.Disable();
            CosmicTrialClient.Status status = await CosmicTrialClient.ActivateAsync(accessSecret);
            ApplyAccess(status);
            accessError = null;
        }
        catch (Exception Exception) when (Exception is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException or UnauthorizedAccessException)
        { accessError = Exception.Message; RefreshDetail(); }
        finally { accessBusy = false; }
    }

    private async Task SendFeedbackAsync(string message)
    {
        // Feedback can only be sent when the last status offered an extension. The server's reply
        // is applied like any other status.
        if (accessBusy || accessSecret is null || !extensionAvailable) return;
        accessBusy = true;
        try
        {
            CosmicTrialClient.Status status = await CosmicTrialClient.FeedbackAsync(accessSecret, message);
            ApplyAccess(status);
            accessError = "Thanks for the feedback. Your extra 10 minutes have started.";
            RefreshDetail();
        }
        catch (Exception Exception) when (Exception is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        { accessError = Exception.Message; RefreshDetail(); }
        finally { accessBusy = false; }
    }

    private void ChooseTrialSave()
    {
        // Opens in the known save directory and allows only one folder. Cancelling keeps the
        // previous choice and error.
        var dialog = new OpenFolderDialog
        {
            Title = "Select a 7 Days to Die world to back up",
            InitialDirectory = TrialSaveBackup.SaveDirectory,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            selectedTrialSave = dialog.FolderName;
            accessError = null;
            RefreshDetail();
        }
    }

    private async Task RestoreTrialSaveAsync()
    {
        if (accessBusy || !TrialSaveBackup.Available) return;
        // Asks for confirmation first; any answer other than Yes leaves everything unchanged.
        if (MessageBox.Show(this, "Restore the world as it was before your trial? BellaRo will keep a separate copy of its current state. Close the game first.", "Restore pretrial save", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        accessBusy = true;
        try
        {
            // Restore runs on a pool thread and returns the path where the newer save was kept.
            // That path goes into the success message.
            string preserved = await Task.Run(TrialSaveBackup.Restore);
            accessError = "Pretrial save restored. A copy of your newer save was kept on this PC at " + preserved;
        }
        catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        { accessError = Exception.Message; }
        finally { accessBusy = false; RefreshDetail(); }
    }

    private void OpenTrialBackupFolder()
    {
        try
        {
            // Item1 is the backup folder. If no locations exist, an InvalidOperationException
            // turns into the error message below.
            string folder = TrialSaveBackup.ActiveLocations?.Item1
                ?? throw new InvalidOperationException("No trial backup is available.");
            var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = true };
            // Using ArgumentList hands the path to Explorer without manual quoting.
            info.ArgumentList.Add(folder);
            Process.Start(info);
        }
        catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            accessError = "Could not open the backup folder: " + Exception.Message;
            RefreshDetail();
        }
    }

    private void OpenOriginalSaveFolder()
    {
        try
        {
            string folder = TrialSaveBackup.ActiveLocations?.Item2
                ?? throw new InvalidOperationException("No original save location is available.");
            var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = true };
            // Item2 is the original save location. If that folder no longer exists, Explorer opens
            // its parent folder.
            info.ArgumentList.Add(Directory.Exists(folder) ? folder : Path.GetDirectoryName(folder)!);
            Process.Start(info);
        }
        catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            accessError = "Could not open the game save folder: " + Exception.Message;
            RefreshDetail();
        }
    }

    private void OfferAssistedUninstall()
    {
        if (MessageBox.Show(this, "Uninstall BellaRo from this PC? Windows will show its uninstall prompt.", "Uninstall BellaRo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The install root is the parent of the app folder. For example, a base directory of
        // X\app\ is trimmed to X\app, giving X. Update.exe must be in that root and the sq.version
        // marker in the app folder.
        string installRoot = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
        string updater = installRoot is null ? "" : Path.Combine(installRoot, "Update.exe");
        if (installRoot is null || !File.Exists(updater) || !File.Exists(Path.Combine(AppContext.BaseDirectory, "sq.version")))
        {
            // Development and portable copies have no owning Velopack install.
            accessError = "This copy is not a BellaRo installer build. Remove it through Windows Installed apps.";
            RefreshDetail();
            return;
        }
        // If a backup exists, the user chooses: Yes keeps it, No deletes it, Cancel stops. If the
        // deletion fails, the uninstall stops too.
        if (TrialSaveBackup.Available)
        {
            MessageBoxResult keepBackup = MessageBox.Show(this, "Keep the local trial backup? Yes keeps it. No removes BellaRo's trial backup folder. Cancel stops uninstall. Your game saves and recovered copies are never removed.", "Keep trial backup", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (keepBackup == MessageBoxResult.Cancel) return;
            if (keepBackup == MessageBoxResult.No)
            {
                try { TrialSaveBackup.DeleteAppBackups(); }
                catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    accessError = "Could not remove the backup: " + Exception.Message;
                    RefreshDetail();
                    return;
                }
            }
        }
        try
        {
            // Single quotes are doubled so the path stays valid inside the script's single-quoted
            // PowerShell string.
            string quotedUpdate = updater.Replace("'", "''", StringComparison.Ordinal);
            // Velopack's own prompt is intentionally non-silent. Wait only for
            // this process, never the whole Windows Installer service queue.
            string script = "$ErrorActionPreference='Stop';try { while(Get-Process -Id "
                + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " -ErrorAction SilentlyContinue){Start-Sleep -Milliseconds 300};$p=Start-Process -FilePath '"
                + quotedUpdate + "' -ArgumentList 'uninstall' -PassThru -Wait -WindowStyle Normal;"
                + "Add-Type -AssemblyName System.Windows.Forms;"
                + "if($p.ExitCode -eq 0){[System.Windows.Forms.MessageBox]::Show('Thank you for trying BellaRo. We appreciate your time. You can download it again from talmerio.com anytime.','BellaRo') | Out-Null}"
                + "else{[System.Windows.Forms.MessageBox]::Show('BellaRo uninstall did not finish. You can retry from Windows Installed apps.','BellaRo') | Out-Null}} "
                + "catch { Add-Type -AssemblyName System.Windows.Forms;[System.Windows.Forms.MessageBox]::Show('BellaRo uninstall could not finish. You can retry from Windows Installed apps.','BellaRo') | Out-Null }";
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no command-line escaping.
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList = { "-NoProfile", "-WindowStyle", "Hidden", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }
            });
            // The app shuts down right after launching the script, because the script waits for
            // this process to exit before starting the uninstall.
            Application.Current.Shutdown();
        }
        catch (Exception Exception) when (Exception is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            accessError = "Uninstall could not start: " + Exception.Message;
            RefreshDetail();
        }
    }

    /// <summary>
    /// Row that Button adds to. It must be set before Button is called.
    /// </summary>
    private WrapPanel actions;
    private string? pendingVerificationUri;
    private FrameworkElement? trialDecisionPanel;

    /// <summary>
    /// Adds a button that runs the action to the access panel's current row of actions.
    /// </summary>
    private void Button(string label, Action onClick)
    {
        var button = new Button { Content = label, FontSize = 11, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 5, 5) };
        // The click calls the action directly; each action checks accessBusy or its own
        // preconditions itself.
        button.Click += (_, _) => onClick();
        actions.Children.Add(button);
    }

    /// <summary>
    /// Ends the trial after the save choice: the trial's effects are not resumed later, and the
    /// expired panel moves on to the uninstall question.
    /// </summary>
    private async Task ContinueAfterTrialAsync()
    {
        if (accessBusy) return;
        accessBusy = true;
        try
        {
            // Runs on a pool thread. trialFinished is set only if ForgetResume succeeds; a failure
            // leaves the panel on the save choice and shows the error.
            await Task.Run(TrialEffects.ForgetResume);
            trialFinished = true;
        }
        catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException)
        { accessError = Exception.Message; }
        finally { accessBusy = false; RefreshDetail(); }
    }

    /// <summary>
    /// A trial's local effects end with the window; subscribers keep theirs.
    /// </summary>
    private void StopTrialEffectsOnClose()
    {
        // Only an active trial has its effects turned off on close; subscribers and every other
        // mode are left untouched.
        if (accessMode != MainWindow.CosmicAccessMode.Trial) return;
        try { TrialEffects.Disable(); }
        catch (Exception Exception) when (Exception is IOException or UnauthorizedAccessException)
        { Trace.TraceWarning("Trial cleanup on close: {0}", Exception.Message); }
    }

    /// <summary>
    /// UseShellExecute lets Windows open the address in the default browser.
    /// </summary>
    private static void OpenWebsite(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
