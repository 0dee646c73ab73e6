using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Jallatix.Tests.Agent;
using Jallatix.Tests.Cloud;
using Jallatix.WebAgent.Objects.Request;
using ServiceStack;
using Xunit;
using AuthDto = Jallatix.WebAgent.Objects.Auth.Auth;

namespace Jallatix.Tests.XP3iAgent
{
    /// <summary>
    /// Only an XP3i, without the DF3 and TCM, and a fixture of its own, so its serial differs from
    /// XP3iAgentTests' gauge.
    /// </summary>
    public sealed class XP3iGauge : XP3iGauges
    {
        public XP3iGauge() : base(Random.Shared.Next(100000, 999999).ToString())
        {
        }
    }

    /// <summary>The XP3i hub commands and the device-change path, through the cloud stand-in's hub, signed in.</summary>
    [Collection("Agent")]
    public class XP3iHubTests : IClassFixture<CloudStandIn>, IClassFixture<XP3iGauge>, IAsyncLifetime
    {
        private readonly AgentHost _agent;
        private readonly CloudStandIn _cloud;
        private readonly string _serial;

        public XP3iHubTests(AgentHost agent, CloudStandIn cloud, XP3iGauge gauge) => (_agent, _cloud, _serial) = (agent, cloud, gauge.Serial);

        public async Task InitializeAsync()
        {
            var connected = (await Reports("DeviceConnectedInfo")).Length;
            await _cloud.Http.GetStringAsync((await _agent.Client.PostAsync(new AuthDto())).Link);
            // Signing in triggers a scan; waiting for its report means the hub knows this gauge
            // before the test runs.
            await Report("DeviceConnectedInfo", args => args[0].GetString().Contains(_serial), connected); // the scan on connecting
            DeviceStandIns.Settle();
        }

        /// <summary>
        /// xUnit runs this after each test, so every test signs in and out again.
        /// </summary>
        public Task DisposeAsync() => XP3iAgentTests.Send(_agent, HttpMethod.Delete, new AuthDto());

