using System;
using System.ComponentModel;
using System.IO;

/// <summary>
/// Prints the client to launch from an install folder, downloading and installing the current release
/// first when no working client is there.
/// </summary>
public static class SolvitecUpdateExample
{
    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("Usage: mono SolvitecUpdateExample.exe <install folder>"); return 2; }
        string root = args[0];
        try
        {
            try { Console.WriteLine(SolvitecClientUpdate.InstalledPlan(root).Executable); return 0; }
            catch (IOException exception) { Console.WriteLine(exception.Message); }
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (sender, e) => Console.WriteLine(e.UserState);
            SolvitecClientUpdate.Install(root, SolvitecClientUpdate.FetchManifest(root), worker);
            Console.WriteLine(SolvitecClientUpdate.InstalledPlan(root).Executable);
            return 0;
        }
        catch (IOException exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }
}
