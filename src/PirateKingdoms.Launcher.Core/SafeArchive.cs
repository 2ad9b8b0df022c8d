/*
 * Unpacks a release zip into a brand-new folder and checks every entry against the signed file
 * list. Extract rejects link entries, entries outside the release root, and files that are
 * unlisted, duplicated or the wrong size. It hashes each file as it writes it, and it fails if any
 * listed file never appeared. VerifyDirectory then rechecks a finished folder: it reads back each
 * listed file's size and digest, and it rejects any unlisted file that is not under Logs.
 */
namespace PirateKingdoms.Launcher;
using System.IO.Compression;
using System.Security.Cryptography;

public static class SafeArchive
{
    public static async Task Extract(string archive, string destination, GameRelease release, CancellationToken token)
    {
        // Because the folder is always fresh, the CreateNew opens below cannot run into files left
        // by an earlier attempt.
        if (Directory.Exists(destination)) throw new IOException("Staging destination must be new.");
        Directory.CreateDirectory(destination);
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count > 40000) throw new InvalidDataException("Too many archive entries.");
        // The keys ignore case, so ToDictionary throws if the manifest lists two paths that differ
        // only in case.
        var expected = release.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            var raw = entry.FullName.Replace('\\', '/');
            bool isDirectory = raw.EndsWith('/');
            var full = isDirectory ? raw.TrimEnd('/') : raw;
            Releases.SafeRelative(full);
            const uint posixTypeMask = 0xF000, symlink = 0xA000;
            // The low bits hold Windows attributes and the top 16 bits a Unix mode; for example,
            // mode 0120777 shifts to 0xA1FF, masks to 0xA000 and is treated as a symlink.
            bool linkAttribute = (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0 || (((uint)entry.ExternalAttributes >> 16) & posixTypeMask) == symlink;
            if (linkAttribute) throw new InvalidDataException("Archive links are forbidden.");
            if (full == release.RootDirectory && isDirectory) continue;
            // This prefix test is ordinal and case-sensitive, unlike the path lookups; with root
            // "Game", the entry "Game/Data/a.bin" becomes "Data/a.bin" on the next line.
            if (!full.StartsWith(release.RootDirectory + "/", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected archive root.");
            var path = full[(release.RootDirectory.Length + 1)..];
            Releases.SafeRelative(path);
            if (isDirectory) continue;
            // Only expected paths ever enter seen, so after the loop equal counts mean that no
            // listed file is missing.
            if (!seen.Add(path) || !expected.TryGetValue(path, out var file) || entry.Length != file.Bytes) throw new InvalidDataException("Unexpected, duplicate or wrong-sized archive file: " + path);
            var target = Path.Combine(destination, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input = entry.Open();
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[128 * 1024]; long written = 0; int count;
            while ((count = await input.ReadAsync(buffer, token)) > 0)
            {
                // entry.Length is only the value stored in the header, so the bytes actually
                // expanded are counted, and extraction stops as soon as they pass the declared
                // size.
                written += count; if (written > file.Bytes) throw new InvalidDataException("Expanded file exceeds declared size.");
                hash.AppendData(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), token);
            }
            // Convert.ToHexString produces uppercase hex, which is why the comparison ignores
            // case.
            if (written != file.Bytes || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Extracted file checksum failed: " + path);
        }
        if (seen.Count != expected.Count) throw new InvalidDataException("Archive is incomplete.");
    }
    public static async Task VerifyDirectory(string directory, GameRelease release, CancellationToken token)
    {
        foreach (var file in release.Files)
        {
            token.ThrowIfCancellationRequested(); string path = Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || !(await Releases.DigestFile(path, token)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Missing or damaged installation file: " + file.Path + ". Use Repair Installation.");
        }
        var allowed = release.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            // Backslashes become '/' so that a Windows path such as "Data\a.bin" matches the
            // manifest entry "Data/a.bin".
            var relative = Path.GetRelativePath(directory, path).Replace('\\', '/');
            if (!allowed.Contains(relative) && !relative.StartsWith("Logs/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unexpected file in installation: " + relative + ". Use Repair Installation.");
        }
    }
}
