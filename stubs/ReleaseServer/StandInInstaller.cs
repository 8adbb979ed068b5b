// Stand-in for the product's installer and patch, which are not part of this source. Built by
// `serve` with mono's mcs, one per release: its payload files and version are embedded resources.
// It copies the payload into the install root (given as /D=DIR, else the one recorded by an earlier
// install, else <LocalApplicationData>/Programs/<product>) and records the installed version where
// the updater reads it: the uninstall entry's InstallLocation and DisplayVersion (under mono, its
// file-backed registry). It accepts /S for a silent install and exits 0. For trying a failed
// install, it exits 5 when LANLEMEX_STANDIN_INSTALL_FAIL is 1.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

static class StandInInstaller
{
    static string Text(string name)
    {
        using (var reader = new StreamReader(typeof(StandInInstaller).Assembly.GetManifestResourceStream(name)))
            return reader.ReadToEnd().Trim();
    }

    static int Main(string[] args)
    {
        string product = Text("product.txt"), version = Text("version.txt");
        bool silent = args.Contains("/S");
        if (Environment.GetEnvironmentVariable("LANLEMEX_STANDIN_INSTALL_FAIL") == "1")
        {
            Console.Error.WriteLine("stand-in installer: failing as asked");
            return 5;
        }
        using (var entry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + product))
        {
            string root = args.Where(a => a.StartsWith("/D=")).Select(a => a.Substring(3)).FirstOrDefault()
                ?? entry.GetValue("InstallLocation") as string
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", product);
            var assembly = typeof(StandInInstaller).Assembly;
            foreach (string name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("payload/")))
            {
                string target = Path.Combine(root, name.Substring("payload/".Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var source = assembly.GetManifestResourceStream(name))
                using (var output = File.Create(target))
                    source.CopyTo(output);
            }
            entry.SetValue("DisplayName", product);
            entry.SetValue("InstallLocation", root);
            entry.SetValue("DisplayVersion", version);
            Console.WriteLine("stand-in installer: " + product + " " + version + " installed into " + root + (silent ? " (silent)" : ""));
        }
        return 0;
    }
}
