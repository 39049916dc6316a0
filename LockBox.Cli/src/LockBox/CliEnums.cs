namespace LockBox;

public enum CliCommandKind
{
    Help,
    Algorithms,
    Keygen,
    DeviceId,
    License,
    Activate,
    Schedule,
    Create,
    Open,
    Verify,
    Script,
}

public enum CliScheduleAction
{
    Add,
    List,
    Status,
    Run,
    RunOnce,
}

/// <summary>
/// The parser and the runner name the same sources differently; the aliases are the same members.
/// Random marks a layer key that create generates itself (--random-keys).
/// </summary>
public enum CliSecretSourceKind
{
    Inline,
    Direct = Inline,
    EnvironmentVariable,
    Env = EnvironmentVariable,
    File,
    Random,
}
