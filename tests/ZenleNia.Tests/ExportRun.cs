/*
 * Gives each test a fresh temporary folder with a settings file, points the exporter at that file
 * through an environment variable, and reads back the tab-separated files written under its out
 * folder. Dispose clears the variable and deletes the folder with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenleNia.Tests
{
    /// <summary>A settings file and output folder for the native exporter, removed on Dispose.</summary>
    sealed class ExportRun : IDisposable
    {
        const string Variable = "ELRALIA_EXPORTER_SETTINGS";

        public string Folder { get; }
        public string Output => Path.Combine(Folder, "out");

        public ExportRun(params string[] settingsLines)
        {
            Folder = Path.Combine(Path.GetTempPath(), "zenlenia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var settings = Path.Combine(Folder, "settings.txt");
            // The output line comes first, followed by the test's own lines in the order given.
            File.WriteAllLines(settings, new[] { "output=" + Output }.Concat(settingsLines));
            Environment.SetEnvironmentVariable(Variable, settings);
        }

        public List<string[]> Version(string fileName, int n = 1) => Read(VersionPath(fileName, n));

        public bool HasVersion(string fileName, int n = 1) => File.Exists(VersionPath(fileName, n));

        public List<string[]> Log()
        {
            var path = Path.Combine(Output, "exporter.log");
            return File.Exists(path) ? Read(path) : new List<string[]>();
        }

        /// <summary>
        /// For example, house.rvt with n = 2 gives out/house.rvt.v2.txt.
        /// </summary>
        string VersionPath(string fileName, int n) => Path.Combine(Output, fileName + ".v" + n + ".txt");

        static List<string[]> Read(string path) =>
            File.ReadAllLines(path, Encoding.UTF8).Select(l => l.Split('\t').Select(Unescape).ToArray()).ToList();

        /// <summary>
        /// A backslash escapes the next character: t and n become tab and newline, any other
        /// character, a second backslash included, is kept as itself, and a backslash at the very
        /// end stays.
        /// </summary>
        static string Unescape(string field)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < field.Length; ++i)
            {
                char c = field[i];
                if (c == '\\' && i + 1 < field.Length)
                {
                    c = field[++i];
                    c = c == 't' ? '\t' : c == 'n' ? '\n' : c;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, null);
            Directory.Delete(Folder, true);
        }
    }
}
