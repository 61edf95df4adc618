// Stand-in for SteamCMD (Valve's command-line installer), which can't be had here. It is not the
// real tool: it takes the arguments that PalManager's UpdateServer passes,
//   +force_install_dir "<dir>" +login anonymous +app_update 2394010 validate +quit
// and "installs" the dedicated-server stand-in (stubs/PalServer, built beside this program) into
// <dir>/Pal/Binaries/Win64/PalServer-Win64-Shipping-Cmd.exe, with a DefaultPalWorldSettings.ini.

const string AppId = "2394010";
const string ServerName = "PalServer-Win64-Shipping-Cmd";

string? dir = null, app = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "+force_install_dir" && i + 1 < args.Length) dir = args[++i];
    else if (args[i] == "+app_update" && i + 1 < args.Length) app = args[++i];
}

Console.WriteLine("Redirecting stderr to 'logs/stderr.txt'");
if (string.IsNullOrWhiteSpace(dir)) { Console.WriteLine("ERROR! No install folder: use +force_install_dir <dir>."); return 2; }
if (app != AppId) { Console.WriteLine($"ERROR! Failed to install app '{app}' (No subscription)"); return 8; }

Console.WriteLine("Logging in user 'anonymous' to Steam Public...OK");
Console.WriteLine($" Update state (0x5) verifying install, app '{app}' into {dir}");
var bin = Path.Combine(dir, "Pal", "Binaries", "Win64");
Directory.CreateDirectory(bin);
foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, ServerName + "*"))
{
    // The native launcher has no extension here; the program looks for the Windows name.
    var name = Path.GetFileName(f);
    File.Copy(f, Path.Combine(bin, name == ServerName ? name + ".exe" : name), true);
}

var defaults = new (string key, string value)[]
{
    ("Difficulty", "None"), ("DeathPenalty", "All"), ("ExpRate", "1.000000"), ("PalCaptureRate", "1.000000"),
    ("PalSpawnNumRate", "1.000000"), ("DayTimeSpeedRate", "1.000000"), ("NightTimeSpeedRate", "1.000000"),
    ("PalDamageRateAttack", "1.000000"), ("PalDamageRateDefense", "1.000000"), ("PlayerDamageRateAttack", "1.000000"),
    ("PlayerDamageRateDefense", "1.000000"), ("PlayerStomachDecreaceRate", "1.000000"), ("PlayerStaminaDecreaceRate", "1.000000"),
    ("PlayerAutoHPRegeneRate", "1.000000"), ("PalStomachDecreaceRate", "1.000000"), ("CollectionDropRate", "1.000000"),
    ("EnemyDropItemRate", "1.000000"), ("WorkSpeedRate", "1.000000"), ("BuildObjectDamageRate", "1.000000"),
    ("PalEggDefaultHatchingTime", "72.000000"), ("BaseCampWorkerMaxNum", "15"), ("GuildPlayerMaxNum", "20"),
    ("bIsPvP", "False"), ("bEnablePlayerToPlayerDamage", "False"), ("bEnableFriendlyFire", "False"),
    ("bEnableInvaderEnemy", "True"), ("bEnableFastTravel", "True"), ("bIsStartLocationSelectByMap", "True"),
    ("ServerName", "\"Default Palworld Server\""), ("ServerDescription", "\"\""), ("ServerPassword", "\"\""),
    ("AdminPassword", "\"\""), ("RESTAPIEnabled", "False"), ("RESTAPIPort", "8212"),
};
File.WriteAllLines(Path.Combine(dir, "DefaultPalWorldSettings.ini"), new[]
{
    "; This configuration file is a sample of the default server settings.",
    "[/Script/Pal.PalGameWorldSettings]",
    "OptionSettings=(" + string.Join(",", defaults.Select(d => d.key + "=" + d.value)) + ")",
});
Console.WriteLine($"Success! App '{app}' fully installed.");
return 0;
