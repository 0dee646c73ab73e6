using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Jallatix.Tests.Cloud
{
    /// <summary>
    /// Starts stubs/CloudStandIn on port 5880 (where Jallatix.WebAgent.Service's app config points) with a temporary data folder
    /// holding its settings and packages, and kills that process (by its id) when disposed.
    /// </summary>
    public sealed class CloudStandIn : IDisposable
    {
        public const string Url = "http://localhost:5880";
        /// <summary>
        /// Created once per instance, so separate instances do not share settings or packages.
        /// </summary>
        public readonly string Data = Directory.CreateTempSubdirectory("cloud-").FullName;
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(20) };
        private readonly Process _process;

        public CloudStandIn()
        {
            // Set in the test process before the launch, so the S3 endpoint variable is also in
            // the environment that the started process inherits.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5880");
            File.WriteAllText(Path.Combine(Data, "settings.json"), """
                {"AccessTokenSeconds": 3, "Buckets": ["errorlogs"], "Users": [{"User": {"UserId": 7, "OrganizationId": 1, "Username": "tester",
                 "Email": "tester@example.com"}, "OrganizationName": "Test Organization", "Applications": [{"Name": "CrystalControlWeb", "AccessLevel": "Admin"}]}]}
                """);
            Directory.CreateDirectory(Path.Combine(Data, "packages"));
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
            var dll = Path.Combine(RepoRoot(), "stubs", "CloudStandIn", "bin", configuration, "net10.0", "CloudStandIn.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port 5880 --data \"{Data}\"") { RedirectStandardOutput = true });
            // The output is read and dropped so that the child does not stall on a full standard
            // output pipe.
            _process.OutputDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            // On a failed start the constructor disposes itself, because a caller gets no instance
            // to dispose when the constructor throws.
            if (!Ready(TimeSpan.FromSeconds(30)))
            {
                Dispose();
                throw new InvalidOperationException("The cloud stand-in did not start on port 5880 (taken?): " + dll);
            }
        }

        private bool Ready(TimeSpan timeout)
        {
            // Polls every 200 ms until the timeout passes or the process exits. .Result wraps a
            // refused connection or an HTTP timeout in AggregateException, which counts as not yet
            // ready.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < timeout && !_process.HasExited; Thread.Sleep(200))
                try
                {
                    if (Http.GetAsync("/Environment").Result.IsSuccessStatusCode)
                        return !_process.HasExited;
                }
                catch (AggregateException) { }
            return false;
        }

        /// <summary>
        /// CallerFilePath gives this source file's path at compile time, so two levels up from
        /// tests/Cloud is the repository root.
        /// </summary>
        private static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            // Waits at most 10 seconds, even when the process had already exited, before the
            // folder it used is deleted.
            _process.WaitForExit(10000);
            Http.Dispose();
            Directory.Delete(Data, true);
        }
    }
}
