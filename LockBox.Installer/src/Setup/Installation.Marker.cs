namespace Setup;

internal static partial class Installation
{
    /// <summary>
    /// installed.json records which executable was installed and when.
    /// </summary>
    private static void WriteInstallMarker(string markerPath, string executablePath)
    {
        var marker = new System.Collections.Generic.Dictionary<string, string>
        {
            ["executablePath"] = executablePath,
            ["installedUtc"] = System.DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        };
        System.IO.File.WriteAllText(markerPath, System.Text.Json.JsonSerializer.Serialize(marker));
    }
}
