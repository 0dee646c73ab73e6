using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Jallatix.Tests.Agent;
using Jallatix.WebAgent.Core.DeviceManagers;
using Jallatix.WebAgent.Objects.Request;
using RALMEFEN.DeviceAgent.Common;
using ServiceStack;
using Xunit;

namespace Jallatix.Tests.DeviceAgent
{
    public sealed class Df3AndTcm : DeviceStandIns
    {
        public Df3AndTcm() : base("--df3", "--tcm")
        {
        }
    }

    /// <summary>The DF3 and TCM jobs through the agent's HTTP API, with the stand-in DF3 and the TCM with a DF3 behind it.</summary>
    [Collection("Agent")]
    public class DeviceAgentTests : IClassFixture<Df3AndTcm>
    {
        private readonly AgentHost _agent;

        public DeviceAgentTests(AgentHost agent, Df3AndTcm gauges) => _agent = agent;

        /// <summary>The gauges of a hard scan, once the scans that their plugging in started are over.</summary>
        private async Task<List<DeviceInfo>> Gauges()
        {
            // Polls every 500 ms for up to 60 s. Intersect yields distinct types, so a count of 2
            // means both DF3 and TCM are listed at least once. If the minute runs out, the method
            // still goes on to the hard scan, and the caller's checks then fail.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(500))
                if ((await _agent.Client.GetAsync(new Query())).Devices.Select(d => d.Type).Intersect(new[] { "DF3", "TCM" }).Count() == 2 && !DeviceManager.ScanInProgress)
                    break;
            // The hard scan's list is what every test works on, and a fresh one is taken on each
            // call.
            return (await _agent.Client.GetAsync(new Query { HardScan = true })).Devices;
        }

        /// <summary>
        /// Single fails the test if the top-level list has no gauge of the type or more than one.
        /// The DF3 behind the TCM is listed under the TCM's AttachedDataSources, not at the top
        /// level.
        /// </summary>
        private async Task<DeviceInfo> Gauge(string type) => (await Gauges()).Single(d => d.Type == type);

        [Fact(Timeout = 120000)]
        public async Task HardScan_lists_the_DF3_and_the_TCM_with_the_gauge_behind_it()
        {
            var devices = await Gauges();
            var df3 = devices.Single(d => d.Type == "DF3");
            Assert.Equal(("DF3-100", "23061501"), (df3.Model, df3.SerialNo));
            Assert.Equal("AfM-500N", df3.AttachedDataSources.Single().Model);
            var tcm = devices.Single(d => d.Type == "TCM");
            Assert.Equal(("TCM100S", "TCM230601"), (tcm.Model, tcm.SerialNo));
            // The TCM's attached DF3 has its own serial, 23061502, which differs from the
            // top-level DF3's 23061501.
            Assert.Equal(("DF3", "23061502"), (tcm.AttachedDataSources.Single().Type, tcm.AttachedDataSources.Single().SerialNo));
        }

        [Theory(Timeout = 120000)]
        [InlineData("DF3", "lbf", "N")]
        [InlineData("TCM", "mm", "in")]
        public async Task DeviceParams_reads_and_changes_the_unit(string type, string unit, string newUnit)
        {
            // A device object keeps the property values it read; the change shows on the device the next scan makes.
            async Task<string> Unit() => (await _agent.Client.GetAsync(new DeviceParams { Device = await Gauge(type) }))
                .Properties.Properties.Single(p => p.Property.Key == "Unit").Property.Value.ToString();
            // Each call takes a fresh Gauge from a new hard scan, so the device sent carries the
            // unit currently on the gauge.
            async Task<PropertyResponseCollection> Set(string value) =>
                (await _agent.Client.PostAsync(new DeviceParams { Device = await Gauge(type), Properties = new PropertyValues { ["Unit"] = value } })).Properties;
            Assert.Equal(unit, await Unit());
            try
            {
                var set = await Set(newUnit);
                // The agent's error text becomes the failure message.
                Assert.True(set.IsSuccess, set.Error);
                Assert.Equal(newUnit, await Unit());
            }
            finally
            {
                await Set(unit);
            }
        }

