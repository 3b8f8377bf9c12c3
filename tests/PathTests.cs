/*
 * Checks SafePath and AssetUri. A relative path is accepted only as forward-slash steps that stay
 * under the root and pass through no symbolic link, and the result is the full path. An asset URL
 * is accepted only as this version's HTTPS archive with no query.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class PathTests
{
    [Fact]
    public void SafePathRefusesUnsafeStepsAndReturnsTheFullPath()
    {
        string root = TestRelease.NewFolder();
        foreach (string relative in new[] { "bin/../../x", "bin\\Solvitec.exe", "/etc/passwd", "conf/con.txt" })
            Assert.Throws<IOException>(() => SolvitecClientUpdate.SafePath(root, relative));
        Assert.Equal(Path.Combine(root, "bin", "Solvitec.exe"), SolvitecClientUpdate.SafePath(root, "bin/Solvitec.exe"));
    }

    [Fact]
    public void SafePathRefusesAPathThroughALink()
    {
        string root = TestRelease.NewFolder(), elsewhere = TestRelease.NewFolder();
        // ln -s makes root/bin a symbolic link to another folder, so this test needs a Unix-like
        // host.
        using (Process link = Process.Start("ln", "-s " + elsewhere + " " + Path.Combine(root, "bin"))) link.WaitForExit();
        IOException refusal = Assert.Throws<IOException>(() => SolvitecClientUpdate.SafePath(root, "bin/Solvitec.exe"));
        Assert.Equal("A linked installation path was found. Solvitec left it unchanged.", refusal.Message);
    }

    [Fact]
    public void AssetUriAcceptsOnlyThisVersionsHttpsArchive()
    {
        const string asset = "https://client-host.example/client/alpha/assets/1.0.0/client.zip";
        Assert.Equal(asset, SolvitecClientUpdate.AssetUri(asset, "1.0.0").AbsoluteUri);
        // Another version, plain http and an added query are each refused.
        foreach (string other in new[] { asset.Replace("1.0.0", "0.9.0"), asset.Replace("https:", "http:"), asset + "?mirror=1" })
            Assert.Throws<IOException>(() => SolvitecClientUpdate.AssetUri(other, "1.0.0"));
    }
}
