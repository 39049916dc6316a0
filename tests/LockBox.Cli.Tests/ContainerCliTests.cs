using System.Diagnostics;
using System.Text.Json;

namespace LockBox.Cli.Tests;

/// <summary>
/// Containers made and opened by the built CLI in the Free edition, on folders with nested
/// folders, several files, an empty file and an empty folder.
/// </summary>
public sealed class ContainerCliTests : IDisposable
{
    private readonly CliProcess _cli = new();
    private readonly string _source;

    public ContainerCliTests()
    {
        _source = _cli.Folder("source");
        Directory.CreateDirectory(Path.Combine(_source, "nested", "deeper"));
        Directory.CreateDirectory(Path.Combine(_source, "empty folder"));
        File.WriteAllText(Path.Combine(_source, "readme.txt"), "hello");
        File.WriteAllBytes(Path.Combine(_source, "empty.bin"), []);
        File.WriteAllBytes(Path.Combine(_source, "nested", "deeper", "data.bin"), Enumerable.Range(0, 300_000).Select(index => (byte)(index * 7)).ToArray());
    }

    public void Dispose() => _cli.Dispose();

    [Fact]
    public void CreateThenOpen_WithKeysFromEverySource_BringsBackEveryFileByteForByte()
    {
        File.WriteAllText(Path.Combine(_cli.Home, "layer3.txt"), "third key\n");
        File.WriteAllText(Path.Combine(_cli.Home, "master.txt"), "master password\n");
        var environment = new Dictionary<string, string> { ["LBX_MASTER"] = "master password", ["LBX_L2"] = "second key" };

        var create = _cli.Run(environment, "create", "-s", _source, "-o", Container(), "--master-env", "LBX_MASTER",
            "--layer", "AES-GCM=first key", "--layer-env", "SERPENT=LBX_L2", "--layer-file", "XChaCha20-Poly1305=" + Path.Combine(_cli.Home, "layer3.txt"));
        var open = _cli.Run(environment, "open", "-c", Container(), "-o", Restored(), "--master-file", Path.Combine(_cli.Home, "master.txt"),
            "-k", "first key", "--key-env", "LBX_L2", "--key-file", Path.Combine(_cli.Home, "layer3.txt"));

        Assert.Equal(0, create.ExitCode);
        Assert.Contains("Created: " + Container(), create.Output);
        Assert.Equal(0, open.ExitCode);
        AssertSameTree(_source, Restored());
    }

    [Fact]
    public void Create_PastTheFreePolicy_ExitsThreeListingEveryRestriction()
    {
        var (exitCode, _, error) = _cli.Run("create", "-s", _source, "-o", Container(), "--master", "m",
            "--layer", "AES=1", "--layer", "AES=2", "--layer", "AES=3", "--layer", "Stream/AES-Anubis-Twofish=4",
            "--compress", "--padding", "1MB", "--split", "1MB", "--destruction-password", "d");

        Assert.Equal(3, exitCode);
        foreach (var restriction in new[] { "At most 3 encryption layers", "Compression is", "Padding is", "Container splitting is", "A destruction password is", "The Stream (AES + Anubis + Twofish) algorithm is" })
        {
            Assert.Contains("WARNING: " + restriction, error);
        }

        Assert.False(File.Exists(Container()));
    }

    [Fact]
    public void Create_ReportsOutputInsideTheSourceAMissingSourceAnUnknownAlgorithmAndAnUnsetVariable()
    {
        var inside = _cli.Run("create", "-s", _source, "-o", Path.Combine(_source, "box.lbx"), "--master", "m", "--layer", "AES=1");
        var missing = _cli.Run("create", "-s", Path.Combine(_cli.Home, "gone"), "-o", Container(), "--master", "m", "--layer", "AES=1");
        var unknown = _cli.Run("create", "-s", _source, "-o", Container(), "--master", "m", "-a", "ROT13", "-k", "1");
        var unset = _cli.Run("create", "-s", _source, "-o", Container(), "--master-env", "LBX_NOT_SET", "--layer", "AES=1");

        Assert.Equal((1, "Error: The container cannot be written inside the source folder."), (inside.ExitCode, LastLine(inside.Error)));
        Assert.Equal((1, "Error: The source folder does not exist: " + Path.Combine(_cli.Home, "gone")), (missing.ExitCode, LastLine(missing.Error)));
        Assert.Equal((1, "Error: Unknown encryption algorithm: ROT13. Run the algorithms command for the list."), (unknown.ExitCode, LastLine(unknown.Error)));
        Assert.Equal(2, unset.ExitCode);
        Assert.StartsWith("Usage error: Environment variable for master password is not set: LBX_NOT_SET", unset.Error);
    }

