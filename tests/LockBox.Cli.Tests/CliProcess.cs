using System.Diagnostics;

namespace LockBox.Cli.Tests;

/// <summary>
/// Runs the built CLI the way a user does, in its own process, with HOME (and so the licence,
/// recovery journal and settings folders) in a temp folder of the test's own.
/// </summary>
internal sealed class CliProcess : IDisposable
{
    public string Home { get; } = Directory.CreateTempSubdirectory("lbx-home-").FullName;

    public string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([Home, .. parts])).FullName;

    public (int ExitCode, string Output, string Error) Run(params string[] args) => Run(null, args);

    public (int ExitCode, string Output, string Error) Run(IDictionary<string, string>? environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Home,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LockBox.Cli.dll"));
        args.ToList().ForEach(start.ArgumentList.Add);
        start.Environment["HOME"] = Home;
        start.Environment.Remove("XDG_CONFIG_HOME");
        start.Environment.Remove("XDG_DATA_HOME");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    public void Dispose() => Directory.Delete(Home, true);
}
