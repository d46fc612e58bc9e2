using System.Buffers.Binary;
using Xunit;

namespace Nordenix.Tests;

/// <summary>
/// The signed-in state lives in one file, so these tests run one after another in this class.
/// </summary>
public class AccountsTests
{
    /// <summary>
    /// Stands in for DPAPI, which Linux does not have.
    /// </summary>
    static byte[] Scramble(byte[] data, bool protect) => data.Select(x => (byte)(x ^ 0x5a)).ToArray();

    static string NewName() => "P" + Guid.NewGuid().ToString("N")[..10];

    static async Task<(Microsoft.AspNetCore.Builder.WebApplication, Config)> Service()
    {
        var (app, url) = await Servers.Stand();
        return (app, new Config { Accounts = new AccountsConfig(url) });
    }

    static byte[] Png(int width, int height)
    {
        var png = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(png, 0);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        return png;
    }

    [Fact]
    public async Task RegisterSignInPlayAndSignOut()
    {
        var (app, config) = await Service();
        await using var _ = app;
        var name = NewName();
        var accounts = new Accounts(config, Scramble);
        await accounts.Login(name, "correct horse", true, CancellationToken.None);
        Assert.Equal(new AccountProfile(name, null, null, "classic"), accounts.Profile);

        var restarted = new Accounts(config, Scramble);
        restarted.Load();
        Assert.Equal(name, restarted.Profile?.Name);
        await restarted.Refresh(CancellationToken.None);
        var session = await restarted.GameSession(CancellationToken.None);
        Assert.Equal(name, session.Name);
        Assert.True(Net.IsHash(session.Uuid, 32) && session.AccessToken.Length > 0);
        Assert.Equal(session.Uuid, (await restarted.GameSession(CancellationToken.None)).Uuid);

        await restarted.SignOut(CancellationToken.None);
        Assert.Null(restarted.Profile);
        var after = new Accounts(config, Scramble);
        after.Load();
        Assert.Null(after.Profile);
        await accounts.Login(name, "correct horse", false, CancellationToken.None);
        Assert.Equal(name, accounts.Profile?.Name);
    }

    [Fact]
    public async Task RefusalsBecomeMessages()
    {
        var (app, config) = await Service();
        await using var _ = app;
        var name = NewName();
        var accounts = new Accounts(config, Scramble);
        await accounts.Login(name, "correct horse", true, CancellationToken.None);
        var other = new Accounts(config, Scramble);
        Assert.Equal("Неверное имя или пароль.", (await Assert.ThrowsAsync<UserError>(() => other.Login(name, "wrong horse", false, CancellationToken.None))).Message);
        Assert.Contains("занято", (await Assert.ThrowsAsync<UserError>(() => other.Login(name.ToLowerInvariant(), "another one", true, CancellationToken.None))).Message);
        Assert.Contains("пароль", (await Assert.ThrowsAsync<UserError>(() => other.Login("a b", "short", true, CancellationToken.None))).Message);
        Assert.Null(other.Profile);
        await Assert.ThrowsAsync<UserError>(() => new Accounts(new Config(), Scramble).Login(name, "correct horse", false, CancellationToken.None));

        // Another service does not know the token: the session has expired and ends here too.
        var (elsewhere, config2) = await Service();
        await using var __ = elsewhere;
        var stale = new Accounts(config2, Scramble);
        stale.Load();
        Assert.Contains("истекла", (await Assert.ThrowsAsync<UserError>(() => stale.Refresh(CancellationToken.None))).Message);
        Assert.Null(stale.Profile);
        stale.Load();
        Assert.Null(stale.Profile);
    }

    [Fact]
    public async Task SkinCapeAndArmModel()
    {
        var (app, config) = await Service();
        await using var _ = app;
        var accounts = new Accounts(config, Scramble);
        await accounts.Login(NewName(), "correct horse", true, CancellationToken.None);
        var folder = Servers.Temp();
        File.WriteAllBytes(Path.Combine(folder, "skin.png"), Png(64, 64));
        File.WriteAllBytes(Path.Combine(folder, "cape.png"), Png(64, 32));
        File.WriteAllBytes(Path.Combine(folder, "wrong.png"), Png(10, 10));

        await accounts.Appearance("skin", Path.Combine(folder, "skin.png"), "slim", CancellationToken.None);
        Assert.Equal("slim", accounts.Profile!.Model);
        Assert.Equal(Png(64, 64), await Net.Http.GetByteArrayAsync(accounts.Profile.SkinUrl));
        await accounts.ChangeModel("classic", CancellationToken.None);
        Assert.Equal("classic", accounts.Profile.Model);
        await accounts.Appearance("cape", Path.Combine(folder, "cape.png"), "classic", CancellationToken.None);
        Assert.NotNull(accounts.Profile.CapeUrl);
        await Assert.ThrowsAsync<UserError>(() => accounts.Appearance("cape", Path.Combine(folder, "wrong.png"), "classic", CancellationToken.None));
        await accounts.Appearance("skin", null, "classic", CancellationToken.None);
        Assert.Null(accounts.Profile.SkinUrl);
        Assert.NotNull(accounts.Profile.CapeUrl);
        var restarted = new Accounts(config, Scramble);
        restarted.Load();
        Assert.Equal(accounts.Profile, restarted.Profile);
    }
}
