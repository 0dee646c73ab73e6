/*
 * Reports and changes the backend environment the agent targets. The query reads the static
 * ApiController.TargetEnvironment, and the switch asks the controller to change it, so later reads
 * elsewhere see the new value.
 */
using System.Net.WebSockets;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using NLog;

namespace Jallatix.WebAgent.Core.Service
{
    public class EnvironmentService : ServiceStack.Service
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ApiController _apiController;

        public EnvironmentService(ApiController apiController)
        {
            _apiController = apiController;
        }

        public object Any(EnvironmentQuery request)
        {
            return new EnvironmentQueryResponse
            {
                Environment = ApiController.TargetEnvironment,
            };
        }

        public object Any(EnvironmentSwitch request)
        {
            try
            {
                // A failed switch is only reported; the empty response gives the caller no sign of
                // it.
                _apiController.SwitchEnvironmentTarget(request.Environment);
            }
            catch (System.Exception ex)
            {
                ErrorReporter.ReportError(ex);
            }

            return new EnvironmentSwitchResponse();
        }

    }
}
