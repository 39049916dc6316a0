using LockBox.Licensing;

namespace LockBox;

public sealed partial class ContainerSchedulerService
{
    /// <summary>
    /// Starts every task whose next run is due at now and returns while they run. A task that is
    /// due while its previous run still goes on counts a skipped run instead.
    /// </summary>
    public Task RunDueTasksAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        EnsureNotDisposed();
        var changed = new List<ScheduledTask>();
        var started = new List<ScheduledTask>();
        lock (_sync)
        {
            foreach (var task in _tasks.Where(task => task.NextRunAt <= now))
            {
                task.NextRunAt = NextRunAfter(task.Frequency, task.StartAt, now);
                changed.Add(task);
                if (task.IsRunning)
                {
                    task.SkippedRuns++;
                    continue;
                }

                task.IsRunning = true;
                task.State = ScheduledContainerTaskState.Running;
                task.LastRunAt = now;
                task.LastMessage = Localization.Translate("SchedulerTaskRunning");
                task.LastError = null;
                started.Add(task);
            }
        }

        changed.ForEach(OnTaskChanged);
        foreach (var task in started)
        {
            _ = Task.Run(() => RunTaskAsync(task, cancellationToken), CancellationToken.None);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The first run that comes after the given time: the start itself while it lies ahead, none
    /// after a once task has run, the check itself for always, else the start plus a whole number
    /// of intervals.
    /// </summary>
    internal static DateTimeOffset? NextRunAfter(ContainerScheduleFrequency frequency, DateTimeOffset startAt, DateTimeOffset after)
    {
        if (after < startAt)
        {
            return startAt;
        }

        var months = frequency switch
        {
            ContainerScheduleFrequency.EveryMonth => 1,
            ContainerScheduleFrequency.Every2Months => 2,
            ContainerScheduleFrequency.Every3Months => 3,
            ContainerScheduleFrequency.Every6Months => 6,
            ContainerScheduleFrequency.Every9Months => 9,
            ContainerScheduleFrequency.EveryYear => 12,
            _ => 0,
        };
        if (months > 0)
        {
            var count = ((after.Year - startAt.Year) * 12 + after.Month - startAt.Month) / months;
            while (startAt.AddMonths(count * months) <= after)
            {
                count++;
            }

            return startAt.AddMonths(count * months);
        }

        var interval = frequency switch
        {
            ContainerScheduleFrequency.Always => TimeSpan.Zero,
            ContainerScheduleFrequency.Every30Minutes => TimeSpan.FromMinutes(30),
            ContainerScheduleFrequency.Every1Hour => TimeSpan.FromHours(1),
            ContainerScheduleFrequency.Every2Hours => TimeSpan.FromHours(2),
            ContainerScheduleFrequency.Every3Hours => TimeSpan.FromHours(3),
            ContainerScheduleFrequency.Every6Hours => TimeSpan.FromHours(6),
            ContainerScheduleFrequency.Every9Hours => TimeSpan.FromHours(9),
            ContainerScheduleFrequency.Every12Hours => TimeSpan.FromHours(12),
            ContainerScheduleFrequency.Every18Hours => TimeSpan.FromHours(18),
            ContainerScheduleFrequency.EveryDay => TimeSpan.FromDays(1),
            ContainerScheduleFrequency.Every2Days => TimeSpan.FromDays(2),
            ContainerScheduleFrequency.Every3Days => TimeSpan.FromDays(3),
            ContainerScheduleFrequency.Every5Days => TimeSpan.FromDays(5),
            ContainerScheduleFrequency.EveryWeek => TimeSpan.FromDays(7),
            ContainerScheduleFrequency.Every2Weeks => TimeSpan.FromDays(14),
            _ => (TimeSpan?)null,
        };
        if (interval is not { } step)
        {
            return null;
        }

        return step == TimeSpan.Zero
            ? after
            : startAt + TimeSpan.FromTicks(((after - startAt).Ticks / step.Ticks + 1) * step.Ticks);
    }

    /// <summary>
    /// The copy of the request that a run or an import uses: stamped with the edition and, when
    /// given, reading another source folder. A scheduled run never deletes the whole source.
    /// </summary>
    private static CreateContainerRequest NormalizeRequestForEdition(CreateContainerRequest request, string? sourceFolderPath, LicenseEdition licenseEdition)
    {
        return new CreateContainerRequest
        {
            SourceFolderPath = sourceFolderPath ?? request.SourceFolderPath,
            OutputContainerPath = request.OutputContainerPath,
            MasterPassword = request.MasterPassword,
            Layers = request.Layers,
            CompressionEnabled = request.CompressionEnabled,
            PaddingBytes = request.PaddingBytes,
            SplitPartSizeBytes = request.SplitPartSizeBytes,
            DestructionPassword = request.DestructionPassword,
            VerifyAfterCreate = request.VerifyAfterCreate,
            UseRandomLayerKeys = request.UseRandomLayerKeys,
            KeySetId = request.KeySetId,
            LicenseEdition = licenseEdition,
        };
    }

    /// <summary>
    /// Imported tasks may name a source folder that is missing right now; they are checked again
    /// when they run.
    /// </summary>
    private Guid AddTaskInternal(ScheduledContainerTaskDefinition definition, bool allowMissingSource)
    {
        EnsureNotDisposed();
        if (!allowMissingSource || Directory.Exists(definition.Request.SourceFolderPath))
        {
            ValidateCreateRequest(definition.Request);
        }

        var task = new ScheduledTask
        {
            Id = Guid.NewGuid(),
            Name = definition.Name,
            Frequency = definition.Frequency,
            StartAt = definition.StartAt,
            NextRunAt = definition.StartAt,
            State = ScheduledContainerTaskState.Scheduled,
            LastMessage = Localization.Translate("SchedulerTaskScheduled"),
            Request = NormalizeRequestForEdition(definition.Request, null, definition.Request.LicenseEdition),
            DeleteSourceContentsAfterSuccess = definition.DeleteSourceContentsAfterSuccess,
        };
        lock (_sync)
        {
            _tasks.Add(task);
        }

        OnTaskChanged(task);
        return task.Id;
    }

    private Task ProcessDueTasksAsync(CancellationToken cancellationToken) => RunDueTasksAsync(_now(), cancellationToken);

    /// <summary>
    /// Creates the container from a copy of the source in a temp run folder, so files that change
    /// meanwhile do not matter. The source contents are deleted only after a successful run.
    /// </summary>
    private async Task RunTaskAsync(ScheduledTask task, CancellationToken cancellationToken)
    {
        var runPath = Path.Combine(_tempRootPath, SanitizeTaskName(task.Name) + "-" + Guid.NewGuid().ToString("N"));
        try
        {
            ValidateCreateRequest(task.Request);
            Directory.CreateDirectory(runPath);
            EnsureTargetHasFreeSpace(task.Request, runPath);
            var copyPath = Path.Combine(runPath, Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(task.Request.SourceFolderPath))));
            CopyFolder(task.Request.SourceFolderPath, copyPath);
            await _createContainerAsync(NormalizeRequestForEdition(task.Request, copyPath, task.Request.LicenseEdition), null, cancellationToken).ConfigureAwait(false);
            if (task.DeleteSourceContentsAfterSuccess)
            {
                DeleteSourceFolderContents(task.Request.SourceFolderPath);
            }

            task.LastSuccessAt = _now();
            FinishRun(task, ScheduledContainerTaskState.Succeeded, Localization.Translate("SchedulerTaskSucceeded", task.Request.OutputContainerPath), null);
        }
        catch (Exception ex)
        {
            task.LastFailureAt = _now();
            FinishRun(task, ScheduledContainerTaskState.Failed, Localization.Translate("SchedulerTaskFailed"), ex.Message);
        }
        finally
        {
            CleanupDirectory(runPath);
            lock (_sync)
            {
                task.IsRunning = false;
            }

            OnTaskChanged(task);
        }
    }

    private static void CopyFolder(string sourcePath, string targetPath)
    {
        Directory.CreateDirectory(targetPath);
        foreach (var filePath in Directory.EnumerateFiles(sourcePath))
        {
            File.Copy(filePath, Path.Combine(targetPath, Path.GetFileName(filePath)));
        }

        foreach (var directoryPath in Directory.EnumerateDirectories(sourcePath))
        {
            CopyFolder(directoryPath, Path.Combine(targetPath, Path.GetFileName(directoryPath)));
        }
    }
}
