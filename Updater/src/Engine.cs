/*
 * Downloads a signed list of game files from a fixed HTTPS channel, checks the list's RSA
 * signature and every entry, and then brings the files under the install root into line with it.
 * ReadRelease fetches channel.json through Receive, verifies it with the embedded public key, and
 * merges the baseline and files lists, with files entries taking precedence. Update holds an
 * exclusive lock file and refuses to run while an L2 process is open. It rejects a sequence older
 * than the stored one, hashes local files to find what is missing or different, checks free space,
 * and then downloads each file through Download with up to three attempts. The new sequence is
 * stored only after every download succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class Engine : IDisposable
{
    /// <summary>
    /// A signed manifest whose archiveSha256 differs from this value is rejected by ReadRelease.
    /// </summary>
    private const string ArchiveHash = "23e8e247ac73fe0f1a34ce6a95f51d29c6b54074123d41b59ca578c8f90d512b";
    /// <summary>
    /// A path must start with one of these top folders and continue with one or more
    /// slash-separated segments whose first character is not a dot, so "system/l2.ini" passes while
    /// "system/../x" and backslash paths fail.
    /// </summary>
    private static readonly Regex SafePath = new Regex(@"\A(system|maps|textures|staticmeshes|systextures|animations|sounds|music|l2text|voice|iwo|forcefeedback)(/[a-z0-9_-][a-z0-9_.-]*)+\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Catches any segment ending in a dot and any Windows device name as a whole segment or before
    /// an extension, e.g. "maps/con" or "system/nul.txt".
    /// </summary>
    private static readonly Regex Reserved = new Regex(@"\.(?:/|$)|(?:^|/)(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:[./]|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex Digest = new Regex(@"\A[a-f0-9]{64}\z");
    private readonly string root;
    private readonly Uri endpoint;
    private readonly string key;
    /// <summary>
    /// With redirects off, a 3xx reply reaches EnsureSuccessStatusCode in Receive and throws
    /// instead of being followed.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

    internal Engine(string root)
    {
        this.root = root;
        using (var reader = new StreamReader(InstallFiles.Resource("Channel")))
        {
            endpoint = new Uri(reader.ReadToEnd().Trim());
        }
        using (var reader = new StreamReader(InstallFiles.Resource("PublicKey")))
        {
            key = reader.ReadToEnd().Trim();
        }
        // The trailing slash matters because new Uri(endpoint, name) in Receive then appends name
        // inside the directory; without it the last path segment would be replaced.
        if (endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo.Length != 0 || endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0 || endpoint.AbsolutePath.EndsWith("/") == false)
        {
            throw new IOException("The update channel must be an HTTPS directory URL.");
        }
        // This bounds each request, while stalls during body reads are bounded separately by the
        // 45-second idle limit in Receive.
        http.Timeout = TimeSpan.FromSeconds(30);
    }

    public sealed class Entry
    {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }
    public sealed class Manifest
    {
        public int schema { get; set; }
        public long sequence { get; set; }
        public string archiveSha256 { get; set; }
        public Entry[] baseline { get; set; }
        public Entry[] files { get; set; }
    }
    /// <summary>
    /// payload is base64 of the manifest JSON, and signature is base64 of an RSA signature over
    /// exactly those decoded bytes.
    /// </summary>
    public sealed class Envelope
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    internal Manifest ReadRelease(CancellationToken token = default(CancellationToken))
    {
        // 16 << 20 is 16 MiB, used both as the JSON length limit and as the download cap for
        // channel.json.
        var serializer = new JavaScriptSerializer { MaxJsonLength = 16 << 20 };
        byte[] metadata;
        using (var buffer = new MemoryStream())
        {
            Receive("channel.json", buffer, 16 << 20, null, token);
            metadata = buffer.ToArray();
        }
        var envelope = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(metadata));
        byte[] bytes = Convert.FromBase64String(envelope.payload);
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key);
            // The signature is checked over the raw payload bytes before any manifest field is
            // parsed or used.
            if (!rsa.VerifyData(bytes, "SHA256", Convert.FromBase64String(envelope.signature)))
            {
                throw new IOException("Update channel signature is invalid.");
            }
        }
        var release = serializer.Deserialize<Manifest>(Encoding.UTF8.GetString(bytes));
        // Rejects a schema other than 1, a sequence of zero or less, a baseline with fewer than
        // 1000 entries, or a missing files list; the null checks also keep Validate from iterating
        // null.
        if (release.schema != 1 || release.sequence <= 0 || release.archiveSha256 != ArchiveHash || release.baseline == null || release.baseline.Length < 1000 || release.files == null)
        {
            throw new IOException("The signed game file list is incomplete.");
        }
        var baseline = Validate(release.baseline);
        var files = Validate(release.files);
        // The maps are case-insensitive, so a manifest listing "System/l2.exe" satisfies the
        // "system/L2.exe" check.
        if (!baseline.ContainsKey("system/L2.exe") || !files.ContainsKey("system/l2.ini") || !files.ContainsKey("system/servername-e.dat") || !files.ContainsKey("system/Option.ini"))
        {
            throw new IOException("The update channel is missing required game files.");
        }
        // A path present in both lists keeps the files entry; the merged result is sorted
        // case-insensitively by path.
        foreach (var pair in files)
        {
            baseline[pair.Key] = pair.Value;
        }
        release.files = baseline.Values.OrderBy(x => x.path, StringComparer.OrdinalIgnoreCase).ToArray();
        return release;
    }

    /// <summary>
    /// Builds a case-insensitive map and throws for the whole list on the first bad entry,
    /// including two paths that differ only by case; sizes may be 0 up to 9999999999 bytes.
    /// </summary>
    private static Dictionary<string, Entry> Validate(Entry[] entries)
    {
        var result = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            if (entry == null || entry.path == null || entry.path.Length > 200 || !SafePath.IsMatch(entry.path) || Reserved.IsMatch(entry.path) || entry.sha256 == null || !Digest.IsMatch(entry.sha256) || entry.size < 0 || entry.size > 9999999999L || result.ContainsKey(entry.path))
            {
                throw new IOException("Invalid signed file entry.");
            }
            result.Add(entry.path, entry);
        }
        return result;
    }

    internal void Update(Action<string, long, long, long, long> progress, CancellationToken token)
    {
        InstallFiles.CheckPath(root);
        string lockPath = Path.Combine(root, ".lineage-update.lock");
        InstallFiles.CheckPath(lockPath);
        // FileShare.None keeps the lock for the whole update, so a second Update on the same root
        // fails opening it with an IOException.
        using (var lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            if (Process.GetProcessesByName("L2").Length != 0)
            {
                throw new IOException("Close Lineage II, then try again.");
            }
            var release = ReadRelease(token);
            string sequencePath = Path.Combine(root, ".lineage-sequence");
            InstallFiles.CheckPath(sequencePath);
            // An equal sequence is accepted, so rerunning the same release just rescans; only a
            // strictly lower one throws.
            if (File.Exists(sequencePath) && release.sequence < long.Parse(File.ReadAllText(sequencePath)))
            {
                throw new IOException("The server returned an older update.");
            }
            var missing = new List<Entry>();
            int scanned = 0;
            foreach (var file in release.files)
            {
                token.ThrowIfCancellationRequested();
                // Reports every 24th file, passing zeros for byte counts because nothing is
                // downloading yet.
                if (++scanned % 24 == 0)
                {
                    progress("Verifying game files… " + scanned.ToString() + " / " + release.files.Length.ToString(), 0, 0, 0, 0);
                }
                string local = Target(file);
                // For Option.ini and WindowsInfo.ini any existing copy counts as present whatever
                // its content; every other file must match both size and hash.
                if (!File.Exists(local) || ((!file.path.Equals("system/Option.ini", StringComparison.OrdinalIgnoreCase) && !file.path.Equals("system/WindowsInfo.ini", StringComparison.OrdinalIgnoreCase)) && !Matches(local, file)))
                {
                    missing.Add(file);
                }
            }
            // Total bytes of all files to fetch, compared with free space on the drive holding
            // root.
            long total = missing.Sum(x => x.size);
            if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < total)
            {
                throw new IOException("There is not enough free space for the game files.");
            }
            long completed = 0;
            foreach (var file in missing)
            {
                token.ThrowIfCancellationRequested();
                string target = Target(file);
                string label = "Downloading " + file.path;
                // Attempts 1 and 2 retry after HTTP, IO or timeout-driven cancellation, pausing
                // 500 ms then 1000 ms; a third failure, or a user cancellation, propagates. A
                // failed hash check is an IOException and is retried too.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        progress(label, 0, file.size, completed, total);
                        var watch = Stopwatch.StartNew();
                        InstallFiles.Replace(target, output => Download(file, output, count =>
                        {
                            // Throttles UI updates to one per 90 ms, but always reports when the
                            // file's last byte arrives.
                            if (watch.ElapsedMilliseconds >= 90 || count == file.size)
                            {
                                watch.Restart();
                                progress(label, count, file.size, completed + count, total);
                            }
                        }, token));
                        break;
                    }
                    catch (HttpRequestException) when (attempt < 3) { Pause(token, attempt); }
                    catch (IOException) when (attempt < 3) { Pause(token, attempt); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested && attempt < 3) { Pause(token, attempt); }
                }
                completed += file.size;
            }
            token.ThrowIfCancellationRequested();
            // Writing the sequence last means an interrupted run leaves the previous value, so the
            // next run rescans against it.
            InstallFiles.WriteText(sequencePath, release.sequence.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void Pause(CancellationToken token, int attempt)
    {
        // Returns early if cancelled, then throws so the retry loop stops.
        token.WaitHandle.WaitOne(attempt * 500);
        token.ThrowIfCancellationRequested();
    }

    internal void Download(Entry file, Stream output, Action<long> progress, CancellationToken token)
    {
        // The CryptoStream leaves output open for the caller and hashes every byte as it is
        // written through.
        using (var digest = SHA256.Create())
        using (var verified = new CryptoStream(output, digest, CryptoStreamMode.Write, true))
        {
            // Passing file.size as the maximum makes Receive throw as soon as the server sends
            // more than the listed size.
            long count = Receive("patch-objects/" + file.sha256, verified, file.size, progress, token);
            // FlushFinalBlock completes the hash so digest.Hash can be read.
            verified.FlushFinalBlock();
            // A short body fails the count check even if the connection closed cleanly.
            if (count != file.size || Hex(digest.Hash) != file.sha256)
            {
                throw new IOException("Downloaded file failed verification: " + file.path);
            }
        }
    }

    private string Target(Entry file)
    {
        string target = Path.Combine(root, file.path.Replace('/', Path.DirectorySeparatorChar));
        InstallFiles.CheckPath(target);
        return target;
    }

    /// <summary>
    /// Streams the named object under the channel directory into output and returns the byte count;
    /// throws on a non-success status, a declared or actual length above maximum, or a 45-second
    /// stall.
    /// </summary>
    private long Receive(string name, Stream output, long maximum, Action<long> progress, CancellationToken token)
    {
        using (var response = http.GetAsync(new Uri(endpoint, name), HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult())
        {
            response.EnsureSuccessStatusCode();
            var declared = response.Content.Headers.ContentLength;
            // A missing Content-Length is null, which compares false here, so the size limit then
            // relies on the running count below.
            if (declared > maximum)
            {
                throw new IOException("The server returned an oversized file.");
            }
            using (var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (idle.Token.Register(source.Dispose))
            {
                var buffer = new byte[1 << 17];
                long count = 0;
                while (true)
                {
                    // The idle timer is rearmed before every read and cleared with -1 afterwards,
                    // so only a single read lasting 45 seconds times out.
                    idle.CancelAfter(TimeSpan.FromSeconds(45));
                    int read;
                    try
                    {
                        read = source.ReadAsync(buffer, 0, buffer.Length, idle.Token).GetAwaiter().GetResult();
                    }
                    catch (Exception error) when (idle.IsCancellationRequested)
                    {
                        // A user cancellation surfaces as OperationCanceledException; otherwise
                        // the cancellation came from the idle timer and becomes an IOException
                        // that Update retries.
                        token.ThrowIfCancellationRequested();
                        throw new IOException("The download connection timed out.", error);
                    }
                    idle.CancelAfter(-1);
                    if (read == 0)
                    {
                        return count;
                    }
                    count += read;
                    if (count > maximum)
                    {
                        throw new IOException("The server returned an oversized file.");
                    }
                    output.Write(buffer, 0, read);
                    if (progress != null)
                    {
                        progress(count);
                    }
                }
            }
        }
    }

    private static bool Matches(string path, Entry file)
    {
        // Comparing lengths first avoids hashing files whose size already differs.
        if (!File.Exists(path) || new FileInfo(path).Length != file.size)
        {
            return false;
        }
        using (var stream = File.OpenRead(path))
        using (var digest = SHA256.Create())
        {
            return Hex(digest.ComputeHash(stream)) == file.sha256;
        }
    }

    private static string Hex(byte[] bytes)
    {
        // Produces lowercase hex without dashes, e.g. {0xAB, 0x01} becomes "ab01", the same format
        // the Digest pattern requires.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    public void Dispose()
    {
        http.Dispose();
    }
}
