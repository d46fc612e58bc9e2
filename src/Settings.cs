namespace Nordenix;

/// <summary>
/// A message that is shown to the user exactly as it stands.
/// </summary>
internal sealed class UserError(string message) : Exception(message);

internal sealed record Server(string Host, int Port)
{
    internal bool IsSet => !string.IsNullOrWhiteSpace(Host) && Port is > 0 and < 65536;
}

internal sealed record AccountsConfig(string ApiUrl);

/// <summary>
/// A resource pack address and its SHA-1, as Minecraft servers publish them; an empty address
/// means none.
/// </summary>
internal sealed record Pack(string Url, string Sha1);

/// <summary>
/// The server owner's settings from nordenix.json beside the executable. A new instance is an
/// unconfigured launcher.
/// </summary>
internal sealed record Config
{
    public Server Server { get; init; } = new("", 25565);
    public AccountsConfig Accounts { get; init; } = new("");
    public string BlueMapUrl { get; init; } = "";
    public string CommunityUrl { get; init; } = "";
    public Pack ResourcePack { get; init; } = new("", "");

    internal static Config Load() =>
        Storage.Read<Config>(Path.Combine(AppContext.BaseDirectory, "nordenix.json")) ?? new();
}

/// <summary>
/// The player's own settings, kept in the user's application data.
/// </summary>
internal sealed record Preferences
{
    private static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nordenix", "preferences.json");

    public string GameDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".nordenix");
    public string Java { get; init; } = "";
    public int Ram { get; init; } = 4096;
    public int Width { get; init; } = 1280;
    public int Height { get; init; } = 720;
    public bool Fullscreen { get; init; }
    public string[]? EnabledMods { get; init; }

    internal static Preferences Load() => Storage.Read<Preferences>(File) ?? new();

    internal void Save() => Storage.Write(File, this);
}

internal sealed record Session(string Name, string Uuid, string AccessToken);
