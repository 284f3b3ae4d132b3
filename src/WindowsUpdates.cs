/*
 * Checks for, downloads and verifies a signed Windows installer update. Check reads the local
 * release JSON, requires its feed field to equal the fixed feed, and downloads the manifest and
 * its detached signature under size caps. It verifies the RSA SHA-256 signature with the release
 * file's public key, then validates the manifest against the running version. For a newer version
 * it streams the installer into a randomly named .partial file under state\Updates, rechecks
 * length and hash against the signed manifest, and renames the file to .exe. JsonCodec supplies
 * the plain dictionaries, ints and longs the checks inspect, and SelfTest exercises acceptance and
 * rejection with a throwaway key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorviDex;

/// <summary>
/// Manifest and Signature keep the exact signed text, so VerifyDownload can re-verify the file at
/// Path later without trusting anything parsed from it.
/// </summary>
internal sealed class ReadyUpdate { public string Path; public string Version; public string Manifest; public string Signature; }
/// <summary>Checks, downloads and verifies signed Windows updates.</summary>
internal static class WindowsUpdates {
    internal const string Feed = "https://www.norvidex.com/updates/windows/stable.json";
    /// <summary>
    /// The codec holds no state, so building one per access changes no results.
    /// </summary>
    internal static JsonCodec Json => new JsonCodec();
    internal static Dictionary<string, object> Decode(string text) => Json.Deserialize<Dictionary<string, object>>(text);
    /// <summary>
    /// A missing key throws KeyNotFoundException, and a JSON null becomes an empty string, which
    /// then fails the format checks.
    /// </summary>
    internal static string Text(Dictionary<string, object> data, string key) => Convert.ToString(data[key], CultureInfo.InvariantCulture);
    /// <summary>
    /// The signature covers the UTF-8 bytes of the manifest exactly as received, so even one
    /// appended space fails, as SelfTest checks. The signature is base64 with outer whitespace
    /// trimmed, and a malformed value throws FormatException.
    /// </summary>
    internal static void VerifySignature(string manifest, string signature, string publicKey) {
        using var rsa = new RSACryptoServiceProvider();
        // Keeps the imported public key out of the machine's key containers.
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString(publicKey);
        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(manifest), "SHA256", Convert.FromBase64String(signature.Trim()))) throw new InvalidDataException("The release signature does not match NorviDex.");
    }
    /// <summary>
    /// Returns false only when the version is not newer, and every malformed field throws. For
    /// example, 0.8.1 against 0.8.0 is true, but against 0.8.1 or 0.9.0 it is false.
    /// </summary>
    internal static bool ValidateManifest(Dictionary<string, object> data, string current) {
        var version = Text(data, "version");
        if (!Regex.IsMatch(version, @"^\d+\.\d+\.\d+$")) throw new InvalidDataException("Invalid update version.");
        if (new Version(version) <= new Version(current)) return false;
        // The address must equal one fixed pattern built from the signed version, so the installer
        // name always matches the version being offered.
        if (Text(data, "url") != "https://www.norvidex.com/updates/NorviDex-" + version + "-Windows-x64-Setup.exe") throw new InvalidDataException("Unexpected update address.");
        if (!Regex.IsMatch(Text(data, "sha256"), @"\A[a-fA-F0-9]{64}\z")) throw new InvalidDataException("Invalid update checksum.");
        // JsonCodec yields int or long for whole numbers, so a fractional or quoted size is
        // refused here.
        if (data["bytes"] is not int and not long) throw new InvalidDataException("Invalid update size.");
        var size = Convert.ToInt64(data["bytes"]);
        // The size must be between 1 KiB and 512 MiB (536,870,912 = 512 × 1024 × 1024).
        if (size < 1024 || size > 536_870_912) throw new InvalidDataException("Invalid update size.");
        return true;
    }
    /// <summary>
    /// Produces 64 lowercase hex characters with the dashes removed, matching the lowercased
    /// manifest value in VerifyDownload.
    /// </summary>
    internal static string Hash(string path) { using var sha = SHA256.Create(); using var file = File.OpenRead(path); return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Passing 0.0.0 as the current version makes any well-formed version count as newer, so only
    /// the manifest's own rules apply here.
    /// </summary>
    internal static void VerifyDownload(ReadyUpdate update, string publicKey) {
        VerifySignature(update.Manifest, update.Signature, publicKey);
        var manifest = Decode(update.Manifest);
        if (!ValidateManifest(manifest, "0.0.0")) throw new InvalidDataException("Invalid release.");
        // The cheap length comparison runs before hashing, and the manifest hash is lowercased
        // because the pattern also admits uppercase hex.
        if (new FileInfo(update.Path).Length != Convert.ToInt64(manifest["bytes"]) || Hash(update.Path) != Text(manifest, "sha256").ToLowerInvariant()) throw new InvalidDataException("The downloaded update is incomplete or changed. Check for updates again.");
    }
    /// <summary>
    /// A null destination buffers the body in memory and returns it. Otherwise the body goes to a
    /// new file, CreateNew fails if the file exists, and null is returned. The received count is
    /// checked as well as Content-Length, because the header can be absent.
    /// </summary>
    private static async Task<byte[]> Download(HttpClient client, string url, long limit, string destination, CancellationToken cancel) {
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        // Only 200 is accepted, so with redirects disabled in Check a 3xx response fails here.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > limit) throw new IOException("Unexpected update response.");
        using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var output = destination == null ? new MemoryStream() : (Stream)new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[65536]; long received = 0;
        var deadline = DateTime.UtcNow.AddMinutes(20);
        // The stall timer is restarted before each read, so a single read idle for 30 seconds
        // cancels, while the 20-minute deadline caps the whole transfer.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        while (true) {
            stall.CancelAfter(TimeSpan.FromSeconds(30));
            var read = await input.ReadAsync(buffer, 0, buffer.Length, stall.Token).ConfigureAwait(false);
            if (read == 0) break;
            received += read;
            // The check comes before the write, so a chunk that crosses the limit is never
            // written.
            if (received > limit || DateTime.UtcNow > deadline) throw new IOException("Update download limit exceeded.");
            await output.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
        }
        return destination == null ? ((MemoryStream)output).ToArray() : null;
    }
    /// <summary>
    /// Returns null when the signed manifest offers no newer version, and throws on any check or
    /// transfer failure.
    /// </summary>
    internal static async Task<ReadyUpdate> Check(string releasePath, string state, CancellationToken cancel) {
        var release = Decode(File.ReadAllText(releasePath, Encoding.UTF8));
        if (Text(release, "feed") != Feed) throw new InvalidDataException("Unexpected update feed.");
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        // The manifest is capped at 64 KiB and its signature at 4 KiB.
        var manifestText = Encoding.UTF8.GetString(await Download(client, Feed, 65536, null, cancel).ConfigureAwait(false));
        var signature = Encoding.UTF8.GetString(await Download(client, "https://www.norvidex.com/updates/windows/stable.json.sig", 4096, null, cancel).ConfigureAwait(false));
        var key = Text(release, "updatePublicKeyXml");
        VerifySignature(manifestText, signature, key);
        var manifest = Decode(manifestText);
        if (!ValidateManifest(manifest, Text(release, "version"))) return null;
        var folder = Path.Combine(state, "Updates"); Directory.CreateDirectory(folder);
        // Leftover files older than 14 days are removed, and a locked file (IOException) is
        // skipped rather than stopping the check.
        foreach (var stale in Directory.GetFiles(folder, "norvidex-update-*")) if (File.GetLastWriteTimeUtc(stale) < DateTime.UtcNow.AddDays(-14)) try { File.Delete(stale); } catch (IOException) { }
        // The GUID in N format is 32 hex digits, so the CreateNew download cannot collide with an
        // earlier file.
        var path = Path.Combine(folder, "norvidex-update-" + Guid.NewGuid().ToString("N"));
        try {
            // The limit is the signed size, so a larger body aborts before the hash is computed.
            await Download(client, Text(manifest, "url"), Convert.ToInt64(manifest["bytes"]), path + ".partial", cancel).ConfigureAwait(false);
            var update = new ReadyUpdate { Path = path + ".partial", Version = Text(manifest, "version"), Manifest = manifestText, Signature = signature };
            VerifyDownload(update, key);
            // The file is renamed only after verification. If download or verification throws, the
            // finally block removes the .partial file, and after a successful rename nothing
            // remains to delete.
            File.Move(update.Path, path + ".exe");
            update.Path = path + ".exe";
            return update;
        } finally { if (File.Exists(path + ".partial")) File.Delete(path + ".partial"); }
    }
    /// <summary>
    /// Throws on the first expectation that fails. The 4096 zero bytes fall inside the allowed size
    /// range.
    /// </summary>
    internal static void SelfTest() {
        var path = Path.GetTempFileName();
        using var signer = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false };
        try {
            File.WriteAllBytes(path, new byte[4096]);
            var data = new Dictionary<string, object> {
                ["version"] = "0.8.1",
                ["url"] = "https://www.norvidex.com/updates/NorviDex-0.8.1-Windows-x64-Setup.exe",
                ["bytes"] = 4096,
                ["sha256"] = Hash(path)
            };
            var manifest = Json.Serialize(data);
            var signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(manifest), "SHA256"));
            var key = signer.ToXmlString(false);
            var update = new ReadyUpdate { Path = path, Version = "0.8.1", Manifest = manifest, Signature = signature };
            VerifyDownload(update, key);
            // A version must be strictly newer: 0.8.0 accepts 0.8.1, while 0.8.1 and 0.9.0 refuse
            // it.
            if (!ValidateManifest(data, "0.8.0") || ValidateManifest(data, "0.8.1") || ValidateManifest(data, "0.9.0")) throw new Exception("Version test failed.");
            MustReject(() => VerifySignature(manifest + " ", signature, key));
            using (var unapproved = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false }) {
                MustReject(() => VerifySignature(manifest, signature, unapproved.ToXmlString(false)));
            }
            // Changing one byte keeps the length but changes the hash, and the 3000-byte file
            // below fails the length check instead.
            var tampered = new byte[4096]; tampered[0] = 1; File.WriteAllBytes(path, tampered);
            MustReject(() => VerifyDownload(update, key));
            File.WriteAllBytes(path, new byte[3000]);
            MustReject(() => VerifyDownload(update, key));
            // Neither address equals the expected pattern, so both throw.
            foreach (var bad in new[] { "http://www.norvidex.com/update.exe", "https://evil.example/update.exe" }) {
                data["url"] = bad;
                MustReject(() => ValidateManifest(data, "0.8.0"));
            }
            data["url"] = "https://www.norvidex.com/updates/NorviDex-0.8.1-Windows-x64-Setup.exe";
            // This is one byte over the 512 MiB cap, and it still fits an int, so the size-range
            // check is what rejects it.
            data["bytes"] = 536_870_913;
            MustReject(() => ValidateManifest(data, "0.8.0"));
        } finally {
            File.Delete(path);
        }
    }
    /// <summary>
    /// Any exception counts as a refusal, and normal completion means the unsafe input was
    /// accepted.
    /// </summary>
    private static void MustReject(Action action) { bool refused = false; try { action(); } catch { refused = true; } if (!refused) throw new Exception("Unsafe update accepted."); }
}
internal sealed class JsonCodec {
    internal string Serialize(object value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// The root is converted into detached objects before the document is disposed. T must match
    /// the root's kind, or the cast throws InvalidCastException.
    /// </summary>
    internal T Deserialize<T>(string text) { using var document = JsonDocument.Parse(text); return (T)Read(document.RootElement); }
    /// <summary>
    /// Whole numbers within int range become int, other 64-bit integers become long, and anything
    /// else becomes double; 4096 gives int and 5000000000 gives long. Duplicate object keys make
    /// ToDictionary throw ArgumentException.
    /// </summary>
    private static object Read(JsonElement element) => element.ValueKind switch {
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => Read(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Select(Read).ToArray(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var number) ? (number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number) : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        _ => throw new ArgumentException("Invalid JSON value.")
    };
}
