/*
 * Checks ExtractArchive against archives built by TestRelease. A well-formed archive unpacks every
 * indexed file into the stage folder so that each matches its index entry, while a wrong root
 * folder or an index that disagrees with the archive is refused with its own IOException message.
 */
using System.IO;
using Xunit;

public class ArchiveTests
{
    [Fact]
    public void ExtractArchiveUnpacksEveryIndexedFile()
    {
        string folder = TestRelease.NewFolder(), zip = Path.Combine(folder, "client.zip"), stage = Path.Combine(folder, "stage");
        TestRelease.WriteZip(zip, TestRelease.Client("client"));
        SolvitecRelease release = TestRelease.FromZip(zip, "1.0.0");
        SolvitecClientUpdate.ExtractArchive(zip, stage, release, null);
        foreach (SolvitecUpdateFile file in release.files) Assert.True(SolvitecClientUpdate.Matches(Path.Combine(stage, file.path), file));
    }

    [Fact]
    public void ExtractArchiveRefusesEntriesOutsideTheRootOrTheIndex()
    {
        string folder = TestRelease.NewFolder(), outside = Path.Combine(folder, "outside.zip"), changed = Path.Combine(folder, "changed.zip");
        // These entries sit under Solvitec-15.23-alpha/ instead of WriteZip's default
        // Solvitec-15.24-alpha/, which ExtractArchive refuses as the wrong root.
        TestRelease.WriteZip(outside, TestRelease.Client("client"), "Solvitec-15.23-alpha/");
        IOException refusal = Assert.Throws<IOException>(() => SolvitecClientUpdate.ExtractArchive(outside, Path.Combine(folder, "a"), TestRelease.FromZip(outside, "1.0.0"), null));
        Assert.Equal("The archive root is invalid.", refusal.Message);
        TestRelease.WriteZip(changed, TestRelease.Client("client"));
        SolvitecRelease release = TestRelease.FromZip(changed, "1.0.0");
        // Bumping one indexed size makes the index disagree with an archive that is otherwise
        // intact.
        release.files[0].bytes++;
        refusal = Assert.Throws<IOException>(() => SolvitecClientUpdate.ExtractArchive(changed, Path.Combine(folder, "b"), release, null));
        Assert.Equal("The archive differs from its signed file index.", refusal.Message);
    }
}
