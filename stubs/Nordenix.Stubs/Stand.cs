// Stand-in for the launcher's own web service (accounts, textures, mod catalog, launcher update)
// and for the game server's status answer, for running the launcher on one machine. Everything
// is kept in memory and lost when it stops.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Nordenix.Stubs;

public static partial class Stand
{
    sealed class Account(string name, byte[] salt, byte[] hash)
    {
        public string Name = name, Uuid = Guid.NewGuid().ToString("N"), Model = "classic";
        public byte[] Salt = salt, Hash = hash;
        public string? Skin, Cape;
    }

    record Credentials(string? Name, string? Password);
    record ModelChange(string? Model);

    /// <summary>
    /// Options: --port (8786), --game-port (25565, 0 turns the game server off), --mods (a folder
    /// of Fabric mod jars), --update (a folder with version.txt, installed.exe and portable.zip),
    /// --key (the PEM key that signs updates, update-key.pem beside the program by default).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var settings = builder.Configuration;
        builder.WebHost.UseUrls($"http://127.0.0.1:{settings["port"] ?? "8786"}");
        var app = builder.Build();
        var gate = new object();
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, Account>();
        var textures = new Dictionary<string, byte[]>();
        string Fresh() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        object Profile(HttpRequest request, Account account) => new
        {
            name = account.Name,
            skinUrl = account.Skin is null ? null : $"{request.Scheme}://{request.Host}/textures/{account.Skin}.png",
            capeUrl = account.Cape is null ? null : $"{request.Scheme}://{request.Host}/textures/{account.Cape}.png",
            model = account.Model
        };
        Account? Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            lock (gate) return header.StartsWith("Bearer ") ? tokens.GetValueOrDefault(header[7..]) : null;
        }
        IResult Signed(HttpRequest request, Func<Account, IResult> action)
        {
            var account = Bearer(request);
            if (account is null) return Results.Unauthorized();
            lock (gate) return action(account);
        }
        IResult Grant(HttpRequest request, Account account)
        {
            var token = Fresh();
            tokens[token] = account;
            return Results.Ok(new { token, profile = Profile(request, account) });
        }

        app.MapPost("/api/v1/auth/register", (Credentials body, HttpRequest request) =>
        {
            if (body.Name is null || !Name().IsMatch(body.Name) || body.Password is not { Length: >= 8 and <= 128 })
                return Results.BadRequest();
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account(body.Name, salt, Derive(body.Password, salt));
            lock (gate) return accounts.TryAdd(body.Name, account) ? Grant(request, account) : Results.Conflict();
        });
        app.MapPost("/api/v1/auth/login", (Credentials body, HttpRequest request) =>
        {
            Account? account;
            lock (gate) account = accounts.GetValueOrDefault(body.Name ?? "");
            if (account is null || body.Password is null
                || !CryptographicOperations.FixedTimeEquals(Derive(body.Password, account.Salt), account.Hash))
                return Results.Unauthorized();
            lock (gate) return Grant(request, account);
        });
        app.MapGet("/api/v1/profile", (HttpRequest request) => Signed(request, account => Results.Ok(Profile(request, account))));
        app.MapPost("/api/v1/logout", (HttpRequest request) => Signed(request, _ =>
        {
            tokens.Remove(request.Headers.Authorization.ToString()[7..]);
            return Results.NoContent();
        }));
        app.MapPost("/api/v1/session", (HttpRequest request) => Signed(request, account =>
            Results.Ok(new { name = account.Name, uuid = account.Uuid, accessToken = Fresh() })));
        app.MapPut("/api/v1/profile/model", (ModelChange body, HttpRequest request) => Signed(request, account =>
        {
            if (body.Model is not ("classic" or "slim")) return Results.BadRequest();
            account.Model = body.Model;
            return Results.Ok(Profile(request, account));
        }));
        app.MapPut("/api/v1/profile/{kind}", async (string kind, string? model, HttpRequest request) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var png = buffer.ToArray();
            return Signed(request, account =>
            {
                // A PNG starts with its signature and then the IHDR chunk, which holds the width
                // and height as big-endian numbers at bytes 16 and 20.
                if (kind is not ("skin" or "cape") || model is not (null or "classic" or "slim") || png.Length is < 24 or > 1_048_576
                    || !png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
                    return Results.BadRequest();
                var size = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
                if (kind == "skin" ? size is not ((64, 64) or (64, 32)) : size != (64, 32)) return Results.BadRequest();
                var hash = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
                textures[hash] = png;
                if (kind == "skin") { account.Skin = hash; account.Model = model ?? account.Model; }
                else account.Cape = hash;
                return Results.Ok(Profile(request, account));
            });
        });
        app.MapDelete("/api/v1/profile/{kind}", (string kind, HttpRequest request) => Signed(request, account =>
        {
            if (kind == "skin") { account.Skin = null; account.Model = "classic"; }
            else if (kind == "cape") account.Cape = null;
            else return Results.BadRequest();
            return Results.Ok(Profile(request, account));
        }));
        app.MapGet("/textures/{hash}.png", (string hash) =>
        {
            lock (gate) return textures.TryGetValue(hash, out var png) ? Results.File(png, "image/png") : Results.NotFound();
        });

        // Mods: every jar in the folder that carries a fabric.mod.json, described from it.
        var mods = settings["mods"];
        IEnumerable<(JsonObject Entry, string File)> Catalog() =>
            mods is null ? [] : Directory.EnumerateFiles(mods, "*.jar").Select(file =>
            {
                using var zip = ZipFile.OpenRead(file);
                using var reader = new StreamReader(zip.GetEntry("fabric.mod.json")?.Open() ?? Stream.Null);
                var about = JsonNode.Parse(reader.ReadToEnd() is { Length: > 0 } text ? text : "null");
                if (about is null) return (null!, file);
                return (new JsonObject
                {
                    ["id"] = about["id"]?.DeepClone(),
                    ["name"] = (about["name"] ?? about["id"])?.DeepClone(),
                    ["version"] = about["version"]?.DeepClone(),
                    ["description"] = about["description"]?.DeepClone() ?? "",
                    ["sha256"] = Sha256(file),
                    ["size"] = new FileInfo(file).Length,
                    ["requires"] = new JsonArray([.. (about["depends"]?.AsObject() ?? []).Select(x => (JsonNode)x.Key)]),
                    ["provides"] = about["provides"]?.DeepClone() ?? new JsonArray()
                }, file);
            }).Where(x => x.Item1 is not null);
        app.MapGet("/api/v1/mods", () => mods is null ? Results.NotFound() : Results.Json(new JsonArray([.. Catalog().Select(x => x.Entry)])));
        app.MapGet("/api/v1/mods/files/{sha256}", (string sha256) =>
            Catalog().FirstOrDefault(x => (string?)x.Entry["sha256"] == sha256) is { File: { } file } ? Results.File(file, "application/java-archive") : Results.NotFound());

        // Launcher update: the release is read from the folder on every request and signed here.
        var update = settings["update"];
        var key = settings["key"] ?? Path.Combine(AppContext.BaseDirectory, "update-key.pem");
        string? Package(string name) => update is null ? null : Path.Combine(update, name);
        object Describe(string file) => new { sha256 = Sha256(file), size = new FileInfo(file).Length };
        app.MapGet("/api/v1/launcher/update", () =>
        {
            if (Package("version.txt") is not { } version || !File.Exists(version)) return Results.NoContent();
            var payload = JsonSerializer.Serialize(new
            {
                schema = 1, product = "nordenix", platform = "windows-x64", version = File.ReadAllText(version).Trim(),
                installed = Describe(Package("installed.exe")!), portable = Describe(Package("portable.zip")!)
            });
            using var signer = ECDsa.Create();
            signer.ImportFromPem(File.ReadAllText(key));
            return Results.Ok(new { payload, signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256)) });
        });
        app.MapGet("/api/v1/launcher/files/{sha256}", (string sha256) =>
            new[] { "installed.exe", "portable.zip" }.Select(Package).FirstOrDefault(x => x is not null && File.Exists(x)
                && Sha256(x) == sha256) is { } file ? Results.File(file, "application/octet-stream") : Results.NotFound());

        var gamePort = int.Parse(settings["game-port"] ?? "25565");
        if (gamePort != 0) _ = Game(gamePort, app.Lifetime.ApplicationStopping);
        return app;
    }

    /// <summary>
    /// Answers the status handshake with protocol 777 and echoes the ping, one client at a time.
    /// </summary>
    static async Task Game(int port, CancellationToken stopping)
    {
        using var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync(stopping);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                var stream = client.GetStream();
                await Packet(stream, timeout.Token);
                await Packet(stream, timeout.Token);
                var json = Encoding.UTF8.GetBytes("""{"version":{"name":"26.3","protocol":777},"players":{"online":0,"max":20},"description":{"text":"Nordenix"}}""");
                using var body = new MemoryStream();
                body.WriteByte(0);
                VarInt(body, json.Length);
                body.Write(json);
                using var frame = new MemoryStream();
                VarInt(frame, (int)body.Length);
                body.WriteTo(frame);
                await stream.WriteAsync(frame.ToArray(), timeout.Token);
                var ping = await Packet(stream, timeout.Token);
                await stream.WriteAsync(new[] { (byte)ping.Length }.Concat(ping).ToArray(), timeout.Token);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { return; }
            // A client that breaks off or sends something else is dropped.
            catch (Exception) { }
        }
    }

    static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    static async Task<byte[]> Packet(Stream stream, CancellationToken token)
    {
        int length = 0;
        for (int shift = 0; ; shift += 7)
        {
            if (shift > 28) throw new InvalidDataException();
            var part = new byte[1];
            await stream.ReadExactlyAsync(part, token);
            length |= (part[0] & 0x7f) << shift;
            if ((part[0] & 0x80) == 0) break;
        }
        if (length is < 1 or > 32767) throw new InvalidDataException();
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, token);
        return bytes;
    }

    static void VarInt(Stream stream, int value)
    {
        for (uint raw = (uint)value; ; raw >>= 7)
        {
            if (raw < 0x80) { stream.WriteByte((byte)raw); return; }
            stream.WriteByte((byte)(raw & 0x7f | 0x80));
        }
    }

    [GeneratedRegex(@"\A[A-Za-z0-9_]{3,16}\z")]
    private static partial Regex Name();
}
