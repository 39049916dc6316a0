using System.Text.Json;

namespace LockBox.Installer.Core;

public static partial class InstallerUiLocalization
{
    /// <summary>
    /// A missing resource gives an empty document, so every text falls back to English.
    /// </summary>
    private static JsonDocument LoadDocument()
    {
        using var stream = typeof(InstallerUiLocalization).Assembly.GetManifestResourceStream(ResourceName);
        return stream is null ? JsonDocument.Parse("{}") : JsonDocument.Parse(stream);
    }

    /// <summary>
    /// The exact culture name first, then its neutral language; null when neither is translated.
    /// </summary>
    private static JsonElement? GetTranslation(string? cultureName)
    {
        var culture = cultureName?.Trim() ?? "";
        var separator = culture.IndexOf('-');
        foreach (var name in separator > 0 ? new[] { culture, culture.Substring(0, separator) } : new[] { culture })
        {
            if (name.Length > 0 && Document.Value.RootElement.TryGetProperty(name, out var translation))
            {
                return translation;
            }
        }

        return null;
    }

    private static string ReadText(JsonElement? translation, string key, string english)
        => translation is { } texts && texts.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : english;
}
