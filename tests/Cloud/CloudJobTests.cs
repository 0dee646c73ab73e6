/*
 * Drives the agent's HTTP API from end to end: signing in through the link the agent hands out,
 * signing out, app access after token expiry, error log upload, agent and firmware update checks,
 * hub connections and switching environments. Tests call the agent with a ServiceStack client
 * (_api) and a plain HttpClient (_browser). They set up or inspect the cloud's side by writing
 * files under _cloud.Data and by reading its /hub endpoints. The fixtures and the agent are
 * shared, so each test removes the files it adds, most tests sign out at the end, and hub reports
 * are counted relative to the count taken before the test acts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ElreFen.ServiceModel.Applications;
using GarvoNia.Versioning;
using Jallatix.Tests.Agent;
using Jallatix.WebAgent.Core;
using Jallatix.WebAgent.Objects;
using AuthDto = Jallatix.WebAgent.Objects.Auth.Auth;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;
using Xunit;

namespace Jallatix.Tests.Cloud
{
    /// <summary>The agent's cloud jobs through its HTTP API (the shared host on 5870) against the cloud stand-in.</summary>
    [Collection("Agent")]
    public class CloudJobTests : IClassFixture<CloudStandIn>, IClassFixture<PluggedXp3i>
    {
        private const string Agent = AgentHost.Url;
        private readonly CloudStandIn _cloud;
        private readonly PluggedXp3i _xp3i;
        /// <summary>
        /// _api calls the agent's typed routes, while _browser opens links and pages and keeps
        /// cookies between requests, as HttpClient's default handler does.
        /// </summary>
        private readonly JsonServiceClient _api = new JsonServiceClient(Agent) { Timeout = TimeSpan.FromSeconds(30) };
        private readonly HttpClient _browser = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public CloudJobTests(CloudStandIn cloud, PluggedXp3i xp3i) => (_cloud, _xp3i) = (cloud, xp3i);

        private async Task<string> SignIn()
        {
            // POST Auth returns the sign-in link; opening it with _browser completes the sign-in
            // and returns the page text, which callers check for "signed in".
            var link = (await _api.PostAsync(new AuthDto())).Link;
            return await _browser.GetStringAsync(link);
        }

        private async Task<T> Send<T>(HttpMethod verb, object dto)
        {
            // Sends any verb to the /json/reply/ route named by the DTO's type, for example
            // /json/reply/UserAppData, with the DTO as the JSON body.
            var request = new HttpRequestMessage(verb, Agent + "/json/reply/" + dto.GetType().Name) { Content = new StringContent(dto.ToJson(), Encoding.UTF8, "application/json") };
            using var response = await _browser.SendAsync(request);
            // The body is parsed as T whatever the status code; nothing here checks the code.
            return (await response.Content.ReadAsStringAsync()).FromJson<T>();
        }

        private Task<AuthResponse> SignOut() => Send<AuthResponse>(HttpMethod.Delete, new AuthDto());

        private async Task<T> Until<T>(Func<Task<T>> get, Func<T, bool> done)
        {
            // Polls up to 100 more times, 100 ms apart (about 10 s), and returns the last value
            // even if done never held, so the caller still asserts on it.
            var value = await get();
            for (var i = 0; i < 100 && !done(value); i++, value = await get())
                await Task.Delay(100);
            return value;
        }

        [Fact]
        public async Task SignInThroughTheLinkThenSignOutByDeleteAndBySignOutPage()
        {
            Assert.Contains("signed in", await SignIn());
            Assert.True((await _api.GetAsync(new AuthDto())).IsAuthenticated);
            Assert.True((await _api.GetAsync(new UserAuthenticated())).IsAuthenticated);

            // Sign-out goes through _browser as a DELETE and returns a link; afterwards both the
            // Auth and UserAuthenticated queries must report signed out.
            var signedOut = await SignOut();
            Assert.False(signedOut.IsAuthenticated);
            Assert.Contains("signed out", await _browser.GetStringAsync(signedOut.Link)); // end session leads back to /SignOut
            Assert.False((await _api.GetAsync(new AuthDto())).IsAuthenticated);
            Assert.False((await _api.GetAsync(new UserAuthenticated())).IsAuthenticated);

            await SignIn();
            // Opening /SignOut directly signs out as well.
            Assert.Contains("signed out", await _browser.GetStringAsync(Agent + "/SignOut"));
            Assert.False((await _api.GetAsync(new AuthDto())).IsAuthenticated);
        }

        [Fact]
        public async Task UserAppDataReturnsTheApplicationAccessAfterTheTokenExpired()
        {
            await SignIn();
            await Task.Delay(3500); // past the stand-in's AccessTokenSeconds: the agent must refresh
            // Sent through Send as a POST; the reply must carry the signed-in user's access level,
            // organization and name.
            var access = await Send<ApplicationResponse>(HttpMethod.Post, new UserAppData { ApplicationName = "CrystalControlWeb" });
            Assert.Equal("Admin", access.AccessLevel);
            Assert.Equal("Test Organization", access.OrganizationName);
            Assert.Equal("tester", access.User?.Username);
            await SignOut();
        }

        [Fact]
        public async Task ErrorLogUploadsTheServiceLogAndReportsAFailedUpload()
        {
            await SignIn();
            var response = await _api.PostAsync(new ErrorLog { Name = "tester@example.com" });
            Assert.True(response.Success, response.Message);
            // The upload lands under s3/errorlogs/<name>/ in a file named yyyyMMdd_Service.log,
            // using the local date.
            Assert.True(File.Exists(Path.Combine(_cloud.Data, "s3", "errorlogs", "tester@example.com", DateTime.Now.ToString("yyyyMMdd") + "_Service.log")));

            Directory.Delete(Path.Combine(_cloud.Data, "s3", "errorlogs"), true); // the stand-in answers NoSuchBucket
            Assert.False((await _api.PostAsync(new ErrorLog { Name = "tester@example.com" })).Success);
            // The bucket folder is recreated so that later uploads succeed again.
            Directory.CreateDirectory(Path.Combine(_cloud.Data, "s3", "errorlogs"));
            await SignOut();
        }

        private async Task<UpdateDeviceAgentResponse> CheckThenUpdate(string package, string version, byte[] served)
        {
            var file = Path.Combine(_cloud.Data, "packages", package);
            // The package holds 1, 2, 3 while the check runs and holds served while the download
            // runs, so any other served array differs from what the check saw.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            var found = await _api.GetAsync(new CheckForUpdate { Version = new SimpleVersion(version) });
            File.WriteAllBytes(file, served);
            var update = await _api.GetAsync(new UpdateDeviceAgent());
            // The package and any downloaded installer are removed before the assertions, so a
            // failing assertion leaves no files behind.
            File.Delete(file);
            if (update.File != null && File.Exists(update.File))
                File.Delete(update.File);
            // The version comes from the name: "device agent_9.1.0.zip" gives "9.1.0".
            Assert.Equal(package.Split('_')[1].Replace(".zip", ""), found.Version.ToString());
            return update;
        }

        [Fact]
        public async Task CheckForUpdateAndUpdateDeviceAgentDownloadTheNewerPackage()
        {
            var update = await CheckThenUpdate("device agent_9.1.0.zip", "1.0.0", new byte[] { 1, 2, 3 });
            Assert.True(update.Success, update.ErrorMessage);
            Assert.EndsWith("agent_9.1.0.zip", update.File);
        }

        [Fact]
        public async Task DownloadWithAnotherHashIsRefused()
        {
            var update = await CheckThenUpdate("device agent_9.2.0.zip", "1.0.0", new byte[] { 9, 9 });
            Assert.False(update.Success);
            // A refused download must leave no file; a null File is checked as the empty path,
            // which never exists.
            Assert.False(File.Exists(update.File ?? ""));
        }

        [Fact]
        public async Task UpdateReplacesAnInstallerLeftHalfDownloaded()
        {
            const string package = "device agent_9.4.0.zip";
            var served = Path.Combine(_cloud.Data, "packages", package);
            File.WriteAllBytes(served, new byte[] { 1, 2, 3 });
            // The installer's file name is the last segment of the escaped package URL, so "device
            // agent_9.4.0.zip" becomes "device%20agent_9.4.0.zip".
            var installer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALMEFEN Device Agent", "Installers",
                Path.GetFileName(new Uri(CloudStandIn.Url + "/packages/" + Uri.EscapeDataString(package)).AbsoluteUri));
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            // An interrupted download.
            File.WriteAllBytes(installer, new byte[] { 1, 2 });
            try
            {
                await _api.GetAsync(new CheckForUpdate { Version = new SimpleVersion("1.0.0") });
                var update = await _api.GetAsync(new UpdateDeviceAgent());
                Assert.True(update.Success, update.ErrorMessage);
                // The two-byte leftover must be replaced by the full three-byte package.
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(update.File));
            }
            finally
            {
                // Both files are removed even when an assertion fails.
                File.Delete(served);
                File.Delete(installer);
            }
        }

        [Fact]
        public async Task UploadRefusedByTheServerIsReportedAsFailed()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "time,psi\n0,1.5\n");
            try
            {
                // The stand-in answers 404 for a bucket it does not have.
                Assert.False(await S3Manager.UploadToS3WithUrl(file, CloudStandIn.Url + "/nosuchbucket/log.csv"));
                // A path under the existing errorlogs bucket is accepted.
                Assert.True(await S3Manager.UploadToS3WithUrl(file, CloudStandIn.Url + "/errorlogs/presigned-check.csv"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task UpdateThatIsNotNewerIsIgnored()
        {
            File.WriteAllBytes(Path.Combine(_cloud.Data, "packages", "device agent_9.3.0.zip"), new byte[] { 1 });
            var found = await _api.GetAsync(new CheckForUpdate { Version = new SimpleVersion("9.3.0") });
            File.Delete(Path.Combine(_cloud.Data, "packages", "device agent_9.3.0.zip"));
            // A package with the same version the agent reports is not newer, so no version comes
            // back.
            Assert.Equal(default(SimpleVersion), found.Version);
        }

        [Fact]
        public async Task FirmwareUpdateTellsOfTheNewerFirmwareForTheDevice()
        {
            // A package named for the product and its version; the check must offer it as an
            // allowed, available update.
            File.WriteAllBytes(Path.Combine(_cloud.Data, "packages", "XP3i_999.0.0.hex"), new byte[] { 1 });
            var response = await _api.GetAsync(new FirmwareUpdate { DeviceInfo = _xp3i.Device, PrimaryDeviceInfo = _xp3i.Device, ProductName = "XP3i" });
            File.Delete(Path.Combine(_cloud.Data, "packages", "XP3i_999.0.0.hex"));
            Assert.True(response.IsUpdateAllowed && response.IsSuccess, response.Error);
            Assert.Equal(("999.0.0", true), (response.Version.ToString(), response.IsUpdateAvailable));
        }

        /// <summary>
        /// Only the Method field of each entry in /hub/reports is read.
        /// </summary>
        public class HubReport
        {
            public string Method { get; set; }
        }

        private async Task<int> HubReports(string method) =>
            (await _cloud.Http.GetStringAsync("/hub/reports")).FromJson<HubReport[]>().Count(r => r.Method == method);

        [Fact]
        public async Task AfterSignInBothSyncClientsConnectToTheHubAndAnswerRequestAllConnected()
        {
            // The count is taken before acting, because reports from earlier tests stay in the
            // list.
            var declared = await HubReports("DeclareConnectionType");
            await SignIn();
            // Signing in must add at least two declarations, one from each sync client.
            Assert.True(await Until(() => HubReports("DeclareConnectionType"), n => n >= declared + 2) >= declared + 2);
            // The device types whose hub is connected, sorted and joined, must become "HPC,XP3i".
            var connected = await Until(async () => string.Join(",", (await _api.GetAsync(new Status())).DeviceManagerInfo
                .Where(d => d.HubConnected == true).Select(d => d.DeviceType).OrderBy(t => t)), c => c == "HPC,XP3i");
            Assert.Equal("HPC,XP3i", connected);

            var reported = await HubReports("ReportAllConnected");
            (await _cloud.Http.PostAsync("/hub/RequestAllConnected", new StringContent("[]", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
            Assert.True(await Until(() => HubReports("ReportAllConnected"), n => n > reported) > reported); // from the XP3i client: the HPC one has no gauge
            await SignOut();
        }

        [Fact]
        public async Task EnvironmentSwitchPointsTheAgentAtTheOtherEnvironmentAndSignsOut()
        {
            await SignIn();
            // The switch goes through Send as a POST, and its reply is not checked.
            await Send<EnvironmentSwitchResponse>(HttpMethod.Post, new EnvironmentSwitch { Environment = EnvironmentType.Staging });
            try
            {
                // The agent must now report Staging and no signed-in user.
                Assert.Equal(EnvironmentType.Staging, (await _api.GetAsync(new EnvironmentQuery())).Environment);
                Assert.False((await _api.GetAsync(new AuthDto())).IsAuthenticated);
                // The switch prepares the new environment's sign-in in the background.
                await Until(async () => (await _api.PostAsync(new AuthDto())).Link, link => link?.Contains("client_id=device-agent-staging") == true);
                // Signing in through the staging link must work and give the same access level as
                // in release.
                Assert.Contains("signed in", await SignIn());
                Assert.Equal("Admin", (await Send<ApplicationResponse>(HttpMethod.Post, new UserAppData { ApplicationName = "CrystalControlWeb" })).AccessLevel);
            }
            finally
            {
                // Switching back to Release in finally keeps the shared agent on release for the
                // other tests, even after a failure.
                await Send<EnvironmentSwitchResponse>(HttpMethod.Post, new EnvironmentSwitch { Environment = EnvironmentType.Release });
            }
        }
    }
}
