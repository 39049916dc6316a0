/*
 * Looks up a message key first in OperationRecoveryTranslations for the selected language, then in
 * the English table that LoadEnglish builds lazily, and falls back to the key itself.
 * Initialization and every language change both pin the current and UI cultures to invariant.
 */
using System.Collections.Generic;
using System.Globalization;
namespace LockBox;

public static partial class Localization
{
    private const string ResourceName = "LockBox.Cli.Resources.Localization.json";
    private static readonly Lazy<IReadOnlyDictionary<string, string>> English =
        new(LoadEnglish);
    private static string _languageCode = "en";
    public static void Initialize()
    {
        // Reading Value forces the English table to load now, so a loading failure shows up here
        // instead of at the first translation.
        _ = English.Value;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
    }
    public static void SetLanguage(
        string requestedCode,
        bool persist = true,
        bool raiseEvent = true)
    {
        // A null, empty or whitespace code falls back to "en". Any other string is stored as
        // given.
        _languageCode = string.IsNullOrWhiteSpace(requestedCode)
            ? "en"
            : requestedCode;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
    }
    public static string Translate(string key, params object[] args)
    {
        var template = OperationRecoveryTranslations.Find(_languageCode, key) ??
            (English.Value.TryGetValue(key, out var value) ? value : key);
        // The template is formatted only when arguments are passed, so with no arguments any
        // braces in it stay literal. For example, the template "{0} files" with argument 3 gives
        // "3 files".
        return args.Length == 0
            ? template
            : string.Format(CultureInfo.InvariantCulture, template, args);
    }
}
