/*
 * Provides the command-line mode of the program. IsCliRequest checks the first argument to decide
 * whether to run this mode at all. RunAsync attaches a console, parses the arguments into a
 * command object and dispatches on its type to a handler that returns the process exit code.
 * Passwords and keys travel as literal, environment-variable or file sources, and ResolveSecret
 * turns them into strings only when a handler needs them. Schedule commands keep a
 * password-protected tasks file plus a status file that the scheduler rewrites on every task
 * change. Script commands read a JSON list of steps, turn each into the same command objects the
 * parser produces and run them in order.
 */
using LockBox;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace AppLicensing;

internal static partial class CliProgram
{
    /// <summary>
    /// Only the first argument is checked, after trimming and lowercasing, so " KEYGEN " matches
    /// but a known verb in second position does not.
    /// </summary>
    public static bool IsCliRequest(IReadOnlyList<string> args)
    {
        // With no arguments at all the program stays out of CLI mode.
        if (args.Count == 0)
        {
            return false;
        }

        return args[0].Trim().ToLowerInvariant() switch
        {
            "--cli" or "--help" or "keygen" or "status" or "create" or "verify" or "script" or
            "-h" or "help" or "open" or
            "algorithms" or "machine-id" or "activation" or "list-algorithms" or "scheduled-tasks" or "profiles" or "deviceid" or
            "activate" or "schedule" or "--script" or "generate-key" or "generate-keys" or "device-id" or "machineid" or "scheduler" or
            "license" or "encrypt" or "decrypt" or "extract" or "license-status" => true,
            _ => false
        };
    }

    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        // Must run before anything writes to the console, because it may replace the Console
        // writers on Windows.
        ConsoleAttacher.AttachForCli();

        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from ending the process at once. The press instead cancels
        // the shared token, and the running handler ends with OperationCanceledException.
        ConsoleCancelEventHandler interruptHandler = (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += interruptHandler;

        try
        {
            // Parsing happens inside the try so that a CliParseException from the parser gets the
            // same usage output as one thrown later by a handler.
            var command = CliCommandLine.Parse(args);
            // The banner goes to standard error, which leaves standard output holding only command
            // results such as generated keys or the device ID.
            PrintEditionBanner(command.Quiet);
            // Handlers return their own exit code. The help case awaits the write and then maps it
            // to 0 so that every arm yields an int.
            return command switch
            {
                CliHelpCommand => await Console.Out.WriteAsync(CliCommandLine.HelpText).ContinueWith(_ => 0),
                CliKeygenCommand keygen => RunKeygen(keygen),
                CliDeviceIdCommand => PrintDeviceId(),
                CliLicenseCommand => PrintLicenseStatus(),
                CliActivateCommand activate => RunActivate(activate),
                CliAlgorithmsCommand => ListAlgorithms(),
                CliScheduleCommand schedule => await RunScheduleAsync(schedule, cancellation.Token),
                CliCreateCommand create => await CreateContainerAsync(create, cancellation.Token),
                CliOpenCommand { VerifyOnly: false } open => await OpenContainerAsync(open, cancellation.Token),
                CliOpenCommand { VerifyOnly: true } verify => await VerifyContainerAsync(verify, cancellation.Token),
                CliScriptCommand script => await RunScriptAsync(script, cancellation.Token),
                _ => throw new NotSupportedException(command.GetType().FullName)
            };
        }
        catch (LockBox.CliParseException exception)
        {
            // Parse and validation errors print the message, a blank line and the full help text,
            // then exit with 2.
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine();
            await Console.Error.WriteLineAsync(CliCommandLine.HelpText);
            return 2;
        }
        catch (OperationCanceledException)
        {
            // 130 follows the shell convention of 128 plus the interrupt signal number, so callers
            // can tell a Ctrl+C from a failure.
            Console.Error.WriteLine("Operation cancelled.");
            return 130;
        }
        catch (Exception exception)
        {
            // Any other failure, including a failed license check or an I/O error, prints only its
            // message and exits with 1.
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
        finally
        {
            // The handler is removed in every case because it captures the cancellation source,
            // which is disposed when this method returns.
            Console.CancelKeyPress -= interruptHandler;
        }
    }

    private static int RunKeygen(LockBox.CliKeygenCommand command)
    {
        // A Count of zero or less prints nothing and still returns success.
        for (var index = 0; index < command.Count; index++)
        {
            Console.WriteLine(LockBoxContainerService.GenerateKey());
        }

        return 0;
    }

    private static int PrintDeviceId()
    {
        Console.WriteLine(LicenseManager.DeviceId);
        return 0;
    }

    private static int PrintLicenseStatus()
    {
        // Refresh is called here instead of reading LicenseManager.Current, so the printed status
        // reflects the license file as it is now.
        var status = LicenseManager.Refresh();
        Console.WriteLine("Device ID: " + status.DeviceId);
        Console.WriteLine("Edition: " + EditionNames.EditionName(status.Edition));
        // A blank license path means no license is installed.
        Console.WriteLine("License file: " + (string.IsNullOrWhiteSpace(status.LicensePath) ? "not installed" : status.LicensePath));
        if (!string.IsNullOrWhiteSpace(status.Error))
        {
            Console.WriteLine("Last license error: " + status.Error);
        }

        return 0;
    }

    private static int RunActivate(LockBox.CliActivateCommand command)
    {
        // Without a key source this is reported as a usage error, exit code 2.
        if (command.LicenseKey is null)
        {
            throw new LockBox.CliParseException("--license, --license-env, or --license-file is required.");
        }

        // The key is resolved only at this point, so a missing environment variable or secret file
        // also surfaces as a usage error.
        var status = LicenseManager.Activate(ResolveSecret(command.LicenseKey, "license key"));
        if (!command.Quiet)
        {
            Console.WriteLine("Activated edition: " + EditionNames.EditionName(status.Edition));
            Console.WriteLine("Device ID: " + status.DeviceId);
            Console.WriteLine("License file: " + status.LicensePath);
        }
        return 0;
    }

    private static async Task<int> RunScheduleAsync(LockBox.CliScheduleCommand command, CancellationToken cancellationToken)
    {
        // Add stores a new task. Any other action than ListTasks starts the scheduler, either once
        // or in a loop according to RunOnce.
        if (command.Action == LockBox.CliScheduleAction.Add)
        {
            // Both the tasks file path and the password are required for adding a task. Validation
            // happens before any file is touched.
            var tasksFilePath = GetTasksFilePath(command);
            var password = GetTasksFilePassword(command);
            // The new task is appended to the existing list and the whole file is rewritten with
            // the same password. LoadTasks runs first, so a wrong password fails before the new
            // task is built. A missing file yields an empty list, and the file then holds only the
            // new task.
            ScheduledTasksFileService.Save(tasksFilePath, [.. LoadTasks(tasksFilePath, password), CreateScheduledTask(command)], password);
            return 0;
        }

        if (command.Action == LockBox.CliScheduleAction.ListTasks)
        {
            return ListScheduledTasks(command);
        }

        // RunOnce decides whether due tasks are run a single time or the scheduler keeps looping
        // until cancelled.
        return await RunSchedulerAsync(command, command.RunOnce, cancellationToken);
    }

    private static int ListScheduledTasks(LockBox.CliScheduleCommand command)
    {
        var tasksFilePath = GetTasksFilePath(command);
        var password = GetTasksFilePassword(command);
        // Unlike LoadTasks, this calls the file service directly without first checking that the
        // file exists.
        var tasks = ScheduledTasksFileService.Load(tasksFilePath, password, LicenseManager.Current.Edition);
        if (tasks.Count == 0)
        {
            Console.WriteLine("No scheduled tasks.");
            return 0;
        }

        Console.WriteLine("Tasks file: " + tasksFilePath);
        for (var index = 0; index < tasks.Count; index++)
        {
            // Tasks are numbered from 1 in the listing.
            PrintTask(index + 1, tasks[index]);
        }

        return 0;
    }

    private static async Task<int> RunSchedulerAsync(LockBox.CliScheduleCommand command, bool runOnce, CancellationToken cancellationToken)
    {
        // The state path falls back to one derived from the tasks path, as described in
        // GetStateFilePath.
        var statePath = GetStateFilePath(command);
        var tasksFilePath = GetTasksFilePath(command);
        var password = GetTasksFilePassword(command);
        var edition = LicenseManager.Current.Edition;
        var originalTasks = LoadTasks(tasksFilePath, password);
        var scheduler = new ContainerSchedulerService(edition);
        scheduler.LoadTasks(originalTasks);
        // The handler is attached before the run starts, so every task change during the run is
        // written to the state file. Write errors are only warned about and do not stop the
        // scheduler.
        scheduler.TaskChanged += (_, _) => SaveSchedulerState(statePath, scheduler.Tasks, command.Quiet);

        if (runOnce)
        {
            // Returns after the tasks that are due have run, which suits a single invocation from
            // an external timer.
            await scheduler.RunDueNowAndWaitAsync(cancellationToken);
        }
        else
        {
            if (!command.Quiet)
            {
                Console.WriteLine($"Scheduler started. Tasks file: {tasksFilePath}. State: {statePath}.");
            }
            // Runs until the token is cancelled, for example by Ctrl+C. The resulting
            // OperationCanceledException makes RunAsync return 130.
            await scheduler.RunSchedulerLoopAsync(cancellationToken);
        }

        return 0;
    }

    private static LockBox.CreateContainerRequest BuildCreateRequest(LockBox.CliCreateCommand command)
    {
        // Each missing required option raises a usage error naming the option, so RunAsync prints
        // help and exits with 2.
        if (string.IsNullOrWhiteSpace(command.SourceFolderPath))
            throw new LockBox.CliParseException("--source is required.");
        if (string.IsNullOrWhiteSpace(command.OutputContainerPath))
            throw new LockBox.CliParseException("--output is required.");
        if (command.MasterPassword is null)
            throw new LockBox.CliParseException("--master, --master-env, or --master-file is required.");
        if (command.Layers.Count == 0)
            throw new LockBox.CliParseException("At least one encryption layer is required.");
        // Random layer keys need an archive path to store the generated keys, allow no destruction
        // password, and require every layer key to be of kind Prompt. That is the placeholder that
        // script parsing and schedule creation put in for random-key layers.
        if (command.UseRandomLayerKeys
            && (string.IsNullOrWhiteSpace(command.KeysArchivePath)
                || command.DestructionPassword is not null
                || command.Layers.Any(layer => layer.Key.Kind != LockBox.CliSecretSourceKind.Prompt)))
            throw new LockBox.CliParseException("Random keys require an archive path and algorithms without passwords; destruction is not supported.");
        // An archive path without random keys is rejected as well, so the two options always come
        // together.
        if (!command.UseRandomLayerKeys && command.KeysArchivePath is not null)
            throw new LockBox.CliParseException("A key archive requires --random-keys.");

        // The secrets are resolved here, so the request carries plain strings rather than sources.
        return new LockBox.CreateContainerRequest
        {
            SourceFolderPath = command.SourceFolderPath,
            OutputContainerPath = command.OutputContainerPath,
            MasterPassword = ResolveSecret(command.MasterPassword, "master password"),
            UseRandomLayerKeys = command.UseRandomLayerKeys,
            KeySetId = command.UseRandomLayerKeys ? Guid.NewGuid() : Guid.Empty,
            Layers = command.Layers.Select((layer, index) => CreateLayerRequest(command, layer, index)).ToList(),
            CompressionEnabled = command.CompressionEnabled,
            PaddingBytes = command.PaddingBytes,
            SplitPartSizeBytes = command.SplitPartSizeBytes,
            DestructionPassword = command.DestructionPassword is null ? null : ResolveSecret(command.DestructionPassword, "destruction password"),
            DeleteSourceFolderAfterSuccess = !command.UseRandomLayerKeys && command.DeleteSourceFolderAfterSuccess,
            VerifyAfterCreate = command.VerifyAfterCreate || command.UseRandomLayerKeys && command.DeleteSourceFolderAfterSuccess,
            LicenseEdition = LicenseManager.Current.Edition
        };
    }

    /// <summary>
    /// Converts the schedule options into a create command and runs it through the same validation
    /// as a direct create. The stored task therefore holds a fully built request, with its secrets
    /// already resolved to strings.
    /// </summary>
    private static ScheduledContainerTaskDefinition CreateScheduledTask(LockBox.CliScheduleCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.TaskName))
            throw new LockBox.CliParseException("--name is required for schedule add.");
        if (command.StartAt is null)
            throw new LockBox.CliParseException("--start is required for schedule add.");
        // DeleteSourceFolderAfterSuccess is always false for scheduled creates. Clearing the
        // source is governed separately by the task's DeleteSourceContentsAfterSuccess.
        var createCommand = new LockBox.CliCreateCommand()
        {
            SourceFolderPath = command.SourceFolderPath,
            OutputContainerPath = command.OutputContainerPath,
            MasterPassword = command.MasterPassword,
            CompressionEnabled = command.CompressionEnabled,
            PaddingBytes = command.PaddingBytes,
            SplitPartSizeBytes = command.SplitPartSizeBytes,
            DestructionPassword = command.DestructionPassword,
            DeleteSourceFolderAfterSuccess = false,
            VerifyAfterCreate = command.VerifyAfterCreate
        };
        createCommand.Layers.AddRange(command.Layers);
        var request = BuildCreateRequest(createCommand);
        // CheckLicense warns about every limit the request exceeds. The task is then refused as a
        // whole, and RunAsync reports the failure with exit code 1.
        if (!CheckLicense(request))
            throw new LicenseCheckFailedException();
        return new ScheduledContainerTaskDefinition
        {
            Name = command.TaskName,
            Frequency = command.Frequency,
            StartAt = command.StartAt.Value,
            Request = request,
            DeleteSourceContentsAfterSuccess = command.DeleteSourceContentsAfterSuccess
        };
    }

    private static string GetTasksFilePath(LockBox.CliScheduleCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.TasksFilePath))
        {
            throw new LockBox.CliParseException("--tasks is required.");
        }

        return command.TasksFilePath;
    }

    /// <summary>
    /// An explicit --state path wins. Otherwise the tasks path gets its extension replaced, so
    /// "jobs.json" becomes "jobs.status.json".
    /// </summary>
    private static string GetStateFilePath(LockBox.CliScheduleCommand command)
    {
        if (!string.IsNullOrWhiteSpace(command.StateFilePath)) return command.StateFilePath;
        if (string.IsNullOrWhiteSpace(command.TasksFilePath))
            throw new LockBox.CliParseException("--state is required when --tasks is not provided.");
        return System.IO.Path.ChangeExtension(command.TasksFilePath, ".status.json");
    }

    private static string GetTasksFilePassword(LockBox.CliScheduleCommand command)
    {
        if (command.FilePassword is null)
            throw new LockBox.CliParseException("--password, --password-env, or --password-file is required.");
        // The tasks file password uses the same literal, environment or file sources as every
        // other secret.
        return ResolveSecret(command.FilePassword, "scheduled tasks file password");
    }

    private static IReadOnlyList<ScheduledContainerTaskDefinition> LoadTasks(string filePath, string password)
    {
        // A tasks file that does not exist yet is treated as an empty task list, so the first
        // schedule add can create it.
        if (!File.Exists(filePath)) return [];
        return ScheduledTasksFileService.Load(filePath, password, LicenseManager.Current.Edition);
    }

    /// <summary>
    /// Called from the scheduler's TaskChanged event. Any save error is caught and shown as a
    /// warning unless quiet, so a status write failure cannot end a scheduler run.
    /// </summary>
    private static void SaveSchedulerState(string filePath, IReadOnlyList<ScheduledContainerTaskSnapshot> tasks, bool quiet)
    {
        try
        {
            SnapshotStorage.Save(filePath, tasks);
        }
        catch (Exception exception)
        {
            if (!quiet) Warn("Could not save scheduler status: " + exception.Message);
        }
    }

    /// <summary>
    /// A task counts as running if either its IsRunning flag or its State says so. Any state other
    /// than Running or Failed is shown as OK.
    /// </summary>
    private static string GetStatusLabel(ScheduledContainerTaskSnapshot task)
        => task.IsRunning || task.State == ScheduledContainerTaskState.Running
            ? "[RUNNING]"
            : task.State == ScheduledContainerTaskState.Failed
            ? "[FAILED]"
            : "[OK]";

    private static string GetFrequencyLabel(ContainerScheduleFrequency frequency)
        => Localization.Translate(ContainerSchedulerService.FrequencyLocalizationKey(frequency));

    /// <summary>
    /// Compares a request with the current license policy and returns false if any limit is
    /// exceeded. Every check runs, without stopping at the first failure, so the user sees a
    /// warning for each violation at once.
    /// </summary>
    private static bool CheckLicense(LockBox.CreateContainerRequest request)
    {
        var policy = LicenseManager.Current.Policy;
        var ok = true;
        // Example: with a policy maximum of 2 layers, a three-layer request triggers the
        // layer-count warning.
        if (request.Layers.Count > policy.MaxEncryptionLayers)
        {
            Warn(Localization.Translate("LicenseRestrictionLayerCount", policy.MaxEncryptionLayers, EditionNames.EditionName(policy.Edition)));
            ok = false;
        }

        if (request.CompressionEnabled && !policy.AllowsCompression)
        {
            Warn(Localization.Translate("LicenseRestrictionCompression", EditionNames.EditionName(policy.Edition)));
            ok = false;
        }

        // Padding and splitting count as used only when their byte value is above zero.
        if (request.PaddingBytes > 0 && !policy.AllowsCryptoPadding)
        {
            Warn(Localization.Translate("LicenseRestrictionPadding", EditionNames.EditionName(policy.Edition)));
            ok = false;
        }

        if (request.SplitPartSizeBytes > 0 && !policy.AllowsContainerSplitting)
        {
            Warn(Localization.Translate("LicenseRestrictionContainerSplit", EditionNames.EditionName(policy.Edition)));
            ok = false;
        }

        if (!string.IsNullOrWhiteSpace(request.DestructionPassword) && !policy.AllowsContainerDestruction)
        {
            Warn(Localization.Translate("LicenseRestrictionContainerDestruction", EditionNames.EditionName(policy.Edition)));
            ok = false;
        }

        foreach (var layer in request.Layers)
        {
            var profile = CryptoProfiles.GetById(layer.AlgorithmId);
            // Editions are compared by order, so each layer's algorithm needs an edition at least
            // as high as its profile's minimum.
            if (policy.Edition < profile.MinimumEdition)
            {
                Warn(Localization.Translate("LicenseRestrictionAlgorithm", profile.DisplayName, EditionNames.EditionName(policy.Edition)));
                ok = false;
            }
        }

        return ok;
    }

    /// <summary>
    /// Turns a secret source into its value. Literal returns the text as given, Environment reads
    /// the named variable, and File reads the named file. Any other kind, including Prompt, is a
    /// usage error. The description only names the secret in error messages.
    /// </summary>
    private static string ResolveSecret(LockBox.CliSecretSource source, string description)
    {
        return source.Kind switch
        {
            LockBox.CliSecretSourceKind.Literal => source.Value,
            LockBox.CliSecretSourceKind.Environment => Environment.GetEnvironmentVariable(source.Value)
                ?? throw new LockBox.CliParseException("Environment variable for " + description + " is not set: " + source.Value),
            LockBox.CliSecretSourceKind.File => ReadSecretFile(source.Value, description),
            _ => throw new LockBox.CliParseException("Unsupported secret source for " + description + ".")
        };
    }

    private static string ReadSecretFile(string path, string description)
    {
        if (!File.Exists(path))
        {
            throw new LockBox.CliParseException("Secret file for " + description + " does not exist: " + path);
        }

        // Only trailing CR and LF characters are removed, so "secret\r\n" becomes "secret" while
        // trailing spaces and leading whitespace are kept.
        return File.ReadAllText(path, System.Text.Encoding.UTF8).TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Quiet mode suppresses both the edition line and any license warning.
    /// </summary>
    private static void PrintEditionBanner(bool quiet)
    {
        if (quiet)
        {
            return;
        }

        var current = LicenseManager.Current;
        Console.Error.WriteLine("Edition: " + EditionNames.EditionName(current.Edition));
        if (!string.IsNullOrWhiteSpace(current.Error))
        {
            // A license error recorded by LicenseManager is shown as a warning but does not stop
            // the command.
            Warn(current.Error!);
        }
    }

    private static void Warn(string message)
        => Console.Error.WriteLine("WARNING: " + message);

    private static string GetExecutableName()
        => OperatingSystem.IsWindows() ? "LockBox.Cli.exe" : "LockBox.Cli";

    private sealed class LicenseCheckFailedException : Exception;

    /// <summary>
    /// Gives CLI runs a usable console on Windows. It first tries the parent process's console and
    /// creates a new one only if neither standard output nor standard error has a valid handle
    /// afterwards. It does nothing on other platforms.
    /// </summary>
    private static class ConsoleAttacher
    {
        /// <summary>
        /// uint.MaxValue is the ATTACH_PARENT_PROCESS value that AttachConsole accepts for the
        /// parent's console.
        /// </summary>
        private const uint AttachParentProcess = uint.MaxValue;
        private const int StdOutputHandle = -11;
        private const int StdErrorHandle = -12;
        /// <summary>
        /// GetStdHandle returns INVALID_HANDLE_VALUE (-1) on error and zero when no handle is set.
        /// IsValidHandle rejects both.
        /// </summary>
        private static readonly IntPtr InvalidHandleValue = new(-1);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int handleId);
        public static void AttachForCli()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;
            // The result is ignored. If attaching fails, the handle checks below decide whether a
            // new console is allocated.
            AttachConsole(AttachParentProcess);
            if (!IsValidHandle(StdOutputHandle) && !IsValidHandle(StdErrorHandle))
                AllocConsole();
            // Console writers created before the attach may not point at the new handles, so they
            // are rebuilt.
            ResetWriters();
        }

        private static bool IsValidHandle(int handleId)
        {
            var handle = GetStdHandle(handleId);
            return handle != IntPtr.Zero && handle != InvalidHandleValue;
        }

        private static void ResetWriters()
        {
            try
            {
                // Redirected streams such as pipes or files are left alone. Otherwise the writers
                // use UTF-8 without a byte-order mark and flush on every write, so output appears
                // at once in the attached console.
                if (!Console.IsOutputRedirected && IsValidHandle(StdOutputHandle))
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                if (!Console.IsErrorRedirected && IsValidHandle(StdErrorHandle))
                    Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            }
            catch { }
        }
    }

    private static async Task<int> RunScriptAsync(LockBox.CliScriptCommand command, CancellationToken cancellationToken)
    {
        var script = LoadScript(command.FilePath);
        // A script without stopOnError stops at the first failing step.
        var stopOnError = script.StopOnError ?? true;
        for (var index = 0; index < script.Commands.Count; index++)
        {
            var step = script.Commands[index];
            LockBox.CliCommand parsed;
            try
            {
                // Steps are parsed one at a time, so earlier steps have already run when a later
                // step turns out to be malformed.
                parsed = ParseScriptCommand(step);
            }
            catch (Exception exception)
            {
                // With stopOnError, the failure becomes a CliParseException carrying the 1-based
                // step number, so RunAsync prints help and exits with 2. Otherwise the step is
                // skipped with a warning.
                if (stopOnError)
                    throw new LockBox.CliParseException($"Script step {index + 1} failed: {exception.Message}");
                Warn($"Script step {index + 1} skipped: {exception.Message}");
                continue;
            }

            switch (parsed)
            {
                // These steps are not wrapped in a try, so their exceptions end the script
                // whatever stopOnError says. Their return codes are ignored.
                case LockBox.CliKeygenCommand keygen:
                    RunKeygen(keygen);
                    break;
                case LockBox.CliDeviceIdCommand:
                    PrintDeviceId();
                    break;
                case LockBox.CliLicenseCommand:
                    PrintLicenseStatus();
                    break;
                case LockBox.CliActivateCommand activate:
                    RunActivate(activate);
                    break;
                case LockBox.CliAlgorithmsCommand:
                    ListAlgorithms();
                    break;
                case LockBox.CliCreateCommand create:
                    // Container steps follow stopOnError. Cancellation is also caught here, so
                    // with stopOnError false a Ctrl+C during one step skips it and the script goes
                    // on.
                    try { await CreateContainerAsync(create, cancellationToken); }
                    catch (Exception exception) when (stopOnError)
                    {
                        throw new LockBox.CliParseException($"Script step {index + 1} failed: {exception.Message}");
                    }
                    catch (Exception exception)
                    {
                        Warn($"Script step {index + 1} skipped: {exception.Message}");
                    }
                    break;
                case LockBox.CliOpenCommand { VerifyOnly: false } open:
                    try { await OpenContainerAsync(open, cancellationToken); }
                    catch (Exception exception) when (stopOnError)
                    {
                        throw new LockBox.CliParseException($"Script step {index + 1} failed: {exception.Message}");
                    }
                    catch (Exception exception)
                    {
                        Warn($"Script step {index + 1} skipped: {exception.Message}");
                    }
                    break;
                case LockBox.CliOpenCommand { VerifyOnly: true } verify:
                    try { await VerifyContainerAsync(verify, cancellationToken); }
                    catch (Exception exception) when (stopOnError)
                    {
                        throw new LockBox.CliParseException($"Script step {index + 1} failed: {exception.Message}");
                    }
                    catch (Exception exception)
                    {
                        Warn($"Script step {index + 1} skipped: {exception.Message}");
                    }
                    break;
                default:
                    throw new NotSupportedException(parsed.GetType().FullName);
            }
        }

        // The script reports success even when steps were skipped with warnings.
        return 0;
    }

    private static ScriptFile LoadScript(string filePath)
    {
        var json = File.ReadAllText(filePath, Encoding.UTF8);
        // Property names match case-insensitively, and comments and trailing commas are accepted.
        // Malformed JSON still throws a JsonException, which RunAsync reports with exit code 1.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        // A file holding only the JSON literal null deserializes to null and is reported as
        // invalid.
        return JsonSerializer.Deserialize<ScriptFile>(json, options)
            ?? throw new LockBox.CliParseException("Script file is empty or invalid.");
    }

    private static LockBox.CliCommand ParseScriptCommand(ScriptCommand step)
    {
        // Command takes precedence over Action. Names are matched after trimming and lowercasing,
        // and several aliases map to the same command type.
        return (step.Command ?? step.Action ?? "").Trim().ToLowerInvariant() switch
        {
            "create" or "encrypt" => CreateCreateCommand(step),
            "decrypt" or "extract" or "open" => CreateOpenCommand(step),
            "verify" => CreateOpenCommand(step),
            "keygen" or "generate-key" or "generate-keys" => new LockBox.CliKeygenCommand { Count = step.Count ?? 1 },
            "algorithms" or "list-algorithms" => new LockBox.CliAlgorithmsCommand(),
            "machine-id" or "device-id" or "machineid" or "deviceid" => new LockBox.CliDeviceIdCommand(),
            "status" or "license" or "license-status" => new LockBox.CliLicenseCommand(),
            "activation" or "activate" => CreateActivateCommand(step),
            _ => throw new LockBox.CliParseException("Unknown script command: " + (step.Command ?? step.Action))
        };
    }

    private static LockBox.CliActivateCommand CreateActivateCommand(ScriptCommand step)
    {
        return new LockBox.CliActivateCommand
        {
            LicenseKey = CreateSecretSource(step.LicenseKey, step.LicenseKeyEnv, step.LicenseKeyFile)
                ?? throw new LockBox.CliParseException("Script license key source is required.")
        };
    }

    private static LockBox.CliCreateCommand CreateCreateCommand(ScriptCommand step)
    {
        // A non-blank Split wins over SplitSize. Either is used only when SplitPartSizeBytes is
        // not given, because the numeric byte fields take precedence over the size strings.
        var split = string.IsNullOrWhiteSpace(step.Split) ? step.SplitSize : step.Split;
        var command = new LockBox.CliCreateCommand
        {
            SourceFolderPath = step.Source ?? step.SourceFolder ?? step.SourceFolderPath,
            OutputContainerPath = step.Output ?? step.Container ?? step.OutputContainerPath,
            MasterPassword = CreateSecretSource(step.MasterPassword, step.MasterPasswordEnv, step.MasterPasswordFile),
            CompressionEnabled = step.Compression ?? step.Compress ?? false,
            PaddingBytes = step.PaddingBytes ?? (string.IsNullOrWhiteSpace(step.Padding) ? 0 : LockBox.CliCommandLine.ParseSizeToBytes(step.Padding)),
            SplitPartSizeBytes = step.SplitPartSizeBytes ?? (string.IsNullOrWhiteSpace(split) ? 0 : LockBox.CliCommandLine.ParseSizeToBytes(split)),
            DestructionPassword = CreateSecretSource(step.DestructionPassword, step.DestructionPasswordEnv, step.DestructionPasswordFile)
                ?? CreateSecretSource(step.DestroyPassword, step.DestroyPasswordEnv, step.DestroyPasswordFile),
            DeleteSourceFolderAfterSuccess = step.DeleteSource ?? step.DeleteSourceFolderAfterSuccess ?? false,
            VerifyAfterCreate = step.VerifyAfterCreate ?? false,
            UseRandomLayerKeys = step.RandomKeys ?? false,
            KeysArchivePath = step.KeysArchive
        };

        // Layers come from two sources that are both added: the Layers objects first, then the
        // parallel Algorithms and key arrays below.
        foreach (var layer in step.Layers)
        {
            var algorithm = layer.Algorithm ?? layer.AlgorithmId;
            if (string.IsNullOrWhiteSpace(algorithm))
            {
                throw new LockBox.CliParseException("Script layer algorithm is required.");
            }

            var key = CreateSecretSource(layer.Key, layer.KeyEnv, layer.KeyFile);
            // With random keys, each layer gets a Prompt source with an empty value.
            // BuildCreateRequest requires exactly that kind for random keys, and a layer that
            // supplies its own key is rejected.
            if (command.UseRandomLayerKeys && key is not null)
                throw new LockBox.CliParseException("Do not provide layer passwords with randomKeys.");
            command.Layers.Add(new LockBox.CliLayerSpec(algorithm, command.UseRandomLayerKeys
                ? new LockBox.CliSecretSource(LockBox.CliSecretSourceKind.Prompt, "")
                : key
                ?? throw new LockBox.CliParseException("Script layer key source is required for " + algorithm + ".")));
        }

        if (step.Algorithms.Count > 0 || step.Keys.Count > 0 || step.KeyEnvs.Count > 0 || step.KeyFiles.Count > 0)
        {
            var keys = CollectLayerKeys(step);
            // With random keys no key arrays may be given. Otherwise the combined key count must
            // equal the algorithm count. Example: Algorithms [A, B, C] with Keys [k1], KeyEnvs [E]
            // and KeyFiles [f] gives A the literal k1, B the variable E and C the file f.
            if ((command.UseRandomLayerKeys ? keys.Count != 0 : step.Algorithms.Count != keys.Count))
            {
                throw new LockBox.CliParseException("Script algorithms and keys/keyEnvs/keyFiles arrays must have the same total length.");
            }

            for (var index = 0; index < step.Algorithms.Count; index++)
            {
                command.Layers.Add(new LockBox.CliLayerSpec(step.Algorithms[index], command.UseRandomLayerKeys
                    ? new LockBox.CliSecretSource(LockBox.CliSecretSourceKind.Prompt, "")
                    : keys[index]));
            }
        }

        return command;
    }

    private static LockBox.CliOpenCommand CreateOpenCommand(ScriptCommand step)
    {
        var command = new LockBox.CliOpenCommand
        {
            VerifyOnly = string.Equals((step.Command ?? step.Action)?.Trim(), "verify", StringComparison.OrdinalIgnoreCase),
            ContainerPath = step.Container ?? step.ContainerPath,
            OutputFolderPath = step.Output ?? step.OutputFolder ?? step.OutputFolderPath,
            MasterPassword = CreateSecretSource(step.MasterPassword, step.MasterPasswordEnv, step.MasterPasswordFile),
            KeysArchivePath = step.KeysArchive,
            KeysArchivePassword = CreateSecretSource(step.KeysArchivePassword, step.KeysArchivePasswordEnv, step.KeysArchivePasswordFile)
        };
        // Layer keys keep the order set by CollectLayerKeys: literals, then environment names,
        // then file paths.
        command.LayerKeys.AddRange(CollectLayerKeys(step));
        return command;
    }

    /// <summary>
    /// Concatenates the three key arrays in a fixed order, all literals first, then environment
    /// names, then files. Position in the result therefore depends on this order, not on how the
    /// fields appear in the JSON.
    /// </summary>
    private static List<LockBox.CliSecretSource> CollectLayerKeys(ScriptCommand step)
    {
        var layerKeys = new List<LockBox.CliSecretSource>();
        layerKeys.AddRange(step.Keys.Select(key => new LockBox.CliSecretSource(LockBox.CliSecretSourceKind.Literal, key)));
        layerKeys.AddRange(step.KeyEnvs.Select(key => new LockBox.CliSecretSource(LockBox.CliSecretSourceKind.Environment, key)));
        layerKeys.AddRange(step.KeyFiles.Select(key => new LockBox.CliSecretSource(LockBox.CliSecretSourceKind.File, key)));
        return layerKeys;
    }

    /// <summary>
    /// Picks the first given source in order: literal, then environment variable, then file. It
    /// returns null when none is set, which lets callers apply their own fallback or error.
    /// </summary>
    private static LockBox.CliSecretSource? CreateSecretSource(string? value, string? environmentName, string? filePath)
    {
        // The literal check uses IsNullOrEmpty, so a whitespace-only literal such as " " is
        // accepted as a password. Environment names and file paths must contain non-whitespace
        // characters.
        if (!string.IsNullOrEmpty(value))
        {
            return new LockBox.CliSecretSource(LockBox.CliSecretSourceKind.Literal, value);
        }

        if (!string.IsNullOrWhiteSpace(environmentName))
        {
            return new LockBox.CliSecretSource(LockBox.CliSecretSourceKind.Environment, environmentName);
        }

        if (!string.IsNullOrWhiteSpace(filePath))
        {
            return new LockBox.CliSecretSource(LockBox.CliSecretSourceKind.File, filePath);
        }

        return null;
    }

    private sealed partial class ContainerProgressReporter : IProgress<LockBox.ContainerProgress>
    {
        private int lastPercent = -1;
    }

    /// <summary>
    /// JSON shape of a script file. Commands run in list order, and a missing stopOnError is
    /// treated as true.
    /// </summary>
    private sealed class ScriptFile
    {
        public string? Language { get; set; }
        public bool? StopOnError { get; set; }
        public List<ScriptCommand> Commands { get; set; } = new();
    }

    /// <summary>
    /// One script step. Several properties are aliases for the same option, and the builders above
    /// set the order in which they are tried.
    /// </summary>
    private sealed class ScriptCommand
    {
        public string? Command { get; set; }
        public string? Action { get; set; }
        public bool? Quiet { get; set; }
        public int? Count { get; set; }
        public string? Source { get; set; }
        public string? SourceFolder { get; set; }
        public string? SourceFolderPath { get; set; }
        public string? Output { get; set; }
        public string? OutputContainerPath { get; set; }
        public string? OutputFolder { get; set; }
        public string? OutputFolderPath { get; set; }
        public string? Container { get; set; }
        public string? ContainerPath { get; set; }
        public string? MasterPassword { get; set; }
        public string? MasterPasswordEnv { get; set; }
        public string? MasterPasswordFile { get; set; }
        public string? LicenseKey { get; set; }
        public string? LicenseKeyEnv { get; set; }
        public string? LicenseKeyFile { get; set; }
        public bool? Compression { get; set; }
        public bool? Compress { get; set; }
        public string? Padding { get; set; }
        public long? PaddingBytes { get; set; }
        public string? Split { get; set; }
        public string? SplitSize { get; set; }
        public long? SplitPartSizeBytes { get; set; }
        public string? DestructionPassword { get; set; }
        public string? DestructionPasswordEnv { get; set; }
        public string? DestructionPasswordFile { get; set; }
        public string? DestroyPassword { get; set; }
        public string? DestroyPasswordEnv { get; set; }
        public string? DestroyPasswordFile { get; set; }
        public bool? DeleteSource { get; set; }
        public bool? DeleteSourceFolderAfterSuccess { get; set; }
        public bool? VerifyAfterCreate { get; set; }
        public bool? RandomKeys { get; set; }
        public string? KeysArchive { get; set; }
        public string? KeysArchivePassword { get; set; }
        public string? KeysArchivePasswordEnv { get; set; }
        public string? KeysArchivePasswordFile { get; set; }
        /// <summary>
        /// The list properties start out empty, so builders can read their Count without null
        /// checks when the JSON leaves them out.
        /// </summary>
        public List<ScriptLayer> Layers { get; set; } = new();
        public List<string> Algorithms { get; set; } = new();
        public List<string> Keys { get; set; } = new();
        public List<string> KeyEnvs { get; set; } = new();
        public List<string> KeyFiles { get; set; } = new();
    }

    /// <summary>
    /// One entry in a step's layers list. Algorithm takes precedence over AlgorithmId, and the key
    /// follows the literal, environment, file precedence.
    /// </summary>
    private sealed class ScriptLayer
    {
        public string? Algorithm { get; set; }
        public string? AlgorithmId { get; set; }
        public string? Key { get; set; }
        public string? KeyEnv { get; set; }
        public string? KeyFile { get; set; }
    }
}
