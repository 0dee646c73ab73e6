/*
 * Logs a warning with the connection id when the hub reports that a client connection has ended;
 * it keeps no state.
 */
using System;
using NLog;

namespace Jallatix.WebAgent.Core.SignalR
{
    public class UniversalSignalRMethods
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public UniversalSignalRMethods()
        {
        }

        public void OnClientConnectionDisconnected(String connectionId)
        {
            Logger.Warn("The connection:"+ connectionId+" has been disconnected. Likely due to a refresh in ccw.");
        }
    }
}
