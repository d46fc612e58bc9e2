/*
 * Queries a game server's status over TCP and runs an end-to-end self-check of the launcher.
 * Status.Get opens a connection and sends a handshake plus a status request, each framed with a
 * VarInt length. It parses the JSON reply, then sends a ping carrying a Stopwatch timestamp to
 * time the round trip, and turns each handled outcome into a short Russian display string.
 * Verification.Run first tests Status against a loopback listener that plays the server side. It
 * then checks profile locking, disk space, zip extraction, download cancellation, install and
 * repair, process arguments and Java resolution, writing PASS lines to a report and throwing at
 * the first failed check.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Nordenix
{
    internal static class Status
    {
        internal static async Task<string> Get(Server server, CancellationToken token)
        {
            // This is tested before any network work, so an unset server needs no connection; the
            // verification relies on this returning immediately.
            if (!server.IsSet)
                return "Адрес не задан";
            // A linked source lets the caller's token still cancel, while the four-second limit
            // covers the connect, both exchanges and all reads together, not each one separately.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(server.Host, server.Port, timeout.Token).ConfigureAwait(false);
                await using var stream = client.GetStream();
                using (var payload = new MemoryStream())
                {
                    // The handshake body is packet id 0, protocol number 777, the host as a
                    // VarInt-length-prefixed UTF-8 string, the port as two big-endian bytes, then
                    // next state 1.
                    VarInt(payload, 0);
                    VarInt(payload, 777);
                    var host = Encoding.UTF8.GetBytes(server.Host);
                    VarInt(payload, host.Length);
                    payload.Write(host);
                    // For port 25565 this writes 0x63 then 0xDD; the byte cast keeps only the low
                    // eight bits.
                    payload.WriteByte((byte)(server.Port >> 8));
                    payload.WriteByte((byte)server.Port);
                    VarInt(payload, 1);
                    // The handshake gets its own VarInt length prefix. The bytes 1, 0 appended
                    // after it are a complete second frame: length 1, packet id 0. Both frames go
                    // out in a single write.
                    using var request = new MemoryStream();
                    VarInt(request, (int)payload.Length);
                    payload.WriteTo(request);
                    request.Write([1, 0]);
                    await stream.WriteAsync(request.ToArray(), timeout.Token).ConfigureAwait(false);
                }
                // The reply may be up to 2 MiB; ReadPacket rejects larger or empty frames before
                // allocating.
                var reply = await ReadPacket(stream, 2097152, timeout.Token).ConfigureAwait(false);
                using var response = new MemoryStream(reply);
                // Inside the frame the packet id must be 0, and the JSON length must equal exactly
                // the bytes left, so trailing or missing data is rejected.
                if (await ReadVarInt(response, timeout.Token).ConfigureAwait(false) != 0)
                    throw new InvalidDataException();
                var length = await ReadVarInt(response, timeout.Token).ConfigureAwait(false);
                if (length < 1 || length != response.Length - response.Position)
                    throw new InvalidDataException();
                // JSON is parsed straight from the reply buffer at the current position. Missing
                // fields fall back to 0 or -1, and negative player counts are clamped to 0.
                var json = JsonNode.Parse(reply.AsSpan((int)response.Position, length))!;
                var online = Math.Max(0, (int?)json["players"]?["online"] ?? 0);
                var max = Math.Max(0, (int?)json["players"]?["max"] ?? 0);
                var protocol = (int?)json["version"]?["protocol"] ?? -1;
                // The ping payload is the Stopwatch timestamp itself: byte 9 is the frame length,
                // byte 1 the packet id, and the eight big-endian bytes from offset 2 hold the
                // value.
                var probe = Stopwatch.GetTimestamp();
                var ping = new byte[] { 9, 1, 0, 0, 0, 0, 0, 0, 0, 0 };
                BinaryPrimitives.WriteInt64BigEndian(ping.AsSpan(2), probe);
                await stream.WriteAsync(ping, timeout.Token).ConfigureAwait(false);
                var answer = await ReadPacket(stream, 9, timeout.Token).ConfigureAwait(false);
                // The pong must echo id and timestamp. ReadPacket has already consumed the length
                // byte, so the comparison starts the ping at offset 1.
                if (!answer.AsSpan().SequenceEqual(ping.AsSpan(1)))
                    throw new InvalidDataException();
                // Elapsed time runs from sending the ping to reading the pong, so it measures that
                // round trip only.
                var latency = $"{Stopwatch.GetElapsedTime(probe).TotalMilliseconds:F0} мс";
                // Player counts appear only when the server reports a positive maximum. A protocol
                // other than 777 replaces the latency with a version notice even though the server
                // answered.
                var players = max > 0 ? $" · {online}/{max} игроков" : "";
                return protocol == 777 ? "В сети" + players + " · " + latency : "В сети" + players + " · другая версия";
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Reached only when the internal four-second timeout fired; if the caller's token
                // was cancelled, the exception propagates instead.
                return "Нет ответа · 4 с";
            }
            catch (Exception exception) when (exception is SocketException or IOException or InvalidDataException or JsonException or InvalidOperationException or FormatException)
            {
                // Connection, framing and parsing failures all collapse into one unavailable
                // message; any other exception type still propagates.
                return "Сервер недоступен";
            }
        }

        /// <summary>
        /// Reads one VarInt-length-prefixed frame and returns its body without the length. The
        /// limit bounds the allocation, and a stream that ends early throws from ReadExactlyAsync.
        /// </summary>
        private static async Task<byte[]> ReadPacket(Stream stream, int limit, CancellationToken token)
        {
            var length = await ReadVarInt(stream, token).ConfigureAwait(false);
            if (length < 1 || length > limit)
                throw new InvalidDataException();
            var bytes = new byte[length];
            await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            return bytes;
        }

        /// <summary>
        /// Writes seven bits per byte, least significant group first, setting the high bit while
        /// more follow. The uint cast makes negatives encode as five bytes instead of looping on
        /// sign extension. Example: 777 is 0x309, written as 0x89 then 0x06.
        /// </summary>
        internal static void VarInt(Stream stream, int value)
        {
            uint raw = (uint)value;
            do
            {
                byte part = (byte)(raw & 0x7f);
                raw >>= 7;
                stream.WriteByte((byte)(raw == 0 ? part : part | 0x80));
            }
            while (raw != 0);
        }

        /// <summary>
        /// Reads one byte at a time, so it never consumes past the value. The fifth byte may carry
        /// only the top four bits of a 32-bit value (7×4 = 28 bits come before it), so any higher
        /// bit or continuation bit there throws.
        /// </summary>
        internal static async Task<int> ReadVarInt(Stream stream, CancellationToken token)
        {
            var bytes = new byte[1];
            int value = 0;
            for (int index = 0; index < 5; index++)
            {
                await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
                if (index == 4 && (bytes[0] & 0xf0) != 0)
                    throw new InvalidDataException();
                value |= (bytes[0] & 0x7f) << (7 * index);
                if ((bytes[0] & 0x80) == 0)
                    return value;
            }
            throw new InvalidDataException();
        }
    }

    internal static class Verification
    {
        /// <summary>
        /// Checks run in order against a scratch directory. Each Check throws on failure, so the
        /// report stops at the first failed step. Later checks reuse state built by earlier ones:
        /// root, version, installation and java.
        /// </summary>
        internal static async Task Run(string directory)
        {
            var (Line, Check) = Open(directory, "verification.txt");
            // Only finished stages or stages without a fraction are written, which keeps
            // intermediate progress out of the report.
            void Report(ProgressState state)
            {
                if (state.Fraction is 1.0 or null)
                    Line(state.Stage + " " + state.Detail);
            }
            // Protects, persists, reads back and unprotects, proving the encrypted bytes survive
            // Storage serialization unchanged.
            var secret = Encoding.UTF8.GetBytes("Nordenix roundtrip");
            var vaultFile = Path.Combine(directory, "dpapi-test.dat");
            Storage.Write(vaultFile, Vault.Transform(secret, true));
            Check(Vault.Transform(Storage.Read<byte[]>(vaultFile), false).SequenceEqual(secret), "Windows DPAPI persisted round trip");
            File.Delete(vaultFile);
            var unset = await Status.Get(new Server("", 25565), CancellationToken.None);
            Check(unset == "Адрес не задан", "Unconfigured server");
            // Port 0 lets the OS pick a free port. Status.Get starts before the accept, so this
            // code acts as the server side of the exchange.
            using (var listener = new TcpListener(IPAddress.Loopback, 0))
            {
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var status = Status.Get(new Server("127.0.0.1", port), CancellationToken.None);
                using var accepted = await listener.AcceptTcpClientAsync();
                var stream = accepted.GetStream();
                try
                {
                    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    var handshakeLength = await Status.ReadVarInt(stream, deadline.Token);
                    // Skips the handshake body plus the two-byte status request without parsing
                    // them.
                    await stream.ReadExactlyAsync(new byte[handshakeLength + 2], deadline.Token);
                    var json = Encoding.UTF8.GetBytes("{\"version\":{\"protocol\":777},\"players\":{\"online\":3,\"max\":20}}");
                    using (var packet = new MemoryStream())
                    {
                        // The reply is built the way a server frames it: id 0, then
                        // VarInt-prefixed JSON, all wrapped in an outer length.
                        packet.WriteByte(0);
                        Status.VarInt(packet, json.Length);
                        packet.Write(json);
                        using var frame = new MemoryStream();
                        Status.VarInt(frame, (int)packet.Length);
                        packet.WriteTo(frame);
                        await stream.WriteAsync(frame.ToArray(), deadline.Token);
                    }
                    // The client's ping frame is ten bytes and is echoed whole; Status compares
                    // the last nine against what it sent.
                    var ping = new byte[10];
                    await stream.ReadExactlyAsync(ping, deadline.Token);
                    await stream.WriteAsync(ping, deadline.Token);
                    var observed = await status;
                    Check(observed.Contains("3/20"), "Minecraft status and pong over local TCP");
                }
                finally
                {
                    await stream.DisposeAsync();
                }
            }
            // The random suffix keeps runs apart, and the Cyrillic name with spaces exercises path
            // handling.
            var root = Path.Combine(directory, "Чистый профиль " + Guid.NewGuid().ToString("N")[..6]);
            using (Storage.LockProfile(root))
            {
                try
                {
                    // A second lock on the same root while the first is held must throw UserError.
                    // If it returns instead, the InvalidOperationException is not caught here and
                    // ends the run.
                    using var second = Storage.LockProfile(root);
                    throw new InvalidOperationException("Profile could be opened twice");
                }
                catch (UserError)
                {
                    Line("PASS exclusive profile lock");
                }
                try
                {
                    // The two sizes differ by one, and the call must report that shortfall as
                    // UserError.
                    Downloads.CheckSpace(root, 80_000, 79_999);
                    throw new InvalidOperationException("Disk shortfall missed");
                }
                catch (UserError)
                {
                    Line("PASS injected insufficient free space");
                }
                var archive = Path.Combine(directory, "zip-slip.zip");
                // An entry named ../escaped.txt would land in directory, beside root, if
                // extraction followed its path literally.
                using (var source = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
                using (var writer = new StreamWriter(source.CreateEntry("../escaped.txt").Open()))
                    writer.Write("test");
                try
                {
                    await Game.ExtractZip(archive, root, [], CancellationToken.None);
                    throw new InvalidOperationException("Zip traversal missed");
                }
                catch (UserError)
                {
                    Check(!File.Exists(Path.Combine(directory, "escaped.txt")), "zip traversal rejected");
                }
                // The version metadata supplies the required Java major version and component used
                // by the Java checks below.
                var version = await Game.ReadVersion(root, new Reporter(_ => { }), CancellationToken.None);
                var major = (int)version["javaVersion"]!["majorVersion"]!;
                Check(major == 25 && Metadata.Str(version["javaVersion"], "component") == "java-runtime-epsilon", "Official 26.3 metadata, Java 25");
                var client = Path.Combine(root, "versions", Game.VersionId, Game.VersionId + ".jar");
                var transfer = Transfer.From(version["downloads"]!["client"]!, client);
                using (var cancel = new CancellationTokenSource())
                {
                    try
                    {
                        // The progress callback cancels on the first report, so cancellation
                        // happens during the transfer. Afterward neither the target nor its .part
                        // file may remain.
                        await Downloads.Ensure(transfer, cancel.Token, _ => cancel.Cancel());
                        throw new InvalidOperationException("Download cancellation missed");
                    }
                    catch (OperationCanceledException)
                    {
                        Check(!File.Exists(client) && !File.Exists(client + ".part"), "Cancelled active HTTPS download left no invalid file");
                    }
                }
                var installation = await Game.Install(root, version, new Pack("", ""), new Reporter(Report), CancellationToken.None);
                var clean = await Downloads.Valid(transfer, CancellationToken.None);
                Check(clean, "Clean Mojang installation in Cyrillic path with spaces");
                // An unchanged timestamp after a second install shows that valid files are not
                // fetched again. The junk written next must fail validation until the following
                // install replaces it.
                var timestamp = File.GetLastWriteTimeUtc(client);
                await Game.Install(root, version, new Pack("", ""), new Reporter(_ => { }), CancellationToken.None);
                Check(timestamp == File.GetLastWriteTimeUtc(client), "Repeat install reused verified files");
                await File.WriteAllTextAsync(client, "damaged", CancellationToken.None);
                await Game.Install(root, version, new Pack("", ""), new Reporter(_ => { }), CancellationToken.None);
                clean = await Downloads.Valid(transfer, CancellationToken.None);
                Check(clean, "Corrupted Mojang client repaired");
                var preferences = new Preferences { GameDirectory = root, Fullscreen = true, Ram = 2048 };
                var config = new Config { Server = new Server("example.org", 25565), Accounts = new AccountsConfig("http://127.0.0.1:8786") };
                // The process is built but not started here; only its argument list is inspected.
                var process = Game.CreateProcess("java.exe", root, installation, preferences, config, new Session("TestUser", new string('0', 32), "test-only"), null);
                Check(process.ArgumentList.Contains("--quickPlayMultiplayer") && process.ArgumentList.Contains("example.org:25565") && process.ArgumentList.Contains(root) && process.ArgumentList.Contains("--fullscreen") && process.ArgumentList.Contains("-Xmx2048M") && process.ArgumentList.Contains("-Dlog4j.configurationFile=" + installation.LogConfig), "Metadata arguments, Quick Play, fullscreen and Cyrillic paths (process not started)");
                // A path that does not exist must be rejected rather than assumed usable.
                var unavailable = await Java.Compatible(Path.Combine(root, "missing", "java.exe"), major, CancellationToken.None);
                Check(!unavailable, "Unavailable manual Java rejected");
                // Resolution must place the runtime under root\runtime, and the resulting
                // executable must itself pass Compatible.
                var java = await Java.Resolve(root, preferences, major, new Reporter(Report), CancellationToken.None, []);
                clean = java.StartsWith(Path.Combine(root, "runtime"), StringComparison.OrdinalIgnoreCase) && await Java.Compatible(java, major, CancellationToken.None);
                Check(clean, "Temurin Java 25 x64 downloaded, SHA-256 and license checked");
                process.FileName = java;
                // Prepending --dry-run makes the JVM load the main class without running the game.
                // Stderr and stdout are drained while waiting, so a full pipe cannot stall the
                // exit.
                process.ArgumentList.Insert(0, "--dry-run");
                using var started = Process.Start(process)!;
                // The 30-second deadline limits all three waits, and the registered callback kills
                // the whole process tree if it is still running.
                using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                using (var cancellation = deadline.Token.Register(() => { if (!started.HasExited) started.Kill(true); }))
                {
                    var message = started.StandardError.ReadToEndAsync(deadline.Token);
                    var output = started.StandardOutput.ReadToEndAsync(deadline.Token);
                    await started.WaitForExitAsync(deadline.Token);
                    // Output is written to the report only on failure, to explain the nonzero exit
                    // code.
                    if (started.ExitCode != 0)
                        Line(await message + await output);
                }
                Check(started.ExitCode == 0, "Real Java VM dry run loaded Minecraft Main with verified libraries (no game login)");
                // A second resolution, passing null as the last argument, must return the same
                // path instead of installing again.
                var repeat = await Java.Resolve(root, preferences, major, new Reporter(_ => { }), CancellationToken.None, null);
                Check(java == repeat, "Verified Java reused on subsequent preparation");
                Line("PASS all installation checks");
                // The window test runs only when the environment variable is set, because it needs
                // a desktop and a running Application.
                if (Environment.GetEnvironmentVariable("NORDENIX_UI_SMOKE") == "1")
                {
                    var window = new MainWindow();
                    Application.Current.MainWindow = window;
                    window.Show();
                    await Task.Delay(700);
                    window.Close();
                    Line("PASS desktop window opened and closed");
                }
            }
        }

        /// <summary>
        /// Truncates the report file and returns its writers: Line appends a line, Check throws
        /// when its condition fails and otherwise appends "PASS name".
        /// </summary>
        internal static (Action<string> Line, Action<bool, string> Check) Open(string directory, string file)
        {
            Directory.CreateDirectory(directory);
            var report = Path.Combine(directory, file);
            File.WriteAllText(report, "");
            void Line(string result) => File.AppendAllText(report, result + Environment.NewLine);
            void Check(bool condition, string name)
            {
                if (!condition)
                    throw new InvalidOperationException(name);
                Line("PASS " + name);
            }
            return (Line, Check);
        }

        /// <summary>
        /// Wraps a delegate as IProgress. Unlike Progress&lt;T&gt;, it calls the delegate
        /// synchronously on the reporting thread, with no captured synchronization context.
        /// </summary>
        internal sealed class Reporter(Action<ProgressState> action) : IProgress<ProgressState>
        {
            public void Report(ProgressState value) => action(value);
        }
    }
}
