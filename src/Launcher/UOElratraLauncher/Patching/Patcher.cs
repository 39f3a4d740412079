/*
 * Updates a directory from a patch manifest of files, each with a size, SHA-256, optional
 * per-block hashes and the version it changed in. LoadManifestAsync downloads the manifest and
 * checks its hash. ApplyAsync then keeps only files newer than the installed version, hashes each
 * local copy with Compare, and sorts each into up to date, needs some blocks fetched with HTTP
 * range requests, or needs a full download from ObjectsUrl plus the lowercase hash. Every file is
 * built in a staging folder and checked for size and hash before any is moved into the target, and
 * the staging folder is removed at the end either way. Resolve maps manifest paths under a root
 * and rejects any that would leave it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Elratra.Patching;

/// <summary>Applies the trusted differential-patch manifest.</summary>
internal static class Patcher
{
    /// <summary>
    /// Web defaults match camelCase JSON property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Caps one range request at 64 MiB of consecutive blocks.
    /// </summary>
    private const long MaxRange = 64L * 1024 * 1024;

    /// <summary>
    /// For example, with installed "1.2" a file whose Since is "1.3" is returned and one with "1.2"
    /// is not; an unparseable installed version returns every file, and an unparseable Since
    /// throws.
    /// </summary>
    public static PatchFile[] Changed(PatchManifest manifest, string installedVersion)
    {
        if (!Version.TryParse(installedVersion, out var installed)) return manifest.Files;
        return manifest.Files.Where(file => Version.Parse(file.Since) > installed).ToArray();
    }

    public static async Task<int> ApplyAsync(HttpClient http, PatchManifest manifest, string installedVersion,
        string target, string staging, Func<string, bool>? skip, IProgress<PatchProgress>? progress,
        CancellationToken cancellation)
    {
        // Blocks null means fetch the whole object; Transfer is the byte count expected for that
        // file, used only for the progress total.
        var work = new List<(PatchFile File, List<int>? Blocks, long Transfer)>();
        var changed = Changed(manifest, installedVersion).Where(file => skip?.Invoke(file.Path) is not true).ToArray();
        // Hash existing local files, file by file.
        for (var i = 0; i < changed.Length; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report(new PatchProgress("Checking files", i * 100.0 / changed.Length));
            var file = changed[i];
            var local = Resolve(target, file.Path);
            // A file absent locally needs a full download of its manifest size.
            if (!File.Exists(local)) { work.Add((file, null, file.Size)); continue; }
            var blocks = await Task.Run(() => Compare(local, file, manifest.BlockSize, cancellation), cancellation)
                .ConfigureAwait(false);
            // Null from Compare means the local copy already matches size and hash, so it gets no
            // work entry.
            if (blocks is null) continue;
            // Block fetching applies only to unencoded objects with block hashes, because range
            // offsets into a gzip object would not match offsets in the decompressed file.
            var block = manifest.Encoding == "identity" && file.Blocks is not null;
            work.Add((file, block ? blocks : null, block ? blocks.Sum(item => BlockLength(file, manifest.BlockSize, item)) : file.Size));
        }
        // Returning here happens before anything is staged, so there is nothing to clean up.
        if (work.Count == 0) return 0;
        try
        {
            // Math.Max(1, ...) keeps the percentage finite when every file in the work list is
            // empty.
            var total = Math.Max(1, work.Sum(item => item.Transfer));
            var done = 0L;
            // One counter is shared by range and full downloads, so the percentage covers all
            // files together.
            void Copied(int count)
            {
                done += count;
                progress?.Report(new PatchProgress(
                    $"Downloading update — {done / 1_048_576.0:N1} / {total / 1_048_576.0:N1} MB",
                    Math.Min(100, done * 100.0 / total)));
            }
            foreach (var (file, blocks, _) in work)
            {
                var staged = Resolve(staging, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                var url = manifest.ObjectsUrl + file.Sha256.ToLowerInvariant();
                // Empty files are created without any request.
                if (file.Size == 0) File.WriteAllBytes(staged, []);
                else if (blocks is not null)
                {
                    // Starting from the local copy keeps unchanged blocks; SetLength then
                    // truncates or extends it to the final size before the changed ranges are
                    // written in place.
                    File.Copy(Resolve(target, file.Path), staged, true);
                    using var output = new FileStream(staged, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    output.SetLength(file.Size);
                    foreach (var (first, last) in Ranges(file, manifest.BlockSize, blocks))
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Get, url);
                        request.Headers.Range = new(first, last);
                        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                            cancellation).ConfigureAwait(false);
                        // Anything other than a 206 of exactly the requested length, such as a 200
                        // with the whole body, is rejected rather than written at the offset.
                        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent ||
                            response.Content.Headers.ContentLength != last - first + 1)
                            throw new InvalidDataException("The download server did not return the requested part of a file.");
                        output.Position = first;
                        using var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                        await Copy(input, output, Copied, cancellation).ConfigureAwait(false);
                    }
                }
                else await Fetch(http, manifest, file, staged, Copied, cancellation).ConfigureAwait(false);
                progress?.Report(new PatchProgress("Verifying update", Math.Min(100, done * 100.0 / total)));
                // Each staged file is verified as soon as it is built, so a bad file stops the
                // update before any move into the target.
                await Verify(file, staged, cancellation).ConfigureAwait(false);
            }
            // This is the last cancellation point; the moves below run to the end once started.
            cancellation.ThrowIfCancellationRequested();
            foreach (var (file, _, _) in work)
            {
                var staged = Resolve(staging, file.Path);
                var local = Resolve(target, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                // On Unix an existing file keeps its mode and a new one gets read-write for the
                // owner and read for others, with execute bits added for files flagged Exec.
                if (!OperatingSystem.IsWindows())
                {
                    var mode = File.Exists(local) ? File.GetUnixFileMode(local) : UnixFileMode.UserRead | UnixFileMode.UserWrite |
                        UnixFileMode.GroupRead | UnixFileMode.OtherRead;
                    File.SetUnixFileMode(staged, file.Exec
                        ? mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute
                        : mode);
                }
                File.Move(staged, local, true);
            }
            // The result counts the files replaced, 0 when everything was already current.
            return work.Count;
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    /// <summary>Downloads the patch manifest and checks it against its pinned SHA-256.</summary>
    public static async Task<PatchManifest> LoadManifestAsync(HttpClient http, string url, string sha256, CancellationToken cancellation)
    {
        // The raw bytes are hashed before parsing, so the checked bytes are exactly the ones
        // deserialized.
        var bytes = await http.GetByteArrayAsync(url, cancellation).ConfigureAwait(false);
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update's file list failed its SHA-256 integrity check. Retry the update.");
        // A body of JSON null deserializes to null and is reported as an empty list.
        return JsonSerializer.Deserialize<PatchManifest>(bytes, Json) ?? throw new InvalidDataException("The update's file list is empty.");
    }

    /// <summary>Downloads and verifies one manifest file.</summary>
    public static async Task DownloadAsync(HttpClient http, PatchManifest manifest, PatchFile file,
        string path, CancellationToken cancellation)
    {
        // Unlike ApplyAsync this writes straight to the given path and reports no progress.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (file.Size == 0) { File.WriteAllBytes(path, []); return; }
        await Fetch(http, manifest, file, path, _ => { }, cancellation).ConfigureAwait(false);
        await Verify(file, path, cancellation).ConfigureAwait(false);
    }

    private static async Task Fetch(HttpClient http, PatchManifest manifest, PatchFile file, string path,
        Action<int> copied, CancellationToken cancellation)
    {
        using var response = await http.GetAsync(manifest.ObjectsUrl + file.Sha256.ToLowerInvariant(),
            HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        // Gzip objects are decompressed while streaming, so the byte counts reported match the
        // decompressed sizes used for Transfer.
        using var input = manifest.Encoding == "gzip" ? new GZipStream(body, CompressionMode.Decompress) : body;
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await Copy(input, output, copied, cancellation).ConfigureAwait(false);
    }

    /// <summary>Verifies one staged file.</summary>
    private static async Task Verify(PatchFile file, string path, CancellationToken cancellation)
    {
        // The length check skips hashing when sizes differ; ToHexString yields uppercase, hence
        // the uppercased expected value.
        if (new FileInfo(path).Length != file.Size ||
            await Hash(path, cancellation).ConfigureAwait(false) != file.Sha256.ToUpperInvariant())
            throw new InvalidDataException("An updated file failed its SHA-256 integrity check. Retry the update.");
    }

    /// <summary>
    /// Returns null when the file already matches; otherwise the changed block indexes, which stay
    /// empty for files without block hashes since those are downloaded whole.
    /// </summary>
    private static List<int>? Compare(string local, PatchFile file, int blockSize, CancellationToken cancellation)
    {
        using var input = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // With block hashes the buffer is exactly one block, and ReadAtLeast fills it completely
        // except at end of file, so each pass reads one block.
        var buffer = new byte[file.Blocks is null ? 1024 * 1024 : blockSize];
        var changed = new List<int>();
        int count;
        var index = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            if ((count = input.ReadAtLeast(buffer, buffer.Length, false)) == 0) break;
            hash.AppendData(buffer, 0, count);
            // Block hashes hold the first 32 hex characters of each block's SHA-256; local blocks
            // beyond the manifest's count are marked changed here and filtered out below.
            if (file.Blocks is not null && (index >= file.Blocks.Length || !Convert.ToHexString(
                    SHA256.HashData(buffer.AsSpan(0, count)))[..32].Equals(file.Blocks[index], StringComparison.OrdinalIgnoreCase)))
                changed.Add(index);
            index++;
        }
        if (input.Length == file.Size && Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            return null;
        if (file.Blocks is null) return changed;
        // Rounds up: a 10 MiB file with 4 MiB blocks has 3. If the manifest lists 5 blocks,
        // indexes 3 and 4 are added because the local file has nothing for them.
        var fileBlocks = (int)((input.Length + blockSize - 1) / blockSize);
        return changed.Where(index => index < file.Blocks.Length)
            .Concat(Enumerable.Range(fileBlocks, Math.Max(0, file.Blocks.Length - fileBlocks))).Distinct().ToList();
    }

    /// <summary>
    /// Only the last block can be short: size 10000, block size 4096, block 2 gives min(10000,
    /// 12288) - 8192 = 1808.
    /// </summary>
    private static long BlockLength(PatchFile file, int blockSize, int block) =>
        Math.Min(file.Size, (block + 1L) * blockSize) - (long)block * blockSize;

    /// <summary>
    /// Merges runs of consecutive indexes into inclusive byte ranges, relying on the ascending
    /// order Compare produces. With 1 MiB blocks, [0, 1, 2, 5] yields 0 to 3145727 and 5242880 to
    /// min(size, 6291456) - 1.
    /// </summary>
    private static IEnumerable<(long First, long Last)> Ranges(PatchFile file, int blockSize, List<int> blocks)
    {
        for (var i = 0; i < blocks.Count;)
        {
            var first = i;
            while (i + 1 < blocks.Count && blocks[i + 1] == blocks[i] + 1 &&
                   (blocks[i + 1] - blocks[first] + 1L) * blockSize <= MaxRange) i++;
            yield return ((long)blocks[first] * blockSize, Math.Min(file.Size, (blocks[i] + 1L) * blockSize) - 1);
            i++;
        }
    }

    private static async Task Copy(Stream input, Stream output, Action<int> copied, CancellationToken cancellation)
    {
        var buffer = new byte[128 * 1024];
        int count;
        while ((count = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
            // Reports each chunk as it is written, so progress advances during long transfers.
            copied(count);
        }
    }

    private static async Task<string> Hash(string path, CancellationToken cancellation)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(file, cancellation).ConfigureAwait(false));
    }

    private static bool IsHex(string value, int length) =>
        value is not null && value.Length == length && value.All(Uri.IsHexDigit);
    private static bool Trusted(string url, string host) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(uri.UserInfo);

    internal static string Resolve(string root, string relative)
    {
        // Backslashes become slashes first, so the checks treat both separators alike; empty
        // paths, colons, leading or trailing slashes and empty, "." or ".." segments are rejected.
        var value = relative.Replace('\\', '/');
        if (value.Length == 0 || value.Contains(':') || value.StartsWith('/') || value.EndsWith('/') ||
            value.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("The update contains an unsafe path.");
        // The trailing separator stops a root such as Game from matching a sibling such as
        // GameData in the prefix check below.
        var basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(basePath, value));
        if (!path.StartsWith(basePath, StringComparison.Ordinal))
            throw new InvalidDataException("The update contains an unsafe path.");
        return path;
    }
}
