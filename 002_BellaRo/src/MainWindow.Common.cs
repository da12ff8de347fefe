/*
 * Shared helpers for the main window. A Game record holds an entry's id, launcher and executable,
 * and Preferences holds the settings. The Is…Error predicates each test StackFileError first and
 * then a set of exception types that depends on the operation. Small factories build combo items
 * and buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BellaRo;

public partial class MainWindow : Window
{
    private static readonly TimeSpan LaunchCooldown = TimeSpan.FromSeconds(10);

    private sealed record Game(
        string Title,
        string Platform,
        string Folder,
        uint SteamId,
        EpicApp? Epic = null,
        string? CatalogUrl = null)
    {
        /// <summary>
        /// Non-Steam games use their folder, or the title when the folder is null, as the id; Steam
        /// games use a prefixed id, so SteamId 440 gives "steam/440".
        /// </summary>
        public string Id => SteamId == 0 ? Folder ?? Title : "steam/" + SteamId;
        /// <summary>
        /// Needs Epic metadata plus a case-insensitive match on either the Epic artifact or the
        /// title, so a Steam title "Fortnite" is not counted.
        /// </summary>
        public bool IsFortnite => Epic is not null
            && (string.Equals(Epic.Artifact, "Fortnite", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Title, "Fortnite", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// The game's main executable: the only .exe at the top of its folder, or null.
        /// </summary>
        public string? Exe => Folder is not null && Directory.Exists(Folder) && Directory.GetFiles(Folder, "*.exe") is [var exe] ? exe : null;
        /// <summary>
        /// A null folder means no launcher. Otherwise a nonzero SteamId means Steam, and an Epic
        /// entry counts only when it has a LaunchUri.
        /// </summary>
        public string? Launcher => Folder is null
            ? null
            : SteamId == 0 ? (Epic?.LaunchUri is null ? null : "Epic Games") : "Steam";
    }

    private sealed class Preferences
    {
        /// <summary>
        /// Case-insensitive sets, so ids that differ only in case are stored once.
        /// </summary>
        public HashSet<string> Favorites { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public bool FrostGlass { get; set; } = false;
        public bool LiveGlass { get; set; } = true;
        public int GlassTint { get; set; } = 25;
        public bool Motion { get; set; } = true;
        public HashSet<string> StreamerGames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public int ResourceStackLimit { get; set; } = ResourceStacks.DefaultLimit;
        /// <summary>
        /// Uses case-insensitive keys, like the sets above.
        /// </summary>
        public Dictionary<string, string> Results { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    internal static bool IsSaveOrLaunchError(Exception ex) =>
        StackFileError(ex) || ex is JsonException or FormatException or Win32Exception;

    internal static bool IsSaveTextError(Exception ex) =>
        StackFileError(ex) || ex is JsonException or FormatException
            or System.Text.DecoderFallbackException;

    internal static ComboBoxItem CreatePathItem(string path)
    {
        // "C:\Saves\slot1.sav" gives "Saves / slot1.sav". With no parent, the null name
        // concatenates as empty, giving " / slot1.sav".
        var folder = Directory.GetParent(path)?.Name + " / " + Path.GetFileName(path);
        // The full path goes in Tag for lookup and in ToolTip for display.
        return new ComboBoxItem { Content = folder, Tag = path, ToolTip = path };
    }

    internal static bool IsProfileTextError(Exception ex)
    {
        return StackFileError(ex) || ex is JsonException or FormatException or
            System.Text.DecoderFallbackException;
    }

    /// <summary>
    /// Copies the state's bonus and builds a status line naming the trained-skill count.
    /// </summary>
    private static BonusState TrainingBonus(DragonwildsTraining.State s) =>
        new(s.Bonus, $"{s.Name} · {s.Skills} trained skills eligible.");

    private static BonusState WalletBonus(MoonWallet.State s) =>
        new(s.Bonus, $"Saved team balance: {s.Balance:N2} credits.");

    private sealed record BonusState(decimal Amount, string Status);

    /// <summary>
    /// Archive reads also accept InvalidDataException and OverflowException, beyond the JSON and
    /// format errors.
    /// </summary>
    internal static bool IsArchiveSaveError(Exception ex)
    {
        return StackFileError(ex) || ex is
            JsonException or OverflowException or FormatException or
            InvalidDataException;
    }

    internal static bool IsJsonError(Exception ex) =>
        StackFileError(ex) || ex is JsonException;

    internal static bool IsSaveValueError(Exception ex) =>
        StackFileError(ex) || ex is JsonException or FormatException or OverflowException;

    internal static bool IsConfigValueError(Exception ex)
    {
        return StackFileError(ex)
            || ex is JsonException or FormatException or OverflowException;
    }

    /// <summary>
    /// The left margin of 4 spaces buttons placed side by side in a row.
    /// </summary>
    internal static Button CreateActionButton(string label)
    {
        return new Button { Content = label, FontSize = 11, Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(4, 0, 0, 0) };
    }

    internal static bool IsJsonOrFormatError(Exception e)
    {
        return StackFileError(e) || e is
            System.Text.Json.JsonException or FormatException;
    }

    internal static bool IsSettingsError(Exception ex)
    {
        return StackFileError(ex) || ex is JsonException or FormatException;
    }
}
