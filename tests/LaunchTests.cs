/*
 * Checks that a launch plan needs both the unchanged executable and the exact login endpoint line,
 * and that InstalledPlan and ActiveRoot refuse a root with no install or with an active pointer
 * that steps to a parent folder.
 */
using System.IO;
using System.Text;
using Xunit;

public class LaunchTests
{
    [Fact]
    public void CreatePlanNeedsTheSignedExecutableAndLoginEndpoint()
    {
        string root = TestRelease.NewFolder(), executable = Path.Combine(root, "bin", "Solvitec.exe"), config = Path.Combine(root, "conf", "config.ini");
        TestRelease.WriteFiles(root, TestRelease.Client("client"));
        string hash = SolvitecClientUpdate.TextHash("client");
        Assert.Equal(executable, SolvitecPortableLauncher.CreatePlan(root, TestRelease.Endpoint, hash).Executable);
        // New content gives a new hash, so CreatePlan must refuse; the original content is written
        // back before the config check.
        File.WriteAllText(executable, "changed");
        Assert.Throws<IOException>(() => SolvitecPortableLauncher.CreatePlan(root, TestRelease.Endpoint, hash));
        File.WriteAllText(executable, "client");
        // The line names another endpoint, so the exact loginEndpoint line is no longer present.
        File.WriteAllText(config, "loginEndpoint=https://elsewhere.example/login.php\r\n");
        Assert.Throws<IOException>(() => SolvitecPortableLauncher.CreatePlan(root, TestRelease.Endpoint, hash));
    }

    [Fact]
    public void InstalledPlanAndActiveRootRefuseMissingOrUnsafeInstalls()
    {
        string root = TestRelease.NewFolder();
        IOException refusal = Assert.Throws<IOException>(() => SolvitecClientUpdate.InstalledPlan(root));
        Assert.Equal("The installed client needs to be downloaded or repaired.", refusal.Message);
        Directory.CreateDirectory(Path.Combine(root, ".solvitec"));
        // The parent step in ../x makes ActiveRoot throw.
        File.WriteAllText(Path.Combine(root, ".solvitec", "active.txt"), "../x", Encoding.UTF8);
        Assert.Throws<IOException>(() => SolvitecClientUpdate.ActiveRoot(root));
    }
}
