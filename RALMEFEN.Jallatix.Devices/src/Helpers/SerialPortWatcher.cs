/*
 * A single shared instance that forwards Windows USB device events from WMI to registered
 * IUsbWatcher subscribers. Subscribers join one of two lists. The simple list receives grouped
 * Win32_DeviceChangeEvent notifications with a plugged-in flag, and the detailed list receives
 * Win32_PnPEntity creation and deletion events. Each WMI watcher starts when the first subscriber
 * joins its list, and is stopped and disposed when Unregister leaves that list empty, so every
 * registration needs a matching Unregister.
 */
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace RALMEFEN.Jallatix.Devices.Helpers
{
    /// <summary>
    /// Watch the status of the USB port(DF1 or DF2) for device connection and removal
    /// Why this class is only used for detecting these events is because we may already
    /// be connected or trying to connect to the DF2 device, so that we no longer need 
    /// to watch
    /// </summary>
    public class SerialPortWatcher
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private List<IUsbWatcher> _simpleWatchers;
        private List<IUsbWatcher> _detailedWatchers;

        /// <summary>
        /// The management watcher to watch USB COM port connects and disconnect for DF2
        /// </summary>
        private ManagementEventWatcher _deviceChangeWatcher; //For both DF1 and DF2

        private ManagementEventWatcher _instanceCreationEvent;//For DF1

        private ManagementEventWatcher _instanceDeletionEvent;//For DF1



        /// <summary>
        /// Method to start detecting the DF2 USB port connection and disconnection
        /// </summary>
        private void StartDeviceChangeEventWatcher()
        {
            // GROUP WITHIN 1 merges matching events raised within one second into one aggregate
            // event, whose Representative property holds one of them. EventType 2 and 3 limit it
            // to arrivals and removals.
            var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 or EventType = 3 GROUP WITHIN 1");
            _deviceChangeWatcher = new ManagementEventWatcher(query);
            _deviceChangeWatcher.EventArrived += new EventArrivedEventHandler((s, e) =>
            {
                try
                {
                    //Event Type = 2, Device arrived
                    //Event Type = 3, Device removed
                    var targetInstance = e?.NewEvent?.GetPropertyValue("Representative") as ManagementBaseObject;
                    if (targetInstance != null)
                    {
                        // The plugged-in flag is true only for EventType 2; removals and an
                        // unreadable type both pass false.
                        OnEventArrived(e, _simpleWatchers, (targetInstance.GetPropertyValue("EventType")?.ToString() == "2"));
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.Error(ex, "Error occured while extracting event type while USB plug-in/out");
                }
            });

            _deviceChangeWatcher.Start();
        }

        /// <summary>
        /// To stop detecting the DF2 USB port connection and disconnection
        /// </summary>
        private void StopDeviceChangeEventWatcher()
        {
            if (_deviceChangeWatcher != null)
            {
                _deviceChangeWatcher.Stop();
                _deviceChangeWatcher.Dispose();
                // Nulling the field makes a repeated stop harmless and lets a later registration
                // start a new watcher.
                _deviceChangeWatcher = null;
            }
        }

        private void StartWin32_PnPEntityWatcher()
        {
            var scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true;
            // WITHIN 2 polls for Win32_PnPEntity changes every two seconds; the deletion query
            // below uses the same interval.
            var query = new WqlEventQuery("SELECT * FROM  __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
            _instanceCreationEvent = new ManagementEventWatcher(scope, query);
            _instanceCreationEvent.EventArrived += new EventArrivedEventHandler((s, e) =>
            {
                // Detailed subscribers always get pluggedIn false and must read the event class or
                // TargetInstance from the args to tell creation from deletion.
                OnEventArrived(e, _detailedWatchers);
            });
            _instanceCreationEvent.Start();

            query = new WqlEventQuery("SELECT * FROM  __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
            _instanceDeletionEvent = new ManagementEventWatcher(scope, query);
            _instanceDeletionEvent.EventArrived += new EventArrivedEventHandler((s, e) =>
            {
                OnEventArrived(e, _detailedWatchers);
            });
            _instanceDeletionEvent.Start();
        }

        private void StopWin32_PnPEntityWatcher()
        {
            if (_instanceCreationEvent != null)
            {
                _instanceCreationEvent.Stop();
                _instanceCreationEvent.Dispose();
                _instanceCreationEvent = null;
            }

            if (_instanceDeletionEvent != null)
            {
                _instanceDeletionEvent.Stop();
                _instanceDeletionEvent.Dispose();
                _instanceDeletionEvent = null;
            }
        }

        private void OnEventArrived(EventArrivedEventArgs args, List<IUsbWatcher> watchers, bool pluggedIn = false)
        {
            // Each subscriber runs in its own try block, so one that throws is logged at Debug
            // level and the rest are still called.
            watchers?.ForEach(p =>
            {
                try
                {
                    p.OnEventArrived(args, pluggedIn);
                }
                catch (System.Exception ex)
                {
                    _logger.Debug(ex, "Error occured while handling OnEventArrived");
                }
            });
        }


        public void RegisterSimpleEvent(IUsbWatcher watcher)
        {
            try
            {
                // The subscriber is added before the WMI watcher is started, so if starting
                // throws, it stays in the list and the exception is rethrown.
                _simpleWatchers.Add(watcher);
                // Only the first subscriber starts the watcher; registering the same subscriber
                // again just adds a second entry.
                if (_simpleWatchers.Count == 1)
                {
                    StartDeviceChangeEventWatcher();
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error occured while registering the client for simple USB chnage event");
                throw;
            }
        }

        public void RegisterDetailedEvent(IUsbWatcher watcher)
        {
            try
            {
                _detailedWatchers.Add(watcher);
                if (_detailedWatchers.Count == 1)
                {
                    StartWin32_PnPEntityWatcher();
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error occured while registering the client for detailed USB chnage event");
                throw;
            }
        }

        /// <summary>
        /// Remove takes out one occurrence, so a subscriber registered twice must be unregistered
        /// twice before its list can empty.
        /// </summary>
        public void Unregister(IUsbWatcher watcher)
        {
            try
            {
                if (_simpleWatchers != null && _simpleWatchers.Contains(watcher))
                {
                    _simpleWatchers.Remove(watcher);
                }

                if (_detailedWatchers != null && _detailedWatchers.Contains(watcher))
                {
                    _detailedWatchers.Remove(watcher);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug(ex, "Error occured while unregistering the watcher");
            }

            // Runs even when the watcher was never registered; the stop methods do nothing once
            // their watcher is null.
            if (_simpleWatchers != null && _simpleWatchers.Any() == false)
            {
                StopDeviceChangeEventWatcher();
            }

            if (_detailedWatchers != null && _detailedWatchers.Any() == false)
            {
                StopWin32_PnPEntityWatcher();
            }
        }

        /// <summary>
        /// Private, so instances come only from Instance.
        /// </summary>
        private SerialPortWatcher()
        {
            _simpleWatchers = new List<IUsbWatcher>();
            _detailedWatchers = new List<IUsbWatcher>();
        }

        /// <summary>
        /// Lazy in its default thread-safe mode creates the single instance on first access to
        /// Instance.
        /// </summary>
        private static readonly System.Lazy<SerialPortWatcher> _serialPortWatcherInstance =
            new System.Lazy<SerialPortWatcher>(() => new SerialPortWatcher());

        public static SerialPortWatcher Instance
        {
            get { return _serialPortWatcherInstance.Value; }
        }
    }
}
