/*
 * Base for SignalR hub clients that serve a device manager: it holds one HubConnection, reconnects
 * when authentication changes and retries dropped connections. On an auth change, UpdateConnection
 * stops any live connection. If still authenticated, TryConnect builds and starts a new one, calls
 * the subclass's OnHubConnected to register handlers, and the last scanned devices are reported
 * through OnDeviceStatusChanged. A close while signed in and online starts RetryHubConnect, which
 * makes up to five attempts a minute apart under a semaphore shared by all instances, then rescans
 * and reports devices. Subclasses send through SafeSendCoreAsync, which skips the call when
 * disconnected and logs errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jallatix.WebAgent.Core.Authentication;
using Jallatix.WebAgent.Core.DeviceManagers;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using RALMEFEN.DeviceAgent.Common;
using ElreFen.ServiceModel.Applications;

namespace Jallatix.WebAgent.Core.SignalR
{
    /// <summary>
    /// Each device type can inherit this class and override the methods to implement each custom device type.
    /// They are used to communicate with serveral areas.(DeviceAgent, CCWAgent,CCW and other CCW related applications)
    /// </summary>
    public abstract class SignalrClient
    {
        /// <summary>
        /// Number of connection attempts in RetryHubConnect; each failed attempt is followed by a
        /// one-minute wait.
        /// </summary>
        private const int HubRetryCount = 5; // Retries every minute
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        protected readonly DeviceManager DeviceManager;
        /// <summary>
        /// Static, so only one retry loop runs at a time across every SignalrClient instance and
        /// subclass.
        /// </summary>
        private static readonly SemaphoreSlim HubConnectionSemaphore = new(1, 1);

        public abstract string HubUrl { get; }
        protected abstract void OnHubConnected(HubConnection connection);
        public abstract void OnDeviceStatusChanged(DeviceInfo[] deviceInfo);
        /// <summary>
        /// Null until the first TryConnect, and replaced by a new instance on every attempt.
        /// </summary>
        protected HubConnection Connection { get; private set; }

        public SignalrClient(IDeviceManager deviceManager)
        {
            // The "as" cast leaves this null for a manager that is not a DeviceManager.
            this.DeviceManager = deviceManager as DeviceManager;
            // A static event holds this instance until Stop removes the handler.
            IAuthentication.AuthChanged += OnAuthChanged;
        }

        private async void OnAuthChanged(object o, EventArgs events) => await UpdateConnection();

        /// <summary>
        /// Leaves the hub for good: no reconnect on sign-in or on a dropped connection.
        /// </summary>
        public void Stop()
        {
            IAuthentication.AuthChanged -= OnAuthChanged;
            if (Connection != null)
            {
                // Unhooked before stopping so that this deliberate stop does not start a retry.
                Connection.Closed -= OnHubConnectionClosed;
                // Not awaited, so Stop returns before the connection has closed.
                _ = Connection.StopAsync();
            }
        }

        public bool HaveDeviceConnected(DeviceInfo[] deviceInfo)
        {
            return deviceInfo.Length != 0;
        }

        public bool FoundCorrectDevice(DeviceInfo deviceInfo)
        {
            return deviceInfo != null;
        }

        protected async Task<string> GetUserAccessToken()
        {
            return await IAuthentication._currentAuthManager.GetToken();
        }

        private async Task UpdateConnection()
        {
            try
            {
                // Any live connection is stopped first, for a sign-in as well as a sign-out.
                if (IsConnected)
                {
                    await Connection.StopAsync();
                    //Disconnect receiving of commands and data.
                }

                Logger.Debug($"Stopped the timer and disabled the hub connection");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error occured while handling signout/stop the connection");
            }

            // Reconnects with a single attempt, not the retry loop, and only while still
            // authenticated.
            if (IAuthentication.Authenticated)
            {

                if (await TryConnect())
                {
                    var devices = DeviceManager.GetLastScannedDevices().ToArray();
                    Logger.Info($"We are authenticated and connected to the hub. Sending last scanned devices:{devices.Length} to the hub for {this.DeviceManager.GetType().Name}");
                    OnDeviceStatusChanged(DeviceManager.MergeLastScannedDevices(devices, true));
                }
            }
        }

        public bool IsConnected => Connection != null && Connection.State == HubConnectionState.Connected;

        /// <summary>
        /// With retry true this goes through the throttled loop, and with false it makes one
        /// attempt; the result is the connection state afterwards.
        /// </summary>
        public async Task<bool> Connect(bool retry)
        {
            if (!IsConnected)
            {
                if (retry)
                    await RetryHubConnect();   //Inital connection using throttling
                else
                    await TryConnect(); //Quick connection (Instant - when pressing a button etc)
            }

            return IsConnected;
        }

        protected async Task SafeSendCoreAsync(string requestMethod, string hubMethod, params object[] args)
        {
            try
            {
                // When disconnected, the message is dropped with an info log and is not queued.
                if (IsConnected)
                {
                    Logger.Info($"Calling hub method - {hubMethod}() for request {requestMethod}()");

                    await Connection.SendCoreAsync(hubMethod, args);

                    Logger.Info($"{hubMethod}() is completed...");
                }
                else
                {
                    Logger.Info($"Failed to call hub method - {hubMethod}() for request {requestMethod}() as the connection is lost...");
                }
            }
            catch (Exception e)
            {
                // The error is reported with both method names and not rethrown, so a caller's
                // await completes normally.
                ErrorReporter.ReportError(e,new Dictionary<string, string>
                {
                    { "hub method",hubMethod },
                    { "request method",requestMethod }
                });
                Logger.Error(e, $"Error occured while calling {hubMethod} for request {requestMethod}()");
            }
        }

        private async Task RetryHubConnect()
        {
            await HubConnectionSemaphore.WaitAsync();
            try
            {
            // Checked again after the semaphore is acquired, because another caller may have
            // connected while this one waited.
            if (IsConnected == false)
            {
                var retryCount = HubRetryCount;
                Logger.Debug($"Begin RetryHubConnect...");

                // The loop ends on sign-out, on success, or once the attempts run out.
                while (IAuthentication._currentAuthManager.IsAuthenticated && (await TryConnect() == false))
                {
                    Logger.Info(
                        $"Retry Connection failed @ attempt {HubRetryCount + 1 - retryCount}.. Waiting for a minute...");
                    var ts = TimeSpan.FromMinutes(1);
                    Thread.Sleep(Convert.ToInt32(ts.TotalMilliseconds));
                    if (--retryCount <= 0)
                        break;
                }

                Logger.Debug($"RetryHubConnect completed. Hub is {(IsConnected ? string.Empty : "not ")} connected");

                if (IsConnected)
                {
                    // On success a fresh scan is reported, not the last stored scan.
                    OnDeviceStatusChanged(DeviceManager.MergeLastScannedDevices(DeviceManager.ScanDevices(false), true));
                }
            }
            }
            finally
            {
            // Released even if anything above throws, so the semaphore is never left held for every
            // client.
            HubConnectionSemaphore.Release();
            }
        }

        private async Task<bool> TryConnect()
        {
            try
            {
                Logger.Debug($"Connecting hub:" + HubUrl);
                Connection = new HubConnectionBuilder()
                    .WithUrl(HubUrl, option => option.AccessTokenProvider = this.GetUserAccessToken)
                    .ConfigureLogging(logging =>
                    {
                        logging.AddProvider(new NLogLoggerProvider());
                        logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
                    }).Build();

                // Attached before StartAsync, so a drop right after start still triggers a retry.
                Connection.Closed += OnHubConnectionClosed;

                await Connection.StartAsync();

                // The client closes the connection if the server sends nothing for two minutes,
                // which raises Closed.
                Connection.ServerTimeout = TimeSpan.FromMinutes(2);

                Logger.Debug("Hub connection " + HubUrl + " is successful");

                // The subclass registers its handlers only once the start has succeeded.
                OnHubConnected(Connection);
            }
            catch (Exception ex)
            {
                Console.WriteLine("<---------Failed to connect "+HubUrl+"--------------->");
                Logger.Error(ex,"Service failed as the hub connection failed. " + HubUrl);
                ErrorReporter.ReportError(ex);
            }
            // A failed start is caught above, so this returns false instead of throwing.
            return IsConnected;
        }

        private async Task OnHubConnectionClosed(Exception arg)
        {
            await Task.Run(() =>
            {
                Logger.Debug(arg, $"Connection closed");
                // Retries only while signed in with the network available; otherwise it waits for
                // the next auth change.
                if (IAuthentication._currentAuthManager.IsAuthenticated && NetworkWatcher.IsNetworkAvailable())
                {
                    // Not awaited, so the Closed handler finishes while the retry runs.
                    this.RetryHubConnect().ConfigureAwait(false);
                }
            });
        }

        protected async Task<ApplicationResponse> GetApplicationData(string appName)
        {
            return await IAuthentication._currentAuthManager.GetUserApplicationData(appName);
        }
    }
}
