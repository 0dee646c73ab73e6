// Stand-in for the Topshelf package (not served here): Windows service recovery options, kept for the log only.
using System.Collections.Generic;

namespace Topshelf
{
    public class ServiceRecoveryConfigurator
    {
        private readonly List<int> _restartMinutes = new List<int>();
        private bool _crashOnly;
        private int _resetDays;

        public void RestartService(int delayInMinutes) => _restartMinutes.Add(delayInMinutes);
        public void OnCrashOnly() => _crashOnly = true;
        public void SetResetPeriod(int days) => _resetDays = days;

        public override string ToString() =>
            $"restart after [{string.Join(", ", _restartMinutes)}] min, crash only {_crashOnly}, reset after {_resetDays} d";
    }
}
