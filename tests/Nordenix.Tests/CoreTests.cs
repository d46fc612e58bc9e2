using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace Nordenix.Tests;

public class CoreTests
{
    [Fact]
    public async Task StatusReadsTheGameServerAndReportsAnUnsetAddress()
    {
        var port = Servers.FreePort();
        var (stand, _) = await Servers.Stand("--game-port", port.ToString());
        await using (stand)
        {
            var status = await Status.Get(new Server("127.0.0.1", port), CancellationToken.None);
            Assert.StartsWith("В сети · 0/20 игроков · ", status);
            Assert.DoesNotContain("другая версия", status);
        }
        Assert.Equal("Адрес не задан", await Status.Get(new Server("", 25565), CancellationToken.None));
    }

    [Fact]
    public async Task DownloadWithAWrongHashKeepsNoFileAndEndsInUserError()
    {
        var data = "payload"u8.ToArray();
        var url = await Servers.Serve("core/wrong.bin", data);
        var target = Path.Combine(Servers.Temp(), "wrong.bin");
        var wrong = new Transfer(url, target, Servers.Sha1("other"u8.ToArray()), data.Length);
        await Assert.ThrowsAsync<UserError>(() => Downloads.Ensure(wrong, CancellationToken.None));
        Assert.False(File.Exists(target));
        Assert.False(File.Exists(target + ".part"));
        await Downloads.Ensure(wrong with { Hash = Servers.Sha1(data) }, CancellationToken.None);
        Assert.Equal(data, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task NetRefusesAddressesThatAreNotHttps()
    {
        await Assert.ThrowsAsync<UserError>(() => Net.Get("http://localhost/file", CancellationToken.None));
        await Assert.ThrowsAsync<UserError>(() => Net.Get("https://user:secret@localhost/file", CancellationToken.None));
    }

    [Fact]
    public void SafePathRefusesTraversal()
    {
        var root = Servers.Temp();
        Assert.Equal(Path.Combine(root, "a", "b.jar"), Metadata.SafePath(root, "a/b.jar"));
        foreach (var bad in new[] { "../x", "a/../../x", "a/../b", "C:/x", "/etc/passwd" })
            Assert.Throws<UserError>(() => Metadata.SafePath(root, bad));
        Assert.Throws<UserError>(() => Metadata.SafePath(root, "../" + Path.GetFileName(root) + "X/file"));
    }

    [Fact]
    public void ProfileLockRefusesASecondLockUntilReleased()
    {
        var root = Path.Combine(Servers.Temp(), "Профиль");
        using (Storage.LockProfile(root))
            Assert.Throws<UserError>(() => Storage.LockProfile(root));
        Storage.LockProfile(root).Dispose();
    }

    [Fact]
    public void GameOptionsDefaultsAreAppliedOncePerProfile()
    {
        var root = Servers.Temp();
        var options = Path.Combine(root, "options.txt");
        File.WriteAllLines(options, ["version:5023", "lang:en_us", "fov:0.5"]);
        GameOptions.ApplyDefaults(root);
        Assert.Equal(["version:5023", "fov:0.5", "lang:ru_ru", "narrator:0", "soundCategory_master:0.5"], File.ReadAllLines(options));
        File.WriteAllLines(options, ["lang:de_de"]);
        GameOptions.ApplyDefaults(root);
        Assert.Equal(["lang:de_de"], File.ReadAllLines(options));
        File.Delete(options);
        GameOptions.ApplyDefaults(root);
        Assert.Contains("lang:ru_ru", File.ReadAllLines(options));
    }

    [Fact]
    public async Task JournalDiagnosesGameOutputAndReloadsTheProfileLog()
    {
        var root = Servers.Temp();
        var journal = new Journal();
        journal.UseProfile(root);
        var shell = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
        shell.ArgumentList.Add("-c");
        shell.ArgumentList.Add("echo '[main/WARN]: slow'; echo 'Starting Minecraft'; echo 'java.lang.OutOfMemoryError' >&2; echo '[main/WARN]: again'");
        using var process = Process.Start(shell)!;
        var diagnosis = await journal.Drain(process);
        Assert.Equal("Java исчерпала память. Увеличьте RAM в настройках или закройте другие приложения.", diagnosis);
        Assert.Equal(1, journal.Text().Split("выдал предупреждение").Length - 1);
        var reloaded = new Journal();
        reloaded.UseProfile(root);
        Assert.Equal(journal.Text(), reloaded.Text());
        Assert.Contains("Клиент начал инициализацию.", reloaded.Text());
    }

    static ClientMod Mod(string id, string[]? requires = null, string[]? provides = null) =>
        new(id, id, "1.0", "", new string('a', 64), 1, requires ?? [], provides ?? []);

    [Fact]
    public void ResolveAddsDependenciesAndProvidersAndRefusesMissingOrAmbiguousOnes()
    {
        var catalog = new[]
        {
            Mod("minimap", ["fabric-api", "minecraft", "clothconfig"]), Mod("fabric-api"),
            Mod("cloth", provides: ["clothconfig"]), Mod("lonely", ["absent"]),
            Mod("twin", ["shared"]), Mod("left", provides: ["shared"]), Mod("right", provides: ["shared"])
        };
        Assert.Equal(["minimap", "fabric-api", "cloth"], FabricClient.Resolve(catalog, ["minimap", "minimap"]).Select(x => x.Id));
        Assert.Equal(["twin", "left"], FabricClient.Resolve(catalog, ["twin", "left"]).Select(x => x.Id));
        Assert.Throws<UserError>(() => FabricClient.Resolve(catalog, ["lonely"]));
        Assert.Throws<UserError>(() => FabricClient.Resolve(catalog, ["twin"]));
        Assert.Throws<UserError>(() => FabricClient.Resolve(catalog, ["removed"]));
    }

    [Fact]
    public async Task JavaRefusesAnUnusableChosenPath()
    {
        var root = Servers.Temp();
        var chosen = new Preferences { Java = Path.Combine(root, "missing", "java.exe") };
        var error = await Assert.ThrowsAsync<UserError>(() => Java.Resolve(root, chosen, 25, new Reports(), CancellationToken.None, []));
        Assert.Contains("Java 25", error.Message);
    }

    [Fact]
    public async Task ExtractZipHonoursExcludedPrefixesAndRefusesTraversal()
    {
        var folder = Servers.Temp();
        var archive = Path.Combine(folder, "natives.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            zip.CreateEntry("lwjgl.dll").Open().Dispose();
            zip.CreateEntry("META-INF/MANIFEST.MF").Open().Dispose();
        }
        await Game.ExtractZip(archive, Path.Combine(folder, "out"), ["META-INF/"], CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(folder, "out", "lwjgl.dll")));
        Assert.False(Directory.Exists(Path.Combine(folder, "out", "META-INF")));
        var slip = Path.Combine(folder, "slip.zip");
        using (var zip = ZipFile.Open(slip, ZipArchiveMode.Create))
            zip.CreateEntry("../escaped.txt").Open().Dispose();
        await Assert.ThrowsAsync<UserError>(() => Game.ExtractZip(slip, Path.Combine(folder, "root"), [], CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
    }
}
