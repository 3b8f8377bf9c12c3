/*
 * Verifies signed update manifests and installs each release into its own version folder under a
 * hidden state folder, tracking the active and previous versions with pointer files.
 * VerifyManifest checks an RSA signature and then bounds every field of the release and its file
 * index; fetching, launching, rollback checks and cleanup all pass stored or downloaded manifest
 * text through it again. Install decides per file whether it is already staged, can be copied from
 * the installed client, or must be downloaded, either as the whole archive or as per-member byte
 * ranges. It then verifies the stage, carries user folders over, moves the stage into place and
 * rewrites accepted.json and active.txt. Paths are built through SafePath or checked with
 * GuardPath so that no existing component resolves through a link, and long work reports progress
 * and honours cancellation through an optional BackgroundWorker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public static class SolvitecClientUpdate
{
    /// <summary>
    /// MaxJsonLength reuses the manifest limit so oversized JSON is refused by the parser too, and
    /// the recursion limit of 32 bounds nesting depth.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MaxManifest, RecursionLimit = 32 };
    /// <summary>
    /// Used twice: as the ceiling for any single file and for the running total of all file sizes
    /// in one release.
    /// </summary>
    public const long MaxExpanded = 1610612736L; // 1.5 GB
    /// <summary>
    /// 8388608 is 8 MiB; it caps the raw manifest in characters and the downloaded manifest in
    /// bytes, and the signed payload gets 2 MiB less (6291456 bytes).
    /// </summary>
    private const int MaxManifest = 8388608;

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes of value as 64 lowercase hex characters, the same
    /// form FileHash produces.
    /// </summary>
    public static string TextHash(string value)
    {
        using (SHA256 hash = SHA256.Create()) return Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }

    private static string Hex(byte[] value)
    {
        // BitConverter yields "AB-CD-..."; dropping dashes and lowering gives exactly the form
        // HashValid accepts, so hashes compare with plain string equality.
        return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Streams the file through SHA-256 instead of loading it; a missing file throws from
    /// File.OpenRead.
    /// </summary>
    public static string FileHash(string path)
    {
        using (SHA256 hash = SHA256.Create())
        using (FileStream input = File.OpenRead(path)) return Hex(hash.ComputeHash(input));
    }

    private static bool HashValid(string value)
    {
        // Exactly 64 lowercase hex characters; uppercase is rejected because Hex only emits
        // lowercase and comparisons are ordinal.
        return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$");
    }

    /// <summary>
    /// Validates a forward-slash relative path segment by segment and returns its full path under
    /// root, e.g. root C:\G and "bin/a.dll" give C:\G\bin\a.dll; any rule failure throws
    /// IOException.
    /// </summary>
    public static string SafePath(string root, string relative)
    {
        // Backslashes and colons are refused so only '/' separates segments and no drive letter or
        // alternate data stream name can appear; a leading '/' would make the path rooted.
        if (string.IsNullOrEmpty(relative) || relative.Length > 220 || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/", StringComparison.Ordinal))
            throw new IOException("An update contains an unsafe file path.");
        foreach (string part in relative.Split('/'))
        {
            // Device names are checked on the text before the first dot, so "nul.txt" becomes
            // "NUL" and "com1.log" becomes "COM1", both rejected.
            string reserved = part.Split('.')[0].ToUpperInvariant();
            // Empty segments reject "a//b" and a trailing '/'; a trailing space or dot is refused
            // because Windows strips them, which would let two index names reach one file.
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(" ") || part.EndsWith(".") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                part.IndexOfAny(new[] { '\r', '\n' }) >= 0 || reserved == "CON" || reserved == "PRN" || reserved == "AUX" || reserved == "NUL" ||
                Regex.IsMatch(reserved, "^(COM|LPT)[1-9]$")) throw new IOException("An update contains an unsafe file name.");
        }
        string fullRoot = Path.GetFullPath(root);
        // The trailing separator keeps a sibling such as C:\G2\x from passing a prefix test
        // against C:\G.
        string prefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(prefix, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Compared ignoring case because Windows paths are case-insensitive; this is a second
        // check after the segment rules already excluded "..".
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("An update file escapes its installation folder.");
        // Besides containment, the result and all its existing ancestors must not be links.
        GuardPath(fullPath);
        return fullPath;
    }

    /// <summary>
    /// Walks from the full path up to the drive root; components that do not exist yet are skipped,
    /// so it can run before files or folders are created, and the first reparse point found throws.
    /// </summary>
    public static void GuardPath(string path)
    {
        // No existing client component may be a file/folder link or reparse point.
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            // Existence is tested first because File.GetAttributes throws for a missing path.
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A linked installation path was found. Solvitec left it unchanged.");
        }
    }

    /// <summary>
    /// Accepts only the archive URL for this exact version, e.g. version "1.2" must give path
    /// "/client/alpha/assets/1.2/client.zip" on the manifest's scheme, host and port; returns the
    /// parsed Uri.
    /// </summary>
    public static Uri AssetUri(string text, string version)
    {
        Uri uri;
        // Absolute URI construction prevents sibling paths or traversal from
        // becoming acceptable through a prefix comparison.
        Uri trusted = new Uri("https://client-host.example/client/alpha/manifest.json");
        // User info, query and fragment must all be empty, so nothing beyond the fixed path can
        // shape the request.
        if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != trusted.Scheme || uri.Host != trusted.Host ||
            uri.Port != trusted.Port || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.AbsolutePath != "/client/alpha/assets/" + version + "/client.zip")
            throw new IOException("An update points outside the trusted Solvitec download location.");
        if (uri.Scheme != "https") throw new IOException("Solvitec downloads require HTTPS.");
        return uri;
    }

    /// <summary>
    /// raw is a JSON envelope holding a schema name plus base64 payload and signature; floor is the
    /// lowest sequence allowed, and callers re-reading manifests already stored on disk pass 0.
    /// </summary>
    public static SolvitecRelease VerifyManifest(string raw, long floor)
    {
        if (raw == null || raw.Length > MaxManifest) throw new IOException("The update manifest is too large.");
        SolvitecSignedRelease envelope = Json.Deserialize<SolvitecSignedRelease>(raw);
        if (envelope == null || envelope.schema != "solvitec.client.signed-manifest.v1") throw new IOException("The update signature format is not supported.");
        byte[] payload = Convert.FromBase64String(envelope.payload);
        byte[] signature = Convert.FromBase64String(envelope.signature);
        // 384 signature bytes match a 3072-bit RSA modulus; the payload may be at most 6291456
        // bytes.
        if (payload.Length > MaxManifest - 2097152 || signature.Length != 384) throw new IOException("The update signature has invalid bounds.");
        // Provider type 24 is PROV_RSA_AES, which supports SHA-256 signatures.
        using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            // Keeps the imported key out of any persistent key container.
            provider.PersistKeyInCsp = false;
            // The XML holds only a modulus and exponent, so this provider can verify signatures
            // but cannot create them.
            provider.FromXmlString("<RSAKeyValue><Modulus>3AaycrsndjsqyKDD2SYQP7fXHjCwtCwCyI4xt36VDXY0AxiuwdTSkZ1w4vlBglH3k8dtbKN//0crrxY33fKs24ls6jEE50AaZ/BCSUJ5CG5CqKjZNn8iu0CWVyPHTWKSiV6ugdnEEIenhvRXTEJfecLS5+dPw23PyCVRtxjFeB0ZervThDT0A7qcJHF7dWFNtCMqh8JmKJVetJf4+PoP/GtQfsdwNbiPTnoJ4T+wF44Am2OIfErSg6bp1moj7c1KJ8T25tjP3RXcXRg18AoTlW3+qNIze6It++dz0L8xsYRtsM10MjWWGO4mRja8mZsspdD6KCHUwUQ+fah3W9nNBTnrkAhXuyKpZCkUNlYOsH5Odr2FxFx29GM5Qgdk5QDHIsneKuyzVNkOgRDhLHYCPQR59Oopt8HMyUlfj4uDqYX1SbmjrQZNmbGq1qhC1Td40FzRub2Jbc0iRzEAtsLc/093j1p69LRcBcIKkKewBG8G8H9nRFGUnavA7AQTrh8v</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            // VerifyData hashes the payload with SHA-256 and checks a PKCS#1 v1.5 signature;
            // nothing from the payload is parsed before this passes.
            if (!provider.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("The update signature is invalid. No client files were changed.");
        }
        // The strict encoding throws on invalid UTF-8 instead of substituting characters.
        SolvitecRelease release = Json.Deserialize<SolvitecRelease>(new UTF8Encoding(false, true).GetString(payload));
        // A sequence equal to the floor passes so an accepted release can be re-verified; the
        // version pattern allows 1 to 64 characters starting with a letter or digit, so it can
        // never be "." or ".." and works as a folder name.
        if (release == null || release.schema != "solvitec.client.release.v1" || release.channel != "alpha" ||
            release.clientVersion != "15.24" || release.loginEndpoint != "https://client-host.example/clientservices/login.php" ||
            release.sequence < 1 || release.sequence < floor || release.version == null ||
            !Regex.IsMatch(release.version, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}$"))
            throw new IOException("This release does not match Solvitec 15.24 or would roll back an accepted update.");
        // Archive size must be 1 to 838860800 bytes (800 MiB), with a well-formed hash.
        if (release.archive == null || release.archive.bytes < 1 || release.archive.bytes > 838860800 || !HashValid(release.archive.sha256))
            throw new IOException("The update archive has invalid bounds.");
        // Called only for its exception; the returned Uri is discarded.
        AssetUri(release.archive.url, release.version);
        // Between 1 and 20000 index entries.
        if (release.files == null || release.files.Count < 1 || release.files.Count > 20000) throw new IOException("The update file count is invalid.");
        // Case-insensitive so "Bin/A.dll" and "bin/a.dll" count as duplicates, as they would
        // collide on disk.
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (SolvitecUpdateFile file in release.files)
        {
            // Resolved against the temp folder only to apply the name rules; the returned path is
            // discarded.
            SafePath(Path.GetTempPath(), file.path);
            // Names starting with ".solvitec" are reserved for the state folder and the per-version
            // manifest. The offset range check subtracts instead of adding, so a huge offset
            // cannot overflow and pass.
            if (!paths.Add(file.path) || file.path.StartsWith(".solvitec", StringComparison.OrdinalIgnoreCase) || !HashValid(file.sha256) ||
                file.bytes < 0 || file.bytes > MaxExpanded || file.offset < 0 || file.compressedBytes < 0 || file.offset > release.archive.bytes ||
                file.compressedBytes > release.archive.bytes - file.offset || (file.compression != 0 && file.compression != 8))
                throw new IOException("The update file index is invalid.");
            // checked turns any overflow into an OverflowException instead of wrapping to a small
            // total.
            expanded = checked(expanded + file.bytes);
            if (expanded > MaxExpanded) throw new IOException("The expanded update exceeds its safety limit.");
        }
        // The return value is ignored here, so only an exception thrown by NativeFile affects the
        // result.
        release.NativeFile();
        // The configuration file must be a signed member, so its contents come from the release.
        if (!paths.Contains("conf/config.ini")) throw new IOException("The update is missing its login configuration.");
        // The exact signed text is kept so Install can store it and compare it with stored copies
        // by string equality.
        release.Envelope = raw;
        return release;
    }

    /// <summary>
    /// The state folder is root\.solvitec; index names starting with ".solvitec" are refused, so
    /// release files cannot collide with it or with the per-version manifest.
    /// </summary>
    private static string StateRoot(string root) { string state = Path.Combine(root, ".solvitec"); GuardPath(state); return state; }
    /// <summary>
    /// Yields root\.solvitec\versions\&lt;version&gt;, with the version text passing the same name
    /// rules as file paths.
    /// </summary>
    private static string VersionRoot(string root, string version) { return SafePath(StateRoot(root), "versions/" + version); }

    /// <summary>
    /// Reads active.txt and returns the matching version folder; with no pointer file the client is
    /// taken to live directly in root, and pointer text failing the version pattern throws.
    /// </summary>
    public static string ActiveRoot(string root)
    {
        string pointer = Path.Combine(StateRoot(root), "active.txt");
        GuardPath(pointer);
        if (!File.Exists(pointer)) return root;
        string version = File.ReadAllText(pointer, Encoding.UTF8).Trim();
        if (!Regex.IsMatch(version, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}$")) throw new IOException("The installed client version pointer is invalid.");
        return VersionRoot(root, version);
    }

    /// <summary>
    /// Tries the active folder, then the folder named by active.txt.previous, then root itself,
    /// returning the first plan that builds; IO and access errors move on to the next candidate and
    /// the last one becomes the inner exception, while any other exception propagates.
    /// </summary>
    public static SolvitecLaunchPlan InstalledPlan(string root)
    {
        Exception lastProblem = null;
        List<string> candidates = new List<string>();
        // A broken active pointer does not stop the fallback candidates from being tried.
        try { candidates.Add(ActiveRoot(root)); } catch (IOException e) { lastProblem = e; }
        string previousPointer = Path.Combine(StateRoot(root), "active.txt.previous");
        GuardPath(previousPointer);
        if (File.Exists(previousPointer))
        {
            string previous = File.ReadAllText(previousPointer, Encoding.UTF8).Trim();
            // A previous pointer that fails the pattern is skipped without adding a candidate.
            if (Regex.IsMatch(previous, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}$")) candidates.Add(VersionRoot(root, previous));
        }
        candidates.Add(root);
        foreach (string candidate in candidates)
        {
            try { return PlanAt(root, candidate); }
            catch (Exception exception) { if (!(exception is IOException || exception is UnauthorizedAccessException)) throw; lastProblem = exception; }
        }
        throw new IOException("The installed client needs to be downloaded or repaired.", lastProblem);
    }

    /// <summary>
    /// For root the plan uses a fixed login endpoint and hash; for a version folder the stored
    /// manifest is re-verified and supplies both.
    /// </summary>
    private static SolvitecLaunchPlan PlanAt(string root, string active)
    {
        GuardPath(Path.Combine(active, "bin/Solvitec.exe"));
        GuardPath(Path.Combine(active, "conf/config.ini"));
        // ActiveRoot returns root unchanged when there is no pointer, so equality here means the
        // client lives directly in root.
        if (string.Equals(active, root, StringComparison.OrdinalIgnoreCase))
            return SolvitecPortableLauncher.CreatePlan(root, "https://client-host.example/clientservices/login.php", "230b979ad94ef56fd131679ef020430f6e5c7032f88198dc53241597a16a49cb");
        string manifestPath = Path.Combine(active, ".solvitec-manifest.json");
        GuardPath(manifestPath);
        SolvitecRelease release = VerifyManifest(File.ReadAllText(manifestPath, Encoding.UTF8), 0);
        // The folder name must equal the signed version, so a manifest copied into another folder
        // is refused; a ".damaged-" folder fails here as well.
        if (Path.GetFileName(active) != release.version) throw new IOException("The installed release identity is invalid.");
        return SolvitecPortableLauncher.CreatePlan(active, release.loginEndpoint, release.NativeFile().sha256);
    }

    /// <summary>
    /// Returns the sequence of the active release, 0 when the client lives in root, and 0 on IO or
    /// access errors.
    /// </summary>
    public static long CurrentSequence(string root)
    {
        try
        {
            // PlanAt runs for its checks only, so an active folder that cannot launch yields 0.
            string active = ActiveRoot(root); PlanAt(root, active);
            if (string.Equals(active, root, StringComparison.OrdinalIgnoreCase)) return 0;
            return VerifyManifest(File.ReadAllText(Path.Combine(active, ".solvitec-manifest.json"), Encoding.UTF8), 0).sequence;
        }
        catch (Exception exception) { if (!(exception is IOException || exception is UnauthorizedAccessException)) throw; return 0; }
    }

    /// <summary>
    /// The sequence of the last accepted release becomes the rollback floor; accepted.json is
    /// re-verified on every read, and its absence gives 0.
    /// </summary>
    public static long AcceptedFloor(string root)
    {
        string path = Path.Combine(StateRoot(root), "accepted.json");
        GuardPath(path);
        return File.Exists(path) ? VerifyManifest(File.ReadAllText(path, Encoding.UTF8), 0).sequence : 0;
    }

    /// <summary>
    /// A negative first sends no Range header; otherwise first=0, last=99 requests "bytes=0-99".
    /// </summary>
    private static HttpWebResponse Request(Uri url, long first, long last)
    {
        // This setting is process-wide and limits every later connection to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        // Redirects are not followed; a 3xx reply then reaches the status check below, while 4xx
        // and 5xx replies already throw WebException from GetResponse.
        request.AllowAutoRedirect = false;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        request.UserAgent = "Solvitec-Launcher/15.24";
        // Bytes must arrive exactly as stored so lengths match ranges and hashes.
        request.AutomaticDecompression = DecompressionMethods.None;
        if (first >= 0) request.AddRange(first, last);
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        if ((int)response.StatusCode >= 300)
        {
            response.Dispose();
            throw new IOException("The download attempted an unsupported redirect.");
        }
        return response;
    }

    /// <summary>
    /// Downloads the manifest and verifies it against the accepted floor, so a release older than
    /// one already accepted is refused.
    /// </summary>
    public static SolvitecRelease FetchManifest(string root)
    {
        using (HttpWebResponse response = Request(new Uri("https://client-host.example/client/alpha/manifest.json"), -1, -1))
        using (Stream input = response.GetResponseStream())
        using (MemoryStream bytes = new MemoryStream())
        {
            byte[] chunk = new byte[65536]; int read;
            // The limit is tested before writing, so the buffer never grows past MaxManifest
            // bytes.
            while ((read = input.Read(chunk, 0, chunk.Length)) != 0) { if (bytes.Length + read > MaxManifest) throw new IOException("The update manifest exceeds its limit."); bytes.Write(chunk, 0, read); }
            return VerifyManifest(new UTF8Encoding(false, true).GetString(bytes.ToArray()), AcceptedFloor(root));
        }
    }

    /// <summary>
    /// True only when the file exists with the indexed length and hash; the length test
    /// short-circuits so mismatched sizes are never hashed.
    /// </summary>
    public static bool Matches(string path, SolvitecUpdateFile file)
    {
        GuardPath(path);
        return File.Exists(path) && new FileInfo(path).Length == file.bytes && FileHash(path) == file.sha256;
    }

    private static void Cancel(BackgroundWorker worker)
    {
        // Cancellation surfaces as OperationCanceledException; a null worker disables it.
        if (worker != null && worker.CancellationPending) throw new OperationCanceledException();
    }

    private static void Progress(BackgroundWorker worker, long done, long total, string message)
    {
        // Percent is clamped to 100, e.g. done 50 MiB of total 200 MiB reports 25; total 0 reports
        // 0, which callers use for message-only updates.
        if (worker != null) worker.ReportProgress(total == 0 ? 0 : (int)Math.Min(100, done * 100 / total), message);
    }

    /// <summary>
    /// Writes archive bytes first through first+bytes-1 to target, resuming only when the whole
    /// archive is requested and a shorter partial file exists.
    /// </summary>
    public static void DownloadRange(SolvitecRelease release, long first, long bytes, string target, BackgroundWorker worker)
    {
        GuardPath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // Attempts 0 and 1 retry after an IO or web error; on the third attempt the filter fails
        // and the error propagates, while cancellation is always rethrown.
        for (int attempt = 0; ; attempt++)
        {
            Cancel(worker);
            try
            {
                bool wholeArchive = first == 0 && bytes == release.archive.bytes;
                // Member ranges always start over, because a partial file may belong to a
                // different member.
                long existing = wholeArchive && File.Exists(target) ? new FileInfo(target).Length : 0;
                if (existing >= bytes) existing = 0; // Never accept an oversized partial archive.
                // E.g. archive 1000 bytes with 400 on disk gives start 400, needed 600 and a
                // request for bytes 400-999.
                long start = first + existing, needed = bytes - existing;
                using (HttpWebResponse response = Request(AssetUri(release.archive.url, release.version), start, first + bytes - 1))
                {
                    // The reply must be 206 with Content-Range exactly "bytes 400-999/1000" in
                    // that example; a 200 carrying the whole file is refused.
                    string expectedRange = "bytes " + start.ToString(CultureInfo.InvariantCulture) + "-" + (first + bytes - 1).ToString(CultureInfo.InvariantCulture) + "/" + release.archive.bytes.ToString(CultureInfo.InvariantCulture);
                    if (response.StatusCode != HttpStatusCode.PartialContent || response.Headers["Content-Range"] != expectedRange || response.ContentLength != needed)
                        throw new IOException("The server returned an invalid partial download.");
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(target, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536]; long written = 0; int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            Cancel(worker);
                            if (written + count > needed) throw new IOException("The download exceeded its verified length.");
                            output.Write(buffer, 0, count); written += count;
                            // Reports roughly once per MiB: with reads of up to 64 KiB, the
                            // remainder falls below the buffer size shortly after each MiB
                            // boundary.
                            if (written % 1048576 < buffer.Length) Progress(worker, written + existing, bytes, "Downloading Solvitec: " + Size(written + existing) + " of " + Size(bytes) + "...");
                        }
                        if (written != needed) throw new IOException("The download was interrupted.");
                        // Flush(true) forces the bytes to disk before the download counts as
                        // complete.
                        output.Flush(true);
                    }
                }
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) when ((exception is IOException || exception is WebException) && attempt < 2) { Progress(worker, 0, 0, "Connection interrupted. Retrying download (" + (attempt + 2).ToString(CultureInfo.InvariantCulture) + " of 3)..."); }
        }
    }

    /// <summary>
    /// Copies a stream into destination but never beyond the indexed size, then rehashes the result
    /// through Matches.
    /// </summary>
    private static void CopyBounded(Stream input, string destination, SolvitecUpdateFile file, BackgroundWorker worker)
    {
        GuardPath(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] buffer = new byte[65536]; long written = 0; int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
            {
                Cancel(worker);
                if (written + count > file.bytes) throw new IOException("An update file exceeds its verified size.");
                output.Write(buffer, 0, count); written += count;
            }
            output.Flush(true);
            if (written != file.bytes) throw new IOException("An update file is incomplete.");
        }
        if (!Matches(destination, file)) throw new IOException("A downloaded file failed its integrity check. Retry to download it again.");
    }

    /// <summary>
    /// Every entry must sit under the fixed top folder, and each file entry must match one index
    /// entry by path, size and compressed size; files already staged correctly are skipped.
    /// </summary>
    public static void ExtractArchive(string archivePath, string stage, SolvitecRelease release, BackgroundWorker worker)
    {
        Dictionary<string, SolvitecUpdateFile> expected = new Dictionary<string, SolvitecUpdateFile>(StringComparer.OrdinalIgnoreCase);
        // Paths are already unique, checked by VerifyManifest, so Add cannot meet a duplicate.
        foreach (SolvitecUpdateFile file in release.files) expected.Add(file.path, file);
        HashSet<string> extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (ZipArchive archive = ZipFile.OpenRead(archivePath))
        {
            // 25000 leaves room above the 20000-file limit for directory entries.
            if (archive.Entries.Count > 25000) throw new IOException("The archive entry count exceeds its limit.");
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                Cancel(worker);
                // The prefix is matched case-sensitively.
                if (!entry.FullName.StartsWith("Solvitec-15.24-alpha/", StringComparison.Ordinal)) throw new IOException("The archive root is invalid.");
                string relative = entry.FullName.Substring("Solvitec-15.24-alpha/".Length);
                // An empty remainder is the top folder entry itself.
                if (relative.Length == 0 || relative.EndsWith("/", StringComparison.Ordinal))
                {
                    if (relative.Length > 0) SafePath(stage, relative.TrimEnd('/')); // Directory entries create no payload.
                    continue;
                }
                // The upper 16 bits of the external attributes hold a Unix mode, where type 0xA000
                // is a symbolic link. The Windows reparse-point attribute marks a link as well.
                int type = entry.ExternalAttributes >> 16 & 0xF000;
                if (type == 0xA000 || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0) throw new IOException("Linked archive members are not allowed.");
                SolvitecUpdateFile file;
                // Matching CompressedLength ties the archive to the offsets and sizes used for
                // per-member range downloads.
                if (!extracted.Add(relative) || !expected.TryGetValue(relative, out file) || entry.Length != file.bytes || entry.CompressedLength != file.compressedBytes)
                    throw new IOException("The archive differs from its signed file index.");
                string destination = SafePath(stage, relative);
                // Keeping already matching files lets an interrupted extraction resume without
                // rewriting them.
                if (!Matches(destination, file)) using (Stream input = entry.Open())
                    CopyBounded(input, destination, file, worker);
            }
        }
        // extracted is a subset of the index, so equal counts mean every indexed file was present.
        if (extracted.Count != expected.Count) throw new IOException("The archive is missing client files.");
    }

    /// <summary>
    /// Writes target.new, flushes it, then swaps it in with File.Replace and keeps the old text as
    /// target.previous; for active.txt that backup is the rollback pointer read by InstalledPlan
    /// and PruneOldManagedFiles.
    /// </summary>
    private static void AtomicText(string target, string text)
    {
        GuardPath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string staging = target + ".new"; GuardPath(staging);
        using (FileStream output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None)) { byte[] bytes = new UTF8Encoding(false).GetBytes(text); output.Write(bytes, 0, bytes.Length); output.Flush(true); }
        if (File.Exists(target)) { string backup = target + ".previous"; GuardPath(backup); File.Replace(staging, target, backup, true); }
        else File.Move(staging, target);
    }

    /// <summary>
    /// Copies user files in the listed folders from the previous install into the stage,
    /// overwriting stage copies but skipping every path in the release index so signed files stay
    /// as verified.
    /// </summary>
    private static void CopyPersonal(string source, string stage, SolvitecRelease release)
    {
        HashSet<string> managed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SolvitecUpdateFile file in release.files) managed.Add(file.path);
        foreach (string name in new[] { "conf", "characterdata", "minimap", "cache", "log", "storeimages", "crashdump" })
        {
            string folder = SafePath(source, name); if (!Directory.Exists(folder)) continue;
            // Depth-first walk with an explicit stack; each folder and file is guarded so links
            // are never followed.
            Stack<string> stack = new Stack<string>(); stack.Push(folder);
            while (stack.Count > 0)
            {
                string current = stack.Pop(); GuardPath(current);
                foreach (string child in Directory.GetDirectories(current)) { GuardPath(child); stack.Push(child); }
                foreach (string child in Directory.GetFiles(current))
                {
                    GuardPath(child);
                    string relative = child.Substring(Path.GetFullPath(source).TrimEnd('\\').Length + 1).Replace('\\', '/');
                    if (managed.Contains(relative)) continue;
                    string destination = SafePath(stage, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(child, destination, true);
                }
            }
        }
    }

    /// <summary>
    /// Stops at the first file that is missing or differs.
    /// </summary>
    private static bool AllManagedMatch(string folder, SolvitecRelease release)
    {
        foreach (SolvitecUpdateFile file in release.files)
            if (!Matches(SafePath(folder, file.path), file)) return false;
        return true;
    }

    /// <summary>
    /// Deletes indexed files from version folders other than the current and previous versions, but
    /// only files still matching their manifest; conf/ files and unindexed user files remain.
    /// </summary>
    private static void PruneOldManagedFiles(string root, string current)
    {
        string versions = SafePath(StateRoot(root), "versions");
        string pointerPath = Path.Combine(StateRoot(root), "active.txt.previous");
        // A missing previous pointer yields "", which matches no folder name.
        string previous = File.Exists(pointerPath) ? File.ReadAllText(pointerPath, Encoding.UTF8).Trim() : "";
        foreach (string folder in Directory.GetDirectories(versions))
        {
            GuardPath(folder);
            string name = Path.GetFileName(folder);
            if (name == current || name == previous) continue; // Keep verified rollback folders.
            string manifestPath = Path.Combine(folder, ".solvitec-manifest.json"); GuardPath(manifestPath);
            // Folders without a manifest are left untouched.
            if (!File.Exists(manifestPath)) continue;
            SolvitecRelease old = VerifyManifest(File.ReadAllText(manifestPath, Encoding.UTF8), 0);
            // Only folders named after their signed version, or version plus ".damaged-" as
            // Install names them, are pruned.
            if (old.version != name && !name.StartsWith(old.version + ".damaged-", StringComparison.Ordinal)) continue;
            foreach (SolvitecUpdateFile file in old.files)
            {
                if (file.path.StartsWith("conf/", StringComparison.OrdinalIgnoreCase)) continue; // Shared settings are never discarded.
                string path = SafePath(folder, file.path);
                // Changed files fail Matches and are kept.
                if (Matches(path, file)) File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Applies the same deletion rules to every version folder, the active one included, and does
    /// nothing when no versions folder exists.
    /// </summary>
    public static void RemoveManaged(string root)
    {
        string versions = SafePath(StateRoot(root), "versions"); if (!Directory.Exists(versions)) return;
        foreach (string folder in Directory.GetDirectories(versions))
        {
            GuardPath(folder);
            string manifestPath = Path.Combine(folder, ".solvitec-manifest.json"); GuardPath(manifestPath);
            if (!File.Exists(manifestPath)) continue;
            SolvitecRelease old = VerifyManifest(File.ReadAllText(manifestPath, Encoding.UTF8), 0);
            string name = Path.GetFileName(folder);
            if (name != old.version && !name.StartsWith(old.version + ".damaged-", StringComparison.Ordinal)) continue;
            foreach (SolvitecUpdateFile file in old.files)
            {
                if (file.path.StartsWith("conf/", StringComparison.OrdinalIgnoreCase)) continue;
                string path = SafePath(folder, file.path);
                if (Matches(path, file)) File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Stages, verifies and activates release, reusing an intact version folder when one already
    /// holds the same signed manifest.
    /// </summary>
    public static void Install(string root, SolvitecRelease release, BackgroundWorker worker)
    {
        if (release.sequence < AcceptedFloor(root)) throw new IOException("An older update was rejected.");
        string acceptedPath = Path.Combine(StateRoot(root), "accepted.json");
        // Reinstalling the same sequence is allowed only with byte-identical signed text.
        if (File.Exists(acceptedPath) && release.sequence == AcceptedFloor(root) && File.ReadAllText(acceptedPath, Encoding.UTF8) != release.Envelope) throw new IOException("An accepted immutable release cannot be replaced with different metadata.");
        // Two GetDirectoryName calls strip the executable and its folder, e.g.
        // ...\versions\1.0\bin\c.exe gives ...\versions\1.0; with no working install the source
        // stays root.
        string previousRoot = root; try { previousRoot = Path.GetDirectoryName(Path.GetDirectoryName(InstalledPlan(root).Executable)); } catch (IOException) { }
        string immutable = VersionRoot(root, release.version);
        // An existing version folder is reused only when its manifest is identical and every
        // managed file still matches.
        if (Directory.Exists(immutable))
        {
            SolvitecRelease existing = VerifyManifest(File.ReadAllText(Path.Combine(immutable, ".solvitec-manifest.json"), Encoding.UTF8), 0);
            if (existing.Envelope != release.Envelope) throw new IOException("This immutable version already has different files.");
            if (AllManagedMatch(immutable, release))
            {
                // The plan is built only to check the folder can launch; its result is discarded.
                SolvitecPortableLauncher.CreatePlan(immutable, release.loginEndpoint, release.NativeFile().sha256);
                if (!string.Equals(previousRoot, immutable, StringComparison.OrdinalIgnoreCase)) CopyPersonal(previousRoot, immutable, release);
                AtomicText(Path.Combine(StateRoot(root), "accepted.json"), release.Envelope);
                // The pointer is rewritten only when another sequence is active, so reinstalling
                // does not overwrite active.txt.previous with the same version.
                if (CurrentSequence(root) != release.sequence) AtomicText(Path.Combine(StateRoot(root), "active.txt"), release.version + "\n");
                return;
            }
        }
        // The stage is per version and survives cancellation, so files finished earlier are kept.
        string stage = SafePath(StateRoot(root), "staging/" + release.version); Directory.CreateDirectory(stage);
        // local maps index paths to matching files in the installed client; downloadBytes sums
        // compressed sizes of files that must be fetched.
        Dictionary<string, string> local = new Dictionary<string, string>(); long downloadBytes = 0, copied = 0;
        foreach (SolvitecUpdateFile file in release.files)
        {
            Cancel(worker); string destination = SafePath(stage, file.path);
            if (Matches(destination, file)) { copied++; continue; }
            string candidate = SafePath(previousRoot, file.path);
            if (Matches(candidate, file)) local.Add(file.path, candidate); else downloadBytes += file.compressedBytes;
        }
        // Files need 500 MiB and downloads 300 MiB, for example, so 864 MiB must be free including
        // the 64 MiB margin.
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(stage)); long workBytes = 0; foreach (SolvitecUpdateFile file in release.files) workBytes += file.bytes;
        if (drive.AvailableFreeSpace < workBytes + Math.Min(downloadBytes, release.archive.bytes) + 64L * 1024 * 1024) throw new IOException("There is not enough free space to download and safely stage this client.");
        // The whole archive is fetched when over three quarters of it is needed, e.g. archive 400
        // MiB: needing 301 MiB fetches it all, while 300 MiB uses member ranges.
        if (downloadBytes > release.archive.bytes * 3 / 4)
        {
            string archive = SafePath(StateRoot(root), "downloads/" + release.version + ".zip");
            // A download left from an earlier run is reused when its length and hash match.
            if (!File.Exists(archive) || new FileInfo(archive).Length != release.archive.bytes || FileHash(archive) != release.archive.sha256)
            {
                Progress(worker, 0, 0, "Downloading Solvitec (" + Size(release.archive.bytes) + ")...");
                DownloadRange(release, 0, release.archive.bytes, archive, worker);
            }
            // DownloadRange checks only length, so the hash is checked here; a bad archive is
            // deleted so the next attempt starts fresh.
            if (FileHash(archive) != release.archive.sha256) { File.Delete(archive); throw new IOException("The download failed its integrity check. Retry to download it again."); }
            Progress(worker, 0, 0, "Verifying and preparing client files...");
            ExtractArchive(archive, stage, release, worker);
            File.Delete(archive);
        }
        else
        {
            copied = 0;
            foreach (SolvitecUpdateFile file in release.files)
            {
                Cancel(worker); string destination = SafePath(stage, file.path);
                Progress(worker, copied, release.files.Count, "Preparing client files (" + copied + " of " + release.files.Count + ")...");
                if (Matches(destination, file)) { copied++; continue; }
                string source;
                // Local copies are not rehashed here; the pass over all staged files below checks
                // them.
                if (local.TryGetValue(file.path, out source)) { Directory.CreateDirectory(Path.GetDirectoryName(destination)); File.Copy(source, destination, true); }
                else if (file.compressedBytes == 0) using (MemoryStream empty = new MemoryStream()) CopyBounded(empty, destination, file, worker);
                else
                {
                    // One part file is reused for each member and deleted after it is unpacked.
                    string part = SafePath(StateRoot(root), "downloads/member.part");
                    DownloadRange(release, file.offset, file.compressedBytes, part, worker);
                    using (FileStream input = File.OpenRead(part))
                    {
                        // Method 8 is raw deflate as stored in zip member data; 0 is stored bytes
                        // copied as-is.
                        if (file.compression == 8) using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress)) CopyBounded(inflate, destination, file, worker);
                        else CopyBounded(input, destination, file, worker);
                    }
                    File.Delete(part);
                }
                copied++;
            }
        }
        // Every staged file is checked again whatever its source, before anything leaves the
        // stage.
        foreach (SolvitecUpdateFile file in release.files) if (!Matches(SafePath(stage, file.path), file)) throw new IOException("Staged client verification failed.");
        // User files are copied after verification; skipping managed paths keeps that verification
        // valid.
        Cancel(worker); CopyPersonal(previousRoot, stage, release);
        SolvitecPortableLauncher.CreatePlan(stage, release.loginEndpoint, release.NativeFile().sha256);
        // The version folder carries its own signed manifest, which PlanAt, pruning and removal
        // re-verify later.
        AtomicText(Path.Combine(stage, ".solvitec-manifest.json"), release.Envelope);
        // A folder for this version that failed the reuse check is moved aside under a UTC
        // millisecond timestamp before the stage replaces it.
        if (Directory.Exists(immutable))
        {
            SolvitecRelease existing = VerifyManifest(File.ReadAllText(Path.Combine(immutable, ".solvitec-manifest.json"), Encoding.UTF8), 0);
            if (existing.Envelope != release.Envelope) throw new IOException("This immutable version already has different files.");
            string damaged = immutable + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture); GuardPath(damaged);
            Directory.Move(immutable, damaged); Directory.Move(stage, immutable);
        }
        else { Directory.CreateDirectory(Path.GetDirectoryName(immutable)); Directory.Move(stage, immutable); }
        // The floor rises only after the files are in their final folder.
        AtomicText(Path.Combine(StateRoot(root), "accepted.json"), release.Envelope);
        if (CurrentSequence(root) != release.sequence)
            AtomicText(Path.Combine(StateRoot(root), "active.txt"), release.version + "\n");
        // Pruning errors are ignored because the new version is already installed and active.
        try { PruneOldManagedFiles(root, release.version); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Converts bytes to MiB with one decimal in the current culture, e.g. 1572864 gives "1.5 MB".
    /// </summary>
    public static string Size(long bytes) { return (bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB"; }
}
