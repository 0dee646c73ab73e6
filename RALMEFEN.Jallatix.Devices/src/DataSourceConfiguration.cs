/*
 * Runs a firmware upgrade of a data source through a Df3 primary device. UpdateFirmware switches
 * on super-user access and writes the image file to the device. It then sends an upgrade command
 * addressed to the data source, with event scanning turned on. The final outcome arrives later in
 * OnEventReceived, which reports 100% progress with a text outcome and switches security off
 * again. Progress is reported at 0% before any device call and at 100% when the device's firmware
 * event arrives. Boot mode is not supported.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices.Factory;
using System;
using System.Threading;

namespace RALMEFEN.Jallatix.Devices
{
    internal class DataSourceConfiguration : Configuration
    {
        #region Local member
        /// <summary>
        /// Device-side path that receives the image before the upgrade command is sent; it is
        /// static, so every instance writes to the same path.
        /// </summary>
        private static string FirmwareLocation = "upgrade/AxM.axm";
        /// <summary>
        /// Carries the file write and the security calls; the update runs only when this is a
        /// Df3Device, while the upgrade command itself is addressed to the measuring source.
        /// </summary>
        private readonly RALMEFEN.Devices.IMeasuringDevice _primaryDevice;
        #endregion

        /// <summary>
        /// Always throws NotSupportedException for this configuration.
        /// </summary>
        public override void SetBootMode()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The result starts as a failure. It stays a failure with a null Error when the primary
        /// device is not a Df3Device, and also when the command returns no ModbusResponse.
        /// </summary>
        public override RALMEFEN.Devices.FirmwareUpdateResult UpdateFirmware(string firmwareFile, bool eraseAll = false)
        {
            var updateResult = new RALMEFEN.Devices.FirmwareUpdateResult { Success = false };
            if (_primaryDevice is Df3Device)
            {
                var df3Device = _primaryDevice as Df3Device;
                try
                {
                    // Reports 0% before any device call, with Success still false.
                    OnFirmwareUpdating(new RALMEFEN.Devices.Factory.ProgressEventArgs(0, "Initiated", updateResult.Success, 100));

                    // Super-user access must be on before the write and the upgrade command. It is
                    // switched off again only in OnEventReceived or in the catch block below.
                    df3Device.DeviceOperations.DeviceAccess.EnableSecurity(true, EDf3User.Super.ToString(), "<SUPER_USER_PASSWORD>");

                    // The whole file is read into memory and written in one call; a missing or
                    // unreadable file throws into the catch below.
                    df3Device.DeviceOperations.Write(FirmwareLocation, System.IO.File.ReadAllBytes(firmwareFile));
                    System.Threading.Thread.Sleep(1000); // give time so that upgraded mode gets the file entirely.

                    // The source id, converted to a byte, addresses the command to this data
                    // source; an id outside 0–255 makes Convert.ToByte throw.
                    var command = _commandBuilder.Build(EDf3Command.AxM_UPGRADE, EAccess.Set, null, Convert.ToByte(_measuringSource.Id)) as ModbusCommand<EDf3Command>;
                    // With scanning on and the handler attached, the device's final upgrade
                    // outcome is delivered to OnEventReceived rather than through the response
                    // below.
                    command.ScanForEvents = true;
                    command.EventReceived += OnEventReceived; ;
                    var response = _commandBuilder.Execute(command) as ModbusResponse;
                    if (response != null)
                    {
                        // Success here only means the command itself was accepted without error.
                        updateResult.Success = !response.HasError;
                        updateResult.Error = response.Exception?.Message;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Error occured while updating firmware for AxM datasource- " + _measuringSource.Id);
                    updateResult.Error = e.Message;
                    // Switching security off is best effort; a failure is ignored so that the
                    // original error stays in the result.
                    try
                    {
                        df3Device.DeviceOperations.DeviceAccess.EnableSecurity(false, EDf3User.Super.ToString(), string.Empty);
                    }
                    catch { }
                }
            }
            return updateResult;
        }

        /// <summary>
        /// Handles events raised while the upgrade command scans. It turns scanning off, maps the
        /// device's result code to text, reports it as 100% progress and releases super-user
        /// access.
        /// </summary>
        private void OnEventReceived(object sender, TestEventArgs<object> e)
        {
            var command = sender as ModbusCommand<EDf3Command>;
            if (command != null)
            {
                // Scanning stops on the first event of any kind, not only on a firmware event.
                command.ScanForEvents = false;
            }

            // Only FirmwareUpdate events report progress and release security; any other event
            // just stops scanning.
            if (e.Event == ETestEvent.FirmwareUpdate)
            {
                var outcome = string.Empty;
                var value = Convert.ToInt32(e.Value);
                // Maps the code to an outcome text; for example, a value of 2 gives "Failed to
                // connect Boot-Loader" and is reported as a failure. Any value not listed,
                // negative ones included, falls to the default text.
                switch (value)
                {
                    case 0:
                        outcome = "Completed Successfully";
                        break;
                    case 1:
                        outcome = "File Verification failed";
                        break;
                    case 2:
                        outcome = "Failed to connect Boot-Loader";
                        break;
                    case 3:
                        outcome = "Failed to Erase application";
                        break;
                    case 4:
                        outcome = "Failed to Program";
                        break;
                    default:
                        outcome = "No events received from hardware.";
                        break;
                }

                // Success is reported only for code 0.
                OnFirmwareUpdating(new RALMEFEN.Devices.Factory.ProgressEventArgs(100, outcome, value == 0, 100));

                // Releasing security is best effort; a failure here is swallowed.
                try
                {
                    var df3Device = _primaryDevice as Df3Device;
                    if (df3Device != null)
                    {
                        df3Device.DeviceOperations.DeviceAccess.EnableSecurity(false, EDf3User.Super.ToString(), string.Empty);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The measuring source is passed to the base class; the primary device is kept for the
        /// write and security calls.
        /// </summary>
        internal DataSourceConfiguration(ICommandBuilder commandBuilder, RALMEFEN.Devices.IMeasuringDevice measuringSource, RALMEFEN.Devices.IMeasuringDevice primaryDevice) : base(commandBuilder, measuringSource)
        {
            _primaryDevice = primaryDevice;
        }
    }
}
