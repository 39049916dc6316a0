/*
 * Builds, without touching the registry, the key, value-name and data triples that associate the
 * container extension with the app and add two folder context-menu verbs. It also lists the key
 * roots to delete on uninstall. Display text comes from a culture-keyed label table through a
 * fallback chain. Every command and icon string goes through the same quoting helpers. Callers
 * write the RegistryValuePlan list in order and later remove RegistrySubtreesToRemove.
 */
namespace LockBox.Installer.Core;

/// <summary>
/// An empty Name addresses the key's default value.
/// </summary>
public sealed record RegistryValuePlan(string SubKey, string Name, string Value);

public sealed record ShellMenuLabels(
    string ContainerTypeName,
    string OpenContainer,
    string CreateEncryptedContainer,
    string QuickCreateEncryptedContainer);

public static class WindowsIntegrationPlan
{
    /// <summary>
    /// A relative path; the hive it is opened under is chosen by whatever applies the plan.
    /// </summary>
    private const string ClassesKey = @"Software\Classes";
    /// <summary>
    /// Both verb keys sit under Directory\shell, so they attach to folders rather than to files.
    /// </summary>
    private const string CreateVerbKey = ClassesKey + @"\Directory\shell\LockBox.Create";
    private const string QuickCreateVerbKey = ClassesKey + @"\Directory\shell\LockBox.QuickCreate";