    [Fact]
    public void Open_FailsClearlyForAWrongMasterAWrongKeyAWrongKeyCountAndDamage_AndWritesNothing()
    {
        Assert.Equal(0, _cli.Run("create", "-s", _source, "-o", Container(), "--master", "m", "--layer", "AES-CBC=1", "--layer", "TWOFISH=2").ExitCode);
        var damaged = Path.Combine(_cli.Home, "damaged.lbx");
        var bytes = File.ReadAllBytes(Container());
        bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(damaged, bytes);

        var cases = new[]
        {
            (Container(), "wrong", new[] { "1", "2" }, "The master password is wrong, or the container header is damaged."),
            (Container(), "m", ["1", "x"], "The key for layer 2 is wrong."),
            (Container(), "m", ["1"], "The container has 2 encryption layers, but 1 layer keys were given."),
            (damaged, "m", ["1", "2"], "The container is damaged: layer 2 failed authentication."),
        };
        foreach (var (container, master, keys, message) in cases)
        {
            var (exitCode, _, error) = _cli.Run(["open", "-c", container, "-o", Restored(), "--master", master, .. keys.SelectMany(key => new[] { "-k", key })]);
            Assert.Equal(1, exitCode);
            Assert.Equal("Error: " + message, LastLine(error));
            Assert.False(Directory.Exists(Restored()));
        }
    }

    [Fact]
    public void Verify_PrintsTheReport_AndADamagedContainerFails()
    {
        _cli.Run("create", "-s", _source, "-o", Container(), "--master", "m", "-a", "CAMELLIA", "-k", "1", "-a", "AES-GCM", "-k", "2");

        var (exitCode, output, _) = _cli.Run("verify", Container(), "--master", "m", "-k", "1", "-k", "2");
        File.WriteAllBytes(Container(), File.ReadAllBytes(Container())[..^10]);
        var damaged = _cli.Run("verify", "-c", Container(), "--master", "m", "-k", "1", "-k", "2");

        Assert.Equal(0, exitCode);
        Assert.Equal(
            ["Container: box.lbx", "Parts: 1", "Metadata: decrypted with the master password", "  Layer 1: CAMELLIA", "  Layer 2: AES-GCM", "Archive:", "  Files: 3", "Result: the container is valid."],
            output.TrimEnd().Split(Environment.NewLine));
        Assert.Equal(1, damaged.ExitCode);
        Assert.Equal("Error: The container is damaged or incomplete.", LastLine(damaged.Error));
    }

    [Fact]
    public void RandomKeys_WriteAKeyArchiveAndPrintItsPassword_ThatOpensTheContainer()
    {
        var archive = Path.Combine(_cli.Home, "keys.lbxkeys");
        var create = _cli.Run("create", "--random-keys", "-a", "AES-GCM", "-a", "RC6", "-s", _source, "-o", Container(), "--master", "m", "--keys-archive", archive);
        var password = create.Output.Split(Environment.NewLine).Single(line => line.StartsWith("Keys archive password: ")).Split(": ")[1];

        var wrong = _cli.Run("open", "-c", Container(), "-o", Restored(), "--master", "m", "--keys-archive", archive, "--keys-archive-password", "wrong");
        var open = _cli.Run(new Dictionary<string, string> { ["LBX_ARCHIVE"] = password }, "open", "-c", Container(), "-o", Restored(), "--master", "m", "--keys-archive", archive, "--keys-archive-password-env", "LBX_ARCHIVE");

        Assert.Equal(0, create.ExitCode);
        Assert.Equal(1, wrong.ExitCode);
        Assert.Equal("Error: Cannot read the key archive: the password is wrong or the archive is damaged.", LastLine(wrong.Error));
        Assert.Equal(0, open.ExitCode);
        AssertSameTree(_source, Restored());
    }

