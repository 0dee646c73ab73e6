using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Jallatix.Tests.Agent;
using Jallatix.WebAgent.Objects.Request;
using RALMEFEN.DeviceAgent.Common;
using ServiceStack;
using Xunit;
using AccessDto = Jallatix.WebAgent.Objects.Request.Access;

namespace Jallatix.Tests.XP3iAgent
{
    /// <summary>A stand-in XP3i with a serial number of its own (so its log folder on this machine is its own), and the given other gauges.</summary>
    public class XP3iGauges : DeviceStandIns
    {
        public readonly string Serial;

        /// <summary>
        /// Upper bound of Next is exclusive, so the serial is always six digits (100000 to 999998).
        /// The default other gauges, DF3 and TCM, are the set HardScan_finds_each_gauge expects.
        /// </summary>
        public XP3iGauges() : this(Random.Shared.Next(100000, 999999).ToString(), "--df3", "--tcm")
        {
        }

        protected XP3iGauges(string serial, params string[] others) : base(new[] { "--xp3i", "--xp3i-serial", serial }.Concat(others).ToArray()) => Serial = serial;
    }

    /// <summary>The XP3i and the general device jobs through the agent's HTTP API, with stand-in gauges.</summary>
    [Collection("Agent")]
    public class XP3iAgentTests : IClassFixture<XP3iGauges>
    {
        private readonly AgentHost _agent;
        private readonly XP3iGauges _gauges;

        public XP3iAgentTests(AgentHost agent, XP3iGauges gauges) => (_agent, _gauges) = (agent, gauges);

        /// <summary>
        /// HardScan forces a fresh scan. Single throws when no XP3i, or more than one, has this
        /// serial.
        /// </summary>
        internal static async Task<DeviceInfo> XP3i(AgentHost agent, string serial) =>
            (await agent.Client.GetAsync(new Query { HardScan = true })).Devices.Single(d => d.Type == "XP3i" && d.SerialNo == serial);

        internal static async Task<string> Send(AgentHost agent, HttpMethod verb, object dto)
        {
            // Uses the /json/reply/{type name} route so a JSON body goes with any verb, DELETE
            // included. The status code is never checked, so callers assert on the returned text.
            var request = new HttpRequestMessage(verb, "/json/reply/" + dto.GetType().Name) { Content = new StringContent(dto.ToJson(), Encoding.UTF8, "application/json") };
            using var response = await agent.Http.SendAsync(request);
            return await response.Content.ReadAsStringAsync();
        }

        internal static async Task<string[]> LogNames(AgentHost agent, DeviceInfo xp3i)
        {
            // The Logs value is JSON text: an array of entries, each with a Name.
            var logs = (await agent.Client.GetAsync(new DeviceParams { Device = xp3i })).Properties.Properties.Single(p => p.Property.Key == "Logs").Property.Value;
            return JsonDocument.Parse(logs.ToString()).RootElement.EnumerateArray().Select(l => l.GetProperty("Name").GetString()).ToArray();
        }

        /// <summary>
        /// Asks the agent again on each call, so a change made before shows here.
        /// </summary>
        private string Setting(DeviceInfo xp3i, string name) =>
            _agent.Client.GetAsync(new DeviceParams { Device = xp3i }).Result.Properties.Properties.Single(p => p.Property.Key == name).Property.Value.ToString();

        [Fact(Timeout = 120000)]
        public async Task HardScan_finds_each_gauge()
        {
            var devices = (await _agent.Client.GetAsync(new Query { HardScan = true })).Devices;
            // Sorted, so the scan order does not matter; the types must be exactly these three.
            Assert.Equal(new[] { "DF3", "TCM", "XP3i" }, devices.Select(d => d.Type).OrderBy(t => t));
            Assert.Equal(_gauges.Serial, devices.Single(d => d.Type == "XP3i").SerialNo);
        }

        [Fact(Timeout = 120000)]
        public async Task LocalDevicesQuery_lists_the_XP3i_only()
        {
            using var response = await _agent.Http.PostAsync("/LocalDevices", new StringContent(""));
            var gauges = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("Gauges").EnumerateArray().ToArray();
            Assert.Equal(_gauges.Serial, gauges.Single().GetProperty("SerialNumber").GetString());
            Assert.Equal("XP3i-100PSIG-DL", gauges.Single().GetProperty("Model").GetString());
        }

