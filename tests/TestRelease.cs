using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

static class TestRelease
{
    public const string Endpoint = "https://client-host.example/clientservices/login.php";

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "solvitec-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>An envelope of the right shape whose signature is not the publisher's.</summary>
    public static string Envelope(string schema, string payload, int signatureBytes)
    {
        return "{\"schema\":\"" + schema + "\",\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) +
            "\",\"signature\":\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes(new string('Z', signatureBytes))) + "\"}";
    }

    public static void WriteFiles(string folder, IDictionary<string, byte[]> files)
    {
        foreach (KeyValuePair<string, byte[]> file in files)
        {
            string path = Path.Combine(folder, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, file.Value);
        }
    }

    /// <summary>Writes a client archive with every entry under the root folder the library expects.</summary>
    public static void WriteZip(string path, IDictionary<string, byte[]> entries, string root = "Solvitec-15.24-alpha/")
    {
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (KeyValuePair<string, byte[]> entry in entries)
                using (Stream output = zip.CreateEntry(root + entry.Key).Open()) output.Write(entry.Value, 0, entry.Value.Length);
    }

    public static Dictionary<string, byte[]> Client(string executable)
    {
        return new Dictionary<string, byte[]>
        {
            { "bin/Solvitec.exe", Encoding.UTF8.GetBytes(executable) },
            { "conf/config.ini", Encoding.UTF8.GetBytes("[login]\r\nloginEndpoint=" + Endpoint + "\r\n") },
        };
    }

    /// <summary>
    /// Builds the release index of a written archive: sizes and hashes from its entries, and each
    /// member's data offset and method from the local header that the central directory names.
    /// </summary>
    public static SolvitecRelease FromZip(string zipPath, string version)
    {
        byte[] raw = File.ReadAllBytes(zipPath);
        SolvitecRelease release = new SolvitecRelease
        {
            schema = "solvitec.client.release.v1", channel = "alpha", clientVersion = "15.24", loginEndpoint = Endpoint, version = version, sequence = 1,
            archive = new SolvitecArchive { url = "https://client-host.example/client/alpha/assets/" + version + "/client.zip", bytes = raw.Length, sha256 = SolvitecClientUpdate.FileHash(zipPath) },
            files = new List<SolvitecUpdateFile>(),
        };
        release.Envelope = Envelope("solvitec.client.signed-manifest.v1", "{\"version\":\"" + version + "\"}", 384);
        // The end-of-central-directory record (no comment) is the last 22 bytes; it gives the
        // central directory's offset, whose records come in the order of the archive's entries.
        int central = BitConverter.ToInt32(raw, raw.Length - 6);
        using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                int local = BitConverter.ToInt32(raw, central + 42);
                central += 46 + BitConverter.ToUInt16(raw, central + 28) + BitConverter.ToUInt16(raw, central + 30) + BitConverter.ToUInt16(raw, central + 32);
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                string content = Path.GetTempFileName();
                entry.ExtractToFile(content, true);
                string sha256 = SolvitecClientUpdate.FileHash(content); File.Delete(content);
                release.files.Add(new SolvitecUpdateFile
                {
                    path = entry.FullName.Substring(entry.FullName.IndexOf('/') + 1), sha256 = sha256, bytes = entry.Length, compressedBytes = entry.CompressedLength,
                    compression = BitConverter.ToUInt16(raw, local + 8),
                    offset = local + 30 + BitConverter.ToUInt16(raw, local + 26) + BitConverter.ToUInt16(raw, local + 28),
                });
            }
        return release;
    }
}
