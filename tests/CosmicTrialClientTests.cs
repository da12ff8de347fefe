using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BellaRo.Tests;

[Collection("User folders")]
public class CosmicTrialClientTests : IDisposable
{
    /// <summary>
    /// Clears the variable after each test so no later client call reaches a stale port.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("BELLARO_ACCOUNT_API", null);

    static int UseFreePort()
    {
        // Port 0 lets the OS choose a free port. The probe is stopped so a server can bind that
        // port, and the variable points the client at it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("BELLARO_ACCOUNT_API", $"http://localhost:{port}");
        return port;
    }

    [Fact]
    public async Task AccountCheck_StandInRefusesEveryCallWithSignIn()
    {
        string port = UseFreePort().ToString();
        // Runs AccountServer.dll from the test output folder with the port as its only argument.
        using var server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "AccountServer.dll"), port]) { RedirectStandardOutput = true })!;
        try
        {
            // Waiting for the ready line keeps the calls from being sent before the listener is
            // up.
            Assert.StartsWith("Account stand-in listening", await server.StandardOutput.ReadLineAsync());
            // Every one of the four client calls must throw InvalidOperationException whose
            // message mentions Sign in.
            foreach (Func<Task> call in new Func<Task>[] { CosmicTrialClient.StartAsync, () => CosmicTrialClient.StatusAsync("secret"),
                () => CosmicTrialClient.ActivateAsync("secret"), () => CosmicTrialClient.FeedbackAsync("secret", "The loot controls were clear.") })
                Assert.Contains("Sign in", (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message);
        }
        finally { server.Kill(); server.WaitForExit(); }
    }

    [Fact]
    public async Task AccountCheck_ReadsStatusAndKeepsOtherFailuresApartFromSignIn()
    {
        using var server = new HttpListener { Prefixes = { $"http://localhost:{UseFreePort()}/" } };
        server.Start();
        // Starts the client call before accepting, since GetContextAsync waits for that call's
        // request. It then checks the bearer header, answers with the given code and body, and
        // returns the client's result.
        async Task<CosmicTrialClient.Status> Answer(int code, string body)
        {
            Task<CosmicTrialClient.Status> call = CosmicTrialClient.StatusAsync("secret");
            HttpListenerContext context = await server.GetContextAsync();
            Assert.Equal("Bearer secret", context.Request.Headers["Authorization"]);
            context.Response.StatusCode = code;
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
            context.Response.Close();
            return await call;
        }
        var status = await Answer(200, """{"state":"trial","trialExpiresAt":1800000,"gamePasses":[{"steamId":251570,"expiresAt":86400000}],"extensionAvailable":true}""");
        // Status reads state, trial expiry and extension availability from the JSON body.
        Assert.Equal(("trial", 1800000L, true), (status.State, status.TrialExpiresAt, status.ExtensionAvailable));
        Assert.Equal([new CosmicTrialClient.GamePass(251570, 86400000)], status.GamePasses!);
        // A server fault or an unreadable answer must not make the window drop the secret.
        foreach (var (code, body) in new[] { (500, "{}"), (200, "<html>"), (200, "null") })
            Assert.DoesNotContain("Sign in", (await Assert.ThrowsAsync<InvalidOperationException>(() => Answer(code, body))).Message);
    }

    [Fact]
    public async Task AccountCheck_UnreachableServerIsANetworkError()
    {
        // With nothing bound to the freed port the connection fails, and the client surfaces
        // HttpRequestException itself, not an InvalidOperationException.
        UseFreePort();
        await Assert.ThrowsAsync<HttpRequestException>(() => CosmicTrialClient.StatusAsync("secret"));
    }
}
