/*
 * Verifies and downloads files described by Transfer items into their target paths. Batch
 * processes each target path once, hashes the existing files in parallel with Valid, checks disk
 * space for the ones that fail, then runs Ensure on each and reports progress and throughput.
 * Ensure streams each response into a .part file while hashing it, enforces size limits and an
 * idle read timeout, and moves the file into place only once size and hash match. Transient
 * failures are retried, for at most three attempts in total.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nordenix;

internal static class Downloads
{
    /// <summary>
    /// Free space kept beyond the bytes being written: 128 MiB.
    /// </summary>
    private const long Reserve = 128L * 1_048_576;
    /// <summary>
    /// Cap on bytes accepted when a transfer has no declared size.
    /// </summary>
    private const long MaxUnknownFile = 512L * 1_048_576;

    /// <summary>
    /// Throws when free space on the path's drive is below bytes plus Reserve, so a 1 GiB download
    /// needs 1.125 GiB free; a supplied available value replaces the drive query.
    /// </summary>
    internal static void CheckSpace(string path, long bytes, long? available = null)
    {
        string? root = Path.GetPathRoot(Path.GetFullPath(path));
        if ((available ?? new DriveInfo(root!).AvailableFreeSpace) < bytes + Reserve)
            throw new UserError("На диске не хватает места. Освободите место или смените папку игры.");
    }

    /// <summary>
    /// True only when the file exists, has the declared length if one is set, and its SHA-256 or
    /// SHA-1 hex digest matches Hash, ignoring case.
    /// </summary>
    internal static async Task<bool> Valid(Transfer item, CancellationToken token)
    {
        if (!File.Exists(item.Path))
            return false;
        await using FileStream stream = File.OpenRead(item.Path);
        // Length is compared first, so a wrong-sized file is rejected without hashing it.
        if (item.Size is { } bytes && stream.Length != bytes)
            return false;
        byte[] digest = item.Sha256 ? await SHA256.HashDataAsync(stream, token) : await SHA1.HashDataAsync(stream, token);
        return Convert.ToHexString(digest).Equals(item.Hash, StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task Ensure(Transfer item, CancellationToken token, Action<int>? received = null)
    {
        // A null Size passes and only a negative one is rejected; the length passed is 64 hex
        // digits for SHA-256 and 40 for SHA-1.
        if (!Net.IsHash(item.Hash, item.Sha256 ? 64 : 40) || item.Size is < 0)
            throw new JsonException("Некорректный хеш или размер.");
        // An already valid file is left untouched and nothing is fetched.
        if (await Valid(item, token))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(item.Path)!);
        // Data goes to a sibling .part file, so the target is replaced only after verification.
        string partial = item.Path + ".part";
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using HttpResponseMessage response = item.FromAccountService
                    ? await Net.Http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, token)
                    : await Net.Get(item.Url, token);
                response.EnsureSuccessStatusCode();
                // An unknown size falls back to the 512 MiB cap.
                long limit = item.Size ?? MaxUnknownFile;
                long? length = response.Content.Headers.ContentLength;
                // A Content-Length above the limit, or different from the declared size, fails
                // before any body is read.
                if (length > limit || (item.Size is { } byteSize && length is { } expected && byteSize != expected))
                    throw new InvalidDataException("Размер ответа.");
                CheckSpace(item.Path, item.Size ?? length ?? 0);
                using IncrementalHash hash = IncrementalHash.CreateHash(
                    item.Sha256 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1);
                byte[] buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
                try
                {
                    await using Stream input = await response.Content.ReadAsStreamAsync(token);
                    await using FileStream output = new(
                        partial,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        64 * 1024,
                        true);
                    long size = 0;
                    using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token);
                    while (true)
                    {
                        // Restarting the 25-second timer before each read makes it an idle
                        // timeout: a stalled read is cancelled while the caller's token is not,
                        // and the resulting OperationCanceledException is retried.
                        idle.CancelAfter(TimeSpan.FromSeconds(25));
                        int read = await input.ReadAsync(buffer.AsMemory(), idle.Token);
                        if (read == 0)
                            break;
                        size += read;
                        // Checked while streaming because Content-Length may be absent.
                        if (size > limit)
                            throw new InvalidDataException("Превышен размер файла.");
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        hash.AppendData(buffer, 0, read);
                        received?.Invoke(read);
                    }
                    if ((item.Size is { } bytes && bytes != size)
                        || !Convert.ToHexString(hash.GetHashAndReset()).Equals(item.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Контрольная сумма или размер.");
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
                // Stops the file from being committed once the caller has cancelled.
                token.ThrowIfCancellationRequested();
                // Overwrites any existing invalid file at the target.
                File.Move(partial, item.Path, true);
                break;
            }
            catch (Exception error) when (!token.IsCancellationRequested && IsRetryable(error))
            {
                // Attempts 0, 1 and 2 give three tries; after the third, integrity failures become
                // a UserError and other errors are rethrown.
                if (attempt >= 2)
                {
                    if (error is InvalidDataException)
                        throw new UserError("Загруженный файл не прошёл проверку целостности. Повторите загрузку.");
                    throw;
                }
                // Backoff grows linearly: 350 ms, then 700 ms.
                await Task.Delay(350 * (attempt + 1), token);
            }
            finally
            {
                // Runs after every attempt; after a successful move the .part file no longer
                // exists, and File.Delete does nothing for a missing file.
                File.Delete(partial);
            }
        }
    }

    /// <summary>
    /// Retries size or hash mismatches, cancellations such as the idle timeout, and HTTP failures
    /// with no status, 408, 429 or any 5xx; other statuses such as 404 fail at once.
    /// </summary>
    private static bool IsRetryable(Exception error) =>
        error is InvalidDataException or OperationCanceledException
        or HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            or >= HttpStatusCode.InternalServerError };

    internal static async Task Batch(IEnumerable<Transfer> transfers, IProgress<ProgressState> progress,
        CancellationToken token)
    {
        // Target paths compared case-insensitively are processed once, keeping the first item.
        Transfer[] files = transfers.DistinctBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        ConcurrentBag<Transfer> missing = [];
        int checkedCount = 0;
        ParallelOptions options = new() { CancellationToken = token, MaxDegreeOfParallelism = 12 };
        progress.Report(new ProgressState("Проверка файлов", 0, ""));
        await Parallel.ForEachAsync(files, options, async (item, ct) =>
        {
            if (!await Valid(item, ct))
                missing.Add(item);
            int count = Interlocked.Increment(ref checkedCount);
            // Reports on every 25th check and on the last one.
            if (count % 25 == 0 || count == files.Length)
                progress.Report(new ProgressState("Проверка файлов", (double)count / files.Length, $"{count} / {files.Length} файлов"));
        });
        if (missing.IsEmpty)
            return;
        // Items without a Size add zero, so space is checked only for declared sizes; files[0]
        // exists because missing is non-empty.
        CheckSpace(files[0].Path, missing.Sum(x => x.Size.GetValueOrDefault()));

        Stopwatch watch = Stopwatch.StartNew();
        long committed = 0;
        // lastTick starts at -500 so the first received chunk already passes the 250 ms throttle.
        long wire = 0, lastTick = -500;
        long total = missing.Sum(x => x.Size.GetValueOrDefault());
        int done = 0;
        progress.Report(new ProgressState("Загрузка", 0, $"{missing.Count} файлов"));
        await Parallel.ForEachAsync(missing, options, async (item, ct) =>
        {
            await Ensure(item, ct, bytes =>
            {
                // wire counts every received byte, including bytes from failed attempts.
                long all = Interlocked.Add(ref wire, bytes);
                long elapsed = watch.ElapsedMilliseconds;
                long previous = Interlocked.Read(ref lastTick);
                // The compare-exchange lets only one thread win each 250 ms window, and the others
                // skip reporting.
                if (elapsed - previous >= 250 &&
                    Interlocked.CompareExchange(ref lastTick, elapsed, previous) == previous)
                {
                    // Throughput in MiB/s over the whole download phase, with elapsed time floored
                    // at 0.1 s.
                    double mbps = all / Math.Max(watch.Elapsed.TotalSeconds, .1) / 1_048_576;
                    // Uses the larger of finished-file bytes and received bytes over total, capped
                    // at 0.99 because retries can push wire past total; 40 MiB of 100 MiB gives
                    // 0.4. With no declared sizes it falls back to the finished file count.
                    double fraction = total > 0 ? Math.Min(.99, (double)Math.Max(
                        Interlocked.Read(ref committed), all) / total) : (double)done / missing.Count;
                    progress.Report(new ProgressState(
                        "Загрузка", fraction, $"{done} / {missing.Count} файлов  ·  {mbps:F1} МБ/с"));
                }
            });
            // Counted only after Ensure returns, when the file has been verified.
            Interlocked.Add(ref committed, item.Size.GetValueOrDefault());
            Interlocked.Increment(ref done);
        });
        // The final report sets the fraction to 1.
        progress.Report(new ProgressState("Загрузка", 1, $"{done} / {missing.Count} файлов"));
    }
}
