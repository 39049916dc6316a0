/*
 * Scheduler data types: a task definition that is saved in and loaded from .lbxjobs files, a
 * per-task snapshot of run times and state, and the event argument that carries a snapshot.
 */
namespace LockBox;

/// <summary>
/// Hourly, Daily, Weekly, Monthly and Yearly are the same members as Every1Hour, EveryDay,
/// EveryWeek, EveryMonth and EveryYear.
/// </summary>
public enum ContainerScheduleFrequency
{
    /// <summary>
    /// Members take their values by position, and .lbxjobs files store them as numbers under the
    /// web JSON defaults, so inserting or reordering members changes the frequency of saved tasks.
    /// </summary>
    Always,
    Once,
    Every30Minutes,
    Every1Hour,
    Hourly = Every1Hour,
    /// <summary>
    /// An alias does not advance the numbering: Every1Hour and Hourly are both 3, and Every2Hours
    /// follows as 4.
    /// </summary>
    Every2Hours,
    Every3Hours,
    Every6Hours,
    Every9Hours,
    Every12Hours,
    Every18Hours,
    EveryDay,
    Daily = EveryDay,
    Every2Days,
    Every3Days,
    Every5Days,
    EveryWeek,
    Weekly = EveryWeek,
    Every2Weeks,
    EveryMonth,
    Monthly = EveryMonth,
    Every2Months,
    Every3Months,
    Every6Months,
    Every9Months,
    EveryYear,
    Yearly = EveryYear,
}

public enum ScheduledContainerTaskState
{
    Scheduled,
    Running,
    Succeeded,
    Failed,
}

public sealed class ScheduledContainerTaskDefinition
{
    public string Name { get; init; } = "";

    public ContainerScheduleFrequency Frequency { get; init; }

    public DateTimeOffset StartAt { get; init; }

    /// <summary>
    /// Only this property is required, so a task whose JSON lacks a request fails to deserialize,
    /// while a missing name, frequency or start takes its default.
    /// </summary>
    public required CreateContainerRequest Request { get; init; }

    public bool DeleteSourceContentsAfterSuccess { get; init; }
}

public sealed class ScheduledContainerTaskSnapshot
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public ContainerScheduleFrequency Frequency { get; init; }
    public DateTimeOffset StartAt { get; init; }
    public DateTimeOffset? NextRunAt { get; init; }
    public DateTimeOffset? LastRunAt { get; init; }
    public DateTimeOffset? LastSuccessAt { get; init; }
    public DateTimeOffset? LastFailureAt { get; init; }
    public ScheduledContainerTaskState State { get; init; }
    public bool IsRunning { get; init; }
    public int SkippedRuns { get; init; }
    public string LastMessage { get; init; } = "";
    public string? LastError { get; init; }
    public string SourceFolderPath { get; init; } = "";
    public string OutputContainerPath { get; init; } = "";
    public bool DeleteSourceContentsAfterSuccess { get; init; }
}

public sealed class SchedulerTaskChangedEventArgs(ScheduledContainerTaskSnapshot task) : EventArgs
{
    public ScheduledContainerTaskSnapshot Task { get; } = task;
}
