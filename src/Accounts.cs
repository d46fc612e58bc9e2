using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Windows.Media.Imaging;

namespace Nordenix;

internal sealed record AccountProfile(string Name, string? SkinUrl, string? CapeUrl, string Model);

/// <summary>
/// The account service's answer to a login or registration.
/// </summary>
internal sealed record AccountGrant(string Token, AccountProfile Profile);

/// <summary>
/// The signed-in account of the launcher's own service. The bearer token is kept only through the
/// protect function, which is Windows DPAPI unless another one is handed in.
/// </summary>
internal sealed class Accounts(Config config, Func<byte[], bool, byte[]>? protect)
{
    private static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nordenix", "account.json");
    private readonly Func<byte[], bool, byte[]> protect = protect ?? Vault.Transform;
    private string? token;

    internal AccountProfile? Profile { get; private set; }
    internal bool Configured => !string.IsNullOrWhiteSpace(config.Accounts.ApiUrl);

    private sealed record Saved(string Token, AccountProfile Profile);

    internal void Load()
    {
        var saved = Storage.Read<Saved>(File);
        if (saved is null) return;
        token = Encoding.UTF8.GetString(protect(Convert.FromBase64String(saved.Token), false));
        Profile = saved.Profile;
    }

    internal async Task Login(string name, string password, bool register, CancellationToken cancel)
    {
        var grant = await Send<AccountGrant>(HttpMethod.Post, register ? "register" : "login",
            JsonContent.Create(new { name, password }), cancel, register
                ? "Имя: от 3 до 16 латинских букв, цифр или _, пароль — не короче 8 символов."
                : "Неверное имя или пароль.");
        token = grant.Token;
        Keep(grant.Profile);
    }

    internal async Task Refresh(CancellationToken cancel) =>
        Keep(await Send<AccountProfile>(HttpMethod.Get, "profile", null, cancel));

    /// <summary>
    /// The local session ends even when the service cannot be told.
    /// </summary>
    internal async Task SignOut(CancellationToken cancel)
    {
        try { if (token is not null) await Send<object>(HttpMethod.Post, "logout", null, cancel); }
        finally { Clear(); }
    }

    internal Task<Session> GameSession(CancellationToken cancel) =>
        Send<Session>(HttpMethod.Post, "session", null, cancel);

    internal async Task ChangeModel(string model, CancellationToken cancel) =>
        Keep(await Send<AccountProfile>(HttpMethod.Put, "profile/model", JsonContent.Create(new { model }), cancel));

    /// <summary>
    /// Kind is "skin" or "cape"; a null file removes it.
    /// </summary>
    internal async Task Appearance(string kind, string? file, string model, CancellationToken cancel)
    {
        ByteArrayContent? image = null;
        if (file is not null)
        {
            image = new ByteArrayContent(await System.IO.File.ReadAllBytesAsync(file, cancel));
            image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        }
        Keep(await Send<AccountProfile>(file is null ? HttpMethod.Delete : HttpMethod.Put,
            $"profile/{kind}?model={Uri.EscapeDataString(model)}", image, cancel,
            "Нужен PNG: скин 64×64 или 64×32, плащ 64×32."));
    }

    internal async Task<BitmapImage?> Preview(string? url, CancellationToken cancel)
    {
        if (url is null) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(await Net.Http.GetByteArrayAsync(url, cancel));
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void Keep(AccountProfile profile)
    {
        Profile = profile;
        Storage.Write(File, new Saved(Convert.ToBase64String(protect(Encoding.UTF8.GetBytes(token!), true)), profile));
    }

    private void Clear()
    {
        token = null;
        Profile = null;
        System.IO.File.Delete(File);
    }

    /// <summary>
    /// Refusals become messages for the player: 400 gives the call's own, 401 outside a login ends
    /// the session here too.
    /// </summary>
    private async Task<T> Send<T>(HttpMethod method, string path, HttpContent? content, CancellationToken cancel,
        string invalid = "Сервис Nordenix отклонил запрос.")
    {
        if (!Configured) throw new UserError("Владелец ещё не указал адрес сервиса аккаунтов.");
        var anonymous = path is "login" or "register";
        if (!anonymous && token is null) throw new UserError("Войдите в аккаунт Nordenix.");
        using var request = new HttpRequestMessage(method,
            config.Accounts.ApiUrl.TrimEnd('/') + "/api/v1/" + (anonymous ? "auth/" : "") + path) { Content = content };
        if (!anonymous) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Net.Http.SendAsync(request, cancel);
        switch (response.StatusCode)
        {
            case HttpStatusCode.BadRequest: throw new UserError(invalid);
            case HttpStatusCode.Conflict: throw new UserError("Это имя уже занято. Выберите другое.");
            case HttpStatusCode.Unauthorized when anonymous: throw new UserError(invalid);
            case HttpStatusCode.Unauthorized:
                Clear();
                throw new UserError("Сессия Nordenix истекла. Войдите снова.");
        }
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.NoContent) return default!;
        return await response.Content.ReadFromJsonAsync<T>(cancel) ?? throw new System.Text.Json.JsonException("Пустой ответ.");
    }
}
