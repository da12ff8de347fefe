namespace BellaRo;

/// <summary>
/// As a record, two profiles with the same four strings compare equal.
/// </summary>
internal sealed record GameProfile(string Title, string Method, string Instructions, string SourceUrl);