    /// <summary>
    /// Per-user values for the .lbx association, its type name, icon and open command, and the
    /// folder context-menu verbs for create and quick create, labelled in the given culture.
    /// </summary>
    public static IReadOnlyList<RegistryValuePlan> Create(string executablePath, string? cultureName)
    {
        // Labels are resolved once so every value in the plan uses one language, including an
        // unknown culture that falls back to English.
        var labels = InstallerLocalization.GetShellMenuLabels(cultureName);
        var typeKey = ClassesKey + @"\" + InstallPaths.ContainerProgId;
        // The extension key's default value names the ProgId, which links .lbx to the type key
        // that follows. The ,0 suffix selects the first icon in the executable. The shell replaces
        // %1 with the clicked path; for example, Command(@"C:\Apps\LockBox.exe", "--create", "%1")
        // gives "C:\Apps\LockBox.exe" "--create" "%1".
        return
        [
            new(ClassesKey + @"\" + InstallPaths.ContainerExtension, "", InstallPaths.ContainerProgId),
            new(typeKey, "", labels.ContainerTypeName),
            new(typeKey + @"\DefaultIcon", "", Quote(executablePath) + ",0"),
            new(typeKey + @"\shell\open", "", labels.OpenContainer),
            new(typeKey + @"\shell\open\command", "", Command(executablePath, "%1")),
            new(CreateVerbKey, "", labels.CreateEncryptedContainer),
            new(CreateVerbKey, "Icon", Quote(executablePath) + ",0"),
            new(CreateVerbKey + @"\command", "", Command(executablePath, "--create", "%1")),
            new(QuickCreateVerbKey, "", labels.QuickCreateEncryptedContainer),
            new(QuickCreateVerbKey, "Icon", Quote(executablePath) + ",0"),
            new(QuickCreateVerbKey + @"\command", "", Command(executablePath, "--quick-create", "%1")),
        ];
    }

    /// <summary>
    /// Every subtree that Create writes, removed whole on uninstall.
    /// </summary>
    public static IReadOnlyList<string> RegistrySubtreesToRemove() =>
    [
        ClassesKey + @"\" + InstallPaths.ContainerExtension,
        ClassesKey + @"\" + InstallPaths.ContainerProgId,
        CreateVerbKey,
        QuickCreateVerbKey,
    ];

    /// <summary>
    /// Quotes the app path and every argument, flags included, and joins them with single spaces.
    /// With no arguments the result is just the quoted path.
    /// </summary>
    public static string Command(string appPath, params string[] arguments)
        => string.Join(" ", new[] { Quote(appPath) }.Concat(arguments.Select(Quote)));

    /// <summary>
    /// Wraps the value in double quotes and puts a backslash before each embedded quote, so a"b
    /// becomes "a\"b". Backslashes are left as they are. A null value throws at Replace.
    /// </summary>
    public static string Quote(string value)
        => "\"" + value.Replace("\"", "\\\"") + "\"";
}

public static class InstallerLocalization
{
    /// <summary>
    /// Lookups ignore case, so EN or zh-cn match. Keys are neutral language codes except the two
    /// Chinese entries, which carry a region. GetShellMenuLabels indexes en directly as the last
    /// fallback, so that entry must stay in the table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ShellMenuLabels> Labels = new Dictionary<string, ShellMenuLabels>(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new("LockBox encrypted container", "Open LockBox container", "Create encrypted container", "Quick create encrypted container"),
        ["ru"] = new("Зашифрованный контейнер LockBox", "Открыть контейнер LockBox", "Создать зашифрованный контейнер", "Быстрое создание контейнера"),
        ["uk"] = new("Зашифрований контейнер LockBox", "Відкрити контейнер LockBox", "Створити зашифрований контейнер", "Швидке створення контейнера"),
        ["ar"] = new("حاوية LockBox مشفرة", "فتح حاوية LockBox", "إنشاء حاوية مشفرة", "إنشاء حاوية مشفرة بسرعة"),
        ["bg"] = new("Шифрован контейнер LockBox", "Отвори контейнер LockBox", "Създай шифрован контейнер", "Бързо създай шифрован контейнер"),
        ["ca"] = new("Contenidor xifrat LockBox", "Obre el contenidor LockBox", "Crea un contenidor xifrat", "Crea ràpidament un contenidor xifrat"),
        ["de"] = new("Verschlüsselter LockBox-Container", "LockBox-Container öffnen", "Verschlüsselten Container erstellen", "Verschlüsselten Container schnell erstellen"),
        ["fr"] = new("Conteneur chiffré LockBox", "Ouvrir le conteneur LockBox", "Créer un conteneur chiffré", "Créer rapidement un conteneur chiffré"),
        ["es"] = new("Contenedor cifrado LockBox", "Abrir contenedor LockBox", "Crear contenedor cifrado", "Creación rápida de contenedor cifrado"),
        ["da"] = new("Krypteret LockBox-container", "Åbn LockBox-container", "Opret krypteret container", "Opret hurtigt krypteret container"),
        ["el"] = new("Κρυπτογραφημένο κοντέινερ LockBox", "Άνοιγμα κοντέινερ LockBox", "Δημιουργία κρυπτογραφημένου κοντέινερ", "Γρήγορη δημιουργία κρυπτογραφημένου κοντέινερ"),
        ["et"] = new("Krüptitud LockBoxi konteiner", "Ava LockBoxi konteiner", "Loo krüptitud konteiner", "Loo krüptitud konteiner kiiresti"),
        ["eu"] = new("LockBox edukiontzi zifratua", "Ireki LockBox edukiontzia", "Sortu edukiontzi zifratua", "Sortu edukiontzi zifratua azkar"),
        ["fi"] = new("Salattu LockBox-säiliö", "Avaa LockBox-säiliö", "Luo salattu säiliö", "Luo salattu säiliö nopeasti"),
        ["gl"] = new("Contedor cifrado LockBox", "Abrir contedor LockBox", "Crear contedor cifrado", "Creación rápida de contedor cifrado"),
        ["he"] = new("מכל LockBox מוצפן", "פתח מכל LockBox", "צור מכל מוצפן", "צור מכל מוצפן במהירות"),
        ["hi"] = new("LockBox एन्क्रिप्टेड कंटेनर", "LockBox कंटेनर खोलें", "एन्क्रिप्टेड कंटेनर बनाएं", "एन्क्रिप्टेड कंटेनर जल्दी बनाएं"),
        ["hr"] = new("Šifrirani LockBox spremnik", "Otvori LockBox spremnik", "Stvori šifrirani spremnik", "Brzo stvori šifrirani spremnik"),
        ["hu"] = new("Titkosított LockBox-tároló", "LockBox-tároló megnyitása", "Titkosított tároló létrehozása", "Titkosított tároló gyors létrehozása"),
        ["id"] = new("Kontainer terenkripsi LockBox", "Buka kontainer LockBox", "Buat kontainer terenkripsi", "Buat cepat kontainer terenkripsi"),
        ["it"] = new("Contenitore cifrato LockBox", "Apri contenitore LockBox", "Crea contenitore cifrato", "Creazione rapida contenitore cifrato"),
        ["kk"] = new("Шифрланған LockBox контейнері", "LockBox контейнерін ашу", "Шифрланған контейнер жасау", "Шифрланған контейнерді жылдам жасау"),
        ["pt"] = new("Contêiner criptografado LockBox", "Abrir contêiner LockBox", "Criar contêiner criptografado", "Criação rápida de contêiner criptografado"),
        ["lt"] = new("Užšifruotas LockBox konteineris", "Atidaryti LockBox konteinerį", "Sukurti užšifruotą konteinerį", "Greitai sukurti užšifruotą konteinerį"),
        ["lv"] = new("Šifrēts LockBox konteiners", "Atvērt LockBox konteineru", "Izveidot šifrētu konteineru", "Ātri izveidot šifrētu konteineru"),
        ["nb"] = new("Kryptert LockBox-beholder", "Åpne LockBox-beholder", "Opprett kryptert beholder", "Opprett kryptert beholder raskt"),
        ["pl"] = new("Zaszyfrowany kontener LockBox", "Otwórz kontener LockBox", "Utwórz zaszyfrowany kontener", "Szybko utwórz zaszyfrowany kontener"),
        ["nl"] = new("Versleutelde LockBox-container", "LockBox-container openen", "Versleutelde container maken", "Versleutelde container snel maken"),
        ["cs"] = new("Šifrovaný kontejner LockBox", "Otevřít kontejner LockBox", "Vytvořit šifrovaný kontejner", "Rychle vytvořit šifrovaný kontejner"),
        ["ro"] = new("Container criptat LockBox", "Deschide containerul LockBox", "Creează container criptat", "Creează rapid container criptat"),
        ["sk"] = new("Šifrovaný kontajner LockBox", "Otvoriť kontajner LockBox", "Vytvoriť šifrovaný kontajner", "Rýchlo vytvoriť šifrovaný kontajner"),
        ["sl"] = new("Šifriran vsebnik LockBox", "Odpri vsebnik LockBox", "Ustvari šifriran vsebnik", "Hitro ustvari šifriran vsebnik"),
        ["sr"] = new("Šifrovani LockBox kontejner", "Otvori LockBox kontejner", "Napravi šifrovani kontejner", "Brzo napravi šifrovani kontejner"),
        ["sv"] = new("Krypterad LockBox-behållare", "Öppna LockBox-behållare", "Skapa krypterad behållare", "Snabbskapa krypterad behållare"),
        ["th"] = new("คอนเทนเนอร์ LockBox ที่เข้ารหัส", "เปิดคอนเทนเนอร์ LockBox", "สร้างคอนเทนเนอร์ที่เข้ารหัส", "สร้างคอนเทนเนอร์ที่เข้ารหัสอย่างรวดเร็ว"),
        ["tr"] = new("LockBox şifreli konteyner", "LockBox konteynerini aç", "Şifreli konteyner oluştur", "Şifreli konteyneri hızlı oluştur"),
        ["vi"] = new("Vùng chứa LockBox được mã hóa", "Mở vùng chứa LockBox", "Tạo vùng chứa được mã hóa", "Tạo nhanh vùng chứa được mã hóa"),
        ["ja"] = new("LockBox 暗号化コンテナー", "LockBox コンテナーを開く", "暗号化コンテナーを作成", "暗号化コンテナーをすばやく作成"),
        ["ko"] = new("LockBox 암호화 컨테이너", "LockBox 컨테이너 열기", "암호화 컨테이너 만들기", "암호화 컨테이너 빠르게 만들기"),
        ["zh-CN"] = new("LockBox 加密容器", "打开 LockBox 容器", "创建加密容器", "快速创建加密容器"),
        ["zh-TW"] = new("LockBox 加密容器", "開啟 LockBox 容器", "建立加密容器", "快速建立加密容器")
    };

