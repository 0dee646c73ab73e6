using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Jallatix.Tests.ErrorCollection
{
    /// <summary>Runs the net48 example under Mono in a temporary HOME/TMPDIR/registry and reads its zips.</summary>
    internal sealed class MonoRun : IDisposable
    {
        /// <summary>
        /// Each run has its own root; Dispose deletes it along with everything written under it.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("ec").FullName;

        public string Temp => Dir("tmp");

        public string Dir(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

        /// <summary>Writes a default string value into Mono's file-backed machine registry (MONO_REGISTRY_PATH).</summary>
        public void RegistryValue(string hive, string key, string value) =>
            File.WriteAllText(Path.Combine(Dir(Path.Combine("reg", hive, key.ToLowerInvariant())), "values.xml"),
                $"<values><value name=\"\" type=\"string\">{value}</value></values>");

        /// <summary>Product id to its zip's entries (name to text), as the example prints them.</summary>
        public Dictionary<string, Dictionary<string, string>> Collect(string tz = "UTC")
        {
            // Takes the most recently built of the Debug and Release outputs; Last throws if
            // neither has been built.
            var exe = new[] { "Debug", "Release" }
                .Select(c => Path.Combine(RepoRoot(), "examples", "ErrorCollection", "bin", c, "net48", "ErrorCollection.exe"))
                .Where(File.Exists).OrderBy(File.GetLastWriteTimeUtc).Last();
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["HOME"] = Dir("home");
            start.Environment["XDG_CONFIG_HOME"] = Dir("home/.config");
            start.Environment["TMPDIR"] = Temp;
            start.Environment["MONO_REGISTRY_PATH"] = Dir("reg");
            start.Environment["TZ"] = tz;
            using var mono = Process.Start(start);
            // Both streams are read before waiting, so a full output pipe cannot keep mono from
            // exiting.
            var stderr = mono.StandardError.ReadToEndAsync();
            var lines = mono.StandardOutput.ReadToEndAsync();
            // After 60 seconds the process is killed and the test fails.
            if (!mono.WaitForExit(60000)) { mono.Kill(); throw new TimeoutException("mono ErrorCollection.exe"); }
            if (mono.ExitCode != 0) throw new Exception(stderr.Result + lines.Result);
            var zips = new Dictionary<string, Dictionary<string, string>>();
            // The example prints "<product>: <zip path>"; only lines naming a zip under this run's
            // TMPDIR count.
            foreach (var line in lines.Result.Split('\n').Where(l => l.Contains(": " + Temp)))
            {
                // The +2 skips ": " so that the path begins at Temp.
                var at = line.IndexOf(": " + Temp, StringComparison.Ordinal);
                using var zip = ZipFile.OpenRead(line.Substring(at + 2));
                // A product printed twice keeps its last zip.
                zips[line.Substring(0, at)] = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
            }
            return zips;
        }

        /// <summary>
        /// CallerFilePath is this source file's path at build time; two folders up from
        /// tests/ErrorCollection is the repository root.
        /// </summary>
        private static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));

        public void Dispose() => Directory.Delete(Root, true);
    }
}
