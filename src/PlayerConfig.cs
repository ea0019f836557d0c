/*
 * Player settings: a required server URL plus defaults, a data folder under local application data
 * and a 30-second sync interval.
 */
namespace LorraVex.Player.Core;

public sealed record PlayerConfig(string ServerUrl)
{
    public string AppName { get; init; } = "LorraVexWindows";
    public string AppVersion { get; init; } = "0.1";
    public string DataDir { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorraVex");
    public int SyncSeconds { get; init; } = 30;
}
