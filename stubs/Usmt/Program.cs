// Stand-in for Microsoft's User State Migration Tool (scanstate.exe, loadstate.exe, usmtutils.exe), a
// Windows program that is not rebuilt here. One program, built as scanstate.exe and copied as the other
// two; what it does follows the name it runs under:
// - scanstate <store> /i:<xml>... [/config:<xml>] /l:<log> /progress:<log> [/offlineWinDir:<dir>]
//   [/ue:... /ui:<user>...] [/p:<file>]: writes <store>\USMT\USMT.MIG, listing the components left active in
//   the /i: files and the users of /ui:; with /p: it writes only the size estimate of that store.
// - loadstate <store> ...: reports the migration of each component of <store>\USMT\USMT.MIG; a store with
//   lines that scanstate does not write is damaged, and fails.
// - usmtutils /rd <folder>: deletes the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Usmt
{
    public static class Program
    {
        private const int InvalidParameters = 11;
        private const int Failed = 26;

        public static int Main(string[] args)
        {
            switch (Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant())
            {
                case "loadstate":
                    return LoadState(args);
                case "usmtutils":
                    return UsmtUtils(args);
                default:
                    return ScanState(args);
            }
        }

        private static int ScanState(string[] args)
        {
            string store = args.FirstOrDefault(a => !IsOption(a));
            List<string> inputs = Options(args, "i");
            List<string> files = inputs.Concat(Options(args, "config")).ToList();
            List<string> folders = Options(args, "offlineWinDir");
            string missing = files.FirstOrDefault(f => !File.Exists(f)) ?? folders.FirstOrDefault(d => !Directory.Exists(d));
            if (store == null || inputs.Count == 0 || missing != null)
            {
                Console.WriteLine(store == null ? "Failed: no store is given." : inputs.Count == 0 ? "Failed: no /i: file is given." : "Failed: " + missing + " does not exist.");
                return InvalidParameters;
            }

            // The store holds only component names and /ui: users as text. Scanstate gathers files
            // and settings, but here /config: and /offlineWinDir: are only checked to exist.
            var migration = new StringBuilder();
            foreach (string input in inputs)
            {
                foreach (XElement component in XElement.Load(input).Descendants("component"))
                {
                    migration.AppendLine("component=" + (string)component.Element("displayName"));
                }
            }

            foreach (string user in Options(args, "ui"))
            {
                migration.AppendLine("user=" + user);
            }

            string estimate = Options(args, "p").FirstOrDefault();
            if (estimate != null)
            {
                int size = Encoding.UTF8.GetByteCount(migration.ToString());
                new XElement("PreMigration",
                    new XElement("storeSize", new XElement("size", size)),
                    new XElement("temporarySpace", new XElement("size", size))).Save(estimate);
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(store, "USMT"));
                File.WriteAllText(Path.Combine(store, "USMT", "USMT.MIG"), migration.ToString());
            }

            Options(args, "l").ForEach(log => File.AppendAllText(log, "scanstate " + string.Join(" ", args) + Environment.NewLine));
            Options(args, "progress").ForEach(log => File.AppendAllText(log, "PHASE, done" + Environment.NewLine));
            return 0;
        }

        private static int LoadState(string[] args)
        {
            string store = args.FirstOrDefault(a => !IsOption(a));
            string migration = store == null ? null : Path.Combine(store, "USMT", "USMT.MIG");
            if (migration == null || !File.Exists(migration))
            {
                Console.WriteLine("Failed: the store " + store + " holds no USMT\\USMT.MIG.");
                return Failed;
            }

            if (File.ReadAllLines(migration).Any(l => !Regex.IsMatch(l, "^(component|user)=")))
            {
                Console.WriteLine("Failed: the store " + store + " is damaged.");
                return Failed;
            }

            // These are progress lines only; unlike loadstate, nothing is restored to the machine.
            Console.WriteLine("Starting the migration");
            Console.WriteLine("Processing the settings");
            Console.WriteLine("Selecting migration units");
            Console.WriteLine("Examining the system");
            Console.WriteLine("Applying data");
            List<string> items = File.ReadAllLines(migration).Where(l => l.StartsWith("component=")).Select(l => l.Substring(10)).ToList();
            for (int i = 0; i < items.Count; i++)
            {
                Console.WriteLine($"{items[i]} ({i + 1} of {items.Count}): 100% done");
            }

            Options(args, "l").ForEach(log => File.AppendAllText(log, "loadstate " + string.Join(" ", args) + Environment.NewLine));
            Console.WriteLine("Success");
            return 0;
        }

        private static int UsmtUtils(string[] args)
        {
            // Exactly two arguments are taken, so the /y that usmtutils accepts to skip its prompt
            // fails here.
            if (args.Length != 2 || !string.Equals(args[0], "/rd", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(args[1]))
            {
                Console.WriteLine("Failed: usmtutils /rd <folder>");
                return InvalidParameters;
            }

            Directory.Delete(args[1], true);
            return 0;
        }

        // An option is /name or /name:value; anything else (a path of this machine too) is the store.
        private static bool IsOption(string arg)
        {
            return Regex.IsMatch(arg, "^/[A-Za-z]+(:|$)");
        }

        // The values of /name:value, in order.
        private static List<string> Options(string[] args, string name)
        {
            string prefix = "/" + name + ":";
            return args.Where(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(prefix.Length)).ToList();
        }
    }
}
