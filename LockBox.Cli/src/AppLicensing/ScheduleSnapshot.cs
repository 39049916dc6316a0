using System;
using System.Collections.Generic;
using LockBox;

namespace AppLicensing;

internal sealed class ScheduleSnapshot
{
    public DateTimeOffset SavedAt { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a snapshot with no tasks never holds null.
    /// </summary>
    public IReadOnlyList<ScheduledContainerTaskSnapshot> Tasks { get; init; } = Array.Empty<ScheduledContainerTaskSnapshot>();
}
