using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BellaRo;

/// <summary>
/// The Starlane account API: device pairing, account status, trial start and trial feedback, and
/// the account secret kept for the current Windows user.
/// </summary>
internal static class CosmicTrialClient
{
    /// <summary>
    /// The account site. The API lives under {base}/api/; BELLARO_ACCOUNT_API points it at another
    /// base, such as stubs/AccountServer.
    /// </summary>
    internal const string DefaultApiBase = "https://www.starlane.example";
    private static readonly string SecretFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRio", "BellaRo", "account.bin");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal sealed record Device(string Secret, string Code);
    /// <summary>ExpiresAt is in Unix milliseconds.</summary>
    internal sealed record GamePass(uint SteamId, long ExpiresAt);
    /// <summary>TrialExpiresAt is in Unix milliseconds.</summary>
    internal sealed record Status(string? State, long? TrialExpiresAt, GamePass[]? GamePasses, bool ExtensionAvailable);

    /// <summary>Null when no secret is stored; a file of another user or PC fails to decrypt.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static string? LoadSecret() => File.Exists(SecretFile)
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SecretFile), null, DataProtectionScope.CurrentUser))
        : null;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static void SaveSecret(string secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SecretFile)!);
        File.WriteAllBytes(SecretFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));
    }

    internal static async Task<Device> StartAsync()
    {
        Device device = await SendAsync<Device>(HttpMethod.Post, "device", null, null);
        return device.Secret is null || device.Code is null
            ? throw new InvalidOperationException("The account server sent an incomplete sign-in code.") : device;
    }

    internal static Task<Status> StatusAsync(string secret) => SendAsync<Status>(HttpMethod.Get, "status", secret, null);

    internal static Task<Status> ActivateAsync(string secret) => SendAsync<Status>(HttpMethod.Post, "trial", secret, null);

    internal static Task<Status> FeedbackAsync(string secret, string message) =>
        SendAsync<Status>(HttpMethod.Post, "feedback", secret, new { message });

    /// <summary>
    /// Every failure is an HttpRequestException, TaskCanceledException, IOException or
    /// InvalidOperationException, the types the window's handlers catch.
    /// </summary>
    private static async Task<T> SendAsync<T>(HttpMethod method, string path, string? secret, object? body) where T : class
    {
        string api = Environment.GetEnvironmentVariable("BELLARO_ACCOUNT_API") ?? DefaultApiBase;
        using var request = new HttpRequestMessage(method, api.TrimEnd('/') + "/api/" + path);
        if (secret is not null) request.Headers.Authorization = new("Bearer", secret);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        using HttpResponseMessage response = await Http.SendAsync(request);
        // A refused or revoked secret says "Sign in": only that message makes the window drop it.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Sign in again: the account server did not accept this PC's sign-in.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The account server answered {(int)response.StatusCode}. Try again later.");
        try { return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), Json) ?? throw new JsonException(); }
        catch (JsonException) { throw new InvalidOperationException("The account server sent an answer BellaRo cannot read."); }
    }
}
