/*
 * Converts device info and the logs held on HPC and XP3i devices into the data-logging service's
 * Gauge, OfflineGauge and Log records. It also splits log lists into upload batches and maps
 * device models to numeric model ids. All model checks are substring tests on DeviceInfo.Model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallatix.WebAgent.Objects;
using GarvoNia.DataLogging.API.ServiceModel.Data;
using ServiceStack;
using RALMEFEN.GarvoNia.FileSystemDevices;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Devices.XP3i;
using RALMEFEN.Devices.XP3i.Models;
using HashInfo = GarvoNia.DataLogging.API.ServiceModel.Data.HashInfo;
using Log = GarvoNia.DataLogging.API.ServiceModel.Data.Log;

namespace Jallatix.WebAgent.Core
{
    public static class CrystalControlWebUtility
    {
        /// <summary>
        /// These are substring matches, so an XP3i model also counts as an XP device. A null Model
        /// throws.
        /// </summary>
        public static bool IsHpc50Device(DeviceInfo device) => device.Model.Contains("HPC50");
        public static bool IsHpc40Device(DeviceInfo device) => device.Model.Contains("HPC40");
        public static bool IsXpDevice(DeviceInfo device) => device.Model.Contains("XP");
        /// <summary>
        /// ShortName is always set to XP3i, whatever the model is.
        /// </summary>
        public static Gauge ToGauge(this DeviceInfo deviceInfo)
        {
            return new Gauge()
            {
                SerialNumber = deviceInfo.SerialNo,
                FirmwareVersion = deviceInfo.FirmwareVersion,
                Model = new DeviceModel
                {
                    Name = deviceInfo.Model,
                    ShortName = "XP3i",
                }
            };
        }

        public static OfflineGauge ToOfflineGauge(this DeviceInfo deviceInfo)
        {
            var offlineGauge = new OfflineGauge()
            {
                DeviceType = deviceInfo.Device.Type,
                SerialNumber = deviceInfo.SerialNo,
                FirmwareVersion = deviceInfo.FirmwareVersion,
                Logs = ConvertDeviceLogsToGaugeLogs(deviceInfo.Device),
            };
            // Only HPC devices get a FilePath, taken from their directory path; the other gauges
            // leave it unset.
            if (deviceInfo.Device is HpcDevice hpcDevice)
            {
                offlineGauge.FilePath = hpcDevice.DirectoryPath;
            }

            return offlineGauge;
        }

        /// <summary>
        /// All HPC logs are converted. XP3i logs are kept only when their error message is null or
        /// empty. An XP3i device with no log list, or any other device type, yields an empty list.
        /// </summary>
        public static List<Log> ConvertDeviceLogsToGaugeLogs(IDevice device)
        {
            var logs = new List<Log>();
            if (device is HpcDevice hpcDevice)
            {
                foreach (var log in hpcDevice.Logs)
                {
                    var hpcLog = ConvertHpcLogToGaugeLog(log);
                    logs.Add(hpcLog);
                }
            }
            else
            {
                if (device is XP3i xp3IDevice && xp3IDevice.Logs != null)
                {
                    foreach (var log in xp3IDevice.Logs)
                    {
                        if (log.ErrorMessage.IsNullOrEmpty())
                        {
                            var xp3ILog = ConvertXp3ILogToGaugeLog(log);
                            logs.Add(xp3ILog);
                        }
                    }
                }
            }
            return logs;
        }

        public static List<List<Log>> SplitLogsIntoBatches(List<Log> logs, int batchSize = 30)
        {
            var batches = new List<List<Log>>();
            // Steps through the list in chunks of batchSize, which must be positive, and the last
            // chunk may be shorter. For example, 65 logs with size 30 give batches of 30, 30 and
            // 5, and an empty list gives no batches.
            for (int i = 0; i < logs.Count; i += batchSize)
            {
                var count = Math.Min(batchSize, logs.Count - i);
                batches.Add(logs.GetRange(i, count));
            }
            return batches;
        }

        public static Log ConvertXp3ILogToGaugeLog(XP3iLog xp3ILog)
        {
            return new Log()
            {
                Filename = xp3ILog.Name,
                StartTime = xp3ILog.StartTime ?? DateTime.Now,
                Name = xp3ILog.Name,
                LogType = xp3ILog.LogType,
                EndTime = xp3ILog.EndTime ?? DateTime.Now,
                Sensor1Name = xp3ILog.Sensors != null && xp3ILog.Sensors.Any() ? xp3ILog.Sensors.Select(s => s.Name).Single() : "XP3i",
                Sensor1Unit = xp3ILog.Sensors != null && xp3ILog.Sensors.Any() ? xp3ILog.Sensors.Select(s => s.Unit).Single() : "PSI",
                RunTags = xp3ILog.RunTags,
                HashInfo = GetHashInfo(xp3ILog),
            };
        }

        private static List<HashInfo> GetHashInfo(XP3iLog log)
        {
            // Copies each hash entry's algorithm id and value; the log's HashInfo must not be
            // null.
            return log.HashInfo.Select(_ => new HashInfo
            {
                AlgoIdentifier = _.AlgoIdentifier,
                HashValue = _.HashValue
            })
                .ToList();
        }

        /// <summary>
        /// Maps the four sensor name and unit pairs straight across. HPC logs get no Name, LogType
        /// or hash info here.
        /// </summary>
        public static Log ConvertHpcLogToGaugeLog(HpcLog hpcLog) => new Log
        {
            StartTime = hpcLog.StartTime,
            EndTime = hpcLog.EndTime,
            Filename = hpcLog.Filename,
            RunTags = hpcLog.RunTag,
            Sensor1Name = hpcLog.Sensor1Name,
            Sensor1Unit = hpcLog.Sensor1Unit,
            Sensor2Name = hpcLog.Sensor2Name,
            Sensor2Unit = hpcLog.Sensor2Unit,
            Sensor3Name = hpcLog.Sensor3Name,
            Sensor3Unit = hpcLog.Sensor3Unit,
            Sensor4Name = hpcLog.Sensor4Name,
            Sensor4Unit = hpcLog.Sensor4Unit
        };
        public static int GetModelId(DeviceInfo deviceInfo)
        {
            // Any model containing XP3 is rewritten to XP3I on the passed object itself, so the
            // caller sees the changed Model afterwards.
            if (deviceInfo.Model.Contains("XP3"))
            {
                deviceInfo.Model = "XP3I";
            }
            // HPC50 maps to 1 and XP3I maps to 4. Any other model, HPC40 included, throws
            // NotImplementedException.
            return deviceInfo.Model switch
            {
                "HPC50" => 1,
                "XP3I" => 4,
                _ => throw new NotImplementedException("Unknown model id for device model " + deviceInfo.Model)
            };
        }
    }
}
