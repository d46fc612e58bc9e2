using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Nordenix.Tests;

/// <summary>
/// Local servers for the tests: an HTTPS file server on localhost whose self-signed certificate
/// is trusted through the current user's Root store while the tests run, and the service
/// stand-in started in process.
/// </summary>
static class Servers
{
    internal static readonly ConcurrentDictionary<string, byte[]> Files = new();
    static readonly Lazy<Task<string>> https = new(StartHttps);

    /// <summary>
    /// The base address, ending with a slash; a file added to Files under a path is served there.
    /// </summary>
    internal static Task<string> Https => https.Value;

    internal static string Temp()
    {
        var path = Path.Combine(Path.GetTempPath(), "nordenix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string Sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();
    internal static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    internal static async Task<string> Serve(string path, byte[] data)
    {
        Files[path] = data;
        return await Https + path;
    }

    internal static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Starts the service stand-in on a free port, with the game server off unless the arguments
    /// name a port; returns it with its address.
    /// </summary>
    internal static async Task<(WebApplication App, string Url)> Stand(params string[] args)
    {
        var app = Stubs.Stand.Build(["--port", "0", "--game-port", "0", "--Logging:LogLevel:Default", "Warning", .. args]);
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    static async Task<string> StartHttps()
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature, true));
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert)));
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
        };
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapGet("/{**path}", (string path) => Files.TryGetValue(path, out var data) ? Results.Bytes(data) : Results.NotFound());
        await app.StartAsync();
        return $"https://localhost:{new Uri(app.Urls.First()).Port}/";
    }
}

/// <summary>
/// Collects reports on the calling thread.
/// </summary>
sealed class Reports : IProgress<ProgressState>
{
    internal readonly ConcurrentQueue<ProgressState> Seen = new();
    public void Report(ProgressState value) => Seen.Enqueue(value);
}
