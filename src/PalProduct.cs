/*
 * Holds constant text for users: a tip link and a multi-paragraph disclaimer.
 */
namespace PalManager;

public static class PalProduct
{
    public const string TipUrl = "https://welvanor.com/tip";

    /// <summary>
    /// Three paragraphs separated by blank lines; the last repeats TipUrl's link as literal text,
    /// so changing one leaves the other unchanged.
    /// </summary>
    public const string Disclaimer =
        "PalManager is unofficial fan-made software. It is not affiliated with, endorsed by, or sponsored by Pocketpair, Inc. Palworld and related marks are property of Pocketpair.\n\n" +
        "This tool does not bundle Palworld server files or SteamCMD. SteamCMD is downloaded at runtime from Valve when you choose to install or update a dedicated server.\n\n" +
        "Tips (optional): https://welvanor.com/tip";
}
