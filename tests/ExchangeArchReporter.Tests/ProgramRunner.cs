using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The command-line tests start processes and the window tests need one UI thread; running the
// tests one at a time keeps them apart.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExchangeArchReporter.Tests
{
    /// <summary>
    /// Runs the program the way a user does, through the start command run.sh, and reads what it
    /// writes.
    /// </summary>
    internal static class ProgramRunner
    {
        public static readonly string Root = FindRoot();

        public static string StandInShellFolder => Path.Combine(Root, "stubs", "ExchangeShell", "bin", "Debug", "net48");

        public static string Run(string stdin, params string[] args)
        {
            var info = new ProcessStartInfo("bash", "run.sh " + string.Join(" ", args.Select(a => "'" + a + "'")))
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(stdin ?? "");
                process.StandardInput.Close();
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the program did not finish");
                Assert.True(process.ExitCode == 0, stdout + stderr.Result);
                return stdout;
            }
        }

        public static string TempFile(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "exchange-arch-tests");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.Delete(path);
            return path;
        }

        /// <summary>
        /// The text of word/document.xml; parsing it also proves the part is well-formed XML.
        /// </summary>
        public static string DocumentText(string docxPath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(docxPath))
            using (Stream part = zip.GetEntry("word/document.xml").Open())
            {
                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                return string.Join(" | ", XDocument.Load(part).Descendants(w + "t").Select(t => t.Value));
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "run.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }
}
