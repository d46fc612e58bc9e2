/*
 * Shared HTTP access. One client runs with automatic redirects and cookies off. URLs must be
 * HTTPS. Redirects are followed by hand, and every hop is checked again. JSON fetches have a
 * combined time limit.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace Nordenix;

internal static class Net
{
    /// <summary>
    /// Connecting is limited to 12 seconds and each request to 32 seconds.
    /// </summary>
    internal static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(12)
    })
    {
        Timeout = TimeSpan.FromSeconds(32)
    };

    internal static Uri Https(string value)
    {
        // Rejects relative addresses, schemes other than https, and any embedded user name or
        // password.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
        {
            throw new UserError("Для загрузок и ссылок требуется корректный HTTPS-адрес.");
        }
        return uri;
    }

    /// <summary>
    /// True only for a non-null string of exactly the given length made entirely of hex digits, in
    /// either case.
    /// </summary>
    internal static bool IsHash(string? value, int length) =>
        value?.Length == length && value.All(Uri.IsHexDigit);

    internal static async Task<HttpResponseMessage> Get(string url, CancellationToken token)
    {
        Uri uri = Https(url);
        // Up to six requests are made, so five redirects can be followed; a sixth redirect
        // response throws.
        for (int redirects = 0; redirects < 6; redirects++)
        {
            HttpResponseMessage response = await Http.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, token);
            // A redirect status without a Location header is returned to the caller as is.
            if (response.StatusCode is
                System.Net.HttpStatusCode.Moved or System.Net.HttpStatusCode.Found or
                System.Net.HttpStatusCode.SeeOther or System.Net.HttpStatusCode.TemporaryRedirect or
                System.Net.HttpStatusCode.PermanentRedirect &&
                response.Headers.Location is not null)
            {
                response.Dispose();
                // A relative Location is resolved against the current address and must still be
                // HTTPS.
                uri = Https(new Uri(uri, response.Headers.Location).AbsoluteUri);
                continue;
            }
            return response;
        }
        throw new UserError("Слишком много перенаправлений. Проверьте адрес загрузки и повторите попытку.");
    }

    internal static async Task<System.Text.Json.Nodes.JsonNode> Json(
        string url, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Cancels on the caller's token or after 40 seconds, whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(40));
        using HttpResponseMessage response = await Get(url, timeout.Token);
        // A non-success status throws HttpRequestException before any parsing.
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        return await System.Text.Json.Nodes.JsonNode.ParseAsync(stream, cancellationToken: timeout.Token) ??
            throw new System.Text.Json.JsonException("Пустой ответ.");
    }
}
