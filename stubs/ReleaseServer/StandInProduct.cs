// Stand-in for the product program that the updater starts again after an update. It records each
// start, with the version installed beside it, in launches.log in its own folder, and exits.
using System;
using System.IO;

static class StandInProduct
{
    static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string version = File.Exists(Path.Combine(folder, "version.txt")) ? File.ReadAllText(Path.Combine(folder, "version.txt")).Trim() : "?";
        File.AppendAllText(Path.Combine(folder, "launches.log"), DateTime.Now.ToString("s") + " started " + version + Environment.NewLine);
    }
}
