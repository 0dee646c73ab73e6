/*
 * Acts as the front door for device work: each device call finds the manager whose active model
 * types include the device's type and forwards to it, handing back a null task or false when no
 * manager claims the device. Construction sets the release environment, installs OAuth as the
 * shared auth manager, starts watching the network, builds the managers, registers force and
 * torque units, and then blocks until a saved user has been loaded. When the network comes back,
 * the controller either retries sign-in or reconnects each manager's web sync. The target
 * environment and the auth manager are static, so they are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Jallatix.WebAgent.Core.Authentication;
using Jallatix.WebAgent.Core.DeviceManagers;
using Jallatix.WebAgent.Objects.Response;
using GarvoNia.Updates.Objects;
using Mindscape.Raygun4Net;
using MoreLinq;
using NLog;
using StandardUnits;
using ElreFen.ServiceModel.Applications;
using TypedUnits;
using ApplicationResponse = ElreFen.ServiceModel.Applications.ApplicationResponse;
using DeleteLog = Jallatix.WebAgent.Objects.Request.DeleteLog;
using DeviceInfo = RALMEFEN.DeviceAgent.Common.DeviceInfo;
using DownloadLogResponse = Jallatix.WebAgent.Objects.Response.DownloadLogResponse;
using EnvironmentType = Jallatix.WebAgent.Objects.Request.EnvironmentType;
using PropertyResponseCollection = RALMEFEN.DeviceAgent.Common.PropertyResponseCollection;
using PropertyValues = RALMEFEN.DeviceAgent.Common.PropertyValues;

namespace Jallatix.WebAgent.Core
{
    public class ApiController : IDeviceOperation, IDeviceAccess
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by every instance. The constructor resets it to Release, and
        /// SwitchEnvironmentTarget changes it.
        /// </summary>
        public static EnvironmentType TargetEnvironment;
        public static bool CanScan = true;

        /// <summary>
        /// The list is ordered, and lookup takes the first manager that claims a type, so the order
        /// decides which manager wins if two claim the same type.
        /// </summary>
        public IEnumerable<DeviceManager> DeviceManagers { get; private set; }
        public void LoadDeviceManagers()
        {
            // Retiring has to come before reassignment, because once the property is overwritten
            // the old managers can no longer be reached to unregister them.
            RetireDeviceManagers();
            // The managers are fixed in this order: file system, Df3, TCM, XP3i. Only the XP3i one
            // serves the log download, delete and password calls below.
            DeviceManagers = new List<DeviceManager> 
            { 
                new FileSystemDeviceManager(), 
                new Df3DeviceManager(), 
                new TCMDeviceManager(),
                new XP3iDeviceManager()
            };
        }

        /// <summary>
        /// Managers that are replaced no longer follow plug events or the hub.
        /// </summary>
        private void RetireDeviceManagers()
        {
            // The null check covers a property that was never set. ToList supplies List.ForEach.
            // Each manager is unregistered from the shared serial port watcher, and its web sync
            // is stopped if it has one.
            DeviceManagers?.ToList().ForEach(p =>
            {
                RALMEFEN.Jallatix.Devices.Helpers.SerialPortWatcher.Instance.Unregister(p);
                p.WebSync?.Stop();
            });
        }

        /// <summary>
        /// After this, every device lookup finds nothing: forwarded calls return null and
        /// ScanDevices returns an empty array.
        /// </summary>
        public void LoadEmptyDeviceManagers()
        {
            Logger.Info("Clearing device managers..");
            RetireDeviceManagers();
            DeviceManagers = new List<DeviceManager> { };
        }

        /// <summary>
        /// Raises AvailabilityChanged, which is handled by NetworkAvailabilityChanged.
        /// </summary>
        private readonly NetworkWatcher _networkWatcher;
        public ProductUpdateDetail LatestAppUpdate;

        private DeviceManager GetDeviceManager(DeviceInfo device)
        {
            // Matches device.Type against each manager's ActiveModelTypes and returns null when
            // none matches. Every caller passes that through with the null-conditional operator.
            return DeviceManagers.FirstOrDefault(p => p.ActiveModelTypes.Contains(device.Type));
        }

        public ApiController()
        {
            TargetEnvironment = EnvironmentType.Release;
            // Installed before the network handler is subscribed and before
            // InitiateAuthentication, since both read this shared auth manager.
            IAuthentication._currentAuthManager = new OAuthAuthentication();
            _networkWatcher   = new NetworkWatcher();
            _networkWatcher.AvailabilityChanged += NetworkAvailabilityChanged;
            // Set to an empty list first, so the retire step inside LoadDeviceManagers walks
            // nothing.
            DeviceManagers    = new List<DeviceManager>();
            LoadDeviceManagers();
            // Registers the SI unit types from that assembly before InitUnits builds on
            // ForceUnits.Newton and TorqueUnits.NewtonMillimeter.
            UnitManager.RegisterByAssembly(typeof(SIUnitTypes).Assembly);
            InitUnits();
            // Blocks the constructor, so loading the saved user has finished by the time
            // construction returns.
            InitiateAuthentication().Wait();
        }
        
        /// <summary>
        /// Only the connected case does anything; a disconnect is just logged.
        /// </summary>
        private async void NetworkAvailabilityChanged(object sender, bool connected)
        {
            Logger.Debug("Network availability changed. Currently network is " + (connected ? "connected" : "disconnected"));
            if (connected)
            {
                // When not signed in, sign-in is retried by loading the saved user, and web sync
                // is left alone.
                if (!IAuthentication._currentAuthManager.IsAuthenticated)
                {
                    await InitiateAuthentication();
                }
                else
                {
                    // Already signed in, so only the web sync links are reconnected, with the throttled retry.
                    DeviceManagers.ForEach(p => p.WebSync?.Connect(retry: true));
                }
            }
        }

        /// <summary>
        /// Does nothing when already authenticated. Otherwise it loads the saved user and ignores
        /// the boolean result.
        /// </summary>
        private async Task InitiateAuthentication()
        {
            if (!IAuthentication._currentAuthManager.IsAuthenticated)
            {
                Logger.Debug("Authentication either expired or not authenticated. Reinitiating the authenitcation process");
                await IAuthentication._currentAuthManager.LoadSavedUser();
            }
        }

        /// <summary>
        /// Register all units to process, force torque
        /// </summary>
        private void InitUnits()
        {
            // Force units are scaled from the newton: 1 kilogram-force is 9.80665 N, and a
            // gram-force is a thousandth of that, 0.00980665 N.
            UnitManager.RegisterUnit(new Unit("kilogram-force", "kg", 9.80665 * ForceUnits.Newton));
            UnitManager.RegisterUnit(new Unit("gram-force", "g", 0.00980665 * ForceUnits.Newton));
            UnitManager.RegisterUnit(new Unit("pound-force", "lb", 4.448222 * ForceUnits.Newton));
            UnitManager.RegisterUnit(new Unit("ounce-force", "oz", 0.278013851 * ForceUnits.Newton));

            // Torque units are scaled from the newton millimeter: N-cm is 10 N-mm and N-m is 1000
            // N-mm, since 1 cm is 10 mm and 1 m is 1000 mm.
            UnitManager.RegisterUnit(new Unit("newton millimeter", "N-mm", TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("newton centimeter", "N-cm", 1E1 * TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("newton meter", "N-m", 1E3 * TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("Kilogram-force millimeter", "kg-mm", 9.80665 * TorqueUnits.NewtonMillimeter));
            // The kg-cm factor is the kg-mm factor times ten: 9.80665 × 10 = 98.0665 N-mm.
            UnitManager.RegisterUnit(new Unit("Kilogram-force centimeter", "kg-cm", 98.0665 * TorqueUnits.NewtonMillimeter));
            // Pound-force times one inch: 4.448222 N × 25.4 mm gives about 112.985 N-mm.
            UnitManager.RegisterUnit(new Unit("pound-force inch", "lb-in", 112.984833333 * TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("ounce-force inch", "oz-in", 7.061552 * TorqueUnits.NewtonMillimeter));

            // The same seven torque units are registered again under symbols without the hyphen,
            // so both spellings, such as Nmm and N-mm, resolve.
            UnitManager.RegisterUnit(new Unit("newton millimeter", "Nmm", TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("newton centimeter", "Ncm", 1E1 * TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("newton meter", "Nm", 1E3 * TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("Kilogram-force millimeter", "kgmm", 9.80665 * TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("Kilogram-force centimeter", "kgcm", 98.0665 * TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("pound-force inch", "lbin", 112.984833333 * TorqueUnits.NewtonMillimeter));
            UnitManager.RegisterUnit(new Unit("ounce-force inch", "ozin", 7.061552 * TorqueUnits.NewtonMillimeter));
        }

        // Device operator access
        public Task<string> GetAccessStatus(DeviceInfo device)
        {
            // Returns a null task when no manager claims the device, so callers need to check
            // before awaiting it.
            return GetDeviceManager(device)?.GetAccessStatus(device);
        }

        public Task<bool> Assign(DeviceInfo device, string application)
        {
            return GetDeviceManager(device)?.Assign(device, application);
        }

        public Task<bool> Release(DeviceInfo device, string application)
        {
            return GetDeviceManager(device)?.Release(device, application);
        }

        public bool CanUpdateFirmware(DeviceInfo deviceInfo, DeviceInfo primaryDevice)
        {
            // Looked up by the primary device, not the one being updated. When no manager is found
            // the result is false rather than null.
            return GetDeviceManager(primaryDevice)?.CanUpdateFirmware(deviceInfo, primaryDevice) ?? false;
        }

        // Device Operations
        public DeviceInfo[] ScanDevices()
        {
            // Asks every manager in order and flattens the results into one array; with no
            // managers the array is empty.
            return DeviceManagers.SelectMany(dm => dm.ScanDevices()).ToArray();
        }

        public Task<DeviceInfo> GetDeviceStatus(DeviceInfo deviceInfo)
        {
            return GetDeviceManager(deviceInfo)?.GetDeviceStatus(deviceInfo);
        }

        public Task<DeviceInfo[]> AttachedDataSourceInfo(DeviceInfo deviceInfo)
        {
            return GetDeviceManager(deviceInfo)?.AttachedDataSourceInfo(deviceInfo);
        }

        public Task<PropertyResponseCollection> SetDeviceProperties(DeviceInfo deviceInfo, PropertyValues propertyValues)
        {
            return GetDeviceManager(deviceInfo)?.SetDeviceProperties(deviceInfo, propertyValues);
        }

        public Task<PropertyResponseCollection> GetDeviceProperties(DeviceInfo deviceInfo)
        {
            return GetDeviceManager(deviceInfo)?.GetDeviceProperties(deviceInfo);
        }

        public Task<VersionedFirmwareUpdateResult> FirmwareUpdate(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo, string productName, string version, bool eraseAll)
        {
            // Both firmware overloads route by the primary device. This one names a product and
            // version, while the other passes a hex file.
            return GetDeviceManager(primaryDeviceInfo)?.FirmwareUpdate(deviceInfo, primaryDeviceInfo, productName, version, eraseAll);
        }

        public Task<VersionedFirmwareUpdateResult> FirmwareUpdate(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo, string hexFile, bool eraseAll)
        {
            return GetDeviceManager(primaryDeviceInfo)?.FirmwareUpdate(deviceInfo, primaryDeviceInfo, hexFile, eraseAll);
        }

        public async Task<ApplicationResponse> GetApplicationData(string applicationName)
        {
            return await IAuthentication._currentAuthManager.GetUserApplicationData(applicationName);
        }

        public void SwitchEnvironmentTarget(EnvironmentType environment)
        {
            // The field is static, so the change applies to every controller; the auth manager is
            // told afterwards so it can react to the new target.
            TargetEnvironment = environment;
            IAuthentication._currentAuthManager.EnvironmentChanged();
        }

        // Network Utilility
        public async Task<string> SendErrorLogsToS3(string user)
        {
            // An empty string means success; any other value is the failure message.
            string errorMessage = "";
            try
            {
                // The S3 helper is built from a freshly fetched token, so a failure to get the
                // token also lands in the catch.
                var s3 = new S3Manager(await IAuthentication._currentAuthManager.GetToken());
                if (!await s3.UploadErrorLogsAsync(user))
                    errorMessage = "Uploading the error logs failed.";
            }
            catch (Exception ex)
            {
                // Exceptions are reported and their message is returned; nothing is rethrown.
                ErrorReporter.ReportError(ex);
                errorMessage = ex.Message;
            }

            return errorMessage;

        }

        public async Task<bool> CheckForValidCredentials()
        {
            try
            {
                // A throw while loading counts as invalid credentials: it is logged and false is
                // returned.
                return await IAuthentication._currentAuthManager.LoadSavedUser();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        public DownloadLogResponse DownloadLogStatus(DeviceInfo deviceInfo, string logName)
        {
            // Only the XP3i manager supports this. For any other manager the cast yields null, and
            // so does the result.
            var xp3IDevice = GetDeviceManager(deviceInfo) as XP3iDeviceManager;
            return xp3IDevice?.DownloadStatus(deviceInfo, logName);
        }

        public async Task<bool?> DownloadLog(DeviceInfo deviceInfo, string logName)
        {
            var xp3IDeviceManager = GetDeviceManager(deviceInfo) as XP3iDeviceManager;
            // Falling back to a completed task of null lets the await run even when no XP3i
            // manager claims the device. Null then means "not handled", which is distinct from
            // false.
            return await (xp3IDeviceManager?.DownloadLog(deviceInfo, logName) ?? Task.FromResult<bool?>(null));
        }

        public Task<bool> DeleteLog(DeleteLog request)
        {
            var xp3IDeviceManager = GetDeviceManager(request.DeviceInfo) as XP3iDeviceManager;
            // As with ValidatePassword below, this returns a null task when the device's manager
            // is not the XP3i one.
            return xp3IDeviceManager?.DeleteLog(request);
        }

        public Task<bool> ValidatePassword(Objects.Request.DevicePasswordValidation request)
        {
            var xp3IDeviceManager = GetDeviceManager(request.DeviceInfo) as XP3iDeviceManager;
            return xp3IDeviceManager?.ValidatePassword(request);
        }
    }
}
