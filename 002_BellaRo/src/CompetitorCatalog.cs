using System.Text.Json;

namespace BellaRo;

/// <summary>The game directory: titles listed without BellaRo controls, each with its source.</summary>
internal static class CompetitorCatalog
{
    internal sealed record Entry(string Title, string SourceUrl);

    /// <summary>Reads the embedded directory list; a missing resource gives an empty list.</summary>
    internal static IReadOnlyList<Entry> Read()
    {
        using Stream? data = typeof(CompetitorCatalog).Assembly.GetManifestResourceStream("BellaRo.CompetitorCatalog");
        return data is null ? [] : JsonSerializer.Deserialize<Entry[]>(data) ?? [];
    }
}
