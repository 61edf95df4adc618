namespace PalManager;

/// <summary>One field in the guided "Palworld settings" page.</summary>
class SettingDef
{
    /// <summary>
    /// Kind drives which of the other fields apply.
    /// </summary>
    public string Key, Label, Kind;          // Kind: int | float | bool | enum | string
    /// <summary>
    /// Used only when Kind is int or float. Other kinds leave these at 0.
    /// </summary>
    public double Min, Max;                  // for int/float
    /// <summary>
    /// Null unless Kind is enum.
    /// </summary>
    public string[]? Options;                // for enum
    public bool Secret;                      // mask the value (passwords)
    public SettingDef(string k, string l, string kind, double min = 0, double max = 0, string[]? opts = null, bool secret = false)
    { Key = k; Label = l; Kind = kind; Min = min; Max = max; Options = opts; Secret = secret; }
}
