/*
 * Holds the per-user settings: a default output folder and a nested set of creation defaults,
 * namely a master password, compression, padding, splitting, a destruction password and an ordered
 * list of layers pairing an algorithm id with a key. HasQuickCreateDefaults reads only the nested
 * defaults, so the output folder plays no part in that check.
 */
namespace LockBox.Installer.Core;

public sealed class InstalledAppSettings
{
    public string DefaultOutputFolder { get; set; } = "";

    /// <summary>
    /// Starts as a new instance, so HasQuickCreateDefaults can read it without a null check unless
    /// a caller assigns null.
    /// </summary>
    public InstalledCreateDefaults CreateDefaults { get; set; } = new();

    /// <summary>True when a master password and at least one layer are set and every layer has an algorithm and a key.</summary>
    public bool HasQuickCreateDefaults() =>
        !string.IsNullOrWhiteSpace(CreateDefaults.MasterPassword) &&
        CreateDefaults.Layers.Count > 0 &&
        CreateDefaults.Layers.TrueForAll(layer =>
            !string.IsNullOrWhiteSpace(layer.AlgorithmId) &&
            !string.IsNullOrWhiteSpace(layer.Key));
}

public sealed class InstalledCreateDefaults
{
    public string MasterPassword { get; set; } = "";
    public bool CompressionEnabled { get; set; }
    public decimal PaddingValue { get; set; }
    public string PaddingUnit { get; set; } = "None";
    public bool SplitEnabled { get; set; }
    public decimal SplitPartSizeValue { get; set; }
    public string SplitPartSizeUnit { get; set; } = "MB";
    public string DestructionPassword { get; set; } = "";
    /// <summary>
    /// Empty by default, so HasQuickCreateDefaults is false until a layer is added; a new layer has
    /// AES-128-GCM but an empty key, which still fails that check.
    /// </summary>
    public List<InstalledLayerDefault> Layers { get; set; } = [];
}

public sealed class InstalledLayerDefault
{
    public string AlgorithmId { get; set; } = "AES-128-GCM";
    public string Key { get; set; } = "";
}
