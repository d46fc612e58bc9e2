using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Nordenix.Tests;

public class GameTests
{
    static JsonObject Download(string url, byte[] data) => new() { ["url"] = url, ["sha1"] = Servers.Sha1(data), ["size"] = (long)data.Length };

    static JsonObject Library(string name, string path, JsonObject artifact, string? os = null)
    {
        artifact["path"] = path;
        var library = new JsonObject { ["name"] = name, ["downloads"] = new JsonObject { ["artifact"] = artifact } };
        if (os is not null) library["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["os"] = new JsonObject { ["name"] = os } });
        return library;
    }

    static JsonNode Version(JsonObject client, JsonObject index, JsonObject logging, params JsonObject[] libraries) => new JsonObject
    {
        ["id"] = "26.3",
        ["type"] = "release",
        ["mainClass"] = "net.minecraft.client.main.Main",
        ["javaVersion"] = new JsonObject { ["component"] = "java-runtime-epsilon", ["majorVersion"] = 25 },
        ["assetIndex"] = index,
        ["downloads"] = new JsonObject { ["client"] = client },
        ["logging"] = new JsonObject { ["client"] = new JsonObject { ["argument"] = "-Dlog4j.configurationFile=${path}", ["file"] = logging } },
        ["libraries"] = new JsonArray([.. libraries]),
        ["arguments"] = JsonNode.Parse("""
            {"jvm": ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}",
                     {"rules": [{"action": "allow", "os": {"arch": "x86"}}], "value": "-Xss1M"}],
             "game": ["--username", "${auth_player_name}", "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}",
                      "--gameDir", "${game_directory}", "--assetIndex", "${assets_index_name}",
                      {"rules": [{"action": "allow", "features": {"has_custom_resolution": true}}],
                       "value": ["--width", "${resolution_width}", "--height", "${resolution_height}"]},
                      {"rules": [{"action": "allow", "features": {"is_quick_play_multiplayer": true}}],
                       "value": ["--quickPlayMultiplayer", "${quickPlayMultiplayer}"]}]}
            """)
    };

    [Fact]
    public async Task InstallPlacesVerifiedFilesAndRepairsADamagedClient()
    {
        var root = Path.Combine(Servers.Temp(), "Профиль игры");
        var jar = "client jar"u8.ToArray();
        var library = "library"u8.ToArray();
        var logging = "<Configuration/>"u8.ToArray();
        using var nativesZip = new MemoryStream();
        using (var zip = new ZipArchive(nativesZip, ZipArchiveMode.Create, true))
        {
            zip.CreateEntry("lwjgl.dll").Open().Dispose();
            zip.CreateEntry("META-INF/MANIFEST.MF").Open().Dispose();
        }
        var natives = nativesZip.ToArray();
        var sound = "sound"u8.ToArray();
        var soundHash = Servers.Sha1(sound);
        // Mojang's resources host is never reached here, so the object is already in place.
        Directory.CreateDirectory(Path.Combine(root, "assets", "objects", soundHash[..2]));
        File.WriteAllBytes(Path.Combine(root, "assets", "objects", soundHash[..2], soundHash), sound);
        var index = Encoding.UTF8.GetBytes(new JsonObject { ["objects"] = new JsonObject { ["minecraft/sounds/a.ogg"] = Download("", sound) } }.ToJsonString().Replace("sha1", "hash"));
        var indexEntry = Download(await Servers.Serve("game/index.json", index), index);
        indexEntry["id"] = "29";
        var logEntry = Download(await Servers.Serve("game/client.xml", logging), logging);
        logEntry["id"] = "client-26.xml";
        var version = Version(Download(await Servers.Serve("game/client.jar", jar), jar), indexEntry, logEntry,
            Library("com.example:lib:1", "com/example/lib/1/lib-1.jar", Download(await Servers.Serve("game/lib.jar", library), library)),
            Library("org.lwjgl:lwjgl:3:natives-windows", "org/lwjgl/lwjgl-natives-windows.jar", Download(await Servers.Serve("game/natives.jar", natives), natives), "windows"),
            Library("org.lwjgl:lwjgl:3:natives-windows-arm64", "org/lwjgl/arm64.jar", Download("https://localhost:1/missing", natives), "windows"),
            Library("org.lwjgl:lwjgl:3:natives-macos", "org/lwjgl/macos.jar", Download("https://localhost:1/missing", natives), "osx"));

        var installation = await Game.Install(root, version, new Pack("", ""), new Reports(), CancellationToken.None);

        var client = Path.Combine(root, "versions", "26.3", "26.3.jar");
        Assert.Equal(jar, File.ReadAllBytes(client));
        Assert.Equal(logging, File.ReadAllBytes(installation.LogConfig));
        Assert.Equal(Path.Combine(root, "assets", "log_configs", "client-26.xml"), installation.LogConfig);
        Assert.True(File.Exists(Path.Combine(root, "assets", "indexes", "29.json")));
        Assert.True(File.Exists(Path.Combine(installation.Natives, "lwjgl.dll")));
        Assert.False(Directory.Exists(Path.Combine(installation.Natives, "META-INF")));
        Assert.False(File.Exists(Path.Combine(root, "libraries", "org", "lwjgl", "arm64.jar")));
        Assert.Equal(string.Join(Path.PathSeparator, Path.Combine("libraries", "com", "example", "lib", "1", "lib-1.jar"),
            Path.Combine("libraries", "org", "lwjgl", "lwjgl-natives-windows.jar"), Path.Combine("versions", "26.3", "26.3.jar")), installation.ClassPath);
        Assert.Contains("lang:ru_ru", File.ReadAllLines(Path.Combine(root, "options.txt")));

        File.WriteAllText(client, "damaged");
        await Game.Install(root, version, new Pack("", ""), new Reports(), CancellationToken.None);
        Assert.Equal(jar, File.ReadAllBytes(client));
    }

    static Installation Installed(string root) =>
        new(Version(new(), new(), new()), Path.Combine(root, "assets"), Path.Combine(root, "natives"), "client.jar", Path.Combine(root, "log.xml"), "29");

    static readonly Session Player = new("Steve", new string('a', 32), "token-1");

    [Fact]
    public void ProcessForWindowedPlayWithoutAServer()
    {
        var root = Servers.Temp();
        var process = Game.CreateProcess("java", root, Installed(root), new Preferences { Ram = 3072, Width = 1600, Height = 900 }, new Config(), Player, null);
        var arguments = process.ArgumentList.ToArray();
        Assert.Equal(root, process.WorkingDirectory);
        Assert.True(process.RedirectStandardOutput && process.RedirectStandardError && !process.UseShellExecute);
        Assert.Equal(["-Xmx3072M", "-Djava.library.path=" + Path.Combine(root, "natives"), "-cp", "client.jar",
            "-Dlog4j.configurationFile=" + Path.Combine(root, "log.xml"), "net.minecraft.client.main.Main",
            "--username", "Steve", "--uuid", new string('a', 32), "--accessToken", "token-1", "--gameDir", root,
            "--assetIndex", "29", "--width", "1600", "--height", "900"], arguments);
    }

    [Fact]
    public void ProcessForFullscreenPlayWithQuickPlay()
    {
        var root = Servers.Temp();
        var config = new Config { Server = new Server("play.example.org", 25570) };
        var arguments = Game.CreateProcess("java", root, Installed(root), new Preferences { Fullscreen = true }, config, Player, null).ArgumentList;
        Assert.Equal(["--quickPlayMultiplayer", "play.example.org:25570", "--fullscreen"], arguments.TakeLast(3));
        Assert.DoesNotContain("--width", arguments);
    }

    [Fact]
    public void ProcessWithFabricPutsTheLoaderFirst()
    {
        var root = Servers.Temp();
        var profile = new FabricProfile("fabric-loader-26.3", "26.3", "net.fabricmc.loader.impl.launch.knot.KnotClient",
            ["-DFabricMcEmu= net.minecraft.client.main.Main "], []);
        var fabric = new FabricLaunch(profile, "fabric/loader.jar", Path.Combine(root, "fabric", "run-1"));
        var arguments = Game.CreateProcess("java", root, Installed(root), new Preferences(), new Config(), Player, fabric).ArgumentList;
        Assert.Equal("fabric/loader.jar" + Path.PathSeparator + "client.jar", arguments[arguments.IndexOf("-cp") + 1]);
        var main = arguments.IndexOf("net.fabricmc.loader.impl.launch.knot.KnotClient");
        Assert.Equal(["-DFabricMcEmu= net.minecraft.client.main.Main ", "-Dfabric.modsFolder=" + fabric.ModsDirectory], arguments.Skip(main - 2).Take(2));
        Assert.DoesNotContain("net.minecraft.client.main.Main", arguments);
    }
}
