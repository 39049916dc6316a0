/*
 * Turns a command-line argument list into a CliCommand object. Parse walks one shared
 * ArgumentCursor forward. It first takes leading global options, then one command word, which is
 * lowercased and mapped from aliases. It then hands the same cursor to that command's parser,
 * which reads options until the list is used up and throws CliParseException on anything it does
 * not know. Global language and quiet settings are merged into the result last. Secrets are stored
 * only as a CliSecretSource kind plus the raw text, and the helpers at the end parse sizes,
 * integers, schedule values and ALGORITHM=KEY layer pairs.
 */
using System.Globalization;

namespace LockBox;

public static partial class CliCommandLine
{
    /// <summary>
    /// Entry point. Global options are read only before the command word; once the command word is
    /// taken, every later token belongs to that command's parser. The parser's result then gets the
    /// global language and quiet values merged in.
    /// </summary>
    public static CliCommand Parse(IReadOnlyList<string> args)
    {
        // An empty argument list is not an error; it yields help without touching the cursor.
        if (args.Count == 0)
        {
            return new CliHelpCommand();
        }

        var reader = new ArgumentCursor(args);
        string? language = null;
        var quiet = false;
        // Only a leading run of --cli, --quiet and --language is consumed here, so the first other
        // token is left in place as the command word.
        ParseGlobalOptions(reader, ref language, ref quiet);

        // Arguments made only of global options, such as ["--quiet"], fall back to help with those
        // options applied.
        if (!reader.HasNext)
        {
            return ApplyGlobalOptions(new CliHelpCommand(), language, quiet);
        }

        // The command word is lowercased and mapped from its aliases first, so "Encrypt" reaches
        // the "create" arm below and "Decrypt" reaches "open". A word with no alias comes back
        // lowercased and, if unmatched, ends in the unknown-command exception.
        var commandName = NormalizeCommand(reader.Next());
        CliCommand command = commandName switch
        {
            "help" => new CliHelpCommand(),
            "algorithms" => ParseAlgorithms(reader),
            "keygen" => ParseKeygen(reader),
            "device-id" => ParseDeviceId(reader),
            "license" => ParseLicense(reader),
            "activate" => ParseActivate(reader),
            "schedule" => ParseSchedule(reader),
            "create" => ParseCreate(reader),
            "open" => ParseOpen(reader),
            "verify" => ParseOpen(reader, true),
            "script" => ParseScript(reader),
            "--script" => ParseScriptOption(reader),
            _ => throw new CliParseException($"Unknown CLI command: {commandName}")
        };

        // Merging happens after the command parser, so options given after the command word take
        // precedence over global ones for language.
        return ApplyGlobalOptions(command, language, quiet);
    }

    /// <summary>
    /// Converts a human size such as "10 MB" into a byte count using binary units. Trace for "1,5
    /// GB": the amount prefix is "1,5", the unit is "GB", the amount becomes 1.5, and 1.5 × 1024³
    /// gives 1610612736 bytes.
    /// </summary>
    public static long ParseSizeToBytes(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new CliParseException("Size value is empty.");
        }

        var trimmed = value.Trim();
        var amountLength = 0;
        // Scans the leading run of digits, commas and dots. That run is the amount, and whatever
        // follows, with spaces allowed between, is the unit.
        while (amountLength < trimmed.Length && (char.IsDigit(trimmed[amountLength]) || trimmed[amountLength] is ',' or '.'))
        {
            amountLength++;
        }

