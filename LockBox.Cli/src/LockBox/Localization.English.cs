using System.Text.Json;

namespace LockBox;

public static partial class Localization
{
    private static IReadOnlyDictionary<string, string> LoadEnglish()
    {
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Missing embedded resource " + ResourceName);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? throw new InvalidDataException("Empty embedded resource " + ResourceName);
    }
}