        [Fact(Timeout = 120000)]
        public async Task DeviceParams_reads_and_changes_the_XP3i_settings()
        {
            var xp3i = await XP3i(_agent, _gauges.Serial);
            Assert.Equal("0", Setting(xp3i, "AutomaticShutoff"));
            // Shutoff starts at "0" in a fresh fixture; this test leaves it at "20".
            var set = await _agent.Client.PostAsync(new DeviceParams { Device = xp3i, Properties = new PropertyValues { { "AutomaticShutoff", "20" } } });
            Assert.True(set.Properties.IsSuccess, set.Properties.Error);
            Assert.Equal("20", Setting(xp3i, "AutomaticShutoff"));
            // A non-numeric value must be refused and leave the earlier "20" in place.
            var refused = await _agent.Client.PostAsync(new DeviceParams { Device = xp3i, Properties = new PropertyValues { { "AutomaticShutoff", "soon" } } });
            Assert.False(refused.Properties.IsSuccess);
            Assert.Equal("20", Setting(xp3i, "AutomaticShutoff"));
        }

        [Fact(Timeout = 120000)]
        public async Task DownloadLog_fetches_a_log_then_DeleteLog_deletes_it_and_then_all()
        {
            var xp3i = await XP3i(_agent, _gauges.Serial);
            var names = await LogNames(_agent, xp3i);
            // The POST only starts the download; a null Success means not finished yet.
            Assert.Null((await _agent.Client.PostAsync(new DownloadLog { DeviceInfo = xp3i, LogName = names[0] })).Success);
            bool? done = null;
            // Polls at most 100 times, 100 ms apart (about 10 s), until GET gives a non-null
            // Success.
            for (var i = 0; i < 100 && done == null; i++, await Task.Delay(100))
                done = (await _agent.Client.GetAsync(new DownloadLog { DeviceInfo = xp3i })).Success;
            Assert.True(done);
            // The folder ends in the fixture's own serial, so this check and the delete below
            // touch only this gauge's logs.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CYRIVIK, Inc\RALMEFEN Device Agent", @"XP3i\DataLog", _gauges.Serial);
            Assert.Contains(" psi", File.ReadAllText(Path.Combine(folder, names[0])));

            Assert.True((await _agent.Client.PostAsync(new DeleteLog { DeviceInfo = xp3i, LogName = names[0] })).Success);
            // The remaining names must keep their order.
            Assert.Equal(names.Skip(1), await LogNames(_agent, await XP3i(_agent, _gauges.Serial)));
            Assert.True((await _agent.Client.PostAsync(new DeleteLog { DeviceInfo = xp3i, DeleteAll = true })).Success);
            Assert.All(await LogNames(_agent, await XP3i(_agent, _gauges.Serial)), Assert.Null); // only the "no logs" entry
            // Deleting all logs also removes the gauge's folder.
            Assert.False(Directory.Exists(folder));
        }

        [Fact(Timeout = 120000)]
        public async Task Access_lends_the_XP3i_to_a_running_application_and_releases_it()
        {
            var xp3i = await XP3i(_agent, _gauges.Serial);
            // A copy of sleep named xp3iborrower, so Access finds a running process by that name.
            var program = Path.Combine(Directory.CreateTempSubdirectory().FullName, "xp3iborrower");
            File.Copy("/bin/sleep", program);
            // Sleeps 120 s, as long as the test's timeout; the finally block kills it sooner.
            using var application = System.Diagnostics.Process.Start(program, "120");
            try
            {
                Assert.True((await _agent.Client.PostAsync(new AccessDto { Device = xp3i, Application = "xp3iborrower" })).IsSuccess);
                Assert.Equal("xp3iborrower", (await _agent.Client.GetAsync(new AccessDto { Device = xp3i })).Application);
                // Send is used so that DELETE carries the application in its body.
                Assert.Contains("\"IsSuccess\":true", await Send(_agent, HttpMethod.Delete, new AccessDto { Device = xp3i, Application = "xp3iborrower" }));
                Assert.Null((await _agent.Client.GetAsync(new AccessDto { Device = xp3i })).Application);
            }
            finally
            {
                application.Kill();
                Directory.Delete(Path.GetDirectoryName(program), true);
            }

            // Once the process is killed, lending the gauge to it must fail.
            Assert.False((await _agent.Client.PostAsync(new AccessDto { Device = xp3i, Application = "xp3iborrower" })).IsSuccess); // no longer runs
        }

