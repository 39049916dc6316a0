using System;
using System.Collections.Generic;
using System.IO;
using LockBox.Licensing;

namespace LockBox;

public sealed class CreateContainerRequest
{
    public required string SourceFolderPath { get; init; }

    public required string OutputContainerPath { get; init; }

    public required string MasterPassword { get; init; }

    /// <summary>
    /// Each entry pairs an algorithm with its key; Index carries the layer position.
    /// </summary>
    public IReadOnlyList<EncryptionLayerRequest> Layers { get; init; }

    public bool CompressionEnabled { get; init; }

    public long PaddingBytes { get; init; }

    public long SplitPartSizeBytes { get; init; }

    public string DestructionPassword { get; init; }

    public bool DeleteSourceFolderAfterSuccess { get; init; }

    public bool VerifyAfterCreate { get; init; }

    public bool UseRandomLayerKeys { get; init; }

    public Guid KeySetId { get; init; }

    public LicenseEdition LicenseEdition { get; init; }
}

public sealed class VerifyContainerRequest
{
    public required string ContainerPath { get; init; }

    public required string MasterPassword { get; init; }

    /// <summary>
    /// Keys are matched to layers by position, in the order the layers were applied at creation.
    /// </summary>
    public IReadOnlyList<string> LayerKeysInOriginalOrder { get; init; }
}

public sealed class ContainerVerificationResult
{
    public required string ContainerName { get; init; }

    public required int PartCount { get; init; }

    public IReadOnlyList<string> Algorithms { get; init; }

    public required long FileCount { get; init; }

    public long PaddingBytes { get; init; }

    /// <summary>
    /// Builds the report as one line per entry, joined with the platform newline: container name,
    /// part count, a metadata heading, one line per layer, archive heading, file count, an optional
    /// padding note, then the validity line.
    /// </summary>
    public string ToDisplayText()
    {
        var lines = new List<string>
        {
            Localization.Translate("VerifyReportContainer", ContainerName),
            Localization.Translate("VerifyReportParts", PartCount),
            Localization.Translate("VerifyReportMetadata")
        };

        // Layers are numbered from 1 in list order, so Algorithms[0] is reported as layer 1;
        // Algorithms must not be null here.
        for (var index = 0; index < Algorithms.Count; index++)
        {
            lines.Add(Localization.Translate("VerifyReportLayer", index + 1, Algorithms[index]));
        }

        lines.Add(Localization.Translate("VerifyReportArchive"));
        lines.Add(Localization.Translate("VerifyReportFiles", FileCount));
        // The padding note appears only when padding is positive; zero or negative padding adds no
        // line.
        if (PaddingBytes > 0)
        {
            lines.Add(Localization.Translate("VerifyPaddingNote"));
        }

        lines.Add(Localization.Translate("VerifyReportValid"));
        return string.Join(Environment.NewLine, lines);
    }
}

public sealed class OpenContainerRequest
{
    public required string ContainerPath { get; init; }

    public required string OutputFolderPath { get; init; }

    public required string MasterPassword { get; init; }

    public IReadOnlyList<string> LayerKeysInOriginalOrder { get; init; }
}

public sealed class BrowseContainerRequest
{
    public required string ContainerPath { get; init; }

    public required string MasterPassword { get; init; }

    public IReadOnlyList<string> LayerKeysInOriginalOrder { get; init; }

    public LicenseEdition LicenseEdition { get; init; }
}

public sealed class EncryptionLayerRequest
{
    public int Index { get; init; }

    public required string AlgorithmId { get; init; }

    public required string Key { get; init; }
}

public sealed class ContainerMetadata
{
    public int Version { get; set; }

    public string CreatedUtc { get; set; }

    public string SourceFolderName { get; set; }

    public bool CompressionEnabled { get; set; }

    public long ArchiveLength { get; set; }

    public long PayloadLength { get; set; }

    public long PaddingLength { get; set; }

    /// <summary>
    /// Null when the container was written as a single part.
    /// </summary>
    public long? SplitPartSizeBytes { get; set; }

    public List<EncryptionLayerMetadata> Layers { get; set; }

    public bool UsesRandomLayerKeys { get; set; }

    public Guid KeySetId { get; set; }
}

public sealed class EncryptionLayerMetadata
{
    public int Index { get; set; }

    public int KdfIterations { get; set; }

    public long PlainLength { get; set; }

    public long CipherLength { get; set; }

    public string KeyFingerprint { get; set; }

    /// <summary>
    /// Defaults to empty rather than null, so a layer read without these fields still holds
    /// strings.
    /// </summary>
    public string AlgorithmId { get; set; } = "";

    public string SaltBase64 { get; set; } = "";

    public string NonceBase64 { get; set; } = "";
}

public sealed class ContainerProgress
{
    public ContainerProgress(double percent, string message)
    {
        // Values outside 0 to 100 are clamped, so 120 becomes 100 and -5 becomes 0; the message is
        // stored unchanged.
        Percent = Math.Clamp(percent, 0d, 100d);
        Message = message;
    }

    public double Percent { get; }

    public string Message { get; }
}

public sealed class ContainerMetadataReadResult
{
    public ContainerMetadata Metadata { get; init; }

    /// <summary>
    /// Byte position where the payload starts after the metadata.
    /// </summary>
    public required long PayloadOffset { get; init; }
}

public sealed class ContainerBrowserItem
{
    public required string EntryPath { get; init; }

    public string ParentPath { get; init; }

    public required string DisplayName { get; init; }

    public bool IsDirectory { get; init; }

    public long Size { get; init; }

    public long CompressedSize { get; init; }

    public DateTimeOffset? LastWriteTime { get; init; }
}

public sealed class ContainerBrowseSession : IDisposable
{
    public required string TempDirectoryPath { get; init; }

    public required string ArchivePath { get; init; }

    public ContainerMetadata Metadata { get; init; }

    public IReadOnlyList<ContainerBrowserItem> Items { get; init; }

    /// <summary>
    /// Deletes the temporary folder and everything under it; any failure is swallowed, so disposing
    /// never throws, and a folder that is already gone is skipped.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (Directory.Exists(TempDirectoryPath))
            {
                Directory.Delete(TempDirectoryPath, true);
            }
        }
        catch
        {
        }
    }
}

public sealed class KeyArchivePackage
{
    public required byte[] EncryptedBytes { get; init; }

    public required string Password { get; init; }
}