    /// <summary>
    /// Exact culture name first, then the Chinese script and region mappings, then the neutral
    /// language, else English.
    /// </summary>
    public static ShellMenuLabels GetShellMenuLabels(string? cultureName)
    {
        // Null becomes empty and surrounding spaces are dropped. An empty name matches no key and
        // has no hyphen, so it ends at English.
        var culture = cultureName?.Trim() ?? "";
        // An exact match covers both a neutral code such as de and the zh-CN and zh-TW keys
        // themselves.
        if (Labels.TryGetValue(culture, out var exact))
        {
            return exact;
        }

        // Script forms such as zh-Hans-HK and the region zh-SG reach the simplified labels here.
        // This check must come before the neutral step because the table has no neutral zh key.
        if (IsSimplifiedChinese(culture))
        {
            return Labels["zh-CN"];
        }

        if (IsTraditionalChinese(culture))
        {
            return Labels["zh-TW"];
        }

        // Otherwise the text before the first hyphen is tried as a neutral code: pt-BR gives pt
        // and sr-Latn-RS gives sr. The separator > 0 test rejects a leading hyphen. A name such as
        // zh, or xx-YY with no matching prefix, falls to English.
        var separator = culture.IndexOf('-');
        return separator > 0 && Labels.TryGetValue(culture.Substring(0, separator), out var neutral)
            ? neutral
            : Labels["en"];
    }

    /// <summary>
    /// StartsWith accepts any zh-Hans continuation, such as zh-Hans-CN.
    /// </summary>
    private static bool IsSimplifiedChinese(string culture)
        => culture.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(culture, "zh-CN", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(culture, "zh-SG", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// zh-TW already matched exactly above, so zh-HK, zh-MO and zh-Hant forms are what actually
    /// arrive here.
    /// </summary>
    private static bool IsTraditionalChinese(string culture)
        => culture.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(culture, "zh-TW", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(culture, "zh-HK", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(culture, "zh-MO", StringComparison.OrdinalIgnoreCase);
}
