/*
 * Signs and verifies game release metadata, and checks that every field stays within fixed limits
 * before anything is installed. Sign serializes a release to JSON, signs those bytes with RSA-PSS
 * over SHA-256, and stores both as Base64 in a SignedRelease. Verify checks the signature before
 * parsing, then calls Validate. Validate uses RequireHttps, Hash and SafeRelative on the URL, the
 * digests and each path. Digest and DigestFile give uppercase hex, which Hash accepts because it
 * checks hex digits in either case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PirateKingdoms.Launcher;

public sealed record ReleaseFile(string Path,long Bytes,string Sha256);
public sealed record GameRelease(int Schema,string Version,long Sequence,DateTimeOffset ReleaseDate,DateTimeOffset Expires,string DownloadUrl,long DownloadSize,string Sha256,string RootDirectory,string ReleaseNotes,List<ReleaseFile> Files);
public sealed record SignedRelease(string Payload,string Signature);
public sealed record InstalledRelease(string Directory,SignedRelease Signed);
public sealed record TransferProgress(string Status,long Bytes=0,long Total=0,double BytesPerSecond=0);
public static class Releases{
 /// <summary>
 /// Sign and Verify share these options, so the bytes that get signed are the same JSON that Verify
 /// later parses. Case-insensitive names let keys in any case bind.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,WriteIndented=true};
 /// <summary>
 /// Each of these paths must appear in the release's file list, compared ignoring case, or Validate
 /// rejects the release.
 /// </summary>
 public static readonly string[] Required={"PirateKingdomsHomes.exe","UnityPlayer.dll","PirateKingdomsHomes_Data/globalgamemanagers","PirateKingdomsHomes_Data/Managed/UnityEngine.CoreModule.dll","PirateKingdomsHomes_Data/Managed/Assembly-CSharp.dll","PirateKingdomsHomes_Data/Managed/mscorlib.dll","MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll","MonoBleedingEdge/etc/mono/config"};
 public static SignedRelease Sign(GameRelease release,RSA privateKey){var payload=JsonSerializer.SerializeToUtf8Bytes(release,Json);return new SignedRelease(Convert.ToBase64String(payload),Convert.ToBase64String(privateKey.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pss)));}
 /// <summary>
 /// The size caps apply to the Base64 text before decoding. The signature is checked over the
 /// decoded bytes before any JSON is parsed, so unsigned input never reaches the deserializer.
 /// Passing fresh=false skips only the expiry check.
 /// </summary>
 public static GameRelease Verify(SignedRelease signed,string publicKey,bool fresh=true){if(signed.Payload.Length>3_000_000||signed.Signature.Length>2048)throw new InvalidDataException("Release metadata is too large.");using var rsa=RSA.Create();rsa.ImportFromPem(publicKey);var payload=Convert.FromBase64String(signed.Payload);if(!rsa.VerifyData(payload,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new CryptographicException("Release signature is invalid. No update was installed.");var r=JsonSerializer.Deserialize<GameRelease>(payload,Json)??throw new InvalidDataException("Empty release.");Validate(r,fresh);return r;}
 /// <summary>
 /// The schema must be exactly 1, and the release date may be at most 10 minutes ahead of the
 /// clock. The download may be up to 8 GiB, with 1 to 20,000 files, and the root must be a single
 /// segment. Duplicates are found ignoring case, so "a.dll" and "A.DLL" collide. The checked sum
 /// throws OverflowException instead of wrapping, and a total over 40 GiB is rejected.
 /// </summary>
 public static void Validate(GameRelease r,bool fresh){if(r.Schema!=1||!Version.TryParse(r.Version,out _)||r.Sequence<1||r.ReleaseDate>DateTimeOffset.UtcNow.AddMinutes(10)||r.Expires<=r.ReleaseDate||(fresh&&r.Expires<DateTimeOffset.UtcNow))throw new InvalidDataException("Unsupported, expired or invalid release metadata.");RequireHttps(r.DownloadUrl);if(r.DownloadSize<1||r.DownloadSize>8L*1024*1024*1024||!Hash(r.Sha256)||r.Files.Count<1||r.Files.Count>20_000||r.ReleaseNotes.Length>20_000)throw new InvalidDataException("Invalid release limits.");SafeRelative(r.RootDirectory);if(r.RootDirectory.Contains('/'))throw new InvalidDataException("Invalid archive root.");var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;foreach(var f in r.Files){SafeRelative(f.Path);if(!set.Add(f.Path)||f.Bytes<0||!Hash(f.Sha256))throw new InvalidDataException("Duplicate or invalid release file.");checked{total+=f.Bytes;}}if(total>40L*1024*1024*1024)throw new InvalidDataException("Release exceeds installation size limit.");foreach(var req in Required)if(!set.Contains(req))throw new InvalidDataException("Release is missing Unity runtime: "+req);}
 public static bool Hash(string s)=>s.Length==64&&s.All(Uri.IsHexDigit);
 public static Uri RequireHttps(string url){if(!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment))throw new InvalidDataException("Updates require a valid HTTPS URL.");return u;}
 /// <summary>
 /// Each segment's stem is the text before its first dot. "con.txt" gives "CON" and is rejected.
 /// "COM1.log" gives the four-character stem "COM1", which ends in a digit and is rejected, while
 /// "COMX" passes.
 /// </summary>
 public static void SafeRelative(string path){if(string.IsNullOrWhiteSpace(path)||path.Length>220||path.Contains('\\')||path.Contains(':')||path.StartsWith('/')||path.Any(char.IsControl))throw new InvalidDataException("Unsafe archive path.");foreach(var part in path.Split('/')){var stem=part.Split('.')[0].ToUpperInvariant();if(part is ""or"."or".."||part.EndsWith('.')||part.EndsWith(' ')||part.IndexOfAny(['<','>','"','|','?','*'])>=0||stem is"CON"or"PRN"or"AUX"or"NUL"||(stem.Length==4&&(stem.StartsWith("COM")||stem.StartsWith("LPT"))&&char.IsDigit(stem[3])))throw new InvalidDataException("Unsafe Windows file path.");}}
 public static string Digest(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
 /// <summary>
 /// Hashing reads the stream in parts, so a large archive is never held fully in memory, and the
 /// token can cancel it midway.
 /// </summary>
 public static async Task<string> DigestFile(string file,CancellationToken token=default){using var stream=File.OpenRead(file);return Convert.ToHexString(await SHA256.HashDataAsync(stream,token));}
}
