/*
 * Loads the launcher's saved versions from launcher-state.json and brings the GameData and Client
 * folders of an installation up to the versions a ClientManifest names. UpdateAsync checks each
 * part in turn, GameData first, and calls UpdatePartAsync only where the saved version differs
 * from the manifest. UpdatePartAsync applies a differential patch through Patcher when the
 * manifest gives a file-list URL. Otherwise it streams a whole zip archive to disk, checks its
 * SHA-256 and hands it to ArchiveInstaller. Progress from either route reaches the caller as
 * InstallProgress.
 */
using System.IO.Compression;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using Elratra.Patching;

namespace UOMirrorLauncher;

/// <summary>
/// Every report built in this file passes 0 for Completed and Total, so Stage and Percent carry all
/// the progress shown here.
/// </summary>
readonly record struct InstallProgress(string Stage, int Percent, int Completed, int Total);

/// <summary>Brings GameData/ and Client/ of an installation up to the manifest's versions.</summary>
internal static class Installer
{
    public static LauncherState LoadState(string installDirectory)
    {
        var path = StatePath(installDirectory);
        // A missing state file, or one holding JSON null, yields a fresh LauncherState; malformed
        // JSON makes the deserializer throw instead.
        return File.Exists(path) ? JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(path)) ?? new() : new();
    }

    public static async Task UpdateAsync(HttpClient http, ClientManifest manifest, string installDirectory, LauncherState state, IProgress<InstallProgress> progress, CancellationToken cancellation)
    {
        // Each part's version is saved as soon as it is current, so an interrupted update redoes only the rest.
        if (state.GameDataVersion != manifest.GameDataVersion)
        {
            // GameData passes no existing-file policy, so every changed file there is replaced;
            // only the Client call below hands in ClientUpdateFilePolicy.GetExistingFileAction.
            await UpdatePartAsync(http, Path.Combine(installDirectory, "GameData"), manifest.GameDataFilesUrl, manifest.GameDataFilesSha256, manifest.GameDataArchiveUrl, manifest.GameDataArchiveSha256, state.GameDataVersion, null, progress, cancellation).ConfigureAwait(false);
            state.GameDataVersion = manifest.GameDataVersion;
            SaveState(installDirectory, state);
        }
        if (state.InstalledVersion != manifest.Version)
        {
            await UpdatePartAsync(http, Path.Combine(installDirectory, "Client"), manifest.ClientFilesUrl, manifest.ClientFilesSha256, manifest.ClientArchiveUrl, manifest.ClientArchiveSha256, state.InstalledVersion, ClientUpdateFilePolicy.GetExistingFileAction, progress, cancellation).ConfigureAwait(false);
            state.InstalledVersion = manifest.Version;
            SaveState(installDirectory, state);
        }
    }

    private static string StatePath(string installDirectory) => Path.Combine(installDirectory, "launcher-state.json");

    private static void SaveState(string installDirectory, LauncherState state) =>
        File.WriteAllText(StatePath(installDirectory), JsonSerializer.Serialize(state));

    /// <summary>
    /// A non-empty filesUrl selects the differential patch; an empty one falls through to the
    /// whole-archive download. A null installedVersion becomes an empty string, which
    /// Version.TryParse rejects, so Patcher then considers every file in the manifest.
    /// </summary>
    private static async Task UpdatePartAsync(HttpClient http, string target, string filesUrl, string filesSha256, string archiveUrl, string archiveSha256, string? installedVersion, Func<string, ExistingFileUpdateAction>? existingFilePolicy, IProgress<InstallProgress> progress, CancellationToken cancellation)
    {
        if (filesUrl.Length > 0)
        {
            var patch = await Patcher.LoadManifestAsync(http, filesUrl, filesSha256, cancellation).ConfigureAwait(false);
            // Files the policy does not replace (player files, settings.json) stay as the player left them.
            Func<string, bool>? skip = existingFilePolicy is null ? null : path => File.Exists(Patcher.Resolve(target, path)) && existingFilePolicy(path) != ExistingFileUpdateAction.Replace;
            // The staging folder sits beside the target as target plus ".elratra-staging", and
            // Patcher deletes it when it finishes; the adapter truncates the double percent to an
            // int.
            await Patcher.ApplyAsync(http, patch, installedVersion ?? string.Empty, target, target + ".elratra-staging", skip,
                new Progress<PatchProgress>(report => progress.Report(new InstallProgress(report.Stage, (int)report.Percent, 0, 0))), cancellation).ConfigureAwait(false);
            return;
        }

        // The archive file is written next to the target, so the target's parent folder must exist
        // before the FileStream opens.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var archive = target + ".download.zip";
        try
        {
            using (var response = await http.GetAsync(archiveUrl, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A response without Content-Length gives 0 here, and Math.Max(1, total) below
                // keeps the divisor from being zero.
                var total = response.Content.Headers.ContentLength ?? 0;
                using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var output = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The pool may hand back more than 128 KiB, so reads use buffer.Length rather than
                // the requested size; the buffer goes back in the finally even on failure.
                var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
                try
                {
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
                    {
                        // Hashing each chunk as it streams avoids reading the archive a second
                        // time; for example, 256 KiB received of a 1 MiB body reports 262144 * 100
                        // / 1048576 = 25 percent.
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                        done += read;
                        progress.Report(new InstallProgress($"Downloading {Path.GetFileName(target)}", (int)(done * 100 / Math.Max(1, total)), 0, 0));
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
                // A mismatch throws before anything is extracted, and the outer finally still
                // deletes the bad archive.
                if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(archiveSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The downloaded archive failed its SHA-256 integrity check. Retry the update.");
            }
            // The token passed to Task.Run only stops the extraction from starting; once
            // ArchiveInstaller.Install runs it is not cancelled by it.
            await Task.Run(() => ArchiveInstaller.Install(archive, target, progress, existingFilePolicy), cancellation).ConfigureAwait(false);
        }
        finally
        {
            // Runs after success or failure alike; File.Delete does not throw when the file was
            // never created.
            File.Delete(archive);
        }
    }
}
