namespace BellaRo;

/// <summary>
/// The saved team balance of SteamId 5335510. Nothing in this repository describes that game's
/// save data, so every call refuses with a message the panel shows.
/// </summary>
internal static class MoonWallet
{
    internal sealed record State(decimal Bonus, decimal Balance);

    internal static string[] Find() => throw Unsupported();

    internal static State Read(string path) => throw Unsupported();

    internal static State Set(string path, int bonus) => throw Unsupported();

    static InvalidOperationException Unsupported() => new("BellaRo cannot read this game's saves yet.");
}
