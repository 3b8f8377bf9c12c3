/*
 * Exercises the order in which VerifyManifest refuses unsigned envelopes, and the hash and size
 * helpers.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

public class ManifestTests
{
    /// <summary>
    /// Calls VerifyManifest with 0 as its second argument and returns the message of the
    /// IOException it must throw.
    /// </summary>
    static string Refusal(string raw)
    {
        return Assert.Throws<IOException>(() => SolvitecClientUpdate.VerifyManifest(raw, 0)).Message;
    }

    [Fact]
    public void VerifyManifestRefusesOtherSchemasBadLengthsAndForgedSignatures()
    {
        Assert.Equal("The update signature format is not supported.", Refusal(TestRelease.Envelope("solvitec.client.signed-manifest.v2", "{}", 384)));
        // With a v1 schema, a 256-byte signature fails the bounds check, while the 384-byte one
        // below reaches verification and fails there.
        Assert.Equal("The update signature has invalid bounds.", Refusal(TestRelease.Envelope("solvitec.client.signed-manifest.v1", "{}", 256)));
        Assert.Equal("The update signature is invalid. No client files were changed.", Refusal(TestRelease.Envelope("solvitec.client.signed-manifest.v1", "{}", 384)));
    }

    [Fact]
    public void HashesAreLowercaseSha256AndSizesAreMegabytes()
    {
        const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        string file = Path.Combine(TestRelease.NewFolder(), "abc.txt");
        File.WriteAllText(file, "abc");
        Assert.Equal(abc, SolvitecClientUpdate.TextHash("abc"));
        Assert.Equal(abc, SolvitecClientUpdate.FileHash(file));
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // Invariant culture fixes the decimal point: 1572864 / 1048576 = 1.5, so the result is 1.5
        // MB; the old culture comes back in finally.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal("1.5 MB", SolvitecClientUpdate.Size(1572864)); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }
}
