/*
 * Tests FabricClient's mod catalog and mod staging against the service started by Servers.Stand,
 * which is pointed at a temporary folder of jars. Jar builds each jar as a zip holding only a
 * fabric.mod.json manifest, and the service reads ids, versions, dependencies and provides from
 * that manifest. The first test checks the catalog's fields and that a repeated id or a client
 * without an accounts address raises UserError. The second checks that Prepare caches
 * dependencies, stages the chosen mods with their dependencies for play, and deletes the staging
 * folder on dispose.
 */
using System.IO.Compression;
using System.Text.Json;
using Xunit;

namespace Nordenix.Tests;

public class ModsTests
{
    /// <summary>
    /// The using declarations dispose the writer before the archive when the method ends, so the
    /// manifest text is flushed into the entry before the caller reads the file.
    /// </summary>
    static string Jar(string folder, string file, string about)
    {
        var path = Path.Combine(folder, file);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open());
        writer.Write(about);
        return path;
    }

    [Fact]
    public async Task CatalogComesFromTheServiceAndIsRefusedWhenItBreaksARule()
    {
        var mods = Servers.Temp();
        // Only the keys of depends matter to Requires, so the version ranges given here are not
        // checked.
        var minimap = Jar(mods, "minimap.jar", """{"id":"minimap","name":"Minimap","version":"2.0","description":"Map","depends":{"fabric-api":"*","minecraft":"26.3"}}""");
        Jar(mods, "api.jar", """{"id":"fabric-api","version":"1.0","provides":["fabric"]}""");
        var (app, url) = await Servers.Stand("--mods", mods);
        await using var _ = app;
        var client = new FabricClient(new Config { Accounts = new AccountsConfig(url) });

        // Ordering by Id fixes the indexes: fabric-api is 0 and minimap is 1.
        var catalog = (await client.Catalog(CancellationToken.None)).OrderBy(x => x.Id).ToArray();
        Assert.Equal(["fabric-api", "minimap"], catalog.Select(x => x.Id));
        Assert.Equal(["fabric"], catalog[0].Provides);
        Assert.Equal(("Minimap", "2.0", "Map"), (catalog[1].Name, catalog[1].Version, catalog[1].Description));
        Assert.Equal(["fabric-api", "minecraft"], catalog[1].Requires);
        // Sha256 and Size describe the jar file's bytes exactly as written to disk.
        Assert.Equal((Servers.Sha256(File.ReadAllBytes(minimap)), new FileInfo(minimap).Length), (catalog[1].Sha256, catalog[1].Size));

        // This jar is added after the service has started, yet the next Catalog call fails, so the
        // folder is read again for that call and a second jar with the id minimap breaks it.
        Jar(mods, "copy.jar", """{"id":"minimap","version":"2.1"}""");
        await Assert.ThrowsAsync<UserError>(() => client.Catalog(CancellationToken.None));
        await Assert.ThrowsAsync<UserError>(() => new FabricClient(new Config()).Catalog(CancellationToken.None));
    }

    [Fact]
    public async Task PrepareStagesTheChosenModsWithTheirDependencies()
    {
        var mods = Servers.Temp();
        var minimap = File.ReadAllBytes(Jar(mods, "minimap.jar", """{"id":"minimap","depends":{"fabric-api":"*"}}"""));
        var api = File.ReadAllBytes(Jar(mods, "api.jar", """{"id":"fabric-api"}"""));
        // other is never chosen and must not be staged.
        Jar(mods, "other.jar", """{"id":"other"}""");
        var loader = "loader"u8.ToArray();
        // The loader library comes from this test's own HTTPS server, through a profile beside
        // the test assembly.
        var library = new FabricLibrary(await Servers.Serve("fabric/loader.jar", loader), "net/fabricmc/loader.jar", Servers.Sha256(loader), loader.Length);
        // The profile points its one library at this test's HTTPS server, with the hash and length
        // that the download is checked against.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "fabric-profile.json"), JsonSerializer.Serialize(
            new FabricProfile("fabric-loader-26.3", "26.3", "net.fabricmc.loader.impl.launch.knot.KnotClient", [], [library]), Storage.Json));
        var (app, url) = await Servers.Stand("--mods", mods);
        await using var _ = app;
        var client = new FabricClient(new Config { Accounts = new AccountsConfig(url) });
        var root = Servers.Temp();

        // An empty choice returns null and creates no fabric folder, even when staging for play.
        Assert.Null(await client.Prepare(root, [], new Reports(), CancellationToken.None, stageForPlay: true));
        Assert.False(Directory.Exists(Path.Combine(root, "fabric")));
        // Without stageForPlay nothing is returned, but the dependency fabric-api is still cached
        // under its SHA-256.
        Assert.Null(await client.Prepare(root, ["minimap"], new Reports(), CancellationToken.None));
        Assert.Equal(api, File.ReadAllBytes(Path.Combine(root, "fabric", "cache", Servers.Sha256(api) + ".jar")));

        using (var launch = await client.Prepare(root, ["minimap"], new Reports(), CancellationToken.None, stageForPlay: true))
        {
            Assert.Equal(Path.Combine("fabric", "libraries", "net", "fabricmc", "loader.jar"), launch!.ClassPath);
            Assert.Equal(loader, File.ReadAllBytes(Path.Combine(root, launch.ClassPath)));
            // The mods folder is filled with files named by mod id: minimap and its dependency
            // fabric-api, but not other.
            Assert.Equal(["fabric-api.jar", "minimap.jar"], Directory.GetFiles(launch.ModsDirectory).Select(Path.GetFileName).Order());
            Assert.Equal(minimap, File.ReadAllBytes(Path.Combine(launch.ModsDirectory, "minimap.jar")));
            Assert.Equal(api, File.ReadAllBytes(Path.Combine(launch.ModsDirectory, "fabric-api.jar")));
            // The using block disposes launch again at its end, so a second Dispose must not fail
            // once the folder is gone.
            launch.Dispose();
            Assert.False(Directory.Exists(launch.ModsDirectory));
        }
        await Assert.ThrowsAsync<UserError>(() => client.Prepare(root, ["removed"], new Reports(), CancellationToken.None, stageForPlay: true));
    }
}
