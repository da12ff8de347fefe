namespace BellaRo;

/// <summary>
/// An Epic Games launcher install: its app name (Fortnite's is "Fortnite") and the launcher URI
/// that starts it, null when the manifest lacks the catalog ids the URI needs.
/// </summary>
internal sealed record EpicApp(string Artifact, string? LaunchUri);
