/*
 * Loads the allowed client mod catalog from the Nordenix service, resolves a user's mod selection
 * with its requirements, downloads the Fabric loader libraries and mod jars, and can copy the mods
 * into a fresh run directory. Prepare drives the flow: it calls Catalog, passes the result to
 * Resolve, downloads everything in one batch, and stages only when asked. The staged FabricLaunch
 * owns its run directory, and disposing it deletes that directory.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace Nordenix;

internal sealed record FabricLaunch(FabricProfile Profile, string ClassPath, string ModsDirectory) : IDisposable {
    /// <summary>
    /// The run directory is deleted recursively, and IO or access errors are ignored, so Dispose
    /// does not throw for them.
    /// </summary>
    public void Dispose() {
        try { Directory.Delete(ModsDirectory, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

internal sealed partial class FabricClient {
    private Config config;
    /// <summary>
    /// Requirement ids that Resolve treats as always present and never looks up in the catalog.
    /// </summary>
    private static readonly HashSet<string> Builtins = new(["java", "minecraft", "fabricloader", "mixinextras"], StringComparer.Ordinal);
    public FabricClient(Config config) { this.config = config; }

    private string Endpoint => config.Accounts.ApiUrl.TrimEnd('/') + "/api/v1/mods";

    internal async Task<ClientMod[]> Catalog(CancellationToken token) {
        if (string.IsNullOrWhiteSpace(config.Accounts.ApiUrl)) throw new UserError("Укажите адрес сервиса Nordenix в nordenix.json.");
        using var response = await Net.Http.GetAsync(Endpoint + "?external=true", token);
        // A 404 becomes a readable error; any other failing status throws from
        // EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) throw new UserError("На сервере ещё не включён каталог модов Nordenix.");
        response.EnsureSuccessStatusCode();
        // A null body becomes an empty array, which passes every check below.
        var value = await response.Content.ReadFromJsonAsync<ClientMod[]>(token) ?? [];
        // One bad entry rejects the whole catalog. The limits are at most 250 mods, 1 byte to 128
        // MiB each (134,217,728 = 128·1024·1024), 100 requirements and 160 provided ids per mod,
        // and unique mod ids.
        if (value.Length > 250
            || value.Any(x => x is null || !ModId().IsMatch(x.Id ?? "") || string.IsNullOrWhiteSpace(x.Name)
                || !Net.IsHash(x.Sha256, 64) || x.Size is < 1 or > 134_217_728
                || x.Requires is null || x.Provides is null || x.Requires.Length > 100 || x.Provides.Length > 160
                || (x.Requires.Concat(x.Provides).Any(id => !ModId().IsMatch(id ?? ""))) || (x.DownloadUrl is not null && !IsModrinthDownload(x.DownloadUrl)))
            || value.Select(x => x.Id).Distinct().Count() != value.Length)
            throw new UserError("Каталог модов содержит неверные данные. Обратитесь к администратору Nordenix.");
        return value;
    }

    /// <summary>Прямой адрес файла обязан выглядеть как адрес Modrinth: иначе
    /// повреждённый или изменённый ответ каталога мог бы перевести лаунчер на
    /// скачивание произвольного файла по чужому адресу HTTPS.</summary>
    private static bool IsModrinthDownload(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.IdnHost == "cdn.modrinth.com" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0
            && uri.AbsolutePath.StartsWith("/data/", StringComparison.Ordinal) && uri.AbsolutePath.EndsWith(".jar", StringComparison.Ordinal);

    /// <summary>
    /// Breadth-first resolution: selected mods come first, then dependencies in the order they are
    /// found. A requirement counts as met by a built-in id or by any resolved mod that has it as
    /// its id or lists it in Provides. Otherwise an exact id match wins; failing that, a single
    /// provider is used. If B and C both provide "lib" and neither is called "lib", resolution
    /// fails.
    /// </summary>
    internal static ClientMod[] Resolve(ClientMod[] catalog, IEnumerable<string> selection) {
        // ToDictionary throws on duplicate ids; catalogs returned by Catalog have none.
        var available = catalog.ToDictionary(x => x.Id, StringComparer.Ordinal);
        var resolved = new Dictionary<string, ClientMod>(StringComparer.Ordinal);
        var work = new Queue<ClientMod>();
        foreach (var id in selection.Distinct(StringComparer.Ordinal)) {
            if (!available.TryGetValue(id, out var mod)) throw new UserError($"Мод «{id}» больше не разрешён на сервере. Обновите выбор во вкладке «Моды».");
            resolved.Add(id, mod); work.Enqueue(mod);
        }
        while (work.TryDequeue(out var current)) foreach (var required in current.Requires) {
            // Every queued mod is already in resolved, so requirement cycles stop here. A chosen
            // dependency can never already be present, so the Add below cannot hit a duplicate
            // key.
            if (Builtins.Contains(required) || resolved.Values.Any(x => x.Id == required || x.Provides.Contains(required))) continue;
            var providers = catalog.Where(x => x.Id == required || x.Provides.Contains(required)).ToArray();
            var dependency = available.GetValueOrDefault(required) ?? (providers.Length == 1 ? providers[0] : null);
            if (dependency is null) throw new UserError($"Для «{current.Name}» нужна библиотека «{required}». Попросите администратора добавить её в каталог.");
            resolved.Add(dependency.Id, dependency); work.Enqueue(dependency);
        }
        return [.. resolved.Values];
    }

    /// <summary>
    /// Returns null when nothing is selected, or after downloading when stageForPlay is false. Only
    /// a staged launch is returned, and the caller must dispose it.
    /// </summary>
    internal async Task<FabricLaunch?> Prepare(string root, string[] selected, IProgress<ProgressState> progress, CancellationToken token, bool stageForPlay = false) {
        if (selected.Length == 0) return null;
        var profile = Storage.Read<FabricProfile>(Path.Combine(AppContext.BaseDirectory, "fabric-profile.json"));
        if (profile?.GameVersion != Game.VersionId || profile.MainClass != "net.fabricmc.loader.impl.launch.knot.KnotClient") throw new UserError("Профиль Fabric отсутствует или несовместим. Переустановите лаунчер Nordenix.");
        progress.Report(new ProgressState("Проверка списка модов", null, "Обновляем разрешённые моды Nordenix"));
        var mods = Resolve(await Catalog(token), selected);
        var libraries = Path.Combine(root, "fabric", "libraries");
        var modCache = Path.Combine(root, "fabric", "cache");
        var loaderFiles = profile.Libraries.Select(x => new Transfer(x.Url, Metadata.SafePath(libraries, x.Path), x.Sha256, x.Size, true, false)).ToArray();
        // Without a direct address the file is fetched from the Nordenix service by its hash;
        // caching under the hash lets identical content share one file.
        var modFiles = mods.Select(x => new Transfer(x.DownloadUrl ?? Endpoint + "/files/" + x.Sha256, Metadata.SafePath(modCache, x.Sha256 + ".jar"), x.Sha256, x.Size, true, x.DownloadUrl is null)).ToArray();
        await Downloads.Batch(loaderFiles.Concat(modFiles), progress, token);
        if (!stageForPlay) return null;
        // Each run gets its own directory named with a 32-digit hex GUID, so runs do not share
        // staged files.
        var directory = Path.Combine(root, "fabric", "run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Loader library paths become relative to root and are joined with the platform separator
        // (';' on Windows, ':' elsewhere).
        var launch = new FabricLaunch(profile, string.Join(Path.PathSeparator, loaderFiles.Select(x => Path.GetRelativePath(root, x.Path))), directory);
        try {
            // Zip works because modFiles was built from mods in the same order. Each copy is named
            // by mod id, so two mods with the same hash still get separate files.
            foreach (var (mod, file) in mods.Zip(modFiles)) { token.ThrowIfCancellationRequested(); File.Copy(file.Path, Path.Combine(directory, mod.Id + ".jar")); }
            return launch;
        }
        catch { launch.Dispose(); throw; }
    }

    /// <summary>
    /// Ids must start with a lowercase letter followed by 1 to 63 lowercase letters, digits, '_' or
    /// '-', giving 2 to 64 characters. \A and \z anchor the whole string, so a trailing newline
    /// fails.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_-]{1,63}\z")] private static partial Regex ModId();
}
