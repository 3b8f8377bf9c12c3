using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The signed envelope: payload and signature are base64 text.
/// </summary>
public sealed class SolvitecSignedRelease
{
    public string schema, payload, signature;
}

public sealed class SolvitecRelease
{
    public string schema, channel, clientVersion, loginEndpoint, version;
    public long sequence;
    public SolvitecArchive archive;
    public List<SolvitecUpdateFile> files;
    // VerifyManifest sets this to the exact signed text; it is not read from the payload.
    public string Envelope;

    public SolvitecUpdateFile NativeFile()
    {
        // Paths are compared as the file index compares them, ignoring case.
        foreach (SolvitecUpdateFile file in files)
            if (string.Equals(file.path, "bin/Solvitec.exe", StringComparison.OrdinalIgnoreCase)) return file;
        throw new IOException("The update is missing the Solvitec client executable.");
    }
}

public sealed class SolvitecArchive
{
    public string url, sha256;
    public long bytes;
}

public sealed class SolvitecUpdateFile
{
    public string path, sha256;
    public long bytes, offset, compressedBytes;
    // 0 is stored bytes, 8 is raw deflate.
    public int compression;
}
