/*
 * Exercises the container scheduler through its own classes, using a fixed clock at Start, a temp
 * root and a create delegate that records each request instead of building a container. Each test
 * builds a scheduler with autoStart off and drives it by calling RunDueTasksAsync with chosen
 * times. RunDueTasksAsync can return while a run is still going, so RunAndWait polls IsRunning
 * before the test asserts. Separate tests cover the password-protected tasks file, the next-run
 * arithmetic for each frequency kind, and the JSON status snapshot.
 */
using AppLicensing;
using LockBox.Licensing;

namespace LockBox.Cli.Tests;

/// <summary>
/// The scheduler is Max only in the CLI; these tests reach it behind that gate through its own
/// classes, with a test clock and a test create delegate.
/// </summary>
public sealed class SchedulerTests : IDisposable
{
    /// <summary>
    /// A month-end start makes the Monthly case land on 28 February and the nine-month case on 31
    /// October, so the day is held to the shorter month rather than spilling into the next one.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 1, 31, 22, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Holds the source, temp, output and tasks files of one test; Dispose deletes it with
    /// everything under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lbx-scheduler-").FullName;
    /// <summary>
    /// Each request passed to the create delegate, in call order; it is locked when written because
    /// runs go on after RunDueTasksAsync returns.
    /// </summary>
    private readonly List<CreateContainerRequest> _created = [];
    /// <summary>
    /// Swapped by a test to make a run fail or stay pending; the default completes at once.
    /// </summary>
    private Func<CreateContainerRequest, Task> _onCreate = _ => Task.CompletedTask;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TasksFile_RoundTripsWithItsPassword_AndAWrongPasswordFailsClearly()
    {
        var path = Path.Combine(_root, "jobs.lbxjobs");
        ScheduledTasksFileService.Save(path, [Definition("nightly", ContainerScheduleFrequency.Daily)], "jobs-password");

        // Daily is saved and EveryDay is expected back, so the two compare as the same loaded
        // frequency.
        var loaded = ScheduledTasksFileService.Load(path, "jobs-password", LicenseEdition.Max);
        var error = Assert.Throws<InvalidDataException>(() => ScheduledTasksFileService.Load(path, "wrong", LicenseEdition.Max));

        Assert.Equal("nightly", Assert.Single(loaded).Name);
        Assert.Equal(ContainerScheduleFrequency.EveryDay, loaded[0].Frequency);
        Assert.Equal("AES-GCM", loaded[0].Request.Layers[0].AlgorithmId);
        // The task name never shows up in the file's raw text, so the content is not stored as
        // plain text.
        Assert.DoesNotContain("nightly", File.ReadAllText(path));
        Assert.Contains("the password is wrong or the file is damaged", error.Message);
    }

    [Fact]
    public void AddChecksTheRequest_WhileImportTakesAMissingSource()
    {
        using var scheduler = Scheduler();
        var missing = Definition("missing", ContainerScheduleFrequency.Once, Path.Combine(_root, "gone"));

        // AddTask rejects a request whose source folder is missing, while AddImportedTasks takes
        // the same definition and reports a count of 1.
        Assert.Throws<DirectoryNotFoundException>(() => scheduler.AddTask(missing));
        Assert.Equal(1, scheduler.AddImportedTasks([missing], LicenseEdition.Max));
        scheduler.AddTask(Definition("present", ContainerScheduleFrequency.Once));
        // Tasks keep the order they were added in, imported ones included.
        Assert.Equal(["missing", "present"], scheduler.Tasks.Select(task => task.Name));
        Assert.Equal("missing", scheduler.ExportTaskDefinitions()[0].Name);
    }