        [Fact(Timeout = 120000)]
        public async Task Test_runs_a_TCM_factory_test_and_returns_its_results()
        {
            var tcm = await Gauge("TCM");
            // The request is posted as raw JSON and the reply is read with JsonDocument.
            // TestResults is an array whose single element maps each test name to its result text.
            using var response = await _agent.Http.PostAsync("/json/reply/Test", new StringContent(new Test { DeviceInfo = tcm, TestNames = new[] { "Motor Drive" } }.ToJson(), Encoding.UTF8, "application/json"));
            var results = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("TestResults");
            var motorDrive = results.EnumerateArray().Single().GetProperty("Motor Drive").GetString();
            Assert.Contains("Speed within 1%: OK", motorDrive);
            Assert.Contains("T0 PASS", motorDrive);
        }

        [Fact(Timeout = 120000)]
        public async Task GetSystemFile_reads_a_gauge_file_only_with_the_admin_password()
        {
            var df3 = await Gauge("DF3");
            // The manager is called directly rather than over HTTP. The agent must hold exactly
            // one Df3DeviceManager.
            var manager = _agent.Api.DeviceManagers.OfType<Df3DeviceManager>().Single();
            // A wrong password must throw rather than return text. The password "1234" returns the
            // gauge's JSON configuration.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => manager.GetSystemFile(df3, "wrong", "cfg/df3cfg.json"));
            Assert.StartsWith("{\"General\":", await manager.GetSystemFile(df3, "1234", "cfg/df3cfg.json"));
        }

        /// <summary>A DfuSe file whose image starts with its version text, for the gauge's boot loader.</summary>
        private static byte[] DfuSe(string version, ushort pid) => XP3iAgent.XP3iAgentTests.DfuSe(0x08000000,
            Encoding.ASCII.GetBytes(version + "\0").Concat(Enumerable.Range(0, 3000).Select(i => (byte)i)).ToArray(), pid);

        /// <summary>
        /// Flashing through the boot loader can take longer, hence the 200 s limit.
        /// </summary>
        [Theory(Timeout = 200000)]
        [InlineData("DF3", "1.5.0")]
        [InlineData("TCM", "2.4.0")]
        public async Task FirmwareUpdate_flashes_a_firmware_file_through_the_DFU_boot_loader(string type, string version)
        {
            var gauge = await Gauge(type);
            var folder = Directory.CreateTempSubdirectory("firmware-").FullName;
            var file = Path.Combine(folder, type + ".dfu");
            // The TCM takes the bare DfuSe image, and the DF3 takes a zip package. Both files are
            // named with ".dfu".
            if (type == "TCM")
                File.WriteAllBytes(file, DfuSe(version, 0x4103));
            else
            {
                // A DF3 package is an archive holding the DfuSe file as <folder>/<folder><package extension>.
                using var package = ZipFile.Open(file, ZipArchiveMode.Create);
                // Both using declarations end with the else block, so the entry and then the
                // archive are flushed to disk before the agent opens the file.
                using var entry = package.CreateEntry("DF3_150/DF3_150.dfu").Open();
                entry.Write(DfuSe(version, 0x4104));
            }

            // The gauge is passed as both the device and its primary device.
            var response = await _agent.Client.PostAsync(new FirmwareUpdate { DeviceInfo = gauge, PrimaryDeviceInfo = gauge, FilePath = file, ProductName = type });
            Assert.True(response.IsSuccess, response.Error);
            // A new hard scan reads the version back from the flashed image, whose data begins
            // with the version text. StartsWith allows anything that follows it.
            Assert.StartsWith(version, (await Gauge(type)).FirmwareVersion);
        }
    }
}
