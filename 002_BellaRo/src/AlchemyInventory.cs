namespace BellaRo;

/// <summary>
/// BellaRo's in-game inventory tools for Alchemy Factory (SteamId 3669570). Nothing in this
/// repository describes the game's inventory or how the tools reach the running game, so every call
/// refuses with a message the panel shows.
/// </summary>
internal static class AlchemyInventory
{
    internal sealed record Item(string Id, string Name, int DefaultQuantity)
    {
        public override string ToString() => Name;
    }

    internal sealed record Stack(string Id, string Name, int Quantity)
    {
        public override string ToString() => $"{Name} × {Quantity}";
    }

    internal sealed record State(Item[] Catalog, Stack[] Stacks);

    internal static void Install(string folder) => throw Unsupported();

    internal static State Read() => throw Unsupported();

    internal static string Add(string itemId, int quantity) => throw Unsupported();

    internal static string Duplicate(string stackId) => throw Unsupported();

    internal static void Publish() => throw Unsupported();

    internal static InvalidDataException Unsupported() => new("BellaRo's Alchemy Factory inventory tools are not available yet.");
}

/// <summary>
/// Prepares the game's files for the inventory tools; refuses for the same reason as
/// AlchemyInventory.
/// </summary>
internal static class AlchemyInventoryTuning
{
    internal static string Prepare(string? executable) => throw AlchemyInventory.Unsupported();
}
