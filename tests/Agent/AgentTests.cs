using System;
using System.Linq;
using System.Threading.Tasks;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using RALMEFEN.DeviceAgent.Common;
using ServiceStack;
using ServiceStack.Text;
using Xunit;

namespace Jallatix.Tests.Agent
{
    [Collection("Agent")]
    public class AgentTests
    {
        private readonly AgentHost _agent;

        public AgentTests(AgentHost agent) => _agent = agent;

        [Fact(Timeout = 60000)]
        public async Task HealthCheck_reaches_the_agent_itself()
        {
            var response = await _agent.Client.GetAsync(new HealthCheck());
            Assert.True(response.IsServiceAvailable, response.Message);
        }

        [Fact(Timeout = 60000)]
        public async Task Status_lists_the_four_managers_and_their_hubs()
        {
            var status = await _agent.Client.GetAsync(new Status());
            Assert.Null(status.Error);
            Assert.Equal(new[] { "HPC", "DF3", "TCM", "XP3i" }, status.DeviceManagerInfo.Select(m => m.DeviceType));
            Assert.Equal(new[] { "http://localhost:5880/deviceSyncHub", null, null, "http://localhost:5880/deviceSyncHub" },
                status.DeviceManagerInfo.Select(m => m.HubUrl));
        }

        [Fact(Timeout = 120000)]
        public async Task Query_finds_no_devices_on_a_machine_without_any()
        {
            // the hard scan first: it replaces what an earlier test's devices left in the managers' cache
            Assert.Empty((await _agent.Client.GetAsync(new Query { HardScan = true })).Devices);
            Assert.Empty((await _agent.Client.GetAsync(new Query())).Devices);
        }

        [Fact(Timeout = 60000)]
        public async Task AllowScanning_off_drops_the_managers_and_on_loads_them_again()
        {
            var off = await _agent.Client.PostAsync(new AllowScanning { AllowScan = false });
            Assert.True(off.ScanStateUpdated);
            Assert.Empty((await _agent.Client.GetAsync(new Status())).DeviceManagerInfo);
            Assert.Empty((await _agent.Client.GetAsync(new Query { HardScan = true })).Devices);

            var on = await _agent.Client.PostAsync(new AllowScanning { AllowScan = true });
            Assert.True(on.ScanStateUpdated);
            Assert.Equal(4, (await _agent.Client.GetAsync(new Status())).DeviceManagerInfo.Length);
        }

        [Fact(Timeout = 60000)]
        public async Task Access_for_a_device_no_manager_knows_is_refused()
        {
            var device = new DeviceInfo { Type = "Unknown", SerialNo = "0000", Name = "Unknown-COM9" };
            var response = await _agent.Client.GetAsync(new Access { Device = device, Application = "App" });
            Assert.False(response.IsSuccess);
            Assert.Null(response.Application);
        }

        [Fact]
        public void DateTimes_serialise_as_invariant_UTC_text()
        {
            Assert.Equal("\"01/02/2024 13:04:05\"", JsonSerializer.SerializeToString(new DateTime(2024, 1, 2, 13, 4, 5, DateTimeKind.Local)));
            Assert.Equal("\"01/02/2024 13:04:05\"", JsonSerializer.SerializeToString<DateTime?>(new DateTime(2024, 1, 2, 13, 4, 5)));
        }
    }
}
