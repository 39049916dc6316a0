/*
 * Runs the command-line mode of LockBox. It decides whether the arguments ask for it, parses them,
 * sends each command kind to its handler, and maps the outcome to exit codes: 0 success, 1 runtime
 * error, 2 usage error, 3 edition restriction. Handlers turn parsed commands into requests for
 * LockBoxContainerService, ContainerSchedulerService or AppLicenseManager, resolving each secret
 * through ResolveSecret. JSON scripts are read into private step classes and turned into the same
 * command objects the parser yields, then run through the same handlers. On Windows the process
 * first attaches to the parent console, or creates one, so that output has somewhere to go.
 */
using AppLicensing;

using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace LockBox;

/// <summary>
/// All state is per call except the console streams, the localization language and the license
/// state, which every handler reads from the shared static services.
/// </summary>
internal static class CliRunner
{
    /// <summary>
    /// Only the first argument is inspected: it is trimmed and lower-cased, then matched against a
    /// fixed set of command words and aliases, so " Create " counts as a CLI request while an empty
    /// argument list never does.
    /// </summary>
    public static bool IsCliRequest(IReadOnlyList<string> args)
    {
        if (args.Count == 0)
        {
            return false;
        }

        return args[0].Trim().ToLowerInvariant() switch
        {
            "--cli" or "--help" or "keygen" or "status" or "create" or "script" or "-h" or "help" or "open" or "algorithms" or "machine-id" or "activation" or "list-algorithms" or "scheduled-tasks" or "profiles" or "deviceid" or "activate" or "schedule" or "--script" or "generate-key" or "generate-keys" or "device-id" or "machineid" or "scheduler" or "license" or "encrypt" or "decrypt" or "extract" or "license-status" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Entry point for CLI mode; the returned integer is the process exit code. Usage errors become
    /// 2, cancellation and unexpected exceptions become 1, and edition failures come back as 3 from
    /// the handlers themselves.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        // Console attachment runs before any other step, because on Windows nothing written before
        // it would reach the caller's terminal.
        CliConsole.AttachForCli();
        // Initialization comes before parsing, so a --language value from the command line can
        // override the default; the override uses persist: false and does not outlive the process.
        Localization.Initialize();

        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel keeps the runtime from killing the process on Ctrl+C; the token is
        // cancelled instead, so running operations stop through OperationCanceledException and end
        // with exit code 1.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        try
        {
            var command = CliCommandLine.Parse(args);
            if (!string.IsNullOrWhiteSpace(command.Language))
            {
                Localization.SetLanguage(command.Language!, persist: false);
            }

            // Recovery of interrupted operations is started before any command runs. The command
            // waits only when interrupted operations were found; in that case it waits for their
            // cleanup first, so it does not compete with files still being cleaned up.
            var recovery = OperationRecoveryService.StartBackgroundRecovery();
            if (recovery.InterruptedOperationCount > 0)
            {
                Console.Error.WriteLine(Localization.Translate("InterruptedOperationTitle"));
                Console.Error.WriteLine(Localization.Translate("InterruptedOperationMessage"));
                await recovery.CleanupTask;
            }

            // Verify reuses CliOpenCommand, since it needs the same container, master password and
            // layer key options; any unknown kind falls back to help with exit code 0.
            return command.Kind switch
            {
                CliCommandKind.Help => PrintHelp(),
                CliCommandKind.Algorithms => PrintAlgorithms(),
                CliCommandKind.Keygen => RunKeygen((CliKeygenCommand)command),
                CliCommandKind.DeviceId => PrintDeviceId(),
                CliCommandKind.License => PrintLicense(),
                CliCommandKind.Activate => RunActivate((CliActivateCommand)command),
                CliCommandKind.Schedule => await RunScheduleAsync((CliScheduleCommand)command, cancellation.Token),
                CliCommandKind.Create => await RunCreateAsync((CliCreateCommand)command, cancellation.Token),
                CliCommandKind.Open => await RunOpenAsync((CliOpenCommand)command, cancellation.Token),
                CliCommandKind.Verify => await RunVerifyAsync((CliOpenCommand)command, cancellation.Token),
                CliCommandKind.Script => await RunScriptAsync((CliScriptCommand)command, cancellation.Token),
                _ => PrintHelp(),
            };
        }
        catch (CliParseException ex)
        {
            // The parse message is followed by the full help text on standard output, while the
            // message itself goes to standard error.
            Console.Error.WriteLine("Usage error: " + ex.Message);
            Console.Error.WriteLine();
            PrintHelp();
            return 2;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Operation cancelled.");
            return 1;
        }
        catch (ContainerDestructionTriggeredException ex)
        {
            // A triggered destruction password is reported as success (exit 0) with only the
            // exception message, so the outcome looks like an ordinary completed run.
            Console.Error.WriteLine(ex.Message);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Prints the help text to standard output and returns exit code 0, the code also used for
    /// unknown command kinds.
    /// </summary>
    private static int PrintHelp()
    {
        // The executable name and example block both depend on the OS, so the help shows commands
        // that can be pasted into the local shell.
        var exe = ExecutableName();
        var examples = HelpExamples(exe);

        Console.WriteLine($"""
LockBox CLI

Usage:
  {exe} <command> [options]
  {exe} --cli <command> [options]

Commands:
  help                       Show this help.
  device-id                  Print the current PC device ID used for license issue.
  license                    Print the active edition, device ID, and license file status.
  activate                   Activate CLI on this PC.
  algorithms                 Print supported encryption algorithms and required editions.
  keygen                     Generate random layer keys.
  create                     Create an encrypted .lbx container.
  open                       Extract an encrypted .lbx container.
  verify                     Check that a container opens with the given passwords, without writing files.
  schedule                   Manage and run scheduled container tasks. Max only.
  script                     Run a JSON automation script.

Global options:
  --cli                      Compatibility marker; optional in the CLI-only build.
  --quiet                    Print only essential output.
  --language, --lang <code>  Accepted for script compatibility. CLI output is English-only.
  --help, -h, help           Show this help.

Activation options:
  activate --license <key>   Activate using an inline license key.
  activate --license-env <ENV>
                             Activate using a license key from an environment variable.
  activate --license-file <path>
                             Activate using a UTF-8 text file with the license key.

License storage:
  Windows: ProgramData/Public Documents first, then the current user's AppData.
  Linux: $XDG_CONFIG_HOME/lockbox/.lockbox.license, then ~/.config/lockbox/.lockbox.license.

Key generation:
  keygen --count <n>, -n <n> Generate n random keys. Default: 1.

Create options:
  --source, -s <folder>       Folder to pack and encrypt.
  --output, -o <file>         Output .lbx container path.
  --master <value>            Master password directly in command line.
  --master-env <name>         Read master password from an environment variable.
  --master-file <path>        Read master password from a UTF-8 text file.
  --layer <ALG=KEY>           Add an encryption layer with an inline key.
  --layer-env <ALG=ENV>       Add an encryption layer whose key is read from an environment variable.
  --layer-file <ALG=FILE>     Add an encryption layer whose key is read from a UTF-8 text file.
  --algorithm, -a <id>        Alternative form: repeat with --key, --key-env, or --key-file.
  --compress                  Enable archive compression before encryption.
  --padding <size>            Add encrypted random padding, for example 256MB or 2GB.
  --padding-bytes <bytes>     Same as --padding but in raw bytes.
  --split <size>              Split the container into .lbx, .lbx1, .lbx2... parts. Pro and Max only.
  --split-bytes <bytes>       Same as --split but in raw bytes.
  --no-split                  Disable splitting if an earlier option enabled it.
  --destruction-password <value>
                             Add a Max-only destruction password. If this password is
                             entered later as the master password, LockBox overwrites
                             the container immediately without confirmation.
  --destruction-password-env <ENV>
                             Read the destruction password from an environment variable.
  --destruction-password-file <path>
                             Read the destruction password from a UTF-8 text file.
  --delete-source             Delete the source folder only after a successful container creation.
  --verify-after-create       Verify the new container before reporting success.
  --random-keys               Generate a random key for each --algorithm layer; needs --keys-archive.
  --keys-archive <file>       Write the random layer keys to this encrypted archive and print its password.

Open options:
  --container, -c <file>      Existing .lbx container. For split containers, keep .lbx1, .lbx2... beside it.
  --output, -o <folder>       Extraction folder.
  --master/--master-env/...   Master password source.
  --key/--key-env/--key-file  Layer keys in original encryption order.
  --keys-archive <file>       Read the layer keys from a key archive written by create --random-keys.
  --keys-archive-password[-env|-file] <value>
                             Password of the key archive, as printed by create.

Scheduler commands:
  schedule add                Add a task to an encrypted .lbxjobs task file. Max only.
  schedule list               Show tasks saved in a .lbxjobs file.
  schedule run                Keep this CLI process alive and execute due tasks.
  schedule run-once           Run currently due tasks once, save status, then exit.
  schedule status             Show the latest saved runtime status.

Scheduler file options:
  --tasks, --file <file>      Encrypted scheduled task file (*.lbxjobs).
  --password <value>          Password for the .lbxjobs file.
  --password-env <ENV>        Read .lbxjobs password from an environment variable.
  --password-file <path>      Read .lbxjobs password from a UTF-8 text file.
  --state <file>              Runtime status JSON file. Default: <tasks>.status.json.

Scheduler add options:
  --name <text>               Human-readable task name.
  --frequency <value>         once, 30m, hourly, 2h, 3h, 6h, 9h, 12h, 18h,
                             daily, 2d, 3d, 5d, weekly, 2w, monthly, 2mo,
                             3mo, 6mo, 9mo, yearly.
  --start <datetime>          Local start date/time, for example 2026-06-25T23:30:00.
  --delete-source-contents    After a successful scheduled run, delete files and
                             subfolders inside the original source folder.
  --source/--output/--master/--layer/--compress/--padding/--split/--destruction-password
                             Same container creation options as the create command.

Scheduler run options:
  --poll-seconds <n>          How often schedule run checks due tasks. Default: 30.

Examples:
{examples}

Exit codes:
  0 success, 1 runtime error, 2 usage error, 3 edition restriction.

Manual create/open commands print progress percentages unless --quiet is used. Script and scheduler runs suppress percentage output for automation-friendly logs.

Prefer --master-env, --master-file, --layer-env, --layer-file, --password-env, and --password-file in scripts so secrets are not stored in shell history.
""");
        return 0;
    }

    private static string HelpExamples(string executableName)
    {
        // Windows examples use set and backslash paths; other platforms use export and POSIX
        // paths. TrimEnd removes the raw literal's trailing whitespace so the help text does not
        // end in blank lines.
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? $"""
  {executableName} device-id
  {executableName} activate --license-file C:\Keys\lockbox-license.txt
  set LBX_MASTER=master-password
  set LBX_L1=layer-key-1
  set LBX_DESTROY=pressure-password
  set LBX_JOBS_PASSWORD=jobs-file-password
  {executableName} create -s C:\Data -o D:\Backup\data.lbx --master-env LBX_MASTER --layer-env AES-256-GCM=LBX_L1 --destruction-password-env LBX_DESTROY --compress --padding 512MB --split 2GB
  {executableName} open -c D:\Backup\data.lbx -o C:\Restore --master-env LBX_DESTROY
  {executableName} open -c D:\Backup\data.lbx -o C:\Restore --master-env LBX_MASTER --key-env LBX_L1
  {executableName} schedule add --tasks D:\Backup\jobs.lbxjobs --password-env LBX_JOBS_PASSWORD --name "Nightly backup" --frequency daily --start 2026-06-25T23:30:00 -s C:\Data -o D:\Backup\nightly.lbx --master-env LBX_MASTER --layer-env AES-256-GCM=LBX_L1 --destruction-password-env LBX_DESTROY --compress --delete-source-contents
  {executableName} schedule run --tasks D:\Backup\jobs.lbxjobs --password-env LBX_JOBS_PASSWORD --poll-seconds 30
  {executableName} schedule status --state D:\Backup\jobs.status.json
  {executableName} --script C:\Scripts\lockbox-job.json
""".TrimEnd()
            : $"""
  {executableName} device-id
  {executableName} activate --license-file /etc/lockbox/license.txt
  export LBX_MASTER=master-password
  export LBX_L1=layer-key-1
  export LBX_DESTROY=pressure-password
  export LBX_JOBS_PASSWORD=jobs-file-password
  {executableName} create -s /srv/data -o /backup/data.lbx --master-env LBX_MASTER --layer-env AES-256-GCM=LBX_L1 --destruction-password-env LBX_DESTROY --compress --padding 512MB --split 2GB
  {executableName} open -c /backup/data.lbx -o /restore --master-env LBX_DESTROY
  {executableName} open -c /backup/data.lbx -o /restore --master-env LBX_MASTER --key-env LBX_L1
  {executableName} schedule add --tasks /backup/jobs.lbxjobs --password-env LBX_JOBS_PASSWORD --name "Nightly backup" --frequency daily --start 2026-06-25T23:30:00 -s /srv/data -o /backup/nightly.lbx --master-env LBX_MASTER --layer-env AES-256-GCM=LBX_L1 --destruction-password-env LBX_DESTROY --compress --delete-source-contents
  {executableName} schedule run --tasks /backup/jobs.lbxjobs --password-env LBX_JOBS_PASSWORD --poll-seconds 30
  {executableName} schedule status --state /backup/jobs.status.json
  {executableName} --script /opt/lockbox/lockbox-job.json
""".TrimEnd();
    }

    /// <summary>
    /// Writes one tab-separated line per profile (id, display name, minimum edition), which makes
    /// the output easy to split in scripts.
    /// </summary>
    private static int PrintAlgorithms()
    {
        foreach (var profile in CryptoProfiles.All)
        {
            Console.WriteLine($"{profile.Id}\t{profile.DisplayName}\tmin:{profile.MinimumEdition}");
        }

        return 0;
    }

    private static int RunKeygen(CliKeygenCommand command)
    {
        // A count of zero or less prints nothing and still returns 0.
        for (var i = 0; i < command.Count; i++)
        {
            Console.WriteLine(LockBoxContainerService.GenerateKey());
        }

        return 0;
    }

    private static int PrintDeviceId()
    {
        Console.WriteLine(AppLicenseManager.DeviceId);
        return 0;
    }

    /// <summary>
    /// Refresh is called here rather than reading Current, so the output reflects the license file
    /// on disk right now; a license error is printed but does not change the exit code.
    /// </summary>
    private static int PrintLicense()
    {
        var status = AppLicenseManager.Refresh();
        Console.WriteLine("Device ID: " + status.DeviceId);
        Console.WriteLine("Edition: " + LicenseText.EditionName(status.Edition));
        Console.WriteLine("License file: " + (string.IsNullOrWhiteSpace(status.LicensePath) ? "not installed" : status.LicensePath));
        if (!string.IsNullOrWhiteSpace(status.Error))
        {
            Console.WriteLine("Last license error: " + status.Error);
        }

        return 0;
    }

    /// <summary>
    /// The license key source must be present; a missing source becomes a usage error (exit 2) in
    /// RunAsync.
    /// </summary>
    private static int RunActivate(CliActivateCommand command)
    {
        if (command.LicenseKey is null)
        {
            throw new CliParseException("--license, --license-env, or --license-file is required.");
        }

        // The key is resolved only at this point, so a missing environment variable or file also
        // surfaces as a usage error; --quiet hides the summary but not the activation itself.
        var status = AppLicenseManager.Activate(ResolveSecret(command.LicenseKey, "license key"));
        if (!command.Quiet)
        {
            Console.WriteLine("Activated edition: " + LicenseText.EditionName(status.Edition));
            Console.WriteLine("Device ID: " + status.DeviceId);
            Console.WriteLine("License file: " + status.LicensePath);
        }

        return 0;
    }

    /// <summary>
    /// The edition gate covers every schedule action, including list and status, so an edition
    /// without scheduler rights gets exit code 3 before the tasks file is read.
    /// </summary>
    private static async Task<int> RunScheduleAsync(CliScheduleCommand command, CancellationToken cancellationToken)
    {
        PrintEdition(command.Quiet);

        if (!AppLicenseManager.Current.Policy.AllowsScheduler)
        {
            Warn(Localization.Translate("LicenseRestrictionScheduler", LicenseText.EditionName(AppLicenseManager.Current.Edition)));
            return 3;
        }

        try
        {
            // An unknown action raises CliParseException, which this try does not catch; it
            // reaches RunAsync and ends with exit code 2.
            return command.Action switch
            {
                CliScheduleAction.Add => RunScheduleAdd(command),
                CliScheduleAction.List => RunScheduleList(command),
                CliScheduleAction.Status => RunScheduleStatus(command),
                CliScheduleAction.Run => await RunScheduleLoopAsync(command, runOnce: false, cancellationToken),
                CliScheduleAction.RunOnce => await RunScheduleLoopAsync(command, runOnce: true, cancellationToken),
                _ => throw new CliParseException($"Unsupported schedule action: {command.Action}"),
            };
        }
        catch (CliEditionRestrictionException)
        {
            // BuildScheduledTaskDefinition throws this after printing its own warnings, so nothing
            // more is written here.
            return 3;
        }
    }

    /// <summary>
    /// Adds one task by reading the whole tasks file, appending the new definition and writing the
    /// full list back with the same password.
    /// </summary>
    private static int RunScheduleAdd(CliScheduleCommand command)
    {
        var tasksPath = RequireTasksFilePath(command);
        var filePassword = ResolveScheduleFilePassword(command);
        // A missing tasks file counts as an empty list, so the first add creates the file; an
        // existing file must open with the given password before anything is written.
        var existing = LoadScheduleDefinitionsIfExists(tasksPath, filePassword);
        // The definition is built and edition-checked before the file is saved, so a rejected task
        // leaves the existing file untouched.
        var definition = BuildScheduledTaskDefinition(command);

        // The definition is passed through a throwaway scheduler instance, which validates it. The
        // scheduler is disposed at once; the task is persisted only by the Save below.
        using (var scheduler = new ContainerSchedulerService())
        {
            scheduler.AddTask(definition);
        }

        // The new task goes last, keeping the order of existing tasks and the 1-based numbers
        // shown by schedule list.
        var allTasks = existing.Concat([definition]).ToList();
        ScheduledTasksFileService.Save(tasksPath, allTasks, filePassword);

        if (!command.Quiet)
        {
            Console.WriteLine("Scheduled task added: " + definition.Name);
            Console.WriteLine("Tasks file: " + tasksPath);
            Console.WriteLine("Frequency: " + FormatFrequency(definition.Frequency));
            Console.WriteLine($"Start: {definition.StartAt:O}");
            Console.WriteLine("Source: " + definition.Request.SourceFolderPath);
            Console.WriteLine("Output: " + definition.Request.OutputContainerPath);
        }

        return 0;
    }

    /// <summary>
    /// Lists the saved definitions with 1-based numbers; loading is filtered through the current
    /// edition.
    /// </summary>
    private static int RunScheduleList(CliScheduleCommand command)
    {
        var tasksPath = RequireTasksFilePath(command);
        var filePassword = ResolveScheduleFilePassword(command);
        var tasks = ScheduledTasksFileService.Load(tasksPath, filePassword, AppLicenseManager.Current.Edition);

        if (tasks.Count == 0)
        {
            Console.WriteLine("No scheduled tasks.");
            return 0;
        }

        Console.WriteLine("Tasks file: " + tasksPath);
        for (var i = 0; i < tasks.Count; i++)
        {
            PrintScheduledTaskDefinition(i + 1, tasks[i]);
        }

        return 0;
    }

    /// <summary>
    /// Reads only the status snapshot, so this action needs no tasks-file password, only a state
    /// path or a tasks path to derive it from.
    /// </summary>
    private static int RunScheduleStatus(CliScheduleCommand command)
    {
        var statePath = ResolveStateFilePath(command);
        var status = SnapshotStorage.Load(statePath);

        // A missing snapshot is not an error: the message names the path looked for, and the exit
        // code is 0.
        if (status is null)
        {
            Console.WriteLine("No scheduler status file found: " + statePath);
            return 0;
        }

        Console.WriteLine("Status file: " + statePath);
        Console.WriteLine($"Saved at: {status.SavedAt:O}");
        if (status.Tasks.Count == 0)
        {
            Console.WriteLine("No task status entries.");
            return 0;
        }

        foreach (var task in status.Tasks)
        {
            PrintScheduledTaskSnapshot(task, detailed: true);
        }

        return 0;
    }

    /// <summary>
    /// Loads the definitions into a live scheduler and runs due tasks, either once (run-once) or
    /// repeatedly until cancelled (run). The status file is rewritten after each task change and
    /// each pass.
    /// </summary>
    private static async Task<int> RunScheduleLoopAsync(CliScheduleCommand command, bool runOnce, CancellationToken cancellationToken)
    {
        var tasksPath = RequireTasksFilePath(command);
        var statePath = ResolveStateFilePath(command);
        var filePassword = ResolveScheduleFilePassword(command);
        var definitions = ScheduledTasksFileService.Load(tasksPath, filePassword, AppLicenseManager.Current.Edition);

        // With no tasks, an empty snapshot is still saved, so a later schedule status shows an
        // empty list instead of stale entries.
        if (definitions.Count == 0)
        {
            Console.WriteLine("No scheduled tasks.");
            SnapshotStorage.Save(statePath, []);
            return 0;
        }

        using var scheduler = new ContainerSchedulerService();
        // The handler subscribes before tasks are imported, so status changes raised during import
        // or the first run are also written to the state file.
        scheduler.TaskChanged += (_, _) => SaveSchedulerState(statePath, scheduler.Tasks, command.Quiet);
        scheduler.AddImportedTasks(definitions, AppLicenseManager.Current.Edition);
        // An explicit save after import records the initial state even when no change event was
        // raised.
        SaveSchedulerState(statePath, scheduler.Tasks, command.Quiet);

        if (!command.Quiet)
        {
            Console.WriteLine("Loaded scheduled tasks: " + scheduler.Tasks.Count);
            Console.WriteLine("Status file: " + statePath);
            Console.WriteLine(runOnce
                ? "Running due tasks once..."
                : "Scheduler is running. Keep this process open. Press Ctrl+C to stop.");

            foreach (var task in scheduler.Tasks)
            {
                PrintScheduledTaskSnapshot(task, detailed: false);
            }
        }

        if (runOnce)
        {
            // The idle wait that follows covers tasks still marked running after this call
            // returns; the final save records their end state before the process exits.
            await scheduler.RunDueTasksAsync(DateTimeOffset.Now, cancellationToken);
            await WaitForSchedulerIdleAsync(scheduler, statePath, command.Quiet, cancellationToken);
            SaveSchedulerState(statePath, scheduler.Tasks, command.Quiet);

            if (!command.Quiet)
            {
                Console.WriteLine("Run-once check completed.");
            }

            return 0;
        }

        // The loop has no normal exit: cancellation from Ctrl+C throws from
        // ThrowIfCancellationRequested or from Task.Delay, and RunAsync reports it with exit code
        // 1.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await scheduler.RunDueTasksAsync(DateTimeOffset.Now, cancellationToken);
            SaveSchedulerState(statePath, scheduler.Tasks, command.Quiet);
            // The poll interval is the pause after each pass, so the time between checks is the
            // run time plus PollSeconds (30 by default, per the help text).
            await Task.Delay(TimeSpan.FromSeconds(command.PollSeconds), cancellationToken);
        }
    }

    /// <summary>
    /// Builds and edition-checks the request, writes the key archive when random keys are used,
    /// creates the container, and prints the result.
    /// </summary>
    private static async Task<int> RunCreateAsync(CliCreateCommand command, CancellationToken cancellationToken)
    {
        // The request is built before the edition line is printed, so usage errors such as a
        // missing --source appear without it.
        var request = BuildCreateRequest(command);

        PrintEdition(command.Quiet);
        // All edition violations are warned about at once; the command then returns 3 without
        // touching any file.
        if (!ValidateCreateAgainstCurrentEdition(request))
        {
            return 3;
        }

        // Progress is reported only in interactive non-quiet runs; script steps set
        // SuppressProgress, so their output has no percentage lines.
        var progress = command.Quiet || command.SuppressProgress ? null : new CliProgress();
        // The key archive is written first, so the random keys are never lost, and removed again
        // when the container could not be created.
        var keysArchive = request.UseRandomLayerKeys ? LockBoxContainerService.CreateKeyArchive(request.KeySetId, request.Layers.Select(layer => layer.Key).ToList()) : null;
        if (keysArchive is not null)
        {
            File.WriteAllBytes(command.KeysArchivePath!, keysArchive.EncryptedBytes);
        }

        TimeSpan elapsed;
        try
        {
            elapsed = await LockBoxContainerService.CreateContainerAsync(request, progress, cancellationToken);
        }
        catch when (keysArchive is not null)
        {
            // The exception filter runs only when an archive was written. Any failure in creation,
            // including cancellation, deletes it and rethrows the original exception.
            File.Delete(command.KeysArchivePath!);
            throw;
        }

        if (!command.Quiet)
        {
            Console.WriteLine("Created: " + request.OutputContainerPath);
            Console.WriteLine("Elapsed: " + FormatElapsed(elapsed));
        }

        // The archive path and password are printed even under --quiet, since open needs this
        // password together with --keys-archive to recover the layer keys.
        if (keysArchive is not null)
        {
            Console.WriteLine("Keys archive: " + command.KeysArchivePath);
            Console.WriteLine("Keys archive password: " + keysArchive.Password);
        }

        return 0;
    }

    /// <summary>
    /// Extracts a container; BuildOpenRequest checks required options before the edition line is
    /// printed.
    /// </summary>
    private static async Task<int> RunOpenAsync(CliOpenCommand command, CancellationToken cancellationToken)
    {
        var request = BuildOpenRequest(command);

        PrintEdition(command.Quiet);
        var progress = command.Quiet || command.SuppressProgress ? null : new CliProgress();
        var elapsed = await LockBoxContainerService.OpenContainerAsync(request, progress, cancellationToken);

        if (!command.Quiet)
        {
            Console.WriteLine("Extracted to: " + request.OutputFolderPath);
            Console.WriteLine("Elapsed: " + FormatElapsed(elapsed));
        }

        return 0;
    }

    /// <summary>
    /// Checks a container against the given passwords without an output folder; the result text is
    /// printed even under --quiet, since it is the command's only output.
    /// </summary>
    private static async Task<int> RunVerifyAsync(CliOpenCommand command, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(command.ContainerPath))
        {
            throw new CliParseException("--container is required.");
        }

        if (command.MasterPassword is null)
        {
            throw new CliParseException("--master, --master-env, or --master-file is required.");
        }

        var request = new VerifyContainerRequest
        {
            ContainerPath = command.ContainerPath,
            MasterPassword = ResolveSecret(command.MasterPassword, "master password"),
            LayerKeysInOriginalOrder = ResolveLayerKeys(command),
        };

        PrintEdition(command.Quiet);
        var progress = command.Quiet || command.SuppressProgress ? null : new CliProgress();
        var result = await LockBoxContainerService.VerifyContainerAsync(request, progress, cancellationToken);
        Console.WriteLine(result.ToDisplayText());
        return 0;
    }

    /// <summary>
    /// Runs the steps of a JSON script in order. The exit code is the last step's, unless a failing
    /// step stops the run early.
    /// </summary>
    private static async Task<int> RunScriptAsync(CliScriptCommand command, CancellationToken cancellationToken)
    {
        if (!File.Exists(command.Path))
        {
            throw new CliParseException("Script file does not exist: " + command.Path);
        }

        var document = ReadScript(command.Path);
        // A language in the script replaces one given on the command line, again without
        // persisting it.
        if (!string.IsNullOrWhiteSpace(document.Language))
        {
            Localization.SetLanguage(document.Language!, persist: false);
        }

        if (document.Commands.Count == 0)
        {
            throw new CliParseException("Script does not contain commands.");
        }

        // StopOnError defaults to true when the script omits it. In that mode a non-zero step
        // result returns at once, and a thrown exception escapes to RunAsync and ends the run.
        var stopOnError = document.StopOnError ?? true;
        var lastExitCode = 0;
        for (var i = 0; i < document.Commands.Count; i++)
        {
            var step = document.Commands[i];
            var stepCommand = BuildCommandFromScriptStep(step);
            // A step is quiet when either the command line or the step asks for it; a quiet step
            // also omits its step banner.
            var stepQuiet = command.Quiet || step.Quiet == true;
            stepCommand.Quiet |= stepQuiet;
            // Progress is always suppressed for script steps, whatever the quiet setting.
            stepCommand.SuppressProgress = true;

            try
            {
                if (!stepQuiet)
                {
                    Console.Error.WriteLine($"Script step {i + 1}/{document.Commands.Count}: {stepCommand.Kind}");
                }

                // Only these command kinds are accepted in scripts; schedule, verify and nested
                // scripts fall through to a usage error.
                lastExitCode = stepCommand switch
                {
                    CliCreateCommand create => await RunCreateAsync(create, cancellationToken),
                    CliOpenCommand open => await RunOpenAsync(open, cancellationToken),
                    CliKeygenCommand keygen => RunKeygen(keygen),
                    CliAlgorithmsCommand => PrintAlgorithms(),
                    CliDeviceIdCommand => PrintDeviceId(),
                    CliLicenseCommand => PrintLicense(),
                    CliActivateCommand activate => RunActivate(activate),
                    _ => throw new CliParseException($"Unsupported script command: {stepCommand.Kind}"),
                };

                if (lastExitCode != 0 && stopOnError)
                {
                    return lastExitCode;
                }
            }
            catch (ContainerDestructionTriggeredException ex) when (!stopOnError)
            {
                // With stopOnError false a triggered destruction is logged and the loop continues,
                // leaving lastExitCode at the previous step's value.
                Console.Error.WriteLine(ex.Message);
            }
            catch (Exception ex) when (!stopOnError)
            {
                // Usage errors map to 2 and all others to 1, and the run goes on. A later
                // successful step resets the code, so steps ending 1 then 0 give a final result of
                // 0.
                lastExitCode = ex is CliParseException ? 2 : 1;
                Console.Error.WriteLine("Script step failed: " + ex.Message);
            }
        }

        return lastExitCode;
    }

    /// <summary>
    /// Validates the required create options and resolves every secret into a
    /// CreateContainerRequest; each missing option throws CliParseException, which becomes exit
    /// code 2.
    /// </summary>
    private static CreateContainerRequest BuildCreateRequest(CliCreateCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.SourceFolderPath))
        {
            throw new CliParseException("--source is required.");
        }