    [Fact]
    public async Task ADueTask_RunsOncePerDueTime_FromACopyOfTheSource()
    {
        using var scheduler = Scheduler();
        scheduler.AddTask(Definition("daily", ContainerScheduleFrequency.Daily));

        // Trace: one minute early is not due, Start runs, one hour later is not due for a daily
        // task, and one day later runs again, giving two creations.
        await RunAndWait(scheduler, Start.AddMinutes(-1));
        await RunAndWait(scheduler, Start);
        await RunAndWait(scheduler, Start.AddHours(1));
        await RunAndWait(scheduler, Start.AddDays(1));

        Assert.Equal(2, _created.Count);
        // The run is handed a copy of the source rather than the source folder itself; the copy
        // lives under temp and is gone once the runs end.
        Assert.NotEqual(Source(), _created[0].SourceFolderPath);
        var task = Assert.Single(scheduler.Tasks);
        Assert.Equal(ScheduledContainerTaskState.Succeeded, task.State);
        // After the run at Start plus one day, the next run is one interval further on, at Start
        // plus two days.
        Assert.Equal(Start.AddDays(2), task.NextRunAt);
        Assert.Equal(Start.AddDays(1), task.LastRunAt);
        Assert.Equal("Container created: " + Path.Combine(_root, "out.lbx"), task.LastMessage);
        Assert.Empty(Directory.GetDirectories(Path.Combine(_root, "temp")));
    }

    [Fact]
    public void NextRun_CoversOnceAlwaysAndEveryKindOfInterval()
    {
        // Calls NextRunAfter with the shared Start, so each case only varies the frequency and the
        // time to search after.
        DateTimeOffset? Next(ContainerScheduleFrequency frequency, DateTimeOffset after) => ContainerSchedulerService.NextRunAfter(frequency, Start, after);

        // A time before Start gives Start itself as the first run.
        Assert.Equal(Start, Next(ContainerScheduleFrequency.Every30Minutes, Start.AddDays(-3)));
        Assert.Null(Next(ContainerScheduleFrequency.Once, Start));
        Assert.Equal(Start.AddDays(4), Next(ContainerScheduleFrequency.Always, Start.AddDays(4)));
        Assert.Equal(Start.AddMinutes(90), Next(ContainerScheduleFrequency.Every30Minutes, Start.AddMinutes(61)));
        // A time equal to Start gives the next slot, Start plus 18 hours, so the result is
        // strictly later than the given time.
        Assert.Equal(Start.AddHours(18), Next(ContainerScheduleFrequency.Every18Hours, Start));
        // Day 9 falls between slots 5 and 10, so the next five-day slot is day 10.
        Assert.Equal(Start.AddDays(10), Next(ContainerScheduleFrequency.Every5Days, Start.AddDays(9)));
        Assert.Equal(Start.AddDays(14), Next(ContainerScheduleFrequency.Every2Weeks, Start.AddDays(1)));
        Assert.Equal(new DateTimeOffset(2026, 2, 28, 22, 0, 0, TimeSpan.Zero), Next(ContainerScheduleFrequency.Monthly, Start.AddDays(1)));
        Assert.Equal(new DateTimeOffset(2026, 10, 31, 22, 0, 0, TimeSpan.Zero), Next(ContainerScheduleFrequency.Every9Months, Start));
        Assert.Equal(Start.AddYears(2), Next(ContainerScheduleFrequency.Yearly, Start.AddYears(1)));
    }

    [Fact]
    public async Task AFailingRun_IsRecordedAsFailedWithItsError_AndKeepsTheSourceContents()
    {
        using var scheduler = Scheduler();
        // The delegate throws instead of returning a task, and the test expects it to be recorded
        // as a failed run rather than to escape.
        _onCreate = _ => throw new IOException("disk went away");
        scheduler.AddTask(Definition("failing", ContainerScheduleFrequency.Once, deleteSourceContents: true));

        await RunAndWait(scheduler, Start);

        var task = Assert.Single(scheduler.Tasks);
        Assert.Equal(ScheduledContainerTaskState.Failed, task.State);
        Assert.Equal("disk went away", task.LastError);
        Assert.Equal(Start, task.LastFailureAt);
        // A Once task has no later run after it fails.
        Assert.Null(task.NextRunAt);
        // DeleteSourceContentsAfterSuccess is set, yet the source file remains because the run did
        // not succeed.
        Assert.True(File.Exists(Path.Combine(Source(), "a.txt")));
    }

