using System;
using System.Linq;
using Jallatix.Tests.Agent;
using Jallatix.WebAgent.Objects.Request;
using RALMEFEN.DeviceAgent.Common;
using ServiceStack;

namespace Jallatix.Tests.Cloud
{
    /// <summary>The XP3i of the device stand-ins, scanned by the agent; when disposed it is unplugged and the agent rescans.</summary>
    public sealed class PluggedXp3i : IDisposable
    {
        private readonly DeviceStandIns _standIns = new DeviceStandIns("--xp3i");
        private readonly JsonServiceClient _api = new JsonServiceClient(AgentHost.Url) { Timeout = TimeSpan.FromSeconds(60) };
        public readonly DeviceInfo Device;

        public PluggedXp3i()
        {
            try
            {
                Device = _api.Get(new Query { HardScan = true }).Devices.Single(d => d.Type == "XP3i");
            }
            catch
            {
                _standIns.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            _standIns.Dispose();
            _api.Get(new Query { HardScan = true });
        }
    }
}