        [Fact(Timeout = 180000)]
        public async Task FirmwareUpdate_flashes_a_DfuSe_file_through_the_boot_loader()
        {
            var xp3i = await XP3i(_agent, _gauges.Serial);
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, DfuSe(0x08000000, Encoding.ASCII.GetBytes("450-1182H-07\0firmware image")));
            try
            {
                var response = await _agent.Client.PostAsync(new FirmwareUpdate { DeviceInfo = xp3i, PrimaryDeviceInfo = xp3i, FilePath = file, ProductName = "XP3i" });
                Assert.True(response.IsSuccess, response.Error);
                Assert.True(_gauges.WaitFor("firmware 450-1182H-07", TimeSpan.FromSeconds(5)), _gauges.Output);
                DeviceStandIns.Settle(); // the gauge came back from its boot loader
                Assert.Equal("450-1182H-07", (await XP3i(_agent, _gauges.Serial)).FirmwareVersion);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact(Timeout = 120000)]
        public async Task DeviceStatus_answers_for_a_gauge_and_for_one_that_is_gone()
        {
            var xp3i = await XP3i(_agent, _gauges.Serial);
            // Only type, name and serial are given; that is enough for the agent to match the live
            // gauge.
            Assert.True((await _agent.Api.GetDeviceStatus(new DeviceInfo { Type = "XP3i", Name = xp3i.Name, SerialNo = xp3i.SerialNo })).IsActive);
            // Serial "1" never comes from XP3iGauges, whose serials have six digits.
            var gone = new DeviceInfo { Type = "XP3i", Name = "XP3i-100PSIG-DL-1", SerialNo = "1", Model = xp3i.Model };
            // The same instance comes back, marked inactive.
            Assert.Same(gone, await _agent.Api.GetDeviceStatus(gone));
            Assert.False(gone.IsActive);
        }

        /// <summary>A DfuSe file (prefix, one target with one element, suffix with its CRC) for a boot loader, the XP3i's by default.</summary>
        internal static byte[] DfuSe(uint address, byte[] data, ushort pid = 0x3103)
        {
            // Target prefix: "Target" plus 260 zero bytes (266 in all), then size and element
            // count 1. The size is data.Length + 8 for the element's address and length fields.
            // BitConverter is assumed to write little-endian.
            var target = Encoding.ASCII.GetBytes("Target").Concat(new byte[260]).Concat(BitConverter.GetBytes(data.Length + 8)).Concat(BitConverter.GetBytes(1))
                .Concat(BitConverter.GetBytes(address)).Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
            // Prefix: "DfuSe", version 1, then the file size without the suffix (the 11 prefix
            // bytes plus the target), then 1 target. For the 27-byte image in FirmwareUpdate, the
            // target is 282 + 27 = 309 bytes and the size is 320. The suffix's 12 bytes plus the
            // 4-byte CRC make its length 16.
            var file = Encoding.ASCII.GetBytes("DfuSe").Concat(new byte[] { 1 }).Concat(BitConverter.GetBytes(11 + target.Length)).Concat(new byte[] { 1 }).Concat(target)
                .Concat(new byte[] { 0xFF, 0xFF, (byte)pid, (byte)(pid >> 8), 0xA2, 0x1F, 0x1A, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 }).ToArray();
            // Reflected CRC-32 over everything but the CRC itself, starting from all ones. There
            // is no final inversion.
            var crc = 0xFFFFFFFFu;
            foreach (var b in file)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }

            return file.Concat(BitConverter.GetBytes(crc)).ToArray();
        }
    }
}