    [Fact]
    public void DeleteSource_RemovesTheSourceOnlyAfterSuccess_AndVerifyAfterCreateChecksTheContainer()
    {
        var failed = _cli.Run("create", "-s", _source, "-o", Path.Combine(_source, "box.lbx"), "--master", "m", "--layer", "AES=1", "--delete-source");
        Assert.True(File.Exists(Path.Combine(_source, "readme.txt")));

        var deleted = _cli.Run("create", "-s", _source, "-o", Container(), "--master", "m", "--layer", "AES=1", "--delete-source", "--verify-after-create");

        Assert.Equal(1, failed.ExitCode);
        Assert.Equal(0, deleted.ExitCode);
        Assert.Contains("Verifying the new container", deleted.Error);
        Assert.False(Directory.Exists(_source));
        Assert.Equal(0, _cli.Run("verify", Container(), "--master", "m", "-k", "1").ExitCode);
    }

    [Fact]
    public void Script_RunsKeygenCreateAndOpen_StoppingAtAFailureOnlyWithStopOnError()
    {
        string Script(bool stopOnError)
        {
            var path = Path.Combine(_cli.Home, $"script-{stopOnError}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                stopOnError,
                commands = new object[]
                {
                    new { command = "keygen", count = 2 },
                    new { command = "open", container = Path.Combine(_cli.Home, "missing.lbx"), output = Restored(), masterPassword = "m", keys = new[] { "1" } },
                    new { command = "create", source = _source, output = Container(), masterPassword = "m", layers = new[] { new { algorithm = "AES-GCM", key = "1" } } },
                    new { command = "open", container = Container(), output = Restored(), masterPassword = "m", keys = new[] { "1" } },
                },
            }));
            return path;
        }

        var stopping = _cli.Run("script", Script(true));
        Assert.Equal(1, stopping.ExitCode);
        Assert.Equal(2, stopping.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.False(File.Exists(Container()));

        var continuing = _cli.Run("script", Script(false));
        Assert.Equal(0, continuing.ExitCode);
        Assert.Contains("Script step failed: The container does not exist: " + Path.Combine(_cli.Home, "missing.lbx"), continuing.Error);
        AssertSameTree(_source, Restored());
    }

    [Fact]
    public void ACreateKilledMidWay_LeavesAJournal_AndTheNextStartRemovesWhatItWrote()
    {
        using (var large = File.Create(Path.Combine(_source, "large.bin")))
        {
            large.SetLength(200L * 1024 * 1024);
        }

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _cli.Home };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "LockBox.Cli.dll"), "create", "-s", _source, "-o", Container(), "--master", "m", "--layer", "AES=1", "--layer", "SERPENT=2", "--quiet" })
        {
            start.ArgumentList.Add(arg);
        }

        start.Environment["HOME"] = _cli.Home;
        var journals = Path.Combine(_cli.Home, ".local", "share", "LockBox", "Recovery");
        var output = Path.GetDirectoryName(Container())!;
        using (var process = Process.Start(start)!)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!Directory.Exists(output) || !Directory.EnumerateFiles(output, "*.layer1.tmp").Any())
            {
                Assert.True(DateTime.UtcNow < deadline && !process.HasExited, "the create ended before it could be interrupted");
                Thread.Sleep(5);
            }

            process.Kill();
            process.WaitForExit();
        }

        Assert.NotEmpty(Directory.GetFiles(journals, "*.json"));
        Assert.NotEmpty(Directory.GetFiles(output));

        var next = _cli.Run("keygen");

        Assert.Contains("An interrupted LockBox operation was found.", next.Error);
        Assert.False(Directory.Exists(output));
        Assert.Empty(Directory.GetFiles(journals, "*.json"));
    }

    private string Container() => Path.Combine(_cli.Home, "out", "box.lbx");

    private string Restored() => Path.Combine(_cli.Home, "restored");

    private static string LastLine(string text) => text.TrimEnd().Split(Environment.NewLine)[^1];

    internal static void AssertSameTree(string expected, string actual)
    {
        static IEnumerable<string> Entries(string root) => Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(path => Path.GetRelativePath(root, path)).Order();

        Assert.Equal(Entries(expected), Entries(actual));
        foreach (var file in Directory.EnumerateFiles(expected, "*", SearchOption.AllDirectories))
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(actual, Path.GetRelativePath(expected, file))));
        }
    }
}