        if (string.IsNullOrWhiteSpace(command.OutputContainerPath))
        {
            throw new CliParseException("--output is required.");
        }

        if (command.MasterPassword is null)
        {
            throw new CliParseException("--master, --master-env, or --master-file is required.");
        }

        if (command.Layers.Count == 0)
        {
            throw new CliParseException("At least one encryption layer is required.");
        }

        // Layers are numbered from 1 in command order. A layer with a Random key source gets a
        // freshly generated key, and the others are resolved through ResolveSecret. KeySetId is a
        // new GUID only for random keys, and the current edition is stamped on the request.
        return new CreateContainerRequest
        {
            SourceFolderPath = command.SourceFolderPath,
            OutputContainerPath = command.OutputContainerPath,
            MasterPassword = ResolveSecret(command.MasterPassword, "master password"),
            Layers = command.Layers
                .Select((layer, index) => new EncryptionLayerRequest
                {
                    Index = index + 1,
                    AlgorithmId = layer.AlgorithmId,
                    Key = layer.Key.Kind == CliSecretSourceKind.Random
                        ? LockBoxContainerService.GenerateKey()
                        : ResolveSecret(layer.Key, $"key for layer {index + 1}"),
                })
                .ToList(),
            CompressionEnabled = command.CompressionEnabled,
            PaddingBytes = command.PaddingBytes,
            SplitPartSizeBytes = command.SplitPartSizeBytes,
            DestructionPassword = command.DestructionPassword is null ? null : ResolveSecret(command.DestructionPassword, "destruction password"),
            // With random keys the source is never deleted: asking for it verifies the new
            // container instead.
            DeleteSourceFolderAfterSuccess = !command.UseRandomLayerKeys && command.DeleteSourceFolderAfterSuccess,
            VerifyAfterCreate = command.VerifyAfterCreate || command.UseRandomLayerKeys && command.DeleteSourceFolderAfterSuccess,
            UseRandomLayerKeys = command.UseRandomLayerKeys,
            KeySetId = command.UseRandomLayerKeys ? Guid.NewGuid() : Guid.Empty,
            LicenseEdition = AppLicenseManager.Current.Edition,
        };
    }

    /// <summary>
    /// Validates the required open options; the master password and layer keys are resolved here,
    /// before any container file is read.
    /// </summary>
    private static OpenContainerRequest BuildOpenRequest(CliOpenCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.ContainerPath))
        {
            throw new CliParseException("--container is required.");
        }

        if (string.IsNullOrWhiteSpace(command.OutputFolderPath))
        {
            throw new CliParseException("--output is required.");
        }

        if (command.MasterPassword is null)
        {
            throw new CliParseException("--master, --master-env, or --master-file is required.");
        }

        return new OpenContainerRequest
        {
            ContainerPath = command.ContainerPath,
            OutputFolderPath = command.OutputFolderPath,
            MasterPassword = ResolveSecret(command.MasterPassword, "master password"),
            LayerKeysInOriginalOrder = ResolveLayerKeys(command),
        };
    }

    /// <summary>
    /// The layer keys come from the key archive when one is given, else from the key options.
    /// </summary>
    private static IReadOnlyList<string> ResolveLayerKeys(CliOpenCommand command)
    {
        // Without an archive path, the key options are resolved in the order given, which must
        // match the original encryption order. A missing environment variable or file fails on the
        // first bad layer.
        if (command.KeysArchivePath is null)
        {
            return command.LayerKeys
                .Select((source, index) => ResolveSecret(source, $"key for layer {index + 1}"))
                .ToList();
        }

        // When an archive is given, the inline or environment key options are ignored and the
        // archive password becomes mandatory.
        if (command.KeysArchivePassword is null)
        {
            throw new CliParseException("--keys-archive-password, --keys-archive-password-env, or --keys-archive-password-file is required with --keys-archive.");
        }

        if (!File.Exists(command.KeysArchivePath))
        {
            throw new CliParseException("Key archive does not exist: " + command.KeysArchivePath);
        }

        // The archive file is read whole into memory and decoded with the resolved password; the
        // list it returns takes the place of LayerKeys.
        return LockBoxContainerService.ReadKeyArchive(File.ReadAllBytes(command.KeysArchivePath), ResolveSecret(command.KeysArchivePassword, "key archive password"));
    }

    /// <summary>
    /// Turns schedule add options into a task definition by building a normal create request, so
    /// scheduled tasks pass the same validation and edition checks as create.
    /// </summary>
    private static ScheduledContainerTaskDefinition BuildScheduledTaskDefinition(CliScheduleCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.TaskName))
        {
            throw new CliParseException("--name is required for schedule add.");
        }

        if (command.StartAt is null)
        {
            throw new CliParseException("--start is required for schedule add.");
        }

        // Source folder deletion is forced off here; scheduled cleanup uses
        // DeleteSourceContentsAfterSuccess on the definition instead. Random layer keys are not
        // copied, so scheduled tasks always use explicit keys.
        var createCommand = new CliCreateCommand
        {
            SourceFolderPath = command.SourceFolderPath,
            OutputContainerPath = command.OutputContainerPath,
            MasterPassword = command.MasterPassword,
            CompressionEnabled = command.CompressionEnabled,
            PaddingBytes = command.PaddingBytes,
            SplitPartSizeBytes = command.SplitPartSizeBytes,
            DestructionPassword = command.DestructionPassword,
            DeleteSourceFolderAfterSuccess = false,
            VerifyAfterCreate = command.VerifyAfterCreate,
        };
        createCommand.Layers.AddRange(command.Layers);

        // BuildCreateRequest resolves the secrets, so the saved definition holds the secret values
        // themselves rather than the names of environment variables or files.
        var request = BuildCreateRequest(createCommand);
        // A failed edition check throws instead of returning 3, because this method must return a
        // definition; RunScheduleAsync turns the exception into 3.
        if (!ValidateCreateAgainstCurrentEdition(request))
        {
            throw new CliEditionRestrictionException();
        }

        return new ScheduledContainerTaskDefinition
        {
            Name = command.TaskName,
            Frequency = command.Frequency,
            StartAt = command.StartAt.Value,
            Request = request,
            DeleteSourceContentsAfterSuccess = command.DeleteSourceContentsAfterSuccess,
        };
    }

    private static string RequireTasksFilePath(CliScheduleCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.TasksFilePath))
        {
            throw new CliParseException("--tasks is required.");
        }

        return command.TasksFilePath;
    }

    /// <summary>
    /// An explicit --state wins. Otherwise the path comes from the tasks file by replacing its
    /// extension: jobs.lbxjobs becomes jobs.status.json, and a name without an extension simply
    /// gets .status.json appended.
    /// </summary>
    private static string ResolveStateFilePath(CliScheduleCommand command)
    {
        if (!string.IsNullOrWhiteSpace(command.StateFilePath))
        {
            return command.StateFilePath;
        }

        if (string.IsNullOrWhiteSpace(command.TasksFilePath))
        {
            throw new CliParseException("--state is required when --tasks is not provided.");
        }

        return Path.ChangeExtension(command.TasksFilePath, ".status.json");
    }

    /// <summary>
    /// The tasks file password is required for every action that reads or writes the tasks file.
    /// </summary>
    private static string ResolveScheduleFilePassword(CliScheduleCommand command)
    {
        if (command.FilePassword is null)
        {
            throw new CliParseException("--password, --password-env, or --password-file is required.");
        }

        return ResolveSecret(command.FilePassword, "scheduled tasks file password");
    }

    private static IReadOnlyList<ScheduledContainerTaskDefinition> LoadScheduleDefinitionsIfExists(string tasksPath, string password)
    {
        return File.Exists(tasksPath)
            ? ScheduledTasksFileService.Load(tasksPath, password, AppLicenseManager.Current.Edition)
            : [];
    }

    /// <summary>
    /// Polls every 250 ms until no task reports IsRunning, saving the status snapshot on each poll
    /// so its progress is visible in the state file; cancellation ends the wait through Task.Delay.
    /// </summary>
    private static async Task WaitForSchedulerIdleAsync(
        ContainerSchedulerService scheduler,
        string statePath,
        bool quiet,
        CancellationToken cancellationToken)
    {
        while (scheduler.Tasks.Any(task => task.IsRunning))
        {
            SaveSchedulerState(statePath, scheduler.Tasks, quiet);
            await Task.Delay(250, cancellationToken);
        }
    }

    /// <summary>
    /// Save failures are never fatal: they only produce a warning, which --quiet hides, so a status
    /// file that cannot be written does not stop scheduled runs.
    /// </summary>
    private static void SaveSchedulerState(string statePath, IReadOnlyList<ScheduledContainerTaskSnapshot> tasks, bool quiet)
    {
        try
        {
            SnapshotStorage.Save(statePath, tasks);
        }
        catch (Exception ex)
        {
            if (!quiet)
            {
                Warn("Could not save scheduler status: " + ex.Message);
            }
        }
    }

    private static void PrintScheduledTaskDefinition(int index, ScheduledContainerTaskDefinition task)
    {
        Console.WriteLine();
        Console.WriteLine($"[{index}] {task.Name}");
        Console.WriteLine("  Frequency: " + FormatFrequency(task.Frequency));
        Console.WriteLine($"  Start: {task.StartAt:O}");
        Console.WriteLine("  Source: " + task.Request.SourceFolderPath);
        Console.WriteLine("  Output: " + task.Request.OutputContainerPath);
        Console.WriteLine($"  Layers: {task.Request.Layers.Count}");
        Console.WriteLine("  Compression: " + (task.Request.CompressionEnabled ? "yes" : "no"));
        Console.WriteLine("  Padding: " + LockBoxContainerService.FormatBytes(task.Request.PaddingBytes));
        // A split size of zero or less is shown as "no".
        Console.WriteLine("  Split: " + (task.Request.SplitPartSizeBytes <= 0 ? "no" : LockBoxContainerService.FormatBytes(task.Request.SplitPartSizeBytes)));
        Console.WriteLine("  Delete source contents after success: " + (task.DeleteSourceContentsAfterSuccess ? "yes" : "no"));
    }

    /// <summary>
    /// Prints one status block; detailed output, used by schedule status, adds the source and
    /// output paths and the cleanup flag.
    /// </summary>
    private static void PrintScheduledTaskSnapshot(ScheduledContainerTaskSnapshot task, bool detailed)
    {
        Console.WriteLine();
        Console.WriteLine($"{StatusMarker(task)} {task.Name}");
        Console.WriteLine($"  State: {task.State}");
        Console.WriteLine("  Frequency: " + FormatFrequency(task.Frequency));
        Console.WriteLine("  Next run: " + FormatOptionalDate(task.NextRunAt));
        Console.WriteLine("  Last run: " + FormatOptionalDate(task.LastRunAt));
        Console.WriteLine("  Last success: " + FormatOptionalDate(task.LastSuccessAt));
        Console.WriteLine("  Last failure: " + FormatOptionalDate(task.LastFailureAt));
        Console.WriteLine($"  Skipped runs: {task.SkippedRuns}");
        Console.WriteLine("  Message: " + task.LastMessage);
        if (!string.IsNullOrWhiteSpace(task.LastError))
        {
            Console.WriteLine("  Error: " + task.LastError);
        }

        if (detailed)
        {
            Console.WriteLine("  Source: " + task.SourceFolderPath);
            Console.WriteLine("  Output: " + task.OutputContainerPath);
            Console.WriteLine("  Delete source contents after success: " + (task.DeleteSourceContentsAfterSuccess ? "yes" : "no"));
        }
    }

    private static string StatusMarker(ScheduledContainerTaskSnapshot task)
    {
        // The IsRunning flag takes priority over the stored state, so a task that is running shows
        // as running even when its state value is something else.
        return task.State switch
        {
            _ when task.IsRunning => "[RUNNING]",
            ScheduledContainerTaskState.Running => "[RUNNING]",
            ScheduledContainerTaskState.Failed => "[FAILED]",
            _ => "[OK]",
        };
    }

    private static string FormatFrequency(ContainerScheduleFrequency frequency)
    {
        return Localization.Translate(ContainerSchedulerService.FrequencyLocalizationKey(frequency));
    }

    private static string FormatOptionalDate(DateTimeOffset? value)
    {
        // Dates use the round-trip "O" format; a missing date prints as "-".
        return value?.ToString("O") ?? "-";
    }

    /// <summary>
    /// Checks the request against the current edition's policy: layer count, compression, padding,
    /// splitting, destruction password, and each layer algorithm's minimum edition. Every check
    /// runs and warns on its own, so the user sees all violations at once, and the result is false
    /// if any check failed.
    /// </summary>
    private static bool ValidateCreateAgainstCurrentEdition(CreateContainerRequest request)
    {
        var policy = AppLicenseManager.Current.Policy;
        var valid = true;

        if (request.Layers.Count > policy.MaxEncryptionLayers)
        {
            Warn(Localization.Translate("LicenseRestrictionLayerCount", policy.MaxEncryptionLayers, LicenseText.EditionName(policy.Edition)));
            valid = false;
        }

        if (request.CompressionEnabled && !policy.AllowsCompression)
        {
            Warn(Localization.Translate("LicenseRestrictionCompression", LicenseText.EditionName(policy.Edition)));
            valid = false;
        }

        if (request.PaddingBytes > 0 && !policy.AllowsCryptoPadding)
        {
            Warn(Localization.Translate("LicenseRestrictionPadding", LicenseText.EditionName(policy.Edition)));
            valid = false;
        }

        if (request.SplitPartSizeBytes > 0 && !policy.AllowsContainerSplitting)
        {
            Warn(Localization.Translate("LicenseRestrictionContainerSplit", LicenseText.EditionName(policy.Edition)));
            valid = false;
        }

        if (!string.IsNullOrWhiteSpace(request.DestructionPassword) && !policy.AllowsContainerDestruction)
        {
            Warn(Localization.Translate("LicenseRestrictionContainerDestruction", LicenseText.EditionName(policy.Edition)));
            valid = false;
        }

        foreach (var layer in request.Layers)
        {
            var profile = CryptoProfiles.GetById(layer.AlgorithmId);
            // Editions are compared by enum order, so an edition passes when it is at least the
            // algorithm's minimum.
            if (policy.Edition < profile.MinimumEdition)
            {
                Warn(Localization.Translate("LicenseRestrictionAlgorithm", profile.DisplayName, LicenseText.EditionName(policy.Edition)));
                valid = false;
            }
        }

        return valid;
    }

    /// <summary>
    /// Returns inline values unchanged. An environment variable that is unset throws, while one set
    /// to an empty string yields an empty secret. The label only names the secret in error
    /// messages.
    /// </summary>
    private static string ResolveSecret(CliSecretSource source, string label)
    {
        return source.Kind switch
        {
            CliSecretSourceKind.Inline => source.Value,
            CliSecretSourceKind.EnvironmentVariable => Environment.GetEnvironmentVariable(source.Value)
                ?? throw new CliParseException($"Environment variable for {label} is not set: {source.Value}"),
            CliSecretSourceKind.File => ReadSecretFile(source.Value, label),
            _ => throw new CliParseException($"Unsupported secret source for {label}."),
        };
    }

    private static string ReadSecretFile(string path, string label)
    {
        if (!File.Exists(path))
        {
            throw new CliParseException($"Secret file for {label} does not exist: {path}");
        }

        // Only trailing CR and LF characters are trimmed: "secret\r\n" becomes "secret", while
        // "secret \n" keeps its trailing space.
        return File.ReadAllText(path, Encoding.UTF8).TrimEnd('\r', '\n');
    }

    /// <summary>
    /// The edition and any license error go to standard error, so standard output carries only
    /// command results.
    /// </summary>
    private static void PrintEdition(bool quiet)
    {
        if (quiet)
        {
            return;
        }

        var status = AppLicenseManager.Current;
        Console.Error.WriteLine("Edition: " + LicenseText.EditionName(status.Edition));
        if (!string.IsNullOrWhiteSpace(status.Error))
        {
            Warn(status.Error!);
        }
    }

    private static void Warn(string message)
    {
        Console.Error.WriteLine("WARNING: " + message);
    }

    private static string FormatElapsed(TimeSpan elapsed)
    {
        // Durations under an hour print as minutes and seconds, for example 90 s as 01:30; from
        // one hour on, hours are added, for example 01:05:03.
        return elapsed.TotalHours >= 1
            ? elapsed.ToString("hh\\:mm\\:ss")
            : elapsed.ToString("mm\\:ss");
    }

    private static string ExecutableName()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "LockBox.Cli.exe"
            : "LockBox.Cli";
    }

    /// <summary>
    /// Reads the whole script as UTF-8 and deserializes it with case-insensitive property names,
    /// JSON comments skipped and trailing commas allowed; a document that deserializes to null,
    /// such as the literal null, becomes a usage error.
    /// </summary>
    private static CliScriptDocument ReadScript(string path)
    {
        var text = File.ReadAllText(path, Encoding.UTF8);
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        return JsonSerializer.Deserialize<CliScriptDocument>(text, options)
            ?? throw new CliParseException("Script file is empty or invalid.");
    }

    private static CliCommand BuildCommandFromScriptStep(CliScriptStep step)
    {
        // Command takes precedence over Action; an absent value becomes an empty string and falls
        // to the unknown-command error.
        var action = (step.Command ?? step.Action ?? string.Empty).Trim().ToLowerInvariant();
        return action switch
        {
            "create" or "encrypt" => BuildCreateFromScriptStep(step),
            "decrypt" or "extract" or "open" => BuildOpenFromScriptStep(step),
            "keygen" or "generate-key" or "generate-keys" => new CliKeygenCommand { Count = step.Count ?? 1 },
            "algorithms" or "list-algorithms" => new CliAlgorithmsCommand(),
            "machine-id" or "device-id" or "machineid" or "deviceid" => new CliDeviceIdCommand(),
            "status" or "license" or "license-status" => new CliLicenseCommand(),
            "activation" or "activate" => BuildActivateFromScriptStep(step),
            _ => throw new CliParseException("Unknown script command: " + (step.Command ?? step.Action)),
        };
    }

    /// <summary>
    /// A script activation needs a license key source; without one, the step fails as a usage
    /// error.
    /// </summary>
    private static CliActivateCommand BuildActivateFromScriptStep(CliScriptStep step)
    {
        return new CliActivateCommand
        {
            LicenseKey = SecretSource(step.LicenseKey, step.LicenseKeyEnv, step.LicenseKeyFile)
                ?? throw new CliParseException("Script license key source is required."),
        };
    }

    /// <summary>
    /// Maps a script step onto a CliCreateCommand; when several alias properties are set, the first
    /// non-null one in each chain wins.
    /// </summary>
    private static CliCreateCommand BuildCreateFromScriptStep(CliScriptStep step)
    {
        // Split is used when it is not blank; otherwise SplitSize. An explicit SplitPartSizeBytes
        // or PaddingBytes number beats any size string.
        var splitValue = string.IsNullOrWhiteSpace(step.Split) ? step.SplitSize : step.Split;
        var command = new CliCreateCommand
        {
            SourceFolderPath = step.Source ?? step.SourceFolder ?? step.SourceFolderPath,
            OutputContainerPath = step.Output ?? step.Container ?? step.OutputContainerPath,
            MasterPassword = SecretSource(step.MasterPassword, step.MasterPasswordEnv, step.MasterPasswordFile),
            CompressionEnabled = step.Compression ?? step.Compress ?? false,
            PaddingBytes = step.PaddingBytes ?? (string.IsNullOrWhiteSpace(step.Padding) ? 0 : CliCommandLine.ParseSizeToBytes(step.Padding)),
            SplitPartSizeBytes = step.SplitPartSizeBytes ?? (string.IsNullOrWhiteSpace(splitValue) ? 0 : CliCommandLine.ParseSizeToBytes(splitValue)),
            DestructionPassword = SecretSource(step.DestructionPassword, step.DestructionPasswordEnv, step.DestructionPasswordFile) ?? SecretSource(step.DestroyPassword, step.DestroyPasswordEnv, step.DestroyPasswordFile),
            DeleteSourceFolderAfterSuccess = step.DeleteSource ?? step.DeleteSourceFolderAfterSuccess ?? false,
        };

        // Layers from the Layers array come first, in array order, before any layers built from
        // the parallel Algorithms and key arrays below.
        foreach (var layer in step.Layers)
        {
            var algorithm = layer.Algorithm ?? layer.AlgorithmId;
            if (string.IsNullOrWhiteSpace(algorithm))
            {
                throw new CliParseException("Script layer algorithm is required.");
            }

            var key = SecretSource(layer.Key, layer.KeyEnv, layer.KeyFile);
            command.Layers.Add(new CliLayerSpec(algorithm, key ?? throw new CliParseException("Script layer key source is required for " + algorithm + ".")));
        }

        // The parallel arrays pair by position after the key sources are joined: Algorithms [A, B,
        // C] with Keys [k1] and KeyEnvs [E1, E2] give A=k1 inline, B from E1 and C from E2.
        if (step.Algorithms.Count > 0 || step.Keys.Count > 0 || step.KeyEnvs.Count > 0 || step.KeyFiles.Count > 0)
        {
            var keySources = BuildScriptKeySources(step);
            if (step.Algorithms.Count != keySources.Count)
            {
                throw new CliParseException("Script algorithms and keys/keyEnvs/keyFiles arrays must have the same total length.");
            }

            for (var i = 0; i < step.Algorithms.Count; i++)
            {
                command.Layers.Add(new CliLayerSpec(step.Algorithms[i], keySources[i]));
            }
        }

        return command;
    }

    /// <summary>
    /// Maps a script step onto a CliOpenCommand. Output here names the extraction folder, whereas
    /// in a create step it names the container file.
    /// </summary>
    private static CliOpenCommand BuildOpenFromScriptStep(CliScriptStep step)
    {
        var command = new CliOpenCommand
        {
            ContainerPath = step.Container ?? step.ContainerPath,
        };
        command.OutputFolderPath = step.Output ?? step.OutputFolder ?? step.OutputFolderPath;
        command.MasterPassword = SecretSource(step.MasterPassword, step.MasterPasswordEnv, step.MasterPasswordFile);
        // Key sources are joined in the same order as for create: all inline keys, then
        // environment variables, then files.
        command.LayerKeys.AddRange(BuildScriptKeySources(step));
        return command;
    }

    /// <summary>
    /// The order of the result (Keys, then KeyEnvs, then KeyFiles) defines layer order for both
    /// open steps and the Algorithms pairing in create steps.
    /// </summary>
    private static List<CliSecretSource> BuildScriptKeySources(CliScriptStep step)
    {
        var keySources = new List<CliSecretSource>();
        keySources.AddRange(step.Keys.Select(key => new CliSecretSource(CliSecretSourceKind.Inline, key)));
        keySources.AddRange(step.KeyEnvs.Select(key => new CliSecretSource(CliSecretSourceKind.EnvironmentVariable, key)));
        keySources.AddRange(step.KeyFiles.Select(key => new CliSecretSource(CliSecretSourceKind.File, key)));
        return keySources;
    }

    /// <summary>
    /// Picks one source with precedence inline, then environment variable, then file, and returns
    /// null when none is given, so callers can choose between a fallback and an error.
    /// </summary>
    private static CliSecretSource? SecretSource(string? inline, string? env, string? file)
    {
        // Inline values only need to be non-empty, so a whitespace-only inline secret is accepted,
        // while environment variable and file names must contain non-whitespace.
        if (!string.IsNullOrEmpty(inline))
        {
            return new CliSecretSource(CliSecretSourceKind.Inline, inline);
        }

        if (!string.IsNullOrWhiteSpace(env))
        {
            return new CliSecretSource(CliSecretSourceKind.EnvironmentVariable, env);
        }

        if (!string.IsNullOrWhiteSpace(file))
        {
            return new CliSecretSource(CliSecretSourceKind.File, file);
        }

        return null;
    }

    /// <summary>
    /// Writes progress to standard error, one line each time the whole-number percentage changes.
    /// </summary>
    private sealed class CliProgress : IProgress<ContainerProgress>
    {
        /// <summary>
        /// Starting at -1 ensures the first report, even at 0%, is printed.
        /// </summary>
        private int _lastPercent = -1;

        public void Report(ContainerProgress value)
        {
            var percent = (int)Math.Floor(value.Percent);
            // Only equality with the last printed value is checked, so a percentage that goes back
            // down is printed again.
            if (percent == _lastPercent)
            {
                return;
            }

            _lastPercent = percent;
            // The percentage is right-aligned to three characters: 42.7 is floored to 42 and
            // printed as " 42% message".
            Console.Error.WriteLine($"{percent,3}% {value.Message}");
        }
    }

    /// <summary>
    /// Carries an edition failure out of BuildScheduledTaskDefinition; the warnings are already
    /// printed by the time it is thrown.
    /// </summary>
    private sealed class CliEditionRestrictionException : Exception;

    /// <summary>
    /// Top-level shape of a JSON script.
    /// </summary>
    private sealed class CliScriptDocument
    {
        public string? Language { get; set; }
        /// <summary>
        /// Null means the script did not say, which RunScriptAsync treats as true.
        /// </summary>
        public bool? StopOnError { get; set; }
        public List<CliScriptStep> Commands { get; set; } = [];
    }

    /// <summary>
    /// One script step. Several properties are aliases for the same option; the
    /// Build*FromScriptStep methods fix which one wins.
    /// </summary>
    private sealed class CliScriptStep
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
        /// <summary>
        /// Each entry needs an algorithm and one key source.
        /// </summary>
        public List<CliScriptLayer> Layers { get; set; } = [];
        /// <summary>
        /// Paired by position with the joined Keys, KeyEnvs and KeyFiles; the total counts must
        /// match.
        /// </summary>
        public List<string> Algorithms { get; set; } = [];
        public List<string> Keys { get; set; } = [];
        public List<string> KeyEnvs { get; set; } = [];
        public List<string> KeyFiles { get; set; } = [];
    }

    /// <summary>
    /// One layer entry in a script step; Algorithm is preferred over AlgorithmId.
    /// </summary>
    private sealed class CliScriptLayer
    {
        public string? Algorithm { get; set; }
        public string? AlgorithmId { get; set; }
        public string? Key { get; set; }
        public string? KeyEnv { get; set; }
        public string? KeyFile { get; set; }
    }

    /// <summary>
    /// Windows console plumbing, so a process started from a console prints there and one started
    /// without a console still gets a window.
    /// </summary>
    private static class CliConsole
    {
        /// <summary>
        /// These are the Win32 values ATTACH_PARENT_PROCESS, STD_OUTPUT_HANDLE and
        /// STD_ERROR_HANDLE, and INVALID_HANDLE_VALUE is -1.
        /// </summary>
        private const uint AttachParentProcess = 0xFFFFFFFF;
        private const int StdOutputHandle = -11;
        private const int StdErrorHandle = -12;
        private static readonly IntPtr InvalidHandleValue = new(-1);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        /// <summary>
        /// Has no effect on other platforms. On Windows it tries the parent console first and
        /// creates a new console only when neither standard output nor standard error has a usable
        /// handle.
        /// </summary>
        public static void AttachForCli()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            // The return value is ignored; the handle check below decides whether a console is
            // available.
            AttachConsole(AttachParentProcess);

            if (!HasValidHandle(StdOutputHandle) && !HasValidHandle(StdErrorHandle))
            {
                AllocConsole();
            }

            // Console streams are rebuilt after attaching, because writers created before that
            // point are not bound to the new console handles.
            ResetConsoleStreams();
        }

        /// <summary>
        /// A handle is usable only when it is neither zero nor INVALID_HANDLE_VALUE.
        /// </summary>
        private static bool HasValidHandle(int handle)
        {
            var value = GetStdHandle(handle);
            return value != IntPtr.Zero && value != InvalidHandleValue;
        }

        private static void ResetConsoleStreams()
        {
            // Redirected streams are left unchanged so pipes and files keep working. Other streams
            // get UTF-8 writers without a byte-order mark and with AutoFlush, so progress lines
            // appear at once. Any exception here is swallowed and the default console writers stay
            // in use.
            try
            {
                if (!Console.IsOutputRedirected && HasValidHandle(StdOutputHandle))
                {
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                }

                if (!Console.IsErrorRedirected && HasValidHandle(StdErrorHandle))
                {
                    Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
                }
            }
            catch
            {
            }
        }
    }
}
