using System.Diagnostics;

namespace Nordenix;

/// <summary>
/// The counterpart of Verification with the game login: the signed-in account of this
/// installation prepares and starts the real game as Play does.
/// </summary>
internal static class AccountGameVerification
{
    /// <summary>
    /// Every check throws on failure; the report is truncated first, so it never mixes runs.
    /// </summary>
    internal static async Task Run(string directory)
    {
        var (Line, Check) = Verification.Open(directory, "game-verification.txt");
        var progress = new Verification.Reporter(state => { if (state.Fraction is 1.0 or null) Line(state.Stage + " " + state.Detail); });
        var token = CancellationToken.None;
        var config = Config.Load();
        var preferences = Preferences.Load();
        var accounts = new Accounts(config, null);
        accounts.Load();
        Check(accounts.Profile is not null, "Signed-in account found (sign in from the launcher first)");
        await accounts.Refresh(token);
        Check(accounts.Profile is not null, "Account refreshed by the Nordenix service");
        var session = await accounts.GameSession(token);
        Check(Net.IsHash(session.Uuid, 32) && session.AccessToken.Length > 0, "Game session issued for " + session.Name);
        var root = Path.GetFullPath(preferences.GameDirectory);
        using var profile = Storage.LockProfile(root);
        var version = await Game.ReadVersion(root, progress, token);
        var major = (int)version["javaVersion"]!["majorVersion"]!;
        var installation = await Game.Install(root, version, config.ResourcePack, progress, token);
        var java = await Java.Resolve(root, preferences, major, progress, token);
        Line($"PASS profile prepared with Java {major}");
        string[] mods = preferences.EnabledMods ?? [];
        using var fabric = await new FabricClient(config).Prepare(root, mods, progress, token, stageForPlay: true);
        Check((fabric is null) == (mods.Length == 0), $"{mods.Length} chosen mods staged");
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        using var game = Process.Start(Game.CreateProcess(java, root, installation, preferences, config, session, fabric))!;
        // A journal of its own, without the profile's log, so only this run's output counts.
        var journal = new Journal();
        var output = journal.Drain(game);
        // The client counts as started once the journal has recognised its start line; the game
        // is ended either way, at the latest after three minutes.
        var clock = Stopwatch.StartNew();
        bool Started() => journal.Text().Contains("Клиент начал инициализацию.");
        while (!Started() && !game.HasExited && clock.Elapsed < TimeSpan.FromMinutes(3))
            await Task.Delay(500);
        var started = Started();
        if (!game.HasExited) game.Kill(true);
        await output;
        Check(started, "Minecraft started with the account's game session");
        Line("PASS all account game checks");
    }
}
