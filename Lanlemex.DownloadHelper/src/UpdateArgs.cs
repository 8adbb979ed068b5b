using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lanlemex.DownloadHelper
{
    /// <summary>
    /// The updater's command line, written and read only here:
    /// <c>--mode update|repair|download --product-exe PATH --current VERSION --install-root DIR [--pid N] [--relocated]</c>.
    /// </summary>
    sealed class UpdateArgs
    {
        public string Mode;
        public bool Relocated;
        public string ProductExe;
        public string CurrentVersion;
        public string InstallRoot;
        public int Pid;

        /// <summary>Null when an option is unknown, missing its value, or a required one is absent or invalid.</summary>
        public static UpdateArgs Parse(string[] argv)
        {
            var args = new UpdateArgs();
            for (int i = 0; i < argv.Length; i++)
            {
                if (argv[i] == "--relocated") { args.Relocated = true; continue; }
                if (i + 1 >= argv.Length) return null;
                string value = argv[++i];
                switch (argv[i - 1])
                {
                    case "--mode": args.Mode = value; break;
                    case "--product-exe": args.ProductExe = value; break;
                    case "--current": args.CurrentVersion = value; break;
                    case "--install-root": args.InstallRoot = value; break;
                    case "--pid": if (!int.TryParse(value, out args.Pid) || args.Pid < 0) return null; break;
                    default: return null;
                }
            }
            if (args.Mode != "update" && args.Mode != "repair" && args.Mode != "download") return null;
            if (string.IsNullOrWhiteSpace(args.ProductExe) || string.IsNullOrWhiteSpace(args.InstallRoot)
                || !SemVer.TryParse(args.CurrentVersion, out _)) return null;
            try
            {
                // A full path without a trailing separator: UpdateJob appends exactly one to test containment.
                args.InstallRoot = Path.GetFullPath(args.InstallRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                args.ProductExe = Path.GetFullPath(args.ProductExe);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { return null; }
            return args;
        }

        public string ToCommandLine(bool relocated)
        {
            var parts = new List<string> { "--mode", Mode, "--product-exe", ProductExe, "--current", CurrentVersion, "--install-root", InstallRoot };
            if (Pid > 0) { parts.Add("--pid"); parts.Add(Pid.ToString()); }
            if (relocated) parts.Add("--relocated");
            return string.Join(" ", parts.ConvertAll(Quote));
        }

        /// <summary>Quotes one argument the way the Windows command-line parser reads it back.</summary>
        static string Quote(string value)
        {
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            var text = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes are literal except before a quote, where each must be doubled.
                text.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return text.Append('\\', slashes * 2).Append('"').ToString();
        }
    }

    /// <summary>Why an update attempt stopped: a network problem, a permanent failure, and whether the patch was at fault.</summary>
    sealed class UpdateFailure : Exception
    {
        public UpdateFailure(string message, bool network, bool permanent, bool patchProblem) : base(message)
        {
            Network = network;
            Permanent = permanent;
            PatchProblem = patchProblem;
        }

        public bool Network { get; }
        public bool Permanent { get; }
        public bool PatchProblem { get; }
    }

    /// <summary>Release versions, ordered by the rules of UpdateChecker.TryParseVersion and Compare (Lanlemex.Membership).</summary>
    sealed class SemVer
    {
        public int[] Parts;
        public string PreRelease;

        public static bool TryParse(string value, out SemVer version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string text = value.Trim();
            if (text.StartsWith("v") || text.StartsWith("V")) text = text.Substring(1);
            int plus = text.IndexOf('+');
            if (plus >= 0) text = text.Substring(0, plus);
            string pre = null;
            int dash = text.IndexOf('-');
            if (dash >= 0)
            {
                pre = text.Substring(dash + 1);
                text = text.Substring(0, dash);
                if (pre.Length == 0) return false;
            }
            string[] parts = text.Split('.');
            if (parts.Length < 1 || parts.Length > 4) return false;
            var numbers = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0 || parts[i].Length > 9) return false;
                foreach (char c in parts[i]) if (c < '0' || c > '9') return false;
                numbers[i] = int.Parse(parts[i]);
            }
            version = new SemVer { Parts = numbers, PreRelease = pre };
            return true;
        }

        public static int Compare(string a, string b)
        {
            if (!TryParse(a, out var left) || !TryParse(b, out var right))
                throw new ArgumentException("Both versions must look like x.y.z or x.y.z-tag.");
            for (int i = 0; i < 4; i++)
                if (left.Parts[i] != right.Parts[i]) return left.Parts[i].CompareTo(right.Parts[i]);
            // A clean build ranks above a tagged one of the same numbers; tags compare ordinally.
            if (left.PreRelease == null || right.PreRelease == null)
                return (left.PreRelease == null ? 1 : 0).CompareTo(right.PreRelease == null ? 1 : 0);
            return string.CompareOrdinal(left.PreRelease, right.PreRelease);
        }
    }
}
