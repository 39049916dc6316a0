using System.Security.Cryptography;
using LockBox.Licensing;

namespace LockBox.Cli.Tests;

/// <summary>
/// Pro and Max features behind the licence gate: requests whose LicenseEdition is Pro or Max, made
/// through LockBoxContainerService itself.
/// </summary>
public sealed class ContainerServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lbx-service-").FullName;
    private readonly string _source;

    public ContainerServiceTests()
    {
        _source = Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        Directory.CreateDirectory(Path.Combine(_source, "nested"));
        File.WriteAllText(Path.Combine(_source, "text.txt"), string.Concat(Enumerable.Repeat("compressible text ", 20_000)));
        File.WriteAllBytes(Path.Combine(_source, "nested", "random.bin"), RandomNumberGenerator.GetBytes(150_000));
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Compression_MakesACompressibleFolderSmaller_AndOpensBack()
    {
        await Create("plain.lbx", LicenseEdition.Pro);
        await Create("compressed.lbx", LicenseEdition.Pro, compress: true);
        await Open("compressed.lbx");

        Assert.True(new FileInfo(Path.Combine(_root, "compressed.lbx")).Length < new FileInfo(Path.Combine(_root, "plain.lbx")).Length - 300_000);
        ContainerCliTests.AssertSameTree(_source, Path.Combine(_root, "restored"));
    }

    [Fact]
    public async Task Padding_GrowsTheContainerByThePadding_AndLeavesTheFilesUnchanged()
    {
        await Create("plain.lbx", LicenseEdition.Pro);
        await Create("padded.lbx", LicenseEdition.Pro, padding: 1_000_000);
        var result = await Verify("padded.lbx");
        await Open("padded.lbx");

        var growth = new FileInfo(Path.Combine(_root, "padded.lbx")).Length - new FileInfo(Path.Combine(_root, "plain.lbx")).Length;
        Assert.InRange(growth, 999_000, 1_001_000);
        Assert.Equal(1_000_000, result.PaddingBytes);
        Assert.Contains("Padding: present", result.ToDisplayText());
        ContainerCliTests.AssertSameTree(_source, Path.Combine(_root, "restored"));
    }

    [Fact]
    public async Task Split_WritesNumberedParts_ThatOpenBackTogether()
    {
        await Create("split.lbx", LicenseEdition.Pro, split: 150_000);
        var result = await Verify("split.lbx");
        await Open("split.lbx");

        Assert.Equal(4, result.PartCount);
        Assert.Equal(150_000, new FileInfo(Path.Combine(_root, "split.lbx2")).Length);
        Assert.False(File.Exists(Path.Combine(_root, "split.lbx4")));
        ContainerCliTests.AssertSameTree(_source, Path.Combine(_root, "restored"));
    }

    [Fact]
    public async Task TheDestructionPassword_EnteredAsMaster_OverwritesAndRemovesEveryPart()
    {
        await Create("doomed.lbx", LicenseEdition.Max, split: 200_000, destruction: "panic");
        var request = new OpenContainerRequest { ContainerPath = Path.Combine(_root, "doomed.lbx"), OutputFolderPath = Path.Combine(_root, "restored"), MasterPassword = "panic", LayerKeysInOriginalOrder = ["k1", "k2"] };

        var error = await Assert.ThrowsAsync<ContainerDestructionTriggeredException>(() => LockBoxContainerService.OpenContainerAsync(request, null, CancellationToken.None));

        Assert.Contains("overwritten and removed", error.Message);
        Assert.Empty(Directory.GetFiles(_root));
        Assert.False(Directory.Exists(Path.Combine(_root, "restored")));
    }

    [Fact]
    public async Task AFreeRequest_IsHeldToTheFreePolicyByTheServiceItself()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Create("free.lbx", LicenseEdition.Free, compress: true));

        Assert.Equal("Compression is not available in the Free edition.", error.Message);
        Assert.Empty(Directory.GetFiles(_root));
    }

    [Fact]
    public void EveryProfile_RoundTrips_AndDetectsAChangedByte()
    {
        var plain = RandomNumberGenerator.GetBytes(70_000);
        foreach (var profile in CryptoProfiles.All)
        {
            var salt = RandomNumberGenerator.GetBytes(LockBoxCrypto.SaltBytes);
            var nonce = RandomNumberGenerator.GetBytes(LockBoxCrypto.NonceBytes(profile));
            var (material, _) = LockBoxCrypto.DeriveLayerKey(profile, "layer key", salt, 1000);
            using var encrypted = new MemoryStream();
            LockBoxCrypto.TransformLayer(profile, material, nonce, true, new MemoryStream(plain), plain.Length, encrypted, CancellationToken.None);
            var cipher = encrypted.ToArray();

            using var decrypted = new MemoryStream();
            LockBoxCrypto.TransformLayer(profile, material, nonce, false, new MemoryStream(cipher), cipher.Length, decrypted, CancellationToken.None);
            Assert.True(plain.AsSpan().SequenceEqual(decrypted.ToArray()), profile.Id);
            Assert.False(cipher.AsSpan(0, 1000).SequenceEqual(plain.AsSpan(0, 1000)), profile.Id);

            cipher[cipher.Length / 3] ^= 1;
            Assert.Throws<CryptographicException>(() => LockBoxCrypto.TransformLayer(profile, material, nonce, false, new MemoryStream(cipher), cipher.Length, Stream.Null, CancellationToken.None));
        }
    }

    [Fact]
    public async Task TheScheduler_WithItsDefaultCreate_MakesAContainerThatOpens()
    {
        using var scheduler = new ContainerSchedulerService(tempRootPath: Path.Combine(_root, "scheduler"), autoStart: false);
        scheduler.AddTask(new ScheduledContainerTaskDefinition
        {
            Name = "nightly",
            Frequency = ContainerScheduleFrequency.Daily,
            StartAt = DateTimeOffset.Now.AddMinutes(-1),
            Request = Request("scheduled.lbx", LicenseEdition.Max),
        });

        await scheduler.RunDueTasksAsync(DateTimeOffset.Now, CancellationToken.None);
        while (scheduler.Tasks[0].IsRunning)
        {
            await Task.Delay(20);
        }

        Assert.Equal(ScheduledContainerTaskState.Succeeded, scheduler.Tasks[0].State);
        await Open("scheduled.lbx");
        ContainerCliTests.AssertSameTree(_source, Path.Combine(_root, "restored"));
    }

    private CreateContainerRequest Request(string name, LicenseEdition edition, bool compress = false, long padding = 0, long split = 0, string? destruction = null) => new()
    {
        SourceFolderPath = _source,
        OutputContainerPath = Path.Combine(_root, name),
        MasterPassword = "master",
        Layers = [new EncryptionLayerRequest { Index = 1, AlgorithmId = "StreamHigh/XChaCha20-Poly1305-512", Key = "k1" }, new EncryptionLayerRequest { Index = 2, AlgorithmId = "Stream/AES-Anubis-Twofish", Key = "k2" }],
        CompressionEnabled = compress,
        PaddingBytes = padding,
        SplitPartSizeBytes = split,
        DestructionPassword = destruction,
        LicenseEdition = edition,
    };

    private Task<TimeSpan> Create(string name, LicenseEdition edition, bool compress = false, long padding = 0, long split = 0, string? destruction = null)
        => LockBoxContainerService.CreateContainerAsync(Request(name, edition, compress, padding, split, destruction), null, CancellationToken.None);

    private Task<TimeSpan> Open(string name) => LockBoxContainerService.OpenContainerAsync(
        new OpenContainerRequest { ContainerPath = Path.Combine(_root, name), OutputFolderPath = Path.Combine(_root, "restored"), MasterPassword = "master", LayerKeysInOriginalOrder = ["k1", "k2"] },
        null,
        CancellationToken.None);

    private Task<ContainerVerificationResult> Verify(string name) => LockBoxContainerService.VerifyContainerAsync(
        new VerifyContainerRequest { ContainerPath = Path.Combine(_root, name), MasterPassword = "master", LayerKeysInOriginalOrder = ["k1", "k2"] },
        null,
        CancellationToken.None);
}
