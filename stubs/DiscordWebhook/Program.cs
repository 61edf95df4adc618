// Stand-in for a Discord webhook, which can't be reached here. It is not Discord: it listens on
// https://localhost:<port> with the self-signed certificate that make-cert.sh makes (and has Mono
// trust), takes a POST to /api/webhooks/<id>/<token> with the JSON that PalManager's SendDiscord
// sends, prints "[<username>] <content>" and answers 204 as the real webhook does; anything else
// is refused.
//   dotnet stubs/DiscordWebhook/bin/Debug/net10.0/DiscordWebhook.dll <port>
// The webhook URL to give PalManager is then https://localhost:<port>/api/webhooks/1/token.
using System.Security.Cryptography.X509Certificates;

var port = int.Parse(args[0]);
var dir = Path.Combine(AppContext.BaseDirectory, "..", "..", "..");
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "localhost.pem"), Path.Combine(dir, "localhost.key"));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.UseHttps(cert)));
var app = builder.Build();
app.MapPost("/api/webhooks/{id}/{token}", (Message m) =>
{
    Console.WriteLine($"[{m.username}] {m.content}");
    return Results.NoContent();
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Webhook stand-in listening on https://localhost:{port}/api/webhooks/<id>/<token>"));
app.Run();

record Message(string? username, string? content);
