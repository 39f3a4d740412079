/*
 * Installs a zip package into a client folder as a journaled transaction. Entries are first
 * checked and extracted into a staging folder beside the target. Each staged file then moves into
 * place, after any prior version is backed up and a journal line is flushed. A caller-supplied
 * policy decides, for each existing file, whether to replace it, preserve it or merge JSON
 * defaults into it. Recover replays the journal to undo an unfinished run unless a committed
 * marker file exists.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace UOMirrorLauncher;

internal static class ArchiveInstaller
{
    public static void Install(string archivePath, string targetDirectory, IProgress<InstallProgress> progress, Func<string, ExistingFileUpdateAction>? existingFilePolicy = null)
    {
        var fullTarget = Path.GetFullPath(targetDirectory);
        // Compares the trimmed full path with its trimmed root, so a target such as C:\ (both
        // sides become C:) is rejected.
        if (string.Equals(fullTarget.TrimEnd(Path.DirectorySeparatorChar), Path.GetPathRoot(fullTarget)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A drive root cannot be an installation target.");
        }

        var target = fullTarget.TrimEnd(Path.DirectorySeparatorChar);
        RejectReparseParents(Path.GetPathRoot(target)!, target);
        // The transaction folder is a sibling of the target, e.g. D:\Game gives
        // D:\Game.elratra-update, with the marker D:\Game.elratra-update.committed.
        var transaction = target + ".elratra-update";
        var journalPath = Path.Combine(transaction, "journal.jsonl");
        Directory.CreateDirectory(target);
        // Recover runs before the transaction folder is recreated, so a leftover run is rolled
        // back or deleted and its journal never mixes with this run's entries.
        Recover(target, transaction);
        Directory.CreateDirectory(transaction);
        var staged = Path.Combine(transaction, "staged");
        var backup = Path.Combine(transaction, "backup");
        Directory.CreateDirectory(staged);
        var committed = false;
        var clock = Stopwatch.StartNew();
        try
        {
            using (var zip = ZipFile.OpenRead(archivePath))
            {
                long expectedBytes = 0;
                // The first pass only validates, so a bad path or link fails before anything is
                // written; it also sums uncompressed sizes for progress.
                foreach (var entry in zip.Entries)
                {
                    Resolve(staged, entry.FullName);
                    // In zip entries written by Unix tools, the upper 16 bits of the external
                    // attributes hold the file mode, and type bits 0xA000 mark a symbolic link.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("A package cannot contain symbolic links.");
                    expectedBytes += entry.Length;
                }

                var buffer = new byte[128 * 1024];
                long extractedBytes = 0;
                var extractedEntries = 0;
                Report("Extracting files", 0, 0, zip.Entries.Count, force: true);
                foreach (var entry in zip.Entries)
                {
                    var output = Resolve(staged, entry.FullName);
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(output); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    using var input = entry.Open();
                    // CreateNew throws if the file exists, so two entries resolving to the same
                    // staged path fail the install instead of one overwriting the other.
                    using var destination = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    int read;
                    while ((read = input.Read(buffer)) > 0)
                    {
                        destination.Write(buffer, 0, read);
                        extractedBytes += read;
                        // Extraction fills 0-65 percent by bytes, e.g. 50 MB of 100 MB gives 32;
                        // Math.Max avoids dividing by zero for an empty package.
                        Report("Extracting files", (int)(extractedBytes * 65 / Math.Max(1, expectedBytes)), extractedEntries, zip.Entries.Count, force: false);
                    }
                    extractedEntries++;
                }
            }

            var files = Directory.GetFiles(staged, "*", SearchOption.AllDirectories);
            var completed = 0;
            foreach (var source in files)
            {
                var relative = Path.GetRelativePath(staged, source);
                var destination = Resolve(target, relative);
                RejectReparseParents(target, destination);
                var backupPath = Resolve(backup, relative);
                var existed = File.Exists(destination);
                var action = existed
                    ? existingFilePolicy?.Invoke(relative) ?? ExistingFileUpdateAction.Replace
                    : ExistingFileUpdateAction.Replace;
                // Preserved files stay untouched in the target and get no journal line, so
                // rollback never alters them; their staged copy is discarded with the transaction
                // folder.
                if (action == ExistingFileUpdateAction.Preserve)
                {
                    completed++;
                    Report("Preserving player files", 65 + completed * 30 / Math.Max(1, files.Length), completed, files.Length, force: false);
                    continue;
                }
                if (action == ExistingFileUpdateAction.MergeMissingJsonProperties)
                {
                    // The merge writes the player's settings plus missing defaults over the staged
                    // file, which then takes the normal replace path, so the original is still
                    // backed up and journaled.
                    MergeMissingJsonProperties(destination, source);
                }
                if (existed)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    File.Copy(destination, backupPath, overwrite: true);
                }
                // Persist intent before touching the client folder, so an interrupted setup can be rolled back safely.
                using (var journal = new FileStream(journalPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // One JSON object per line, flushed to disk before the move, so every file
                    // moved into the target already has a journal line.
                    var record = JsonSerializer.SerializeToUtf8Bytes(new JournalEntry(relative, existed));
                    journal.Write(record);
                    journal.WriteByte((byte)'\n');
                    journal.Flush(true);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(source, destination, overwrite: true);
                completed++;
                Report("Installing files", 65 + completed * 30 / Math.Max(1, files.Length), completed, files.Length, force: false);
            }

            // Mark the update committed, then remove the recovery image. This keeps the
            // launcher's disk usage close to one full client installation.
            using (var marker = new FileStream(transaction + ".committed", FileMode.Create, FileAccess.Write, FileShare.None)) { marker.WriteByte(1); marker.Flush(true); }
            committed = true;
            Report("Cleaning temporary files", 98, files.Length, files.Length, force: true);
            // Cleanup errors are swallowed; because the marker exists, the next Recover only
            // deletes the leftovers.
            TryCleanCommitted(transaction);
            Report("Installation complete", 100, files.Length, files.Length, force: true);
        }
        catch
        {
            if (!committed) { Report("Restoring previous files", 0, 0, 0, force: true); Recover(target, transaction); }
            throw;
        }

        // Throttles progress to one report per 80 ms unless forced, so the per-buffer calls during
        // extraction do not flood the progress handler.
        void Report(string stage, int percent, int completed, int total, bool force = false)
        {
            if (force || clock.ElapsedMilliseconds >= 80)
            {
                progress.Report(new InstallProgress(stage, percent, completed, total));
                clock.Restart();
            }
        }
    }
    /// <summary>
    /// Writes the merged result over defaultsPath, the staged copy; a parse error or a root that is
    /// not an object becomes InvalidDataException.
    /// </summary>
    internal static void MergeMissingJsonProperties(string existingPath, string defaultsPath)
    {
        try
        {
            var settings = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(existingPath)) as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException("The existing client configuration is not a JSON object.");
            var defaults = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(defaultsPath)) as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException("The packaged client configuration is not a JSON object.");
            MergeMissingJsonProperties(settings, defaults);
            File.WriteAllText(defaultsPath, settings.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.Text.Json.JsonException exception) { throw new InvalidDataException("The client configuration could not be merged safely.", exception); }
    }

    /// <summary>
    /// Existing values win and only missing keys are added; the recursion applies only when both
    /// sides are objects. E.g. {a:1,b:{x:1}} with defaults {a:2,b:{x:2,y:3},c:4} gives
    /// {a:1,b:{x:1,y:3},c:4}.
    /// </summary>
    private static void MergeMissingJsonProperties(System.Text.Json.Nodes.JsonObject existing, System.Text.Json.Nodes.JsonObject defaults)
    {
        foreach (var property in defaults)
        {
            if (!existing.TryGetPropertyValue(property.Key, out var existingValue))
            {
                // DeepClone is needed because a JSON node can belong to only one parent.
                existing[property.Key] = property.Value?.DeepClone();
            }
            else if (existingValue is System.Text.Json.Nodes.JsonObject existingObject && property.Value is System.Text.Json.Nodes.JsonObject defaultObject)
            {
                MergeMissingJsonProperties(existingObject, defaultObject);
            }
        }
    }

    private static void Recover(string target, string transaction)
    {
        if (!Directory.Exists(transaction))
        {
            File.Delete(transaction + ".committed");
            return;
        }

        RejectReparseParents(Path.GetPathRoot(transaction)!, transaction);

        // Only interrupted transactions are rolled back. Completed ones are deliberately
        // pruned after commit so failed updates never keep another full-client image.
        if (!File.Exists(transaction + ".committed"))
        {
            var journalPath = Path.Combine(transaction, "journal.jsonl");
            if (File.Exists(journalPath))
            {
                var entries = new List<JournalEntry>();
                // A line that fails to parse, such as a partly written last line, stops reading;
                // earlier entries are still undone.
                foreach (var line in File.ReadLines(journalPath)) { try { if (JsonSerializer.Deserialize<JournalEntry>(line) is { } entry) entries.Add(entry); } catch (JsonException) { break; } }
                // Undoes entries newest first: files that existed get their backup copied back,
                // and new files are deleted.
                for (var i = entries.Count - 1; i >= 0; i--) { var entry = entries[i]; var final = Resolve(target, entry.Path); RejectReparseParents(target, final); if (entry.Existed) File.Copy(Resolve(Path.Combine(transaction, "backup"), entry.Path), final, true); else File.Delete(final); }
            }
        }
        // The folder is removed before the marker, so a committed run interrupted here is still
        // treated as committed next time.
        Directory.Delete(transaction, recursive: true);
        File.Delete(transaction + ".committed");
    }

    private static void TryCleanCommitted(string transaction)
    {
        try
        {
            Directory.Delete(transaction, recursive: true);
            File.Delete(transaction + ".committed");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Requires the full result to start with root plus a separator, e.g. root C:\Game with ..\x
    /// gives C:\x and fails; any colon is refused as well.
    /// </summary>
    private static string Resolve(string root, string relative)
    {
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(full, relative));
        if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase) || relative.Contains(':')) throw new InvalidDataException("The update contains an unsafe path.");
        return path;
    }

    /// <summary>
    /// Walks from path up through its parents to root, throwing on any existing reparse point; if
    /// root is never met, the walk goes on to the drive root.
    /// </summary>
    private static void RejectReparseParents(string root, string path)
    {
        for (var current = path; current is not null; current = Path.GetDirectoryName(current) is { Length: > 0 } parent ? parent : null)
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("The installation path contains a linked folder or file.");
            }
            if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) break;
        }
    }

    private sealed record JournalEntry(string Path, bool Existed);
}