    [Fact]
    public async Task ASuccessfulRun_DeletesTheSourceContentsWhenAsked_AndKeepsTheFolder()
    {
        using var scheduler = Scheduler();
        scheduler.AddTask(Definition("cleanup", ContainerScheduleFrequency.Once, deleteSourceContents: true));

        await RunAndWait(scheduler, Start);

        Assert.Equal(ScheduledContainerTaskState.Succeeded, scheduler.Tasks[0].State);
        // Only the folder's contents are removed; the folder itself stays.
        Assert.True(Directory.Exists(Source()));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Source()));
    }

    [Fact]
    public async Task RunsThatFallDueWhileATaskStillRuns_AreCountedAsSkipped()
    {
        using var scheduler = Scheduler();
        var release = new TaskCompletionSource();
        _onCreate = _ => release.Task;
        scheduler.AddTask(Definition("slow", ContainerScheduleFrequency.Every30Minutes));

        // The first run stays pending on release, and the calls at 30 and 60 minutes find the task
        // still running and count two skips.
        await scheduler.RunDueTasksAsync(Start, CancellationToken.None);
        await scheduler.RunDueTasksAsync(Start.AddMinutes(30), CancellationToken.None);
        await scheduler.RunDueTasksAsync(Start.AddMinutes(60), CancellationToken.None);
        release.SetResult();
        // At 61 minutes no slot is due, so RunAndWait only waits for the held run to finish and a
        // single creation results.
        await RunAndWait(scheduler, Start.AddMinutes(61));

        Assert.Single(_created);
        Assert.Equal(2, scheduler.Tasks[0].SkippedRuns);
    }

    [Fact]
    public void StatusSnapshot_IsSavedAndLoaded_AndAMissingFileGivesNull()
    {
        using var scheduler = Scheduler();
        scheduler.AddTask(Definition("status", ContainerScheduleFrequency.Weekly));
        // The state subfolder does not exist yet, so Save has to create it.
        var path = Path.Combine(_root, "state", "jobs.status.json");

        SnapshotStorage.Save(path, scheduler.Tasks);
        var loaded = SnapshotStorage.Load(path);

        var task = Assert.Single(loaded!.Tasks);
        Assert.Equal(scheduler.Tasks[0].Id, task.Id);
        Assert.Equal(ContainerScheduleFrequency.Weekly, task.Frequency);
        // No run has happened yet, so the saved next run is still Start.
        Assert.Equal(Start, task.NextRunAt);
        Assert.Null(SnapshotStorage.Load(Path.Combine(_root, "none.json")));
    }

    private ContainerSchedulerService Scheduler()
    {
        // A file in a nested folder lets the create delegate check that the copied source keeps
        // its subfolders.
        Directory.CreateDirectory(Path.Combine(Source(), "nested"));
        File.WriteAllText(Path.Combine(Source(), "a.txt"), "a");
        File.WriteAllText(Path.Combine(Source(), "nested", "b.txt"), "b");
        // The clock always returns Start, and autoStart false keeps the scheduler from running
        // anything until a test calls RunDueTasksAsync.
        return new ContainerSchedulerService(
            async (request, _, _) =>
            {
                Assert.True(File.Exists(Path.Combine(request.SourceFolderPath, "nested", "b.txt")));
                lock (_created)
                {
                    _created.Add(request);
                }

                await _onCreate(request);
                return TimeSpan.Zero;
            },
            () => Start,
            Path.Combine(_root, "temp"),
            autoStart: false);
    }

    private string Source() => Path.Combine(_root, "source");

    /// <summary>
    /// Every definition writes to the same out.lbx and starts at Start; source defaults to the
    /// shared source folder.
    /// </summary>
    private ScheduledContainerTaskDefinition Definition(string name, ContainerScheduleFrequency frequency, string? source = null, bool deleteSourceContents = false) => new()
    {
        Name = name,
        Frequency = frequency,
        StartAt = Start,
        DeleteSourceContentsAfterSuccess = deleteSourceContents,
        Request = new CreateContainerRequest
        {
            SourceFolderPath = source ?? Source(),
            OutputContainerPath = Path.Combine(_root, "out.lbx"),
            MasterPassword = "master",
            Layers = [new EncryptionLayerRequest { Index = 1, AlgorithmId = "AES-GCM", Key = "key" }],
            LicenseEdition = LicenseEdition.Max,
        },
    };

    private static async Task RunAndWait(ContainerSchedulerService scheduler, DateTimeOffset now)
    {
        // Polls every 10 ms until no task reports IsRunning, because RunDueTasksAsync can return
        // while started runs are still going.
        await scheduler.RunDueTasksAsync(now, CancellationToken.None);
        while (scheduler.Tasks.Any(task => task.IsRunning))
        {
            await Task.Delay(10);
        }
    }
}