        // If the text does not begin with a digit, the whole string becomes the amount and the
        // unit is empty. Input like "MB" or "abc" then fails TryParse, and "-5" parses but is
        // rejected as negative.
        var amountText = amountLength == 0 ? trimmed : trimmed[..amountLength];
        var unitText = amountLength == 0 ? string.Empty : trimmed[amountLength..].Trim().ToUpperInvariant();
        // Commas are turned into dots before parsing with the invariant culture, so "1,5" means
        // 1.5. A comma is always read as a decimal point, so "1,000" becomes 1, and a string with
        // two separators fails.
        if (!decimal.TryParse(amountText.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount < 0m)
        {
            throw new CliParseException($"Invalid size value: {value}");
        }

        // Upper-cased units are matched, and the SI and IEC spellings share binary factors: "KB"
        // and "KiB" are both 1024. A bare number with no unit counts as bytes.
        var multiplier = unitText switch
        {
            "B" or "BYTE" or "BYTES" or "" => 1m,
            "K" or "KB" or "KIB" => 1024m,
            "M" or "MB" or "MIB" => 1024m * 1024m,
            "G" or "GB" or "GIB" => 1024m * 1024m * 1024m,
            "T" or "TB" or "TIB" => 1024m * 1024m * 1024m * 1024m,
            _ => throw new CliParseException($"Unsupported size unit: {unitText}")
        };

        var totalDecimal = amount * multiplier;
        // Rejects results above long.MaxValue before the conversion below, so the caller gets a
        // CliParseException instead of an overflow from decimal.ToInt64.
        if (totalDecimal > long.MaxValue)
        {
            throw new CliParseException($"Size value is too large: {value}");
        }

        // Fractional bytes are dropped toward zero: "0.5K" gives 512, and "0.3K" is 307.2, which
        // gives 307.
        return decimal.ToInt64(decimal.Truncate(totalDecimal));
    }

    /// <summary>
    /// The algorithms command takes no options at all; any token after it is reported as
    /// unexpected.
    /// </summary>
    private static CliCommand ParseAlgorithms(ArgumentCursor reader)
    {
        ValidateNoExtraArguments(reader);
        return new CliAlgorithmsCommand();
    }

    /// <summary>
    /// Follows the same loop pattern as the other command parsers. Each option either sets a flag
    /// or pulls its value with RequireValue, and repeating an option overwrites the earlier value.
    /// </summary>
    private static CliCommand ParseKeygen(ArgumentCursor reader)
    {
        var command = new CliKeygenCommand();
        while (reader.HasNext)
        {
            var arg = reader.Next();
            switch (arg)
            {
                case "--count" or "-n":
                    // Values below 1, non-numbers and numbers past int range are rejected by
                    // ParsePositiveInt.
                    command.Count = ParsePositiveInt(reader.RequireValue(arg), arg);
                    break;
                case "--quiet":
                    command.Quiet = true;
                    break;
                case "--language" or "--lang":
                    command.Language = reader.RequireValue(arg);
                    break;
                default:
                    throw new CliParseException($"Unknown keygen option: {arg}");
            }
        }

        return command;
    }

    /// <summary>
    /// Accepts only the quiet and language options that every command allows after its name.
    /// </summary>
    private static CliCommand ParseDeviceId(ArgumentCursor reader)
    {
        var command = new CliDeviceIdCommand();
        while (reader.HasNext)
        {
            var arg = reader.Next();
            switch (arg)
            {
                case "--quiet":
                    command.Quiet = true;
                    break;
                case "--language" or "--lang":
                    command.Language = reader.RequireValue(arg);
                    break;
                default:
                    throw new CliParseException($"Unknown device-id option: {arg}");
            }
        }

        return command;
    }

    /// <summary>
    /// Like device-id, this command carries no data of its own; only quiet and language are
    /// accepted.
    /// </summary>
    private static CliCommand ParseLicense(ArgumentCursor reader)
    {
        var command = new CliLicenseCommand();
        while (reader.HasNext)
        {
            var arg = reader.Next();
            switch (arg)
            {
                case "--quiet":
                    command.Quiet = true;
                    break;
                case "--language" or "--lang":
                    command.Language = reader.RequireValue(arg);
                    break;
                default:
                    throw new CliParseException($"Unknown license option: {arg}");
            }
        }

        return command;
    }

