/*
 * Exercises UpdateEngine end to end against a ReleaseHost handler. Each test zips the required
 * release files, signs their metadata with a per-test RSA key and serves archive and manifest from
 * the host, then drives Fetch, Verify, Install and Play. The constructor gives every test a fresh
 * temp root and key, and Dispose deletes the root, so installs do not carry over between tests.
 */
namespace PirateKingdoms.Launcher.Tests;
using System.IO.Compression; using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.Json; using Xunit;

/// <summary>
/// Report calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, so a test
/// can record statuses or cancel in the middle of an engine call.
/// </summary>
sealed class OnProgress(Action<TransferProgress> on) : IProgress<TransferProgress> { public void Report(TransferProgress value) => on(value); }

public sealed class UpdateEngineTests : IDisposable
{
    /// <summary>
    /// Publish always serves the newest manifest at ManifestUrl; LatestUrl only resolves once a
    /// test adds a redirect from it.
    /// </summary>
    const string ManifestUrl = "https://releases.test/download/manifest.json", LatestUrl = "https://releases.test/latest/download/manifest.json";
    /// <summary>
    /// The engine gets only the public half of key; root is unique per test instance, so runs do
    /// not share install state.
    /// </summary>
    readonly RSA key = RSA.Create(2048); readonly ReleaseHost host = new(); readonly string root = Path.Combine(Path.GetTempPath(), "pk-tests-" + Guid.NewGuid().ToString("N")); readonly UpdateEngine engine;
    public UpdateEngineTests() => engine = new(root, key.ExportSubjectPublicKeyInfoPem(), host);
    public void Dispose() { engine.Dispose(); key.Dispose(); Directory.Delete(root, true); }

