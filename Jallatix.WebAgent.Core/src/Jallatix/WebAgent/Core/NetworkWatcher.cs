/*
 * Tracks whether the machine has a usable network connection and raises AvailabilityChanged only
 * when that state flips. The state is probed once in the constructor and again whenever the system
 * reports an address change. An availability change uses the system's own flag instead of probing.
 * Both paths go through RaiseEventOnChange, so repeated notifications with an unchanged state
 * raise nothing.
 */
using System;
using System.Net.NetworkInformation;
using NLog;

namespace Jallatix.WebAgent.Core
{
    public class NetworkWatcher {
        static Logger Logger = LogManager.GetCurrentClassLogger();
        public event EventHandler<bool> AvailabilityChanged;

        public bool IsConnected { get; private set; }

        public NetworkWatcher() {
            // The probe rethrows on failure, so construction fails when the interface query fails.
            IsConnected = IsNetworkAvailable();

            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        }

        /// <summary>
        /// IsConnected is updated before the event is raised, so handlers read the new value.
        /// </summary>
        private void RaiseEventOnChange(bool isConnected) {
            if (isConnected != IsConnected) {
                IsConnected = isConnected;
                AvailabilityChanged?.Invoke(this, isConnected);
            }
        }

        private void NetworkAddressChanged(object sender, EventArgs e) {
            Logger.Debug("Network address changed");
            var connected = IsNetworkAvailable();
            RaiseEventOnChange(connected);
        }

        private void NetworkAvailabilityChanged(object sender,
            NetworkAvailabilityEventArgs e) {
            Logger.Info("Network availability changed. Current status - " + (e.IsAvailable ? "Connected" : "Not connected"));
            RaiseEventOnChange(e.IsAvailable);
        }

        /// <summary>
        /// Returns true only when the system reports a network and at least one interface is up, is
        /// neither tunnel nor loopback, and has both received and sent IPv4 bytes. For example, an
        /// up adapter that has received bytes but sent none does not count. Errors are logged and
        /// rethrown.
        /// </summary>
        public static bool IsNetworkAvailable() {
            Logger.Debug("Looking for network availability");
            var returnVal = false;
            try {
                var isNetworkAvail = NetworkInterface.GetIsNetworkAvailable();
                if (isNetworkAvail) {
                    // only recognizes changes related to Internet adapters
                    foreach (var n in NetworkInterface.GetAllNetworkInterfaces()) {
                        // however, this will include all adapters
                        if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel && n.NetworkInterfaceType != NetworkInterfaceType.Loopback) {
                            var s = n.GetIPv4Statistics();

                            // all testing seems to prove that once an interface comes online it has already accrued statistics for both received and sent...
                            if ((s.BytesReceived > 0) && (s.BytesSent > 0)) {
                                returnVal = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception e) {
                Logger.Error(e, "Error occured while checking the network availability");
                throw;
            }

            Logger.Debug((returnVal ? string.Empty : "Not") + " Connected to the network...");
            return returnVal;
        }
    }
}
