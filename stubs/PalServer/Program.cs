// Stand-in for the Palworld dedicated server (PalServer-Win64-Shipping-Cmd.exe), which can't be
// had here. It is not a game server: it only lets PalManager's own code run. SteamCMD's stand-in
// installs it under the server folder, and PalManager starts it there as its working folder.
// With RESTAPIEnabled=True in Pal/Saved/Config/WindowsServer/PalWorldSettings.ini it serves the
// REST API that PalManager calls (players, kick, ban, announce, save, shutdown) on
// http://127.0.0.1:<RESTAPIPort>/v1/api/ with Basic auth "admin:<AdminPassword>"; the players are
// read from Pal/Saved/players.json, which the user or a test writes. Without it, it runs until
// it is killed.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

Console.WriteLine("PalServer stand-in started: " + string.Join(" ", args));
var saved = Path.Combine(Environment.CurrentDirectory, "Pal", "Saved");
var iniPath = Path.Combine(saved, "Config", "WindowsServer", "PalWorldSettings.ini");
var ini = File.Exists(iniPath) ? File.ReadAllText(iniPath) : "";
string Setting(string key) => Regex.Match(ini, $@"\b{key}=(""[^""]*""|[^,)\r\n]*)").Groups[1].Value.Trim('"');

if (!Setting("RESTAPIEnabled").Equals("True", StringComparison.OrdinalIgnoreCase))
{
    Console.WriteLine("REST API disabled.");
    Thread.Sleep(Timeout.Infinite);
}

var port = Setting("RESTAPIPort") is { Length: > 0 } p ? p : "8212";
var auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + Setting("AdminPassword")));
var playersPath = Path.Combine(saved, "players.json");
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/v1/api/");
listener.Start();
Console.WriteLine($"REST API listening on port {port}.");

while (true)
{
    var ctx = listener.GetContext();
    var (status, reply) = Handle(ctx.Request);
    ctx.Response.StatusCode = status;
    var bytes = Encoding.UTF8.GetBytes(reply);
    ctx.Response.ContentType = "application/json";
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

(int, string) Handle(HttpListenerRequest req)
{
    if (req.Headers["Authorization"] != auth) return (401, "{\"message\":\"Unauthorized\"}");
    var body = JsonNode.Parse(new StreamReader(req.InputStream).ReadToEnd() is { Length: > 0 } b ? b : "{}")!;
    var players = File.Exists(playersPath) ? JsonNode.Parse(File.ReadAllText(playersPath))!.AsArray() : new JsonArray();
    switch (req.HttpMethod + " " + req.Url!.AbsolutePath.Replace("/v1/api/", ""))
    {
        case "GET players":
            return (200, new JsonObject { ["players"] = players.DeepClone() }.ToJsonString());
        case "POST kick":
        case "POST ban":
            var uid = (string?)body["userid"];
            var player = players.FirstOrDefault(x => (string?)x?["userId"] == uid);
            if (player == null) return (400, "{\"message\":\"Player not found\"}");
            players.Remove(player);
            File.WriteAllText(playersPath, players.ToJsonString());
            if (req.Url.AbsolutePath.EndsWith("ban"))
            {
                var ban = Path.Combine(saved, "SaveGames", "banlist.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(ban)!);
                File.AppendAllLines(ban, new[] { uid! });
            }
            Console.WriteLine($"[{req.Url.AbsolutePath[8..]}] {uid}: {body["message"]}");
            return (200, "{}");
        case "POST announce":
            Console.WriteLine("[announce] " + body["message"]);
            return (200, "{}");
        case "POST save":
            var world = Path.Combine(saved, "SaveGames", "0", "World");
            Directory.CreateDirectory(world);
            var at = DateTime.Now.ToString("O");
            File.WriteAllText(Path.Combine(world, "Level.sav"), at);
            Console.WriteLine("[save] world saved at " + at);
            return (200, "{}");
        case "POST shutdown":
            var wait = (int?)body["waittime"] ?? 0;
            Console.WriteLine($"[shutdown] {body["message"]} (in {wait} s)");
            _ = Task.Delay(wait * 1000).ContinueWith(_ => Environment.Exit(0));
            return (200, "{}");
        default:
            return (404, "{\"message\":\"Not found\"}");
    }
}