    /// <summary>
    /// Each call overwrites the manifest at ManifestUrl, so the last Publish is what Fetch sees.
    /// edit runs before signing, so tampered metadata still carries a valid signature, and
    /// extraEntry adds a one-byte zip entry not listed in the release files.
    /// </summary>
    SignedRelease Publish(string version, long sequence, Func<GameRelease, GameRelease>? edit = null, string? extraEntry = null)
    {
        // The game executable is copied from the test output folder so Play has a runnable
        // program; every other file holds its name plus the version, so 1.0.0 and 1.1.0 differ in
        // bytes and digests.
        var files = Releases.Required.ToDictionary(p => p, p => p == "PirateKingdomsHomes.exe" ? File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, p)) : Encoding.UTF8.GetBytes(p + version));
        var entries = files.Select(f => (Name: "PirateKingdoms/" + f.Key, Bytes: f.Value)).ToList(); if (extraEntry != null) entries.Add((extraEntry, [1]));
        using var zipped = new MemoryStream();
        // leaveOpen keeps zipped readable, and disposing the ZipArchive writes its central
        // directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in entries) { using var entry = zip.CreateEntry(name).Open(); entry.Write(bytes); }
        var archive = zipped.ToArray(); var url = $"https://releases.test/download/v{version}/PirateKingdoms.zip";
        // Unedited releases are dated a minute ago and expire in 30 days; sizes and digests come
        // from the exact bytes served.
        var release = new GameRelease(1, version, sequence, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(30), url, archive.Length, Releases.Digest(archive), "PirateKingdoms", "Notes " + version, files.Select(f => new ReleaseFile(f.Key, f.Value.Length, Releases.Digest(f.Value))).ToList());
        var signed = Releases.Sign(edit?.Invoke(release) ?? release, key);
        host.Publish(url, archive); host.Publish(ManifestUrl, JsonSerializer.SerializeToUtf8Bytes(signed, Releases.Json)); return signed;
    }
    /// <summary>
    /// Sets user execute on the installed game on non-Windows systems so Play can start it.
    /// </summary>
    async Task<string> Install(SignedRelease signed, bool repair = false)
    {
        await engine.Install(signed, null, repair, default); var folder = engine.Folder(engine.Installed()!); var game = Path.Combine(folder, "PirateKingdomsHomes.exe");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(game, File.GetUnixFileMode(game) | UnixFileMode.UserExecute);
        return folder;
    }
    string InstalledVersion() => engine.Verify(engine.Installed()!.Signed, false).Version;
    /// <summary>
    /// Disposes the process handle after exit; the assertions expect the log to hold the arguments
    /// Play passed to the game.
    /// </summary>
    async Task<string> PlayAndReadLog() { using (var game = await engine.Play()) await game.WaitForExitAsync(); return File.ReadAllText(Path.Combine(root, "logs", "Player.log")).Trim(); }

    [Fact]
    public async Task CheckForUpdatesInstallsTheSignedReleaseThenUpdates()
    {
        // Fetch has to follow the redirect from LatestUrl to the manifest.
        Publish("1.0.0", 1); host.Redirect(LatestUrl, ManifestUrl);
        var signed = await engine.Fetch(LatestUrl, default); var release = engine.Verify(signed, true);
        Assert.Equal(("1.0.0", "Notes 1.0.0"), (release.Version, release.ReleaseNotes));
        var statuses = new List<string>(); var recorder = new OnProgress(p => statuses.Add(p.Status)); await engine.Install(signed, recorder, false, default);
        Assert.Equal("Ready to sail", statuses[^1]);
        var state = engine.Installed()!; Assert.Equal("1.0.0", InstalledVersion());
        foreach (var file in release.Files) Assert.Equal(file.Sha256, await Releases.DigestFile(Path.Combine(engine.Folder(state), file.Path)));
        // Installing the same signed release again is expected to report no progress and keep the
        // same install directory.
        statuses.Clear(); await engine.Install(signed, recorder, false, default);
        Assert.Empty(statuses); Assert.Equal(state.Directory, engine.Installed()!.Directory);
        // Sequence 2 replaces the manifest, so the same LatestUrl now yields 1.1.0.
        Publish("1.1.0", 2); await engine.Install(await engine.Fetch(LatestUrl, default), null, false, default);
        Assert.Equal("1.1.0", InstalledVersion());
    }

    [Fact]
    public async Task RepairReinstallsADamagedGame()
    {
        var signed = Publish("1.0.0", 1); var folder = await Install(signed);
        // Overwriting one installed file breaks its digest, which Play must catch before
        // launching.
        File.WriteAllText(Path.Combine(folder, "UnityPlayer.dll"), "damaged");
        Assert.Contains("Use Repair Installation", (await Assert.ThrowsAsync<InvalidDataException>(() => engine.Play())).Message);
        var repaired = await Install(signed, repair: true);
        // Repair is expected to use a new folder and leave previous.json in the root.
        Assert.NotEqual(folder, repaired); Assert.True(File.Exists(Path.Combine(root, "previous.json")));
        await SafeArchive.VerifyDirectory(repaired, engine.Verify(signed), default);
    }

    [Fact]
    public async Task PlayStartsTheInstalledGameWithItsLogFile()
    {
        Assert.Equal("Install the game first.", (await Assert.ThrowsAsync<IOException>(() => engine.Play())).Message);
        await Install(Publish("1.0.0", 1));
        Assert.Equal("-logFile " + Path.Combine(root, "logs", "Player.log"), await PlayAndReadLog());
    }

    [Fact]
    public async Task CancelLeavesTheInstalledVersionAndNoPartialFiles()
    {
        await Install(Publish("1.0.0", 1)); using var cancel = new CancellationTokenSource();
        // The token is cancelled from inside the progress callback once an Installing status
        // arrives.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.Install(Publish("1.1.0", 2), new OnProgress(p => { if (p.Status.StartsWith("Installing")) cancel.Cancel(); }), false, cancel.Token));
        Assert.Equal("1.0.0", InstalledVersion());
        // No downloads and no .staging- directories may remain after cancelling.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "downloads"))); Assert.Empty(Directory.GetDirectories(Path.Combine(root, "versions"), ".staging-*"));
    }

    [Fact]
    public async Task SignatureMustMatchPayloadAndKeyAndExpiryOnlyStopsNewReleases()
    {
        var signed = Publish("1.0.0", 1); using var other = RSA.Create(2048);
        // Swaps the version inside the base64 payload without re-signing; the second forgery
        // re-signs valid metadata with a key the engine does not trust.
        var changed = signed with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(signed.Payload)).Replace("1.0.0", "9.0.0"))) };
        foreach (var forged in new[] { changed, Releases.Sign(engine.Verify(signed), other) })
            Assert.StartsWith("Release signature is invalid", Assert.Throws<CryptographicException>(() => engine.Verify(forged)).Message);
        // Fetch must refuse this expired release, yet the same metadata written straight into
        // current.json still reads back as installed.
        var expired = Publish("1.0.0", 1, r => r with { ReleaseDate = DateTimeOffset.UtcNow.AddDays(-2), Expires = DateTimeOffset.UtcNow.AddDays(-1) });
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.Fetch(ManifestUrl, default));
        File.WriteAllBytes(Path.Combine(root, "current.json"), JsonSerializer.SerializeToUtf8Bytes(new InstalledRelease("1.0.0", expired), Releases.Json));
        Assert.Equal("1.0.0", InstalledVersion());
    }

    /// <summary>
    /// Each case breaks one rule: a required file dropped, a plain http download URL, or an extra
    /// path that climbs out, uses a backslash, has a drive prefix or is a reserved device name.
    /// </summary>
    [Theory, InlineData("missing"), InlineData("http"), InlineData("../x"), InlineData("a\\b"), InlineData("C:x"), InlineData("CON.txt")]
    public void InvalidMetadataIsRefused(string fault) => Assert.Throws<InvalidDataException>(() => engine.Verify(Publish("1.0.0", 1, r => fault switch
    {
        "missing" => r with { Files = r.Files.Skip(1).ToList() },
        "http" => r with { DownloadUrl = "http://releases.test/download/v1.0.0/PirateKingdoms.zip" },
        _ => r with { Files = [.. r.Files, new ReleaseFile(fault, 1, r.Sha256)] }
    })));

    [Fact]
    public async Task OlderOrChangedSequenceIsRefused()
    {
        // With sequence 2 installed, sequence 1 is refused as older and another version reusing
        // sequence 2 as a changed sequence.
        await Install(Publish("1.1.0", 2));
        Assert.StartsWith("Older release metadata rejected", (await Assert.ThrowsAsync<InvalidDataException>(() => engine.Install(Publish("1.0.0", 1), null, false, default))).Message);
        Assert.StartsWith("Publisher changed an existing release sequence", (await Assert.ThrowsAsync<InvalidDataException>(() => engine.Install(Publish("1.1.1", 2), null, false, default))).Message);
    }

    [Fact]
    public async Task MissingManifestAndRedirectToHttpAreRefused()
    {
        // Nothing is published, so the host's 404 surfaces as HttpRequestException carrying that
        // status.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<HttpRequestException>(() => engine.Fetch(ManifestUrl, default))).StatusCode);
        // A redirect from https to http must be refused.
        host.Redirect(LatestUrl, "http://releases.test/download/manifest.json");
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.Fetch(LatestUrl, default));
    }

    [Fact]
    public async Task ArchiveWithAnotherChecksumIsRefusedAndTheInstalledVersionKept()
    {
        await Install(Publish("1.0.0", 1));
        // The signed archive digest no longer matches the published zip, so the checksum step
        // fails and 1.0.0 stays installed.
        Assert.StartsWith("Archive checksum failed", (await Assert.ThrowsAsync<InvalidDataException>(() => engine.Install(Publish("1.1.0", 2, r => r with { Sha256 = new string('0', 64) }), null, false, default))).Message);
        Assert.Equal("1.0.0", InstalledVersion());
    }

    /// <summary>
    /// One entry lies outside the PirateKingdoms folder, the other inside it but absent from the
    /// file list; both refuse the install.
    /// </summary>
    [Theory, InlineData("Other/x.txt"), InlineData("PirateKingdoms/extra.txt")]
    public async Task ArchiveEntryOutsideTheReleaseIsRefused(string entry)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.Install(Publish("1.0.0", 1, extraEntry: entry), null, false, default));
        Assert.Null(engine.Installed());
    }

    [Fact]
    public async Task UnexpectedInstalledFileStopsPlayButLogsDoNot()
    {
        var folder = await Install(Publish("1.0.0", 1));
        // A file under Logs in the install folder does not block Play, but an unlisted file such
        // as extra.dll does.
        Directory.CreateDirectory(Path.Combine(folder, "Logs")); File.WriteAllText(Path.Combine(folder, "Logs", "game.log"), "");
        Assert.StartsWith("-logFile", await PlayAndReadLog());
        File.WriteAllText(Path.Combine(folder, "extra.dll"), "");
        Assert.StartsWith("Unexpected file in installation", (await Assert.ThrowsAsync<InvalidDataException>(() => engine.Play())).Message);
    }
}
