/*
 * Keeps an on-disk journal for each file operation so that an operation cut short by a crash can
 * be rolled back on a later run. Create writes a new record at once, and Write rewrites it as the
 * record changes. FindInterruptedOperations scans the journal directory, sets aside unreadable
 * journals, removes completed ones and returns records whose owning process is gone. Recover then
 * undoes those records and deletes each journal and backup directory only after its undo fully
 * succeeded. Journals and backups share one directory and are named by the record id.
 */
using System.Text.Json;

namespace LockBox;

internal sealed class OperationRecoveryStore
{
    private const int CurrentVersion = 1;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    /// <summary>
    /// Random per process, so a record written by this process is recognised even though a later
    /// process may reuse the same numeric process id.
    /// </summary>
    private static readonly string ProcessInstanceId = Guid.NewGuid().ToString("N");
    private readonly string _journalDirectory;

    internal OperationRecoveryStore(string journalDirectory)
    {
        // Stored as a full path so journal and backup paths stay absolute if the working directory
        // later changes.
        _journalDirectory = Path.GetFullPath(journalDirectory);
    }

    internal RecoveryRecord Create(RecoverableOperationKind kind)
    {
        var record = new RecoveryRecord
        {
            Version = CurrentVersion,
            Id = Guid.NewGuid(),
            Kind = kind,
            ProcessId = Environment.ProcessId,
            ProcessInstanceId = ProcessInstanceId,
            StartedUtc = DateTimeOffset.UtcNow
        };
        // Persisted immediately so a crash right after Create still leaves a journal to find.
        Write(record);
        return record;
    }

    internal void Write(RecoveryRecord record)
    {
        Directory.CreateDirectory(_journalDirectory);
        var path = JournalPath(record.Id);
        // Writes to a ".new" sibling with write-through and a flushed stream, then moves it over
        // the journal, so a reader sees a complete old or new journal, never a partial one. A
        // leftover ".new" file does not match the "*.json" scan.
        var tempPath = path + ".new";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions);
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }

        File.Move(tempPath, path, true);
    }

    internal IReadOnlyList<RecoveryRecord> FindInterruptedOperations()
    {
        if (!Directory.Exists(_journalDirectory))
        {
            return Array.Empty<RecoveryRecord>();
        }

        var records = new List<RecoveryRecord>();
        foreach (var path in Directory.EnumerateFiles(_journalDirectory, "*.json"))
        {
            RecoveryRecord? record;
            try
            {
                // Any read or parse failure sends the file to quarantine instead of stopping the
                // scan.
                record = JsonSerializer.Deserialize<RecoveryRecord>(File.ReadAllBytes(path), JsonOptions);
            }
            catch
            {
                QuarantineInvalidJournal(path);
                continue;
            }

            if (record == null || record.Version != CurrentVersion || record.Id == Guid.Empty)
            {
                QuarantineInvalidJournal(path);
                continue;
            }

            if (record.Completed)
            {
                CleanupCompleted(record);
                continue;
            }

            // Records from a live owner are skipped so an operation still in progress is not
            // rolled back under it.
            if (!IsOwnedByRunningProcess(record))
            {
                records.Add(record);
            }
        }

        return records;
    }

    internal void Recover(IReadOnlyCollection<RecoveryRecord> records)
    {
        foreach (var record in records)
        {
            var cleaned = false;
            // Up to six passes. Failed passes wait 50, 100, 200, 400 and 800 ms, with no wait
            // after the last. Created files and replacements are undone newest first. Directories
            // go longest path first, so children are removed before parents, and they never affect
            // the result.
            for (var attempt = 0; attempt < 6 && !cleaned; attempt++)
            {
                cleaned = true;
                foreach (var created in record.CreatedFiles.AsEnumerable().Reverse())
                {
                    cleaned &= TryDeleteFile(created);
                }

                foreach (var replacement in record.Replacements.AsEnumerable().Reverse())
                {
                    cleaned &= TryRestoreReplacement(replacement);
                }

                foreach (var directory in record.CreatedDirectories.OrderByDescending(value => value.Length))
                {
                    TryDeleteEmptyDirectory(directory);
                }

                if (!cleaned && attempt < 5)
                {
                    Thread.Sleep(50 * (1 << attempt));
                }
            }

            // The journal and backups are kept so a later run can retry.
            if (!cleaned)
            {
                continue;
            }

            TryDeleteDirectory(BackupDirectory(record.Id));
            TryDeleteFile(JournalPath(record.Id));
            TryDeleteFile(JournalPath(record.Id) + ".new");
        }
    }

    /// <summary>
    /// Also removes a leftover ".new" journal left by an interrupted Write.
    /// </summary>
    internal void CleanupCompleted(RecoveryRecord record)
    {
        TryDeleteDirectory(BackupDirectory(record.Id));
        TryDeleteFile(JournalPath(record.Id));
        TryDeleteFile(JournalPath(record.Id) + ".new");
    }

    internal string BackupDirectory(Guid id)
    {
        return Path.Combine(_journalDirectory, id.ToString("N") + ".backup");
    }

    private string JournalPath(Guid id)
    {
        return Path.Combine(_journalDirectory, id.ToString("N") + ".json");
    }

    private static bool IsOwnedByRunningProcess(RecoveryRecord record)
    {
        if (string.Equals(record.ProcessInstanceId, ProcessInstanceId, StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(record.ProcessId);
            // A live process counts as the owner only if it started no later than one second after
            // the record. A process that reused the id later does not. Any failure, such as no
            // such process, means not owned.
            return !process.HasExited && process.StartTime.ToUniversalTime() <= record.StartedUtc.UtcDateTime.AddSeconds(1);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryRestoreReplacement(RecoveryReplacement replacement)
    {
        try
        {
            if (!File.Exists(replacement.BackupPath))
            {
                // Durable commits are irreversible. After an original name is moved to
                // backup, a missing backup only proves the commit succeeded and cleanup
                // finished; it is not a licence to delete or recreate the original path.
                return File.Exists(replacement.OriginalPath);
            }

            // The original is removed first because File.Move without overwrite fails if the
            // destination exists.
            if (File.Exists(replacement.OriginalPath))
            {
                File.Delete(replacement.OriginalPath);
            }

            // Recreates the parent in case it no longer exists, for example after directory
            // cleanup.
            var parent = Path.GetDirectoryName(replacement.OriginalPath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            File.Move(replacement.BackupPath, replacement.OriginalPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An absent file counts as success, so files already gone do not keep a record from being
    /// cleaned.
    /// </summary>
    private static bool TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            // Only empty directories are removed, so entries not removed by the undo survive.
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }

    private static void QuarantineInvalidJournal(string path)
    {
        try
        {
            // The ".invalid" suffix stops the file from matching "*.json" on later scans.
            // Overwrite replaces an earlier quarantined copy.
            File.Move(path, path + ".invalid", true);
        }
        catch
        {
        }
    }
}
