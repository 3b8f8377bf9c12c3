/*
 * Builds a launch plan for an installed client only when bin/Solvitec.exe hashes to the expected
 * SHA-256 and conf/config.ini holds the exact loginEndpoint line; either failure throws
 * IOException.
 */
using System;
using System.IO;

public sealed class SolvitecLaunchPlan
{
    public string Executable;
}

public static class SolvitecPortableLauncher
{
    public static SolvitecLaunchPlan CreatePlan(string root, string loginEndpoint, string executableSha256)
    {
        string executable = SolvitecClientUpdate.SafePath(root, "bin/Solvitec.exe");
        string config = SolvitecClientUpdate.SafePath(root, "conf/config.ini");
        // The hash comparison is ordinal, so the expected value must be lowercase hex, as FileHash
        // returns it.
        if (!File.Exists(executable) || SolvitecClientUpdate.FileHash(executable) != executableSha256)
            throw new IOException("The Solvitec client executable is missing or changed.");
        // The login configuration must name exactly the endpoint this client was released for.
        if (!File.Exists(config) || Array.IndexOf(File.ReadAllLines(config), "loginEndpoint=" + loginEndpoint) < 0)
            throw new IOException("The Solvitec login configuration is missing or changed.");
        return new SolvitecLaunchPlan { Executable = executable };
    }
}
