/*
 * Manages one game installation under a root folder. It fetches signed release manifests over
 * HTTPS and downloads and checks the release archive. It then extracts the archive into a staging
 * folder, moves that folder into versions and records it in current.json. Install and Play each
 * hold operation.lock, opened with FileShare.None, for their whole run, so a second concurrent
 * call fails to open the lock instead of running alongside the first. The check for a running game
 * is repeated wherever the game could have started in the meantime.
 */
namespace PirateKingdoms.Launcher;
using System.Diagnostics; using System.Net.Http; using System.Text.Json;

public sealed class UpdateEngine : IDisposable
{
    readonly HttpClient http; readonly string root; readonly string key;
    public string Root => root;
    public UpdateEngine(string root, string publicKey, HttpMessageHandler? handler = null)
    {
        // The default handler has redirects turned off, so Get follows each hop itself and checks
        // it; with an infinite timeout, long downloads are ended only by the cancellation token.
        this.root = Path.GetFullPath(root); key = publicKey; http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PirateKingdomsLauncher/1.0"); Directory.CreateDirectory(root);
    }
    /// <summary>
    /// Every Process object returned is disposed, including when none of them is running.
    /// </summary>
    public static bool GameRunning() { var p = Process.GetProcessesByName("PirateKingdomsHomes"); try { return p.Any(x => !x.HasExited); } finally { foreach (var x in p) x.Dispose(); } }
    FileStream Lock() => new(Path.Combine(root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    public InstalledRelease? Installed()
    {
        string p = Path.Combine(root, "current.json"); if (!File.Exists(p)) return null;
        var state = JsonSerializer.Deserialize<InstalledRelease>(File.ReadAllBytes(p), Releases.Json) ?? throw new InvalidDataException("Invalid installation state.");
        // The recorded directory may not contain '/', and its stored signature is checked with
        // fresh set to false, as in every check of an already installed release.
        Releases.SafeRelative(state.Directory); if (state.Directory.Contains('/')) throw new InvalidDataException("Invalid installed directory.");
        Releases.Verify(state.Signed, key, false); return state;
    }
    public string Folder(InstalledRelease state) => Path.Combine(root, "versions", state.Directory);
    async Task<HttpResponseMessage> Get(string url, CancellationToken token)
    {
        var uri = Releases.RequireHttps(url);
        // At most 8 requests are made; if all 8 return a 3xx status the method throws. A relative
        // Location is resolved against the current URI, and every hop must pass RequireHttps.
        for (int redirects = 0; redirects < 8; redirects++)
        {
            var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            int code = (int)response.StatusCode;
            if (code is >= 300 and < 400)
            {
                var next = response.Headers.Location; response.Dispose();
                if (next is null) throw new HttpRequestException("Missing redirect location.");
                uri = Releases.RequireHttps(new Uri(uri, next).AbsoluteUri); continue;
            }
            response.EnsureSuccessStatusCode(); return response;
        }
        throw new HttpRequestException("Too many download redirects.");
    }
    public async Task<SignedRelease> Fetch(string manifestUrl, CancellationToken token)
    {
        using var response = await Get(manifestUrl, token);
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream(); var buffer = new byte[16384]; int n;
        // The limit is checked before each write, so the buffered manifest never grows past
        // 4,000,000 bytes.
        while ((n = await stream.ReadAsync(buffer, token)) > 0) { if (output.Length + n > 4_000_000) throw new InvalidDataException("Release manifest too large."); output.Write(buffer, 0, n); }
        var signed = JsonSerializer.Deserialize<SignedRelease>(output.ToArray(), Releases.Json) ?? throw new InvalidDataException("Empty manifest.");
        Releases.Verify(signed, key, true); return signed;
    }
    public GameRelease Verify(SignedRelease signed, bool fresh = true) => Releases.Verify(signed, key, fresh);
    public async Task Install(SignedRelease signed, IProgress<TransferProgress>? progress, bool repair, CancellationToken token)
    {
        using var operation = Lock(); var release = Verify(signed);
        var existing = Installed(); var oldRelease = existing is null ? null : Verify(existing.Signed, false);
        // For example, with sequence 5 installed, sequence 4 is rejected and sequence 5 with a
        // different archive hash is rejected. Sequence 5 with the same hash returns below without
        // doing any work unless repair is set.
        if (oldRelease is not null && release.Sequence < oldRelease.Sequence) throw new InvalidDataException("Older release metadata rejected. Publisher must issue a higher signed sequence for rollback.");
        if (oldRelease is not null && release.Sequence == oldRelease.Sequence && !release.Sha256.Equals(oldRelease.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Publisher changed an existing release sequence.");
        if (!repair && oldRelease is not null && release.Sequence == oldRelease.Sequence) return;
        if (GameRunning()) throw new IOException("Close Pirate Kingdoms before installing or repairing.");
        // This covers room for the archive, the extracted files and a 64 MiB margin: a
        // 1,000,000-byte download with 3,000,000 bytes of files needs 71,108,864 bytes. The
        // checked block turns an overflowing sum into an OverflowException.
        long needed = checked(release.DownloadSize + release.Files.Sum(f => f.Bytes) + 64L * 1024 * 1024);
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < needed) throw new IOException("Not enough free disk space for a complete staged update.");
        var downloads = Path.Combine(root, "downloads"); Directory.CreateDirectory(downloads);
        var archive = Path.Combine(downloads, Guid.NewGuid().ToString("N") + ".partial");
        var versions = Path.Combine(root, "versions"); Directory.CreateDirectory(versions);
        // The GUID in id gives each repair of the same release its own folder, so Directory.Move
        // does not collide with an earlier install of that release.
        string id = release.Version + "-" + release.Sha256[..12] + "-" + Guid.NewGuid().ToString("N"); var stage = Path.Combine(versions, ".staging-" + Guid.NewGuid().ToString("N")); var complete = Path.Combine(versions, id);
        // The finally block deletes the partial archive and any staging folder on every exit;
        // after a successful move the staging path no longer exists.
        try
        {
            var stopwatch = Stopwatch.StartNew(); long received = 0;
            using (var response = await Get(release.DownloadUrl, token))
            {
                // A missing Content-Length is accepted; the byte count in the loop still enforces
                // the signed size.
                if (response.Content.Headers.ContentLength is long length && length != release.DownloadSize) throw new InvalidDataException("Download size does not match signed release.");
                using var input = await response.Content.ReadAsStreamAsync(token);
                using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[128 * 1024]; int n; double lastReport = 0;
                while ((n = await input.ReadAsync(buffer, token)) > 0)
                {
                    received += n; if (received > release.DownloadSize) throw new InvalidDataException("Download exceeds signed size.");
                    await output.WriteAsync(buffer.AsMemory(0, n), token);
                    // Progress is reported roughly every 0.15 seconds; the rate is bytes received
                    // divided by elapsed seconds, with elapsed time floored at 0.1.
                    if (stopwatch.Elapsed.TotalSeconds - lastReport > .15) { lastReport = stopwatch.Elapsed.TotalSeconds; progress?.Report(new("Downloading", received, release.DownloadSize, received / Math.Max(.1, lastReport))); }
                }
            }
            if (received != release.DownloadSize) throw new InvalidDataException("Download interrupted or incomplete.");
            progress?.Report(new("Verifying archive", received, received, 0));
            if (!(await Releases.DigestFile(archive, token)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archive checksum failed. Previous installation retained.");
            if (GameRunning()) throw new IOException("Game started during download. Close it and check for updates again.");
            progress?.Report(new("Installing into a fresh staging folder", received, received, 0));
            // Extract requires a folder that does not exist yet, which the GUID-named stage
            // provides; VerifyDirectory then reads back everything that was written.
            await SafeArchive.Extract(archive, stage, release, token); await SafeArchive.VerifyDirectory(stage, release, token);
            token.ThrowIfCancellationRequested(); if (GameRunning()) throw new IOException("Game is running; activation postponed. Previous version retained.");
            // current.json changes only after the complete folder is in place, and the older
            // version's folder is left where it is.
            Directory.Move(stage, complete);
            var state = new InstalledRelease(id, signed);
            Activate(state);
            progress?.Report(new("Ready to sail", received, received, 0));
        }
        finally { if (File.Exists(archive)) File.Delete(archive); if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
    void Activate(InstalledRelease state)
    {
        // The state is written in full to a uniquely named temporary file and flushed to disk
        // before it replaces current.json, keeping the old file as previous.json. On a first
        // install there is nothing to replace, so the file is simply moved in.
        var current = Path.Combine(root, "current.json"); var temp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".json");
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, state, Releases.Json); stream.Flush(true); }
        if (File.Exists(current)) File.Replace(temp, current, Path.Combine(root, "previous.json"), true);
        else File.Move(temp, current);
    }
    public async Task<Process> Play(CancellationToken token = default, bool diagnostic = false)
    {
        using var installOperation = Lock();
        if (GameRunning()) throw new IOException("Pirate Kingdoms is already running.");
        var state = Installed() ?? throw new IOException("Install the game first."); var directory = Folder(state);
        // The files are verified before every launch; the game check is repeated afterwards
        // because verification reads every file and can take a while.
        await SafeArchive.VerifyDirectory(directory, Verify(state.Signed, false), token);
        if (GameRunning()) throw new IOException("Pirate Kingdoms is already running.");
        var logs = Path.Combine(root, "logs"); Directory.CreateDirectory(logs);
        // The MONO variables are removed from the environment the game inherits, so the launcher's
        // own settings for them do not reach the game.
        var startInfo = new ProcessStartInfo(Path.Combine(directory, "PirateKingdomsHomes.exe"))
        {
            WorkingDirectory = directory, UseShellExecute = false
        }; foreach (var variable in new[] { "MONO_PATH", "MONO_CFG_DIR", "MONO_ENV_OPTIONS", "MONO_OPTIONS" }) startInfo.Environment.Remove(variable);
        startInfo.ArgumentList.Add("-logFile"); startInfo.ArgumentList.Add(Path.Combine(logs, "Player.log"));
        if (diagnostic) { startInfo.ArgumentList.Add("-pkStartupProbe"); startInfo.WindowStyle = ProcessWindowStyle.Hidden; }
        // Process.Start can return null, which is turned into an IOException.
        return Process.Start(startInfo) ?? throw new IOException("Windows did not start the game.");
    }
    public void Dispose() => http.Dispose();
}