        /// <summary>Sends a hub method to the agent, as the cloud does.</summary>
        private async Task Hub(string method, params object[] args) =>
            (await _cloud.Http.PostAsync("/hub/" + method, new StringContent(JsonSerializer.Serialize(args), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        /// <summary>The arguments of each report of the method the agent made to the hub.</summary>
        private async Task<JsonElement[][]> Reports(string method) =>
            JsonDocument.Parse(await _cloud.Http.GetStringAsync("/hub/reports")).RootElement.EnumerateArray()
                .Where(r => r.GetProperty("method").GetString() == method).Select(r => r.GetProperty("args").EnumerateArray().ToArray()).ToArray();

        /// <summary>The arguments of the first report of the method (after the first skipped ones) that matches, waiting up to 60 s for it.</summary>
        private async Task<JsonElement[]> Report(string method, Func<JsonElement[], bool> match, int skip = 0)
        {
            // Polls every 200 ms. skip drops the first reports whether they match or not.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(200))
                if ((await Reports(method)).Skip(skip).FirstOrDefault(match) is { } args)
                    return args;

            throw new TimeoutException("No " + method + " report came");
        }

        /// <summary>
        /// JsonElement.ToString gives "True"/"False" for booleans, the same as bool.ToString, and
        /// the raw text for numbers. So a string, number or bool compares by text.
        /// </summary>
        private static bool Is(JsonElement value, object expected) => value.ToString() == expected.ToString();

        [Fact(Timeout = 120000)]
        public async Task A_gauge_starting_and_stopping_is_reported_to_the_hub()
        {
            var serial = Random.Shared.Next(100000, 999999).ToString();
            using (new DeviceStandIns("--xp3i", "--xp3i-serial", serial))
                Assert.Contains("\"SerialNo\":\"" + serial + "\"", (await Report("DeviceConnectedInfo", args => args[0].GetString().Contains(serial)))[0].GetString());
            await Report("DeviceDisconnected", args => Is(args[0], serial));
        }

        [Fact(Timeout = 120000)]
        public async Task RequestConfiguration_and_UpdateConfiguration()
        {
            // The configuration travels as JSON text, and the password as an object.
            await Hub("UpdateConfiguration", _serial, "{\"Config\":{\"MessageStore\":\"HUB\",\"ZeroLimit\":0.5}}", new { Password = "" });
            Assert.Equal("True", (await Report("ReportConfigUpdateComplete", args => Is(args[0], _serial)))[1].ToString());
            await Hub("RequestConfiguration", _serial);
            var configuration = (await Report("ReportConfiguration", args => Is(args[0], _serial)))[2].GetString();
            Assert.Contains("\"MessageStore\":\"HUB\"", configuration);
            Assert.Contains("\"ZeroLimit\":0.5", configuration);
        }

        [Fact(Timeout = 120000)]
        public async Task RequestLogUpload_uploads_a_log_to_the_presigned_url_and_RequestLogDeletion_deletes_it()
        {
            var name = (await XP3iAgentTests.LogNames(_agent, await XP3iAgentTests.XP3i(_agent, _serial)))[0];
            await Hub("RequestLogUpload", _serial, name, CloudStandIn.Url + "/errorlogs/" + name);
            Assert.Equal("True", (await Report("ReportLogUploaded", args => Is(args[0], _serial)))[2].ToString());
            Assert.Contains(" psi", File.ReadAllText(Directory.GetFiles(_cloud.Data, name, SearchOption.AllDirectories).Single()));

            // 41 comes back as the report's second argument, which ties the report to this
            // request.
            await Hub("RequestLogDeletion", _serial, 41, name, new { Password = "" });
            Assert.Equal("True", (await Report("ReportLogDeleted", args => Is(args[0], _serial) && Is(args[1], 41)))[2].ToString());
            Assert.DoesNotContain(name, await XP3iAgentTests.LogNames(_agent, await XP3iAgentTests.XP3i(_agent, _serial)));
        }

        [Fact(Timeout = 240000)]
        public async Task RequestFirmwareUpgrade_updates_the_gauge_from_the_update_service()
        {
            // The file name carries the product and version that the request below names.
            File.WriteAllBytes(Path.Combine(_cloud.Data, "packages", "XP3i_9.1.0.dfu"), XP3iAgentTests.DfuSe(0x08000000, Encoding.ASCII.GetBytes("450-1182H-91\0image")));
            await Hub("RequestFirmwareUpgrade", _serial, "XP3i", "9.1.0");
            var report = await Report("ReportFirmwareUpgradeComplete", args => Is(args[0], _serial));
            Assert.True(report[2].GetBoolean(), report[3].ToString());
            DeviceStandIns.Settle();
            Assert.Equal("450-1182H-91", (await XP3iAgentTests.XP3i(_agent, _serial)).FirmwareVersion);
        }

        [Fact(Timeout = 120000)]
        public async Task Disable_and_EnableDataLogging()
        {
            await Hub("DisableDataLogging", _serial);
            // These two reports put success first and the serial second.
            Assert.True((await Report("ReportDisableDataLogging", args => Is(args[1], _serial)))[0].GetBoolean());
            Assert.Equal("False", (await XP3iAgentTests.XP3i(_agent, _serial)).OtherProperties["DataLoggerEnabled"]);
            await Hub("EnableDataLogging", _serial);
            Assert.True((await Report("ReportEnableDataLogging", args => Is(args[1], _serial)))[0].GetBoolean());
            Assert.Equal("True", (await XP3iAgentTests.XP3i(_agent, _serial)).OtherProperties["DataLoggerEnabled"]);
        }

        [Fact(Timeout = 180000)]
        public async Task The_user_password_locks_the_gauge_for_DeleteLog_and_is_checked_and_reset()
        {
            await Hub("SetUserPassword", _serial, new { Password = "s3cret" });
            // The third argument is true once a password is set; the reset below reports false.
            var set = await Report("ReportUserPassword", args => Is(args[1], _serial) && Is(args[2], true));
            Assert.True(set[0].GetBoolean());

            // The tags n1 and n2 come back in each reply, so the two checks are told apart.
            await Hub("CheckUserPassword", _serial, "n1", new { Password = "wrong" });
            await Hub("CheckUserPassword", _serial, "n2", new { Password = "s3cret" });
            Assert.False((await Report("userPasswordCheck", args => Is(args[1], "n1")))[2].GetBoolean());
            Assert.True((await Report("userPasswordCheck", args => Is(args[1], "n2")))[2].GetBoolean());

            var xp3i = await XP3iAgentTests.XP3i(_agent, _serial);
            Assert.False((await _agent.Client.PostAsync(new DevicePasswordValidation { DeviceInfo = xp3i, DevicePassword = "wrong" })).Success);
            Assert.True((await _agent.Client.PostAsync(new DevicePasswordValidation { DeviceInfo = xp3i, DevicePassword = "s3cret" })).Success);
            var name = (await XP3iAgentTests.LogNames(_agent, xp3i)).Last();
            Assert.False((await _agent.Client.PostAsync(new DeleteLog { DeviceInfo = xp3i, LogName = name, DevicePassword = "wrong" })).Success);
            Assert.True((await _agent.Client.PostAsync(new DeleteLog { DeviceInfo = xp3i, LogName = name, DevicePassword = "s3cret" })).Success);

            await Hub("ResetUserPassword", _serial, new { Password = "s3cret" });
            Assert.True((await Report("ReportUserPassword", args => Is(args[1], _serial) && Is(args[2], false)))[0].GetBoolean());
        }
    }
}
