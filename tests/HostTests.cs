using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

/// <summary>
/// Starts the download host's stand-in (stubs/UpdateServer) on a free port and points this process at it
/// by settings alone: the default proxy, and trust of exactly the stand-in's certificate.
/// </summary>
public sealed class UpdateHost : IDisposable
{
    public readonly string Folder = TestRelease.NewFolder();
    private readonly Process server;

    public UpdateHost()
    {
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "UpdateServer.exe") + "\" \"" + Folder + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", int.Parse(server.StandardOutput.ReadLine()));
        string trusted = new X509Certificate2(Path.Combine(bin, "client-host.crt")).GetCertHashString();
        // Only a certificate whose hash equals that of client-host.crt is accepted, whatever the
        // chain errors say; the callback and the proxy are process-wide settings.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == trusted;
    }

    /// <summary>Serves a client archive of these files at the asset path of the version, and returns its release.</summary>
    public SolvitecRelease Publish(string version, IDictionary<string, byte[]> files)
    {
        string zip = Archive(version);
        Directory.CreateDirectory(Path.GetDirectoryName(zip));
        TestRelease.WriteZip(zip, files);
        return TestRelease.FromZip(zip, version);
    }

    public string Archive(string version) { return Path.Combine(Folder, "client", "alpha", "assets", version, "client.zip"); }

    public void Dispose() { server.Kill(); server.Dispose(); }
}

public class HostTests : IClassFixture<UpdateHost>
{
    private readonly UpdateHost host;
    public HostTests(UpdateHost host) { this.host = host; }

    [Fact]
    public void DownloadRangeFetchesAMemberAndResumesTheArchive()
    {
        SolvitecRelease release = host.Publish("1.0.0", TestRelease.Client("client"));
        byte[] archive = File.ReadAllBytes(host.Archive("1.0.0"));
        SolvitecUpdateFile member = release.files[1];
        string target = Path.Combine(TestRelease.NewFolder(), "client.part");
        // The member's offset and compressedBytes come from its local header, so the fetched range
        // must equal exactly that slice of the served archive.
        SolvitecClientUpdate.DownloadRange(release, member.offset, member.compressedBytes, target, null);
        Assert.Equal(archive.Skip((int)member.offset).Take((int)member.compressedBytes), File.ReadAllBytes(target));
        // Zeros stand for the bytes already fetched, so a fresh download would show.
        File.WriteAllBytes(target, new byte[100]);
        // With 100 bytes already in the target, asking for the whole archive must keep them and
        // append from byte 100 on.
        SolvitecClientUpdate.DownloadRange(release, 0, release.archive.bytes, target, null);
        Assert.Equal(new byte[100].Concat(archive.Skip(100)), File.ReadAllBytes(target));
    }

    [Fact]
    public void InstallFetchesMemberRangesAndReusesLocalFiles()
    {
        Dictionary<string, byte[]> files = TestRelease.Client("client");
        files.Add("data/map.dat", Encoding.UTF8.GetBytes(new string('m', 50000)));
        SolvitecRelease release = host.Publish("2.0.0", files);
        string root = TestRelease.NewFolder();
        TestRelease.WriteFiles(root, new Dictionary<string, byte[]> { { "data/map.dat", files["data/map.dat"] }, { "characterdata/hero.txt", Encoding.UTF8.GetBytes("hero") } });
        // The served bytes of the local file are spoiled, so only a copy can install it.
        SolvitecUpdateFile map = release.files.Find(file => file.path == "data/map.dat");
        // Overwriting in place keeps the archive's length and layout, so only this member's
        // compressed bytes change.
        using (FileStream served = File.OpenWrite(host.Archive("2.0.0"))) { served.Position = map.offset; served.Write(new byte[map.compressedBytes], 0, (int)map.compressedBytes); }
        SolvitecClientUpdate.Install(root, release, null);
        AssertInstalled(root, release);
        // hero.txt is not in the release index, yet it ends up in the new version folder.
        Assert.Equal("hero", File.ReadAllText(Path.Combine(root, ".solvitec", "versions", "2.0.0", "characterdata", "hero.txt")));
    }

    [Fact]
    public void InstallFetchesTheWholeArchiveWhenMostOfItIsNeeded()
    {
        // Seeded random bytes barely compress, so this member makes up most of the archive.
        byte[] noise = new byte[200000];
        new Random(7).NextBytes(noise);
        Dictionary<string, byte[]> files = TestRelease.Client("client");
        files.Add("data/noise.dat", noise);
        SolvitecRelease release = host.Publish("3.0.0", files);
        // Member offsets are not used on this path, so wrong ones show if member ranges were fetched.
        foreach (SolvitecUpdateFile file in release.files) file.offset = 0;
        string root = TestRelease.NewFolder();
        SolvitecClientUpdate.Install(root, release, null);
        AssertInstalled(root, release);
    }

    /// <summary>
    /// An install counts as complete when the active root is versions/&lt;version&gt;,
    /// accepted.json holds the release's exact envelope text and every indexed file matches under
    /// that folder.
    /// </summary>
    private static void AssertInstalled(string root, SolvitecRelease release)
    {
        string installed = Path.Combine(root, ".solvitec", "versions", release.version);
        Assert.Equal(installed, SolvitecClientUpdate.ActiveRoot(root));
        Assert.Equal(release.Envelope, File.ReadAllText(Path.Combine(root, ".solvitec", "accepted.json")));
        // The saved test envelope's signature is not the publisher's, so RemoveManaged is expected
        // to refuse with the signature message.
        IOException refusal = Assert.Throws<IOException>(() => SolvitecClientUpdate.RemoveManaged(root));
        Assert.Equal("The update signature is invalid. No client files were changed.", refusal.Message);
        foreach (SolvitecUpdateFile file in release.files) Assert.True(SolvitecClientUpdate.Matches(Path.Combine(installed, file.path), file), file.path);
    }

    [Fact]
    public void FetchManifestRefusesForgedAndOversizedManifests()
    {
        string manifest = Path.Combine(host.Folder, "client", "alpha", "manifest.json");
        Directory.CreateDirectory(Path.GetDirectoryName(manifest));
        // A well-formed envelope with a 384-byte signature passes the format checks and fails only
        // at signature verification.
        File.WriteAllText(manifest, TestRelease.Envelope("solvitec.client.signed-manifest.v1", "{}", 384));
        IOException refusal = Assert.Throws<IOException>(() => SolvitecClientUpdate.FetchManifest(TestRelease.NewFolder()));
        Assert.Equal("The update signature is invalid. No client files were changed.", refusal.Message);
        // 8388609 is 8 MiB plus one byte of spaces, and the test expects the size refusal rather
        // than a parse error.
        File.WriteAllText(manifest, new string(' ', 8388609));
        refusal = Assert.Throws<IOException>(() => SolvitecClientUpdate.FetchManifest(TestRelease.NewFolder()));
        Assert.Equal("The update manifest exceeds its limit.", refusal.Message);
    }
}
