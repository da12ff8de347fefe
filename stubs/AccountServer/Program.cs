// Stand-in for the Starlane account server that CosmicTrialClient calls (see the README).
// It refuses every request with 401 and a short JSON error, so it grants no account, trial or pass.
// Run: dotnet AccountServer.dll PORT  (listens on http://localhost:PORT/ and prints one line when ready)
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine("Account stand-in listening on " + listener.Prefixes.First());
byte[] body = """{"error":"unauthorized"}"""u8.ToArray();
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    context.Response.StatusCode = 401;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
