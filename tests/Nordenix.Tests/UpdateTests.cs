/*
 * Tests LauncherUpdate against the service started with a temporary update folder holding
 * version.txt, portable.zip and installed.exe. The first test accepts a newer release, then runs
 * Install until starting the updater fails, checking the downloaded package, the script and the
 * progress left behind. It then checks that an older version, a missing version.txt and a config
 * with no accounts address all give null. The second test has the service sign with a foreign key
 * and expects Check to throw UserError.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using Xunit;

namespace Nordenix.Tests;

public class UpdateTests
{
    [Fact]
    public async Task CheckAcceptsANewerSignedReleaseAndInstallDownloadsIt()
    {
        var folder = Servers.Temp();
        var portable = "portable launcher"u8.ToArray();
        File.WriteAllText(Path.Combine(folder, "version.txt"), "99.0.0");
        File.WriteAllBytes(Path.Combine(folder, "portable.zip"), portable);
        File.WriteAllBytes(Path.Combine(folder, "installed.exe"), "setup"u8.ToArray());
        var (app, url) = await Servers.Stand("--update", folder);
        await using var _ = app;
        var config = new Config { Accounts = new AccountsConfig(url) };

        // 99.0.0 is newer than the running launcher, so Check returns a release.
        var release = await LauncherUpdate.Check(config, CancellationToken.None);
        Assert.Equal("99.0.0", release!.Version);
        Assert.Equal(new UpdatePackage(Servers.Sha256(portable), portable.Length), release.Portable);

        var reported = new List<double>();
        // Linux has no PowerShell to run the updater: everything before it has happened.
        await Assert.ThrowsAsync<Win32Exception>(() => LauncherUpdate.Install(config, release, new SyncProgress(reported), CancellationToken.None));
        var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nordenix", "updates");
        // The package is stored in the updates folder under its SHA-256 with a .zip extension.
        Assert.Equal(portable, File.ReadAllBytes(Path.Combine(updates, release.Portable.Sha256 + ".zip")));
        Assert.True(File.Exists(Path.Combine(updates, "update.ps1")));
        // The last progress value is 1, so the download finished before the updater failed to
        // start.
        Assert.Equal(1, reported.Last());
        // The failed start leaves no install marked as running.
        Assert.False(LauncherUpdate.Installing());

        File.WriteAllText(Path.Combine(folder, "version.txt"), "0.9.0");
        Assert.Null(await LauncherUpdate.Check(config, CancellationToken.None));
        File.Delete(Path.Combine(folder, "version.txt"));
        // A missing version.txt gives null rather than an error, and so does a config without an
        // accounts address.
        Assert.Null(await LauncherUpdate.Check(config, CancellationToken.None));
        Assert.Null(await LauncherUpdate.Check(new Config(), CancellationToken.None));
    }

    [Fact]
    public async Task CheckRefusesAReleaseSignedWithAnotherKey()
    {
        var folder = Servers.Temp();
        File.WriteAllText(Path.Combine(folder, "version.txt"), "99.0.0");
        File.WriteAllBytes(Path.Combine(folder, "portable.zip"), [1]);
        File.WriteAllBytes(Path.Combine(folder, "installed.exe"), [2]);
        // The service is given a new P-256 key in PKCS#8 PEM, so its signature cannot match the
        // key the launcher checks against.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(Path.Combine(folder, "foreign.pem"), foreign.ExportPkcs8PrivateKeyPem());
        var (app, url) = await Servers.Stand("--update", folder, "--key", Path.Combine(folder, "foreign.pem"));
        await using var _ = app;
        await Assert.ThrowsAsync<UserError>(() => LauncherUpdate.Check(new Config { Accounts = new AccountsConfig(url) }, CancellationToken.None));
    }

    /// <summary>
    /// Report adds each value at once under a lock, unlike Progress&lt;T&gt;, which posts its
    /// handler elsewhere, so every value is in the list once Install's task has ended.
    /// </summary>
    sealed class SyncProgress(List<double> values) : IProgress<double>
    {
        public void Report(double value) { lock (values) values.Add(value); }
    }
}
