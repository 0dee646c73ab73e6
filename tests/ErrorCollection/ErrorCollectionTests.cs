using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Jallatix.Tests.ErrorCollection
{
    /// <summary>
    /// The net48 library runs under Mono through examples/ErrorCollection. The device agent's folder is
    /// Mono's CommonApplicationData (/usr/share) plus the name as written, backslashes and all.
    /// </summary>
    public class ErrorCollectionTests
    {
        /// <summary>
        /// Product ids as the example prints them; they are the keys of Collect's result.
        /// </summary>
        private const string DeviceAgent = "CYRIVIK RALMEFEN Device Agent 1.0.0";
        private const string Installer = "CYRIVIK RALMEFEN Installer 1.0.0";

        private static string AppLog(string name, double daysOld)
        {
            // Each test names its files with a fresh id, so files from other tests or earlier runs
            // in this shared folder cannot match its asserts.
            var file = Path.Combine(Directory.CreateDirectory("/usr/share/CYRIVIK, Inc\\RALMEFEN Device Agent/AppLog").FullName, name);
            File.WriteAllText(file, name);
            // The log's age is set through its last-access time.
            File.SetLastAccessTimeUtc(file, DateTime.UtcNow.AddDays(-daysOld));
            return file;
        }

        [Fact]
        public void DeviceAgentCollectionZipsRecentAppLogsAndSummaries()
        {
            using var run = new MonoRun();
            var id = Guid.NewGuid().ToString("N");
            // 0 and 40 days old fall on either side of the 30-day cut-off.
            string recent = AppLog(id + "recent.log", 0), old = AppLog(id + "old.log", 40);
            try
            {
                var zip = run.Collect()[DeviceAgent];
                Assert.Equal(id + "recent.log", zip[id + "recent.log"]);
                Assert.DoesNotContain(id + "old.log", zip.Keys);
                Assert.Contains("Hardware Information", zip["SystemInformation.txt"]);
                Assert.Contains("FIRMWARE:", zip.Single(e => e.Key.EndsWith("DeviceAgentFirmwareAuthorizationInfo.txt")).Value);
                Assert.DoesNotContain(zip.Keys, k => k.StartsWith("Event")); // Mono has no event log
            }
            finally { File.Delete(recent); File.Delete(old); }
        }

        [Fact]
        public void AppLogCutOffIsThirtyDaysInUtcWhateverTheLocalZone()
        {
            using var run = new MonoRun();
            // 29.8 days is 29 days 19.2 hours. Counted in UTC-12 local time it would become 30.3
            // days and fall outside the cut-off, so its presence shows UTC is used.
            var log = AppLog(Guid.NewGuid().ToString("N") + ".log", 29.8);
            try { Assert.Contains(Path.GetFileName(log), run.Collect("Etc/GMT+12")[DeviceAgent].Keys); }
            finally { File.Delete(log); }
        }

        [Fact]
        public void CollectionCopiesWholeFoldersAndPatternMatches()
        {
            using var run = new MonoRun();
            // Under the Unix-side config folder, with a backslash inside the folder name; the file
            // is expected back under its /Audit/ path.
            File.WriteAllText(Path.Combine(run.Dir("home/.config/Cyrivik Inc\\PumpLeakTest/Audit"), "a.txt"), "audit");
            // Only the file name pattern in TMPDIR ties this log to the Installer product.
            File.WriteAllText(Path.Combine(run.Temp, "Jallatix_ForceTest_1.log"), "force");
            var zips = run.Collect();
            Assert.Equal("audit", zips["PumpLeakTest 1.0.82"].Single(e => e.Key.EndsWith("/Audit/a.txt")).Value);
            Assert.Equal("force", zips[Installer]["Jallatix_ForceTest_1.log"]);
        }

        [Fact]
        public void RegistryGivesTheInstallFolderAndExportFailsIntoTheRegFile()
        {
            using var run = new MonoRun();
            var app = run.Dir("app");
            // An existing assembly stands in as CSx.exe, so there is a real file at the path the
            // registry gives.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "xunit.core.dll"), Path.Combine(app, "CSx.exe"));
            // The TypeLib entry's win32 value is the exe path from which the install folder is
            // found.
            run.RegistryValue("ClassesRoot", "TypeLib/{9C5C934C-7E3D-49A9-ADEC-CBEB3EDFADE8}/1.0/0/win32", Path.Combine(app, "CSx.exe"));
            File.WriteAllText(Path.Combine(run.Temp, "LDCon_LDSoftware.log"), "console");
            var zip = run.Collect()["Zenletix Instruments LD Software 1.0.0"];
            Assert.Contains("sofrware version: 2.9.3", zip["SystemInformation.txt"]);
            Assert.Equal("console", zip["LDCon_LDSoftware.log"]);
            // The .reg entry is still written when exporting the key fails, and it holds the
            // failure text.
            Assert.StartsWith("Failed to export key HKEY_LOCAL_MACHINE", zip["LDTouchConsoleHKLM.reg"]);
        }

        [Fact]
        public void OfficeCurVerWithoutNumberLeavesEveryProductCollecting()
        {
            using var run = new MonoRun();
            // A CurVer value that ends without a version number.
            run.RegistryValue("LocalMachine", "Software/Classes/Excel.Application/CurVer", "Excel.Application");
            File.WriteAllText(Path.Combine(run.Temp, "NexygenPlus_1.log"), "np");
            // A log in TMPDIR gives the Installer product files to collect; its summary still
            // lists the Excel_Application row.
            Assert.Contains("Excel_Application\t", run.Collect()[Installer]["SystemInformation.txt"]);
        }
    }
}
