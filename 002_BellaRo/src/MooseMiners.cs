namespace BellaRo;

/// <summary>
/// The live connection to a running Moose Miners game (SteamId 2591410). Nothing in this
/// repository describes how the game is reached, so every call refuses with a message the panel
/// shows.
/// </summary>
internal static class MooseMiners
{
    internal static void Connect() => throw Unsupported();

    internal static void Normal() => throw Unsupported();

    internal static void SetPercent(decimal percent) => throw Unsupported();

    static InvalidOperationException Unsupported() => new("BellaRo cannot connect to Moose Miners yet.");
}
