/*
 * Handles a posted Test request. It runs the named tests on the given device through the first
 * ITestManager among the controller's device managers, then returns the results it fetches for
 * that device, index and test names.
 */
using System.Linq;
using System.Threading.Tasks;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Core.Service
{
    public class TestService : ServiceStack.Service
    {
        private readonly ApiController _apiController;

        public TestService(ApiController apiController)
        {
            _apiController = apiController;
        }

        public async Task<TestResponse> Post(Test request)
        {
            // First throws InvalidOperationException when no device manager implements
            // ITestManager.
            var testManager = _apiController.DeviceManagers.OfType<ITestManager>().First();
            // Results are asked for only after RunTest's task has completed.
            await testManager.RunTest(new DeviceAgentRequest<DeviceInfo> { Request = request.DeviceInfo }, request.TestNames);
            return new TestResponse
            {
                DeviceInfo = request.DeviceInfo,
                TestResults = await testManager.GetTestResults(request.DeviceInfo, request.Index, request.TestNames)
            };
        }
    }
}
