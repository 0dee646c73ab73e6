/*
 * Runs named commands against locally attached devices. HandleCommand accepts only XP2i devices
 * and passes the command and its string arguments to XP2iCommand. Any exception, such as an
 * unparsable argument, becomes a false result carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RALMEFEN.Devices;
using RALMEFEN.Devices.XP2i;

namespace Jallatix.WebAgent.Core
{
    public static class LocalDeviceHandler {
        public static bool HandleCommand(IDevice device, string command, List<string> arguments, out string errorMessage) {
            try {
                var xp2iDevice = device as XP2i;
                if (xp2iDevice != null) {
                    return XP2iCommand(xp2iDevice, command, arguments, out errorMessage);
                }

                errorMessage = "Device not supported";
                return false;
            }
            catch (Exception ex) {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Every branch sets errorMessage, which stays empty when the device call itself decides
        /// the result. Exceptions are not caught here, only in HandleCommand.
        /// </summary>
        public static bool XP2iCommand(XP2i device, string command, List<string> arguments, out string errorMessage) {
            errorMessage = "";
            switch (command) {
                case "AuthorizeDataLogger":
                    return device.AuthorizeDataLogger();
                case "DeAuthorizeDataLogger":
                    return device.DeAuthorizeDataLogger();
                case "SetDataLoggerEvaluationMode":
                    // With no argument the mode is 100. A single argument must parse as a short:
                    // "40" passes 40, while "70000" overflows and throws.
                    if (arguments.Count == 0) {
                        return device.SetDataLoggerEvaluationMode(100);
                    }

                    if (arguments.Count == 1) {
                        return device.SetDataLoggerEvaluationMode(short.Parse(arguments[0]));
                    }

                    errorMessage = "SetDataLoggerEvaluationMode takes 1 argument";
                    return false;
                case "EELoad":
                    // Each argument is JSON text deserialized into one EEMemoryData, so three
                    // arguments load three targets and no arguments load an empty list.
                    var targets = arguments.Select(JsonConvert.DeserializeObject<EEMemoryData>).ToList();
                    return device.EELoad(targets);
                default:
                    errorMessage = $"Unknown command - {command} for device type XP2i";
                    return false;
            }
        }
    }
}
