/*
 * Holds the parsed form of each command-line command. There is one class per command kind, and
 * each shares the language and output-silencing flags declared on CliCommand. Secrets are carried
 * as CliSecretSource pairs of a kind and a string value. Encryption layers are carried as
 * algorithm-id and key-source pairs. CliParseException is the exception type reserved for rejected
 * arguments.
 */
namespace LockBox;
/// <summary>
/// Value is read according to Kind, and the record keeps it exactly as given.
/// </summary>
public sealed record CliSecretSource(CliSecretSourceKind Kind, string Value);
/// <summary>
/// Each layer pairs an algorithm identifier with the source its key comes from.
/// </summary>
public sealed record CliLayerSpec(string AlgorithmId, CliSecretSource Key);
public abstract class CliCommand
{
    public abstract CliCommandKind Kind { get; }
    public string? Language { get; set; }
    public bool Quiet { get; set; }
    public bool SuppressProgress { get; set; }
}
public sealed class CliHelpCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.Help;
}
public sealed class CliAlgorithmsCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.Algorithms;
}
public sealed class CliKeygenCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.Keygen;
    /// <summary>
    /// If no count is given, one key is generated.
    /// </summary>
    public int Count { get; set; } = 1;
}
public sealed class CliScriptCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.Script;
    /// <summary>
    /// Because Path is required, an instance cannot be created without setting it.
    /// </summary>
    public required string Path { get; init; }
}
public sealed class CliDeviceIdCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.DeviceId;
}
public sealed class CliLicenseCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.License;
}
public sealed class CliActivateCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.Activate;
    /// <summary>
    /// The null! initializer only silences the nullable warning, so the property holds null until
    /// something assigns it.
    /// </summary>
    public CliSecretSource LicenseKey { get; set; } = null!;
}
public sealed class CliScheduleCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.Schedule;
    public CliScheduleAction Action { get; set; }
    public string? TasksFilePath { get; set; }
    public string? StateFilePath { get; set; }
    public CliSecretSource? FilePassword { get; set; }
    public string? TaskName { get; set; }
    /// <summary>
    /// When no frequency is chosen, the schedule uses Always.
    /// </summary>
    public ContainerScheduleFrequency Frequency { get; set; } =
        ContainerScheduleFrequency.Always;
    public DateTimeOffset? StartAt { get; set; }
    public string? SourceFolderPath { get; set; }
    public string? OutputContainerPath { get; set; }
    public CliSecretSource? MasterPassword { get; set; }
    /// <summary>
    /// Layers has no setter, so callers add to this list instead of replacing it, and its order is
    /// kept as the order of insertion.
    /// </summary>
    public List<CliLayerSpec> Layers { get; } = [];
    public bool CompressionEnabled { get; set; }
    public long PaddingBytes { get; set; }
    public long SplitPartSizeBytes { get; set; }
    public CliSecretSource? DestructionPassword { get; set; }
    public bool DeleteSourceContentsAfterSuccess { get; set; }
    public bool VerifyAfterCreate { get; set; }
    /// <summary>
    /// The polling interval is in seconds and is 30 unless it is changed.
    /// </summary>
    public int PollSeconds { get; set; } = 30;
}
public sealed class CliCreateCommand : CliCommand
{
    public override CliCommandKind Kind => CliCommandKind.Create;
    public string? SourceFolderPath { get; set; }
    public string? OutputContainerPath { get; set; }
    public CliSecretSource? MasterPassword { get; set; }
    /// <summary>
    /// Layers has no setter, so callers fill this existing list, and entries stay in the order they
    /// were added.
    /// </summary>
    public List<CliLayerSpec> Layers { get; } = [];
    public bool CompressionEnabled { get; set; }
    public long PaddingBytes { get; set; }
    public long SplitPartSizeBytes { get; set; }
    public CliSecretSource? DestructionPassword { get; set; }
    public bool DeleteSourceFolderAfterSuccess { get; set; }
    public bool VerifyAfterCreate { get; set; }
    public bool UseRandomLayerKeys { get; set; }
    public string? KeysArchivePath { get; set; }
}
public sealed class CliOpenCommand : CliCommand
{
    public bool VerifyOnly { get; set; }
    /// <summary>
    /// A single class serves both open and verify, so setting VerifyOnly changes the reported Kind
    /// even after construction.
    /// </summary>
    public override CliCommandKind Kind => VerifyOnly
        ? CliCommandKind.Verify
        : CliCommandKind.Open;
    public string? ContainerPath { get; set; }
    public string? OutputFolderPath { get; set; }
    public CliSecretSource? MasterPassword { get; set; }
    /// <summary>
    /// LayerKeys has no setter, so callers append to this existing list.
    /// </summary>
    public List<CliSecretSource> LayerKeys { get; } = [];
    public string? KeysArchivePath { get; set; }
    public CliSecretSource? KeysArchivePassword { get; set; }
}
public sealed class CliParseException : Exception
{
    public CliParseException(string message) : base(message) { }
}