    /// <summary>
    /// The three spellings differ only in the CliSecretSourceKind recorded alongside the text.
    /// Whichever of them comes last sets LicenseKey.
    /// </summary>
    private static CliCommand ParseActivate(ArgumentCursor reader)
    {
        var command = new CliActivateCommand();
        while (reader.HasNext)
        {
            var arg = reader.Next();
            switch (arg)
            {
                case "--license" or "--key":
                    // Direct keeps the value exactly as given on the command line; Env and File
                    // below record the kind and text the same way, and nothing is read or resolved
                    // here.
                    command.LicenseKey = new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg));
                    break;
                case "--key-env" or "--license-env":
                    command.LicenseKey = new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg));
                    break;
                case "--license-file" or "--key-file":
                    command.LicenseKey = new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg));
                    break;
                case "--quiet":
                    command.Quiet = true;
                    break;
                case "--language" or "--lang":
                    command.Language = reader.RequireValue(arg);
                    break;
                default:
                    throw new CliParseException($"Unknown activate option: {arg}");
            }
        }

        return command;
    }

    /// <summary>
    /// Schedule needs an action token directly after the command word; options come after it.
    /// </summary>
    private static CliCommand ParseSchedule(ArgumentCursor reader)
    {
        if (!reader.HasNext)
        {
            throw new CliParseException("Schedule action is required: add, list, status, run, or run-once.");
        }

        // The action is fixed before any option is read, because several options below are checked
        // against it.
        var action = ParseScheduleAction(reader.Next());

        var command = new CliScheduleCommand
        {
            Action = action
        };

        // Plain --algorithm values and --key values are gathered separately and paired only after
        // the loop, so -a and -k may be interleaved in any order.
        var algorithms = new List<string>();
        var keys = new List<CliSecretSource>();
        while (reader.HasNext)
        {
            var arg = reader.Next();
            switch (arg)
            {
                // Tasks file, state file and file password are accepted for every action.
                case "--tasks" or "--file":
                    command.TasksFilePath = reader.RequireValue(arg);
                    break;
                case "--state" or "--status-file":
                    command.StateFilePath = reader.RequireValue(arg);
                    break;
                case "--password":
                    command.FilePassword = new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg));
                    break;
                case "--password-env":
                    command.FilePassword = new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg));
                    break;
                case "--password-file":
                    command.FilePassword = new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg));
                    break;
                case "--name":
                    // Options from here on pass the current action and CliScheduleAction.Add to
                    // RequireScheduleActionOption before their value is read.
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.TaskName = reader.RequireValue(arg);
                    break;
                case "--every" or "--frequency":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    // The frequency text goes through ParseScheduleFrequency, which accepts many
                    // spellings for each interval.
                    command.Frequency = ParseScheduleFrequency(reader.RequireValue(arg));
                    break;
                case "--start" or "--start-at":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.StartAt = ParseScheduleDateTimeOffset(reader.RequireValue(arg));
                    break;
                case "--source" or "-s":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.SourceFolderPath = reader.RequireValue(arg);
                    break;
                case "--output" or "-o":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.OutputContainerPath = reader.RequireValue(arg);
                    break;
                case "--master":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg));
                    break;
                case "--master-env":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg));
                    break;
                case "--master-file":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg));
                    break;
                case "--layer":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    // Each --layer value is split into algorithm and key at once and appended to
                    // Layers in command-line order.
                    command.Layers.Add(ParseAlgorithmAndKey(reader.RequireValue(arg), CliSecretSourceKind.Direct));
                    break;
                case "--layer-env":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.Layers.Add(ParseAlgorithmAndKey(reader.RequireValue(arg), CliSecretSourceKind.Env));
                    break;
                case "--layer-file":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.Layers.Add(ParseAlgorithmAndKey(reader.RequireValue(arg), CliSecretSourceKind.File));
                    break;
                case "--algorithm" or "-a":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    algorithms.Add(reader.RequireValue(arg));
                    break;
                case "-k" or "--key":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    keys.Add(new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg)));
                    break;
                case "--key-env":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    keys.Add(new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg)));
                    break;
                case "--key-file":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    keys.Add(new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg)));
                    break;
                case "--compress":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.CompressionEnabled = true;
                    break;
                case "--no-compress":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.CompressionEnabled = false;
                    break;
                case "--padding":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    // --padding accepts unit suffixes through ParseSizeToBytes, while
                    // --padding-bytes below takes only a plain non-negative integer.
                    command.PaddingBytes = ParseSizeToBytes(reader.RequireValue(arg));
                    break;
                case "--padding-bytes":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.PaddingBytes = ParseNonNegativeLong(reader.RequireValue(arg), arg);
                    break;
                case "--split" or "--split-size":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.SplitPartSizeBytes = ParseSizeToBytes(reader.RequireValue(arg));
                    break;
                case "--split-bytes":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.SplitPartSizeBytes = ParseNonNegativeLong(reader.RequireValue(arg), arg);
                    break;
                case "--no-split":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    // --no-split stores 0, the same value that "--split-bytes 0" would store.
                    command.SplitPartSizeBytes = 0;
                    break;
                case "--destruction-password" or "--destroy-password":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.DestructionPassword = new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg));
                    break;
                case "--destroy-password-env" or "--destruction-password-env":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.DestructionPassword = new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg));
                    break;
                case "--destruction-password-file" or "--destroy-password-file":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.DestructionPassword = new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg));
                    break;
                case "--delete-source-contents":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    // --delete-source-contents and --keep-source-contents write the same property,
                    // so the last of them on the line wins.
                    command.DeleteSourceContentsAfterSuccess = true;
                    break;
                case "--verify-after-create":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.VerifyAfterCreate = true;
                    break;
                case "--keep-source-contents":
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Add);
                    command.DeleteSourceContentsAfterSuccess = false;
                    break;
                case "--poll-seconds":
                    // --poll-seconds is checked against the Run action rather than Add, and it
                    // must be at least 1.
                    RequireScheduleActionOption(command.Action, arg, CliScheduleAction.Run);
                    command.PollSeconds = ParsePositiveInt(reader.RequireValue(arg), arg);
                    break;
                case "--quiet":
                    command.Quiet = true;
                    break;
                case "--lang" or "--language":
                    command.Language = reader.RequireValue(arg);
                    break;
                default:
                    throw new CliParseException($"Unknown schedule option: {arg}");
            }
        }

        // Pairs are appended after any --layer entries, so layers given as ALGORITHM=KEY come
        // first in Layers.
        AppendAlgorithmKeyPairs(command.Layers, algorithms, keys);
        return command;
    }

    /// <summary>
    /// The first token after the command word is taken as the script path even if it begins with
    /// "-". For example, "script --quiet" uses "--quiet" as the path.
    /// </summary>
    private static CliCommand ParseScript(ArgumentCursor reader)
    {
        if (!reader.HasNext)
        {
            throw new CliParseException("Script path is required.");
        }

        var command = new CliScriptCommand
        {
            Path = reader.Next()
        };

        while (reader.HasNext)
        {
            var arg = reader.Next();
            switch (arg)
            {
                case "--quiet":
                    command.Quiet = true;
                    break;
                case "--language" or "--lang":
                    command.Language = reader.RequireValue(arg);
                    break;
                default:
                    throw new CliParseException($"Unknown script option: {arg}");
            }
        }

        return command;
    }

    /// <summary>
    /// The "--script" form used as a command word parses exactly like "script".
    /// </summary>
    private static CliCommand ParseScriptOption(ArgumentCursor reader)
    {
        return ParseScript(reader);
    }

    /// <summary>
    /// Collects layers in two ways: ready ALGORITHM=KEY pairs via --layer*, and separate -a and -k
    /// lists that are paired after the loop. Validation that depends on several options runs only
    /// once every option has been read.
    /// </summary>
    private static CliCommand ParseCreate(ArgumentCursor reader)
    {
        var command = new CliCreateCommand();
        var algorithms = new List<string>();
        var keys = new List<CliSecretSource>();
        while (reader.HasNext)
        {
            var arg = reader.Next();
            switch (arg)
            {
                case "--random-keys":
                    command.UseRandomLayerKeys = true;
                    break;
                case "--keys-archive":
                    command.KeysArchivePath = reader.RequireValue(arg);
                    break;
                case "--source" or "-s":
                    command.SourceFolderPath = reader.RequireValue(arg);
                    break;
                case "--output" or "-o":
                    command.OutputContainerPath = reader.RequireValue(arg);
                    break;
                case "--master":
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg));
                    break;
                case "--master-env":
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg));
                    break;
                case "--master-file":
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg));
                    break;
                case "--layer":
                    command.Layers.Add(ParseAlgorithmAndKey(reader.RequireValue(arg), CliSecretSourceKind.Direct));
                    break;
                case "--layer-env":
                    command.Layers.Add(ParseAlgorithmAndKey(reader.RequireValue(arg), CliSecretSourceKind.Env));
                    break;
                case "--layer-file":
                    command.Layers.Add(ParseAlgorithmAndKey(reader.RequireValue(arg), CliSecretSourceKind.File));
                    break;
                case "-a" or "--algorithm":
                    algorithms.Add(reader.RequireValue(arg));
                    break;
                case "-k" or "--key":
                    keys.Add(new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg)));
                    break;
                case "--key-env":
                    keys.Add(new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg)));
                    break;
                case "--key-file":
                    keys.Add(new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg)));
                    break;
                case "--compress":
                    command.CompressionEnabled = true;
                    break;
                case "--no-compress":
                    command.CompressionEnabled = false;
                    break;
                case "--padding":
                    command.PaddingBytes = ParseSizeToBytes(reader.RequireValue(arg));
                    break;
                case "--padding-bytes":
                    command.PaddingBytes = ParseNonNegativeLong(reader.RequireValue(arg), arg);
                    break;
                case "--split-size" or "--split":
                    command.SplitPartSizeBytes = ParseSizeToBytes(reader.RequireValue(arg));
                    break;
                case "--split-bytes":
                    command.SplitPartSizeBytes = ParseNonNegativeLong(reader.RequireValue(arg), arg);
                    break;
                case "--no-split":
                    command.SplitPartSizeBytes = 0;
                    break;
                case "--destruction-password" or "--destroy-password":
                    command.DestructionPassword = new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg));
                    break;
                case "--destroy-password-env" or "--destruction-password-env":
                    command.DestructionPassword = new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg));
                    break;
                case "--destruction-password-file" or "--destroy-password-file":
                    command.DestructionPassword = new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg));
                    break;
                case "--delete-source":
                    command.DeleteSourceFolderAfterSuccess = true;
                    break;
                case "--verify-after-create":
                    command.VerifyAfterCreate = true;
                    break;
                case "--quiet":
                    command.Quiet = true;
                    break;
                case "--language" or "--lang":
                    command.Language = reader.RequireValue(arg);
                    break;
                default:
                    throw new CliParseException($"Unknown create option: {arg}");
            }
        }

        // Random-key mode takes algorithms only. Any layer key, full --layer spec or destruction
        // password makes the command invalid, and a keys archive path is required.
        if (command.UseRandomLayerKeys)
        {
            if (keys.Count != 0 || command.Layers.Count != 0 || command.DestructionPassword is not null)
            {
                throw new CliParseException("--random-keys requires --algorithm without layer passwords and cannot use a destruction password.");
            }

            if (string.IsNullOrWhiteSpace(command.KeysArchivePath))
            {
                throw new CliParseException("--keys-archive is required with --random-keys.");
            }

            // Each algorithm gets a Random secret source with empty text, so layer order follows
            // the order of -a options.
            command.Layers.AddRange(algorithms.Select(id => new CliLayerSpec(id, new CliSecretSource(CliSecretSourceKind.Random, string.Empty))));
        }
        else
        {
            // Without random keys, a keys archive path is rejected, so the archive option only
            // appears together with --random-keys.
            if (command.KeysArchivePath is not null)
            {
                throw new CliParseException("--keys-archive requires --random-keys when creating a container.");
            }

            // Here -a and -k counts must match; that check is done in AppendAlgorithmKeyPairs.
            AppendAlgorithmKeyPairs(command.Layers, algorithms, keys);
        }

        return command;
    }

    /// <summary>
    /// Shared by open and verify; verifyOnly changes two rules. --output is forbidden, and one bare
    /// token is accepted as the container path.
    /// </summary>
    private static CliCommand ParseOpen(ArgumentCursor reader, bool verifyOnly = false)
    {
        var command = new CliOpenCommand { VerifyOnly = verifyOnly };
        while (reader.HasNext)
        {
            var arg = reader.Next();
            switch (arg)
            {
                case "--keys-archive":
                    command.KeysArchivePath = reader.RequireValue(arg);
                    break;
                case "--keys-archive-password":
                    command.KeysArchivePassword = new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg));
                    break;
                case "--keys-archive-password-env":
                    command.KeysArchivePassword = new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg));
                    break;
                case "--keys-archive-password-file":
                    command.KeysArchivePassword = new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg));
                    break;
                case "--container" or "-c":
                    command.ContainerPath = reader.RequireValue(arg);
                    break;
                case "-o" or "--output":
                    // The check runs before RequireValue, so "verify --output x" fails here
                    // without consuming "x".
                    if (verifyOnly)
                    {
                        throw new CliParseException("Verification does not write output files; --output is not supported.");
                    }
                    command.OutputFolderPath = reader.RequireValue(arg);
                    break;
                case "--master":
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg));
                    break;
                case "--master-env":
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg));
                    break;
                case "--master-file":
                    command.MasterPassword = new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg));
                    break;
                case "-k" or "--key":
                    // Layer keys are appended in the order given. Unlike create, open takes keys
                    // without algorithm names.
                    command.LayerKeys.Add(new CliSecretSource(CliSecretSourceKind.Direct, reader.RequireValue(arg)));
                    break;
                case "--key-env":
                    command.LayerKeys.Add(new CliSecretSource(CliSecretSourceKind.Env, reader.RequireValue(arg)));
                    break;
                case "--key-file":
                    command.LayerKeys.Add(new CliSecretSource(CliSecretSourceKind.File, reader.RequireValue(arg)));
                    break;
                case "--quiet":
                    command.Quiet = true;
                    break;
                case "--language" or "--lang":
                    command.Language = reader.RequireValue(arg);
                    break;
                default:
                    // For verify only, the first token that does not start with "-" becomes the
                    // container when none is set yet. In "verify box.lbx --master-env M",
                    // "box.lbx" is taken as the container. A second bare token is an error, and so
                    // is a bare token after --container.
                    if (verifyOnly && !arg.StartsWith("-", StringComparison.Ordinal) && command.ContainerPath is null)
                    {
                        command.ContainerPath = arg;
                    }
                    else
                    {
                        throw new CliParseException($"Unknown {(verifyOnly ? "verify" : "open")} option: {arg}");
                    }
                    break;
            }
        }

        return command;
    }

    /// <summary>
    /// Uses Peek so that the first non-global token is left unread for the command name.
    /// </summary>
    private static void ParseGlobalOptions(ArgumentCursor reader, ref string? language, ref bool quiet)
    {
        while (reader.HasNext)
        {
            var arg = reader.Peek();
            switch (arg)
            {
                // --cli is consumed and has no effect on the result.
                case "--cli":
                    reader.Next();
                    break;
                case "--quiet":
                    reader.Next();
                    quiet = true;
                    break;
                case "--language" or "--lang":
                    reader.Next();
                    // The option token was already consumed by Next, so RequireValue takes the
                    // token after it as the language, whatever that token is.
                    language = reader.RequireValue(arg);
                    break;
                default:
                    return;
            }
        }
    }

    /// <summary>
    /// A language set on the command is kept and the global one only fills a null. Quiet is ORed,
    /// so --quiet on either side turns it on.
    /// </summary>
    private static CliCommand ApplyGlobalOptions(CliCommand command, string? language, bool quiet)
    {
        command.Language ??= language;
        command.Quiet |= quiet;
        return command;
    }

    /// <summary>
    /// Pairs algorithms and keys by position: "-a A -a B -k x -k y" gives (A,x) and (B,y). Both
    /// lists empty adds nothing, and unequal counts throw.
    /// </summary>
    private static void AppendAlgorithmKeyPairs(ICollection<CliLayerSpec> target, IReadOnlyList<string> algorithms, IReadOnlyList<CliSecretSource> keys)
    {
        if (algorithms.Count == 0 && keys.Count == 0)
        {
            return;
        }

        if (algorithms.Count != keys.Count)
        {
            throw new CliParseException("--algorithm and --key/--key-env/--key-file must be provided the same number of times.");
        }

        for (var i = 0; i < algorithms.Count; i++)
        {
            target.Add(new CliLayerSpec(algorithms[i], keys[i]));
        }
    }

    /// <summary>
    /// Trimmed, lowercased action words with aliases. "run-once", "once" and "tick" all mean
    /// RunOnce, and the error message shows the normalized text.
    /// </summary>
    private static CliScheduleAction ParseScheduleAction(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            "add" or "new" or "create" => CliScheduleAction.Add,
            "list" or "ls" => CliScheduleAction.List,
            "status" or "state" => CliScheduleAction.Status,
            "run" or "start" or "watch" => CliScheduleAction.Run,
            "once" or "tick" or "run-once" => CliScheduleAction.RunOnce,
            _ => throw new CliParseException($"Unknown schedule action: {normalized}")
        };
    }

    /// <summary>
    /// Strings with an explicit offset keep it. Strings without one are taken as local time because
    /// of AssumeLocal.
    /// </summary>
    private static DateTimeOffset ParseScheduleDateTimeOffset(string value)
    {
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTimeOffset))
        {
            return dateTimeOffset;
        }

        // If DateTimeOffset parsing fails, a DateTime parse is tried. The result is wrapped with
        // the local offset for local or unspecified times, or with zero offset for UTC times.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTime))
        {
            return new DateTimeOffset(dateTime);
        }

        throw new CliParseException($"Invalid schedule start value: {value}. Use ISO format, for example 2026-06-25T23:30:00.");
    }

    /// <summary>
    /// Accepts short codes and spelled-out forms. Underscores become hyphens first, so
    /// "Every_2_Hours" matches "every-2-hours". The suffix "m" means minutes and "mo" means months.
    /// </summary>
    private static ContainerScheduleFrequency ParseScheduleFrequency(string value)
    {
        var normalized = value.Trim().ToLowerInvariant().Replace("_", "-");
        return normalized switch
        {
            "once" => ContainerScheduleFrequency.Once,
            "30m" or "every-30m" or "every-30-minutes" or "every30minutes" => ContainerScheduleFrequency.Every30Minutes,
            "1h" or "hourly" or "every-hour" or "every-1-hour" or "every1hour" => ContainerScheduleFrequency.Every1Hour,
            "2h" or "every-2-hours" or "every2hours" => ContainerScheduleFrequency.Every2Hours,
            "3h" or "every-3-hours" or "every3hours" => ContainerScheduleFrequency.Every3Hours,
            "6h" or "every-6-hours" or "every6hours" => ContainerScheduleFrequency.Every6Hours,
            "9h" or "every-9-hours" or "every9hours" => ContainerScheduleFrequency.Every9Hours,
            "12h" or "every-12-hours" or "every12hours" => ContainerScheduleFrequency.Every12Hours,
            "18h" or "every-18-hours" or "every18hours" => ContainerScheduleFrequency.Every18Hours,
            "1d" or "daily" or "every-day" or "every-1-day" => ContainerScheduleFrequency.EveryDay,
            "2d" or "every-2-days" or "every2days" => ContainerScheduleFrequency.Every2Days,
            "3d" or "every-3-days" or "every3days" => ContainerScheduleFrequency.Every3Days,
            "5d" or "every-5-days" or "every5days" => ContainerScheduleFrequency.Every5Days,
            "1w" or "weekly" or "every-week" or "every-1-week" => ContainerScheduleFrequency.EveryWeek,
            "2w" or "every-2-weeks" or "every2weeks" => ContainerScheduleFrequency.Every2Weeks,
            "1mo" or "monthly" or "every-month" or "every-1-month" => ContainerScheduleFrequency.EveryMonth,
            "2mo" or "every-2-months" or "every2months" => ContainerScheduleFrequency.Every2Months,
            "3mo" or "every-3-months" or "every3months" => ContainerScheduleFrequency.Every3Months,
            "6mo" or "every-6-months" or "every6months" or "half-year" => ContainerScheduleFrequency.Every6Months,
            "9mo" or "every-9-months" or "every9months" => ContainerScheduleFrequency.Every9Months,
            "1y" or "yearly" or "annual" or "every-year" or "every-1-year" => ContainerScheduleFrequency.EveryYear,
            _ => throw new CliParseException($"Unsupported schedule frequency: {normalized}")
        };
    }

    /// <summary>
    /// Splits "ALGORITHM=KEY" or "ALGORITHM:KEY" into a layer spec. The text after the separator is
    /// stored with the given kind.
    /// </summary>
    private static CliLayerSpec ParseAlgorithmAndKey(string value, CliSecretSourceKind kind)
    {
        // '=' takes priority and ':' is used only when no '=' exists, so "aes=pa:ss" gives
        // algorithm "aes" and key "pa:ss", and "aes:secret" gives "aes" and "secret".
        var separatorIndex = value.IndexOf('=');
        if (separatorIndex < 0)
        {
            separatorIndex = value.IndexOf(':');
        }

        // A separator at the start (empty algorithm), at the end (empty key) or missing altogether
        // is rejected with one shared message.
        if (separatorIndex <= 0 || separatorIndex == value.Length - 1)
        {
            throw new CliParseException("Layer value must use ALGORITHM=KEY, ALGORITHM=ENV, or ALGORITHM=FILE.");
        }

        // The algorithm is trimmed but the key is kept verbatim, including spaces, because spaces
        // may belong to a password.
        var algorithmId = value[..separatorIndex].Trim();
        var keyValue = value[(separatorIndex + 1)..];
        // Catches algorithms made only of whitespace, such as "  =key", which pass the index check
        // above.
        if (string.IsNullOrWhiteSpace(algorithmId))
        {
            throw new CliParseException("Layer algorithm is empty.");
        }

        if (string.IsNullOrEmpty(keyValue))
        {
            throw new CliParseException("Layer key value is empty.");
        }

        return new CliLayerSpec(algorithmId, new CliSecretSource(kind, keyValue));
    }

    /// <summary>
    /// Parses with the invariant culture; NumberStyles.Integer allows surrounding whitespace and a
    /// sign. Zero, negatives, non-numbers and values past int range all get the same message, which
    /// names the option.
    /// </summary>
    private static int ParsePositiveInt(string value, string optionName)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 1)
        {
            throw new CliParseException($"{optionName} must be a positive integer.");
        }

        return parsed;
    }

    /// <summary>
    /// Same as ParsePositiveInt but for long, and zero is allowed.
    /// </summary>
    private static long ParseNonNegativeLong(string value, string optionName)
    {
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
        {
            throw new CliParseException($"{optionName} must be a non-negative integer.");
        }

        return parsed;
    }

    /// <summary>
    /// Maps command aliases to the names used in Parse's switch. Note that "status" here means the
    /// license status, not the schedule status action. Unmatched words come back trimmed and
    /// lowercased.
    /// </summary>
    private static string NormalizeCommand(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            "-h" or "--help" or "?" => "help",
            "list-algorithms" or "profiles" => "algorithms",
            "generate-key" or "generate-keys" => "keygen",
            "deviceid" or "machine-id" or "machineid" => "device-id",
            "status" or "license-status" => "license",
            "activation" => "activate",
            "scheduled-tasks" or "scheduler" => "schedule",
            "encrypt" => "create",
            "decrypt" or "extract" => "open",
            _ => normalized
        };
    }

    /// <summary>
    /// Rejects the command when any token remains, and names only the first leftover token in the
    /// message.
    /// </summary>
    private static void ValidateNoExtraArguments(ArgumentCursor reader)
    {
        if (reader.HasNext)
        {
            throw new CliParseException($"Unexpected argument: {reader.Next()}");
        }
    }

    /// <summary>
    /// Forward-only reader over the argument list. _index only ever increases, and the one instance
    /// is shared by Parse, the global option reader and the command parser, so each token is
    /// consumed exactly once.
    /// </summary>
    private sealed class ArgumentCursor
    {
        private readonly IReadOnlyList<string> _args;
        private int _index;

        public ArgumentCursor(IReadOnlyList<string> args)
        {
            _args = args;
        }

        public bool HasNext => _index < _args.Count;

        /// <summary>
        /// Returns the current token without consuming it, and throws when the list is used up.
        /// </summary>
        public string Peek()
        {
            if (!HasNext)
            {
                throw new CliParseException("Expected argument.");
            }

            return _args[_index];
        }

        public string Next()
        {
            var value = Peek();
            _index++;
            return value;
        }

        /// <summary>
        /// Takes the next token as the option's value without checking whether it looks like an
        /// option. "--name --quiet" sets the name to "--quiet". When nothing is left, the message
        /// names the option.
        /// </summary>
        public string RequireValue(string optionName)
        {
            if (!HasNext)
            {
                throw new CliParseException($"{optionName} requires a value.");
            }

            return Next();
        }
    }
}
